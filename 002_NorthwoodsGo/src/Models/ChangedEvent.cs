using System.Collections;

namespace Northwoods.Go.Models;

public class ChangedEvent : EventArgs {
  public ChangeType Change { get; set; }
  public ModelChangeType ModelChange { get; set; }
  public IModel Model { get; set; }
  public Diagram Diagram { get; set; }
  public string PropertyName { get; set; }
  public object Object { get; set; }
  public object OldValue { get; set; }
  public object NewValue { get; set; }
  public object OldParam { get; set; }
  public object NewParam { get; set; }
  public bool IsTransactionFinished { get; }
  public object GetValue(bool undo) { throw new NotImplementedException(); }
  public ChangedEvent Copy() { throw new NotImplementedException(); }
  public void Clear() { throw new NotImplementedException(); }
  public void Undo() { throw new NotImplementedException(); }
  public void Redo() { throw new NotImplementedException(); }
}
