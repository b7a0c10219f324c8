using System.Collections;

namespace Northwoods.Go.Models;

/// <summary>
/// The untyped view of a model: node data with keys and categories, whose changes are raised as
/// ChangedEvents and recorded by an UndoManager.
/// </summary>
public interface IModel {
  /// <summary>
  /// Raised for every change to this model or its data.
  /// </summary>
  event EventHandler<ChangedEvent> Changed;
  /// <summary>
  /// Gets or sets a name for this model, mostly for debugging; the default is "".
  /// </summary>
  string Name { get; set; }
  /// <summary>
  /// Gets or sets whether this model is read-only.
  /// </summary>
  bool IsReadOnly { get; set; }
  /// <summary>
  /// Gets or sets the UndoManager that records the changes to this model.
  /// </summary>
  UndoManager UndoManager { get; set; }
  /// <summary>
  /// Gets or sets whether changes are raised without being recorded by the UndoManager.
  /// </summary>
  bool SkipsUndoManager { get; set; }
  /// <summary>
  /// Gets or sets the name of the node data property holding its unique key; the default is "Key".
  /// </summary>
  string NodeKeyProperty { get; set; }
  /// <summary>
  /// Gets or sets a string naming the format of the data of this model; the default is "".
  /// </summary>
  string DataFormat { get; set; }
  /// <summary>
  /// Removes all node data and clears the UndoManager.
  /// </summary>
  void Clear();
  /// <summary>
  /// Sets a property of model data and raises the change, so that it can be undone.
  /// </summary>
  void Set(object data, string propname, object val);
  /// <summary>
  /// Inserts val into the list at idx, or at the end when idx is negative, and raises the change.
  /// </summary>
  void InsertListItem(IList list, int idx, object val);
  /// <summary>
  /// Removes the item of the list at idx, or the last one when idx is -1, and raises the change.
  /// </summary>
  void RemoveListItem(IList list, int idx = -1);
  /// <summary>
  /// Gets or sets an object holding data for the model as a whole.
  /// </summary>
  object SharedData { get; set; }
  /// <summary>
  /// Gets or sets the collection of node data in this model.
  /// </summary>
  IEnumerable<object> NodeDataSource { get; set; }
  /// <summary>
  /// Gets or sets a function called after data is copied from one model to another, with the map from
  /// originals to copies and both models; or null.
  /// </summary>
  Action<IDictionary<object, object>, IModel, IModel> AfterCopyFunction { get; set; }
  /// <summary>
  /// Calls func within a transaction, rolled back if func throws; when tname is null the UndoManager does
  /// not record the changes.
  /// </summary>
  void Commit(Action<IModel> func, string tname = "");
  /// <summary>
  /// Returns the key of the node data, or the default value.
  /// </summary>
  object GetKeyForNodeData(object nodedata);
  /// <summary>
  /// Sets the key of the node data; for data in this model, only when no other node data has that key.
  /// </summary>
  void SetKeyForNodeData(object nodedata, object key);
  /// <summary>
  /// Returns whether this very node data object is in this model.
  /// </summary>
  bool ContainsNodeData(object nodedata);
  /// <summary>
  /// Returns the node data with the key, or null.
  /// </summary>
  object FindNodeDataForKey(object key);
  /// <summary>
  /// Adds the node data, with a unique key, unless it is in this model already.
  /// </summary>
  void AddNodeData(object nodedata);
  /// <summary>
  /// Removes the node data from this model; links to it are not removed.
  /// </summary>
  void RemoveNodeData(object nodedata);
  /// <summary>
  /// Returns a copy of the node data, normally with its key cleared so that adding it gives it a new one.
  /// </summary>
  object CopyNodeData(object nodedata);
  /// <summary>
  /// Returns the category of the node data, or "".
  /// </summary>
  string GetCategoryForNodeData(object nodedata);
  /// <summary>
  /// Sets the category of the node data.
  /// </summary>
  void SetCategoryForNodeData(object nodedata, string cat);
}
