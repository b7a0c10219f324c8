namespace Northwoods.Go.Models;

/// <summary>
/// A model of a tree, in which each child node data holds the key of its parent.
/// </summary>
public interface ITreeModel : ILinkModel {
  /// <summary>
  /// Returns the key of the node data's parent, or the default value.
  /// </summary>
  object GetParentKeyForNodeData(object nodedata);
  /// <summary>
  /// Sets the key of the node data's parent.
  /// </summary>
  void SetParentKeyForNodeData(object nodedata, object key);
  /// <summary>
  /// Returns the category of the link between the child data and its parent, or "".
  /// </summary>
  string GetParentLinkCategoryForNodeData(object childdata);
  /// <summary>
  /// Sets the category of the link between the child data and its parent.
  /// </summary>
  void SetParentLinkCategoryForNodeData(object childdata, string cat);
}
