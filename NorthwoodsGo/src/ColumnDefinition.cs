namespace Northwoods.Go;

/// <summary>
/// Describes one column of a Table panel: its fixed, minimum and maximum width, its alignment, and
/// the width and position that the Table layout computes for it.
/// </summary>
/// <remarks>
/// Get one with <see cref="Panel.GetRowDefinition"/> or <see cref="Panel.GetColumnDefinition"/>.
/// The panels of this library draw no separators between rows or columns, so no spacing is added.
/// </remarks>
public class ColumnDefinition {
  /// <summary>Gets or sets the index of this column in its panel.</summary>
  public int Column { get; set; }
  /// <summary>Gets or sets the fixed width; NaN (the default) lets the contents decide.</summary>
  public double Width { get; set; } = double.NaN;
  /// <summary>Gets or sets the minimum width, 0 by default.</summary>
  public double MinWidth { get; set; } = 0;
  /// <summary>Gets or sets the maximum width, infinite by default.</summary>
  public double MaxWidth { get; set; } = double.PositiveInfinity;
  /// <summary>Gets or sets the width given by the last arrangement.</summary>
  public double ActualWidth { get; set; }
  /// <summary>Gets or sets the width found by the last measurement.</summary>
  public double MeasuredWidth { get; set; }
  /// <summary>Gets or sets the X of this column within the panel, from the last arrangement.</summary>
  public double ActualX { get; set; }
  /// <summary>Gets or sets how the elements of this column are aligned; Spot.Default (the default) leaves it to them and the panel.</summary>
  public Spot Alignment { get; set; } = Spot.Default;
  /// <summary>Gets the actual width plus the spacing before it.</summary>
  public double TotalWidth { get { return ActualWidth + ComputeEffectiveSpacing(); } }

  /// <summary>
  /// The spacing (separator and its padding) before this column; the first visible column is given as first.
  /// No separators are drawn, so this is 0.
  /// </summary>
  internal double ComputeEffectiveSpacing(int first = 0) { return 0; }

  /// <summary>
  /// How this column takes part in sharing extra space: there is no per-column or per-panel setting, so always ProportionalExtra.
  /// </summary>
  internal Sizing GetEffectiveSizing() { return Sizing.ProportionalExtra; }
}
