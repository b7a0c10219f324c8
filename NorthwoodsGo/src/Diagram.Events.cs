using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Input;

using Northwoods.Go.Tools;
using Northwoods.Go.Layouts;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net.Http;
using System.Security.Cryptography;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Northwoods.Go {
  public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip {
    // Diagram events

    /// <summary>
    ///     Occurs when the user double-clicks on a GraphObject.
    /// </summary>
    public event EventHandler<DiagramEvent> ElementDoubleClicked {
      add { _ElementDoubleClicked += value; }
      remove { _ElementDoubleClicked -= value; }
    }

    /// <summary>
    ///     Occurs when the user context-clicks on a GraphObject.
    /// </summary>
    public event EventHandler<DiagramEvent> ElementContextClicked {
      add { _ElementContextClicked += value; }
      remove { _ElementContextClicked -= value; }
    }

    /// <summary>
    ///     Occurs when a new <see cref="Part" /> has been created by a tool.
    /// </summary>
    public event EventHandler<DiagramEvent> PartCreated {
      add { _PartCreated += value; }
      remove { _PartCreated -= value; }
    }

    /// <summary>
    ///     Occurs when a <see cref="GraphObject" /> is resized at the behest of the user.
    /// </summary>
    public event EventHandler<DiagramEvent> PartResized {
      add { _PartResized += value; }
      remove { _PartResized -= value; }
    }

    /// <summary>
    ///     Occurs when a <see cref="GraphObject" /> is rotated at the behest of the user.
    /// </summary>
    public event EventHandler<DiagramEvent> PartRotated {
      add { _PartRotated += value; }
      remove { _PartRotated -= value; }
    }

    /// <summary>
    ///     Occurs when the user has done something that moves some selected parts.
    /// </summary>
    public event EventHandler<DiagramEvent> SelectionMoved {
      add { _SelectionMoved += value; }
      remove { _SelectionMoved -= value; }
    }

    /// <summary>
    ///     Occurs when the user has copied the selection.
    /// </summary>
    /// <seealso cref="CopyingTool" />
    public event EventHandler<DiagramEvent> SelectionCopied {
      add { _SelectionCopied += value; }
      remove { _SelectionCopied -= value; }
    }

    // Tool events

    /// <summary>
    ///     Occurs when the user is about to delete the selected parts.
    /// </summary>
    public event EventHandler<DiagramEvent> SelectionDeleting {
      add { _SelectionDeleting += value; }
      remove { _SelectionDeleting -= value; }
    }

    /// <summary>
    ///     Occurs after the user has done something to delete the selected parts.
    /// </summary>
    public event EventHandler<DiagramEvent> SelectionDeleted {
      add { _SelectionDeleted += value; }
      remove { _SelectionDeleted -= value; }
    }

    /// <summary>
    ///     Occurs after the user has grouped some selected parts.
    /// </summary>
    public event EventHandler<DiagramEvent> SelectionGrouped {
      add { _SelectionGrouped += value; }
      remove { _SelectionGrouped -= value; }
    }

    /// <summary>
    ///     Occurs after the user has ungrouped some selected parts.
    /// </summary>
    public event EventHandler<DiagramEvent> SelectionUngrouped {
      add { _SelectionUngrouped += value; }
      remove { _SelectionUngrouped -= value; }
    }

    /// <summary>
    ///     Occurs after a <see cref="Group" /> has been collapsed.
    /// </summary>
    public event EventHandler<DiagramEvent> SubGraphCollapsed {
      add { _SubGraphCollapsed += value; }
      remove { _SubGraphCollapsed -= value; }
    }

    /// <summary>
    ///     Occurs after a <see cref="Group" /> has been expanded.
    /// </summary>
    public event EventHandler<DiagramEvent> SubGraphExpanded {
      add { _SubGraphExpanded += value; }
      remove { _SubGraphExpanded -= value; }
    }

    /// <summary>
    ///     Occurs after the user has edited some text in a <see cref="TextBlock" />.
    /// </summary>
    public event EventHandler<DiagramEvent> TextEdited {
      add { _TextEdited += value; }
      remove { _TextEdited -= value; }
    }

    /// <summary>
    ///     Occurs after the user has collapsed a tree of nodes.
    /// </summary>
    public event EventHandler<DiagramEvent> TreeCollapsed {
      add { _TreeCollapsed += value; }
      remove { _TreeCollapsed -= value; }
    }

    /// <summary>
    ///     Occurs after the user has expanded a tree of nodes.
    /// </summary>
    public event EventHandler<DiagramEvent> TreeExpanded {
      add { _TreeExpanded += value; }
      remove { _TreeExpanded -= value; }
    }

    /// <summary>
    ///     Occurs after the value of <see cref="Diagram.ViewportBounds" /> has been set.
    /// </summary>
    public event EventHandler<DiagramEvent> ViewportBoundsChanged {
      add { _ViewportBoundsChanged += value; }
      remove { _ViewportBoundsChanged -= value; }
    }

    /// <summary>
    ///     Make a DiagramEvent.
    /// </summary>
    private DiagramEvent MakeDiagramEvent(DiagramEventName name, object sub, object param) {
      // Every event carries this diagram, so handlers need not rely on the sender.
      return new DiagramEvent { Name = name, Subject = sub, Parameter = param, Diagram = this };
    }


    private EventHandler<DiagramEvent> GetDiagramEventHandler(DiagramEventName name) {
      switch (name) {
        case DiagramEventName.InitialAnimationStarting:
          return _InitialAnimationStarting;
        case DiagramEventName.AnimationStarting:
          return _AnimationStarting;
        case DiagramEventName.AnimationFinished:
          return _AnimationFinished;
        case DiagramEventName.BackgroundSingleClicked:
          return _BackgroundSingleClicked;
        case DiagramEventName.BackgroundDoubleClicked:
          return _BackgroundDoubleClicked;
        case DiagramEventName.BackgroundContextClicked:
          return _BackgroundContextClicked;
        case DiagramEventName.ChangingSelection:
          return _ChangingSelection;
        case DiagramEventName.ChangedSelection:
          return _ChangedSelection;
        case DiagramEventName.ClipboardChanged:
          return _ClipboardChanged;
        case DiagramEventName.ClipboardPasted:
          return _ClipboardPasted;
        case DiagramEventName.DocumentBoundsChanged:
          return _DocumentBoundsChanged;
        case DiagramEventName.ExternalElementsDropped:
          return _ExternalElementsDropped;
        case DiagramEventName.GainedFocus:
          return _GainedFocus;
        case DiagramEventName.InitialLayoutCompleted:
          return _InitialLayoutCompleted;
        case DiagramEventName.LayoutCompleted:
          return _LayoutCompleted;
        case DiagramEventName.LinkDrawn:
          return _LinkDrawn;
        case DiagramEventName.LinkRelinked:
          return _LinkRelinked;
        case DiagramEventName.LinkReshaped:
          return _LinkReshaped;
        case DiagramEventName.LostFocus:
          return _LostFocus;
        case DiagramEventName.Modified:
          return _Modified;

        case DiagramEventName.ElementSingleClicked:
          return _ElementSingleClicked;
        case DiagramEventName.ElementDoubleClicked:
          return _ElementDoubleClicked;
        case DiagramEventName.ElementContextClicked:
          return _ElementContextClicked;
        case DiagramEventName.PartCreated:
          return _PartCreated;
        case DiagramEventName.PartResized:
          return _PartResized;
        case DiagramEventName.PartRotated:
          return _PartRotated;
        case DiagramEventName.SelectionMoved:
          return _SelectionMoved;
        case DiagramEventName.SelectionCopied:
          return _SelectionCopied;
        case DiagramEventName.SelectionDeleted:
          return _SelectionDeleted;
        case DiagramEventName.SelectionDeleting:
          return _SelectionDeleting;
        case DiagramEventName.SelectionGrouped:
          return _SelectionGrouped;
        case DiagramEventName.SelectionUngrouped:
          return _SelectionUngrouped;
        case DiagramEventName.SubGraphCollapsed:
          return _SubGraphCollapsed;
        case DiagramEventName.SubGraphExpanded:
          return _SubGraphExpanded;
        case DiagramEventName.TextEdited:
          return _TextEdited;
        case DiagramEventName.TreeCollapsed:
          return _TreeCollapsed;
        case DiagramEventName.TreeExpanded:
          return _TreeExpanded;
        case DiagramEventName.ViewportBoundsChanged:
          return _ViewportBoundsChanged;
        default:
          // InvalidateDraw is not listed here, so it can be raised only through
          // RaiseInvalidateDraw.
          throw new ArgumentOutOfRangeException("name", name, "Not a DiagramEventName that can be raised");
      }
    }

    /// <summary>
    ///     Raises the specified event.
    /// </summary>
    /// <param name="name">A <see cref="DiagramEventName" /> that specifies which event to raise.</param>
    /// <param name="subject">
    ///     The value of the
    ///     <see cref="DiagramEvent.Subject" />
    ///     property.
    /// </param>
    /// <param name="parameter">
    ///     The value of the <see cref="DiagramEvent.Parameter" /> property.
    ///     This parameter is optional.
    /// </param>
    [Undocumented]
    public void RaiseDiagramEvent(DiagramEventName name, object subject = null, object parameter = null) {
      var handler = GetDiagramEventHandler(name);
      // The handler field is read once and stored before the call, so a handler removed during
      // invocation still runs this time. Names missing from the switch, such as None, throw
      // instead of being raised.
      handler?.Invoke(this, MakeDiagramEvent(name, subject, parameter));
    }

    internal void RaiseInitialAnimationStarting(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.InitialAnimationStarting, sub, param);
      _InitialAnimationStarting?.Invoke(this, e);
    }

    internal void RaiseAnimationStarting(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.AnimationStarting, sub, param);
      _AnimationStarting?.Invoke(this, e);
    }

    internal void RaiseAnimationFinished(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.AnimationFinished, sub, param);
      _AnimationFinished?.Invoke(this, e);
    }

    internal void RaiseBackgroundSingleClicked(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.BackgroundSingleClicked, sub, param);
      _BackgroundSingleClicked?.Invoke(this, e);
    }

    internal void RaiseBackgroundDoubleClicked(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.BackgroundDoubleClicked, sub, param);
      _BackgroundDoubleClicked?.Invoke(this, e);
    }

    internal void RaiseBackgroundContextClicked(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.BackgroundContextClicked, sub, param);
      _BackgroundContextClicked?.Invoke(this, e);
    }

    internal void RaiseChangingSelection(object selection = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ChangingSelection, selection, param);
      _ChangingSelection?.Invoke(this, e);
    }

    internal void RaiseChangedSelection(object selection = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ChangedSelection, selection, param);
      _ChangedSelection?.Invoke(this, e);
    }

    internal void RaiseClipboardChanged(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ClipboardChanged, coll, param);
      _ClipboardChanged?.Invoke(this, e);
    }

    internal void RaiseClipboardPasted(object selection = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ClipboardPasted, selection, param);
      _ClipboardPasted?.Invoke(this, e);
    }

    internal void RaiseDocumentBoundsChanged(object selection = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.DocumentBoundsChanged, selection, param);
      _DocumentBoundsChanged?.Invoke(this, e);
    }

    internal void RaiseExternalElementsDropped(Object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ExternalElementsDropped, coll, param);
      _ExternalElementsDropped?.Invoke(this, e);
    }

    internal void RaiseGainedFocus(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.GainedFocus, sub, param);
      _GainedFocus?.Invoke(this, e);
    }

    internal void RaiseInitialLayoutCompleted(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.InitialLayoutCompleted, sub, param);
      _InitialLayoutCompleted?.Invoke(this, e);
    }

    internal void RaiseInvalidateDraw(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.None, sub, param);
      _InvalidateDraw?.Invoke(this, e);
    }

    internal void RaiseLayoutCompleted(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.LayoutCompleted, sub, param);
      _LayoutCompleted?.Invoke(this, e);
    }

    internal void RaiseLinkDrawn(object link = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.LinkDrawn, link, param);
      _LinkDrawn?.Invoke(this, e);
    }

    internal void RaiseLinkRelinked(object link = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.LinkRelinked, link, param);
      _LinkRelinked?.Invoke(this, e);
    }

    internal void RaiseLinkReshaped(object link = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.LinkReshaped, link, param);
      _LinkReshaped?.Invoke(this, e);
    }

    internal void RaiseElementContextClicked(object obj = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ElementContextClicked, obj, param);
      _ElementContextClicked?.Invoke(this, e);
    }

    internal void RaiseLostFocus(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.LostFocus, sub, param);
      _LostFocus?.Invoke(this, e);
    }

    internal void RaiseModified(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.Modified, sub, param);
      _Modified?.Invoke(this, e);
    }

    internal void RaiseElementDoubleClicked(object obj = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ElementDoubleClicked, obj, param);
      _ElementDoubleClicked?.Invoke(this, e);
    }

    internal void RaiseElementSingleClicked(object obj = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ElementSingleClicked, obj, param);
      _ElementSingleClicked?.Invoke(this, e);
    }

    internal void RaisePartCreated(object part = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.PartCreated, part, param);
      _PartCreated?.Invoke(this, e);
    }

    internal void RaisePartResized(object part = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.PartResized, part, param);
      _PartResized?.Invoke(this, e);
    }

    internal void RaisePartRotated(object part = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.PartRotated, part, param);
      _PartRotated?.Invoke(this, e);
    }

    internal void RaiseTextEdited(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.TextEdited, coll, param);
      _TextEdited?.Invoke(this, e);
    }

    internal void RaiseTreeCollapsed(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.TreeCollapsed, coll, param);
      _TreeCollapsed?.Invoke(this, e);
    }

    internal void RaiseTreeExpanded(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.TreeExpanded, coll, param);
      _TreeExpanded?.Invoke(this, e);
    }

    internal void RaiseSelectionCopied(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SelectionCopied, coll, param);
      _SelectionCopied?.Invoke(this, e);
    }

    internal void RaiseSelectionDeleting(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SelectionDeleting, coll, param);
      _SelectionDeleting?.Invoke(this, e);
    }

    internal void RaiseSelectionDeleted(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SelectionDeleted, coll, param);
      _SelectionDeleted?.Invoke(this, e);
    }

    internal void RaiseSelectionMoved(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SelectionMoved, coll, param);
      _SelectionMoved?.Invoke(this, e);
    }

    internal void RaiseSelectionGrouped(object group = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SelectionGrouped, group, param);
      _SelectionGrouped?.Invoke(this, e);
    }

    internal void RaiseSelectionUngrouped(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SelectionUngrouped, coll, param);
      _SelectionUngrouped?.Invoke(this, e);
    }

    internal void RaiseSubGraphCollapsed(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SubGraphCollapsed, coll, param);
      _SubGraphCollapsed?.Invoke(this, e);
    }

    internal void RaiseSubGraphExpanded(object coll = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.SubGraphExpanded, coll, param);
      _SubGraphExpanded?.Invoke(this, e);
    }

    internal void RaiseViewportBoundsChanged(object sub = null, object param = null) {
      var e = MakeDiagramEvent(DiagramEventName.ViewportBoundsChanged, sub, param);
      _ViewportBoundsChanged?.Invoke(this, e);
    }

    internal bool CanAvoidNodes() {
      if (this.AnimationManager.IsTicking)
        return false; // don't avoid nodes while animating
      var t = this.CurrentTool;
      // Routing avoids nodes unless the current tool is the Dragging tool, routing is suspended
      // and realtime complex routing is off. The cast runs only when t is the tool found as
      // "Dragging", so that tool must be a DraggingTool or this throws.
      return ((t != ToolManager.FindTool("Dragging")) || (!_SuspendedRouting || ((DraggingTool)t).IsComplexRoutingRealtime));
    }

    internal bool IsUnoccupied(Rect r, Node skip = null) {
      return GetPositions(false, null, skip).IsUnoccupied(r.X, r.Y, r.Width, r.Height);
    }

    internal Rect ComputeOccupiedArea() {
      // When virtualized, the viewport stands in for the occupied area. When document bounds are
      // stale, fresh bounds are computed rather than returning the stale DocumentBounds.
      if (IsVirtualized)
        return ViewportBounds;
      if (_InvalidDocBounds)
        return ComputeBoundsNoValidate();
      return DocumentBounds;
    }

    internal PositionArray GetPositions(bool clearunoccupied, Group group, Node skip) {
      // make sure allocated
      var pa = _Positions;
      if (pa == null) {
        pa = new PositionArray(AvoidanceCellSize);
        _Positions = pa;
      }

      // determine relevant group
      var g = group;

      // is cached PositionArray still valid?
      var redo = pa.Invalid || pa.Group != g || pa.Skip != skip;

      // The cached array is keyed by both group and skip node. A call with a different skip node,
      // or a different group, rebuilds the whole array, not just the cells that changed.
      if (redo) {
        // determine the limits on the positions that are represented
        pa.LargeMarginX = Math.Max(pa.SmallMargin + 1, Math.Floor(AvoidanceLimit / AvoidanceCellSize.Width));
        pa.LargeMarginY = Math.Max(pa.SmallMargin + 1, Math.Floor(AvoidanceLimit / AvoidanceCellSize.Height));

        // This moves up to the nearest containing group that can avoid. A null result means no
        // such ancestor exists, and the whole diagram is considered.
        if (g != null)  // determine recursively whether nested groups can be ignored
          g = _FindAvoidableGroup(g);

        if (g == null) {
          // consider positions of all nodes in diagram
          var r = ComputeOccupiedArea();
          // This adds a margin around the occupied area so routes can pass outside the outermost
          // nodes.
          r = r.Inflate(100, 100);
          pa.Initialize(r);

          foreach (var node in Nodes) {
            var lay = node.Layer;
            // Nodes in invisible or temporary layers never mark cells as occupied.
            if (lay != null && lay.Visible && !lay.IsTemporary) {
              GetPositions1(node, skip);
            }
          }
        } else {
          // consider positions of all nodes in possibly containing group
          if (g.MemberParts.Count > 0) {
            // A group with no members skips Initialize, so the array keeps whatever extent it had
            // before. _Positions is the same object as pa here.
            var r = ComputePartsBounds(g.MemberParts, false);
            r = r.Inflate(20, 20);
            _Positions.Initialize(r);
          }

          foreach (var p in g.MemberParts) {
            var node = p as Node;
            if (node != null)
              GetPositions1(node, skip);
          }
        }

        // This stores the resolved avoidable group. The validity check above compares it with the
        // caller's group argument, so the two must match for the cache to be reused.
        pa.Group = g;  // group this array represents
        pa.Skip = skip;  // node to be ignored
        pa.Invalid = false;  // redone, so not invalid
      } else {
        // Clearing unoccupied cells applies only when the cached array is reused. A rebuilt array
        // is freshly initialized.
        if (clearunoccupied) {
          pa.ClearAllUnoccupied();
        }
      }

      return pa;
    }

    /// <summary>
    ///     Gets or sets the size of the cell used by the obstacle avoidance code.
    /// </summary>
    /// <remarks>
    ///     Setting this discards the cached array of cells; each dimension is at least 1.
    /// </remarks>
    [Undocumented]
    public Size AvoidanceCellSize {
      get => _AvoidanceCellSize;
      set {
        // The cached cell grid was built for the old cell size, so it is dropped. The next
        // GetPositions allocates a new one with the new size.
        _Positions = null;
        // Each dimension is clamped to at least 1 before being stored.
        _AvoidanceCellSize = new Size(Math.Max(1.0, value.Width), Math.Max(1.0, value.Height));
      }
    }

    /// <summary>
    ///     This determines the distance used as a limit in the PositionArray construction.
    /// </summary>
    /// <remarks>
    ///     The value is at least 1.
    /// </remarks>
    [Undocumented]
    public double AvoidanceLimit {
      get => _AvoidanceLimit;
      // Values below 1 are raised to 1.
      set => _AvoidanceLimit = Math.Max(1.0, value);
    }

    private Group _FindAvoidableGroup(Group grp) {
      if (grp.CanAvoid())
        return grp;

      // The recursion ends at a group with no containing group.
      if (grp.ContainingGroup != null)
        return _FindAvoidableGroup(grp.ContainingGroup);
      return null;
    }

    private void GetPositions1(Node node, Node skip) {
      // The skipped node and everything it would have marked are left out. A group that is skipped
      // also drops its members.
      if (node == skip)
        return;

      // only consider nodes that are visible
      if (!node.IsVisible())
        return;

      // An avoiding node marks its own avoidable rect. A non-avoiding group passes the job down to
      // its member nodes. A non-avoiding plain node marks nothing.
      if (node.CanAvoid()) {
        // mark all cells as "occupied" spanned by this node's avoidable bounds
        var r = node.GetAvoidableRect();
        _Positions.SetOccupied(r.X, r.Y, r.Width, r.Height);
      } else {
        var group = node as Group;
        if (group != null) {
          foreach (var p in group.MemberParts) {
            var node2 = p as Node;
            if (node2 != null)
              GetPositions1(node2, skip);
          }
        }
      }
    }

    internal void InvalidatePositionArray(Node node = null) {
      if (_Positions != null && !_Positions.Invalid) {
        // A change to a node that cannot avoid leaves the cache valid. A null node means the
        // caller invalidates the cache unconditionally.
        if ((node == null) || (node.CanAvoid())) {
          _Positions.Invalid = true;
        }
      }
    }

    /// <summary>
    ///     Gets or sets how often the <see cref="Diagram" /> tries to auto-scroll when the mouse is
    ///     dragged within an AutoScrollRegion near one of the edges.
    /// </summary>
    public TimeSpan AutoScrollInterval {
      get => _AutoScrollInterval;
      set {
        var old = _AutoScrollInterval;
        if (old != value) {
          _AutoScrollInterval = value;
          this.RaiseChanged("AutoScrollInterval", old, value);
        }
      }
    }

    /// <summary>
    ///     Gets or sets the area near the bounds of the viewport that causes mouse-dragging to cause auto-scrolling.
    /// </summary>
    public Margin AutoScrollRegion {
      get => _AutoScrollRegion;
      set {
        var old = _AutoScrollRegion;
        if (old != value) {
          _AutoScrollRegion = value;
          // A change in the auto-scroll margins invalidates document bounds as well as raising the
          // change notification.
          InvalidateDocumentBounds();
          this.RaiseChanged("AutoScrollRegion", old, value);
        }
      }
    }

    internal void DoAutoScroll(Point viewPt) {
      // The point is kept so later auto-scroll steps can recompute from the last mouse position.
      _AutoScrollPoint = viewPt;

      // Auto-scroll runs only while the computed position differs from the current one. Moving the
      // mouse out of the region therefore stops it.
      if (!ComputeAutoScrollPosition(_AutoScrollPoint).EqualsApprox(Position)) {
        StartAutoScroll();
      } else {
        StopAutoScroll();
      }
    }

    /// <summary>
    ///     This returns the new <see cref="Position" /> to which the diagram should auto-scroll.
    /// </summary>
    /// <param name="viewPnt">Current mouse position, in view coordinates</param>
    /// <returns>Positioned based on where the mouse is relative to the <see cref="AutoScrollRegion" />.</returns>
    [Undocumented]
    public Point ComputeAutoScrollPosition(Point viewPnt) {
      var p = Position;
      var asr = _AutoScrollRegion;
      // If all four margins are zero or negative, auto-scroll is disabled and the position is
      // unchanged.
      if (asr.Top <= 0 && asr.Left <= 0 && asr.Right <= 0 && asr.Bottom <= 0) {
        return p;
      }

      var clip = ViewportBounds;
      var s = Scale;
      // The view rectangle is in view pixels at origin 0,0. It is the viewport's document size
      // multiplied by the scale.
      var view = new Rect(0, 0, clip.Width * s, clip.Height * s);

      var diff = new Point(0, 0);

      // Speed rises in tiers toward the edge: one step in the outer band, two in the inner half,
      // and six in the inner quarter. Example: Left = 16 and line change 10. x = 12 gives -10, x =
      // 6 gives -20, and x = 3 gives -10 - 10 - 40 = -60.
      if (viewPnt.X >= view.X && viewPnt.X < ((view.X) + asr.Left) && AllowHorizontalScroll) {
        // Flooring a value of at least 1 makes each step a whole number of at least one view
        // pixel. A line change of 2.7 gives steps of 2.
        var hlc = Math.Max(ScrollHorizontalLineChange, 1);  // hlc should not be VERY small
        var smallchange = Math.Floor(hlc);  // calc integral change

        diff.X -= smallchange;  // go left.

        if (viewPnt.X < ((view.X) + asr.Left / 2)) {
          diff.X -= smallchange;
        }

        if (viewPnt.X < ((view.X) + asr.Left / 4)) {
          diff.X -= (4 * smallchange);
        }
      } else if (viewPnt.X <= (view.X + view.Width) && (viewPnt.X) > ((view.X + view.Width) - asr.Right) && AllowHorizontalScroll) {
        var hlc = Math.Max(ScrollHorizontalLineChange, 1);  // hlc should not be VERY small
        var smallchange = Math.Floor(hlc);  // calc integral change

        diff.X += smallchange;  // go right.

        if (viewPnt.X > ((view.X + view.Width) - asr.Right / 2)) {
          diff.X += smallchange;
        }

        if (viewPnt.X > ((view.X + view.Width) - asr.Right / 4)) {
          diff.X += (4 * smallchange);
        }
      }

      // Vertical scrolling is computed on its own, so near a corner both axes change at once.
      if (viewPnt.Y >= view.Y && viewPnt.Y < ((view.Y) + asr.Top) && AllowVerticalScroll) {
        var vlc = Math.Max(ScrollVerticalLineChange, 1);  // vlc should not be VERY small
        var smallchange = Math.Floor(vlc);  // calc integral change

        diff.Y -= smallchange;  // go up.

        if (viewPnt.Y < ((view.Y) + asr.Top / 2)) {
          diff.Y -= (smallchange);
        }

        if (viewPnt.Y < ((view.Y) + asr.Top / 4)) {
          diff.Y -= (4 * smallchange);
        }
      } else if (viewPnt.Y <= (view.Y + view.Height) && viewPnt.Y > ((view.Y + view.Height) - asr.Bottom) && AllowVerticalScroll) {
        var vlc = Math.Max(ScrollVerticalLineChange, 1);  // vlc should not be VERY small
        var smallchange = Math.Floor(vlc);  // calc integral change

        diff.Y += smallchange;  // go down.

        if (viewPnt.Y > ((view.Y + view.Height) - asr.Bottom / 2)) {
          diff.Y += smallchange;
        }

        if (viewPnt.Y > ((view.Y + view.Height) - asr.Bottom / 4)) {
          diff.Y += (4 * smallchange);
        }
      }

      if (!diff.EqualsApprox(Point._Origin)) {
        // diff is in view pixels, so it is divided by the scale to get document units. Example:
        // -60 at scale 2 moves Position.X by -30.
        p = new Point(p.X + diff.X / s, p.Y + diff.Y / s);
      }

      return p;
    }

    internal void AddRenderer(string name, IDrawingSurface surface) {
      // Adding under an existing name replaces that surface.
      _Renderers[name] = surface;
    }

    internal void RemoveRenderer(string name) {
      _Renderers.Remove(name);
    }

    internal void CacheGroupExternalLinks(bool start) {
      _UseGroupExternalLinkCache = start;
      if (!start) {
        // forget all cached link collections
        foreach (var n in Nodes) {
          // Caches are cleared only when caching stops. Starting again keeps no stale collections
          // because they were dropped the last time caching stopped.
          if ((n as Group) is Group g) {
            g._ExternalLinksConnected = null;
          }
        }
      }
    }

    /// <summary>
    ///     Gets or sets whether to output debugging messages from the library.
    /// </summary>
    public static bool Debug {
      get => _Debug;
      set => _Debug = value;
    }

    /// <summary>
    ///     Gets the current version of the library.
    /// </summary>
    /// <value>A string such as "11.0.0"</value>
    public static string VersionName => "11.0.0";

    private partial class DiagramLicense {
      [NonSerialized] internal Font _Font;
      [NonSerialized] internal string _Stroke;

      // Loaded DLLs may be specifically authenticated to use the components.
      // An entry in the static license key table matches the creating assembly with its license key.
      // Otherwise it's up to the loader of this DLL to set Diagram.LicenseKey before creating Diagrams.

      private bool _CheckLicense(Diagram d, ref string msg) {
        // The license key encodes the licensed component, its version,
        // and the name of the application or assembly that the license has been issued to.

        var asm = System.Reflection.Assembly.GetExecutingAssembly().FullName;
        // The component name is the part of the assembly's full name before the first comma.
        var DLLname = asm.Substring(0, asm.IndexOf(','));
        if (DLLname == "GoWpf") DLLname = "Northwoods.GoDiagram.Wpf";
        var licensee = "";
        var licensekey = "";
        var diaglicense = false;

        // The per-assembly key table is consulted only when there is a diagram with a creating
        // assembly and the table is not empty.
        if (d != null && d.CreatingAssembly != null && _LicenseKeysForDLLs.Count > 0) {
          // if the creating assembly has been specifically authorized,
          if (_LicenseKeysForDLLs.ContainsKey(d.CreatingAssembly)) {
            licensekey = _LicenseKeysForDLLs[d.CreatingAssembly];
            if (licensekey != null && licensekey != "") {
              // the application that is using this component also should be identified
              var a = d.CreatingAssembly.FullName;
              licensee = a.Substring(0, a.IndexOf(','));
            }
          } else {
            // otherwise just use the first license key that was specified
            licensekey = _LicenseKeysForDLLs.First().Value;
            var a = _LicenseKeysForDLLs.First().Key.FullName;
            licensee = a.Substring(0, a.IndexOf(','));
          }
        }

        // This falls back to the static LicenseKey. diaglicense makes a name mismatch be reported
        // as an application-name mismatch.
        if (licensekey == null || licensekey == "") {
          licensekey = LicenseKey;
          diaglicense = true;
        }

        if (licensekey != null && licensekey != "") {
          const string salt = "LICENSE_KEY_SALT"; // 16 characters
          // msg is overwritten as each stage is passed, so a failure reports the furthest stage
          // reached. msg is passed by ref, so it keeps its last value even if a later step throws.
          msg = "Component assembly has been modified [" + asm + "]";
          // The text after the last '=' in the assembly's full name must equal the value built on
          // the next line. Otherwise the "modified" message stands and the check fails.
          var hex = asm.Substring(asm.LastIndexOf('=') + 1);
          var purposeId = (0x26DF5E4EL.ToString("X") + "d3" + 0x3F34F2L.ToString("X"));
          if (hex.Equals(purposeId, StringComparison.OrdinalIgnoreCase)) {
            msg = "Invalid Diagram.LicenseKey value: " + licensekey;
            var numbers = VersionName.Split('.');
            var major = int.Parse(numbers[0], NumberFormatInfo.InvariantInfo);
            // These components come from VersionName, so that string must keep at least a
            // major.minor form or the parse throws.
            var minor = int.Parse(numbers[1], NumberFormatInfo.InvariantInfo);

            // Without a table entry, the licensee is the entry assembly's title, or its simple
            // name when no title is set. The licensee stays empty when there is no entry assembly.
            if (licensee == "") {
              var entry = System.Reflection.Assembly.GetEntryAssembly();
              if (entry != null) {
                // GetCustomAttribute returns null when the attribute is absent, which selects the
                // assembly's simple name.
                licensee = entry.GetCustomAttribute<AssemblyTitleAttribute>()?.Title ?? entry.GetName().Name;
              }
            }

            var password = System.Text.Encoding.UTF8.GetBytes(salt);
            var aes = Aes.Create();
            var decryptor = aes.CreateDecryptor(password, password);
            // A key that is not valid Base64, or that fails to decrypt, throws here. The
            // constructor catches that and traces the "Invalid ... LicenseKey value" message.
            var binconv = System.Convert.FromBase64String(licensekey);
            byte[] dec = decryptor.TransformFinalBlock(binconv, 0, binconv.Length);
            var items = Encoding.UTF8.GetString(dec, 0, dec.Length).Split('|');
            // A key that decodes to fewer than eight fields fails with the invalid-key message and
            // no further detail.
            if (items.Length > 7) {
              var name = items[0];
              var dll = items[3];
              var major_lic = int.Parse(items[4], NumberFormatInfo.InvariantInfo);
              var minor_lic = int.Parse(items[5], NumberFormatInfo.InvariantInfo);
              var expi = items[6];
              var hash = items[7];
              if (dll.Equals(DLLname, StringComparison.OrdinalIgnoreCase) || dll.Equals("Northwoods.GoDiagram.*", StringComparison.OrdinalIgnoreCase)) {
                // The key covers the current version and every earlier one. Example: running 11.0
                // passes with a key for 11.2 and fails with a key for 10.9.
                if (major < major_lic || (major == major_lic && minor <= minor_lic)) {
                  if (name.Equals(licensee, StringComparison.OrdinalIgnoreCase)) {
                    return true;
                  }
                }
              }

              // Each mismatch appends its own line, so one key can report component, version and
              // name problems together.
              if (!dll.Equals(DLLname, StringComparison.OrdinalIgnoreCase) && !dll.Equals("Northwoods.GoDiagram.*", StringComparison.OrdinalIgnoreCase)) {
                msg += "\nLicensed component does not match current component: " + DLLname;
              }

              if (major > major_lic || (major == major_lic && minor > minor_lic)) {
                msg += "\nLicensed version does not match current version:" + " " + major.ToString(CultureInfo.InvariantCulture) + "." + minor.ToString(CultureInfo.InvariantCulture);
              }

              if (!name.Equals(licensee, StringComparison.OrdinalIgnoreCase)) {
                if (diaglicense) {
                  msg += "\nLicensed application name does not match current application name: " + licensee;
                } else {
                  msg += "\nLicensed assembly name does not match creating assembly name: " + licensee;
                }
              }
            }
          }
        }
        return false;
      }

      public DiagramLicense(Diagram d) {
        // This default contains "evaluation" after its first character, so when it survives the
        // warning is traced without the error header. Any message set by _CheckLicense replaces it
        // and gets the header.
        var msg = "Northwoods.Go.Diagram.LicenseKey has not yet been set; running with an evaluation license.";
        try {
          var rn = new Random();
          // Next(100) yields 0 to 99, so each channel lies in 80 to 179 before the clamp.
          var r = 80 + rn.Next(100); r = Math.Min(255, Math.Max(0, r));
          var g = 80 + rn.Next(100); g = Math.Min(255, Math.Max(0, g));
          var b = 80 + rn.Next(100); b = Math.Min(255, Math.Max(0, b));
          // The low three bits of blue are cleared here, since 255 >> 5 is 7, and set again only
          // on a licensed run. Example: b = 150 becomes 144 when unlicensed and 151 when licensed.
          b &= ~(int)(255 >> 5);
          _Stroke = "rgb(" + r + "," + g + "," + b + ")";
          _Font = new Font("Segoe UI", 8, FontUnit.Pixel);
          // Success returns before the warning. A false result or any exception falls through to
          // the trace below.
          if (_CheckLicense(d, ref msg)) {
            // properly licensed to use the component
            b |= (int)(255 >> 5);
            _Stroke = "rgb(" + r + "," + g + "," + b + ")";
            return;
          }
        } catch (Exception) { }

        // print a warning that it's an evaluation license
        Trace.Info((msg.IndexOf("evaluation", StringComparison.OrdinalIgnoreCase) > 0 ? "\n" : "\nNorthwoods.Go license error:\n") + msg
                                                                                    + "\nSee GoDiagram intro for details.");
      }
    }
  }
}
