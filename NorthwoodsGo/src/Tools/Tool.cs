namespace Northwoods.Go.Tools;

/// <summary>
/// The base class of all tools: it receives the input events of its <see cref="Diagram"/> while it is
/// the <see cref="Diagram.CurrentTool"/>, and provides the standard click, selection, mouse-over,
/// wheel and hover behaviors that the tools share.
/// </summary>
public class Tool {
  private bool _InTransaction;
  private CancellationTokenSource _WaitCTS;

  /// <summary>
  /// Gets or sets the <see cref="Diagram"/> that owns this tool and whose input it handles.
  /// </summary>
  public Diagram Diagram { get; set; }

  /// <summary>
  /// Gets or sets the name of this tool, by which <see cref="ToolManager.FindTool"/> finds it.
  /// </summary>
  public string Name { get; set; } = "";

  /// <summary>
  /// Gets or sets whether this tool is started and doing something.
  /// </summary>
  public bool IsActive { get; set; }

  /// <summary>
  /// Gets or sets whether this tool can be started by a mouse event. The default is true.
  /// </summary>
  public bool IsEnabled { get; set; } = true;

  /// <summary>
  /// Gets or sets the name of the transaction to be committed by <see cref="StopTransaction"/>;
  /// when null, the transaction is rolled back.
  /// </summary>
  public string TransactionResult { get; set; }

  /// <summary>
  /// This predicate is used by the <see cref="ToolManager"/> to decide if this tool can be started
  /// by the latest input event. By default it is <see cref="IsEnabled"/>.
  /// </summary>
  public virtual bool CanStart() { return IsEnabled; }

  /// <summary>
  /// Called when this tool becomes the current tool. By default this does nothing.
  /// </summary>
  public virtual void DoStart() { }

  /// <summary>
  /// Called when this tool stops being the current tool. By default this does nothing.
  /// </summary>
  public virtual void DoStop() { }

  /// <summary>
  /// Called when this tool becomes active; this sets <see cref="IsActive"/>.
  /// </summary>
  public virtual void DoActivate() { IsActive = true; }

  /// <summary>
  /// Called when this tool stops being active; this clears <see cref="IsActive"/>.
  /// </summary>
  public virtual void DoDeactivate() { IsActive = false; }

  /// <summary>
  /// Called when the user cancels the tool, typically with the Escape key; this calls <see cref="StopTool"/>.
  /// </summary>
  public virtual void DoCancel() { StopTool(); }

  /// <summary>
  /// The mouse-down behavior: if not yet active, activate when <see cref="CanStart"/> is true.
  /// </summary>
  public virtual void DoMouseDown() {
    if (!IsActive && CanStart()) DoActivate();
  }

  /// <summary>
  /// The mouse-move behavior. By default this does nothing.
  /// </summary>
  public virtual void DoMouseMove() { }

  /// <summary>
  /// The mouse-up behavior. By default this does nothing.
  /// </summary>
  public virtual void DoMouseUp() { }

  /// <summary>
  /// The mouse-wheel behavior. By default this does nothing.
  /// </summary>
  public virtual void DoMouseWheel() { }

  /// <summary>
  /// The key-down behavior: while active, the Escape key calls <see cref="DoCancel"/>.
  /// </summary>
  public virtual void DoKeyDown() {
    if (IsActive && Diagram.LastInput.Key == "ESCAPE") DoCancel();
  }

  /// <summary>
  /// The key-up behavior. By default this does nothing.
  /// </summary>
  public virtual void DoKeyUp() { }

  /// <summary>
  /// Called when the delay given to <see cref="StandardWaitAfter"/> has passed without being cancelled.
  /// By default this does nothing.
  /// </summary>
  public virtual void DoWaitAfter(InputEvent ievent) { }

  /// <summary>
  /// Called by <see cref="StandardMouseOver"/> when the element under the mouse changes.
  /// </summary>
  internal virtual void DoCurrentElementChanged(GraphObject prev, GraphObject curr) { }

  /// <summary>
  /// Shows or removes the adornments that this tool uses for the given part. By default this does nothing.
  /// </summary>
  public virtual void UpdateAdornments(Part part) { }

  /// <summary>
  /// Stop this tool by making the diagram's default tool the current one, if this tool is current.
  /// </summary>
  public virtual void StopTool() {
    var diagram = Diagram;
    if (diagram != null && diagram.CurrentTool == this) diagram.CurrentTool = null;
  }

  /// <summary>
  /// Start a transaction named <paramref name="tname"/>, or this tool's <see cref="Name"/>,
  /// and clear <see cref="TransactionResult"/>.
  /// </summary>
  /// <returns>the result of <see cref="Diagram.StartTransaction"/></returns>
  public virtual bool StartTransaction(string tname = null) {
    TransactionResult = null;
    var diagram = Diagram;
    if (diagram == null) return false;
    _InTransaction = true;
    return diagram.StartTransaction(tname ?? Name);
  }

  /// <summary>
  /// End the transaction started by <see cref="StartTransaction"/>: commit it with the name
  /// <see cref="TransactionResult"/>, or roll it back when that is null.
  /// </summary>
  /// <returns>true if this ended the top-level transaction</returns>
  public virtual bool StopTransaction() {
    // only the transaction this tool started is ended
    if (!_InTransaction) return false;
    _InTransaction = false;
    var diagram = Diagram;
    return TransactionResult == null ? diagram.RollbackTransaction() : diagram.CommitTransaction(TransactionResult);
  }

  /// <summary>
  /// Find a tool handle at the document point: an element of the <see cref="Adornment"/> that its
  /// adorned part holds under <paramref name="category"/>.
  /// </summary>
  /// <returns>the element directly inside the adornment, or null</returns>
  public virtual GraphObject FindToolHandleAt(Point p, string category) {
    return Diagram.FindElementAt(p,
      x => {
        // a handle is the element directly within its adornment
        while (x.Panel != null && x.Panel != x.Part) x = x.Panel;
        return x;
      },
      x => x.Part is Adornment ad && ad.AdornedPart?.FindAdornment(category) == ad && x != ad && x is not Placeholder);
  }

  /// <summary>
  /// Whether the mouse has moved from <paramref name="first"/> (by default the mouse-down view point)
  /// to <paramref name="last"/> (by default the latest view point) farther than <see cref="ToolManager.DragSize"/>
  /// in either direction.
  /// </summary>
  public virtual bool IsBeyondDragSize(Point? first = null, Point? last = null) {
    var diagram = Diagram;
    var p1 = first ?? diagram.FirstInput.ViewPoint;
    var p2 = last ?? diagram.LastInput.ViewPoint;
    var sz = diagram.ToolManager.DragSize;
    return Math.Abs(p2.X - p1.X) > sz.Width || Math.Abs(p2.Y - p1.Y) > sz.Height;
  }

  /// <summary>
  /// Perform the click behavior at the latest mouse point: raise the element or background
  /// clicked <see cref="DiagramEvent"/>s for a single, double or context click, and call the
  /// <see cref="GraphObject.Click"/> handlers of the element and its containing panels until one
  /// handles the event, or else the diagram's <see cref="Diagram.Click"/>, <see cref="Diagram.DoubleClick"/>
  /// or <see cref="Diagram.ContextClick"/> handler.
  /// </summary>
  /// <param name="navig">the optional function that turns a found element into the element clicked</param>
  /// <param name="pred">the optional predicate that the clicked element must satisfy</param>
  /// <returns>true if a click handler set <see cref="InputEvent.Handled"/></returns>
  public virtual bool StandardMouseClick(Func<GraphObject, GraphObject> navig = null, Func<GraphObject, bool> pred = null) {
    var diagram = Diagram;
    var e = diagram.LastInput;
    e.Handled = false;
    var obj = diagram.FindElementAt(e.DocumentPoint, navig, pred == null ? null : x => pred(x));
    e.TargetElement = obj;
    var right = e.Right;
    var count = e.ClickCount;
    if (obj != null) {
      if (right) diagram.RaiseElementContextClicked(obj);
      else if (count == 2) diagram.RaiseElementDoubleClicked(obj);
      else diagram.RaiseElementSingleClicked(obj);
      if (!right) {
        for (var o = obj; o != null; o = o.Panel) {
          if (o.Click == null) continue;
          o.Click(e, o);
          if (e.Handled) break;
        }
      }
    } else {
      if (right) {
        diagram.RaiseBackgroundContextClicked();
        diagram.ContextClick?.Invoke(e);
      } else if (count == 2) {
        diagram.RaiseBackgroundDoubleClicked();
        diagram.DoubleClick?.Invoke(e);
      } else {
        diagram.RaiseBackgroundSingleClicked();
        diagram.Click?.Invoke(e);
      }
    }
    return e.Handled;
  }

  /// <summary>
  /// Change the selection for a click at the latest mouse point: the selectable part there (or its
  /// nearest selectable containing group) is selected alone, toggled with Control, or added with Shift;
  /// a click on the background clears the selection unless Control or Shift is held.
  /// </summary>
  public virtual void StandardMouseSelect() {
    var diagram = Diagram;
    if (!diagram.AllowSelect) return;
    var e = diagram.LastInput;
    var part = diagram.FindPartAt(e.DocumentPoint, false);
    while (part != null && !part.CanSelect()) part = part.ContainingGroup;
    if (part == null) {
      if (!e.Control && !e.Meta && !e.Shift) diagram.ClearSelection();
      return;
    }
    if (e.Control || e.Meta) {
      diagram.RaiseChangingSelection(diagram.Selection);
      part.IsSelected = !part.IsSelected;
      diagram.RaiseChangedSelection(diagram.Selection);
    } else if (e.Shift) {
      if (part.IsSelected) return;
      diagram.RaiseChangingSelection(diagram.Selection);
      part.IsSelected = true;
      diagram.RaiseChangedSelection(diagram.Selection);
    } else if (!part.IsSelected) {
      diagram.Select(part);
    }
  }

  /// <summary>
  /// Track the element under the mouse: when it changes, call the <see cref="GraphObject.MouseLeave"/>
  /// handlers of the elements left and the <see cref="GraphObject.MouseEnter"/> handlers of the elements
  /// entered; then call the <see cref="GraphObject.MouseOver"/> handlers up the panels (or the diagram's
  /// <see cref="Diagram.MouseOver"/>) and show the element's <see cref="GraphObject.Cursor"/>.
  /// </summary>
  public virtual void StandardMouseOver() {
    var diagram = Diagram;
    if (diagram == null) return;
    var e = diagram.LastInput;
    var obj = diagram.FindElementAt(e.DocumentPoint);
    e.TargetElement = obj;
    var old = diagram._CurrentEnterLeaveElement;
    if (obj != old) {
      diagram._CurrentEnterLeaveElement = obj;
      DoCurrentElementChanged(old, obj);
      // leave the elements that do not contain the new one, innermost first
      for (var o = old; o != null; o = o.Panel) {
        if (obj != null && (o == obj || obj.IsContainedBy(o))) break;
        o.MouseLeave?.Invoke(e, o, obj);
      }
      for (var o = obj; o != null; o = o.Panel) {
        if (old != null && (o == old || old.IsContainedBy(o))) break;
        o.MouseEnter?.Invoke(e, o, old);
      }
    }
    var cursor = "";
    e.Handled = false;
    if (obj != null) {
      for (var o = obj; o != null; o = o.Panel) {
        if (cursor == "" && !string.IsNullOrEmpty(o.Cursor)) cursor = o.Cursor;
        if (e.Handled || o.MouseOver == null) continue;
        o.MouseOver(e, o);
      }
    } else {
      diagram.MouseOver?.Invoke(e);
    }
    diagram.CurrentCursor = cursor;
  }

  /// <summary>
  /// Scroll or zoom for a mouse-wheel event, following <see cref="ToolManager.MouseWheelBehavior"/>;
  /// the Control key swaps the two, and Shift scrolls horizontally. When the diagram changes, the
  /// event stops bubbling.
  /// </summary>
  public virtual void StandardMouseWheel() {
    var diagram = Diagram;
    var e = diagram.LastInput;
    var delta = e.Delta;
    if (delta == 0) return;
    var zoom = diagram.ToolManager.MouseWheelBehavior == WheelMode.Zoom;
    if (e.Control) zoom = !zoom;
    if (zoom) {
      var cmd = diagram.CommandHandler;
      if (cmd == null) return;
      var oldscale = diagram.Scale;
      diagram.ZoomPoint = e.ViewPoint;
      if (delta > 0) { if (cmd.CanIncreaseZoom()) cmd.IncreaseZoom(); }
      else if (cmd.CanDecreaseZoom()) cmd.DecreaseZoom();
      diagram.ZoomPoint = new Point(double.NaN, double.NaN);
      if (diagram.Scale != oldscale) e.Bubbles = false;
    } else {
      var oldpos = diagram.Position;
      if (e.Shift) {
        if (!diagram.AllowHorizontalScroll) return;
        diagram.Scroll(ScrollUnit.Line, delta > 0 ? ScrollDirection.Left : ScrollDirection.Right, 3);
      } else {
        if (!diagram.AllowVerticalScroll) return;
        diagram.Scroll(ScrollUnit.Line, delta > 0 ? ScrollDirection.Up : ScrollDirection.Down, 3);
      }
      if (diagram.Position != oldpos) e.Bubbles = false;
    }
  }

  /// <summary>
  /// Call <see cref="DoWaitAfter"/> with a copy of the event <paramref name="e"/> after <paramref name="delay"/>,
  /// unless <see cref="CancelWaitAfter"/> or another call to this method comes first.
  /// </summary>
  public virtual void StandardWaitAfter(TimeSpan delay, InputEvent e) {
    CancelWaitAfter();
    var evt = new InputEvent(e);
    CancellationTokenSource cts = null;
    cts = Util.SetTimeout(() => {
      if (_WaitCTS != cts) return;
      _WaitCTS = null;
      DoWaitAfter(evt);
    }, delay, Diagram);
    _WaitCTS = cts;
  }

  /// <summary>
  /// Cancel any pending call to <see cref="DoWaitAfter"/>.
  /// </summary>
  public virtual void CancelWaitAfter() {
    if (_WaitCTS == null) return;
    Util.ClearTimeout(_WaitCTS);
    _WaitCTS = null;
  }

  /// <summary>
  /// Whether a multi-touch gesture may zoom: the diagram must allow zooming and have the
  /// "hasGestureZoom" input option.
  /// </summary>
  public virtual bool CanStartMultiTouch() {
    var diagram = Diagram;
    return diagram.AllowZoom && diagram.GetInputOption("hasGestureZoom") is true;
  }

  /// <summary>
  /// Start a pinch zoom: stop this tool if it is not the default one, and remember the scale and
  /// the distance between the two touch points.
  /// </summary>
  public virtual void StandardPinchZoomStart() {
    var diagram = Diagram;
    if (diagram.CurrentTool != diagram.DefaultTool) diagram.CurrentTool.DoCancel();
    diagram._OrigScale = diagram.Scale;
    diagram._StartDist = TouchDistance(diagram);
  }

  /// <summary>
  /// Continue a pinch zoom: scale the diagram by the ratio of the current distance between the
  /// two touch points to the starting one, around their midpoint.
  /// </summary>
  public virtual void StandardPinchZoomMove() {
    var diagram = Diagram;
    if (diagram._StartDist <= 0) return;
    var e = diagram.LastInput;
    var p1 = e.GetMultiTouchViewPoint(0, diagram._LastTouchpt);
    var p2 = e.GetMultiTouchViewPoint(1, e.ViewPoint);
    var scale = diagram._OrigScale * Math.Sqrt(p1.DistanceSquared(p2)) / diagram._StartDist;
    scale = Math.Max(diagram.MinScale, Math.Min(diagram.MaxScale, scale));
    diagram.ZoomPoint = new Point((p1.X + p2.X) / 2, (p1.Y + p2.Y) / 2);
    diagram.Scale = scale;
    diagram.ZoomPoint = new Point(double.NaN, double.NaN);
  }

  private static double TouchDistance(Diagram diagram) {
    var e = diagram.LastInput;
    var p1 = e.GetMultiTouchViewPoint(0, diagram._LastTouchpt);
    var p2 = e.GetMultiTouchViewPoint(1, e.ViewPoint);
    return Math.Sqrt(p1.DistanceSquared(p2));
  }
}
