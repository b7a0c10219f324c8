namespace Northwoods.Go.Tools;

/// <summary>
/// This tool lets the user move the selected parts by dragging, or copy them when the Control key is held.
/// </summary>
/// <remarks>
/// <para>
/// The tool starts on a left-button drag beyond the drag size from a part that can move or be copied; that
/// part is selected if it was not. It moves the selection, together with group members and the links
/// between moved nodes (see <see cref="CommandHandler.ComputeEffectiveCollection"/>), by the mouse offset
/// through <see cref="Diagram.ComputeMove"/> and the <see cref="DragOptions"/>. Holding Control, when the
/// diagram allows copying, drags copies instead. The mouse-up drops the parts onto the group under the
/// mouse, if any, and commits one "Move" or "Copy" transaction; Escape puts everything back.
/// With <see cref="DraggingOptions.DragsLink"/>, a lone selected link is dragged free of its nodes, the
/// <see cref="RelinkingTool"/> shows the valid ports near its ends, and the drop connects it to them.
/// </para>
/// <para>
/// When the diagram allows dragging out and the mouse leaves the viewport, the drag continues as a
/// drag-and-drop between diagrams: while over another diagram that allows dropping, copies of the
/// parts follow the mouse there, and dropping them commits them in that diagram and raises its
/// <b>ExternalElementsDropped</b> event.
/// </para>
/// </remarks>
public class DraggingTool : Tool {
  /// <summary>The tool running a drag-and-drop between diagrams, or null.</summary>
  internal static DraggingTool _Source;
  /// <summary>The diagram that the drag-and-drop between diagrams is over: the source's or a target's.</summary>
  internal static Diagram _CurrentDiagram;

  private Point _StartPoint;
  private IDictionary<Part, DraggingInfo> _ExternalParts;

  /// <summary>
  /// The constructor sets the <see cref="Tool.Name"/> to "Dragging".
  /// </summary>
  public DraggingTool() {
    Name = "Dragging";
  }

  /// <summary>Gets or sets the options for moving parts: grid snapping, and which related parts move too.</summary>
  public DraggingOptions DragOptions { get; set; } = new DraggingOptions();

  /// <summary>Gets or sets whether links avoiding nodes are rerouted while dragging, not only at the end. The default is true.</summary>
  public bool IsComplexRoutingRealtime { get; set; } = true;

  /// <summary>Gets the part at the mouse-down point that started the drag.</summary>
  public Part CurrentPart { get; private set; }

  /// <summary>Gets the parts being moved, with their locations when the drag started.</summary>
  public IDictionary<Part, DraggingInfo> DraggedParts { get; private set; }

  /// <summary>Gets the copies being dragged instead of the <see cref="DraggedParts"/>, or null.</summary>
  public IDictionary<Part, DraggingInfo> CopiedParts { get; private set; }

  /// <summary>
  /// This tool can start on a left-button drag beyond the drag size from a part that can be moved
  /// or copied, when the diagram allows moving, copying or dragging out.
  /// </summary>
  public override bool CanStart() {
    if (!IsEnabled) return false;
    var diagram = Diagram;
    if (diagram.IsReadOnly && !diagram.AllowDragOut) return false;
    if (!diagram.AllowMove && !diagram.AllowCopy && !diagram.AllowDragOut) return false;
    if (!diagram.LastInput.Left) return false;
    if (diagram.CurrentTool != this && !IsBeyondDragSize()) return false;
    return FindDraggablePart() != null;
  }

  private Part FindDraggablePart() {
    var diagram = Diagram;
    var part = diagram.FindPartAt(diagram.FirstInput.DocumentPoint, true);
    while (part != null && !part.CanMove() && !part.CanCopy()) part = part.ContainingGroup;
    return part;
  }

  /// <summary>
  /// Select the part at the mouse-down point if it is not selected, gather the parts to move,
  /// capture the mouse and start a transaction.
  /// </summary>
  public override void DoActivate() {
    var diagram = Diagram;
    CurrentPart = FindDraggablePart();
    if (CurrentPart == null) return;
    if (!CurrentPart.IsSelected) {
      var e = diagram.LastInput;
      if (e.Control || e.Shift || e.Meta) {
        diagram.RaiseChangingSelection(diagram.Selection);
        CurrentPart.IsSelected = true;
        diagram.RaiseChangedSelection(diagram.Selection);
      } else {
        diagram.Select(CurrentPart);
      }
    }
    _StartPoint = diagram.FirstInput.DocumentPoint;
    IsActive = true;
    // with DragsLink, a lone relinkable link is dragged free of its nodes and reconnects where it is dropped
    if (DragOptions.DragsLink && CurrentPart is Link link && diagram.AllowRelink && diagram.Selection.Count == 1) diagram.DraggedLink = link;
    DraggedParts = diagram.CommandHandler.ComputeEffectiveCollection(diagram.Selection, DragOptions);
    diagram.IsMouseCaptured = true;
    StartTransaction("Drag");
    diagram._SuspendRouting(DraggedParts);
    if (diagram.DraggedLink != null) {
      diagram.DraggedLink.FromNode = null;
      diagram.DraggedLink.ToNode = null;
    }
  }

  /// <summary>
  /// End any drag between diagrams, resume routing, stop the transaction and release the mouse.
  /// </summary>
  public override void DoDeactivate() {
    var diagram = Diagram;
    if (_Source == this) {
      if (_CurrentDiagram != diagram) LeaveExternal(_CurrentDiagram);
      _Source = null;
      _CurrentDiagram = null;
    }
    if (diagram.DraggedLink != null) {
      diagram.ToolManager.RelinkingTool?.StopDraggingMouseMove();
      diagram.DraggedLink = null;
    }
    diagram.StopAutoScroll();
    diagram._ResumeRouting(DraggedParts);
    StopTransaction();
    diagram.IsMouseCaptured = false;
    diagram.CurrentCursor = "";
    IsActive = false;
  }

  /// <summary>
  /// Forget the dragged parts.
  /// </summary>
  public override void DoStop() {
    CurrentPart = null;
    DraggedParts = null;
    CopiedParts = null;
    _ExternalParts = null;
  }

  /// <summary>
  /// Remove any copies and put the dragged parts back where they were, then stop the tool.
  /// </summary>
  public override void DoCancel() {
    if (IsActive) Restore();
    StopTool();
  }

  // remove any copies from this diagram and put the dragged parts (and a dragged link's ends) back where they were
  private void Restore() {
    var diagram = Diagram;
    if (CopiedParts != null) diagram.RemoveParts(CopiedParts.Keys);
    CopiedParts = null;
    diagram.MoveParts2(DraggedParts, new Point(0, 0), DragOptions, true);
    var link = diagram.DraggedLink;
    if (link != null) {
      Reconnect(link, diagram.OldFromPort, false);
      Reconnect(link, diagram.OldToPort, true);
    }
  }

  /// <summary>
  /// Move the parts (or their copies) with the mouse; outside the viewport of a diagram that allows
  /// dragging out, start a drag-and-drop between diagrams.
  /// </summary>
  public override void DoMouseMove() {
    if (!IsActive) return;
    if (_Source == this) { DoExternalMove(); return; }
    var diagram = Diagram;
    var e = diagram.LastInput;
    if (diagram.AllowDragOut && !diagram.ViewportBounds.Contains(e.DocumentPoint)) {
      _Source = this;
      _CurrentDiagram = diagram;
      diagram.IsMouseCaptured = false;
      // this returns when the drop is done or the drag is cancelled, having stopped this tool
      diagram.DoDragDrop();
      diagram.LastInput = e;
      return;
    }
    MoveTo(e);
    diagram.MouseDragOver?.Invoke(e);
    if (diagram.AllowHorizontalScroll || diagram.AllowVerticalScroll) diagram.DoAutoScroll(e.ViewPoint);
  }

  /// <summary>
  /// Drop the parts at the mouse-up point and commit the "Move" or "Copy" transaction, raising
  /// <b>SelectionMoved</b> or <b>SelectionCopied</b>; a drop onto another diagram is done there.
  /// </summary>
  public override void DoMouseUp() {
    if (IsActive) {
      if (_Source == this && _CurrentDiagram != Diagram) {
        DropExternal(_CurrentDiagram);
      } else {
        var diagram = Diagram;
        var e = diagram.LastInput;
        MoveTo(e);
        if (diagram.DraggedLink != null) DragLinkEnds(diagram.DraggedLink, true);
        var parts = CopiedParts ?? DraggedParts;
        if (CopiedParts != null || CurrentPart.CanMove()) DropOnto(diagram, e, parts.Keys);
        if (CopiedParts != null) {
          diagram.Select(CopiedParts.Keys);
          TransactionResult = "Copy";
          diagram.RaiseSelectionCopied(diagram.Selection);
        } else if (diagram.AllowMove) {
          TransactionResult = "Move";
          diagram.RaiseSelectionMoved(diagram.Selection);
        }
        diagram.InvalidateDocumentBounds();
      }
    }
    StopTool();
  }

  // move the dragged parts, or copies of them when the copy key is held, by the offset from the mouse-down point
  private void MoveTo(InputEvent e) {
    var diagram = Diagram;
    var offset = e.DocumentPoint.Subtract(_StartPoint);
    var copying = e.Control && diagram.AllowCopy && diagram.AllowInsert && !diagram.IsReadOnly && !diagram.IsModelReadOnly;
    if (copying && CopiedParts == null) {
      diagram.MoveParts2(DraggedParts, new Point(0, 0), DragOptions, true);
      CopiedParts = CopyInto(diagram, true);
    } else if (!copying && CopiedParts != null) {
      diagram.RemoveParts(CopiedParts.Keys);
      CopiedParts = null;
    }
    if (CopiedParts != null) diagram.MoveParts2(CopiedParts, offset, DragOptions, false);
    else diagram.MoveParts2(DraggedParts, offset, DragOptions, true);
    if (diagram.DraggedLink != null) DragLinkEnds(diagram.DraggedLink, false);
  }

  // Find the valid ports near the ends of a dragged link: show them with the RelinkingTool's
  // temporary nodes while dragging, or connect the link to them.
  private void DragLinkEnds(Link link, bool reconnect) {
    var rt = Diagram.ToolManager.RelinkingTool;
    if (rt == null || link.PointsCount == 0) return;
    rt.Diagram = Diagram;
    rt.OriginalLink = link;
    var fromport = rt.FindTargetPortAt(link.GetPoint(0), false);
    var toport = rt.FindTargetPortAt(link.GetPoint(link.PointsCount - 1), true);
    rt.OriginalLink = null;
    if (reconnect) {
      Reconnect(link, fromport, false);
      Reconnect(link, toport, true);
    } else {
      rt.DoDraggingMouseMove(fromport?.Part as Node, fromport, toport?.Part as Node, toport);
    }
  }

  private static void Reconnect(Link link, GraphObject port, bool toend) {
    var node = port?.Part as Node;
    var pid = port?.PortId ?? "";
    if (toend) { link.ToNode = node; link.ToPortId = pid; }
    else { link.FromNode = node; link.FromPortId = pid; }
  }

  // The group under the mouse (or the group of the part there) that is not being dragged, and is there
  // other than by its placeholder following the dragged parts, receives the dropped top-level parts that
  // it accepts as members; a drop on the background calls the diagram's MouseDrop, and moves the parts
  // out of their groups when it handles top-level parts.
  private static void DropOnto(Diagram diagram, InputEvent e, ICollection<Part> parts) {
    var target = diagram.FindElementAt(e.DocumentPoint, x => x.Part, x => x is Part p && !parts.Contains(p) && !p.Layer.IsTemporary && !FollowsDragged(p, parts, e.DocumentPoint)) as Part;
    var group = target as Group ?? target?.ContainingGroup;
    var cmd = diagram.CommandHandler;
    if (group == null) {
      if (target != null) return;
      diagram.MouseDrop?.Invoke(e);
      if (diagram.HandlesDragDropForTopLevelParts) cmd.AddTopLevelParts(parts, true);
      return;
    }
    foreach (var p in parts) {
      if (p is Link || (p.ContainingGroup != null && parts.Contains(p.ContainingGroup))) continue;
      if (p.ContainingGroup != group && cmd.IsValidMember(group, p)) p.ContainingGroup = group;
    }
  }

  // whether a group is at the point only because its placeholder covers its dragged members:
  // the point is outside its other visible members with the placeholder's padding
  private static bool FollowsDragged(Part p, ICollection<Part> parts, Point pt) {
    if (p is not Group g || g.Placeholder == null || !g.MemberParts.Any(parts.Contains)) return false;
    var others = g.MemberParts.Where(m => m.IsVisible() && !parts.Contains(m));
    return !g.Diagram.ComputePartsBounds(others).Inflate(g.Placeholder.Padding).Contains(pt);
  }

  // while dragging between diagrams, follow the diagram that the mouse is over
  private void DoExternalMove() {
    var cur = _CurrentDiagram;
    var e = cur.LastInput;
    if (e.EventType == InputEventType.DragLeave) {
      if (cur != Diagram) LeaveExternal(cur);
      _CurrentDiagram = Diagram;
      return;
    }
    var target = e.TargetDiagram;
    if (target != null && target != cur) {
      if (cur != Diagram) LeaveExternal(cur);
      _CurrentDiagram = cur = target;
      if (target != Diagram) EnterExternal(target);
    }
    if (cur == Diagram) {
      MoveTo(e);
    } else if (_ExternalParts != null) {
      cur.MoveParts2(_ExternalParts, e.DocumentPoint.Subtract(_StartPoint), DragOptions, false);
    }
  }

  // copy the dragged parts into a diagram that accepts the drop, in a transaction there
  private void EnterExternal(Diagram target) {
    _ExternalParts = null;
    if (ComputeDropEffect(target) != DropEffect.Copy) return;
    target.StartTransaction("ExternalCopy");
    _ExternalParts = CopyInto(target, false);
  }

  // copy the dragged parts into a diagram, placing each copied node where its original was when the drag started
  private IDictionary<Part, DraggingInfo> CopyInto(Diagram target, bool check) {
    var copies = target.CopyParts(DraggedParts.Keys, target, check);
    foreach (var kv in copies) {
      if (kv.Value is not Link && DraggedParts.TryGetValue(kv.Key, out var info)) kv.Value.Location = info.Point;
    }
    return target.CommandHandler.ComputeEffectiveCollection(copies.Values, DragOptions);
  }

  // remove the copies from a diagram that the mouse has left
  private void LeaveExternal(Diagram target) {
    if (_ExternalParts == null) return;
    target.RemoveParts(_ExternalParts.Keys);
    _ExternalParts = null;
    target.RollbackTransaction();
  }

  // commit the copies in the diagram they were dropped on, and leave the source diagram unchanged
  private void DropExternal(Diagram target) {
    var parts = _ExternalParts;
    _ExternalParts = null;
    TransactionResult = null;
    Restore();
    if (parts == null) return;
    var e = target.LastInput;
    target.MoveParts2(parts, e.DocumentPoint.Subtract(_StartPoint), DragOptions, false);
    DropOnto(target, e, parts.Keys);
    if (target.AllowSelect) target.Select(parts.Keys);
    target.CommitTransaction("ExternalCopy");
    target.RaiseExternalElementsDropped(target.Selection);
    target.DoFocus();
  }

  /// <summary>
  /// The effect of dropping the current drag on the given diagram: a move within the source diagram
  /// (a copy while copying), a copy into another diagram that allows dropping and may be changed,
  /// and otherwise none.
  /// </summary>
  internal static DropEffect ComputeDropEffect(Diagram diagram) {
    var source = _Source;
    if (source == null || diagram == null) return DropEffect.None;
    if (diagram == source.Diagram) return source.CopiedParts != null ? DropEffect.Copy : DropEffect.Move;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly || !diagram.AllowDrop) return DropEffect.None;
    return DropEffect.Copy;
  }
}
