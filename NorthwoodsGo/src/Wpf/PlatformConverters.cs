/*
 * Converts strings into Skia colors and WPF cursors. Color strings are parsed and then memoised in
 * a static dictionary. Cursor names are trimmed, lower-cased and looked up in a fixed table, and
 * unknown names give null.
 */
using System.Windows.Input;

using SkiaSharp;

namespace Northwoods.Go.Wpf;

/// <summary>
/// A static class representing Platform-specific converters of some basic properties.
/// </summary>
internal static class PlatformConverters {
  /// <summary>
  /// Keys are the exact input strings, because the default comparer is case-sensitive, so "Red" and
  /// "red" are cached separately.
  /// </summary>
  private static readonly Dictionary<string, SKColor> _ColorCache = new();
  public static SKColor StringToColor(string colorStr) {
    if (colorStr is not null && _ColorCache.TryGetValue(colorStr, out var value)) {
      return value;
    }
    // _ColorToRgba reports its result through the shared Colors._RGBA fields rather than a return
    // value, so those fields must be read right after this call.
    Colors._ColorToRgba(colorStr);

    // R, G and B are cast straight to bytes, while A is a fraction scaled by 255 and truncated;
    // for example, A = 0.5 gives (byte)127.5 = 127.
    var color = new SKColor((byte)Colors._RGBA.R, (byte)Colors._RGBA.G, (byte)Colors._RGBA.B, (byte)(Colors._RGBA.A * 255));
    // A null string is still converted but never cached, since null cannot be a dictionary key.
    if (colorStr is not null) {
      _ColorCache[colorStr] = color;
    }
    return color;
  }

  /// <summary>
  /// Keys are lower-case with no surrounding spaces, to match what StringToCursor passes in; the
  /// empty string maps to the arrow cursor.
  /// </summary>
  private static Dictionary<string, Cursor> _Cursors = new() {
    ["" ] = Cursors.Arrow,
    ["none"] = Cursors.None,
    ["help"] = Cursors.Help,
    ["pointer"] = Cursors.Hand,
    ["progress"] = Cursors.Wait,
    ["wait"] = Cursors.Wait,
    ["crosshair"] = Cursors.Cross,
    ["text"] = Cursors.IBeam,
    ["copy"] = Cursors.Arrow,  // no Cursors.Arrow+Cursors.Plus
    ["move"] = Cursors.SizeAll,
    ["all-scroll"] = Cursors.SizeAll,
    ["no-drop"] = Cursors.No,
    ["not-allowed"] = Cursors.No,
    ["col-resize"] = Cursors.SizeWE,
    ["row-resize"] = Cursors.SizeNS,
    ["n-resize"] = Cursors.SizeNS,
    ["s-resize"] = Cursors.SizeNS,
    ["ns-resize"] = Cursors.SizeNS,
    ["e-resize"] = Cursors.SizeWE,
    ["w-resize"] = Cursors.SizeWE,
    ["ew-resize"] = Cursors.SizeWE,
    ["nw-resize"] = Cursors.SizeNWSE,
    ["se-resize"] = Cursors.SizeNWSE,
    ["nwse-resize"] = Cursors.SizeNWSE,
    ["ne-resize"] = Cursors.SizeNESW,
    ["sw-resize"] = Cursors.SizeNESW,
    ["nesw-resize"] = Cursors.SizeNESW,
    ["appstarting"] = Cursors.AppStarting,
    ["arrow"] = Cursors.Arrow,
    ["cross"] = Cursors.Cross,
    ["hand"] = Cursors.Hand,
    ["ibeam"] = Cursors.IBeam,
    ["sizeall"] = Cursors.SizeAll,
    ["sizenorthsouth"] = Cursors.SizeNS,
    ["sizewesteast"] = Cursors.SizeWE,
    ["no"] = Cursors.No,
    ["uparrow"] = Cursors.UpArrow,
  };

  /// <summary>
  /// Parses a given cursor string, converting it to the proper <see cref="Cursor"/> used by the platform.
  /// </summary>
  /// <param name="cursorStr"></param>
  /// <returns></returns>
  public static Cursor? StringToCursor(string cursorStr) {
    // Normalising here lets " Help " and "HELP" both match "help"; a null argument throws at Trim.
    cursorStr = cursorStr.Trim().ToLowerInvariant();
    // When the name is not in the table, TryGetValue leaves cursor null, and the caller receives
    // that null.
    _Cursors.TryGetValue(cursorStr, out Cursor? cursor);
    return cursor;
  }
}
