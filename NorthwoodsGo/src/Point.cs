namespace Northwoods.Go;

/// <summary>
/// A point in two-dimensional space, with X and Y coordinates.
/// </summary>
/// <remarks>
/// The methods that compute a new point return it and leave this one unchanged.
/// </remarks>
public struct Point {
  /// <summary>
  /// Create a point at the given coordinates.
  /// </summary>
  public Point(double x, double y) { X = x; Y = y; }

  /// <summary>
  /// Gets or sets the X coordinate.
  /// </summary>
  public double X { get; set; }

  /// <summary>
  /// Gets or sets the Y coordinate.
  /// </summary>
  public double Y { get; set; }

  internal static readonly Point _Origin = new Point(0, 0);

  /// <summary>
  /// Returns the point at the given spot of a rectangle, including the spot's offsets.
  /// </summary>
  public static Point SetSpot(Rect r, Spot spot) {
    return SetSpot(r.X, r.Y, r.Width, r.Height, spot);
  }

  /// <summary>
  /// Returns the point at the given spot of the rectangle x, y, w, h, including the spot's offsets.
  /// </summary>
  public static Point SetSpot(double x, double y, double w, double h, Spot spot) {
    // A spot that is not a specific spot (None, Default, a side) has NaN fractions, so the
    // result is not real.
    return new Point(x + spot.X * w + spot.OffsetX, y + spot.Y * h + spot.OffsetY);
  }

  /// <summary>
  /// Returns this point plus the given one.
  /// </summary>
  public Point Add(Point p) { return new Point(X + p.X, Y + p.Y); }

  /// <summary>
  /// Returns this point minus the given one.
  /// </summary>
  public Point Subtract(Point p) { return new Point(X - p.X, Y - p.Y); }

  /// <summary>
  /// Returns this point moved by dx and dy.
  /// </summary>
  public Point Offset(double dx, double dy) { return new Point(X + dx, Y + dy); }

  /// <summary>
  /// Returns this point rotated about the origin by an angle in degrees, clockwise as Y goes down.
  /// </summary>
  public Point Rotate(double angle) {
    if (angle == 0) return this;
    var rad = angle * Math.PI / 180;
    var c = Math.Cos(rad);
    var s = Math.Sin(rad);
    return new Point(X * c - Y * s, X * s + Y * c);
  }

  /// <summary>
  /// Returns this point with X multiplied by sx and Y by sy.
  /// </summary>
  public Point Scale(double sx, double sy) { return new Point(X * sx, Y * sy); }

  /// <summary>
  /// Returns this point transformed by the given matrix.
  /// </summary>
  public Point Transform(Transform t) { return t.TransformPoint(this); }

  /// <summary>
  /// Returns this point transformed by the inverse of the given matrix.
  /// </summary>
  public Point TransformInverted(Transform t) { return t.InvertedTransformPoint(this); }

  /// <summary>
  /// Returns the angle in degrees, from 0 up to 360, of the line from this point to the given one:
  /// 0 is along the positive X axis and 90 along the positive Y axis (downward).
  /// </summary>
  public double Direction(Point p) {
    var dx = p.X - X;
    var dy = p.Y - Y;
    if (dx == 0 && dy == 0) return 0;
    var a = Math.Atan2(dy, dx) * 180 / Math.PI;
    if (a < 0) a += 360;
    return a;
  }

  /// <summary>
  /// Returns the square of the distance between this point and the given one.
  /// </summary>
  public double DistanceSquared(Point p) {
    var dx = p.X - X;
    var dy = p.Y - Y;
    return dx * dx + dy * dy;
  }

  /// <summary>
  /// True when both coordinates are within a small tolerance of the other point's.
  /// </summary>
  public bool EqualsApprox(Point p) { return Rect.Approx(X, p.X) && Rect.Approx(Y, p.Y); }

  /// <summary>
  /// True when both coordinates are finite numbers.
  /// </summary>
  public bool IsReal() { return double.IsFinite(X) && double.IsFinite(Y); }

  /// <summary>
  /// Compares the coordinates; NaN coordinates compare equal to NaN.
  /// </summary>
  public static bool operator ==(Point a, Point b) { return a.X.Equals(b.X) && a.Y.Equals(b.Y); }

  /// <summary>
  /// The negation of ==.
  /// </summary>
  public static bool operator !=(Point a, Point b) { return !(a == b); }

  /// <inheritdoc />
  public override bool Equals(object obj) { return obj is Point p && this == p; }

  /// <inheritdoc />
  public override int GetHashCode() { return HashCode.Combine(X, Y); }

  /// <inheritdoc />
  public override string ToString() { return "Point(" + X + "," + Y + ")"; }
}
