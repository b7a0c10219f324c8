namespace Northwoods.Go;

/// <summary>
/// The line metrics of a TextBlock measured as a label of a Graduated panel.
/// </summary>
internal struct GraduatedMetrics {
  /// <summary>The width of the widest line.</summary>
  public double MaxLineWidth { get; set; }
  /// <summary>The width that was available for the last line.</summary>
  public double LastAvailableWidth { get; set; }
  /// <summary>The height of one line of the font, if known.</summary>
  public double? FontHeight { get; set; }
  /// <summary>The number of lines.</summary>
  public int NumLines { get; set; }
  /// <summary>The width of each line.</summary>
  public List<double> ArrSize { get; set; }
  /// <summary>The text of each line.</summary>
  public List<string> ArrText { get; set; }
  /// <summary>The text of the first line.</summary>
  public string FirstLine { get; set; }
}
