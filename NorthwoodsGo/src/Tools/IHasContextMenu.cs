namespace Northwoods.Go.Tools;

/// <summary>
/// Something that can have a context menu: a GraphObject or the Diagram.
/// </summary>
public interface IHasContextMenu {
  /// <summary>
  /// Gets or sets the context menu shown for this object, or null.
  /// </summary>
  IShowHidable ContextMenu { get; set; }
}
