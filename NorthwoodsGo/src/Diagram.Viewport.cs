using System;
using Northwoods.Go.Models;
using System.Collections.Generic;
using System.Collections;
using Northwoods.Go.Tools;
using Northwoods.Go.Layouts;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go {
public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip {
    internal void DoModelChanged(ChangedEvent e)
    {
      if (e.Model != this.Model) return;
      var change = e.Change;
      var propname = e.PropertyName;
      // State changes whose names start with 'S' (StartingFirstTransaction, StartingUndo,
      // StartingRedo, StartedTransaction) are handled before the re-entrancy guard and always
      // return early, even when no branch matches. Names such as CommittedTransaction,
      // RolledBackTransaction, FinishedUndo and FinishedRedo fall through to the guarded block.
      // The Length test keeps an empty name out of the character index.
      if (change == ChangeType.StateChange && propname.Length > 0 && propname[0] == 'S')
      {
        if (propname == "StartingFirstTransaction") {
          var ctl = this.ToolManager;
          // Every tool in all three tool lists is pointed back at this diagram when the first
          // transaction starts.
          foreach (var currenttool in ctl.MouseDownTools)
          {
            currenttool.Diagram = this;
          }
          foreach (var currenttool in ctl.MouseMoveTools)
          {
            currenttool.Diagram = this;
          }
          foreach (var currenttool in ctl.MouseUpTools)
          {
            currenttool.Diagram = this;
          }
          // Skipped once the initial layout is done or while an update is running. Otherwise the
          // first transaction forces non-realtime layouts, and queues an update if the first
          // update hasn't happened yet.
          if (!this._IsUpdating && !this._IsInitialLayoutCompleted)
          {
            this._DoNonRealtimeLayouts = true;
            if (this._FirstUpdate)
            {
              this._UpdateQueued = true;
            }
          }
        }
        else if (propname == "StartingUndo" || propname == "StartingRedo")
        {
          // Running animations are stopped before undo/redo so their end states don't fight the
          // restored values. This is skipped when SkipsUndoManager is set.
          var aman = this.AnimationManager;
          if (!this.SkipsUndoManager)
          {
            if (aman.DefaultAnimation.IsAnimating) aman.StopAnimation(false);
            if (aman._BundleAnimation.IsAnimating) aman._BundleAnimation.Stop();
          }
          // Raised before undo/redo alters the selection. It pairs with RaiseChangedSelection on
          // FinishedUndo/FinishedRedo further down.
          this.RaiseChangingSelection(this.Selection, null);
        }
        else if (propname == "StartedTransaction")
        {
          var aman = this.AnimationManager;
          // Only the default animation is stopped when a transaction starts; the bundle animation
          // keeps running, unlike on undo/redo.
          if (aman.DefaultAnimation.IsAnimating && !this.SkipsUndoManager)
          {
            aman.StopAnimation(false);
          }
        }
        return;
      }
      // IsUpdatingModel is used as a re-entrancy flag. The body below runs only while it is true,
      // clears it for its own duration, and the finally block restores it. Any model change raised
      // from inside (Immediate, layouts, ValidateParts) returns here without repeating this work.
      if (!this.IsUpdatingModel) return;  // don't do any of the following if recursively called
      this.IsUpdatingModel = false;
      try
      {
        if (e.ModelChange == ModelChangeType.None && change == ChangeType.StateChange)
        {
          if (propname == "FinishedUndo" || propname == "FinishedRedo")
          {
            this.RaiseChangedSelection(this.Selection, null);
            this.ValidateParts();
          }
          // still doing, stop so that new transaction starts clean
          var anim = this.AnimationManager;
          if (propname == "RolledBackTransaction") {
            anim.StopAnimation(false);
          }
          // After any transaction state change, delayed geometries are dropped and a full update
          // with non-realtime layouts runs immediately.
          this.ClearDelayedGeometries();
          this._DoNonRealtimeLayouts = true;
          this.Immediate();

          // Automatic animation begins only at transaction level 0 or 1, never from inside a
          // deeper nested transaction.
          if (this.UndoManager.TransactionLevel == 0 || this.UndoManager.TransactionLevel == 1) {
            anim.BeginAnimation();  // automatic animation
          }

          // for proper undo/redo of AutoScale == Diagram.Uniform{X|Y}, remember effective history index
          // because of additional transaction for view-changes induced by Layouts and NodeResizeAdornmentTemplates
          if (propname == "CommittedTransaction" && this.UndoManager.IsJustDiscarded)
          {
            // Only lowers _HistoryIndex, never raises it, so a discarded commit cannot move the
            // remembered index forward.
            this._HistoryIndex = Math.Min(this._HistoryIndex, this.UndoManager.HistoryIndex - 1);
          }

          if (propname == "CommittedTransaction" || propname == "RolledBackTransaction")
          {
            if (this.UndoManager.IsPendingUnmodified)
            {
              // Arrange to change IsModified to false after we're done
              Util.SetTimeout(() => { this.IsModified = false; }, 1, this); // only modify it after we're done with everything else
            }
          }
          // On a finished transaction, the modified state is announced and the per-transaction
          // link and animation bookkeeping is cleared.
          bool finishedTransaction = e.IsTransactionFinished;
          if (finishedTransaction)
          {
            this.OnModifiedChanged();
            this.LoadedRouteLinks.Clear();
            this.AnimationManager.ClearSuspendedAnimations();
          }

          // At most one mouse-over refresh is queued at a time. The flag is cleared inside the
          // callback, so transactions finishing within the 10 ms delay share the same refresh.
          // Nothing is queued unless the last input targeted a diagram.
          if (!this._MouseOverQueued && finishedTransaction && this.LastInput.TargetDiagram != null)
          {
            this._MouseOverQueued = true;
            Util.SetTimeout(() =>
            {
              this.CurrentTool.StandardMouseOver();
              this._MouseOverQueued = false;
            }, 10, this);
          }
        }
      }
      finally
      {
        this.IsUpdatingModel = true;
      }
    }

    /// <summary>
    /// This predicate is set true only when a new Diagram is constructed and its model is copied to.
    /// </summary>
    internal bool SkipsModelSourceBindings
    {
      get { return this._SkipsModelSourceBindings; }
      set { this._SkipsModelSourceBindings = value; }
    }

    /// <summary>
    /// This predicate is set true during LayoutGraph.MakeNodeAndChildrenMap when it needs to expand
    /// each Node in the layout.
    /// </summary>
    internal bool SkipsBoundsUpdates
    {
      get { return this._SkipsBoundsUpdates; }
      set { this._SkipsBoundsUpdates = value; }
    }

    internal void RememberPictures(Panel pan)
    {
      // Only the panel's direct elements are passed to RememberPicture; the count is read once
      // before the loop.
      var eles = pan._Elements;
      var cnt = eles.Count;
      for (var i = 0; i < cnt; i++)
      {
        this.RememberPicture(eles[i]);
      }
    }

    internal void ForgetPictures(Panel pan)
    {
      var eles = pan._Elements;
      var cnt = eles.Count;
      for (var i = 0; i < cnt; i++)
      {
        this.ForgetPicture(eles[i]);
      }
    }

    // ensure no memory leaks
    private void _ForgetAllPictures()
    {
      Picture.ClearCache("");  // for all sources
      this._PicturesMap.Clear();
    }

    /// <summary>
    /// Recreate all of the Parts of this Diagram based on the current model.
    /// </summary>
    public void RebuildParts()
    {
      this.PartManager.RebuildParts();
    }

    /// <summary>
    /// For internal use by <see cref="AnimationManager"/> during collapsing animations.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="rootNode"></param>
    internal void AddCollapsedNode(Node node, Node rootNode)
    {
      this._AnimationManager.AddCollapsedNode(node, rootNode);
    }

    /// <summary>
    /// For internal use by <see cref="AnimationManager"/> during expanding animations.
    /// </summary>
    /// <param name="node"></param>
    /// <param name="rootNode"></param>
    internal void AddExpandedNode(Node node, Node rootNode)
    {
      this._AnimationManager.AddExpandedNode(node, rootNode);
    }

    /// <summary>
    /// Returns the top level Part for a key value.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public Part FindPartForKey(object key)
    {
      return this.PartManager.FindPartForKey(key);
    }

    /// <summary>
    /// Returns the top level node for a key value or null if the key is not found.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public Node FindNodeForKey(object key)
    {
      return this.PartManager.FindNodeForKey(key);
    }

    /// <summary>
    /// Returns the top level link for a key value or null if the key is not found.
    /// </summary>
    /// <param name="key"></param>
    /// <returns></returns>
    public Link FindLinkForKey(object key)
    {
      return this.PartManager.FindLinkForKey(key);
    }

    /// <summary>
    /// Returns the Part for model data.
    /// </summary>
    /// <param name="data"></param>
    /// <returns></returns>
    public Part FindPartForData(object data)
    {
      return this.PartManager.FindPartForData(data);
    }

    /// <summary>
    /// Returns the top level Node for model node data.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns></returns>
    public Node FindNodeForData(object nodedata)
    {
      return this.PartManager.FindNodeForData(nodedata);
    }

    /// <summary>
    /// Returns the top level Link for model link data.
    /// </summary>
    /// <param name="linkdata"></param>
    /// <returns></returns>
    public Link FindLinkForData(object linkdata)
    {
      return this.PartManager.FindLinkForData(linkdata, null);
    }

    /// <summary>
    /// This is a convenience property that accesses the diagram's "" node template.
    /// </summary>
    public Part NodeTemplate
    {
      get
      {
        // The map is indexed directly, so for a Dictionary a map lacking this key throws
        // KeyNotFoundException instead of returning null. The setter reads the old value the same
        // way.
        return this._NodeTemplateMap[""];
      }
      set
      {
        var oldvalue = this._NodeTemplateMap[""];
        if (oldvalue != value)
        {
          this._NodeTemplateMap[""] = value;
          this.RaiseChanged("NodeTemplate", oldvalue, value, null, null);
          // During undo/redo only the stored value is restored and the change is still raised;
          // parts are rebuilt only for direct changes.
          if (!this.UndoManager.IsUndoingRedoing)
          {
            this.RebuildParts();
          }
        }
      }
    }

    /// <summary>
    /// This maps String keys which are Category names which are values of <see cref="Node.Category"/> to Parts
    /// which are each copied to make new node Parts.
    /// </summary>
    public IDictionary<string, Part> NodeTemplateMap
    {
      get
      {
        return this._NodeTemplateMap;
      }
      set
      {
        var oldtemplateMap = this._NodeTemplateMap;
        if (oldtemplateMap != value)
        {
          // The caller's dictionary is stored by reference. Later edits to it change template
          // lookups without raising a change or rebuilding parts.
          this._NodeTemplateMap = value;
          this.RaiseChanged("NodeTemplateMap", oldtemplateMap, value, null, null);
          if (!this.UndoManager.IsUndoingRedoing)
          {
            this.RebuildParts();
          }
        }
      }
    }

    /// <summary>
    /// This is a convenience property that accesses the diagram's "" group template.
    /// </summary>
    public Group GroupTemplate
    {
      get
      {
        return this._GroupTemplateMap[""];
      }
      set
      {
        var oldvalue = this._GroupTemplateMap[""];
        if (oldvalue != value)
        {
          this._GroupTemplateMap[""] = value;
          this.RaiseChanged("GroupTemplate", oldvalue, value, null, null);
          if (!this.UndoManager.IsUndoingRedoing)
          {
            this.RebuildParts();
          }
        }
      }
    }

    /// <summary>
    /// This maps String keys which are Category names which are values of <see cref="Group.Category"/> to Groups
    /// which are each copied to make new group Parts.
    /// </summary>
    public IDictionary<string, Group> GroupTemplateMap
    {
      get
      {
        return this._GroupTemplateMap;
      }
      set
      {
        var oldtemplateMap = this._GroupTemplateMap;
        if (oldtemplateMap != value)
        {
          // The caller's dictionary is stored by reference. Later edits to it change template
          // lookups without raising a change or rebuilding parts.
          this._GroupTemplateMap = value;
          this.RaiseChanged("GroupTemplateMap", oldtemplateMap, value, null, null);
          if (!this.UndoManager.IsUndoingRedoing)
          {
            this.RebuildParts();
          }
        }
      }
    }

    /// <summary>
    /// This is a convenience property that accesses the diagram's "" link template.
    /// </summary>
    public Link LinkTemplate
    {
      get
      {
        return this._LinkTemplateMap[""];
      }
      set
      {
        var oldvalue = this._LinkTemplateMap[""];
        if (oldvalue != value)
        {
          this._LinkTemplateMap[""] = value;
          this.RaiseChanged("LinkTemplate", oldvalue, value, null, null);
          if (!this.UndoManager.IsUndoingRedoing)
          {
            this.RebuildParts();
          }
        }
      }
    }

    /// <summary>
    /// This maps String keys which are Category names which are values of <see cref="Link.Category"/> to Links
    /// which are each copied to make new link Parts.
    /// </summary>
    public IDictionary<string, Link> LinkTemplateMap
    {
      get
      {
        return this._LinkTemplateMap;
      }
      set
      {
        var oldtemplateMap = this._LinkTemplateMap;
        if (oldtemplateMap != value)
        {
          // The caller's dictionary is stored by reference. Later edits to it change template
          // lookups without raising a change or rebuilding parts.
          this._LinkTemplateMap = value;
          this.RaiseChanged("LinkTemplateMap", oldtemplateMap, value, null, null);
          if (!this.UndoManager.IsUndoingRedoing)
          {
            this.RebuildParts();
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the position in document coordinates of the top-left corner of the visible area.
    /// </summary>
    /// <value>
    /// The position is in document coordinates.
    /// The value of this property is not checked to make sure that the position is within the
    /// <see cref="DocumentBounds"/>; use <see cref="EnsureBounds"/> if you want a test.
    /// 
    /// Also, the position can be constrained to be within the DocumentBounds
    /// by setting <see cref="ScrollMode"/> to <see cref="ScrollMode.DocumentScroll"/>.
    /// </value>
    public Point Position
    {
      get
      {
        return this._Position;
      }
      set
      {
        var oldpos = this._Position;
        if (oldpos != value)
        {
          var oldrect = this.ViewportBounds;
          this._Position = value;
          // The old and new positions are recorded for animation before any realignment adjusts
          // _Position further.
          this.AnimationManager.AddDiagramPos(oldpos, this._Position);
          // _IsAligning guards against recursion. _SetupPos may assign Position again, and that
          // nested set then takes the else branch, only refreshing ViewportBounds. Alignment needs
          // a canvas or a real ViewSize to measure against.
          if (!this._IsAligning && (this._Canvas != null || this._ViewSize.IsReal()))
          {
            // recompute content alignment
            this._IsAligning = true;
            {
              var s = this.Scale;
              // Canvas size in document units, e.g. an 800x600 canvas at Scale 2 gives w=400,
              // h=300.
              var w = this._CanvasWidth / s;
              var h = this._CanvasHeight / s;
              this._SetupPos(this._DocumentBounds, w, h, this._ContentAlignment, false);
            }
            this._IsAligning = false;
          }
          else
          {
            this.SetViewportBounds();
          }

          // Only the outermost set raises the viewport event. Nested sets made during alignment
          // are folded into this one, reported with the rectangle from before the first change.
          if (!this._IsAligning)
          {
            var newrect = this.ViewportBounds;
            this.OnViewportBoundsChanged(oldrect, newrect, this._Scale, false);
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the initial position in document coordinates of the top-left corner of the visible area
    /// when the model is first loaded.
    /// </summary>
    /// <value>
    /// The viewport can change from this initial position after the diagram has been initialized.
    /// The position is in document coordinates.
    /// </value>
    public Point InitialPosition
    {
      get
      {
        return this._InitialPosition;
      }
      set
      {
        if (this._InitialPosition != value)
        {
          this._InitialPosition = value;
        }
      }
    }

    /// <summary>
    /// Gets or sets the initial scaling factor by which all of the document is magnified,
    /// used when the model is first loaded.
    /// </summary>
    /// <value>
    /// The viewport can change from this initial scale after the diagram has been initialized.
    /// </value>
    public double InitialScale
    {
      get
      {
        return this._InitialScale;
      }
      set
      {
        if (this._InitialScale != value)
        {
          this._InitialScale = value;
        }
      }
    }

    /// <summary>
    /// This gets or sets the background grid <see cref="Panel"/>, which is a <see cref="PanelLayoutGrid"/> panel.
    /// </summary>
    public Panel Grid
    {
      get
      {
        // Created lazily on first read, so this getter never returns null.
        if (this._Grid == null) this._Grid = this._SetupBackgroundGrid();
        return this._Grid;
      }
      set
      {
        var oldgrid = this._Grid;
        if (oldgrid != value)
        {
          // If no grid exists yet, the default one is built first so the replacement always
          // follows one path: remove the old grid from its parent panel and put the new one in its
          // place.
          if (oldgrid == null)
          {
            this._Grid = this._SetupBackgroundGrid();
            oldgrid = this._Grid;
          }

          if (value.Type != PanelLayoutGrid.Instance)
          {
            Go.Trace.ArgumentError("value", "Diagram.Grid must be a Panel of type PanelLayoutGrid.Instance");
          }
          var par = oldgrid.Panel;
          if (par != null) par.Remove(oldgrid);
          this._Grid = value;
          // The replacement is always renamed "GRID", whatever name it had.
          value.Name = "GRID";
          if (par != null) par.Add(value);
          // The grid's cached state is marked stale so it is rebuilt on the next draw.
          this._GridValid = false;
          InvalidateDraw();
          RaiseChanged("Grid", oldgrid, value, null, null);
        }
      }
    }

    /**
     * The visible area of the Diagram, returned as a Rect.
     * The values are in document coordinates and should not be modified.
     * This attribute cannot be set, but you can change it by changing the Diagram's
     * {@link #position} and/or {@link #viewSize}.
     */
    public Rect ViewportBounds
    {
      get
      {
        return this._ViewportBounds;
      }
    }

    private void SetViewportBounds()
    {
      // Negative canvas sizes clamp to zero. Example: Position (100,50), canvas 800x600, Scale 2
      // gives Rect(100, 50, 400, 300).
      var p = this._Position;
      var s = this._Scale;
      this._ViewportBounds = new Rect(
        p.X, p.Y,
        Math.Max(this._CanvasWidth, 0) / s, Math.Max(this._CanvasHeight, 0) / s);
      this.InvalidateViewportElements();
    }

    /// <summary>
    /// Gets or sets the size of the client area.
    /// </summary>
    /// <remarks>
    /// <para>
    /// If the value is not a real size, the width and/or height are taken from the client area of this control.
    /// </para>
    /// <para>
    /// Setting this property redraws the diagram to fill the new client area.
    /// </para>
    /// </remarks>
    public Size ViewSize
    {
      get
      {
        return this._ViewSize;
      }
      set
      {
        var oldsize = this.ViewSize;
        if (oldsize != value)
        {
          this._ViewSize = value;
          this._CanvasWidth = 0;
          this._CanvasHeight = 0;
          if (value.IsReal())
          {
            this._CanvasWidth = value.Width;
            this._CanvasHeight = value.Height;
          }
          else
          {
            var cw = this.GetClientWidth();
            var ch = this.GetClientHeight();
            // A zero client dimension becomes 1, so the viewport never has zero width or height
            // when it is measured from the control.
            this._CanvasWidth = (cw != 0) ? cw : 1;
            this._CanvasHeight = (ch != 0) ? ch : 1;
          }
          // The viewport is refreshed before the document bounds are invalidated, and both before
          // listeners hear of the change.
          this.SetViewportBounds();
          this.InvalidateDocumentBounds();
          RaiseChanged("ViewSize", oldsize, value, null, null);
          Redraw();
        }
      }
    }

    /// <summary>
    /// When non-null, this specifies exactly how big the diagram document is,
    /// as a Rect with non-negative width and height.
    /// </summary>
    /// <value>
    ///  If this is a real area, <c>DocumentBounds</c> will remain constant.
    /// </value>
    public Rect FixedBounds
    {
      get
      {
        return this._FixedBounds;
      }
      set
      {
        var oldr = this._FixedBounds;
        if (oldr != value)
        {
          // The Infinity check runs only when Debug is on.
          if (Diagram.Debug && (double.IsInfinity(value.Width) || double.IsInfinity(value.Height)))
          {
            Go.Trace.ArgumentError("value", "FixedBounds width/height must not be Infinity");
          }
          this._FixedBounds = value;
          this.InvalidateDocumentBounds();
          this.RaiseChanged("FixedBounds", oldr, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets the scroll margin, an extra distance beyond the DocumentBounds to be scrollable.
    /// </summary>
    /// <value>
    /// This is a margin thickness.
    /// When using the scrollbars to show the diagram, it is possible to scroll around
    /// the entire area that is DocumentBounds plus some margin.
    /// This enables scrolling part way over the edge of the document.
    /// </value>
    public Margin ScrollMargin
    {
      get
      {
        return this._ScrollMargin;
      }
      set
      {
        var oldt = this._ScrollMargin;
        if (oldt != value)
        {
          this._ScrollMargin = value;
          RaiseChanged("ScrollMargin", oldt, value, null, null);
          RedrawLater();
        }
      }
    }

    /// <summary>
    /// Gets or sets the method by which the scrollbars will move around the document.
    /// </summary>
    /// <value>
    ///  This property controls how the scrollbar behave at the limits of the document.
    ///  In effect this property determines whether <c>Position</c> is constrained and
    ///  whether the document is effectively within the viewport or viewport is within the
    ///  document.
    /// </value>
    public ScrollMode ScrollMode
    {
      get
      {
        return this._ScrollMode;
      }
      set
      {
        var oldv = this._ScrollMode;
        if (oldv != value)
        {
          this._ScrollMode = value;
          // Only switching to DocumentScroll realigns the content; switching away just redraws.
          if (value == Go.ScrollMode.DocumentScroll) this.OnContentAlignmentChanged(false);
          RaiseChanged("ScrollMode", oldv, value, null, null);
          InvalidateDraw();
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the page scrolls when the diagram gains focus.
    /// </summary>
    public bool ScrollsPageOnFocus
    {
      get
      {
        return this._ScrollsPageOnFocus;
      }
      set
      {
        var old = this._ScrollsPageOnFocus;
        if (old != value)
        {
          this._ScrollsPageOnFocus = value;
          RaiseChanged("ScrollsPageOnFocus", old, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets a function that computes the value to use for <see cref="Position"/>.
    /// </summary>
    /// <value>
    /// The function returns a new Point value that will be assigned to <see cref="Position"/>.
    /// </value>
    public Func<Diagram, Point, Point> PositionComputation
    {
      get
      {
        return this._PositionComputation;
      }
      set
      {
        var oldf = this._PositionComputation;
        if (oldf != value)
        {
          this._PositionComputation = value;
          this.OnContentAlignmentChanged(false);
          RaiseChanged("PositionComputation", oldf, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets a function that computes the value to use for <see cref="Scale"/>.
    /// </summary>
    /// <value>
    /// The function's arguments are the Diagram and the new scale.
    /// The number returned is the scale to use.
    /// </value>
    public Func<Diagram, double, double> ScaleComputation
    {
      get
      {
        return this._ScaleComputation;
      }
      set
      {
        var oldf = this._ScaleComputation;
        if (oldf != value)
        {
          this._ScaleComputation = value;
          // The current Scale is passed as both old and new so that scale-change handling runs at
          // once against the current scale with the new function in place.
          this.OnScaleChanged(this.Scale, this.Scale);
          RaiseChanged("ScaleComputation", oldf, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets the area in which the diagram document exists.
    /// </summary>
    /// <value>
    /// This value is in document coordinates.
    /// </value>
    public Rect DocumentBounds
    {
      get
      {
        return this._DocumentBounds;
      }
      internal set
      {
        // The invalid flag is cleared even when the value is unchanged, so EnsureBounds does no
        // further recomputation until something invalidates the bounds again.
        this._InvalidDocBounds = false;
        var oldb = this._DocumentBounds;
        if (oldb != value)
        {
          this._DocumentBounds = value;
          // Order on change: realign content, notify listeners with the old bounds, then refresh
          // scrollbars and redraw.
          this.OnContentAlignmentChanged(false);
          this.RaiseDocumentBoundsChanged(null, oldb);
          this.InvalidateScroll();
          this.InvalidateDraw();
        }
      }
    }

    /**
     * This method can be called to recompute {@link DocumentBounds} if it may have been invalidated.
     */
    public void EnsureBounds()
    {
      // No-op unless the bounds were invalidated; otherwise ComputeBounds runs once and the setter
      // clears the flag.
      if (this._InvalidDocBounds)
      {
        this.DocumentBounds = this.ComputeBounds();
      }
    }

    /// <summary>
    /// Gets or sets whether the number of visible Parts is limited to improve performance.
    /// </summary>
    [Undocumented]
    public bool IsVirtualized
    {
      get
      {
        return this._IsVirtualized;
      }
      set
      {
        var old = this._IsVirtualized;
        if (old != value)
        {
          this._IsVirtualized = value;
          RaiseChanged("IsVirtualized", old, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets the scaling factor by which all of the document is magnified.
    /// </summary>
    /// <seealso cref="DefaultScale"/>
    /// <seealso cref="MinScale"/>
    /// <seealso cref="MaxScale"/>
    /// <seealso cref="AutoScale"/>
    public double Scale
    {
      get
      {
        return this._Scale;
      }
      set
      {
        var oldscale = this._Scale;
        if (oldscale != value)
        {
          // All clamping and realignment happens in OnScaleChanged; assigning the current value
          // does nothing.
          this.OnScaleChanged(oldscale, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the default scaling factor.
    /// </summary>
    /// <value>
    /// The value must be greater than zero.
    /// </value>
    /// <seealso cref="Scale"/>
    /// <seealso cref="AutoScale"/>
    /// <seealso cref="MinScale"/>
    /// <seealso cref="MaxScale"/>
    public double DefaultScale
    {
      get
      {
        return this._DefaultScale;
      }
      set
      {
        // The range check runs only when Debug is on; the value is stored either way.
        if (Diagram.Debug && value <= 0)
        {
          Go.Trace.ArgumentRangeError("value", "DefaultScale must be larger than zero, not: " + value);
        }
        this._DefaultScale = value;
      }
    }

    /// <summary>
    /// Gets or sets whether the view's scale will adjust to fit its contents.
    /// </summary>
    public AutoScale AutoScale
    {
      get
      {
        return this._AutoScale;
      }
      set
      {
        var old = this._AutoScale;
        if (old != value)
        {
          this._AutoScale = value;
          this.RaiseChanged("AutoScale", old, value, null, null);
          // Switching to None does not realign and leaves the current Scale as it is.
          if (value != Go.AutoScale.None)
          {
            this.OnContentAlignmentChanged(false);
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets how the scale is initially chosen to fit the diagram in the viewport.
    /// </summary>
    public AutoScale InitialAutoScale
    {
      get
      {
        return this._InitialAutoScale;
      }
      set
      {
        var old = this._InitialAutoScale;
        if (old != value)
        {
          this._InitialAutoScale = value;
          this.RaiseChanged("InitialAutoScale", old, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets the spot within <see cref="ViewportBounds"/> for setting up the document.
    /// </summary>
    /// <value>
    /// The value must be a specific Spot.
    /// </value>
    public Spot InitialViewportSpot
    {
      get
      {
        return this._InitialViewportSpot;
      }
      set
      {
        var oldspot = this._InitialViewportSpot;
        if (oldspot != value)
        {
          // A Spot that is not specific is reported through Go.Trace.ArgumentError before
          // assignment.
          if (!value.IsSpot()) Go.Trace.ArgumentError("value", "initialViewportSpot must be a specific Spot: " + value);
          this._InitialViewportSpot = value;
          this.RaiseChanged("InitialViewportSpot", oldspot, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets the spot within the <c>DocumentBounds</c> for setting up the document.
    /// </summary>
    /// <value>
    /// The value must be a specific Spot.
    /// </value>
    /// <seealso cref="InitialContentAlignment"/>
    /// <seealso cref="InitialViewportSpot"/>
    public Spot InitialDocumentSpot
    {
      get
      {
        return this._InitialDocumentSpot;
      }
      set
      {
        var oldspot = this._InitialDocumentSpot;
        if (oldspot != value)
        {
          if (!value.IsSpot()) Go.Trace.ArgumentError("value", "initialViewportSpot must be a specific Spot: " + value);
          this._InitialDocumentSpot = value;
          this.RaiseChanged("InitialDocumentSpot", oldspot, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets the minimum scaling factor.
    /// </summary>
    /// <value>
    /// The value must be greater than zero.
    /// If the current <see cref="Scale"/> is smaller, it is raised to this value.
    /// </value>
    public double MinScale
    {
      get
      {
        return this._MinScale;
      }
      set
      {
        var oldmin = this._MinScale;
        if (oldmin != value)
        {
          // Values of zero or less are reported and not stored. Raising MinScale above the current
          // Scale raises Scale to match, e.g. MinScale 0.5 with Scale 0.25 gives Scale 0.5.
          if (value > 0)
          {
            this._MinScale = value;
            this.RaiseChanged("MinScale", oldmin, value, null, null);
            if (value > this.Scale)
              this.Scale = value;
          }
          else
          {
            Go.Trace.RangeError(value, "> 0", typeof(Diagram), "MinScale");
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the maximum scaling factor.
    /// </summary>
    /// <value>
    /// The value must be greater than zero.
    /// If the current <see cref="Scale"/> is larger, it is lowered to this value.
    /// </value>
    /// <seealso cref="Scale"/>
    /// <seealso cref="DefaultScale"/>
    /// <seealso cref="AutoScale"/>
    /// <seealso cref="MinScale"/>
    public double MaxScale
    {
      get
      {
        return this._MaxScale;
      }
      set
      {
        var oldmax = this._MaxScale;
        if (oldmax != value)
        {
          // Values of zero or less are reported and not stored. Lowering MaxScale below the
          // current Scale lowers Scale to match, e.g. MaxScale 2 with Scale 4 gives Scale 2.
          if (value > 0)
          {
            this._MaxScale = value;
            this.RaiseChanged("MaxScale", oldmax, value, null, null);
            if (value < this.Scale)
              this.Scale = value;
          }
          else
          {
            Go.Trace.RangeError(value, "> 0", typeof(Diagram), "MaxScale");
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the point in document coordinates to zoom in on.
    /// </summary>
    public Point ZoomPoint
    {
      get
      {
        return this._ZoomPoint;
      }
      set
      {
        if (this._ZoomPoint != value) {
            this._ZoomPoint = value;
        }
      }
    }

    /// <summary>
    /// Gets or sets the alignment of the content within any extra space in the viewport.
    /// </summary>
    /// <value>
    /// When you change this value, the content and viewport are realigned.
    /// </value>
    public Spot ContentAlignment
    {
      get
      {
        return this._ContentAlignment;
      }
      set
      {
        var oldspot = this._ContentAlignment;
        if (oldspot != value)
        {
          this._ContentAlignment = value;
          this.RaiseChanged("ContentAlignment", oldspot, value, null, null);
          this.OnContentAlignmentChanged(false);
        }
      }
    }

    /// <summary>
    /// Gets or sets how to position the content within the viewport when the Diagram
    /// gets the initial (real) size for its viewport/ViewSize.
    /// </summary>
    public Spot InitialContentAlignment
    {
      get
      {
        return this._InitialContentAlignment;
      }
      set
      {
        var oldspot = this._InitialContentAlignment;
        if (oldspot != value)
        {
          this._InitialContentAlignment = value;
          this.RaiseChanged("InitialContentAlignment", oldspot, value, null, null);
        }
      }
    }

    /// <summary>
    /// Gets or sets the space around the diagram contents when calculating the <see cref="DocumentBounds"/>.
    /// </summary>
    public Margin Padding
    {
      get
      {
        return this._Padding;
      }
      set
      {
        var oldpadding = this._Padding;
        if (oldpadding != value)
        {
          this._Padding = value;
          this.InvalidateDocumentBounds();
          RaiseChanged("Padding", oldpadding, value, null, null);
        }
      }
    }

    internal PartManager PartManager
    {
      get
      {
        return this._PartManager;
      }
      set
      {
        var oldpm = this._PartManager;
        if (oldpm != value)
        {
          // A PartManager already attached to a diagram is reported. The old manager is detached
          // before the new one is attached.
          if (value.Diagram != null)
            Go.Trace.Error("Cannot share PartManagers between Diagrams: " + value);
          if (oldpm != null)
            oldpm.Diagram = null;
          this._PartManager = value;
          value.Diagram = this;
        }
      }
    }

    /// <summary>
    /// Gets the collection of all <see cref="Node"/>-s in this <see cref="Diagram"/>.
    /// </summary>
    /// <value>
    /// You can iterate over all Nodes in the Diagram with:
    /// 
    /// <code>
    ///              foreach (Node  n in myDiagram.Nodes) {
    ///              }
    /// </code>
    /// 
    /// You can find the Node that represents a particular node data object by using
    /// <see cref="Diagram.FindNodeForData"/>:
    /// 
    /// <code>
    ///              var node = myDiagram.FindNodeForData(nd);
    /// </code>
    /// 
    /// This collection is intentionally read-only.
    /// </value>
    public System.Collections.Generic.IReadOnlyCollection<Node> Nodes
    {
      get
      {
        return this.PartManager.Nodes;
      }
    }

    /// <summary>
    /// Gets the collection of all <see cref="Link"/>-s in this <see cref="Diagram"/>.
    /// </summary>
    /// <value>
    /// You can iterate over all the Links in the Diagram with:
    /// <code>
    ///              foreach (Link l in myDiagram.Links) {
    ///              }
    /// </code>
    ///
    /// You can find the Link that represents a particular link data object by using
    /// <see cref="Diagram.FindLinkForData"/>: 
    /// <code>
    ///              var link = myDiagram.FindLinkForData(ld);
    /// </code>
    ///
    /// This collection is intentionally read-only.
    /// </value>
    public System.Collections.Generic.IReadOnlyCollection<Link> Links
    {
      get
      {
        return this.PartManager.Links;
      }
    }

    /// <summary>
    /// Gets the collection of all Parts in this diagram.
    /// </summary>
    /// <value>
    /// You can iterate over all the Parts in the Diagram with:
    /// <code>
    ///              foreach (Part p in myDiagram.Parts) {
    ///              }
    /// </code>
    ///
    /// You can find the Part that represents a particular model data object by using
    /// <see cref="Diagram.FindPartForData"/>:
    /// <code>
    ///              var part = myDiagram.FindPartForData(d);
    /// </code>
    ///
    /// You can find the Part that represents a particular key by using
    /// <see cref="Diagram.FindPartForKey"/>:
    /// <code>
    ///              var part = myDiagram.FindPartForKey(key);
    /// </code>
    ///
    /// This collection is intentionally read-only.
    /// </value>
    public System.Collections.Generic.IReadOnlyCollection<Part> Parts
    {
      get
      {
        return this.PartManager.Parts;
      }
    }

    internal System.Collections.Generic.IEnumerator<Part> FindTopLevelNodesAndLinks()
    {
      // A HashSet, so the enumeration order is unspecified. Nodes and Links are separate
      // collections, so no Part appears twice.
      var vec = new System.Collections.Generic.HashSet<Part>();
      foreach (var i in this.Nodes)
      {
        if (i.IsTopLevel)
        {
          vec.Add(i);
        }
      }
      foreach (var i in this.Links)
      {
        if (i.IsTopLevel)
        {
          vec.Add(i);
        }
      }
      return vec.GetEnumerator();
    }

    /// <summary>
    /// Find top-level Groups in this diagram.
    /// </summary>
    /// <value>
    /// A "top-level Group" is one that is not itself contained by any other Part.
    /// </value>
    public IEnumerable<Group> FindTopLevelGroups()
    {
      // Deferred: nothing runs until the caller enumerates, and it walks the live top-level group
      // collection rather than a copy.
      var it = _TopLevelGroups.GetEnumerator();
      while (it.MoveNext()) {
        var g = it.Current;
        yield return g;
      }
    }

    /// <summary>
    /// Gets or sets the <see cref="Layouts.Layout"/> that arranges all of the top-level Parts.
    /// </summary>
    /// <value>
    /// The value must be an instance of a class that inherits from <see cref="Layouts.Layout"/>.
    /// </value>
    public Layout Layout
    {
      get
      {
        return this._Layout;
      }
      set
      {
        var oldlay = this._Layout;
        if (oldlay != value)
        {
          if (oldlay != null)
          {
            // The old layout is detached from both diagram and group before the new one is
            // attached at the diagram level.
            oldlay.Diagram = null;
            oldlay.Group = null;
          }
          _Layout = value;
          // new non-null values must be unconnected
          value.Diagram = this;
          value.Group = null;

          this._AnyLayoutInvalid = true;  // assume that the new Layout is immediately invalid
          this.RaiseChanged("Layout", oldlay, value, null, null);
          RequestUpdate(false);
        }
      }
    }

    /// <summary>
    /// Ensure all Parts are created and then run all relevant <see cref="Layouts.Layout"/>s.
    /// </summary>
    /// <param name="invalidateAll"></param>
    public void LayoutDiagram(bool invalidateAll = false)
    {
      // Parts are validated first so the layouts see every Part the model calls for.
      this.ValidateParts();  // make sure all Parts are created
      if (invalidateAll)
      {
        InvalidateAllLayouts(true);  // invalidate all
      }
      // Outside an update, a complete pass runs immediately with non-realtime layouts enabled.
      // While an update is already running, the layouts are run in place instead of starting
      // another pass.
      if (!this._IsUpdating)
      {
        // perform a complete re-layout
        this._DoNonRealtimeLayouts = true;
        this.Immediate();
      }
      else
      {
        this.UpdateAllLayouts();
      }
    }

    internal void InvalidateAllLayouts(bool unconditional = false)
    {
      // Every group layout is invalidated, innermost first, then the diagram Layout. With
      // unconditional set, IsValidLayout is forced false instead of going through
      // InvalidateLayout, and the diagram is told that layouts are invalid.
      if (unconditional) this._AnyLayoutInvalid = true;
      foreach (var i in this._TopLevelGroups)
      {
        this.InvalidateGroupLayouts(i, unconditional);
      }
      if (this.Layout != null)
      {
        if (unconditional)
          this.Layout.IsValidLayout = false;
        else
          this.Layout.InvalidateLayout();
      }
    }
    private void InvalidateGroupLayouts(Group grp, bool unconditional)
    {
      if (grp == null) return;
      // Depth-first: nested groups are handled before their containing group.
      foreach (var i in grp._NestedGroups)
      {
        this.InvalidateGroupLayouts(i, unconditional);
      }
      if (grp.Layout != null)
      {
        if (unconditional)
          grp.Layout.IsValidLayout = false;
        else
          grp.Layout.InvalidateLayout();
      }
    }

    private void UpdateAllLayouts(bool checkRealtime = false)
    {
      // Nothing runs when no layout is marked invalid or layouts are being delayed;
      // _AnyLayoutInvalid stays as it was.
      if (!this._AnyLayoutInvalid) return;  // first look to see if there are any layouts invalid
      if (this._DelaysLayout) return;  // don't do layouts

      // IsUpdatingModel is forced true so that the internal CommitTransaction below is processed
      // by DoModelChanged rather than skipped by its re-entrancy guard. The caller's value is
      // restored in the finally block.
      var isUpdatingModel = this.IsUpdatingModel;
      this.IsUpdatingModel = true;

      var layout_name = "Layout";
      var tl = this.UndoManager.TransactionLevel;
      var lay = this.Layout;
      var aman = this.AnimationManager;

      try
      {
        // wrap layout in internal StartTransaction/CommitTransaction
        if (tl == 0)
        {
          this.UndoManager.IsInternalTransaction = true;
          this.StartTransaction(layout_name);
        }

        // prepare any animation of Parts moving as a result of their Layouts
        if (tl <= 1 && !aman.DefaultAnimation.IsAnimating && !aman._PendingAnimation && !checkRealtime)
        {
          aman.PrepareAutomaticAnimation(layout_name);
        }

        // assume that everything is valid after we do layouts of everything
        this._AnyLayoutInvalid = false;
        // Group layouts run before the diagram Layout, so each group's size and position reflect
        // its members when the top-level arrangement is computed.
        foreach (var i in this._TopLevelGroups)
        {
          this.UpdateGroupLayouts(i, checkRealtime, tl);
        }
        if (!lay.IsValidLayout)
        {
          // don't perform realtime layouts if a transaction is in progress
          // or the Layout is not realtime
          if (!checkRealtime || lay.IsRealtime.GetValueOrDefault() || !lay.IsRealtime.HasValue || tl == 0)
          {
            lay.DoLayout();  // layout everything
            this.ValidateParts();  // make sure all Parts are created before we try setting their Location
            lay.IsValidLayout = true;
          }
          else
          {
            this._AnyLayoutInvalid = true;
          }
        }
      }
      finally
      {
        // Read before CommitTransaction, since the flag is cleared right after the commit.
        var internalTx = this.UndoManager.IsInternalTransaction;
        if (tl == 0)
        {
          this.CommitTransaction(layout_name);
          this.UndoManager.IsInternalTransaction = false;
        }
        // if it used to be an internal Transaction then "end" the animation
        if (internalTx)
        {
          if (tl == 0 || tl == 1)
          {
            aman.BeginAnimation();
          }
        }

        // in case of exception, finding that invalid Layouts remain
        this._AnyLayoutInvalid = !lay.IsValidLayout;  // maybe some of the layouts still aren't valid
        foreach (var i in this._TopLevelGroups)
        {
          if (this.AnyGroupLayoutInvalid(i)) this._AnyLayoutInvalid = true;
        }

        this.IsUpdatingModel = isUpdatingModel;
      }
    }
    private bool AnyGroupLayoutInvalid(Group grp)
    {
      if (grp == null) return false;
      foreach (var i in grp._NestedGroups)
      {
        if (this.AnyGroupLayoutInvalid(i)) return true;
      }
      return grp.Layout != null && !grp.Layout.IsValidLayout;
    }
    private void UpdateGroupLayouts(Group grp, bool checkRealtime, double tl)
    {
      if (grp == null) return;
      // Nested groups are laid out before their container, so each container's layout sees members
      // whose sizes are already final.
      foreach (var i in grp._NestedGroups)
      {
        this.UpdateGroupLayouts(i, checkRealtime, tl);
      }
      var lay = grp.Layout;
      if (lay != null && !lay.IsValidLayout)
      {
        // Unlike the diagram Layout, an unset IsRealtime here is treated as false. During a
        // realtime check inside a transaction, the group layout is deferred and the diagram is
        // flagged as still having invalid layouts.
        if (!checkRealtime || lay.IsRealtime.GetValueOrDefault() || tl == 0)
        {
          // Only a group without a real Location is marked as needing one, so an existing
          // placement is kept.
          grp.NeedsLocation = !grp.Location.IsReal();
          lay.DoLayout();
          grp.InvalidateLayout(LayoutConditions.GroupLayout);  // make sure all nested Groups have their locations set now
          // Measured and arranged right away so the group's bounds match the new member positions
          // before any enclosing layout reads them.
          MeasureArrangeGroup(grp);
          lay.IsValidLayout = true;
        }
        else
        {
          this._AnyLayoutInvalid = true;
        }
      }
    }

    /// <summary>
    /// Gets or sets whether the tree operations assume that
    /// the <see cref="Link.From"/> node is the parent node of the <see cref="Link.To"/>
    /// child node.
    /// </summary>
    /// <value>
    /// If this is set to <c>false</c>, the parent node is the <c>To</c> node and the child
    /// node is the <c>From</c> node.
    /// </value>
    public bool IsTreePathToChildren
    {
      get
      {
        return this._IsTreePathToChildren;
      }
      set
      {
        var old = this._IsTreePathToChildren;
        if (old != value)
        {
          this._IsTreePathToChildren = value;
          this.RaiseChanged("IsTreePathToChildren", old, value, null, null);
          // Reversing the parent direction changes which nodes are tree leaves, so every node
          // recomputes its leaf state, except during undo/redo.
          if (!this.UndoManager.IsUndoingRedoing)
          {
            foreach (var n in this.Nodes)
            {
              n.UpdateTreeLeaf();
            }
          }
        }
      }
    }

    /// <summary>
    /// Enumerate all of the top-level Nodes in this diagram that are tree roots,
    /// that is, Nodes that do not have a tree parent link.
    /// </summary>
    /// <returns>
    /// The collection may be empty if there are no roots.
    /// </returns>
    public IEnumerable<Node> FindTreeRoots()
    {
      // Eager snapshot, unlike FindTopLevelGroups. It is empty when there are no nodes or every
      // top-level node has a tree parent link.
      var list = new List<Node>();
      foreach (var n in this.Nodes)
      {
        if (n.IsTopLevel && n.FindTreeParentLink() == null)
        {
          list.Add(n);
        }
      }
      return list;
    }

    [Undocumented]
    public CollapsePolicy TreeCollapsePolicy {
      get {
        return this._TreeCollapsePolicy;
      }
      set {
        var old = this._TreeCollapsePolicy;
        if (old != value) {
          // Only TreeParent, AllParents and AnyParents are accepted; anything else is reported before
          // assignment.
          if (value != CollapsePolicy.TreeParent && value != CollapsePolicy.AllParents && value != CollapsePolicy.AnyParents) Go.Trace.ArgumentRangeError("value", "Unknown Diagram.TreeCollapsePolicy: " + value);
          _TreeCollapsePolicy = value;
          RaiseChanged("TreeCollapsePolicy", old, value, null, null);
        }
      }
    }

    internal bool IsCollapsingExpanding
    {
      get {
        return this._IsCollapsingExpanding;
      }
      set {
        this._IsCollapsingExpanding = value;
      }
    }

    /// <summary>
    /// Drops every subscriber, including the internal DrawInvalidated handlers.
    /// </summary>
    private void _ResetEventHandlers()
    {
      _InitialAnimationStarting = null;
      _AnimationStarting = null;
      _AnimationFinished = null;
      _BackgroundSingleClicked = null;
      _BackgroundDoubleClicked = null;
      _BackgroundContextClicked = null;
      _ClipboardChanged = null;
      _ClipboardPasted = null;
      _DocumentBoundsChanged = null;
      _ExternalElementsDropped = null;
      _GainedFocus = null;
      _InitialLayoutCompleted = null;
      _LayoutCompleted = null;
      _LinkDrawn = null;
      _LinkRelinked = null;
      _LinkReshaped = null;
      _LostFocus = null;
      _Modified = null;
      _ElementSingleClicked = null;
      _ElementDoubleClicked = null;
      _ElementContextClicked = null;
      _PartCreated = null;
      _PartResized = null;
      _PartRotated = null;
      _SelectionMoved = null;
      _SelectionCopied = null;
      _SelectionDeleting = null;
      _SelectionDeleted = null;
      _SelectionGrouped = null;
      _SelectionUngrouped = null;
      _ChangingSelection = null;
      _ChangedSelection = null;
      _SubGraphCollapsed = null;
      _SubGraphExpanded = null;
      _TextEdited = null;
      _TreeCollapsed = null;
      _TreeExpanded = null;
      _ViewportBoundsChanged = null;
      _InvalidateDraw = null;
    }


    /// <summary>
    /// Occurs when the initial <see cref="Animation"/> is about to begin to run.
    /// </summary>
    public event EventHandler<DiagramEvent> InitialAnimationStarting {
      add { _InitialAnimationStarting += value; }
      remove { _InitialAnimationStarting -= value; }
    }

    /// <summary>
    /// Occurs before an <see cref="Animation"/> is about to begin to run.
    /// </summary>
    public event EventHandler<DiagramEvent> AnimationStarting {
      add { _AnimationStarting += value; }
      remove { _AnimationStarting -= value; }
    }

    /// <summary>
    /// Occurs after any <see cref="Animation"/> has ended.
    /// </summary>
    public event EventHandler<DiagramEvent> AnimationFinished {
      add { _AnimationFinished += value; }
      remove { _AnimationFinished -= value; }
    }

    /// <summary>
    /// Occurs when the diagram's background has been single-clicked.
    /// </summary>
    public event EventHandler<DiagramEvent> BackgroundSingleClicked
    {
      add
      {
        this._BackgroundSingleClicked += value;
      }
      remove
      {
        this._BackgroundSingleClicked -= value;
      }
    }

    /// <summary>
    /// Occurs when the diagram's background has been left-double-clicked.
    /// </summary>
    public event EventHandler<DiagramEvent> BackgroundDoubleClicked
    {
      add
      {
        this._BackgroundDoubleClicked += value;
      }
      remove
      {
        this._BackgroundDoubleClicked -= value;
      }
    }

    /// <summary>
    /// Occurs when the diagram's background has been right-clicked.
    /// </summary>
    public event EventHandler<DiagramEvent> BackgroundContextClicked
    {
      add
      {
        this._BackgroundContextClicked += value;
      }
      remove
      {
        this._BackgroundContextClicked -= value;
      }
    }

    /// <summary>
    /// Occurs during the process of changing the selection.
    /// </summary>
    public event EventHandler<DiagramEvent> ChangingSelection {
      add { this._ChangingSelection += value; }
      remove { this._ChangingSelection -= value; }
    }

    /// <summary>
    /// Occurs when the current <see cref="Diagram.Selection"/> has changed.
    /// </summary>
    public event EventHandler<DiagramEvent> ChangedSelection {
      add { this._ChangedSelection += value; }
      remove { this._ChangedSelection -= value; }
    }

    /// <summary>
    /// Occurs when the content of the clipboard has changed.
    /// </summary>
    public event EventHandler<DiagramEvent> ClipboardChanged {
      add { this._ClipboardChanged += value; }
      remove { this._ClipboardChanged -= value; }
    }

    /// <summary>
    /// Occurs when parts from the clipboard have been pasted in this diagram.
    /// </summary>
    public event EventHandler<DiagramEvent> ClipboardPasted {
      add { this._ClipboardPasted += value; }
      remove { this._ClipboardPasted -= value; }
    }

    /// <summary>
    /// Occurs when the diagram's <see cref="DocumentBounds"/> have changed.
    /// </summary>
    public event EventHandler<DiagramEvent> DocumentBoundsChanged {
      add { this._DocumentBoundsChanged += value; }
      remove { this._DocumentBoundsChanged -= value; }
    }

    /// <summary>
    /// Occurs when any external elements have been dropped onto this diagram.
    /// </summary>
    public event EventHandler<DiagramEvent> ExternalElementsDropped {
      add { this._ExternalElementsDropped += value; }
      remove { this._ExternalElementsDropped -= value; }
    }

    /// <summary>
    /// Occurs when the diagram gains keyboard focus.
    /// </summary>
    public event EventHandler<DiagramEvent> GainedFocus {
      add { this._GainedFocus += value; }
      remove { this._GainedFocus -= value; }
    }

    /// <summary>
    /// Occurs when the initial diagram layouts have completed.
    /// </summary>
    public event EventHandler<DiagramEvent> InitialLayoutCompleted {
      add { this._InitialLayoutCompleted += value; }
      remove { this._InitialLayoutCompleted -= value; }
    }

    /// <summary>
    /// Occurs when drawing has been invalidated.
    /// </summary>
    internal event EventHandler<DiagramEvent> DrawInvalidated {
      add { this._InvalidateDraw += value; }
      remove { this._InvalidateDraw -= value; }
    }

    /// <summary>
    /// Occurs after the diagram's layouts have been re-computed.
    /// </summary>
    public event EventHandler<DiagramEvent> LayoutCompleted {
      add { this._LayoutCompleted += value; }
      remove { this._LayoutCompleted -= value; }
    }

    /// <summary>
    /// Occurs when a new <see cref="Link"/> has been drawn.
    /// </summary>
    public event EventHandler<DiagramEvent> LinkDrawn {
      add { this._LinkDrawn += value; }
      remove { this._LinkDrawn -= value; }
    }

    /// <summary>
    /// Occurs when a <see cref="Link"/> has been reconnected to a different end node.
    /// </summary>
    public event EventHandler<DiagramEvent> LinkRelinked {
      add { this._LinkRelinked += value; }
      remove { this._LinkRelinked -= value; }
    }

    /// <summary>
    /// Occurs when a <see cref="Link"/> has been reshaped by the user.
    /// </summary>
    public event EventHandler<DiagramEvent> LinkReshaped {
      add { this._LinkReshaped += value; }
      remove { this._LinkReshaped -= value; }
    }

    /// <summary>
    /// Occurs when the diagram has lost keyboard focus.
    /// </summary>
    public event EventHandler<DiagramEvent> LostFocus {
      add { this._LostFocus += value; }
      remove { this._LostFocus -= value; }
    }

    /// <summary>
    /// Occurs when the diagram's modified state has changed.
    /// </summary>
    public event EventHandler<DiagramEvent> Modified {
      add { this._Modified += value; }
      remove { this._Modified -= value; }
    }

    /// <summary>
    /// Occurs when an element has been single-clicked.
    /// </summary>
    public event EventHandler<DiagramEvent> ElementSingleClicked
    {
      add
      {
        this._ElementSingleClicked += value;
      }
      remove
      {
        this._ElementSingleClicked -= value;
      }
    }
  }
}
