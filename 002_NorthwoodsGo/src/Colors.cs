using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

internal static class Colors {
  internal static RGBAColor _RGBA;
  internal static HSLAColor _HSLA;
  internal static void _ColorToRgba(string color) { throw new NotImplementedException(); }
  internal static void _RgbaToHsla() { throw new NotImplementedException(); }
  public static string RandomColor(int min = 128, int max = 255) { throw new NotImplementedException(); }
  public static bool IsValidColor(string color) { throw new NotImplementedException(); }
  public static string Lighten(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch) { throw new NotImplementedException(); }
  public static string Darken(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch) { throw new NotImplementedException(); }
  public static string Mix(string color1, string color2, double fraction) { throw new NotImplementedException(); }
  public static bool IsDark(string color) { throw new NotImplementedException(); }
}
