using System;

namespace Northwoods.Go.Tools {

  /// <summary>
  /// This tool lets the user scroll the diagram by dragging with the left mouse button.
  /// </summary>
  /// <remarks>
  ///
  /// <para>
  /// To install this tool, set the <see cref="Diagram.PanningTool">Diagram.PanningTool</see> property.
  /// </para>
  ///
  /// <para>
  /// This tool starts when the user drags with the left mouse button beyond the drag size,
  /// provided that <see cref="Diagram.AllowHorizontalScroll">AllowHorizontalScroll</see> or
  /// <see cref="Diagram.AllowVerticalScroll">AllowVerticalScroll</see> is true.
  /// Scrolling is only done in the allowed directions.
  /// </para>
  ///
  /// <para>
  /// If <see cref="Bubbles" /> is true, the tool does not scroll the diagram,
  /// but marks the input events as bubbling so that they can be handled elsewhere.
  /// </para>
  /// </remarks>
  public class PanningTool : Tool {

    private Point _OriginalPosition;
    private bool _Bubbles;
    private System.Action _StopToolOnPan;

  #region constructors
    /// <summary>
    /// Constructs a <see cref="Diagram" />.<see cref="Diagram.PanningTool">PanningTool</see>
    /// initializing its <see cref="Name" /> to <c>"Panning"</c>.
    /// </summary>
    public PanningTool() {
      this.Name = "Panning";
      this._OriginalPosition = new Point();
      this._Bubbles = false;
      this._StopToolOnPan = () => {
        this.StopTool();
      };
    }
    #endregion

    /// <summary>
    /// This boolean predicate indicates whether it would be appropriate to start this tool in
    /// response to the latest input event.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This predicate is false if this tool is not enabled.
    /// </para>
    /// <para>
    /// This predicate is false if both the target <see cref="Diagram.AllowHorizontalScroll" />
    /// and <see cref="Diagram.AllowVerticalScroll" /> are false.
    /// </para>
    /// <para>
    /// This predicate is true only if the user is using the left mouse button.
    /// </para>
    /// <para>
    /// If the current tool is not this tool,
    /// this predicate is true only if the drag size threshold has been exceeded.
    /// </para>
    /// </remarks>
    /// <returns>true if the left mouse button is down and panning is allowed; otherwise false.</returns>
    public override bool CanStart() {
      if (!IsEnabled) return false;

      Diagram diagram = this.Diagram;
      if (!diagram.AllowHorizontalScroll && !diagram.AllowVerticalScroll) return false;

      InputEvent evt = diagram.LastInput;
      if (!evt.Left) return false;

      // The drag threshold matters only before starting; once current, every left-button event
      // keeps panning.
      if (diagram.CurrentTool != this) {
        if (!IsBeyondDragSize()) return false;
      }
      return true;
    }

    /// <summary>
    /// When activated, this tool captures subsequent mouse move events and sets the
    /// <link cref="Diagram.CurrentCursor" text="CurrentCursor" /> to "move", if
    /// the <see cref="Bubbles" /> property is false, otherwise
    /// it leaves the cursor alone and lets the events bubble.
    /// </summary>
    public override void DoActivate() {
      Diagram diagram = this.Diagram;
      // In bubbling mode nothing is captured and OriginalPosition is not recorded.
      if (this._Bubbles) {  // don't change cursor, don't capture mouse events
        diagram.LastInput.Bubbles = true;
      } else {  // this tool now becomes active
        diagram.CurrentCursor = "move";
        diagram.IsMouseCaptured = true;
        // Recorded for DoCancel to restore.
        this._OriginalPosition = diagram.Position;
      }
      IsActive = true;
    }

    /// <summary>
    /// This restores the cursor and releases the mouse capture.
    /// </summary>
    public override void DoDeactivate() {
      Diagram diagram = this.Diagram;
      diagram.CurrentCursor = "";
      diagram.IsMouseCaptured = false;
      IsActive = false;
    }

    /// <summary>
    /// If the user cancels the task, set the Diagram.<see cref="Diagram.Position" />
    /// back to its original position.
    /// </summary>
    public override void DoCancel() {
      Diagram diagram = this.Diagram;
      if (!this._Bubbles) diagram.Position = this._OriginalPosition;
      diagram.IsMouseCaptured = false;
      this.StopTool();
    }

    /// <summary>
    /// On a mouse move event, call <see cref="Move" />.
    /// </summary>
    public override void DoMouseMove() {
      Move();
    }

    /// <summary>
    /// When the mouse button is released, calls <see cref="Move" />,
    /// and stops the tool.
    /// </summary>
    /// <remarks>
    /// If the <see cref="Bubbles" /> property is true, this allows the
    /// event to propagate.
    /// </remarks>
    public override void DoMouseUp() {
      // The final move applies any motion since the last mouse-move before stopping.
      Move();
      this.StopTool();
    }

    private void Move() {
      Diagram diagram = this.Diagram;
      if (this.IsActive && diagram != null) {
        // With Bubbles the events are only marked to bubble and the diagram never moves.
        if (this._Bubbles) {
          diagram.LastInput.Bubbles = true;
          return;
        }
        Point p = diagram.Position;
        Point first = diagram.FirstInput.DocumentPoint;
        Point last = diagram.LastInput.DocumentPoint;
        // Position shifts by the gap between the mouse-down document point and the current one,
        // which brings the grabbed point back under the mouse. For example, Position (0,0),
        // mouse-down at (100,100) and current point (130,100) give Position (-30,0).
        double x = p.X + first.X - last.X;
        double y = p.Y + first.Y - last.Y;
        // A disallowed axis keeps its current coordinate.
        if (!diagram.AllowHorizontalScroll) x = p.X;  // restore
        if (!diagram.AllowVerticalScroll) y = p.Y;
        diagram.Position = new Point(x, y);
      }
    }

    #region properties
    /// <summary>
    /// Gets or sets whether the mouse events are to bubble instead of panning the diagram.
    /// </summary>
    /// <value>The default value is false.</value>
    public bool Bubbles {
      get { return this._Bubbles; }
      set { this._Bubbles = value; }
    }

    /// <summary>
    /// Gets the <see cref="Diagram.Position" /> that the diagram had
    /// when the user started panning.
    /// </summary>
    /// <value>
    /// The <see cref="Point" /> where the user started panning.
    /// </value>
    public Point OriginalPosition {
      get { return this._OriginalPosition; }
    }
    #endregion
  }
}
