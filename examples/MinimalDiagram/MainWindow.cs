using System.Windows;
using System.Windows.Controls;
using Northwoods.Go;
using Northwoods.Go.Wpf;

namespace MinimalDiagram;

/// <summary>
/// A window with a palette and an overview on the left and the diagram on the right.
/// </summary>
public class MainWindow : Window {
  public MainWindow() {
    Title = "GoWpf: a minimal diagram";
    Width = 900;
    Height = 600;

    var palette = new PaletteControl();
    var diagram = new DiagramControl();
    var overview = new OverviewControl();

    Templates.SetUpPalette(palette.Diagram);
    Templates.SetUpDiagram(diagram.Diagram);
    // the overview shows the whole diagram and a box for the part of it that is visible
    ((Overview)overview.Diagram).Observed = diagram.Diagram;

    var grid = new Grid();
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(160) });
    grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition());
    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition());
    grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(160) });
    Add(grid, palette, 0, 0, 1);
    Add(grid, overview, 1, 0, 1);
    Add(grid, diagram, 0, 1, 2);
    Content = grid;
  }

  private static void Add(Grid grid, UIElement element, int row, int column, int rowSpan) {
    Grid.SetRow(element, row);
    Grid.SetColumn(element, column);
    Grid.SetRowSpan(element, rowSpan);
    grid.Children.Add(element);
  }
}
