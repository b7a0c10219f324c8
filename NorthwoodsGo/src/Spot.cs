namespace Northwoods.Go;

/// <summary>
/// A spot names a point relative to a rectangle: X and Y are fractions of its width and height
/// (0,0 is the top-left corner, 1,1 the bottom-right) and OffsetX and OffsetY are added after.
/// </summary>
/// <remarks>
/// <para>
/// A specific spot has X and Y numbers (<see cref="IsSpot"/>). The other spots have NaN X and Y
/// (<see cref="IsNoSpot"/>): <see cref="None"/>; <see cref="Default"/>, meaning "use whatever
/// default applies"; and the side spots (<see cref="IsSide"/>), whose OffsetY holds side flags:
/// Top 1, Left 2, Right 4, Bottom 8, combined with | for several sides.
/// </para>
/// <para>
/// default(Spot) is <see cref="Default"/>, so an unset Spot field means Default and
/// <c>spot.IsDefault()</c> tells whether a spot is Default.
/// </para>
/// </remarks>
public struct Spot {
  // false only in default(Spot), which is Spot.Default: then X and Y read as NaN
  private bool _Set;
  private double _X;
  private double _Y;

  /// <summary>
  /// Create a spot at the fractions x, y of a rectangle, moved by offx, offy.
  /// </summary>
  public Spot(double x, double y, double offx, double offy) {
    _Set = true;
    _X = x;
    _Y = y;
    OffsetX = offx;
    OffsetY = offy;
  }

  /// <summary>
  /// Gets or sets the fraction of the width; NaN when this is not a specific spot.
  /// </summary>
  public double X {
    get { return _Set ? _X : double.NaN; }
    set { if (!_Set) { _Set = true; _Y = double.NaN; } _X = value; }
  }

  /// <summary>
  /// Gets or sets the fraction of the height; NaN when this is not a specific spot.
  /// </summary>
  public double Y {
    get { return _Set ? _Y : double.NaN; }
    set { if (!_Set) { _Set = true; _X = double.NaN; } _Y = value; }
  }

  /// <summary>
  /// Gets or sets the distance added along X after the fraction is applied.
  /// </summary>
  public double OffsetX { get; set; }

  /// <summary>
  /// Gets or sets the distance added along Y after the fraction is applied; for a side spot, its side flags.
  /// </summary>
  public double OffsetY { get; set; }

  /// <summary>
  /// True when X and Y are numbers, so that the spot names one point of a rectangle.
  /// </summary>
  public bool IsSpot() { return !double.IsNaN(X) && !double.IsNaN(Y); }

  /// <summary>
  /// True when this is not a specific spot: None, Default or a side spot.
  /// </summary>
  public bool IsNoSpot() { return double.IsNaN(X) || double.IsNaN(Y); }

  /// <summary>
  /// True when this is a side spot, naming one or more sides of a rectangle.
  /// </summary>
  public bool IsSide() { return _Set && double.IsNaN(_X) && double.IsNaN(_Y) && OffsetY > 0; }

  /// <summary>
  /// True when this side spot includes any of the sides of the given side spot.
  /// </summary>
  public bool IncludesSide(Spot side) {
    if (!IsSide() || !side.IsSide()) return false;
    return ((int)OffsetY & (int)side.OffsetY) != 0;
  }

  /// <summary>Not a spot at all.</summary>
  public static readonly Spot None = new Spot(double.NaN, double.NaN, 0, 0);
  /// <summary>Whatever default applies where the spot is used; equal to default(Spot).</summary>
  public static readonly Spot Default = default(Spot);
  /// <summary>The center, 0.5, 0.5.</summary>
  public static readonly Spot Center = new Spot(0.5, 0.5, 0, 0);
  /// <summary>The top-left corner, 0, 0.</summary>
  public static readonly Spot TopLeft = new Spot(0, 0, 0, 0);
  /// <summary>The top-right corner, 1, 0.</summary>
  public static readonly Spot TopRight = new Spot(1, 0, 0, 0);
  /// <summary>The bottom-left corner, 0, 1.</summary>
  public static readonly Spot BottomLeft = new Spot(0, 1, 0, 0);
  /// <summary>The bottom-right corner, 1, 1.</summary>
  public static readonly Spot BottomRight = new Spot(1, 1, 0, 0);
  /// <summary>The middle of the top side, 0.5, 0.</summary>
  public static readonly Spot Top = new Spot(0.5, 0, 0, 0);
  /// <summary>The middle of the bottom side, 0.5, 1.</summary>
  public static readonly Spot Bottom = new Spot(0.5, 1, 0, 0);
  /// <summary>Anywhere along the left side.</summary>
  public static readonly Spot LeftSide = new Spot(double.NaN, double.NaN, 0, 2);
  /// <summary>Anywhere along the right side.</summary>
  public static readonly Spot RightSide = new Spot(double.NaN, double.NaN, 0, 4);
  /// <summary>Anywhere along the top side.</summary>
  public static readonly Spot TopSide = new Spot(double.NaN, double.NaN, 0, 1);
  /// <summary>Anywhere along the bottom side.</summary>
  public static readonly Spot BottomSide = new Spot(double.NaN, double.NaN, 0, 8);
  // the corners of the square inscribed in an ellipse filling the rectangle: 0.5 -+ 0.5 * cos(45)
  internal static readonly Spot GeneratorEllipseSpot1 = new Spot(0.5 - Math.Sqrt(2) / 4, 0.5 - Math.Sqrt(2) / 4, 0, 0);
  internal static readonly Spot GeneratorEllipseSpot2 = new Spot(0.5 + Math.Sqrt(2) / 4, 0.5 + Math.Sqrt(2) / 4, 0, 0);

  /// <summary>
  /// Compares all four numbers, NaN equal to NaN, and tells Default from None.
  /// </summary>
  public static bool operator ==(Spot a, Spot b) {
    return a._Set == b._Set && a.X.Equals(b.X) && a.Y.Equals(b.Y) && a.OffsetX.Equals(b.OffsetX) && a.OffsetY.Equals(b.OffsetY);
  }

  /// <summary>
  /// The negation of ==.
  /// </summary>
  public static bool operator !=(Spot a, Spot b) { return !(a == b); }

  /// <inheritdoc />
  public override bool Equals(object obj) { return obj is Spot s && this == s; }

  /// <inheritdoc />
  public override int GetHashCode() { return HashCode.Combine(_Set, X, Y, OffsetX, OffsetY); }

  /// <inheritdoc />
  public override string ToString() {
    if (!_Set) return "Spot.Default";
    if (IsSide()) return "Spot.Side(" + OffsetY + ")";
    if (IsNoSpot()) return "Spot.None";
    return "Spot(" + X + "," + Y + "," + OffsetX + "," + OffsetY + ")";
  }
}
