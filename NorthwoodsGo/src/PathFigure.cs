using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace Northwoods.Go {
  /// <summary>
  /// This class describes a sequence of path segments
  /// all starting from the same point.
  /// </summary>
  /// <remarks>
  /// <para>
  /// A path figure has a starting point, and is made up of a number of <see cref="PathSegment"/>s.
  /// </para>
  /// <para>
  /// An example Shape would use an area geometry defined as <c>F1 M20 0 L40 20 L20 40 L0 20 L20 0z</c>.
  /// </para>
  /// </remarks>
  /// <category>Value Type</category>
  public class PathFigure {

    private bool _IsFrozen;
    private double _StartX;
    private double _StartY;
    private ObservableCollection<PathSegment> _Segments;
    private bool _SegmentsChanged;
    private bool _IsFilled;
    private bool _IsShadowed;

    /// <summary>
    /// Set when the start point changes or the segment collection is replaced. It is cleared only
    /// by ValidateBounds.
    /// </summary>
    internal bool _InvalidBounds;

    /// <summary>
    /// Create a path figure starting at the given point, by default (0,0).
    /// </summary>
    public PathFigure(double sx = 0.0, double sy = 0.0, bool filled = true, bool shadowed = true) {
      _IsFrozen = false;
      _IsFilled = filled;
      _IsShadowed = shadowed;
      _StartX = sx;
      _StartY = sy;
      _Segments = new ObservableCollection<PathSegment>();
      _SegmentsChanged = false;
      // Adding, removing or replacing segments marks the figure changed. Edits inside a segment
      // are tracked by that segment's own _InvalidBounds instead.
      _Segments.CollectionChanged += this.OnSegmentsChanged;
      _InvalidBounds = true;
    }

    private void OnSegmentsChanged(object? s, NotifyCollectionChangedEventArgs e) {
      _SegmentsChanged = true;
    }

    /// <summary>
    /// Create a copy of this path figure and all of its segments.
    /// </summary>
    /// <returns>
    /// This does not copy the frozen state.
    /// </returns>
    public PathFigure Copy() {
      // The new figure starts unfrozen, and each segment is copied rather than shared.
      var newf = new PathFigure();
      newf._IsFilled = _IsFilled;
      newf._IsShadowed = _IsShadowed;
      newf._StartX = _StartX;
      newf._StartY = _StartY;
      var ss1 = _Segments;
      var n = ss1.Count;
      var ss2 = newf._Segments;
      for (var i = 0; i < n; i++) {
        ss2.Add(ss1[i].Copy());
      }
      // Adding the copied segments above fired the change handler on the copy. Restoring the
      // source's flags makes the copy's dirty state match the original's.
      newf._SegmentsChanged = _SegmentsChanged;
      newf._InvalidBounds = _InvalidBounds;
      return newf;
    }

    /// <summary>
    /// Compares the start point and all segments of this figure with another,
    /// allowing for small differences.
    /// </summary>
    /// <param name="f"></param>
    [Undocumented]
    public bool EqualsApprox(PathFigure f) {
      // Compares only the start point and the segments, in order. IsFilled and IsShadowed are
      // ignored.
      if (f == null) return false;
      if (!Geo.IsApprox(StartX, f.StartX)) return false;
      if (!Geo.IsApprox(StartY, f.StartY)) return false;
      var ss1 = Segments;
      var ss2 = f.Segments;
      var n = ss1.Count;
      if (n != ss2.Count) return false;
      for (var i = 0; i < n; i++) {
        var seg1 = ss1[i];
        var seg2 = ss2[i];
        if (!seg1.EqualsApprox(seg2)) return false;
      }
      return true;
    }

    /// <summary>
    /// Render this figure as a string.
    /// </summary>
    /// <param name="precision"></param>
    internal string ToString(int precision = -1) {
      var sb = new StringBuilder();
      // A negative precision writes full values. Otherwise values go through Math.Round, so
      // precision 1 turns 2.25 into "2.2", and a precision above 15 throws.
      if (precision < 0) {
        sb.Append('M' + StartX.ToString(CultureInfo.InvariantCulture) + " " + StartY.ToString(CultureInfo.InvariantCulture));
      } else {
        sb.Append('M' + Math.Round(StartX, precision).ToString(CultureInfo.InvariantCulture) +
                    " " + Math.Round(StartY, precision).ToString(CultureInfo.InvariantCulture));
      }
      var ss = Segments;
      var n = ss.Count;
      for (var i = 0; i < n; i++) {
        var seg = ss[i];
        sb.Append(" " + seg.ToString(precision));
      }
      return sb.ToString();
    }

    /// <summary>
    /// Freezing and thawing reach every current segment. Both return this for chaining.
    /// </summary>
    internal PathFigure Freeze() {
      _IsFrozen = true;
      foreach (var seg in Segments) {
        seg.Freeze();
      }
      return this;
    }

    internal PathFigure Thaw() {
      _IsFrozen = false;
      foreach (var seg in Segments) {
        seg.Thaw();
      }
      return this;
    }

    /// <summary>
    /// Bounds need recomputing if the figure's own flag is set, the segment collection changed, or
    /// any segment is invalid.
    /// </summary>
    internal bool IsInvalidBounds() {
      if (_InvalidBounds) return true;
      var ss = Segments;
      if (_SegmentsChanged) return true;
      var n = ss.Count;
      for (var i = 0; i < n; i++) {
        var seg = ss[i];
        if (seg._InvalidBounds) return true;
      }
      return false;
    }

    /// <summary>
    /// Clears every flag that IsInvalidBounds reads, so it stays false until the next change.
    /// </summary>
    internal void ValidateBounds() {
      _InvalidBounds = false;
      _SegmentsChanged = false;
      var ss = Segments;
      var n = ss.Count;
      for (var i = 0; i < n; i++) {
        var seg = ss[i];
        seg._InvalidBounds = false;
        seg._Beziers = null;
      }
    }

    /// <summary>
    /// Gets or sets whether the path's area covers the inside of the figure's path.
    /// </summary>
    public bool IsFilled {
      get { return _IsFilled; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        // Unlike the start point, this does not mark bounds invalid.
        _IsFilled = value;
      }
    }

    /// <summary>
    /// Gets or sets whether the path's shadow is drawn.
    /// </summary>
    public bool IsShadowed {
      get { return _IsShadowed; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _IsShadowed = value;
      }
    }

    /// <summary>
    /// Gets or sets the starting x coordinate.
    /// </summary>
    /// <remarks>
    /// Initial value is 0.
    /// </remarks>
    public double StartX {
      get { return _StartX; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _StartX = value;
        // Moving the start point changes the outline, so the bounds are marked for recomputation.
        _InvalidBounds = true;
      }
    }

    /// <summary>
    /// Gets or sets the starting y coordinate.
    /// </summary>
    /// <remarks>
    /// Initial value is 0.
    /// </remarks>
    public double StartY {
      get { return _StartY; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        _StartY = value;
        _InvalidBounds = true;
      }
    }

    /// <summary>
    /// Gets or sets the collection of <see cref="PathSegment"/> that make up this path figure.
    /// </summary>
    public IList<PathSegment> Segments {
      get { return _Segments; }
      set {
        if (_IsFrozen) Trace.FrozenError(this, value);
        // The value must be an ObservableCollection<PathSegment>, and any other IList throws
        // InvalidCastException. The new collection is subscribed so its later edits are tracked.
        // _InvalidBounds is set so the swap itself still counts as a change.
        _Segments = (ObservableCollection<PathSegment>)value;
        _SegmentsChanged = false;
        _Segments.CollectionChanged += this.OnSegmentsChanged;
        _InvalidBounds = true;
      }
    }

    /// <summary>
    /// Add a path segment to this figure's <see cref="Segments"/>.
    /// </summary>
    /// <param name="segment">the segment to add to the collection</param>
    public PathFigure Add(PathSegment segment) {
      // Goes through the observable collection, so the change handler marks the segments changed.
      _Segments.Add(segment);
      return this;
    }

    /// <summary>
    /// Hit-tests only the stroke, not the filled area, and returns on the first segment the point
    /// lies on. lastx/lasty track the current point, and startx/starty track the start of the
    /// current subpath for closing.
    /// </summary>
    internal bool ContainsPoint(double px, double py, double strokeWidth) {
      var lastx = StartX;
      var lasty = StartY;
      var startx = lastx;
      var starty = lasty;
      var ss = Segments;
      for (int i = 0, len = ss.Count; i < len; i++) {
        var seg = ss[i];
        switch (seg.Type) {
          // A Move segment starts a new subpath, so both the current point and the closing target
          // jump to its end.
          case SegmentType.Move:
            startx = seg.EndX;
            starty = seg.EndY;
            lastx = seg.EndX;
            lasty = seg.EndY;
            break;
          case SegmentType.Line: {
              if (Geo.LineContainsPoint(lastx, lasty, seg.EndX, seg.EndY, strokeWidth, px, py)) return true;
              lastx = seg.EndX;
              lasty = seg.EndY;
              break;
            }
          case SegmentType.Bezier: {
              if (Geo.BezierContainsPoint(lastx, lasty, seg.Point1X, seg.Point1Y, seg.Point2X, seg.Point2Y, seg.EndX, seg.EndY, 0.5, px, py, strokeWidth)) return true;
              lastx = seg.EndX;
              lasty = seg.EndY;
              break;
            }
          case SegmentType.QuadraticBezier: {
              if (Geo.QuadraticBezierContainsPoint(lastx, lasty, seg.Point1X, seg.Point1Y, seg.EndX, seg.EndY, 0.5, px, py, strokeWidth)) return true;
              lastx = seg.EndX;
              lasty = seg.EndY;
              break;
            }
          case SegmentType.Arc:
          case SegmentType.SvgArc: {
              // Arc segments are built from the figure, SvgArc segments from the current point.
              // With no Beziers, the segment is tested as a straight line to the center (Arc) or
              // to the end point (SvgArc).
              var bs = (seg.Type == SegmentType.Arc) ? seg.BuildBeziers(this) : seg.BuildSvgBeziers(this, lastx, lasty);
              var nb = bs.Count;
              var x = (seg.Type == SegmentType.Arc) ? seg.CenterX : seg.EndX;
              var y = (seg.Type == SegmentType.Arc) ? seg.CenterY : seg.EndY;
              if (nb == 0) {
                if (Geo.LineContainsPoint(lastx, lasty, x, y, strokeWidth, px, py)) return true;
                lastx = x;
                lasty = y;
              } else {
                // Each entry holds eight numbers: start x,y, two control points, and end x,y. A
                // line from the current point to the first curve's start is also tested, because
                // the arc need not begin where the previous segment ended.
                List<double>? b = null;
                for (var j = 0; j < nb; j++) {
                  b = bs[j];
                  if (j == 0) {
                    if (Geo.LineContainsPoint(lastx, lasty, b[0], b[1], strokeWidth, px, py)) return true;
                  }
                  if (Geo.BezierContainsPoint(b[0], b[1], b[2], b[3], b[4], b[5], b[6], b[7], 0.5, px, py, strokeWidth)) return true;
                }
                if (b != null) {
                  lastx = b[6];
                  lasty = b[7];
                }
              }
              break;
            }
          default:
            // The current point is not advanced for an unknown type.
            Trace.Error("Unknown Segment type: " + seg.Type.ToString());
            break;
        }
        // A closed segment adds a line back to the subpath start, where the current point then is.
        // The line is skipped when the current point is already there.
        if (seg.IsClosed) {
          if (lastx != startx || lasty != starty) {
            if (Geo.LineContainsPoint(lastx, lasty, startx, starty, strokeWidth, px, py)) return true;
          }
          lastx = startx;
          lasty = starty;
        }
      }
      return false;
    }

  }
}
