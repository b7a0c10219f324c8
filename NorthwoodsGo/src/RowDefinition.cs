namespace Northwoods.Go;

/// <summary>
/// Describes one row of a Table panel: its fixed, minimum and maximum height, its alignment, and
/// the height and position that the Table layout computes for it.
/// </summary>
/// <remarks>
/// Get one with <see cref="Panel.GetRowDefinition"/> or <see cref="Panel.GetColumnDefinition"/>.
/// The panels of this library draw no separators between rows or columns, so no spacing is added.
/// </remarks>
public class RowDefinition {
  /// <summary>Gets or sets the index of this row in its panel.</summary>
  public int Row { get; set; }
  /// <summary>Gets or sets the fixed height; NaN (the default) lets the contents decide.</summary>
  public double Height { get; set; } = double.NaN;
  /// <summary>Gets or sets the minimum height, 0 by default.</summary>
  public double MinHeight { get; set; } = 0;
  /// <summary>Gets or sets the maximum height, infinite by default.</summary>
  public double MaxHeight { get; set; } = double.PositiveInfinity;
  /// <summary>Gets or sets the height given by the last arrangement.</summary>
  public double ActualHeight { get; set; }
  /// <summary>Gets or sets the height found by the last measurement.</summary>
  public double MeasuredHeight { get; set; }
  /// <summary>Gets or sets the Y of this row within the panel, from the last arrangement.</summary>
  public double ActualY { get; set; }
  /// <summary>Gets or sets how the elements of this row are aligned; Spot.Default (the default) leaves it to them and the panel.</summary>
  public Spot Alignment { get; set; } = Spot.Default;
  /// <summary>Gets the actual height plus the spacing before it.</summary>
  public double TotalHeight { get { return ActualHeight + ComputeEffectiveSpacing(); } }

  /// <summary>
  /// The spacing (separator and its padding) before this row; the first visible row is given as first.
  /// No separators are drawn, so this is 0.
  /// </summary>
  internal double ComputeEffectiveSpacing(int first = 0) { return 0; }

  /// <summary>
  /// How this row takes part in sharing extra space: there is no per-row or per-panel setting, so always ProportionalExtra.
  /// </summary>
  internal Sizing GetEffectiveSizing() { return Sizing.ProportionalExtra; }
}
