namespace Northwoods.Go;

/// <summary>
/// A width and a height.
/// </summary>
public struct Size {
  /// <summary>
  /// Create a size of the given width and height.
  /// </summary>
  public Size(double w, double h) { Width = w; Height = h; }

  /// <summary>
  /// Gets or sets the width.
  /// </summary>
  public double Width { get; set; }

  /// <summary>
  /// Gets or sets the height.
  /// </summary>
  public double Height { get; set; }

  /// <summary>
  /// True when both the width and the height are finite numbers.
  /// </summary>
  public bool IsReal() { return double.IsFinite(Width) && double.IsFinite(Height); }

  /// <summary>A size of 0 by 0.</summary>
  public static readonly Size ZeroSize = new Size(0, 0);
  /// <summary>A size of 6 by 6.</summary>
  public static readonly Size SixSize = new Size(6, 6);
  /// <summary>A size of 8 by 8.</summary>
  public static readonly Size EightSize = new Size(8, 8);
  /// <summary>An infinite size, for measuring without a limit.</summary>
  public static readonly Size InfiniteSize = new Size(double.PositiveInfinity, double.PositiveInfinity);

  /// <summary>
  /// Compares width and height; NaN compares equal to NaN.
  /// </summary>
  public static bool operator ==(Size a, Size b) { return a.Width.Equals(b.Width) && a.Height.Equals(b.Height); }

  /// <summary>
  /// The negation of ==.
  /// </summary>
  public static bool operator !=(Size a, Size b) { return !(a == b); }

  /// <inheritdoc />
  public override bool Equals(object obj) { return obj is Size s && this == s; }

  /// <inheritdoc />
  public override int GetHashCode() { return HashCode.Combine(Width, Height); }

  /// <inheritdoc />
  public override string ToString() { return "Size(" + Width + "," + Height + ")"; }
}
