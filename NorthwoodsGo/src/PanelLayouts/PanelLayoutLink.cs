namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The Link layout places the elements of a <see cref="Link"/>, or of an <see cref="Adornment"/>
/// of one, along the link's route. The main elements (IsPanelMain, or the link's Path) cover
/// the route, whose geometry is in document coordinates. Every other element goes to a point of
/// the route: <see cref="GraphObject.SegmentIndex"/> picks the segment (negative counts from the
/// end, -1 being the last point, and NaN the middle of the whole route),
/// <see cref="GraphObject.SegmentFraction"/> how far along it, <see cref="GraphObject.SegmentOffset"/>
/// moves it in the segment's direction, <see cref="GraphObject.SegmentOrientation"/> turns it with
/// the segment (through <see cref="Link.ComputeAngle"/>), and its AlignmentFocus (else its center)
/// is the spot that lands on the point. The union is in document coordinates.
/// </summary>
public sealed class PanelLayoutLink : PanelLayout {
  static readonly Lazy<PanelLayoutLink> _Lazy = new Lazy<PanelLayoutLink>(() => new PanelLayoutLink());

  /// <summary>
  /// Gets the single instance of the Link layout.
  /// </summary>
  public static PanelLayoutLink Instance { get { return _Lazy.Value; } }

  PanelLayoutLink() { }

  // the link whose route this panel follows
  static Link LinkOf(Panel panel) {
    return panel as Link ?? (panel as Adornment)?.AdornedPart as Link;
  }

  static bool IsPathElement(Panel panel, GraphObject elt) {
    return elt.IsPanelMain || (panel is Link link && elt == link.Path);
  }

  /// <summary>
  /// Measures every element and finds where it goes; the bounds in document coordinates are kept
  /// for Arrange in the panel's LinkBounds (one per element), and union covers them all.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    var link = LinkOf(panel);
    var pts = link?.Points;
    var rects = new List<Rect>(children.Count);
    panel.LinkBounds = rects;
    var any = false;
    var u = new Rect(0, 0, 0, 0);
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      var r = new Rect(0, 0, 0, 0);
      if (elt.Visible) {
        if (pts == null || pts.Count < 2) {
          elt.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
          r = new Rect(0, 0, elt.MeasuredBounds.Width, elt.MeasuredBounds.Height);
        } else if (IsPathElement(panel, elt)) {
          elt.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
          r = PathBounds(elt, pts);
        } else {
          r = MeasureOnRoute(elt, pts);
        }
        u = any ? u.Union(r) : r;
        any = true;
      }
      rects.Add(r);
    }
    union = new Rect(u.X, u.Y, Math.Max(u.Width, minw), Math.Max(u.Height, minh));
  }

  /// <summary>
  /// Arranges each element at its place found by Measure, relative to the union's top-left.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    var rects = panel.LinkBounds;
    if (rects == null || rects.Count != children.Count) return;  // not measured
    var pad = panel.Padding;
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      if (!elt.Visible) continue;
      var r = rects[i];
      elt.Arrange(r.X - union.X + pad.Left, r.Y - union.Y + pad.Top, r.Width, r.Height);
    }
    panel.LinkBounds = null;
  }

  // where a path shape lies: its geometry's bounds in document coordinates, less half the
  // stroke, else around the points
  static Rect PathBounds(GraphObject elt, List<Point> pts) {
    var mb = elt.MeasuredBounds;
    if (elt is Shape s && s.Geometry != null) {
      var gb = s.Geometry.Bounds;
      var sw = s.StrokeWidth * s.Scale;
      return new Rect(gb.X - sw / 2, gb.Y - sw / 2, mb.Width, mb.Height);
    }
    var r = new Rect(pts[0].X, pts[0].Y, 0, 0);
    for (var i = 1; i < pts.Count; i++) r = r.Union(pts[i]);
    return new Rect(r.X, r.Y, mb.Width, mb.Height);
  }

  // measures an element turned by its orientation, and returns its bounds with its focus spot on
  // its point of the route
  static Rect MeasureOnRoute(GraphObject elt, List<Point> pts) {
    var pt = PointOnRoute(pts, elt.SegmentIndex, elt.SegmentFraction, out var segangle);
    var orient = elt.SegmentOrientation;
    if (orient != SegmentOrientation.None) elt._Angle = Link.ComputeAngle(orient, segangle);
    elt.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    var off = elt.SegmentOffset;
    if (double.IsNaN(off.X)) off.X = 0;
    if (double.IsNaN(off.Y)) off.Y = 0;
    if (off.X != 0 || off.Y != 0) {
      off = off.Rotate(segangle);
      pt = pt.Offset(off.X, off.Y);
    }
    var nb = elt.NaturalBounds;
    var mb = elt.MeasuredBounds;
    var focus = elt.AlignmentFocus;
    if (!focus.IsSpot()) focus = Spot.Center;
    // the focus relative to the center, turned and scaled as the element is
    var d = new Point(nb.Width * focus.X + focus.OffsetX - nb.Width / 2, nb.Height * focus.Y + focus.OffsetY - nb.Height / 2);
    d = d.Rotate(elt.Angle).Scale(elt.Scale, elt.Scale);
    return new Rect(pt.X - d.X - mb.Width / 2, pt.Y - d.Y - mb.Height / 2, mb.Width, mb.Height);
  }

  /// <summary>
  /// The point at the fraction along the indexed segment, and the segment's angle in degrees.
  /// Index i runs from point i toward point i+1; the last point (index -1, or any index past it)
  /// runs back toward the point before it, with the angle still the direction of the link.
  /// A NaN index takes the point halfway along the whole route.
  /// </summary>
  internal static Point PointOnRoute(List<Point> pts, double index, double fraction, out double angle) {
    var n = pts.Count;
    if (double.IsNaN(fraction)) fraction = 0;
    if (double.IsNaN(index)) {
      double total = 0;
      for (var i = 0; i < n - 1; i++) total += Math.Sqrt(pts[i].DistanceSquared(pts[i + 1]));
      var half = total / 2;
      for (var i = 0; i < n - 1; i++) {
        var len = Math.Sqrt(pts[i].DistanceSquared(pts[i + 1]));
        if (len > 0 && (half <= len || i == n - 2)) {
          angle = pts[i].Direction(pts[i + 1]);
          return Between(pts[i], pts[i + 1], Math.Min(half / len, 1));
        }
        half -= len;
      }
      angle = 0;
      return pts[0];
    }
    var idx = (int)Math.Floor(index);
    if (idx < 0) idx += n;
    idx = Math.Max(0, Math.Min(idx, n - 1));
    if (idx == n - 1) {
      angle = SegmentAngle(pts, n - 2, -1);
      return Between(pts[n - 1], pts[n - 2], fraction);
    }
    angle = SegmentAngle(pts, idx, 1);
    return Between(pts[idx], pts[idx + 1], fraction);
  }

  // the direction of segment i, looking further along (dir 1) or back (dir -1) past
  // zero-length segments
  static double SegmentAngle(List<Point> pts, int i, int dir) {
    for (var j = i; j >= 0 && j < pts.Count - 1; j += dir) {
      if (pts[j].DistanceSquared(pts[j + 1]) > 0) return pts[j].Direction(pts[j + 1]);
    }
    return 0;
  }

  static Point Between(Point a, Point b, double f) {
    return new Point(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f);
  }
}
