namespace Northwoods.Go.Tools;

/// <summary>
/// Something that can have a tooltip: a GraphObject or the Diagram.
/// </summary>
public interface IHasToolTip {
  /// <summary>
  /// Gets or sets the tooltip shown for this object, or null.
  /// </summary>
  IShowHidable ToolTip { get; set; }
}
