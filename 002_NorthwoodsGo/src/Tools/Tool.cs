using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

public class Tool {
  public virtual bool CanStart() { throw new NotImplementedException(); }
  public virtual void DoStart() { throw new NotImplementedException(); }
  public virtual void DoStop() { throw new NotImplementedException(); }
  public virtual void DoActivate() { throw new NotImplementedException(); }
  public virtual void DoDeactivate() { throw new NotImplementedException(); }
  public virtual void DoCancel() { throw new NotImplementedException(); }
  public virtual void DoMouseDown() { throw new NotImplementedException(); }
  public virtual void DoMouseMove() { throw new NotImplementedException(); }
  public virtual void DoMouseUp() { throw new NotImplementedException(); }
  public virtual void DoMouseWheel() { throw new NotImplementedException(); }
  public virtual void DoKeyDown() { throw new NotImplementedException(); }
  public virtual void DoKeyUp() { throw new NotImplementedException(); }
  public virtual void DoWaitAfter(InputEvent ievent) { throw new NotImplementedException(); }
  internal virtual void DoCurrentElementChanged(GraphObject prev, GraphObject curr) { throw new NotImplementedException(); }
  public virtual void UpdateAdornments(Part part) { throw new NotImplementedException(); }
  public virtual bool StopTransaction() { throw new NotImplementedException(); }
  public Diagram Diagram { get; set; }
  public string Name { get; set; }
  public bool IsActive { get; set; }
  public bool IsEnabled { get; set; }
  public string TransactionResult { get; set; }
  public virtual void StopTool() { throw new NotImplementedException(); }
  public virtual bool StartTransaction(string tname = null) { throw new NotImplementedException(); }
  public virtual GraphObject FindToolHandleAt(Point p, string category) { throw new NotImplementedException(); }
  public virtual bool IsBeyondDragSize(Point? first = null, Point? last = null) { throw new NotImplementedException(); }
  public virtual bool StandardMouseClick(Func<GraphObject, GraphObject> navig = null, Func<GraphObject, bool> pred = null) { throw new NotImplementedException(); }
  public virtual void StandardMouseSelect() { throw new NotImplementedException(); }
  public virtual void StandardMouseOver() { throw new NotImplementedException(); }
  public virtual void StandardMouseWheel() { throw new NotImplementedException(); }
  public virtual void StandardWaitAfter(TimeSpan delay, InputEvent e) { throw new NotImplementedException(); }
  public virtual void CancelWaitAfter() { throw new NotImplementedException(); }
  public virtual bool CanStartMultiTouch() { throw new NotImplementedException(); }
  public virtual void StandardPinchZoomStart() { throw new NotImplementedException(); }
  public virtual void StandardPinchZoomMove() { throw new NotImplementedException(); }
}
