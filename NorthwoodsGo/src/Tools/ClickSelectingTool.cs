namespace Northwoods.Go.Tools {
  /// <summary>
  /// This tool lets the user change the selection by clicking on a part.
  /// </summary>
  /// <remarks>
  /// <para>
  /// The purpose of this tool is to do a classic "single-click" selection action.
  /// Install an instance of this class as the value of the
  /// <see cref="Diagram.ClickSelectingTool">Diagram.ClickSelectingTool</see> property.
  /// </para>
  /// <para>
  /// This tool only changes which objects are selected at the time the mouse button is released,
  /// and only if the mouse was not <see cref="IsBeyondDragSize">beyond the drag size threshold</see>.
  /// </para>
  /// </remarks>
  public class ClickSelectingTool : Tool {

  #region constructors
    /// <summary>
    /// Construct an instance of ClickSelectingTool that selects a part when you press down and up without dragging.
    /// </summary>
    public ClickSelectingTool() {
      this.Name = "ClickSelecting";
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
    /// This predicate is true only if the input event is not <see cref="IsBeyondDragSize">beyond the drag size</see>.
    /// </para>
    /// </remarks>
    /// <returns>true if the mouse event is not a mouse-move motion; otherwise false.</returns>
    public override bool CanStart() {
      if (!IsEnabled) return false;

      // A press that moved past the drag size is left to the dragging tools.
      if (IsBeyondDragSize()) return false;

      return true;
    }

  #region mouse-events

    /// <summary>
    /// This implements single-click selection by calling <see cref="StandardMouseSelect" />
    /// and calling <see cref="StandardMouseClick" />.
    /// If the click was not handled and it came from a touch, a tooltip is shown.
    /// </summary>
    public override void DoMouseUp() {
      if (this.IsActive) {
        // Selection changes before the click handlers run, so they see the new selection.
        StandardMouseSelect();
        // A tooltip is shown only for a touch click that no handler took.
        if (!StandardMouseClick(null) && this.Diagram.LastInput.IsTouchEvent) {
          this.Diagram.ToolManager.DoToolTip();
        }
      }
      // Always stops, whether or not the tool became active.
      this.StopTool();
    }
  #endregion
  }
}
