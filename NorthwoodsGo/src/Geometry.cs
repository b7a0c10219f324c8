using System.Globalization;
using System.Text;

namespace Northwoods.Go;

/// <summary>
/// The outline that a <see cref="Shape"/> draws: a line, a rectangle or an ellipse between the
/// start and end points, or a path of <see cref="PathFigure"/>s.
/// </summary>
/// <remarks>
/// Path strings use the SVG path commands M L H V C S Q T A Z, upper case absolute and lower case
/// relative, where each M begins a new figure. Two markers set whether the following figures are
/// filled: F (filled; an optional digit after it is ignored) and X (not filled). B (or b, with a
/// relative center) is an Arc segment: start angle, sweep angle, center X and Y, radii X and Y.
/// </remarks>
public class Geometry {
  private GeometryType _Type;
  private double _StartX;
  private double _StartY;
  private double _EndX;
  private double _EndY;
  private Spot _Spot1 = Spot.TopLeft;
  private Spot _Spot2 = Spot.BottomRight;
  private GeometryStretch _DefaultStretch = GeometryStretch.Fill;
  private List<PathFigure> _Figures = new List<PathFigure>();
  private bool _InvalidBounds = true;
  private Rect _Bounds;
  private List<List<double>>? _FlattenedSegments;
  private List<List<double>>? _FlattenedLengths;
  private double _FlattenedTotalLength;
  private List<List<double>>? _FilledPolylines;

  /// <summary>
  /// Create a geometry of the given type, with start and end points at (0,0).
  /// </summary>
  public Geometry(GeometryType type) {
    _Type = type;
  }

  /// <summary>
  /// Create a copy of this geometry, copying all figures and their segments.
  /// </summary>
  internal Geometry Copy() {
    var g = new Geometry(_Type) {
      _StartX = _StartX, _StartY = _StartY, _EndX = _EndX, _EndY = _EndY,
      _Spot1 = _Spot1, _Spot2 = _Spot2, _DefaultStretch = _DefaultStretch
    };
    foreach (var f in _Figures) g._Figures.Add(f.Copy());
    return g;
  }

  /// <summary>
  /// Gets or sets the kind of geometry.
  /// </summary>
  public GeometryType Type {
    get { return _Type; }
    set { _Type = value; _InvalidBounds = true; }
  }

  /// <summary>
  /// Gets or sets the X of the start point of a Line, or of a corner of a Rectangle or Ellipse.
  /// </summary>
  public double StartX {
    get { return _StartX; }
    set { _StartX = value; _InvalidBounds = true; }
  }

  /// <summary>
  /// Gets or sets the Y of the start point of a Line, or of a corner of a Rectangle or Ellipse.
  /// </summary>
  public double StartY {
    get { return _StartY; }
    set { _StartY = value; _InvalidBounds = true; }
  }

  /// <summary>
  /// Gets or sets the X of the end point of a Line, or of the opposite corner of a Rectangle or
  /// Ellipse.
  /// </summary>
  public double EndX {
    get { return _EndX; }
    set { _EndX = value; _InvalidBounds = true; }
  }

  /// <summary>
  /// Gets or sets the Y of the end point of a Line, or of the opposite corner of a Rectangle or
  /// Ellipse.
  /// </summary>
  public double EndY {
    get { return _EndY; }
    set { _EndY = value; _InvalidBounds = true; }
  }

  /// <summary>
  /// Gets or sets the top-left spot of the area inside the geometry where a panel puts its other
  /// elements. The default is the top-left corner.
  /// </summary>
  public Spot Spot1 {
    get { return _Spot1; }
    set { _Spot1 = value; }
  }

  /// <summary>
  /// Gets or sets the bottom-right spot of the inner area. The default is the bottom-right corner.
  /// </summary>
  public Spot Spot2 {
    get { return _Spot2; }
    set { _Spot2 = value; }
  }

  /// <summary>
  /// Gets or sets how a Shape stretches this geometry when its own GeometryStretch is Default.
  /// The default is Fill.
  /// </summary>
  public GeometryStretch DefaultStretch {
    get { return _DefaultStretch; }
    set { _DefaultStretch = value; }
  }

  /// <summary>
  /// Gets the figures of a Path geometry.
  /// </summary>
  internal List<PathFigure> Figures {
    get { return _Figures; }
  }

  /// <summary>
  /// Sets both spots from fractions and offsets; returns this geometry.
  /// </summary>
  public Geometry SetSpots(double x1, double y1, double x2, double y2, double offx1 = 0, double offy1 = 0, double offx2 = 0, double offy2 = 0) {
    _Spot1 = new Spot(x1, y1, offx1, offy1);
    _Spot2 = new Spot(x2, y2, offx2, offy2);
    return this;
  }

  /// <summary>
  /// Adds a figure to a Path geometry; returns this geometry.
  /// </summary>
  public Geometry Add(PathFigure figure) {
    _Figures.Add(figure);
    _InvalidBounds = true;
    return this;
  }

  /// <summary>
  /// Gets the rectangle that holds the whole geometry, curves included (stroke not included).
  /// </summary>
  public Rect Bounds {
    get {
      Validate();
      return _Bounds;
    }
  }

  /// <summary>
  /// The geometry as polylines: one flat x,y list per figure (a Move starts another list).
  /// </summary>
  internal List<List<double>> FlattenedSegments {
    get { Flatten(); return _FlattenedSegments!; }
  }

  /// <summary>
  /// The length of each piece of each polyline of <see cref="FlattenedSegments"/>.
  /// </summary>
  internal List<List<double>> FlattenedLengths {
    get { Flatten(); return _FlattenedLengths!; }
  }

  /// <summary>
  /// Gets the length of the whole geometry along its polylines.
  /// </summary>
  public double FlattenedTotalLength {
    get { Flatten(); return _FlattenedTotalLength; }
  }

  // Recomputes the bounds when this geometry or any figure or segment changed, and drops the
  // flattened lists.
  private void Validate() {
    var invalid = _InvalidBounds;
    if (!invalid) {
      foreach (var f in _Figures) {
        if (f.IsInvalidBounds()) { invalid = true; break; }
      }
    }
    if (!invalid) return;
    _FlattenedSegments = null;
    _FlattenedLengths = null;
    _FilledPolylines = null;
    double minx = double.PositiveInfinity, miny = double.PositiveInfinity;
    double maxx = double.NegativeInfinity, maxy = double.NegativeInfinity;
    void Inc(double x, double y) {
      if (x < minx) minx = x;
      if (x > maxx) maxx = x;
      if (y < miny) miny = y;
      if (y > maxy) maxy = y;
    }
    if (_Type == GeometryType.Path) {
      // Cleared first, so that the arcs' Beziers built by the walk stay cached for drawing.
      foreach (var f in _Figures) f.ValidateBounds();
      Walk(false, Inc, Inc, (sx, sy, c1x, c1y, c2x, c2y, ex, ey) => IncBezier(sx, sy, c1x, c1y, c2x, c2y, ex, ey, Inc), () => { });
      if (double.IsInfinity(minx)) { minx = miny = maxx = maxy = 0; }
    } else {
      Inc(_StartX, _StartY);
      Inc(_EndX, _EndY);
    }
    _Bounds = new Rect(minx, miny, maxx - minx, maxy - miny);
    _InvalidBounds = false;
  }

  // Includes the exact extent of a cubic Bezier: its ends and the points where its derivative is
  // zero in X or in Y.
  private static void IncBezier(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, Action<double, double> inc) {
    inc(sx, sy);
    inc(ex, ey);
    foreach (var t in BezierExtremes(sx, c1x, c2x, ex).Concat(BezierExtremes(sy, c1y, c2y, ey))) {
      var u = 1 - t;
      inc(u * u * u * sx + 3 * u * u * t * c1x + 3 * u * t * t * c2x + t * t * t * ex,
          u * u * u * sy + 3 * u * u * t * c1y + 3 * u * t * t * c2y + t * t * t * ey);
    }
  }

  private static IEnumerable<double> BezierExtremes(double p0, double p1, double p2, double p3) {
    // The derivative is a t^2 + b t + c.
    var a = -p0 + 3 * p1 - 3 * p2 + p3;
    var b = 2 * (p0 - 2 * p1 + p2);
    var c = p1 - p0;
    var roots = new List<double>();
    if (Math.Abs(a) < 1e-12) {
      if (Math.Abs(b) > 1e-12) roots.Add(-c / b);
    } else {
      var d = b * b - 4 * a * c;
      if (d >= 0) {
        var sq = Math.Sqrt(d);
        roots.Add((-b + sq) / (2 * a));
        roots.Add((-b - sq) / (2 * a));
      }
    }
    return roots.Where(t => t > 0 && t < 1);
  }

  // Builds the polylines and their lengths, cached until the geometry changes.
  private void Flatten() {
    Validate();
    if (_FlattenedSegments != null) return;
    var segs = Polylines(false);
    var lens = new List<List<double>>();
    var total = 0.0;
    foreach (var pts in segs) {
      var ls = new List<double>();
      for (var i = 2; i < pts.Count; i += 2) {
        var dx = pts[i] - pts[i - 2];
        var dy = pts[i + 1] - pts[i - 1];
        var len = Math.Sqrt(dx * dx + dy * dy);
        ls.Add(len);
        total += len;
      }
      lens.Add(ls);
    }
    _FlattenedSegments = segs;
    _FlattenedLengths = lens;
    _FlattenedTotalLength = total;
  }

  /// <summary>
  /// Walks the outline as moves, lines and cubic Beziers (given with their start points):
  /// arcs become cubic Beziers, and so do quadratic ones unless quad (control and end point) is
  /// given; an arc without curves is a line to its center (Arc) or end (SvgArc); a closed segment
  /// calls close, after which the current point is the start of its figure or of the last Move.
  /// filledOnly skips unfilled figures and the Line type.
  /// </summary>
  internal void Walk(bool filledOnly, Action<double, double> move, Action<double, double> line,
                     Action<double, double, double, double, double, double, double, double> curve, Action close,
                     Action<double, double, double, double>? quad = null) {
    switch (_Type) {
      case GeometryType.Line:
        if (filledOnly) return;
        move(_StartX, _StartY);
        line(_EndX, _EndY);
        return;
      case GeometryType.Rectangle:
        move(_StartX, _StartY);
        line(_EndX, _StartY);
        line(_EndX, _EndY);
        line(_StartX, _EndY);
        close();
        return;
      case GeometryType.Ellipse: {
          var list = new List<List<double>>();
          PathSegment.AddArcBeziers(list, (_StartX + _EndX) / 2, (_StartY + _EndY) / 2, Math.Abs(_EndX - _StartX) / 2, Math.Abs(_EndY - _StartY) / 2, 1, 0, 0, 2 * Math.PI);
          move(list[0][0], list[0][1]);
          foreach (var b in list) curve(b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7]);
          close();
          return;
        }
    }
    foreach (var f in _Figures) {
      if (filledOnly && !f.IsFilled) continue;
      double lastx = f.StartX, lasty = f.StartY, startx = lastx, starty = lasty;
      move(lastx, lasty);
      foreach (var s in f.Segments) {
        double ex = s.EndX, ey = s.EndY;
        switch (s.Type) {
          case SegmentType.Move:
            move(ex, ey);
            startx = ex;
            starty = ey;
            break;
          case SegmentType.Line:
            line(ex, ey);
            break;
          case SegmentType.Bezier:
            curve(lastx, lasty, s.Point1X, s.Point1Y, s.Point2X, s.Point2Y, ex, ey);
            break;
          case SegmentType.QuadraticBezier:
            if (quad != null) quad(s.Point1X, s.Point1Y, ex, ey);
            else curve(lastx, lasty, lastx + 2.0 / 3 * (s.Point1X - lastx), lasty + 2.0 / 3 * (s.Point1Y - lasty),
                       ex + 2.0 / 3 * (s.Point1X - ex), ey + 2.0 / 3 * (s.Point1Y - ey), ex, ey);
            break;
          default: {
              var bs = s.Type == SegmentType.Arc ? s.BuildBeziers(f) : s.BuildSvgBeziers(f, lastx, lasty);
              if (bs.Count == 0) {
                if (s.Type == SegmentType.Arc) { ex = s.CenterX; ey = s.CenterY; }
                line(ex, ey);
              } else {
                line(bs[0][0], bs[0][1]);
                foreach (var b in bs) curve(b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7]);
                ex = bs[bs.Count - 1][6];
                ey = bs[bs.Count - 1][7];
              }
              break;
            }
        }
        if (s.IsClosed) {
          close();
          ex = startx;
          ey = starty;
        }
        lastx = ex;
        lasty = ey;
      }
    }
  }

  // The geometry as flat x,y point lists, curves split until straight to within 0.25; each Move
  // starts another list, and lists without a piece are left out. filledOnly as for Walk.
  private List<List<double>> Polylines(bool filledOnly) {
    var segs = new List<List<double>>();
    List<double>? pts = null;
    void Start(double x, double y) {
      if (pts != null && pts.Count >= 4) segs.Add(pts);
      pts = new List<double> { x, y };
    }
    void To(double x, double y) {
      if (pts![pts.Count - 2] == x && pts[pts.Count - 1] == y) return;
      pts.Add(x);
      pts.Add(y);
    }
    void Curve(double sx, double sy, double c1x, double c1y, double c2x, double c2y, double ex, double ey, int depth) {
      if (depth > 10 || Geo.IsFlat(sx, sy, c1x, c1y, c2x, c2y, ex, ey, 0.25)) {
        To(ex, ey);
        return;
      }
      Geo.SplitBezier(sx, sy, c1x, c1y, c2x, c2y, ex, ey, out var l, out var r);
      Curve(l[0], l[1], l[2], l[3], l[4], l[5], l[6], l[7], depth + 1);
      Curve(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7], depth + 1);
    }
    Walk(filledOnly, Start, To, (sx, sy, c1x, c1y, c2x, c2y, ex, ey) => Curve(sx, sy, c1x, c1y, c2x, c2y, ex, ey, 0), () => To(pts![0], pts[1]));
    Start(0, 0);  // keeps the last polyline if it has a piece
    return segs;
  }

  /// <summary>
  /// True when (x, y) lies inside the filled area (nonzero winding), each polyline of the filled
  /// figures taken as closed.
  /// </summary>
  internal bool FillContainsPoint(double x, double y) {
    Validate();
    var b = _Bounds;
    if (x < b.X || x > b.X + b.Width || y < b.Y || y > b.Y + b.Height) return false;
    switch (_Type) {
      case GeometryType.Line: return false;
      case GeometryType.Rectangle: return true;
      case GeometryType.Ellipse: {
          var rx = b.Width / 2;
          var ry = b.Height / 2;
          if (rx <= 0 || ry <= 0) return false;
          var dx = (x - b.X - rx) / rx;
          var dy = (y - b.Y - ry) / ry;
          return dx * dx + dy * dy <= 1;
        }
    }
    if (_FilledPolylines == null) _FilledPolylines = Polylines(true);
    var wn = 0;
    foreach (var pts in _FilledPolylines) {
      var n = pts.Count;
      for (var i = 0; i < n; i += 2) {
        var x1 = pts[i];
        var y1 = pts[i + 1];
        var x2 = pts[(i + 2) % n];
        var y2 = pts[(i + 3) % n];
        var side = (x2 - x1) * (y - y1) - (x - x1) * (y2 - y1);
        if (y1 <= y) {
          if (y2 > y && side > 0) wn++;
        } else if (y2 <= y && side < 0) {
          wn--;
        }
      }
    }
    return wn != 0;
  }

  /// <summary>
  /// Scales the coordinates of this geometry in place, about the origin.
  /// </summary>
  internal Geometry Scale(double sx, double sy) {
    _StartX *= sx; _StartY *= sy; _EndX *= sx; _EndY *= sy;
    foreach (var f in _Figures) {
      f.StartX *= sx;
      f.StartY *= sy;
      foreach (var s in f.Segments) {
        if (s.Type == SegmentType.Arc) {
          // The start and sweep angles stay: they are parameter angles of the ellipse, which scaling center and radii keeps exact.
          s.CenterX *= sx; s.CenterY *= sy; s.Point2X *= sx; s.Point2Y *= sy;
        } else if (s.Type == SegmentType.SvgArc) {
          s.EndX *= sx; s.EndY *= sy; s.Point1X *= sx; s.Point1Y *= sy;
        } else {
          s.EndX *= sx; s.EndY *= sy; s.Point1X *= sx; s.Point1Y *= sy; s.Point2X *= sx; s.Point2Y *= sy;
        }
      }
    }
    _InvalidBounds = true;
    return this;
  }

  /// <summary>
  /// Read a path string into a Path geometry; see the remarks of <see cref="Geometry"/>.
  /// </summary>
  /// <param name="str">the path string</param>
  /// <param name="filled">whether figures are filled before any F or X marker</param>
  public static Geometry Parse(string str, bool filled = false) {
    var geo = new Geometry(GeometryType.Path);
    if (str == null) return geo;
    var i = 0;
    var n = str.Length;
    char cmd = ' ';
    PathFigure? fig = null;
    double cx = 0, cy = 0;    // current point
    double sx = 0, sy = 0;    // start of the current figure
    double rx = 0, ry = 0;    // last control point, for S and T
    char prev = ' ';

    void Skip() {
      while (i < n && (char.IsWhiteSpace(str[i]) || str[i] == ',')) i++;
    }
    bool AtNumber() {
      Skip();
      return i < n && (char.IsDigit(str[i]) || str[i] == '-' || str[i] == '+' || str[i] == '.');
    }
    double Num() {
      if (!AtNumber()) throw Trace.Error(new FormatException("Geometry.Parse: number expected at " + i + " in: " + str));
      var s = i;
      if (str[i] == '-' || str[i] == '+') i++;
      var dot = false;
      while (i < n && (char.IsDigit(str[i]) || (str[i] == '.' && !dot))) {
        if (str[i] == '.') dot = true;
        i++;
      }
      if (i < n && (str[i] == 'e' || str[i] == 'E')) {
        i++;
        if (i < n && (str[i] == '-' || str[i] == '+')) i++;
        while (i < n && char.IsDigit(str[i])) i++;
      }
      return double.Parse(str.AsSpan(s, i - s), NumberStyles.Float, CultureInfo.InvariantCulture);
    }
    bool Flag() {
      Skip();
      if (i < n && (str[i] == '0' || str[i] == '1')) return str[i++] == '1';
      return Num() != 0;
    }
    void Seg(PathSegment seg) {
      if (fig == null) {
        Trace.Error("Geometry.Parse: path must start with M: " + str);
        fig = new PathFigure(cx, cy, filled, true);
        geo.Add(fig);
      }
      fig.Add(seg);
    }

    while (true) {
      Skip();
      if (i >= n) break;
      var c = str[i];
      if (char.IsLetter(c) && c != 'e' && c != 'E') {
        i++;
        switch (c) {
          case 'F': filled = true; while (i < n && char.IsDigit(str[i])) i++; continue;
          case 'X': filled = false; continue;
          case 'Z':
          case 'z':
            if (fig != null && fig.Segments.Count > 0) fig.Segments[fig.Segments.Count - 1].IsClosed = true;
            cx = sx; cy = sy;
            prev = 'Z';
            continue;
        }
        cmd = c;
      } else if (cmd == ' ' || cmd == 'Z' || cmd == 'z') {
        throw Trace.Error(new FormatException("Geometry.Parse: command expected at " + i + " in: " + str));
      }
      var rel = char.IsLower(cmd);
      double ox = rel ? cx : 0, oy = rel ? cy : 0;
      switch (char.ToUpperInvariant(cmd)) {
        case 'M':
          cx = sx = Num() + ox;
          cy = sy = Num() + oy;
          fig = new PathFigure(cx, cy, filled, true);
          geo.Add(fig);
          // Further pairs after a move are lines.
          cmd = rel ? 'l' : 'L';
          break;
        case 'L':
          cx = Num() + ox; cy = Num() + oy;
          Seg(new PathSegment(SegmentType.Line, cx, cy, 0, 0, 0, 0, false));
          break;
        case 'H':
          cx = Num() + ox;
          Seg(new PathSegment(SegmentType.Line, cx, cy, 0, 0, 0, 0, false));
          break;
        case 'V':
          cy = Num() + oy;
          Seg(new PathSegment(SegmentType.Line, cx, cy, 0, 0, 0, 0, false));
          break;
        case 'C':
        case 'S': {
            double x1, y1;
            if (char.ToUpperInvariant(cmd) == 'C') {
              x1 = Num() + ox; y1 = Num() + oy;
            } else if (prev == 'C' || prev == 'S') {
              x1 = 2 * cx - rx; y1 = 2 * cy - ry;
            } else {
              x1 = cx; y1 = cy;
            }
            var x2 = Num() + ox; var y2 = Num() + oy;
            cx = Num() + ox; cy = Num() + oy;
            Seg(new PathSegment(SegmentType.Bezier, cx, cy, x1, y1, x2, y2, false));
            rx = x2; ry = y2;
            break;
          }
        case 'Q':
        case 'T': {
            double x1, y1;
            if (char.ToUpperInvariant(cmd) == 'Q') {
              x1 = Num() + ox; y1 = Num() + oy;
            } else if (prev == 'Q' || prev == 'T') {
              x1 = 2 * cx - rx; y1 = 2 * cy - ry;
            } else {
              x1 = cx; y1 = cy;
            }
            cx = Num() + ox; cy = Num() + oy;
            Seg(new PathSegment(SegmentType.QuadraticBezier, cx, cy, x1, y1, 0, 0, false));
            rx = x1; ry = y1;
            break;
          }
        case 'A': {
            var arx = Num(); var ary = Num(); var rot = Num();
            var large = Flag(); var sweep = Flag();
            cx = Num() + ox; cy = Num() + oy;
            Seg(new PathSegment(SegmentType.SvgArc, cx, cy, arx, ary, rot, large ? 1 : 0, sweep));
            break;
          }
        case 'B': {
            var start = Num(); var sweep = Num();
            var acx = Num() + ox; var acy = Num() + oy;
            var arx = Num(); var ary = Num();
            Seg(new PathSegment(SegmentType.Arc, start, sweep, acx, acy, arx, ary, false));
            var end = (start + sweep) * Math.PI / 180;
            cx = acx + arx * Math.Cos(end);
            cy = acy + ary * Math.Sin(end);
            break;
          }
        default:
          throw Trace.Error(new FormatException("Geometry.Parse: unknown command " + cmd + " in: " + str));
      }
      prev = char.ToUpperInvariant(cmd);
    }
    return geo;
  }

  /// <summary>
  /// Write a geometry as a path string that <see cref="Parse"/> reads back: each figure as
  /// PathFigure.ToString writes it, preceded by F where filling starts and X where it stops.
  /// Line, Rectangle and Ellipse geometries are written as the equivalent paths.
  /// </summary>
  public static string Stringify(Geometry geo) {
    var g = geo.ToPathGeometry();
    var sb = new StringBuilder();
    var filled = false;
    foreach (var f in g._Figures) {
      if (sb.Length > 0) sb.Append(' ');
      if (f.IsFilled != filled) {
        sb.Append(f.IsFilled ? "F " : "X ");
        filled = f.IsFilled;
      }
      sb.Append(f.ToString());
    }
    return sb.ToString();
  }

  /// <summary>
  /// Returns this geometry if it is a Path, or else an equivalent Path geometry.
  /// </summary>
  internal Geometry ToPathGeometry() {
    if (_Type == GeometryType.Path) return this;
    var g = new Geometry(GeometryType.Path) { _Spot1 = _Spot1, _Spot2 = _Spot2, _DefaultStretch = _DefaultStretch };
    PathFigure? f = null;
    Walk(false, (x, y) => g.Add(f = new PathFigure(x, y, _Type != GeometryType.Line, true)),
         (x, y) => f!.Add(new PathSegment(SegmentType.Line, x, y, 0, 0, 0, 0, false)),
         (sx, sy, c1x, c1y, c2x, c2y, ex, ey) => f!.Add(new PathSegment(SegmentType.Bezier, ex, ey, c1x, c1y, c2x, c2y, false)),
         () => f!.Segments[f.Segments.Count - 1].IsClosed = true);
    return g;
  }
}
