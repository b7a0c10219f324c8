using System.Globalization;
using System.Text;

namespace Northwoods.Go;

/// <summary>
/// One piece of a <see cref="PathFigure"/>: a move, a straight line, a cubic or quadratic Bezier
/// curve, a circular or elliptical arc given by its center (Arc), or an arc given in the SVG way
/// by its end point (SvgArc).
/// </summary>
/// <remarks>
/// The constructor's numbers mean, by type: Move and Line: the end point. Bezier: the end point
/// and two control points. QuadraticBezier: the end point and one control point. Arc: the start
/// angle and sweep angle in degrees, the center, and the X and Y radii; positive sweeps turn
/// clockwise on the screen. SvgArc: the end point, the X and Y radii, the X-axis rotation in
/// degrees, and a non-zero number for the large arc; clockwise gives the sweep direction.
/// </remarks>
public class PathSegment {
  private SegmentType _Type;
  private double _EndX;
  private double _EndY;
  private double _Point1X;
  private double _Point1Y;
  private double _Point2X;
  private double _Point2Y;
  private bool _IsClockwise;
  private bool _IsClosed;
  private bool _IsFrozen;
  internal bool _InvalidBounds = true;
  // The Bezier pieces of an arc, each of eight numbers; cleared by PathFigure.ValidateBounds.
  internal List<List<double>> _Beziers;
  private double _BezierFromX = double.NaN;
  private double _BezierFromY = double.NaN;

  /// <summary>
  /// Create a segment of the given type; see the remarks for what the numbers mean.
  /// </summary>
  public PathSegment(SegmentType type, double ex, double ey, double x1, double y1, double x2, double y2, bool clockwise) {
    _Type = type;
    _EndX = ex;
    _EndY = ey;
    _Point1X = x1;
    _Point1Y = y1;
    _Point2X = x2;
    _Point2Y = y2;
    _IsClockwise = clockwise;
  }

  private void Change() {
    if (_IsFrozen) Trace.FrozenError(this, null);
    _InvalidBounds = true;
    _Beziers = null;
  }

  /// <summary>
  /// Gets or sets the kind of segment.
  /// </summary>
  public SegmentType Type {
    get { return _Type; }
    set { Change(); _Type = value; }
  }

  /// <summary>
  /// Gets or sets the X of the end point; for an Arc, the start angle.
  /// </summary>
  public double EndX {
    get { return _EndX; }
    set { Change(); _EndX = value; }
  }

  /// <summary>
  /// Gets or sets the Y of the end point; for an Arc, the sweep angle.
  /// </summary>
  public double EndY {
    get { return _EndY; }
    set { Change(); _EndY = value; }
  }

  /// <summary>
  /// Gets or sets the X of the first control point; for arcs, the center X or the X radius.
  /// </summary>
  public double Point1X {
    get { return _Point1X; }
    set { Change(); _Point1X = value; }
  }

  /// <summary>
  /// Gets or sets the Y of the first control point; for arcs, the center Y or the Y radius.
  /// </summary>
  public double Point1Y {
    get { return _Point1Y; }
    set { Change(); _Point1Y = value; }
  }

  /// <summary>
  /// Gets or sets the X of the second control point; for arcs, the X radius or the rotation.
  /// </summary>
  public double Point2X {
    get { return _Point2X; }
    set { Change(); _Point2X = value; }
  }

  /// <summary>
  /// Gets or sets the Y of the second control point; for arcs, the Y radius or the large-arc flag.
  /// </summary>
  public double Point2Y {
    get { return _Point2Y; }
    set { Change(); _Point2Y = value; }
  }

  /// <summary>
  /// Gets or sets the center X of an Arc segment.
  /// </summary>
  public double CenterX {
    get { return _Point1X; }
    set { Change(); _Point1X = value; }
  }

  /// <summary>
  /// Gets or sets the center Y of an Arc segment.
  /// </summary>
  public double CenterY {
    get { return _Point1Y; }
    set { Change(); _Point1Y = value; }
  }

  /// <summary>
  /// Gets or sets whether a line goes from the end of this segment back to the start of the
  /// figure (or of the last Move), closing it.
  /// </summary>
  public bool IsClosed {
    get { return _IsClosed; }
    set { Change(); _IsClosed = value; }
  }

  /// <summary>
  /// Create a copy of this segment, not frozen.
  /// </summary>
  public PathSegment Copy() {
    var s = new PathSegment(_Type, _EndX, _EndY, _Point1X, _Point1Y, _Point2X, _Point2Y, _IsClockwise);
    s._IsClosed = _IsClosed;
    return s;
  }

  /// <summary>
  /// Closes the figure at the end of this segment; returns this segment.
  /// </summary>
  public PathSegment Close() {
    IsClosed = true;
    return this;
  }

  /// <summary>
  /// Compares the type, the numbers that the type uses and the closing with another segment,
  /// allowing for small differences.
  /// </summary>
  public bool EqualsApprox(PathSegment s) {
    if (s == null || s._Type != _Type || s._IsClosed != _IsClosed) return false;
    var ok = Geo.IsApprox(_EndX, s._EndX) && Geo.IsApprox(_EndY, s._EndY);
    switch (_Type) {
      case SegmentType.Bezier:
      case SegmentType.Arc:
        return ok && Geo.IsApprox(_Point1X, s._Point1X) && Geo.IsApprox(_Point1Y, s._Point1Y) &&
               Geo.IsApprox(_Point2X, s._Point2X) && Geo.IsApprox(_Point2Y, s._Point2Y);
      case SegmentType.QuadraticBezier:
        return ok && Geo.IsApprox(_Point1X, s._Point1X) && Geo.IsApprox(_Point1Y, s._Point1Y);
      case SegmentType.SvgArc:
        return ok && Geo.IsApprox(_Point1X, s._Point1X) && Geo.IsApprox(_Point1Y, s._Point1Y) &&
               Geo.IsApprox(_Point2X, s._Point2X) && (_Point2Y != 0) == (s._Point2Y != 0) && _IsClockwise == s._IsClockwise;
      default:
        return ok;
    }
  }

  internal void Freeze() { _IsFrozen = true; }

  internal void Thaw() { _IsFrozen = false; }

  /// <summary>
  /// Returns the cubic Beziers, of eight numbers each (start, two control points, end), that make
  /// up an Arc segment, in pieces of at most 90 degrees. Other types give an empty list.
  /// </summary>
  internal List<List<double>> BuildBeziers(PathFigure fig) {
    if (_Beziers != null) return _Beziers;
    var list = new List<List<double>>();
    if (_Type == SegmentType.Arc) {
      AddArcBeziers(list, _Point1X, _Point1Y, _Point2X, _Point2Y, 1, 0, _EndX * Math.PI / 180, _EndY * Math.PI / 180);
    }
    _Beziers = list;
    return list;
  }

  /// <summary>
  /// Returns the cubic Beziers of an SvgArc segment starting at (lastx, lasty). The list is empty
  /// when a radius is zero or the arc ends where it starts; then the segment acts as a line.
  /// </summary>
  internal List<List<double>> BuildSvgBeziers(PathFigure fig, double lastx, double lasty) {
    if (_Beziers != null && _BezierFromX == lastx && _BezierFromY == lasty) return _Beziers;
    var list = new List<List<double>>();
    _Beziers = list;
    _BezierFromX = lastx;
    _BezierFromY = lasty;
    var rx = Math.Abs(_Point1X);
    var ry = Math.Abs(_Point1Y);
    if (_Type != SegmentType.SvgArc || rx == 0 || ry == 0 || (lastx == _EndX && lasty == _EndY)) return list;
    // The end-point form is turned into a center, start angle and sweep, following the SVG
    // implementation notes.
    var phi = _Point2X * Math.PI / 180;
    var cos = Math.Cos(phi);
    var sin = Math.Sin(phi);
    var hx = (lastx - _EndX) / 2;
    var hy = (lasty - _EndY) / 2;
    var x1 = cos * hx + sin * hy;
    var y1 = -sin * hx + cos * hy;
    var lambda = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
    if (lambda > 1) {
      var sq = Math.Sqrt(lambda);
      rx *= sq;
      ry *= sq;
    }
    var num = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
    var den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
    var coef = Math.Sqrt(Math.Max(0, num / den));
    if ((_Point2Y != 0) == _IsClockwise) coef = -coef;
    var cxp = coef * rx * y1 / ry;
    var cyp = -coef * ry * x1 / rx;
    var cx = cos * cxp - sin * cyp + (lastx + _EndX) / 2;
    var cy = sin * cxp + cos * cyp + (lasty + _EndY) / 2;
    var a1 = Math.Atan2((y1 - cyp) / ry, (x1 - cxp) / rx);
    var a2 = Math.Atan2((-y1 - cyp) / ry, (-x1 - cxp) / rx);
    var sweep = a2 - a1;
    if (_IsClockwise && sweep < 0) sweep += 2 * Math.PI;
    else if (!_IsClockwise && sweep > 0) sweep -= 2 * Math.PI;
    AddArcBeziers(list, cx, cy, rx, ry, cos, sin, a1, sweep);
    // The last piece ends exactly at the end point.
    var last = list[list.Count - 1];
    last[6] = _EndX;
    last[7] = _EndY;
    return list;
  }

  /// <summary>
  /// Adds Beziers for the arc of the ellipse at (cx, cy) with radii rx, ry, rotated by the angle
  /// whose cosine and sine are given, from angle start through sweep (radians).
  /// </summary>
  internal static void AddArcBeziers(List<List<double>> list, double cx, double cy, double rx, double ry, double cos, double sin, double start, double sweep) {
    if (sweep == 0) return;
    var n = Math.Max(1, (int)Math.Ceiling(Math.Abs(sweep) / (Math.PI / 2) - 1e-9));
    var step = sweep / n;
    var k = 4.0 / 3 * Math.Tan(step / 4);
    for (var i = 0; i < n; i++) {
      var t1 = start + i * step;
      var t2 = t1 + step;
      double c1 = Snap(Math.Cos(t1)), s1 = Snap(Math.Sin(t1)), c2 = Snap(Math.Cos(t2)), s2 = Snap(Math.Sin(t2));
      // Points and tangents on the unrotated ellipse, then rotated about the center.
      var p0x = rx * c1; var p0y = ry * s1;
      var p3x = rx * c2; var p3y = ry * s2;
      var q1x = p0x - k * rx * s1; var q1y = p0y + k * ry * c1;
      var q2x = p3x + k * rx * s2; var q2y = p3y - k * ry * c2;
      list.Add(new List<double> {
        cx + cos * p0x - sin * p0y, cy + sin * p0x + cos * p0y,
        cx + cos * q1x - sin * q1y, cy + sin * q1x + cos * q1y,
        cx + cos * q2x - sin * q2y, cy + sin * q2x + cos * q2y,
        cx + cos * p3x - sin * p3y, cy + sin * p3x + cos * p3y
      });
    }
  }

  // Rounding noise of cosines and sines at multiples of 90 degrees is dropped.
  private static double Snap(double v) {
    if (Math.Abs(v) < 1e-12) return 0;
    if (Math.Abs(v - 1) < 1e-12) return 1;
    if (Math.Abs(v + 1) < 1e-12) return -1;
    return v;
  }

  /// <summary>
  /// Render this segment in the path syntax that <see cref="Geometry.Parse"/> reads: M, L, C, Q,
  /// A (SvgArc) or B (Arc: start, sweep, center, radii), with absolute coordinates, followed by
  /// "z" if closed. A negative precision writes full values; otherwise values are rounded.
  /// </summary>
  public string ToString(int precision) {
    var sb = new StringBuilder();
    switch (_Type) {
      case SegmentType.Move: sb.Append('M'); Nums(sb, precision, _EndX, _EndY); break;
      case SegmentType.Line: sb.Append('L'); Nums(sb, precision, _EndX, _EndY); break;
      case SegmentType.Bezier: sb.Append('C'); Nums(sb, precision, _Point1X, _Point1Y, _Point2X, _Point2Y, _EndX, _EndY); break;
      case SegmentType.QuadraticBezier: sb.Append('Q'); Nums(sb, precision, _Point1X, _Point1Y, _EndX, _EndY); break;
      case SegmentType.Arc: sb.Append('B'); Nums(sb, precision, _EndX, _EndY, _Point1X, _Point1Y, _Point2X, _Point2Y); break;
      case SegmentType.SvgArc:
        sb.Append('A');
        Nums(sb, precision, _Point1X, _Point1Y, _Point2X, _Point2Y != 0 ? 1 : 0, _IsClockwise ? 1 : 0, _EndX, _EndY);
        break;
    }
    if (_IsClosed) sb.Append('z');
    return sb.ToString();
  }

  private static void Nums(StringBuilder sb, int precision, params double[] nums) {
    for (var i = 0; i < nums.Length; i++) {
      if (i > 0) sb.Append(' ');
      var v = precision < 0 ? nums[i] : Math.Round(nums[i], precision);
      sb.Append(v.ToString(CultureInfo.InvariantCulture));
    }
  }

  /// <summary>
  /// Render this segment with full precision.
  /// </summary>
  public override string ToString() {
    return ToString(-1);
  }
}
