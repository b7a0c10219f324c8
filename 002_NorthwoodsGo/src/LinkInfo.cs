using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class LinkInfo {
  public LinkInfo(Link link, double angle, int side) { }
  public Link Link { get; set; }
  public double Angle { get; set; }
  public int Side { get; set; }
  public int IndexOnSide { get; set; }
  public int CountOnSide { get; set; }
  public Point OtherPoint { get; set; }
  public Point LinkPoint { get; set; }
  public double EndSegmentLength { get; set; }
}
