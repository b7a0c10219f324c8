namespace Northwoods.Go;

/// <summary>
/// Geometry helpers: the figure generators and their cache, the arrowhead geometries, approximate
/// comparisons, and the line and curve math used by hit testing, link ends, tools and the grid.
/// </summary>
internal static class Geo {
  /// <summary>
  /// The distance of a cubic Bezier's control points from the ends, as a fraction of the radius,
  /// for a quarter circle.
  /// </summary>
  internal const double KAPPA = 0.5522847498;

  /// <summary>
  /// Geometries made by the figure generators, by a key of kind letter and size.
  /// </summary>
  internal static Dictionary<string, Geometry> CachedGeometries = new Dictionary<string, Geometry>();
  internal static int CachedGeometryCount = 0;
  internal static int CachedGeometryMax = 1000;

  /// <summary>
  /// The figure generators by name, matched without regard to case.
  /// </summary>
  internal static Dictionary<string, Func<Shape, double, double, Geometry>> GeometryGenerators =
    new Dictionary<string, Func<Shape, double, double, Geometry>>(StringComparer.OrdinalIgnoreCase);

  // Arrowheads point to the right, with the tip at the right middle of their bounds.
  private static readonly Dictionary<string, Geometry> _Arrowheads = new Dictionary<string, string> {
    { "Standard", "F M0 0 L8 3 L0 6 L2 3z" },
    { "Triangle", "F M0 0 L8 4 L0 8z" },
    { "OpenTriangle", "M0 0 L8 4 L0 8" },
    { "Line", "M8 0 L8 8" },
    { "Circle", "F M0 4 A4 4 0 0 1 8 4 A4 4 0 0 1 0 4z" },
    { "Diamond", "F M0 4 L4 0 L8 4 L4 8z" }
  }.ToDictionary(kv => kv.Key, kv => Geometry.Parse(kv.Value), StringComparer.OrdinalIgnoreCase);

  static Geo() {
    FigureGenerator.Init();
  }

  /// <summary>
  /// Registers a figure generator under a name, replacing any of that name.
  /// </summary>
  internal static void DefineFigureGeneratorSimple(string name, Func<Shape, double, double, Geometry> func) {
    if (string.IsNullOrEmpty(name) || func == null) {
      Trace.Error("DefineFigureGeneratorSimple needs a name and a function");
      return;
    }
    GeometryGenerators[name] = func;
  }

  /// <summary>
  /// Returns the arrowhead geometry of the given name, or null if there is none. The geometry is
  /// shared and must not be modified.
  /// </summary>
  internal static Geometry? GetArrowheadGeometry(string name) {
    return !string.IsNullOrEmpty(name) && _Arrowheads.TryGetValue(name, out var g) ? g : null;
  }

  /// <summary>
  /// True when the two numbers differ by less than a tiny fraction of their size (at least 1).
  /// </summary>
  internal static bool IsApprox(double a, double b) {
    if (a == b) return true;
    var d = Math.Abs(a - b);
    return d < 1e-8 * Math.Max(1, Math.Max(Math.Abs(a), Math.Abs(b)));
  }

  /// <summary>
  /// A looser comparison than IsApprox, for coordinates that went through arithmetic such as
  /// flattening: true when the numbers differ by less than 0.0001.
  /// </summary>
  internal static bool IsApproxEqual(double a, double b) {
    return Math.Abs(a - b) < 1e-4;
  }

  /// <summary>
  /// Returns the point of the grid with origin (ox, oy) and cells cw by ch nearest to (px, py).
  /// A cell size that is not a positive number leaves that coordinate unsnapped.
  /// </summary>
  internal static Point FindNearestInfiniteGridPoint(double px, double py, double ox, double oy, double cw, double ch) {
    var x = px;
    var y = py;
    if (cw > 0 && double.IsFinite(cw) && double.IsFinite(ox)) x = ox + Math.Round((px - ox) / cw) * cw;
    if (ch > 0 && double.IsFinite(ch) && double.IsFinite(oy)) y = oy + Math.Round((py - oy) / ch) * ch;
    return new Point(x, y);
  }

  /// <summary>
  /// True when (px, py) lies within fuzz/2 of the segment from (ax, ay) to (bx, by).
  /// </summary>
  internal static bool LineContainsPoint(double ax, double ay, double bx, double by, double fuzz, double px, double py) {
    var h = fuzz / 2;
    if (px < Math.Min(ax, bx) - h || px > Math.Max(ax, bx) + h ||
        py < Math.Min(ay, by) - h || py > Math.Max(ay, by) + h) return false;
    NearestPointOnLine(ax, ay, bx, by, px, py, out var q);
    var ex = px - q.X;
    var ey = py - q.Y;
    return ex * ex + ey * ey <= h * h;
  }

  /// <summary>
  /// True when (px, py) lies within fuzz/2 of the cubic Bezier curve, which is split until each
  /// piece is straight to within epsilon.
  /// </summary>
  internal static bool BezierContainsPoint(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, double epsilon, double px, double py, double fuzz) {
    return BezierContains(sx, sy, c1x, c1y, c2x, c2y, ex, ey, Math.Max(epsilon, 1e-6), px, py, fuzz, 0);
  }

  private static bool BezierContains(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, double epsilon, double px, double py, double fuzz, int depth) {
    // The curve lies inside the box of its four points.
    var h = fuzz / 2;
    if (px < Math.Min(Math.Min(sx, c1x), Math.Min(c2x, ex)) - h || px > Math.Max(Math.Max(sx, c1x), Math.Max(c2x, ex)) + h ||
        py < Math.Min(Math.Min(sy, c1y), Math.Min(c2y, ey)) - h || py > Math.Max(Math.Max(sy, c1y), Math.Max(c2y, ey)) + h) return false;
    if (depth > 16 || IsFlat(sx, sy, c1x, c1y, c2x, c2y, ex, ey, epsilon)) {
      return LineContainsPoint(sx, sy, ex, ey, fuzz, px, py);
    }
    SplitBezier(sx, sy, c1x, c1y, c2x, c2y, ex, ey, out var l, out var r);
    return BezierContains(l[0], l[1], l[2], l[3], l[4], l[5], l[6], l[7], epsilon, px, py, fuzz, depth + 1) ||
           BezierContains(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], epsilon, px, py, fuzz, depth + 1);
  }

  /// <summary>
  /// True when (px, py) lies within fuzz/2 of the quadratic Bezier curve.
  /// </summary>
  internal static bool QuadraticBezierContainsPoint(double sx, double sy, double cx, double cy, double ex, double ey, double epsilon, double px, double py, double fuzz) {
    return BezierContainsPoint(sx, sy, sx + 2.0 / 3 * (cx - sx), sy + 2.0 / 3 * (cy - sy),
                               ex + 2.0 / 3 * (cx - ex), ey + 2.0 / 3 * (cy - ey), ex, ey, epsilon, px, py, fuzz);
  }

  /// <summary>
  /// True when both control points lie within epsilon of the chord.
  /// </summary>
  internal static bool IsFlat(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, double epsilon) {
    var dx = ex - sx;
    var dy = ey - sy;
    var len = Math.Sqrt(dx * dx + dy * dy);
    if (len < 1e-10) {
      return Math.Abs(c1x - sx) + Math.Abs(c1y - sy) <= epsilon && Math.Abs(c2x - sx) + Math.Abs(c2y - sy) <= epsilon;
    }
    var d1 = Math.Abs((c1x - sx) * dy - (c1y - sy) * dx) / len;
    var d2 = Math.Abs((c2x - sx) * dy - (c2y - sy) * dx) / len;
    return Math.Max(d1, d2) <= epsilon;
  }

  /// <summary>
  /// Splits a cubic Bezier at its middle into two curves of eight numbers each.
  /// </summary>
  internal static void SplitBezier(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, out double[] left, out double[] right) {
    var m1x = (sx + c1x) / 2; var m1y = (sy + c1y) / 2;
    var m2x = (c1x + c2x) / 2; var m2y = (c1y + c2y) / 2;
    var m3x = (c2x + ex) / 2; var m3y = (c2y + ey) / 2;
    var n1x = (m1x + m2x) / 2; var n1y = (m1y + m2y) / 2;
    var n2x = (m2x + m3x) / 2; var n2y = (m2y + m3y) / 2;
    var mx = (n1x + n2x) / 2; var my = (n1y + n2y) / 2;
    left = new[] { sx, sy, m1x, m1y, n1x, n1y, mx, my };
    right = new[] { mx, my, n2x, n2y, m3x, m3y, ex, ey };
  }

  /// <summary>
  /// True when the segment a1-a2 and the segment b1-b2 cross or touch.
  /// </summary>
  internal static bool IntersectingLineSegments(double a1x, double a1y, double a2x, double a2y, double b1x, double b1y, double b2x, double b2y) {
    var d1 = Cross(b1x, b1y, b2x, b2y, a1x, a1y);
    var d2 = Cross(b1x, b1y, b2x, b2y, a2x, a2y);
    var d3 = Cross(a1x, a1y, a2x, a2y, b1x, b1y);
    var d4 = Cross(a1x, a1y, a2x, a2y, b2x, b2y);
    if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
    // Touching or collinear cases: an end lies on the other segment.
    return (d1 == 0 && OnSegment(b1x, b1y, b2x, b2y, a1x, a1y)) ||
           (d2 == 0 && OnSegment(b1x, b1y, b2x, b2y, a2x, a2y)) ||
           (d3 == 0 && OnSegment(a1x, a1y, a2x, a2y, b1x, b1y)) ||
           (d4 == 0 && OnSegment(a1x, a1y, a2x, a2y, b2x, b2y));
  }

  private static double Cross(double ax, double ay, double bx, double by, double px, double py) {
    return (bx - ax) * (py - ay) - (by - ay) * (px - ax);
  }

  private static bool OnSegment(double ax, double ay, double bx, double by, double px, double py) {
    return px >= Math.Min(ax, bx) && px <= Math.Max(ax, bx) && py >= Math.Min(ay, by) && py <= Math.Max(ay, by);
  }

  /// <summary>
  /// Finds where the line through a1 and a2 meets the line through b1 and b2. Returns false,
  /// with the result at a1, when the lines are parallel.
  /// </summary>
  internal static bool NearestIntersectionOnLine(double a1x, double a1y, double a2x, double a2y, double b1x, double b1y, double b2x, double b2y, out Point result) {
    var dax = a2x - a1x;
    var day = a2y - a1y;
    var dbx = b2x - b1x;
    var dby = b2y - b1y;
    var den = dax * dby - day * dbx;
    if (den == 0) {
      result = new Point(a1x, a1y);
      return false;
    }
    var t = ((b1x - a1x) * dby - (b1y - a1y) * dbx) / den;
    result = new Point(a1x + t * dax, a1y + t * day);
    return true;
  }

  /// <summary>
  /// Finds the point of the segment a1-a2 nearest to (px, py). Returns true when the perpendicular
  /// from the point falls within the segment; otherwise the result is the nearer end.
  /// </summary>
  internal static bool NearestPointOnLine(double a1x, double a1y, double a2x, double a2y, double px, double py, out Point result) {
    var dx = a2x - a1x;
    var dy = a2y - a1y;
    var len2 = dx * dx + dy * dy;
    if (len2 == 0) {
      result = new Point(a1x, a1y);
      return false;
    }
    var t = ((px - a1x) * dx + (py - a1y) * dy) / len2;
    var inside = t >= 0 && t <= 1;
    t = Math.Clamp(t, 0, 1);
    result = new Point(a1x + t * dx, a1y + t * dy);
    return inside;
  }
}
