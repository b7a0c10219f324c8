namespace Northwoods.Go;

/// <summary>
/// Measures strings in a font, for laying out TextBlocks.
/// </summary>
public interface ITextInfo {
  /// <summary>
  /// Returns the width of str and the line height in the font last given to SetFont.
  /// </summary>
  Size MeasureText(string str);
  /// <summary>
  /// Sets the font that MeasureText uses.
  /// </summary>
  void SetFont(Font font);
}
