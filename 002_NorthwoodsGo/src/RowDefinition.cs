using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class RowDefinition {
  public int Row { get; set; }
  public double Height { get; set; }
  public double MinHeight { get; set; }
  public double MaxHeight { get; set; }
  public double ActualHeight { get; set; }
  public double MeasuredHeight { get; set; }
  public double ActualY { get; set; }
  public Spot Alignment { get; set; }
  public double TotalHeight { get; }
  internal double ComputeEffectiveSpacing(int first = 0) { throw new NotImplementedException(); }
  internal Sizing GetEffectiveSizing() { throw new NotImplementedException(); }
}
