namespace Northwoods.Go.Models;

/// <summary>
/// A model whose links have categories: link data in a GraphLinksModel, parent links in a TreeModel.
/// </summary>
public interface ILinkModel {
  /// <summary>
  /// Gets or sets the name of the data property holding the link category (in a tree model, the parent link
  /// category).
  /// </summary>
  string LinkCategoryProperty { get; set; }
  /// <summary>
  /// Returns the link category held by the data, or "".
  /// </summary>
  string GetLinkCategoryForData(object data);
  /// <summary>
  /// Sets the link category held by the data.
  /// </summary>
  void SetLinkCategoryForData(object data, string cat);
}
