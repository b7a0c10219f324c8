namespace Northwoods.Go.Models;

/// <summary>
/// What ChangedEvent and UndoManager need of a model; Model and ReadOnlyModel implement it.
/// </summary>
internal interface IInternalModel : IModel {
  /// <summary>
  /// Records the change in the UndoManager, unless SkipsUndoManager is set, then raises Changed.
  /// </summary>
  void CallChangedListeners(ChangedEvent e);
  /// <summary>
  /// Applies a ChangedEvent to this model: its old value when undo is true, else its new value.
  /// </summary>
  void ChangeState(ChangedEvent e, bool undo);
  /// <summary>
  /// Adds the node data with a unique key, and to NodeDataSource when addtoarray is true, raising an insert
  /// event.
  /// </summary>
  void DoAddNodeData(object nodedata, bool addtoarray);
  /// <summary>
  /// Removes the node data, and from NodeDataSource when removefromarray is true, raising a remove event.
  /// </summary>
  void DoRemoveNodeData(object nodedata, bool removefromarray);
  /// <summary>
  /// Remembers that data refers to a key that no node data has yet.
  /// </summary>
  void DelayReference(object key, object data);
  /// <summary>
  /// Forgets data's delayed reference to the key, or every one for that key when data is null.
  /// </summary>
  void ForgetDelayedReference(object key, object data = null);
  /// <summary>
  /// Returns the data that refer to the key while no node data has it, or null.
  /// </summary>
  HashSet<object> FindDelayedReferences(object key);
}
