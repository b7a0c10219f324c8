namespace Northwoods.Go.Wpf;

/// <summary>
/// Represents a <see cref="DiagramControl"/> whose diagram is a <see cref="Palette"/>.
/// </summary>
public class PaletteControl : DiagramControl {
  private protected override void ConstructDiagram() {
    // Replaces the base diagram with a Palette bound back to this control.
    this.Diagram = new Palette() { Control = this };
  }
}
