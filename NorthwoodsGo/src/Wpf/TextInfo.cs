using SkiaSharp;

namespace Northwoods.Go.Wpf;

/// <summary>
/// A structure for efficiently measuring a block of Text.
/// </summary>
internal class TextInfo : ITextInfo {
  /// <summary>
  /// Stays unset until SetFont is called. GetFont returns null before then, despite its non-null
  /// type.
  /// </summary>
  private Font _Font;

  /// <summary>
  /// Calls <see cref="ContextSkiaSharpBase.MeasureText(string, Font)"/>.
  /// </summary>
  /// <param name="str"></param>
  /// <returns></returns>
  public Size MeasureText(string str) {
    // Measurement always uses the font last passed to SetFont.
    return ContextSkiaSharpBase.MeasureText(str, _Font);
  }

  /// <summary>
  /// Gets the current Font on this TextInfo
  /// </summary>
  /// <returns></returns>
  public Font GetFont() {
#pragma warning disable CS8603 // Possible null reference return.
    return _Font;
#pragma warning restore CS8603 // Possible null reference return.
  }

  /// <summary>
  /// Sets the current Font on this TextInfo.
  /// </summary>
  /// <param name="font">A Font, to be used to draw text</param>
  public void SetFont(Font font) {
    if (_Font != font) {
      _Font = font;
    }
  }
}
