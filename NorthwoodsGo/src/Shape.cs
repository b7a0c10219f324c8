using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go;

/// <summary>
/// A Shape draws a <see cref="Geometry"/>, filled with <see cref="Fill"/> and outlined with
/// <see cref="Stroke"/>. The geometry is either given (<see cref="Geometry"/>,
/// <see cref="GeometryString"/>, <see cref="ToArrow"/>) or made by the generator of the named
/// <see cref="Figure"/> at the size the shape is measured to.
/// </summary>
/// <remarks>
/// The shape's natural size is its geometry's size plus the stroke width; the geometry is drawn
/// half a stroke width in from the top-left corner, and a given geometry is moved so that the
/// top-left of its <see cref="Geometry.Bounds"/> is there.
/// </remarks>
public class Shape : GraphObject, IGraduatedObject {
  private string _Figure = "None";
  private Brush? _Fill = "black";
  private Brush? _Stroke = "black";
  private double _StrokeWidth = 1;
  private LineCap _StrokeCap = LineCap.Butt;
  private LineJoin _StrokeJoin = LineJoin.Miter;
  private float[]? _StrokeDashArray = null;
  private float _StrokeDashOffset = 0;
  private GeometryStretch _GeometryStretch = GeometryStretch.Default;
  private Spot _Spot1 = Spot.Default;
  private Spot _Spot2 = Spot.Default;
  private double _Parameter1 = double.NaN;
  private double _Parameter2 = double.NaN;
  private string _ToArrow = "";
  private GradElementSettings? _GradElementSettings = null;
  /// <summary>
  /// The given geometry, or null when the <see cref="Figure"/> makes it.
  /// </summary>
  internal Geometry _Geometry;
  // The geometry last measured: the figure's, or the given one stretched; null to use _Geometry.
  private Geometry? _DrawGeometry;
  // The given geometry that _DrawGeometry was stretched from, null for a figure's.
  private Geometry? _DrawSource;

  /// <summary>
  /// Create a Shape, by default a black "None" (rectangle) figure with a black stroke of width 1.
  /// </summary>
  public Shape() { }

  /// <summary>
  /// Create a Shape of the named figure.
  /// </summary>
  public Shape(string figure) : this() {
    Figure = figure;
  }

  [Undocumented]
  protected override void CloneProtected(GraphObject c) {
    base.CloneProtected(c);
    var cc = (Shape)c;
    if (_GradElementSettings is not null) cc._GradElementSettings = _GradElementSettings.Copy();
  }

  /// <summary>
  /// Gets or sets the name of the figure whose generator makes the geometry, such as "Rectangle",
  /// "RoundedRectangle", "Ellipse" or "Diamond", matched without regard to case. Setting it drops
  /// any given <see cref="Geometry"/>. The default is "None", a rectangle.
  /// </summary>
  public string Figure {
    get { return _Figure; }
    set {
      var old = _Figure;
      if (old != value) {
        if (value == null || !Geo.GeometryGenerators.ContainsKey(value)) Trace.Warn("Shape.Figure: unknown figure \"" + value + "\", a rectangle is drawn");
        _Figure = value;
        _Geometry = null;
        _DrawGeometry = null;
        InvalidateMeasure();
        RaiseChanged("Figure", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the brush that fills the geometry's filled figures, or null for no fill; a
  /// shape with no fill is hit only on its stroke. The default is black.
  /// </summary>
  public Brush? Fill {
    get { return _Fill; }
    set {
      var old = _Fill;
      if (old != value) {
        _Fill = value;
        InvalidateDraw();
        RaiseChanged("Fill", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the brush of the outline, or null for none. The default is black.
  /// </summary>
  public Brush? Stroke {
    get { return _Stroke; }
    set {
      var old = _Stroke;
      if (old != value) {
        _Stroke = value;
        InvalidateDraw();
        RaiseChanged("Stroke", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the width of the outline, which adds to the shape's size even without a
  /// <see cref="Stroke"/>. The default is 1.
  /// </summary>
  public double StrokeWidth {
    get { return _StrokeWidth; }
    set {
      var old = _StrokeWidth;
      if (old != value) {
        _StrokeWidth = value;
        InvalidateMeasure();
        RaiseChanged("StrokeWidth", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how open ends of the outline are drawn. The default is Butt.
  /// </summary>
  public LineCap StrokeCap {
    get { return _StrokeCap; }
    set {
      var old = _StrokeCap;
      if (old != value) {
        _StrokeCap = value;
        InvalidateDraw();
        RaiseChanged("StrokeCap", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how corners of the outline are drawn. The default is Miter.
  /// </summary>
  public LineJoin StrokeJoin {
    get { return _StrokeJoin; }
    set {
      var old = _StrokeJoin;
      if (old != value) {
        _StrokeJoin = value;
        InvalidateDraw();
        RaiseChanged("StrokeJoin", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the lengths of alternating dashes and gaps of the outline, or null for a solid
  /// outline. The default is null.
  /// </summary>
  public float[]? StrokeDashArray {
    get { return _StrokeDashArray; }
    set {
      var old = _StrokeDashArray;
      if (old != value) {
        _StrokeDashArray = value;
        InvalidateDraw();
        RaiseChanged("StrokeDashArray", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how far into the dash pattern the outline starts. The default is 0.
  /// </summary>
  public float StrokeDashOffset {
    get { return _StrokeDashOffset; }
    set {
      var old = _StrokeDashOffset;
      if (old != value) {
        _StrokeDashOffset = value;
        InvalidateDraw();
        RaiseChanged("StrokeDashOffset", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the geometry to draw. Getting it gives the given geometry or else the one the
  /// figure made at the last measure (null before that).
  /// </summary>
  public Geometry Geometry {
    get { return _Geometry ?? _DrawGeometry; }
    set {
      var old = _Geometry;
      if (old != value) {
        _Geometry = value;
        _DrawGeometry = null;
        InvalidateMeasure();
        RaiseChanged("Geometry", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the geometry as a path string; see <see cref="Geometry.Parse"/>.
  /// </summary>
  public string GeometryString {
    get {
      var g = Geometry;
      return g == null ? "" : Geometry.Stringify(g);
    }
    set {
      var old = GeometryString;
      if (old != value) {
        Geometry = Geometry.Parse(value);
        RaiseChanged("GeometryString", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how the geometry is stretched to the shape's size; Default uses the geometry's
  /// <see cref="Geometry.DefaultStretch"/>.
  /// </summary>
  public GeometryStretch GeometryStretch {
    get { return _GeometryStretch; }
    set {
      var old = _GeometryStretch;
      if (old != value) {
        _GeometryStretch = value;
        InvalidateMeasure();
        RaiseChanged("GeometryStretch", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the top-left spot of the area inside the shape for a panel's other elements;
  /// Default uses the geometry's Spot1.
  /// </summary>
  public Spot Spot1 {
    get { return _Spot1; }
    set {
      var old = _Spot1;
      if (old != value) {
        _Spot1 = value;
        InvalidateMeasure();
        RaiseChanged("Spot1", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the bottom-right spot of the inner area; Default uses the geometry's Spot2.
  /// </summary>
  public Spot Spot2 {
    get { return _Spot2; }
    set {
      var old = _Spot2;
      if (old != value) {
        _Spot2 = value;
        InvalidateMeasure();
        RaiseChanged("Spot2", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the first figure parameter, such as the corner size of a RoundedRectangle; NaN
  /// (the default) lets the figure choose.
  /// </summary>
  public double Parameter1 {
    get { return _Parameter1; }
    set {
      var old = _Parameter1;
      if (!old.Equals(value)) {
        _Parameter1 = value;
        _DrawGeometry = null;
        InvalidateMeasure();
        RaiseChanged("Parameter1", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the second figure parameter, such as which corners a RoundedRectangle rounds;
  /// NaN (the default) lets the figure choose.
  /// </summary>
  public double Parameter2 {
    get { return _Parameter2; }
    set {
      var old = _Parameter2;
      if (!old.Equals(value)) {
        _Parameter2 = value;
        _DrawGeometry = null;
        InvalidateMeasure();
        RaiseChanged("Parameter2", old, value);
      }
    }
  }

  [Undocumented]
  public new Shape Bind(params Binding[] bindings)
    => _Bind<Shape>(bindings);

  /// <summary>
  /// Gets or sets the name of the arrowhead that this shape draws at the "to" end of its link:
  /// "Standard", "Triangle", "OpenTriangle", "Line", "Circle" or "Diamond". Setting a known name
  /// sets the <see cref="Geometry"/> and places the shape at the end of the last segment, turned
  /// along it, with its tip (right middle) at the end point.
  /// </summary>
  public string ToArrow {
    get { return _ToArrow; }
    set {
      var old = _ToArrow;
      if (old != value) {
        _ToArrow = value ?? "";
        var g = Geo.GetArrowheadGeometry(_ToArrow);
        if (g != null) {
          Geometry = g;
          SegmentIndex = -1;
          SegmentOrientation = SegmentOrientation.Along;
          AlignmentFocus = new Spot(1, 0.5, 0, 0);
        } else if (_ToArrow != "") {
          Trace.Warn("Shape.ToArrow: unknown arrowhead \"" + _ToArrow + "\"");
        }
        RaiseChanged("ToArrow", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how many tick units apart this shape draws its ticks in a Graduated panel.
  /// Zero is ignored; the default is 1.
  /// </summary>
  public int Interval {
    get {
      if (_GradElementSettings is null) return 1;
      return _GradElementSettings._Interval;
    }
    set {
      var old = Interval;
      if (old != value && value != 0) {
        if (_GradElementSettings is null) _GradElementSettings = new GradElementSettings();
        _GradElementSettings._Interval = value;
        InvalidateMeasure();
        var panel = Panel;
        if (panel is not null) panel.GraduatedIntervals = null;
        RaiseChanged("Interval", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets a function of the value and this shape that returns true where no tick is drawn
  /// in a Graduated panel. The default is null.
  /// </summary>
  public Func<double, GraphObject, bool> GraduatedSkip {
    get { return _GradElementSettings?._GraduatedSkip; }
    set {
      var old = GraduatedSkip;
      if (old != value) {
        if (_GradElementSettings is null) _GradElementSettings = new GradElementSettings();
        _GradElementSettings._GraduatedSkip = value;
        InvalidateMeasure();
        RaiseChanged("GraduatedSkip", old, value);
      }
    }
  }

  /// <summary>
  /// The stretch in effect: GeometryStretch, or else the geometry's DefaultStretch, or else Fill.
  /// </summary>
  internal GeometryStretch GetGeometryStretch() {
    if (_GeometryStretch != GeometryStretch.Default) return _GeometryStretch;
    var g = _Geometry ?? _DrawGeometry ?? MakeFigureGeometry(100, 100);
    if (g != null && g.DefaultStretch != GeometryStretch.Default) return g.DefaultStretch;
    return GeometryStretch.Fill;
  }

  private Geometry MakeFigureGeometry(double w, double h) {
    if (_Figure == null || !Geo.GeometryGenerators.TryGetValue(_Figure, out var gen)) gen = Geo.GeometryGenerators["Rectangle"];
    return gen(this, w, h);
  }

  [Undocumented]
  public override Rect NaturalBounds => _NaturalBounds;

  /// <summary>
  /// Sizes the geometry: DesiredSize if set, else the available size less the stroke where the
  /// shape stretches (or is an Auto panel's main element) and the room is finite, else the given
  /// geometry's size or 100 for a figure.
  /// The natural size adds the stroke width.
  /// </summary>
  private protected override void MeasureProtected(double width, double height, double minw, double minh) {
    var sw = _StrokeWidth;
    var geo = _Geometry;
    var b = geo?.Bounds ?? new Rect(0, 0, 100, 100);
    double w = b.Width, h = b.Height;
    var ds = DesiredSize;
    var stretch = GetEffectiveStretch(true);
    // The main element of an Auto panel is measured at the size that holds the other elements.
    var pan = Panel;
    var main = pan != null && pan.Type == PanelLayoutAuto.Instance && pan.FindMainElement() == this;
    if (!double.IsNaN(ds.Width)) w = ds.Width;
    else if ((main || stretch == Stretch.Fill || stretch == Stretch.Horizontal) && double.IsFinite(width)) w = Math.Max(0, width - sw);
    if (!double.IsNaN(ds.Height)) h = ds.Height;
    else if ((main || stretch == Stretch.Fill || stretch == Stretch.Vertical) && double.IsFinite(height)) h = Math.Max(0, height - sw);
    w = Math.Max(w, minw - sw);
    h = Math.Max(h, minh - sw);

    _DrawSource = geo;
    if (geo == null) {
      _DrawGeometry = MakeFigureGeometry(w, h);
      if (w != h && GetGeometryStretch() == GeometryStretch.Uniform) {
        w = h = Math.Min(w, h);
        _DrawGeometry = MakeFigureGeometry(w, h);
      }
    } else {
      var gs = GetGeometryStretch();
      _DrawGeometry = null;
      if (gs != GeometryStretch.None && (b.Width != w || b.Height != h)) {
        var sx = b.Width > 0 ? w / b.Width : 1;
        var sy = b.Height > 0 ? h / b.Height : 1;
        if (gs == GeometryStretch.Uniform) {
          var s = b.Width > 0 && b.Height > 0 ? Math.Min(sx, sy) : (b.Width > 0 ? sx : sy);
          sx = sy = s;
        }
        _DrawGeometry = geo.Copy().Scale(sx, sy);
      }
    }
    _NaturalBounds.Width = w + sw;
    _NaturalBounds.Height = h + sw;
    _MeasureRect(0, 0, w + sw, h + sw);
  }

  private protected override void ArrangeProtected(double fx, double fy, double fw, double fh) {
    CommonArrange(fx, fy, fw, fh);
  }

  // The geometry drawn: the one made at the last measure, unless the given geometry has been
  // replaced since.
  private Geometry? GetDrawGeometry() {
    return _DrawGeometry != null && _DrawSource == _Geometry ? _DrawGeometry : _Geometry;
  }

  // The offset from the drawn geometry's coordinates to this shape's local coordinates: half the
  // stroke width, less the top-left of the bounds of a given geometry.
  private void GetOffset(Geometry? g, out double ox, out double oy) {
    ox = oy = _StrokeWidth / 2;
    if (_Geometry != null && g != null) {
      var b = g.Bounds;
      ox -= b.X;
      oy -= b.Y;
    }
  }

  /// <summary>
  /// Fills the filled figures and then strokes all of them, with dashes if any.
  /// </summary>
  internal override void DrawProtected(IDrawingContext context, Diagram diagram) {
    var g = GetDrawGeometry();
    if (g == null) return;
    GetOffset(g, out var ox, out var oy);
    var b = NaturalBounds;
    var ab = ActualBounds;
    if (_Fill?.Paint != null && (g.Type == GeometryType.Path ? g.Figures.Exists(f => f.IsFilled) : g.Type != GeometryType.Line)) {
      SetBrush(context, _Fill, true, b, ab);
      context.BeginPath();
      AddPath(context, g, ox, oy, true);
      context.Fill();
    }
    var sw = _StrokeWidth;
    if (_Stroke != null && sw > 0) {
      SetBrush(context, _Stroke, false, b, ab);
      context.LineWidth = sw;
      context.LineCap = _StrokeCap;
      context.LineJoin = _StrokeJoin;
      var dashed = _StrokeDashArray != null && _StrokeDashArray.Length > 0;
      if (dashed) context.EnableDash(_StrokeDashArray, _StrokeDashOffset, (float)sw);
      context.BeginPath();
      AddPath(context, g, ox, oy, false);
      context.Stroke();
      if (dashed) context.DisableDash();
    }
  }

  // Adds the geometry, moved by (ox, oy), to the context's path; only filled figures if filledOnly.
  private static void AddPath(IDrawingContext ctx, Geometry g, double ox, double oy, bool filledOnly) {
    g.Walk(filledOnly, (x, y) => ctx.MoveTo(x + ox, y + oy), (x, y) => ctx.LineTo(x + ox, y + oy),
           (sx, sy, c1x, c1y, c2x, c2y, ex, ey) => ctx.BezierCurveTo(c1x + ox, c1y + oy, c2x + ox, c2y + oy, ex + ox, ey + oy),
           ctx.ClosePath, (cx, cy, ex, ey) => ctx.QuadraticCurveTo(cx + ox, cy + oy, ex + ox, ey + oy));
  }

  /// <summary>
  /// True when the point, in this shape's local coordinates (those of its NaturalBounds), lies
  /// inside a filled figure (with a Fill) or within half a stroke width plus 1 of the outline
  /// (with a Stroke).
  /// </summary>
  internal override bool ContainsLocalPoint(Point p) {
    var g = GetDrawGeometry();
    if (g == null) return false;
    GetOffset(g, out var ox, out var oy);
    var x = p.X - ox;
    var y = p.Y - oy;
    if (_Fill?.Paint != null && g.FillContainsPoint(x, y)) return true;
    if (_Stroke == null) return false;
    var fuzz = Math.Max(_StrokeWidth, 0) + 2;
    if (g.Type == GeometryType.Path) {
      foreach (var f in g.Figures) {
        if (f.ContainsPoint(x, y, fuzz)) return true;
      }
      return false;
    }
    foreach (var pts in g.FlattenedSegments) {
      for (var i = 2; i < pts.Count; i += 2) {
        if (Geo.LineContainsPoint(pts[i - 2], pts[i - 1], pts[i], pts[i + 1], fuzz, x, y)) return true;
      }
    }
    return false;
  }
}
