using System.Globalization;
using System.Windows;

namespace Northwoods.Go {
  /// <summary>
  /// This value type describes margins, as for padding around content
  /// or spacing outside of a shape.
  /// </summary>
  /// <remarks>
  /// <para>
  /// You use it to update the <see cref="GraphObject.Margin"/>, the <see cref="Part.Padding"/>,
  /// and the <see cref="Panel.Padding"/> properties.
  /// </para>
  /// </remarks>
  /// <category>Value Type</category>
  public struct Margin {
    /// <summary>
    /// Create a margin with the same value for Bottom, Top, Left, and Right.
    /// </summary>
    /// <param name="s"></param>
    public Margin(double s = 0.0) { Top = Right = Bottom = Left = s; }
    /// <summary>
    /// Create a margin with Top == Bottom and Right = Left.
    /// </summary>
    /// <param name="tb"></param>
    /// <param name="rl"></param>
    public Margin(double tb, double rl) { Top = Bottom = tb; Right = Left = rl; }
    /// <summary>
    /// Create a margin with distinct Top, Right, Bottom, and Left.
    /// </summary>
    /// <param name="t"></param>
    /// <param name="r"></param>
    /// <param name="b"></param>
    /// <param name="l"></param>
    public Margin(double t, double r, double b, double l) { Top = t; Right = r; Bottom = b; Left = l; }
    /// <summary>
    /// Gets or sets the top margin.
    /// </summary>
    public double Top { get; set; }
    /// <summary>
    /// Gets or sets the right margin.
    /// </summary>
    public double Right { get; set; }
    /// <summary>
    /// Gets or sets the bottom margin.
    /// </summary>
    public double Bottom { get; set; }
    /// <summary>
    /// Gets or sets the left margin.
    /// </summary>
    public double Left { get; set; }

    internal static readonly Margin ZeroMargin = new Margin(0);
    internal static readonly Margin TwoMargin = new Margin(2);

    /// <summary>
    /// Parse a string as if it is a space-separated list of 1 to 4 numbers to create a <see cref="Margin"/>.
    /// </summary>
    /// <param name="str"></param>
    /// <returns></returns>
    /// <remarks>
    /// If there are no numbers, return a zero margin.
    /// Ignore numbers after the first four.
    /// </remarks>
    public static Margin Parse(string str) {
      // Null, empty or all-whitespace input gives a zero margin.
      if (string.IsNullOrWhiteSpace(str)) return default(Margin);
      // Only the space character separates numbers. Runs of spaces leave empty entries, which are
      // skipped below. A token that double.Parse cannot read throws FormatException.
      var ss = str.Split(' ');
      var ix = 0;
      var t = double.NaN;
      var r = double.NaN;
      var b = double.NaN;
      var l = double.NaN;
      foreach (var s in ss) {
        if (s == "") continue;
        // Fills Top, Right, Bottom and Left in order. The fourth number ends the loop, so later
        // tokens are never parsed.
        if (ix == 0) {
          t = double.Parse(s, CultureInfo.InvariantCulture);
          ix++;
        } else if (ix == 1) {
          r = double.Parse(s, CultureInfo.InvariantCulture);
          ix++;
        } else if (ix == 2) {
          b = double.Parse(s, CultureInfo.InvariantCulture);
          ix++;
        } else {
          l = double.Parse(s, CultureInfo.InvariantCulture);
          break;
        }
      }
      if (double.IsNaN(t)) return default(Margin); // no points at all
      if (double.IsNaN(r)) return new Margin(t); // just 1 number
      // Three numbers are treated as two: "1 2 3" gives Top = Bottom = 1 and Right = Left = 2.
      if (double.IsNaN(b) || double.IsNaN(l)) return new Margin(t, r); // just 2 numbers
      return new Margin(t, r, b, l);
    }

    /// <summary>
    /// Parse a string as if it is a space-separated list of 1 to 4 numbers to create a <see cref="Margin"/>.
    /// </summary>
    /// <remarks>
    /// If there are no numbers, return a zero margin.
    /// Ignore numbers after the first four.
    /// </remarks>
    public static object? Parse(object? str) {
      // A null argument gives a zero margin. A non-string argument throws InvalidCastException.
      return Parse((string?)str);
    }

    /// <summary>
    /// Stringify a <see cref="Margin"/> value as 4 space-separated numbers.
    /// </summary>
    /// <param name="val"></param>
    /// <returns></returns>
    public static string Stringify(Margin val) {
      // Invariant culture keeps the decimal separator a period, so Parse can read the result back.
      return val.Top.ToString(CultureInfo.InvariantCulture) + " " +
        val.Right.ToString(CultureInfo.InvariantCulture) + " " +
        val.Bottom.ToString(CultureInfo.InvariantCulture) + " " +
        val.Left.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Stringify a <see cref="Margin"/> value as 4 space-separated numbers.
    /// </summary>
    public static object? Stringify(object? marg) {
      // The argument must be a boxed Margin. Unboxing null throws.
      return Stringify((Margin)marg!);
    }

    /// <summary>
    /// Provides a string expression showing all four margin components.
    /// </summary>
    /// <param name="val">the <see cref="Margin"/> to stringify</param>
    /// <param name="digits">the number of digits after the decimal point, or a negative number for the default number</param>
    /// <returns>the string</returns>
    public static string StringifyFixed(Margin val, int digits) {
      // The invariant culture's default is 2 digits, so Margin(1.5) with digits -1 gives "1.50
      // 1.50 1.50 1.50".
      if (digits < 0) digits = NumberFormatInfo.InvariantInfo.NumberDecimalDigits;
      return val.Top.ToString($"F{digits}", CultureInfo.InvariantCulture) + " " +
        val.Right.ToString($"F{digits}", CultureInfo.InvariantCulture) + " " +
        val.Bottom.ToString($"F{digits}", CultureInfo.InvariantCulture) + " " +
        val.Left.ToString($"F{digits}", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Provides a string expression showing all four margin components, using a fixed precision.
    /// </summary>
    /// <param name="marg"></param>
    /// <returns>the string</returns>
    public static object? StringifyFixed(object? marg) {
      return StringifyFixed((Margin)marg!, 2);
    }

    /// <summary>
    /// Uses the current culture and commas. This text is for display and is not accepted by Parse.
    /// </summary>
    public override string ToString() {
      return "Margin(" + Top.ToString() + "," + Right.ToString() +
        "," + Bottom.ToString() + "," + Left.ToString() + ")";
    }

    /// <summary>
    /// Uses double ==, so a margin with a NaN side is never == to itself, whereas Equals treats NaN
    /// sides as equal.
    /// </summary>
    public static bool operator ==(Margin left, Margin right) {
      return left.Top == right.Top &&
              left.Right == right.Right &&
              left.Bottom == right.Bottom &&
              left.Left == right.Left;
    }

    public static bool operator !=(Margin left, Margin right) {
      return !(left == right);
    }

    public override bool Equals(object? obj) {
      if (obj is Margin) {
        var p = (Margin)obj;
        if (Top.Equals(p.Top))
          if (Right.Equals(p.Right))
            if (Bottom.Equals(p.Bottom))
              if (Left.Equals(p.Left))
                return true;
      }
      return false;
    }

    /// <summary>
    /// Does the same component-wise comparison as Equals(object), but against four separate values.
    /// </summary>
    public bool Equals(double t, double r, double b, double l) {
      if (Top.Equals(t))
        if (Right.Equals(r))
          if (Bottom.Equals(b))
            if (Left.Equals(l))
              return true;
      return false;
    }

    public bool EqualsApprox(Margin m) {
      return Geo.IsApprox(Top, m.Top) &&
          Geo.IsApprox(Right, m.Right) &&
          Geo.IsApprox(Bottom, m.Bottom) &&
          Geo.IsApprox(Left, m.Left);
    }

    public bool IsReal() {
      return Util.IsFinite(Top) && Util.IsFinite(Right) && Util.IsFinite(Bottom) && Util.IsFinite(Left);
    }

    /// <summary>
    /// Lets a number stand for a uniform margin: Margin m = 5 gives 5 on all four sides.
    /// </summary>
    public static implicit operator Margin(double d) { return new Margin(d); }
    public static implicit operator Margin(int d) { return new Margin(d); }

    /// <summary>
    /// Hashes the same four components that Equals compares, so equal margins hash equally.
    /// </summary>
    public override int GetHashCode() {
      var hashCode = 236697531;
      hashCode = hashCode * -1521134295 + Top.GetHashCode();
      hashCode = hashCode * -1521134295 + Right.GetHashCode();
      hashCode = hashCode * -1521134295 + Bottom.GetHashCode();
      hashCode = hashCode * -1521134295 + Left.GetHashCode();
      return hashCode;
    }
  }
}
