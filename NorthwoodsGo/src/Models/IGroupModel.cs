namespace Northwoods.Go.Models;

/// <summary>
/// A model whose node data can be groups holding other node data as members.
/// </summary>
public interface IGroupModel {
  /// <summary>
  /// Gets or sets the name of the node data property that says whether the data is a group; the default is
  /// "IsGroup".
  /// </summary>
  string NodeIsGroupProperty { get; set; }
  /// <summary>
  /// Returns whether the node data is marked as a group.
  /// </summary>
  bool IsGroupForData(object data);
  /// <summary>
  /// Returns the key of the group that contains the node data, or the default key.
  /// </summary>
  object GetGroupKeyForData(object data);
  /// <summary>
  /// Sets the key of the group that contains the node data.
  /// </summary>
  void SetGroupKeyForData(object data, object pkey);
}
