using System.Globalization;
using System.Reflection;
using SkiaSharp;

namespace Northwoods.Go;

/// <summary>
/// Color string helpers: parsing of CSS-like color strings ("red", "#F0A", "#FF00AA",
/// "#FF00AA80", "rgb(255, 0, 170)", "rgba(255, 0, 170, 0.5)", "hsl(320, 100%, 50%)",
/// "hsla(320, 100%, 50%, 0.5)", "transparent"), lightening, darkening, mixing and darkness.
/// </summary>
/// <remarks>
/// _ColorToRgba and _RgbaToHsla leave their results in the shared <see cref="_RGBA"/> and
/// <see cref="_HSLA"/>, which a caller reads before the next conversion. They are per thread, so
/// conversions on other threads do not overwrite them.
/// </remarks>
internal static class Colors {
  /// <summary>The result of _ColorToRgba: R, G, B from 0 to 255, A from 0 to 1.</summary>
  [ThreadStatic] internal static RGBAColor _RGBA;
  /// <summary>The result of _RgbaToHsla: H in degrees from 0 to 360, S and L in percent, A from 0 to 1.</summary>
  [ThreadStatic] internal static HSLAColor _HSLA;

  // CSS color names, from the names of SkiaSharp's SKColors (the same named colors), lowercase
  private static readonly Dictionary<string, SKColor> _Named = typeof(SKColors)
    .GetFields(BindingFlags.Public | BindingFlags.Static)
    .Where(f => f.FieldType == typeof(SKColor))
    .ToDictionary(f => f.Name.ToLowerInvariant(), f => (SKColor)f.GetValue(null)!);

  /// <summary>
  /// Parses a color string into <see cref="_RGBA"/>. A null or empty string gives transparent,
  /// any other string that is not a valid color gives opaque black.
  /// </summary>
  internal static void _ColorToRgba(string color) {
    if (string.IsNullOrEmpty(color)) { _RGBA = new RGBAColor(); return; }
    if (!TryParse(color, out _RGBA)) _RGBA = new RGBAColor { A = 1 };
  }

  /// <summary>
  /// Converts <see cref="_RGBA"/> into <see cref="_HSLA"/>.
  /// </summary>
  internal static void _RgbaToHsla() {
    var r = _RGBA.R / 255;
    var g = _RGBA.G / 255;
    var b = _RGBA.B / 255;
    var max = Math.Max(r, Math.Max(g, b));
    var min = Math.Min(r, Math.Min(g, b));
    var l = (max + min) / 2;
    double h = 0, s = 0;
    var d = max - min;
    if (d > 0) {
      s = l > 0.5 ? d / (2 - max - min) : d / (max + min);
      if (max == r) h = (g - b) / d + (g < b ? 6 : 0);
      else if (max == g) h = (b - r) / d + 2;
      else h = (r - g) / d + 4;
      h *= 60;
    }
    _HSLA = new HSLAColor { H = h, S = s * 100, L = l * 100, A = _RGBA.A };
  }

  /// <summary>
  /// Returns a random opaque color "#RRGGBB" whose components lie from min to max.
  /// </summary>
  public static string RandomColor(int min = 128, int max = 255) {
    int C() => Random.Shared.Next(min, max + 1);
    return "#" + C().ToString("X2") + C().ToString("X2") + C().ToString("X2");
  }

  /// <summary>
  /// True when the string is a color name, "#" with 3, 4, 6 or 8 hex digits, or an rgb(a) or hsl(a) form.
  /// </summary>
  public static bool IsValidColor(string color) { return TryParse(color, out _); }

  /// <summary>
  /// Returns the color moved toward white by the fraction (0 no change, 1 white), interpolated in
  /// the given color space, as "#RRGGBBAA".
  /// </summary>
  public static string Lighten(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch) {
    return Interpolate(color, fraction, 1, mode);
  }

  /// <summary>
  /// Returns the color moved toward black by the fraction (0 no change, 1 black), interpolated in
  /// the given color space, as "#RRGGBBAA".
  /// </summary>
  public static string Darken(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch) {
    return Interpolate(color, fraction, 0, mode);
  }

  /// <summary>
  /// Returns color1 mixed with color2: fraction 0 gives color1, 1 gives color2; as "#RRGGBBAA".
  /// </summary>
  public static string Mix(string color1, string color2, double fraction) {
    _ColorToRgba(color1);
    var c1 = _RGBA;
    _ColorToRgba(color2);
    var c2 = _RGBA;
    double M(double a, double b) => a + (b - a) * fraction;
    return ToHex(new RGBAColor { R = M(c1.R, c2.R), G = M(c1.G, c2.G), B = M(c1.B, c2.B), A = M(c1.A, c2.A) });
  }

  /// <summary>
  /// True when the color's luminance (0.299 R + 0.587 G + 0.114 B, from 0 to 255) is below 111.
  /// </summary>
  public static bool IsDark(string color) {
    _ColorToRgba(color);
    return 0.299 * _RGBA.R + 0.587 * _RGBA.G + 0.114 * _RGBA.B < 111;
  }

  // Moves the lightness a fraction of the way to target (1 white, 0 black) in the given color
  // space, and in Lab and Oklch the chroma as far toward none (HSL keeps the saturation); alpha is kept.
  private static string Interpolate(string color, double fraction, double target, ColorSpace mode) {
    _ColorToRgba(color);
    var c = _RGBA;
    double T(double v, double to) => v + (to - v) * fraction;
    if (mode == ColorSpace.HSL) {
      _RgbaToHsla();
      var hsl = _HSLA;
      c = HslToRgba(hsl.H, hsl.S / 100, T(hsl.L / 100, target), c.A);
    } else {
      double r = ToLinear(c.R), g = ToLinear(c.G), b = ToLinear(c.B);
      if (mode == ColorSpace.Lab) {
        // CIE Lab (D65): L from 0 to 100
        double x = (0.4124 * r + 0.3576 * g + 0.1805 * b) / 0.95047;
        double y = 0.2126 * r + 0.7152 * g + 0.0722 * b;
        double z = (0.0193 * r + 0.1192 * g + 0.9505 * b) / 1.08883;
        double fx = LabF(x), fy = LabF(y), fz = LabF(z);
        double L = T(116 * fy - 16, target * 100), A = T(500 * (fx - fy), 0), B = T(200 * (fy - fz), 0);
        fy = (L + 16) / 116; fx = fy + A / 500; fz = fy - B / 200;
        x = LabFInv(fx) * 0.95047; y = LabFInv(fy); z = LabFInv(fz) * 1.08883;
        r = 3.2406 * x - 1.5372 * y - 0.4986 * z;
        g = -0.9689 * x + 1.8758 * y + 0.0415 * z;
        b = 0.0557 * x - 0.2040 * y + 1.0570 * z;
      } else {
        // Oklab, the rectangular form of Oklch: L from 0 to 1
        double l = Math.Cbrt(0.4122214708 * r + 0.5363325363 * g + 0.0514459929 * b);
        double m = Math.Cbrt(0.2119034982 * r + 0.6806995451 * g + 0.1073969566 * b);
        double s = Math.Cbrt(0.0883024619 * r + 0.2817188376 * g + 0.6299787005 * b);
        double L = T(0.2104542553 * l + 0.7936177850 * m - 0.0040720468 * s, target);
        double A = T(1.9779984951 * l - 2.4285922050 * m + 0.4505937099 * s, 0);
        double B = T(0.0259040371 * l + 0.7827717662 * m - 0.8086757660 * s, 0);
        l = Math.Pow(L + 0.3963377774 * A + 0.2158037573 * B, 3);
        m = Math.Pow(L - 0.1055613458 * A - 0.0638541728 * B, 3);
        s = Math.Pow(L - 0.0894841775 * A - 1.2914855480 * B, 3);
        r = 4.0767416621 * l - 3.3077115913 * m + 0.2309699292 * s;
        g = -1.2684380046 * l + 2.6097574011 * m - 0.3413193965 * s;
        b = -0.0041960863 * l - 0.7034186147 * m + 1.7076147010 * s;
      }
      c = new RGBAColor { R = FromLinear(r), G = FromLinear(g), B = FromLinear(b), A = c.A };
    }
    return ToHex(c);
  }

  private static double LabF(double t) { return t > 216.0 / 24389 ? Math.Cbrt(t) : (24389.0 / 27 * t + 16) / 116; }
  private static double LabFInv(double t) { return t * t * t > 216.0 / 24389 ? t * t * t : (116 * t - 16) / (24389.0 / 27); }

  private static double ToLinear(double c) {
    c /= 255;
    return c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
  }

  private static double FromLinear(double c) {
    c = Math.Clamp(c, 0, 1);
    return 255 * (c <= 0.0031308 ? c * 12.92 : 1.055 * Math.Pow(c, 1 / 2.4) - 0.055);
  }

  private static RGBAColor HslToRgba(double h, double s, double l, double a) {
    double q = l < 0.5 ? l * (1 + s) : l + s - l * s;
    double p = 2 * l - q;
    double Hue(double t) {
      t = ((t % 1) + 1) % 1;
      if (t < 1.0 / 6) return p + (q - p) * 6 * t;
      if (t < 0.5) return q;
      if (t < 2.0 / 3) return p + (q - p) * (2.0 / 3 - t) * 6;
      return p;
    }
    h /= 360;
    return new RGBAColor { R = 255 * Hue(h + 1.0 / 3), G = 255 * Hue(h), B = 255 * Hue(h - 1.0 / 3), A = a };
  }

  private static string ToHex(RGBAColor c) {
    static string X(double v, double scale) => ((int)Math.Round(Math.Clamp(v, 0, scale) / scale * 255)).ToString("X2");
    return "#" + X(c.R, 255) + X(c.G, 255) + X(c.B, 255) + X(c.A, 1);
  }

  private static bool TryParse(string color, out RGBAColor c) {
    c = new RGBAColor();
    if (string.IsNullOrWhiteSpace(color)) return false;
    var str = color.Trim().ToLowerInvariant();
    if (str[0] == '#') {
      var hex = str.Substring(1);
      if (!hex.All(Uri.IsHexDigit)) return false;
      if (hex.Length == 3 || hex.Length == 4) hex = string.Concat(hex.Select(ch => new string(ch, 2)));
      if (hex.Length != 6 && hex.Length != 8) return false;
      int H(int i) => Convert.ToInt32(hex.Substring(i, 2), 16);
      c = new RGBAColor { R = H(0), G = H(2), B = H(4), A = hex.Length == 8 ? H(6) / 255.0 : 1 };
      return true;
    }
    var open = str.IndexOf('(');
    if (open > 0 && str.EndsWith(")")) {
      var fn = str.Substring(0, open).Trim();
      var args = str.Substring(open + 1, str.Length - open - 2).Split(new[] { ',', ' ', '/' }, StringSplitOptions.RemoveEmptyEntries);
      if (args.Length < 3 || args.Length > 4) return false;
      var v = new double[4];
      var pct = new bool[4];
      for (int i = 0; i < args.Length; i++) {
        var a = args[i];
        if (i == 0 && a.EndsWith("deg")) a = a.Substring(0, a.Length - 3);
        pct[i] = a.EndsWith("%");
        if (pct[i]) a = a.Substring(0, a.Length - 1);
        if (!double.TryParse(a, NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return false;
      }
      var alpha = args.Length == 4 ? Math.Clamp(pct[3] ? v[3] / 100 : v[3], 0, 1) : 1;
      if (fn == "rgb" || fn == "rgba") {
        double C(int i) => Math.Clamp(pct[i] ? v[i] * 2.55 : v[i], 0, 255);
        c = new RGBAColor { R = C(0), G = C(1), B = C(2), A = alpha };
        return true;
      }
      if (fn == "hsl" || fn == "hsla") {
        c = HslToRgba(v[0], Math.Clamp(v[1] / 100, 0, 1), Math.Clamp(v[2] / 100, 0, 1), alpha);
        return true;
      }
      return false;
    }
    if (_Named.TryGetValue(str, out var sk)) {
      c = new RGBAColor { R = sk.Red, G = sk.Green, B = sk.Blue, A = sk.Alpha / 255.0 };
      return true;
    }
    return false;
  }
}
