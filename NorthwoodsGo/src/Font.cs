/*
 * Font describes a text font as an immutable family, size, unit, style and weight, and lazily
 * builds a SkiaSharp SKFont or a WPF Typeface from those values when they are first requested.
 * Typeface lookup goes through two static caches, so fonts that share a family and style reuse one
 * SKTypeface. A family ending in ".ttf" is first sought as a byte array in
 * Diagram.ResourceManager, then as a manifest resource of the entry assembly, and only then among
 * system fonts. Parse and Stringify convert to and from a semicolon-separated string, which the
 * JSON converter uses, and equality compares all five values.
 */
using SkiaSharp;
using System;
using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Controls;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.IO;
using System.Reflection;

namespace Northwoods.Go {
  [JsonConverter(typeof(FontJsonConverter))]
  public class Font {

    // Cache SKFontStyle objects
    private static readonly Dictionary<(SKFontStyleWeight weight, SKFontStyleWidth width, SKFontStyleSlant slant), SKFontStyle> _FontStyleCache = new Dictionary<(SKFontStyleWeight, SKFontStyleWidth, SKFontStyleSlant), SKFontStyle>();
    // Cache SKTypeface objects, indexed by SKFontStyle object
    private static readonly Dictionary<(string family, SKFontStyle style), SKTypeface> _TypefaceCache = new Dictionary<(string, SKFontStyle), SKTypeface>();

    // we assume that most of the time we'll just be using SkiaSharp font creation routines, instead of using any WPF Typeface
    // caching of SKFont object for measuring and drawing with Skia
    internal SKFont SkFont {
      get {
        if (_SkFont == null)
          _SkFont = new SKFont { Typeface = _GetTypeface(), Size = Unit == FontUnit.Point ? this.Size * 96 / 72 : this.Size, Subpixel = true };
        return _SkFont;
      }
    }
    private SKTypeface _GetTypeface() {
      // assume that fontFamily is system installed
      SKFontStyleWeight skWeight;
      // Only Light and Bold have their own Skia weight; any other weight, Regular included,
      // becomes Normal.
      switch (Weight) {
        case FontWeight.Light: skWeight = SKFontStyleWeight.Light; break;
        case FontWeight.Bold: skWeight = SKFontStyleWeight.Bold; break;
        default: skWeight = SKFontStyleWeight.Normal; break;
      }

      var skWidth = SKFontStyleWidth.Normal;

      var skSlant = IsItalic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;

      // Each weight, width and slant combination gets a single SKFontStyle object, and that object
      // is then part of the typeface cache key.
      if (!_FontStyleCache.TryGetValue((skWeight, skWidth, skSlant), out var skStyle)) {
        skStyle = new SKFontStyle(skWeight, skWidth, skSlant);
        _FontStyleCache.Add((skWeight, skWidth, skSlant), skStyle);
      }

      if (!_TypefaceCache.TryGetValue((Family, skStyle), out var typeface)) {
        if (Family.EndsWith(".ttf")) {
          // try to load from a resource in project's Properties/Resources.resx if one exists
          if (Diagram.ResourceManager != null) {
            try {
              // The resource name is the family without its extension, so "Icons.ttf" is looked up
              // as "Icons". Any exception here is swallowed so that the manifest lookup still
              // runs.
              var name = Family.Substring(0, Family.Length - 4); // strip TTF
              var bytes = Diagram.ResourceManager.GetObject(name, CultureInfo.CurrentCulture) as byte[];
              if (bytes != null) {
                using (var stream = new MemoryStream(bytes))
                  typeface = SKTypeface.FromStream(stream);
              }
            }
            catch { }
          }
          // else try to load from a manifest file
          if (typeface == null) {
            try {
              var assembly = Assembly.GetEntryAssembly();
              // The manifest resource name is the entry assembly's name, a dot, and the full
              // family, for example "MyApp.Icons.ttf".
              using (var stream = assembly.GetManifestResourceStream($"{assembly.GetName().Name}.{Family}"))
                if (stream != null)
                  typeface = SKTypeface.FromStream(stream);
            }
            catch {
              Trace.Warn($"Failed to load embedded font: {Family}.");
            }
          }
        }
        if (typeface == null) {
          // This is the fallback for all families, including a ".ttf" family that neither resource
          // lookup found. In debug mode, a warning is traced when Skia returns a different family,
          // which means it substituted another font.
          typeface = SKTypeface.FromFamilyName(Family, skStyle);
          if (Diagram.Debug && typeface.FamilyName != Family)
            Trace.Warn($"Unable to find font: {Family}.");
        }
        // Whatever typeface was obtained, a substitute included, is cached, so later fonts with
        // the same family and style skip all the loading steps.
        _TypefaceCache.Add((Family, skStyle), typeface);
      }

      return typeface;
    }

    private Typeface _SysFont;
    private SKFont _SkFont;

    // we'll only create these if they're needed
    internal Typeface SysFont {
      get {
        if (_SysFont == null) {
          // only support bold, normal, or light weight
          System.Windows.FontWeight weight = System.Windows.FontWeights.Normal;
          if (Weight == FontWeight.Bold) {
            weight = System.Windows.FontWeights.Bold;
          }
          else if (Weight == FontWeight.Light) {
            weight = System.Windows.FontWeights.Light;
          }
          // only support upright (normal) vs. italic
          System.Windows.FontStyle style = System.Windows.FontStyles.Normal;
          if (IsItalic) {
            style = System.Windows.FontStyles.Italic;
          }
          // The WPF typeface uses the same three-way weight mapping as Skia, with stretch fixed at
          // Normal.
          _SysFont = new Typeface(new System.Windows.Media.FontFamily(Family), style, weight, FontStretches.Normal);
        }
        return _SysFont;
      }
    }

    /// <summary>
    /// These are the defaults for the parameterless constructor and for any constructor that omits
    /// a value.
    /// </summary>
    public string Family { get; } = "Segoe UI";
    public float Size { get; } = 13;
    public FontWeight Weight { get; } = FontWeight.Regular;

    internal Font(Typeface font) {
    }

    public Font() {
    }

    public Font(string family, float size) {
      Family = family;
      Size = size;
    }

    public Font(string family, float size, FontUnit unit) {
      Family = family;
      Size = size;
      Unit = unit;
    }

    public Font(string family, float size, FontStyle style) {
      Family = family;
      Size = size;
      Style = style;
    }

    public Font(string family, float size, FontWeight weight) {
      Family = family;
      Size = size;
      Weight = weight;
    }

    public Font(string family, float size, FontStyle style, FontUnit unit) {
      Family = family;
      Size = size;
      Style = style;
      Unit = unit;
    }

    public Font(string family, float size, FontWeight weight, FontUnit unit) {
      Family = family;
      Size = size;
      Weight = weight;
      Unit = unit;
    }

    public Font(string family, float size, FontStyle style, FontWeight weight) {
      Family = family;
      Size = size;
      Style = style;
      Weight = weight;
    }

    public Font(string family, float size, FontStyle style, FontUnit unit, FontWeight weight) {
      Family = family;
      Size = size;
      Style = style;
      Unit = unit;
      Weight = weight;
    }

    /// <summary>
    /// Unit is left at the enum's default value unless a constructor sets it, and SkFont converts
    /// the size only when it is Point.
    /// </summary>
    public FontUnit Unit { get; }


    public FontStyle Style {
      get;
    }

    public bool IsItalic {
      // Style is tested as a bit mask, so any style value with the Italic bit set counts as
      // italic.
      get { return (Style & FontStyle.Italic) == FontStyle.Italic; }
    }

    public static Font Parse(string str) {
      if (string.IsNullOrWhiteSpace(str)) {
        return new Font();
      }
      // The string must have the order Stringify writes: family;size;unit;style;weight. A null or
      // whitespace string yields the default font. Fewer than five parts, or names that are not
      // enum members, throw an exception.
      string[] tval = str.Split(';');
      var tfamily = tval[0];
      // An invariant culture is used so that the decimal separator matches the one Stringify
      // writes.
      var tsize = float.Parse(tval[1], CultureInfo.InvariantCulture);
      var tunit = (FontUnit)Enum.Parse(typeof(FontUnit), tval[2]);
      var tstyle = (FontStyle)Enum.Parse(typeof(FontStyle), tval[3]);
      var tweight = (FontWeight)Enum.Parse(typeof(FontWeight), tval[4]);
      return new Font(tfamily, tsize, tstyle, tunit, tweight);
    }

    public static object Parse(object str) {
      return Parse((string)str);
    }

    public static string Stringify(Font val) {
      // Enum members are written by name, which is the form Enum.Parse reads back in Parse.
      return val.Family + ";" + val.Size.ToString(CultureInfo.InvariantCulture) + ";" + val.Unit.ToString() + ";" + val.Style.ToString() + ";" + val.Weight.ToString();
    }

    public static object Stringify(object pt) {
      return Stringify((Font)pt);
    }

    public override string ToString() {
      return "Font(" + Stringify(this) + ")";
    }

    public static bool operator ==(Font left, Font right) {
      if (ReferenceEquals(left, right)) return true;
      if (left is null || right is null) return false;
      // implement structural equality
      if (left.Family == right.Family && left.Size.Equals(right.Size) && left.Unit == right.Unit && left.Style == right.Style && left.Weight == right.Weight) return true;
      return false;
    }

    public static bool operator !=(Font left, Font right) {
      return !(left == right);
    }

    public override bool Equals(object obj) {
      return obj is Font other && this == other;
    }

    public override int GetHashCode() {
      // The hash is combined from the same five values that equality compares, so equal fonts
      // always produce the same hash.
      int hashCode = 1402150341;
      hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(Family);
      hashCode = hashCode * -1521134295 + Size.GetHashCode();
      hashCode = hashCode * -1521134295 + Unit.GetHashCode();
      hashCode = hashCode * -1521134295 + Style.GetHashCode();
      hashCode = hashCode * -1521134295 + Weight.GetHashCode();
      return hashCode;
    }
  }

  internal class FontJsonConverter : JsonConverter<Font> {
    public override Font Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
      // The JSON value is a single string token in Stringify's format.
      return Font.Parse(reader.GetString());
    }

    public override void Write(Utf8JsonWriter writer, Font value, JsonSerializerOptions options) {
      writer.WriteStringValue(Font.Stringify(value));
    }
  }
}
