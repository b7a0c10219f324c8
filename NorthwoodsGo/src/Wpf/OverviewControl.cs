/*
 * A DiagramControl whose diagram is an Overview. Both scroll bars are hidden and canvas drops are
 * refused.
 */
using System.Windows.Controls;

namespace Northwoods.Go.Wpf;

/// <summary>
/// Represents an overview of another <see cref="DiagramControl"/>.
/// </summary>
public class OverviewControl : DiagramControl {

  public OverviewControl() {
    _ScrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
    _ScrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Hidden;
  }

  private protected override void ConstructDiagram() {
    this.Diagram = new Overview() { Control = this };
  }

  private protected override bool AllowCanvasDrop => false;

  protected override void Dispose(bool disposing) {
    if (disposing) {
      var ov = Diagram as Overview;
      if (ov is not null) {
        // Observed is cleared only on an explicit Dispose, when disposing is true, and always
        // before the base class disposes the control.
        ov.Observed = null;
      }
    }
    base.Dispose(disposing);
  }
}
