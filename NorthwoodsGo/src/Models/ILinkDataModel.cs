namespace Northwoods.Go.Models;

/// <summary>
/// A model whose links are link data, held apart from the node data, naming the keys of the nodes at their
/// ends.
/// </summary>
public interface ILinkDataModel {
  /// <summary>
  /// Gets or sets the name of the link data property holding its unique key; the default is "Key".
  /// </summary>
  string LinkKeyProperty { get; set; }
  /// <summary>
  /// Gets or sets node data that is copied to make node data for a link end key that has none, or null.
  /// </summary>
  object ArchetypeNodeData { get; set; }
  /// <summary>
  /// Returns the key of the node at the from end (isfrom true) or the to end of the link data.
  /// </summary>
  object GetNodeKeyForLinkData(object linkdata, bool isfrom);
  /// <summary>
  /// Sets the key of the node at the from end (isfrom true) or the to end of the link data.
  /// </summary>
  void SetNodeKeyForLinkData(object linkdata, object key, bool isfrom);
  /// <summary>
  /// Gets or sets the collection of link data in this model.
  /// </summary>
  IEnumerable<object> LinkDataSource { get; set; }
  /// <summary>
  /// Returns the unique key of the link data, or the default value.
  /// </summary>
  object GetKeyForLinkData(object linkdata);
  /// <summary>
  /// Returns the link data with the key, or null.
  /// </summary>
  object FindLinkDataForKey(object key);
  /// <summary>
  /// Returns whether this model holds the link data.
  /// </summary>
  bool ContainsLinkData(object linkdata);
  /// <summary>
  /// Adds the link data, with a unique key, unless this model holds it already.
  /// </summary>
  void AddLinkData(object linkdata);
  /// <summary>
  /// Removes the link data from this model.
  /// </summary>
  void RemoveLinkData(object linkdata);
  /// <summary>
  /// Returns a new, empty link data object.
  /// </summary>
  object CreateLinkData();
  /// <summary>
  /// Returns a copy of the link data with no node keys, no label keys and, unless CopiesKey is set, no key.
  /// </summary>
  object CopyLinkData(object linkdata);
}
