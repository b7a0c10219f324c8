namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The layout of a column panel inside a Table panel. The Table lays out the column's elements as cells
/// of its own, in the column's <see cref="GraphObject.Column"/>, and sizes the column panel itself to span
/// the table; this layout is only used when the column panel is not in a visible Table, and then
/// lines the elements up like a Vertical panel.
/// </summary>
public sealed class PanelLayoutTableColumn : PanelLayout {
  static readonly Lazy<PanelLayoutTableColumn> _Lazy = new Lazy<PanelLayoutTableColumn>(() => new PanelLayoutTableColumn());

  /// <summary>
  /// Gets the single instance of the TableColumn layout.
  /// </summary>
  public static PanelLayoutTableColumn Instance { get { return _Lazy.Value; } }

  PanelLayoutTableColumn() { }

  /// <summary>
  /// Measures the elements in a column.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    PanelLayoutHorizontal.MeasureStack(panel, width, height, children, ref union, minw, minh, true);
  }

  /// <summary>
  /// Arranges the elements in a column.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    PanelLayoutHorizontal.ArrangeStack(panel, children, union, true);
  }
}
