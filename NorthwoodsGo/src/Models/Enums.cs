namespace Northwoods.Go.Models;

public enum BindingMode {
  OneWay = 0,
  TwoWay = 1,
}

public enum ChangeType {
  None = 0,
  Property = 1,
  Insert = 2,
  Remove = 3,
  Transaction = 4,
  /// <summary>
  /// Another name for <see cref="Transaction"/>: the UndoManager raises its state changes
  /// (StartingFirstTransaction, CommittedTransaction, FinishedUndo...) as Transaction, and the Diagram reads them as StateChange.
  /// </summary>
  StateChange = Transaction,
}

public enum ErrorMode {
  Throw = 0,
  Debug = 1,
  Off = 2,
}

public enum ModelChangeType {
  None = 0,
  SourceChanged = 1,
  NodeDataSource = 2,
  NodeKey = 3,
  NodeCategory = 4,
  NodeGroupKey = 5,
  NodeParentKey = 6,
  ParentLinkCategory = 7,
  LinkDataSource = 8,
  LinkKey = 9,
  LinkCategory = 10,
  LinkFromKey = 11,
  LinkToKey = 12,
  LinkFromPortId = 13,
  LinkToPortId = 14,
  LinkLabelKeys = 15,
}
