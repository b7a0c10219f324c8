using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class PositionArray {
  public PositionArray(Size cellSize) { }
  public Group Group { get; set; }
  public Node Skip { get; set; }
  public bool Invalid { get; set; }
  public double SmallMargin { get; set; }
  public double LargeMarginX { get; set; }
  public double LargeMarginY { get; set; }
  public void Initialize(Rect r) { throw new NotImplementedException(); }
  public void ClearAllUnoccupied() { throw new NotImplementedException(); }
  public bool IsUnoccupied(double x, double y, double w, double h) { throw new NotImplementedException(); }
  public void SetOccupied(double x, double y, double w, double h) { throw new NotImplementedException(); }
}
