namespace Northwoods.Go.Models;

/// <summary>
/// Describes one change: a property set, an insertion into or a removal from a collection, or a
/// transaction step, of a <see cref="Model"/> or of a <see cref="Diagram"/> and its objects.
/// </summary>
/// <remarks>
/// The <see cref="UndoManager"/> keeps copies of these events in its transactions and calls
/// <see cref="Undo"/> and <see cref="Redo"/> on them.
/// </remarks>
public class ChangedEvent : EventArgs {
  /// <summary>Gets or sets the kind of change.</summary>
  public ChangeType Change { get; set; }
  /// <summary>Gets or sets the kind of model change, for changes of a model's structure.</summary>
  public ModelChangeType ModelChange { get; set; }
  /// <summary>Gets or sets the model that changed, or null for a change of a diagram.</summary>
  public IModel Model { get; set; }
  /// <summary>Gets or sets the diagram that changed, or null for a change of a model.</summary>
  public Diagram Diagram { get; set; }
  /// <summary>Gets or sets the name of the property or collection that changed, or of the transaction step.</summary>
  public string PropertyName { get; set; }
  /// <summary>Gets or sets the object that changed; for a transaction step, the Transaction.</summary>
  public object Object { get; set; }
  /// <summary>Gets or sets the value before the change; for a removal, the removed item.</summary>
  public object OldValue { get; set; }
  /// <summary>Gets or sets the value after the change; for an insertion, the inserted item.</summary>
  public object NewValue { get; set; }
  /// <summary>Gets or sets extra information about the old value, such as the index of a removal.</summary>
  public object OldParam { get; set; }
  /// <summary>Gets or sets extra information about the new value, such as the index of an insertion.</summary>
  public object NewParam { get; set; }

  /// <summary>
  /// True when this is the transaction step after which the changes of a transaction stand:
  /// "CommittedTransaction", "FinishedUndo" or "FinishedRedo". A rolled-back transaction has
  /// changed nothing, so "RolledBackTransaction" is not one.
  /// </summary>
  public bool IsTransactionFinished {
    get {
      return Change == ChangeType.Transaction &&
        (PropertyName == "CommittedTransaction" || PropertyName == "FinishedUndo" || PropertyName == "FinishedRedo");
    }
  }

  /// <summary>
  /// Returns the value that undo (the old value) or redo (the new value) puts back.
  /// </summary>
  public object GetValue(bool undo) { return undo ? OldValue : NewValue; }

  /// <summary>
  /// Returns a new event holding the same values, for keeping in a transaction.
  /// </summary>
  public ChangedEvent Copy() {
    return new ChangedEvent {
      Change = Change, ModelChange = ModelChange, Model = Model, Diagram = Diagram,
      PropertyName = PropertyName, Object = Object,
      OldValue = OldValue, NewValue = NewValue, OldParam = OldParam, NewParam = NewParam
    };
  }

  /// <summary>
  /// Forgets the objects and values this event refers to, so that a discarded transaction holds nothing.
  /// </summary>
  public void Clear() {
    Change = ChangeType.None;
    Model = null;
    Diagram = null;
    Object = null;
    OldValue = null;
    NewValue = null;
    OldParam = null;
    NewParam = null;
  }

  /// <summary>
  /// Puts back the state before this change, through the model or the diagram that raised it.
  /// </summary>
  public void Undo() { ChangeState(true); }

  /// <summary>
  /// Puts back the state after this change, through the model or the diagram that raised it.
  /// </summary>
  public void Redo() { ChangeState(false); }

  private void ChangeState(bool undo) {
    if (Model is IInternalModel m) {
      m.ChangeState(this, undo);
    } else if (Diagram != null) {
      DiagramChangeState(undo);
    }
  }

  // kept apart so that a model's undo never loads the Diagram class (which needs WPF)
  [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
  private void DiagramChangeState(bool undo) { Diagram.ChangeState(this, undo); }

  /// <inheritdoc />
  public override string ToString() {
    var s = Change + " " + PropertyName + ": " + Object;
    if (Change == ChangeType.Property) s += " old: " + OldValue + " new: " + NewValue;
    else if (Change == ChangeType.Insert) s += " new: " + NewValue + " at " + NewParam;
    else if (Change == ChangeType.Remove) s += " old: " + OldValue + " at " + OldParam;
    return s;
  }
}
