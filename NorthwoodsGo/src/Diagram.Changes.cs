/*
 * Moves dragged parts, snaps points to a grid, keeps the diagram's ordered list of layers, records
 * and replays change events for undo and redo, and repositions the viewport when the scale
 * changes. MoveParts2 suspends routing of the links being dragged, then moves nodes through
 * ComputeMove, which snaps via SnapTo and clamps to location bounds. After that, members of
 * dragged groups follow their group's shift, and links are translated or rerouted last. Layer
 * edits and property changes become ChangedEvents through RaiseChangedEvent, which feeds the
 * model's UndoManager. ChangeState applies those same events forward or backward, using the Insert
 * and Remove params as list indices. _SuspendedRouting, _Layers and _IsAligning are shared state
 * across these methods.
 */
using System;
using System.Collections.Generic;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
// An instance of this class is the "whole diagram"
// that is a container for document parts such as Nodes and Links,
// and owns the panel that is being shown to the user.
public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip
{
  // below are routines that support PartManager.MoveParts

  internal void MoveParts2(IDictionary<Part, DraggingInfo> parts, Go.Point offset,
                          DraggingOptions dragOptions, bool check)
  {
    // A null or empty dictionary moves nothing and leaves link routing untouched.
    if (parts == null) return;
    if (parts.Count == 0) return;

    // NaN offset components count as zero, so the sums below stay real numbers.
    if (double.IsNaN(offset.X)) offset.X = 0;
    if (double.IsNaN(offset.Y)) offset.Y = 0;

    // Only the outermost call suspends routing and later validates and resumes it. A nested call
    // made while routing is already suspended leaves links suspended for the outer call to finish.
    bool wassuspendedrouting = _SuspendedRouting;
    if (!wassuspendedrouting) _SuspendRouting(parts);

    // The work runs in three passes: free nodes first, then members of dragged groups, then links.
    // Later passes read the Shifted values and locations that earlier passes wrote.
    List<DraggingNodeInfoPair> groupedmoves = new List<DraggingNodeInfoPair>();
    List<KeyValuePair<Part, DraggingInfo>> pendinglinks = new List<KeyValuePair<Part, DraggingInfo>>();
    foreach (KeyValuePair<Part, DraggingInfo> e in parts)
    {
      Part p = e.Key;
      DraggingInfo info = e.Value;
      if (p.IsNodeLike())
      {
        // A node with a containing group, at any depth, that is also in the dictionary is
        // deferred. It follows that group's actual shift rather than being snapped on its own.
        DraggingInfo gg = _FindContainingInfo(p, parts);
        if (gg != null)
        {
          groupedmoves.Add(new DraggingNodeInfoPair(p, info, gg));
        }
        else if (!check || p.CanMove())
        {
          // info.Point is the node's location when the drag began, so offset is the total
          // displacement from that start, not a step. When check is false, CanMove is not
          // consulted.
          var np = info.Point;
          var newLoc = ComputeMove(p, new Go.Point(np.X + offset.X, np.Y + offset.Y), dragOptions);
          p.Location = newLoc;
          // Shifted holds the displacement after snapping and clamping. For example, start (10,10)
          // with offset (7,0) snapped to (20,10) gives Shifted (10,0), which deferred members then
          // use.
          info.Shifted = newLoc.Subtract(np);
        }
      }
      else if (e.Key is Link)
      {
        pendinglinks.Add(e);
      }
    }

    foreach (DraggingNodeInfoPair pair in groupedmoves)
    {
      // Each member lands at its own start point plus the shift of the outermost dragged ancestor
      // group that _FindContainingInfo returned.
      pair.Node.Location = pair.Info.Point.Add(pair.GroupInfo.Shifted);
    }

    foreach (KeyValuePair<Part, DraggingInfo> e in pendinglinks)
    {
      Part p = e.Key;
      if (p is Link l)
      {
        // Links flagged by _SuspendRouting are translated here. Other links are moved only when an
        // end is unconnected.
        if (l.SuspendsRouting)
        {
          l._SavedRoute = null;
          Node from = l.FromNode;
          Node to = l.ToNode;
          // special support for animated dragging of the midpoints
          if (this.DraggedLink != null && dragOptions.DragsLink)
          {
            DraggingInfo info = e.Value;
            var oldpoint = info.Point;
            if (l.DragComputation == null)
            {
              // For links, the stored DraggingInfo point is the cumulative displacement already
              // applied. Replacing it each pass lets MovePoints receive only the new delta. For
              // example, stored (5,0) with offset (8,0) moves the points by (3,0).
              parts[p] = _NewDraggingInfo(dragOptions, l, offset);
              double dx = offset.X - oldpoint.X;
              double dy = offset.Y - oldpoint.Y;
              l.MovePoints(dx, dy);
            }
            else
            {
              // The link's first point is the reference passed to DragComputation; the origin is
              // used if that point is not real.
              var origpos = new Go.Point(0, 0);
              var midpoint = l.GetPoint(0);
              if (midpoint.IsReal()) origpos = midpoint;
              var newpos = origpos.Add(offset);
              var oldpos = newpos;
              if (dragOptions.IsGridSnapEnabled)
              {
                if (dragOptions.IsGridSnapRealtime || LastInput.Up)
                {
                  // The snapped proposal goes to DragComputation as its third argument, while
                  // newpos itself stays unsnapped.
                  oldpos = SnapTo(l, newpos, dragOptions);
                }
              }
              newpos = l.DragComputation(l, newpos, oldpos);
              // The computed point is turned back into an offset from the reference point before
              // it is stored and applied.
              newpos = newpos.Subtract(origpos);
              parts[p] = _NewDraggingInfo(dragOptions, l, newpos);
              double dx = newpos.X - oldpoint.X;
              double dy = newpos.Y - oldpoint.Y;
              l.MovePoints(dx, dy);
            }
          }
          // else if a node is being dragged, may change the endpoint of the link
          else
          {
            // fp and tp stay zero for an end node that is not among the dragged parts.
            Go.Point fp = new Go.Point(), tp = new Go.Point();
            if (from != null)
            {
              DraggingInfo info;
              if (parts.TryGetValue(from, out info))
              {
                // For an end node that is being moved, fp becomes its displacement since the drag
                // began; otherwise it stays zero.
                fp = from.Location.Subtract(info.Point);
              }
            }
            if (to != null)
            {
              DraggingInfo info;
              if (parts.TryGetValue(to, out info))
              {
                tp = to.Location.Subtract(info.Point);
              }
            }
            if (from != null && to != null)
            {
              // If both ends moved by about the same amount, or the link adjusts its route, the
              // whole route is translated by the from-end displacement. Otherwise the ends moved
              // differently, so routing is turned back on and the route recomputed.
              if (fp.EqualsApprox(tp) || l.ComputeAdjusting() != LinkAdjusting.None)
              {
                Go.Point oldpoint = e.Value.Point;
                // This is the delta since the previous pass, measured against the cumulative
                // displacement stored for the link.
                Go.Point p2 = fp.Subtract(oldpoint);
                parts[p] = _NewDraggingInfo(dragOptions, l, fp);
                l.MovePoints(p2.X, p2.Y);
              }
              else
              {
                // relink
                l.SuspendsRouting = false;
                // The route is recomputed instead of translated.
                l.InvalidateRoute();
              }
            }
            // only moving one end of the link
            else
            {
              // With only one end attached, the link follows that end's displacement, which is
              // zero if that node is not being dragged. A detached link takes the full offset.
              Go.Point oldpoint = e.Value.Point;
              Go.Point newpoint;
              if (from != null) newpoint = fp;
              else if (to != null) newpoint = tp;
              else newpoint = offset;  // moving a detached link
              parts[p] = _NewDraggingInfo(dragOptions, l, newpoint);
              double dx = newpoint.X - oldpoint.X;
              double dy = newpoint.Y - oldpoint.Y;
              l.MovePoints(dx, dy);
            }
          }
        }
        else if (l.FromNode == null || l.ToNode == null)
        {
          // A link that is not suspended but has a free end is still moved by the whole offset,
          // using the same delta bookkeeping.
          Go.Point oldpoint = e.Value.Point;
          parts[p] = _NewDraggingInfo(dragOptions, l, offset);
          double dx = offset.X - oldpoint.X;
          double dy = offset.Y - oldpoint.Y;
          l.MovePoints(dx, dy);
        }
      }
    }

    if (!wassuspendedrouting)
    {
      // Validation runs before routing resumes and before each dragged link is checked for
      // crossing a node.
      ValidateParts();
      _ResumeRouting(parts);
    }
  }

  /// <summary>
  /// Snaps the proposed location when snapping is on and either realtime snapping is set or the
  /// mouse is up. It then passes both the raw and the snapped point to DragComputation and clamps
  /// the result between MinLocation and MaxLocation. A NaN bound pins that axis to the current
  /// location. For example, with location (50,20), bounds (NaN,0)..(NaN,100) and result (80,150),
  /// it returns (50,100). A null part gets newloc back unchanged, and dragOptions must not be null.
  /// </summary>
  public Go.Point ComputeMove(Part n, Go.Point newloc, DraggingOptions dragOptions)
  {
    if (n == null) return newloc;
    var pt = newloc;
    var snap = dragOptions.IsGridSnapEnabled;

    if (snap)
    {
      if (dragOptions.IsGridSnapRealtime || LastInput.Up)
      {
        pt = SnapTo(n, newloc, dragOptions);
      }
    }

    var p = n.DragComputation != null ? n.DragComputation(n, newloc, pt) : pt;

    var min = n.MinLocation;
    var min_x = min.X;
    // When snapping, the current coordinate used as a pinned bound is rounded to three decimals,
    // so 12.3456 becomes 12.346.
    if (double.IsNaN(min_x)) min_x = snap ? Math.Round(n.Location.X * 1000) / 1000 : n.Location.X;
    var min_y = min.Y;
    if (double.IsNaN(min_y)) min_y = snap ? Math.Round(n.Location.Y * 1000) / 1000 : n.Location.Y;

    var max = n.MaxLocation;
    var max_x = max.X;
    if (double.IsNaN(max_x)) max_x = snap ? Math.Round(n.Location.X * 1000) / 1000 : n.Location.X;
    var max_y = max.Y;
    if (double.IsNaN(max_y)) max_y = snap ? Math.Round(n.Location.Y * 1000) / 1000 : n.Location.Y;

    // The max is applied first and the min second, so if a min exceeds its max, the min wins.
    return new Go.Point(Math.Max(min_x, Math.Min(p.X, max_x)), Math.Max(min_y, Math.Min(p.Y, max_y)));
  }

  /// <summary>
  /// Returns the drag options of the tool registered as "Dragging", or the diagram's defaults when
  /// no such tool exists.
  /// </summary>
  private DraggingOptions GetDragOptions()
  {
    var tool = ToolManager.FindTool("Dragging");
    if (tool != null)
    {
      var dtool = tool as DraggingTool;
      return dtool.DragOptions;
    }
    return _DefaultDragOptions;
  }

  /// <summary>
  /// Builds the grid from the drag options, and each NaN cell size or origin component falls back
  /// to the diagram Grid's value when a Grid exists. Lattice points sit at the origin plus the
  /// cell-spot offset plus whole multiples of the cell size, and the nearest one to pt is returned.
  /// A null part leaves pt unchanged.
  /// </summary>
  internal Go.Point SnapTo(Part moving, Point pt, DraggingOptions dragOptions = null)
  {
    if (moving == null) return pt;
    if (dragOptions == null) dragOptions = this.GetDragOptions();
    var grid = this.Grid;
    var cw = dragOptions.GridSnapCellSize.Width;
    var ch = dragOptions.GridSnapCellSize.Height;
    var ox = dragOptions.GridSnapOrigin.X;
    var oy = dragOptions.GridSnapOrigin.Y;
    var spot = dragOptions.GridSnapCellSpot;
    if (grid != null)
    {
      var gridcellsize = grid.GridCellSize;
      if (double.IsNaN(cw)) cw = gridcellsize.Width;
      if (double.IsNaN(ch)) ch = gridcellsize.Height;
      var gridorigin = grid.GridOrigin;
      if (double.IsNaN(ox)) ox = gridorigin.X;
      if (double.IsNaN(oy)) oy = gridorigin.Y;
    }
    Go.Point off = Go.Point.SetSpot(0, 0, cw, ch, spot);
    return Geo.FindNearestInfiniteGridPoint(pt.X, pt.Y, ox + off.X, oy + off.Y, cw, ch);
  }

  /// <summary>
  /// Sets the diagram-wide flag and marks each Link key as suspended; nodes in the dictionary are
  /// ignored.
  /// </summary>
  internal void _SuspendRouting(IDictionary<Part, DraggingInfo> parts)
  {
    if (parts == null) return;
    _SuspendedRouting = true;
    var pit = parts.GetEnumerator();
    while (pit.MoveNext())
    {
      var e = pit.Current;
      Part p = e.Key;
      if (p is Link l)
      {
        l.SuspendsRouting = true;
      }
    }
  }

  /// <summary>
  /// Clears the suspension on each Link key, including links already rerouted during the drag. It
  /// reroutes any link that now crosses a node, and clears the diagram-wide flag last.
  /// </summary>
  internal void _ResumeRouting(IDictionary<Part, DraggingInfo> parts)
  {
    if (parts == null) return;
    var pit = parts.GetEnumerator();
    while (pit.MoveNext())
    {
      var e = pit.Current;
      Part p = e.Key;
      if (p is Link l)
      {
        l.SuspendsRouting = false;
        if (l.CrossesOverNode()) l.InvalidateRoute();
      }
    }
    _SuspendedRouting = false;
  }

  // draglink management support

  internal Link DraggedLink
  {
    get { return _DraggedLink; }
    set
    {
      // Ports are captured only when a different, non-null link is assigned. Setting null keeps
      // the last captured ports.
      if (_DraggedLink != value)
      {
        _DraggedLink = value;
        if (value != null)
        {
          OldFromPort = value.FromPort;
          OldToPort = value.ToPort;
        }
      }
    }
  }
  internal GraphObject OldFromPort { get; set; }
  internal GraphObject OldToPort { get; set; }

  /// <summary>
  /// Recursion checks ancestors from the top down, so the outermost dragged group wins. For a node
  /// in G1 inside G2 with both dragged, it returns G2's info.
  /// </summary>
  private DraggingInfo _FindContainingInfo(Part n, IDictionary<Part, DraggingInfo> parts)
  {
    var group = n.ContainingGroup;
    if (group != null)
    {
      var c = _FindContainingInfo(group, parts);
      if (c != null) return c;
      DraggingInfo info;
      if (parts.TryGetValue(group, out info))
      {
        return info;
      }
    }
    return null;
  }

  /// <summary>
  /// A missing point gives zero. When snapping applies, coordinates are rounded to three decimals,
  /// so 3.14159 becomes 3.142. Members of a group are not rounded unless GroupsSnapMembers is set.
  /// </summary>
  private static DraggingInfo _NewDraggingInfo(DraggingOptions dragOptions, Part part, Point? p = default)
  {
    if (!p.HasValue) return new DraggingInfo(new Point(0, 0));
    var pt = (Point)p;
    var snap = dragOptions.IsGridSnapEnabled;
    if (!dragOptions.GroupsSnapMembers && part.ContainingGroup != null) snap = false;
    if (snap)
    {
      return new DraggingInfo(new Point(Math.Round(pt.X * 1000) / 1000, Math.Round(pt.Y * 1000) / 1000));
    }
    else
    {
      return new DraggingInfo(pt);
    }
  }

  // layer management support

  private void _CheckLayer(Layer layer, Layer existingLayer)
  {
    // These checks reject a layer owned by another diagram, re-adding an owned layer at the end,
    // an anchor from another diagram, and placing a layer beside itself.
    if (layer.Diagram != null && layer.Diagram != this)
      Trace.ArgumentError("layer", "Cannot share a Layer with another Diagram: " + layer + " of " + layer.Diagram);
    if (existingLayer == null)
    {
      if (layer.Diagram != null)
        Trace.ArgumentError("layer", "Cannot add an existing Layer to this Diagram again: " + layer);
    }
    else
    {
      if (existingLayer.Diagram != this)
        Trace.ArgumentError("existingLayer", "Existing Layer must be in this Diagram: " + existingLayer + " not in " + existingLayer.Diagram);
      if (layer == existingLayer)
        Trace.ArgumentError("layer", "Cannot move a Layer before or after itself: " + layer);
    }
    // A layer already in this diagram is only being reordered, so the duplicate-name scan is
    // skipped; it would find the layer itself.
    if (layer.Diagram == this)
      return;
    var name = layer.Name;
    var ls = _Layers;
    var len = ls.Count;
    for (int i = 0; i < len; i++)
    {
      if (ls[i].Name == name)
      {
        Trace.ArgumentError("layer", "Cannot add Layer with the name \"" + name + "\"; a Layer with the same name is already present in this Diagram.");
      }
    }
  }

  public Diagram AddLayer(Layer layer)
  {
    _CheckLayer(layer, null);
    layer.Diagram = this;
    var ls = _Layers;
    // Non-temporary layers go just before any trailing run of temporary layers, and temporary
    // layers go at the very end. For [A, B, T1, T2] with both T layers temporary, i moves from 3
    // to 1 and the new layer lands at index 2.
    var i = ls.Count - 1;
    if (!layer.IsTemporary)
    {
      while (i >= 0 && ls[i].IsTemporary)
      {
        i--;
      }
    }
    ls.Insert(i + 1, layer);
    if (_Model != null)
    {
      // The insertion index travels in NewParam so that ChangeState can undo or redo this
      // insertion by position.
      this.RaiseChangedEvent(ChangeType.Insert, "Layers", this, null, layer, null, i + 1);
    }
    this.InvalidateDraw();
    this.InvalidateDocumentBounds();
    return this;
  }

  public Diagram AddLayerBefore(Layer layer, Layer existingLayer)
  {
    _CheckLayer(layer, existingLayer);
    layer.Diagram = this;
    var ls = _Layers;
    // A layer already in the list is removed first, with its own Remove event, so the anchor
    // search below sees the shortened list.
    var idx = ls.IndexOf(layer);
    if (idx >= 0)
    {
      ls.Remove(layer);
      if (_Model != null)
      {
        this.RaiseChangedEvent(ChangeType.Remove, "Layers", this, layer, null, idx);
      }
    }
    var len = ls.Count;
    var i = 0;
    for (i = 0; i < len; i++)
    {
      if (ls[i] == existingLayer)
      {
        ls.Insert(i, layer);
        break;
      }
    }
    if (_Model != null)
    {
      this.RaiseChangedEvent(ChangeType.Insert, "Layers", this, null, layer, null, i);
    }
    this.InvalidateDraw();
    // Document bounds are invalidated only when the layer is new to the diagram, not when it is
    // reordered.
    if (idx < 0)
    {
      this.InvalidateDocumentBounds();
    }
    return this;
  }

  public Diagram AddLayerAfter(Layer layer, Layer existingLayer)
  {
    _CheckLayer(layer, existingLayer);
    layer.Diagram = this;
    var ls = _Layers;
    // As in AddLayerBefore, a layer already present is removed first, with a Remove event
    // recording its old index.
    var idx = ls.IndexOf(layer);
    if (idx >= 0)
    {
      ls.Remove(layer);
      if (_Model != null)
      {
        this.RaiseChangedEvent(ChangeType.Remove, "Layers", this, layer, null, idx);
      }
    }
    var len = ls.Count;
    var i = 0;
    for (i = 0; i < len; i++)
    {
      if (ls[i] == existingLayer)
      {
        // Insertion goes one slot past the anchor, and the Insert event below reports that same i
        // + 1.
        ls.Insert(i + 1, layer);
        break;
      }
    }
    if (_Model != null)
    {
      this.RaiseChangedEvent(ChangeType.Insert, "Layers", this, null, layer, null, i + 1);
    }
    this.InvalidateDraw();
    if (idx < 0)
    {
      this.InvalidateDocumentBounds();
    }
    return this;
  }

  /// <summary>
  /// Used only when replaying layer events in ChangeState, so it does no checks and raises no event
  /// that would be recorded again.
  /// </summary>
  private void AddLayerAt(Layer layer, int index)
  {
    layer.Diagram = this;
    _Layers.Insert(index, layer);
  }

  private void RemoveLayerAt(int index)
  {
    _Layers.RemoveAt(index);
  }

  public Diagram RemoveLayer(Layer layer)
  {
    if (layer.Diagram != this)
      Trace.ArgumentError("layer", "Cannot remove a Layer from another Diagram: " + layer + " of " + layer.Diagram);
    // A layer with an empty name is never removed.
    if (layer.Name == "")
    {
      return this;
    }
    var ls = _Layers;
    // The old index is read before removal so the Remove event can restore the layer to the same
    // slot.
    var idx = ls.IndexOf(layer);
    if (ls.Remove(layer))
    {
      // A copy is iterated so the loop is unaffected if the reassignments below change
      // layer._Parts.
      var lst = new List<Part>(layer._Parts);
      foreach (Part p in lst)
      {
        var s = p.LayerName;
        // Parts naming another layer are reassigned their own name, and parts naming this layer
        // are given the empty layer name.
        if (s != layer.Name)
        {
          p.LayerName = s;
        }
        else
        {
          p.LayerName = "";
        }
      }
      if (_Model != null)
      {
        this.RaiseChangedEvent(ChangeType.Remove, "Layers", this, layer, null, idx);
      }
      this.InvalidateDraw();
      this.InvalidateDocumentBounds();
    }
    return this;
  }

  /// <summary>
  /// Returns the first layer whose name matches exactly, or null.
  /// </summary>
  public Layer FindLayer(string name)
  {
    foreach (Layer l in _Layers)
    {
      if (l.Name == name)
      {
        return l;
      }
    }
    return null;
  }

  // "Changed" event

  public event EventHandler<ChangedEvent> ModelChanged
  {
    // Handlers are kept in _ModelChangedEvent and also attached directly to the current model,
    // unless it is a ReadOnlyModel.
    add
    {
      _ModelChangedEvent += value;
      if (this.Model != null && !(this.Model is ReadOnlyModel))
        this.Model.Changed += value;
    }
    remove
    {
      _ModelChangedEvent -= value;
      if (this.Model != null && !(this.Model is ReadOnlyModel))
        this.Model.Changed -= value;
    }
  }

  void _ModelChangedHandler(object sender, ChangedEvent e)
  {
    PartManager?.DoModelChanged(e);
  }

  void _ModelBindingHandler(object sender, ChangedEvent e)
  {
    PartManager?.DoModelDataChanged(e);
  }

  public event EventHandler<ChangedEvent> Changed
  {
    add
    {
      _ChangedEvent += value;
    }
    remove
    {
      _ChangedEvent -= value;
    }
  }

  private void CallChangedListeners(ChangedEvent e)
  {
    // don't even pass to the Model's UndoManager if skipping it
    if (!this.SkipsUndoManager && !this.Model.SkipsUndoManager)
    {
      this.Model.UndoManager.HandleChanged(e);
    }
    // Events of type None do not mark the diagram modified, but listeners still receive them.
    if (e.Change != ChangeType.None) this.IsModified = true;
    _ChangedEvent?.Invoke(this, e);
  }

  internal void RaiseChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval,
                                  object oldparam = null, object newparam = null)
  {
    var e = new ChangedEvent
    {
      Diagram = this,
      Change = change,
      PropertyName = propertyname,
      Object = obj,
      OldValue = oldval,
      OldParam = oldparam,
      NewValue = newval,
      NewParam = newparam
    };
    CallChangedListeners(e);
  }

  /// <summary>
  /// Raises a property change whose object is the diagram itself.
  /// </summary>
  private protected void RaiseChanged(string propertyname, object oldval, object newval, object oldparam = null, object newparam = null)
  {
    RaiseChangedEvent(ChangeType.Property, propertyname, this, oldval, newval, oldparam, newparam);
  }

  public AnimationManager AnimationManager { get { return _AnimationManager; } }

  public UndoManager UndoManager { get { return _Model.UndoManager; } }

  public bool SkipsUndoManager
  {
    get { return _SkipsUndoManager; }
    // Setting the flag on the diagram also sets it on the current model, so both stay in step.
    set { _SkipsUndoManager = value; _Model.SkipsUndoManager = value; }
  }

  [Undocumented]
  public bool DelaysLayout { get { return _DelaysLayout; } set { _DelaysLayout = value; } }

  /// <summary>
  /// Applies a recorded event forward when undo is false and backward when it is true. Events from
  /// another diagram are ignored. Model source bindings are skipped during the replay and the old
  /// setting is restored in finally, even if a branch throws.
  /// </summary>
  internal void ChangeState(ChangedEvent e, bool undo)
  {
    if (e == null) return;
    if (e.Diagram != this) return;
    var oldskip = SkipsModelSourceBindings;
    try
    {
      SkipsModelSourceBindings = true;
      var change = e.Change;
      if (change == ChangeType.Property)
      {
        Object obj;
        String propname = e.PropertyName;
        // GetValue(undo) selects the old value when undoing and the new value otherwise.
        Object nv = e.GetValue(undo);
        ModelHelper.SafePropertySet(obj = e.Object, propname, nv);
        var go = obj as GraphObject;
        if (go != null)
        {
          var p = go.Part;
          if (p != null)
          {
            // After a property is restored, the part's adornments are refreshed, and for a link so
            // is the port information at both ends.
            p.InvalidateAdornments();
            var link = p as Link;
            if (link != null)
            {
              link.FromNode?.InvalidatePortInfo(link.FromPort);
              link.ToNode?.InvalidatePortInfo(link.ToPort);
            }
          }
        }
        IsModified = true;
      }
      else if (change == ChangeType.Insert)
      {
        var coll = e.Object;
        // For Insert events the index is read from NewParam; for parts in a layer, OldParam holds
        // a bool flag.
        int? index = (int?)e.NewParam;
        var obj = e.NewValue;
        var p = coll as Panel;
        if (p != null)
        {
          if (index != null)
          {
            var ixx = (int)index;
            var go = obj as GraphObject;
            if (go != null)
            {
              if (undo) p.InternalRemove(ixx, false);
              else p.InsertAt(ixx, go);
              p.Part?.InvalidateAdornments();
            }
          }
          // The element and row/column checks both run, and one object matches at most one of
          // them. Undoing a row or column insert restores null at that index.
          if (index != null)
          {
            var ixx = (int)index;
            var rd = obj as RowDefinition;
            if (rd != null)
            {
              p.RestoreRowDefinition(ixx, (undo ? null : rd));
            }
            else
            {
              var cd = obj as ColumnDefinition;
              if (cd != null)
              {
                p.RestoreColumnDefinition(ixx, (undo ? null : cd));
              }
            }
          }
        }
        else
        {
          var layer = coll as Layer;
          if (layer != null)
          {
            // Per the trailing note, when the flag is set the part keeps its selection and
            // highlight. The index is passed to InternalRemove only in that case, and -1
            // otherwise.
            var b = e.OldParam is bool ? (bool)e.OldParam : false; // but don't change selection/highlighted
            if (index != null)
            {
              var ixx = (int)index;
              var p2 = obj as Part;
              if (p2 != null)
              {
                if (undo)
                {
                  if (!b)
                  {
                    p2.IsSelected = false;
                    p2.IsHighlighted = false;
                    p2.InvalidateAdornments();
                  }
                  layer.InternalRemove(b ? ixx : -1, p2, b);
                }
                else layer.InternalAdd(ixx, p2, b);
              }
            }
          }
          else if (coll is Diagram)
          {
            if (index != null)
            {
              var ixx = (int)index;
              var layer2 = obj as Layer;
              if (layer2 != null)
              {
                // Layer-list changes use the no-event helpers, so replaying does not create new
                // undo records.
                if (undo) RemoveLayerAt(ixx);
                else AddLayerAt(layer2, ixx);
              }
            }
          }
          else
          {
            Trace.Error("unknown ChangeType.Insert object: " + e.ToString());
          }
        } // else not Panel
        IsModified = true;
      }
      else if (change == ChangeType.Remove)
      {
        var coll = e.Object;
        // Remove events mirror Insert: the index comes from OldParam and the layer flag comes from
        // NewParam.
        int? index = (int?)e.OldParam;
        var obj = e.OldValue;
        var p = coll as Panel;
        if (p != null)
        {
          if (index != null)
          {
            var ixx = (int)index;
            var go = obj as GraphObject;
            if (go != null)
            {
              if (undo)
              {
                p.InsertAt(ixx, go);
              }
              else
              {
                p.InternalRemove(ixx, false);
              }
            }
          }
          if (index != null)
          {
            var ixx = (int)index;
            var rd = obj as RowDefinition;
            if (rd != null)
            {
              p.RestoreRowDefinition(ixx, undo ? rd : null);
            }
            else
            {
              var cd = obj as ColumnDefinition;
              if (cd != null)
              {
                p.RestoreColumnDefinition(ixx, undo ? cd : null);
              }
            }
          }
        }
        else
        {
          var layer = coll as Layer;
          if (layer != null)
          {
            var b = e.NewParam is bool ? (bool)e.NewParam : false;
            if (index != null)
            {
              var ixx = (int)index;
              var p2 = obj as Part;
              if (p2 != null)
              {
                if (undo)
                {
                  // A part is re-added on undo only if it is not already in the layer, which
                  // avoids a duplicate entry.
                  if (layer._Parts.IndexOf(p2) < 0)
                  {
                    layer.InternalAdd(ixx, p2, b);
                  }
                }
                else
                {
                  if (!b)
                  {
                    p2.IsSelected = false;
                    p2.IsHighlighted = false;
                    p2.InvalidateAdornments();
                  }
                  layer.InternalRemove(b ? ixx : -1, p2, b);
                }
              }
            }
          }
          else if (coll is Diagram)
          {
            if (index != null)
            {
              var ixx = (int)index;
              var layer2 = obj as Layer;
              if (layer2 != null)
              {
                if (undo) AddLayerAt(layer2, ixx);
                else RemoveLayerAt(ixx);
              }
            }
          }
          else
          {
            Trace.Error("unknown ChangeType.Remove object: " + e.ToString());
          }
        }
        IsModified = true;
      }
      else if (change == ChangeType.None)
      {
        // nothing
      }
      else
      {
        // An unrecognized change type is reported through Trace.Error.
        Trace.Error("unknown ChangedEvent: " + e.ToString());
      }
    }
    finally
    {
      SkipsModelSourceBindings = oldskip;
    }
  }

  // undo/redo management support
  public bool StartTransaction(string tname = "")
  {
    return UndoManager.StartTransaction(tname);
  }

  public bool CommitTransaction(string tname = "")
  {
    return UndoManager.CommitTransaction(tname);
  }

  public bool RollbackTransaction()
  {
    return UndoManager.RollbackTransaction();
  }

  // this will run func in a separate transaction just like StartTransaction & CommitTransaction do
  public void Commit(Action<Diagram> func, string tname = "")
  {
    var name = tname;
    var oldskips = SkipsUndoManager;
    // A null name runs func without recording undo, by forcing SkipsUndoManager on and using an
    // empty transaction name.
    if (tname == null)
    {
      SkipsUndoManager = true;
      name = "";
    }
    UndoManager.StartTransaction(name);
    var success = false;
    try
    {
      func(this);
      success = true;
    }
    finally
    {
      // A normal return commits. An exception rolls back and still propagates, and the skip flag
      // is restored either way.
      if (success)
        UndoManager.CommitTransaction(name);
      else
        UndoManager.RollbackTransaction();
      SkipsUndoManager = oldskips;
    }
  }

  // call this whenever you want to make the target go look like the source
  public void UpdateAllTargetBindings(string srcprop = "")
  {
    this.PartManager.UpdateAllTargetBindings(srcprop);
  }

  public void UpdateAllRelationshipsFromData()
  {
    this.PartManager.UpdateAllRelationshipsFromData();
  }

  private void OnScaleChanged(double oldscale, double newscale)
  {
    var animationmgr = this.AnimationManager;
    // During alignment or an update, only the scale and its dependents are refreshed; the position
    // is not recomputed.
    if (_IsAligning || _IsUpdating)
    {
      _Scale = newscale;
      this.SetViewportBounds();  // because the scale isn't the Animation.EndValue during Alignment, so the ViewportBounds isn't correct
      this._NotifyLayers();
      this.InvalidateDraw();
      this.InvalidateScroll();
      animationmgr.AddDiagramScale(oldscale, _Scale);
      return;
    }
    // With no canvas there is no view size to zoom around, so only the scale and viewport are
    // updated.
    if (_Canvas == null)
    {
      _Scale = newscale;
      SetViewportBounds();
      if (_ViewSize.IsReal()) _NotifyLayers();
      _IsAligning = false;
      return;
    }
    // The flag makes re-entrant calls take the early path, and it keeps OnViewportBoundsChanged
    // from invalidating the viewport.
    _IsAligning = true;
    var bnds = ViewportBounds;
    var w = _CanvasWidth;
    var h = _CanvasHeight;
    // The old viewport size is rebuilt from the canvas size and the old scale, for example 800 / 2
    // = 400.
    bnds.Width = _CanvasWidth / oldscale;
    bnds.Height = _CanvasHeight / oldscale;
    var x = ZoomPoint.X;
    var y = ZoomPoint.Y;
    var align = ContentAlignment;
    // The zoom point is in view coordinates. When it is NaN, ContentAlignment supplies it: a left
    // or right side edge, a fractional spot across w - 1, or else the center.
    if (double.IsNaN(x))
    {
      if (align.IsSide())
      {
        if (align.IncludesSide(Spot.LeftSide)) x = 0;
        else if (align.IncludesSide(Spot.RightSide)) x = (w - 1);
      }
      else if (align.IsSpot()) x = align.X * (w - 1);
      else x = w / 2;
    }
    if (double.IsNaN(y))
    {
      if (align.IsSide())
      {
        if (align.IncludesSide(Spot.TopSide)) y = 0;
        else if (align.IncludesSide(Spot.BottomSide)) y = (h - 1);
      }
      else if (align.IsSpot()) y = align.Y * (h - 1);
      else y = h / 2;
    }
    // ScaleComputation is skipped while the default animation is running. The result is then
    // clamped to MinScale..MaxScale.
    if (ScaleComputation != null)
    {
      if (!this.AnimationManager.DefaultAnimation.IsAnimating)
      {
        newscale = ScaleComputation(this, newscale);
      }
    }
    if (newscale < MinScale) newscale = MinScale;
    if (newscale > MaxScale) newscale = MaxScale;
    // The document point under view point x stays fixed, since document x = position + x / scale.
    // For position 0, x = 200 and a scale going from 1 to 2, the new position is 200 - 100 = 100,
    // and 100 + 200 / 2 is still 200.
    Go.Point p = new Go.Point(_Position.X + ((x) / oldscale) - ((x) / newscale),
                              _Position.Y + ((y) / oldscale) - ((y) / newscale));
    this.Position = p;
    _Scale = newscale;
    this.SetViewportBounds();
    this._NotifyLayers();
    this.OnViewportBoundsChanged(bnds, ViewportBounds, oldscale);
    _IsAligning = false;
    this.OnContentAlignmentChanged(false);
    animationmgr.AddDiagramScale(oldscale, _Scale);
    this.InvalidateDraw();
    this.InvalidateScroll();
  }

  /// <summary>
  /// Tells each layer, in list order, to notify its parts.
  /// </summary>
  private void _NotifyLayers()
  {
    for (int i = 0; i < _Layers.Count; i++)
    {
      _Layers[i].NotifyParts();
    }
  }

  private protected virtual void OnViewportBoundsChanged(Rect oldvbounds, Rect newvbounds, double oldscale, bool isScroll = false)
  {
    // Nothing happens when the bounds are unchanged.
    if (oldvbounds == newvbounds) return;
    if (!isScroll) this.InvalidateScroll();
    this.InvalidateViewportElements();
    var l = Layout;
    // A viewport-sized layout is invalidated only when the size changes, not on a pure move, and
    // only without AutoScale and outside scrolling.
    if (l != null && l.IsViewportSized && AutoScale == AutoScale.None && !isScroll)
    {
      if (oldvbounds.Width != newvbounds.Width ||
          oldvbounds.Height != newvbounds.Height)
      {
        l.InvalidateLayout();
      }
    }
    var tool = this.CurrentTool;
    // If the pointer is over the diagram and no animation is ticking, the last input's document
    // point is recomputed for the new viewport and ToolManager reruns its standard mouse handling.
    if (this.IsMouseOverDiagram)
    {
      var tm = tool as ToolManager;
      if (tm != null && !AnimationManager.IsTicking)
      {
        LastInput.DocumentPoint = TransformViewToDoc(LastInput.ViewPoint);
        tm.StandardMouseActivity(this);
      }
    }
    if (!_IsAligning) InvalidateViewport(oldvbounds, newvbounds);
    this._InvalidateBackgroundGrid();
    SetInView(_Layers, _Layers.Count, this, ViewportBounds);
    // A single info object is reused for every raise and overwritten here. Item4 is the old view
    // size in pixels, so an old width of 400 at scale 1.5 gives 600.
    _ViewportBoundsChangedInfo.Item1 = oldscale;
    _ViewportBoundsChangedInfo.Item2.X = oldvbounds.X;
    _ViewportBoundsChangedInfo.Item2.Y = oldvbounds.Y;
    _ViewportBoundsChangedInfo.Item3 = oldvbounds;
    _ViewportBoundsChangedInfo.Item4.Width = Math.Round(oldvbounds.Width * oldscale);
    _ViewportBoundsChangedInfo.Item4.Height = Math.Round(oldvbounds.Height * oldscale);
    _ViewportBoundsChangedInfo.Item5.Width = _CanvasWidth;
    _ViewportBoundsChangedInfo.Item5.Height = _CanvasHeight;
    _ViewportBoundsChangedInfo.Item6 = isScroll;
    RaiseViewportBoundsChanged(_ViewportBoundsChangedInfo, oldvbounds);
    // In a virtualized diagram, avoiding links that intersect the new viewport are rerouted.
    if (IsVirtualized)
    {
      foreach (var l2 in Links)
      {
        if (l2.IsAvoiding)
        {
          if (l2.ActualBounds.Intersects(newvbounds))
          {
            l2.InvalidateRoute();
          }
        }
      }
    }
  }
}
}
