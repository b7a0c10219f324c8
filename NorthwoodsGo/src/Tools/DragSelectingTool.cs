namespace Northwoods.Go.Tools {

  /// <summary>
  /// This tool lets the user drag a rectangle around an area to select all parts whose
  /// bounds are within that area.  The task begins once the mouse has moved beyond the
  /// drag distance after waiting at least <see cref="Delay" /> since the mouse-down.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The purpose of this tool is to do a classic "rubber-band" selection action.
  /// Install an instance of this class as the value of the
  /// <see cref="Diagram.DragSelectingTool">Diagram.DragSelectingTool</see> property.
  /// </para>
  /// <para>
  /// Normally this tool will select parts that are completely inside
  /// a Rect that is the rubber-band of the drag area.
  /// Set the IsPartialInclusion property to also select parts that
  /// intersect the drag area, even if they are not fully contained within it.
  /// </para>
  /// </remarks>
  public class DragSelectingTool : Tool {

    private System.TimeSpan _Delay;
    private bool _IsPartialInclusion;
    private Part _Box;

    /// <summary>
    /// Initializes a new instance of the <see cref="DragSelectingTool" /> class.
    /// </summary>
    public DragSelectingTool() {
      this.Name = "DragSelecting";
      this._Delay = System.TimeSpan.FromMilliseconds(175);
      this._IsPartialInclusion = false;

      // a very standard rubber-band box definition
      var box = new Part {
        LayerName = "Tool",
        Selectable = false
      };
      box.Add(new Shape {
        Name = "SHAPE",
        Figure = "Rectangle",
        Fill = (string)null,
        Stroke = "magenta"
      });
      this.Box = box;
    }

  #region selecting

    /// <summary>
    /// This boolean predicate indicates whether it would be appropriate to start this tool in
    /// response to the latest input event.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This predicate is false if this tool is not enabled.
    /// </para>
    /// <para>
    /// This predicate is false if the target <see cref="Diagram.AllowSelect" /> is false.
    /// </para>
    /// <para>
    /// This predicate is true only if the user is using the left mouse button.
    /// </para>
    /// <para>
    /// If the current tool is not this tool,
    /// this predicate is true only if the drag distance has been exceeded and
    /// the drag time has been exceeded and
    /// there is no part at the document mouse point.
    /// </para>
    /// </remarks>
    /// <returns>true if the input has gone beyond its time and space thresholds.</returns>
    public override bool CanStart() {
      if (!IsEnabled) return false;

      Diagram diagram = this.Diagram;
      if (!diagram.AllowSelect) return false;

      InputEvent evt = diagram.LastInput;
      if (!evt.Left) return false;

      // The thresholds apply only while starting; once current, every left-button event qualifies,
      // so moving back inside the drag size keeps the band.
      if (diagram.CurrentTool != this) {
        if (!IsBeyondDragSize()) return false;
        // The delay is measured from the mouse-down to the current event. With the default 175
        // milliseconds, a drag past the drag size only 100 milliseconds after the press does not
        // start this tool.
        if (evt.Timestamp - diagram.FirstInput.Timestamp < this.Delay) return false;
        // The part test uses the current mouse point, not the mouse-down point.
        if (diagram.FindPartAt(evt.DocumentPoint, true) != null) return false;
      }
      return true;
    }

    /// <summary>
    /// This marks the tool as being in progress,
    /// sets the <link cref="Diagram.IsMouseCaptured" text="IsMouseCaptured" /> flag.
    /// It sets the diagram's <link cref="Diagram.SkipsUndoManager" text="SkipsUndoManager" /> flag to
    /// avoid filling up the <see cref="Diagram.UndoManager">UndoManager</see> with
    /// irrelevant transactions.
    /// It calls <c>Diagram.Add</c> to add the rubber-band <see cref="Box" /> to the diagram,
    /// whose <see cref="Part.LayerName">LayerName</see> is "Tool" by default.
    /// </summary>
    public override void DoActivate() {
      Diagram diagram = this.Diagram;
      this.IsActive = true;
      diagram.IsMouseCaptured = true;
      diagram.SkipsUndoManager = true;
      diagram.Add(this._Box);
      // Called right away so the band appears sized to the current drag instead of waiting for the
      // next move.
      DoMouseMove();
    }

    /// <summary>
    /// This method removes the <see cref="Box" /> from the diagram, stops autoscrolling, and
    /// resets <link cref="Diagram.IsMouseCaptured" text="IsMouseCaptured" />
    /// and <link cref="Diagram.SkipsUndoManager" text="SkipsUndoManager" />.
    /// </summary>
    public override void DoDeactivate() {
      Diagram diagram = this.Diagram;
      // Stops any autoscroll begun by DoMouseMove.
      diagram.StopAutoScroll();
      diagram.Remove(this._Box);
      diagram.SkipsUndoManager = false;
      diagram.IsMouseCaptured = false;
      this.IsActive = false;
    }

    /// <summary>
    /// This modifies the <see cref="Box" />'s Shape as the rubber-band gets bigger or smaller.
    /// </summary>
    public override void DoMouseMove() {
      Diagram diagram = this.Diagram;
      if (this.IsActive) {
        if (this.Box != null) {
          Rect r = ComputeBoxBounds();
          var part = this.Box;
          var shape = part.FindElement("SHAPE");
          // Falls back to the main element when a replacement Box has no element named "SHAPE".
          if (shape == null) shape = part.FindMainElement();
          Size size = new Size(r.Width, r.Height);
          shape.DesiredSize = size;
          // The shape takes the rectangle's size and the part is placed at the rectangle's
          // top-left corner.
          part.SetPosInplace(r.X, r.Y);
          if (diagram.AllowHorizontalScroll || diagram.AllowVerticalScroll) {
            diagram.DoAutoScroll(diagram.LastInput.ViewPoint);
          }
        }
      }
    }

    /// <summary>
    /// The mouse-up ends the dragging and selects all parts in the rubber-band rectangle,
    /// which is the rectangle whose corner was the mouse-down point and whose opposite corner was
    /// the mouse-up point.
    /// </summary>
    public override void DoMouseUp() {
      if (this.IsActive) {
        Diagram diagram = this.Diagram;
        diagram.Remove(this._Box);

        try {
          // Wait cursor while a selection that may touch many parts is applied; the finally block
          // always restores it.
          diagram.CurrentCursor = "wait";

          // ChangingSelection and ChangedSelection bracket every selection change made below.
          diagram.RaiseChangingSelection(diagram.Selection, null);

          this.SelectInRect(ComputeBoxBounds());

          diagram.RaiseChangedSelection(diagram.Selection, null);
        } finally {
          diagram.CurrentCursor = "";
        }
      }
      StopTool();
    }

    /// <summary>
    /// This virtual function computes the rubber-band rectangle, which is
    /// the rectangle whose corner was the mouse-down point and whose opposite corner was
    /// the mouse-up or current mouse-move point.
    /// </summary>
    /// <returns>A <see cref="Rect" /> in document coordinates.</returns>
    public virtual Rect ComputeBoxBounds() {
      Diagram diagram = this.Diagram;
      return new Rect(diagram.FirstInput.DocumentPoint, diagram.LastInput.DocumentPoint);
    }

    /// <summary>
    /// This virtual function changes the selection based on the parts inside the given rectangle.
    /// </summary>
    /// <remarks>
    /// With Control or Meta and Shift, the parts are deselected; with Control or Meta alone, they are toggled;
    /// with Shift alone, they are added to the selection; otherwise the selection is replaced with them.
    /// </remarks>
    public virtual void SelectInRect(Rect r) {
      Diagram diagram = this.Diagram;
      InputEvent evt = diagram.LastInput;
      var coll = diagram.FindPartsIn(r, IsPartialInclusion, true);
      if (evt.Meta || evt.Control) {  // metaKey courtesy of cmd on Mac
        if (evt.Shift) {  // must deselect
          foreach (var p in coll) {
            if (p.IsSelected) p.IsSelected = false;
          }
        } else {  // toggle selection
          foreach (var p in coll) {
            p.IsSelected = !p.IsSelected;
          }
        }
      } else if (evt.Shift) {  // extend selection
        foreach (var p in coll) {
          if (!p.IsSelected) p.IsSelected = true;
        }
      } else {  // start a new set selection
        // Parts to unselect are collected first because setting IsSelected changes
        // diagram.Selection, which is being enumerated.
        var unselect = new System.Collections.Generic.List<Part>();
        foreach (var p in diagram.Selection) {
          // Parts already selected and inside the rectangle are left alone rather than cleared and
          // selected again.
          if (!coll.Contains(p)) unselect.Add(p);
        }
        foreach (var p in unselect) {
          p.IsSelected = false;
        }
        foreach (var p in coll) {
          if (!p.IsSelected) p.IsSelected = true;
        }
      }
    }
    #endregion

    #region properties

    /// <summary>
    /// Gets or sets how long the user must wait after the mouse-down
    /// before this tool can start running.
    /// </summary>
    /// <value>Defaults to 175 milliseconds.</value>
    public System.TimeSpan Delay {
      get { return this._Delay; }
      set { this._Delay = value; }
    }

    /// <summary>
    /// Gets or sets whether the rubber-band rectangle may just intersect some
    /// part's <link cref="Part.ActualBounds" text="ActualBounds" /> in order to select it, or must
    /// it completely contain the part's bounds.
    /// By default this is false, meaning that parts are only selected
    /// if they are contained completely within the rubber band.
    /// </summary>
    /// <value>default false</value>
    public bool IsPartialInclusion {
      get { return this._IsPartialInclusion; }
      set { this._IsPartialInclusion = value; }
    }

    /// <summary>
    /// Gets or sets the <see cref="Part" /> that is resized to be the rubber-band.
    /// </summary>
    /// <value>
    /// The default is a magenta rectangle.
    /// </value>
    public Part Box {
      get { return this._Box; }
      set {
        this._Box = value;
        if (value != null) value.FreezeBindings();
      }
    }
    #endregion
  } // end DragSelectingTool class

}
