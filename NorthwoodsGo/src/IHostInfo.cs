namespace Northwoods.Go;

/// <summary>
/// A text editor that a <see cref="Tools.TextEditingTool"/> shows over a TextBlock being edited
/// (it is shown and hidden through <see cref="IShowHidable"/>, which an editor also implements).
/// </summary>
public interface IHostInfo {
  /// <summary>
  /// Returns the text currently in the editor, which the tool validates and puts in the TextBlock.
  /// </summary>
  string Value();
}
