namespace Northwoods.Go;

/// <summary>
/// A Palette is the Diagram of a PaletteControl: its parts are not edited in place, but dragged out and copied into another Diagram.
/// </summary>
public class Palette : Diagram {
  /// <summary>
  /// Construct a read-only Diagram whose parts can be selected and dragged out.
  /// </summary>
  public Palette() {
    IsReadOnly = true;
    AllowDragOut = true;
  }
}
