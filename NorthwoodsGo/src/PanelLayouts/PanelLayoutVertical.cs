namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The Vertical layout puts the visible elements in a column, top to bottom, each with its margin.
/// An element is placed horizontally by its alignment (else the panel's DefaultAlignment, else
/// Center), and one that stretches Horizontal or Fill takes the panel's whole width.
/// </summary>
public sealed class PanelLayoutVertical : PanelLayout {
  static readonly Lazy<PanelLayoutVertical> _Lazy = new Lazy<PanelLayoutVertical>(() => new PanelLayoutVertical());

  /// <summary>
  /// Gets the single instance of the Vertical layout.
  /// </summary>
  public static PanelLayoutVertical Instance { get { return _Lazy.Value; } }

  PanelLayoutVertical() { }

  /// <summary>
  /// Measures the elements one below another in the height that is left, and sets union to the
  /// greatest width by the sum of their heights.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    PanelLayoutHorizontal.MeasureStack(panel, width, height, children, ref union, minw, minh, true);
  }

  /// <summary>
  /// Arranges the elements top to bottom inside the padding.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    PanelLayoutHorizontal.ArrangeStack(panel, children, union, true);
  }
}
