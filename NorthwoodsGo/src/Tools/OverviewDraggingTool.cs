namespace Northwoods.Go.Tools;

/// <summary>
/// The dragging tool of an <see cref="Overview"/>: dragging its <see cref="Overview.Box"/> scrolls the
/// observed diagram so that its viewport follows the box. Nothing else can be dragged.
/// </summary>
internal class OverviewDraggingTool : DraggingTool {
  private Point _OriginalPosition;

  /// <summary>
  /// This tool can start on a left-button drag beyond the drag size from the Box of an Overview
  /// that observes a diagram.
  /// </summary>
  public override bool CanStart() {
    if (!IsEnabled) return false;
    if (Diagram is not Overview overview || overview.Observed == null || overview.Box == null) return false;
    if (!overview.LastInput.Left) return false;
    if (overview.CurrentTool != this && !IsBeyondDragSize()) return false;
    return overview.FindPartAt(overview.FirstInput.DocumentPoint, false) == overview.Box;
  }

  /// <summary>
  /// Remember the observed diagram's position and capture the mouse.
  /// </summary>
  public override void DoActivate() {
    var overview = (Overview)Diagram;
    _OriginalPosition = overview.Observed.Position;
    overview.IsMouseCaptured = true;
    IsActive = true;
  }

  /// <summary>
  /// Release the mouse.
  /// </summary>
  public override void DoDeactivate() {
    Diagram.IsMouseCaptured = false;
    IsActive = false;
  }

  /// <summary>
  /// Put the observed diagram back where it was and stop the tool.
  /// </summary>
  public override void DoCancel() {
    if (IsActive) ((Overview)Diagram).Observed.Position = _OriginalPosition;
    StopTool();
  }

  /// <summary>
  /// Scroll the observed diagram by the distance the mouse has moved since the mouse-down.
  /// </summary>
  public override void DoMouseMove() {
    if (!IsActive) return;
    var overview = (Overview)Diagram;
    var offset = overview.LastInput.DocumentPoint.Subtract(overview.FirstInput.DocumentPoint);
    overview.Observed.Position = _OriginalPosition.Add(offset);
  }

  /// <summary>
  /// Scroll to the mouse-up point and stop the tool.
  /// </summary>
  public override void DoMouseUp() {
    DoMouseMove();
    StopTool();
  }
}
