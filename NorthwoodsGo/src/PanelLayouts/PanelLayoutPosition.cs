namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The Position layout puts each element at its <see cref="GraphObject.Position"/> in the panel's
/// coordinates (an unset Position counts as 0), at its natural size. The panel covers its origin
/// and all elements with their margins; elements at negative positions extend it up and left.
/// </summary>
public sealed class PanelLayoutPosition : PanelLayout {
  static readonly Lazy<PanelLayoutPosition> _Lazy = new Lazy<PanelLayoutPosition>(() => new PanelLayoutPosition());

  /// <summary>
  /// Gets the single instance of the Position layout.
  /// </summary>
  public static PanelLayoutPosition Instance { get { return _Lazy.Value; } }

  PanelLayoutPosition() { }

  /// <summary>
  /// Measures every element with unlimited space and unions their areas with the origin.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    var locelt = panel.GetLocationElement();
    var u = new Rect(0, 0, 0, 0);
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      if (!elt.Visible && elt != locelt) continue;
      elt.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
      if (!elt.Visible) continue;
      var b = ElementArea(elt);
      u = u.UnionNoCheck(b.X, b.Y, b.Width, b.Height);
    }
    union = new Rect(u.X, u.Y, Math.Max(u.Width, minw), Math.Max(u.Height, minh));
  }

  /// <summary>
  /// Arranges each element at its Position, shifted by how far the union reaches above or left
  /// of the origin and by the padding.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    var pad = panel.Padding;
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      if (!elt.Visible) continue;
      var pos = elt.Position;
      var mb = elt.MeasuredBounds;
      var x = (double.IsNaN(pos.X) ? 0 : pos.X) - union.X + pad.Left;
      var y = (double.IsNaN(pos.Y) ? 0 : pos.Y) - union.Y + pad.Top;
      elt.Arrange(x, y, mb.Width, mb.Height);
    }
  }

  // the area an element takes, margin included
  static Rect ElementArea(GraphObject elt) {
    var pos = elt.Position;
    var m = elt.Margin;
    var mb = elt.MeasuredBounds;
    var x = double.IsNaN(pos.X) ? 0 : pos.X;
    var y = double.IsNaN(pos.Y) ? 0 : pos.Y;
    return new Rect(x - m.Left, y - m.Top, Math.Max(mb.Width + m.Left + m.Right, 0), Math.Max(mb.Height + m.Top + m.Bottom, 0));
  }
}
