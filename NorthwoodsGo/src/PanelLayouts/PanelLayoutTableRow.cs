namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The layout of a row panel inside a Table panel. The Table lays out the row's elements as cells
/// of its own, in the row's <see cref="GraphObject.Row"/>, and sizes the row panel itself to span
/// the table; this layout is only used when the row panel is not in a visible Table, and then
/// lines the elements up like a Horizontal panel.
/// </summary>
public sealed class PanelLayoutTableRow : PanelLayout {
  static readonly Lazy<PanelLayoutTableRow> _Lazy = new Lazy<PanelLayoutTableRow>(() => new PanelLayoutTableRow());

  /// <summary>
  /// Gets the single instance of the TableRow layout.
  /// </summary>
  public static PanelLayoutTableRow Instance { get { return _Lazy.Value; } }

  PanelLayoutTableRow() { }

  /// <summary>
  /// Measures the elements in a row.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    PanelLayoutHorizontal.MeasureStack(panel, width, height, children, ref union, minw, minh, false);
  }

  /// <summary>
  /// Arranges the elements in a row.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    PanelLayoutHorizontal.ArrangeStack(panel, children, union, false);
  }
}
