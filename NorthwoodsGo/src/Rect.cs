namespace Northwoods.Go;

/// <summary>
/// A rectangle given by the X and Y of its top-left corner, a Width and a Height.
/// </summary>
/// <remarks>
/// The methods that compute a new rectangle return it and leave this one unchanged.
/// A rectangle is real when all four numbers are finite; <see cref="NoRect"/> is not.
/// </remarks>
public struct Rect {
  /// <summary>
  /// Create a rectangle from its top-left corner and its size.
  /// </summary>
  public Rect(double x, double y, double w, double h) { X = x; Y = y; Width = w; Height = h; }

  /// <summary>
  /// Create the smallest rectangle that holds both points.
  /// </summary>
  public Rect(Point p1, Point p2) {
    X = Math.Min(p1.X, p2.X);
    Y = Math.Min(p1.Y, p2.Y);
    Width = Math.Abs(p1.X - p2.X);
    Height = Math.Abs(p1.Y - p2.Y);
  }

  /// <summary>Gets or sets the left edge.</summary>
  public double X { get; set; }
  /// <summary>Gets or sets the top edge.</summary>
  public double Y { get; set; }
  /// <summary>Gets or sets the width.</summary>
  public double Width { get; set; }
  /// <summary>Gets or sets the height.</summary>
  public double Height { get; set; }
  /// <summary>Gets the left edge, the same as X.</summary>
  public double Left { get { return X; } }
  /// <summary>Gets the top edge, the same as Y.</summary>
  public double Top { get { return Y; } }
  /// <summary>Gets X plus Width.</summary>
  public double Right { get { return X + Width; } }
  /// <summary>Gets Y plus Height.</summary>
  public double Bottom { get { return Y + Height; } }
  /// <summary>Gets the center point.</summary>
  public Point Center { get { return new Point(X + Width / 2, Y + Height / 2); } }
  /// <summary>Gets the X of the center.</summary>
  public double CenterX { get { return X + Width / 2; } }
  /// <summary>Gets the Y of the center.</summary>
  public double CenterY { get { return Y + Height / 2; } }

  /// <summary>
  /// A rectangle of NaNs, meaning "no rectangle"; it is not real.
  /// </summary>
  public static readonly Rect NoRect = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);

  // tolerances of EqualsApprox and EqualsApproxClose
  internal static bool Approx(double a, double b) { return a == b || Math.Abs(a - b) < 1e-6; }
  internal static bool ApproxClose(double a, double b) { return a == b || Math.Abs(a - b) < 0.01; }

  /// <summary>
  /// True when X, Y, Width and Height are all finite numbers.
  /// </summary>
  public bool IsReal() {
    return double.IsFinite(X) && double.IsFinite(Y) && double.IsFinite(Width) && double.IsFinite(Height);
  }

  /// <summary>
  /// True when each number is within a millionth of the other rectangle's.
  /// </summary>
  public bool EqualsApprox(Rect r) {
    return Approx(X, r.X) && Approx(Y, r.Y) && Approx(Width, r.Width) && Approx(Height, r.Height);
  }

  /// <summary>
  /// True when each number is within a hundredth of the other rectangle's: a coarser test than EqualsApprox.
  /// </summary>
  public bool EqualsApproxClose(Rect r) {
    return ApproxClose(X, r.X) && ApproxClose(Y, r.Y) && ApproxClose(Width, r.Width) && ApproxClose(Height, r.Height);
  }

  /// <summary>
  /// True when the two rectangles overlap or touch.
  /// </summary>
  public bool Intersects(Rect r) {
    return r.X <= X + Width && X <= r.X + r.Width && r.Y <= Y + Height && Y <= r.Y + r.Height;
  }

  /// <summary>
  /// True when the point lies inside this rectangle or on its edge.
  /// </summary>
  public bool Contains(Point p) {
    return X <= p.X && p.X <= X + Width && Y <= p.Y && p.Y <= Y + Height;
  }

  /// <summary>
  /// True when the given rectangle lies wholly inside this one.
  /// </summary>
  public bool Contains(Rect r) {
    return Contains(X, Y, Width, Height, r.X, r.Y, r.Width, r.Height);
  }

  /// <summary>
  /// True when the rectangle x, y, w, h lies wholly inside the rectangle rx, ry, rw, rh.
  /// </summary>
  public static bool Contains(double rx, double ry, double rw, double rh, double x, double y, double w, double h) {
    return rx <= x && x + w <= rx + rw && ry <= y && y + h <= ry + rh;
  }

  /// <summary>
  /// Returns the smallest rectangle holding this one and the given one. A rectangle that is not
  /// real is ignored, so the union of NoRect and r is r.
  /// </summary>
  public Rect Union(Rect r) {
    if (!r.IsReal()) return this;
    if (!IsReal()) return r;
    return UnionNoCheck(r.X, r.Y, r.Width, r.Height);
  }

  /// <summary>
  /// Returns the smallest rectangle holding this one and the point. A point that is not real is
  /// ignored; a rectangle that is not real gives an empty rectangle at the point.
  /// </summary>
  public Rect Union(Point p) {
    if (!p.IsReal()) return this;
    if (!IsReal()) return new Rect(p.X, p.Y, 0, 0);
    return UnionNoCheck(p.X, p.Y, 0, 0);
  }

  /// <summary>
  /// Returns the smallest rectangle holding this one and x, y, w, h, without checking either is real.
  /// </summary>
  public Rect UnionNoCheck(double x, double y, double w, double h) {
    var l = Math.Min(X, x);
    var t = Math.Min(Y, y);
    var r = Math.Max(X + Width, x + w);
    var b = Math.Max(Y + Height, y + h);
    return new Rect(l, t, r - l, b - t);
  }

  /// <summary>
  /// Returns this rectangle grown by w on the left and right and by h on the top and bottom.
  /// </summary>
  public Rect Inflate(double w, double h) {
    return new Rect(X - w, Y - h, Width + 2 * w, Height + 2 * h);
  }

  /// <summary>
  /// Returns this rectangle grown on each side by that side of the margin.
  /// </summary>
  public Rect Inflate(Margin m) {
    return new Rect(X - m.Left, Y - m.Top, Width + m.Left + m.Right, Height + m.Top + m.Bottom);
  }

  /// <summary>
  /// Returns this rectangle shrunk on each side by that side of the margin; the size does not go below zero.
  /// </summary>
  public Rect Deflate(Margin m) {
    return new Rect(X + m.Left, Y + m.Top, Math.Max(0, Width - m.Left - m.Right), Math.Max(0, Height - m.Top - m.Bottom));
  }

  /// <summary>
  /// Converts to a WPF rectangle, for drawing into WPF.
  /// </summary>
  public static implicit operator System.Windows.Rect(Rect r) {
    return new System.Windows.Rect(r.X, r.Y, r.Width, r.Height);
  }

  /// <summary>
  /// Compares the four numbers; NaN compares equal to NaN, so NoRect == NoRect.
  /// </summary>
  public static bool operator ==(Rect a, Rect b) {
    return a.X.Equals(b.X) && a.Y.Equals(b.Y) && a.Width.Equals(b.Width) && a.Height.Equals(b.Height);
  }

  /// <summary>
  /// The negation of ==.
  /// </summary>
  public static bool operator !=(Rect a, Rect b) { return !(a == b); }

  /// <inheritdoc />
  public override bool Equals(object obj) { return obj is Rect r && this == r; }

  /// <inheritdoc />
  public override int GetHashCode() { return HashCode.Combine(X, Y, Width, Height); }

  /// <inheritdoc />
  public override string ToString() { return "Rect(" + X + "," + Y + "," + Width + "," + Height + ")"; }
}
