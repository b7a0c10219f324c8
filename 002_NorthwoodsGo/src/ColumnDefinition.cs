using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class ColumnDefinition {
  public int Column { get; set; }
  public double Width { get; set; }
  public double MinWidth { get; set; }
  public double MaxWidth { get; set; }
  public double ActualWidth { get; set; }
  public double MeasuredWidth { get; set; }
  public double ActualX { get; set; }
  public Spot Alignment { get; set; }
  public double TotalWidth { get; }
  internal double ComputeEffectiveSpacing(int first = 0) { throw new NotImplementedException(); }
  internal Sizing GetEffectiveSizing() { throw new NotImplementedException(); }
}
