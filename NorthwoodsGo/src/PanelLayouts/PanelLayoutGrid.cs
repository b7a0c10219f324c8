namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The Grid layout draws a pattern of lines across the panel's whole area: each visible
/// <see cref="Shape"/> element gives the kind of line by its Figure ("LineH" for horizontal lines,
/// "LineV" for vertical ones), its stroke, and its Interval, the number of cells between two
/// lines. The lines pass through <see cref="Panel.GridOrigin"/>, <see cref="Panel.GridCellSize"/>
/// apart. The panel's size comes from its Width and Height, or else the space given it.
/// </summary>
public sealed class PanelLayoutGrid : PanelLayout {
  static readonly Lazy<PanelLayoutGrid> _Lazy = new Lazy<PanelLayoutGrid>(() => new PanelLayoutGrid());

  /// <summary>
  /// Gets the single instance of the Grid layout.
  /// </summary>
  public static PanelLayoutGrid Instance { get { return _Lazy.Value; } }

  PanelLayoutGrid() { }

  /// <summary>
  /// Takes the whole finite space given; the line shapes are not measured, since they are only
  /// patterns for the lines drawn.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    union = new Rect(0, 0, Math.Max(Util.IsFinite(width) ? width : 0, minw), Math.Max(Util.IsFinite(height) ? height : 0, minh));
  }

  /// <summary>
  /// Nothing to arrange: the lines are drawn from the panel's size.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
  }

  /// <summary>
  /// Strokes the lines of each visible "LineH" or "LineV" shape across the panel's natural
  /// bounds. Lines closer than two device pixels are not drawn.
  /// </summary>
  internal override void Draw(Panel panel, IDrawingContext context, Diagram diagram) {
    var b = panel.NaturalBounds;
    var cell = panel.GridCellSize;
    var origin = panel.GridOrigin;
    if (!b.IsReal() || !cell.IsReal() || cell.Width <= 0 || cell.Height <= 0) return;
    var scale = panel.GetDocumentScale() * diagram.Scale;
    if (scale <= 0) scale = 1;
    var elts = panel._Elements;
    for (var i = 0; i < elts.Count; i++) {
      if (!(elts[i] is Shape s) || !s.Visible || s.Stroke == null || s.StrokeWidth <= 0) continue;
      var horiz = s.Figure == "LineH";
      if (!horiz && s.Figure != "LineV") continue;
      var interval = Math.Max(Math.Abs(s.Interval), 1);
      var step = (horiz ? cell.Height : cell.Width) * interval;
      if (step * scale < 2) continue;
      var len = horiz ? b.Height : b.Width;
      // the first line at or after 0 of those through the origin
      var start = (horiz ? origin.Y : origin.X) % step;
      if (start < 0) start += step;
      s.SetBrush(context, s.Stroke, false, b, panel.ActualBounds);
      context.LineWidth = s.StrokeWidth;
      context.BeginPath();
      for (var v = start; v <= len; v += step) {
        if (horiz) {
          context.MoveTo(0, v);
          context.LineTo(b.Width, v);
        } else {
          context.MoveTo(v, 0);
          context.LineTo(v, b.Height);
        }
      }
      context.Stroke();
    }
  }
}
