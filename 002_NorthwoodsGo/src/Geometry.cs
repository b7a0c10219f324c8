using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Geometry {
  public Geometry(GeometryType type) { }
  public GeometryType Type { get; set; }
  public double StartX { get; set; }
  public double StartY { get; set; }
  public double EndX { get; set; }
  public double EndY { get; set; }
  public Spot Spot1 { get; set; }
  public Spot Spot2 { get; set; }
  public GeometryStretch DefaultStretch { get; set; }
  public double FlattenedTotalLength { get; }
  internal List<List<double>> FlattenedSegments { get; }
  internal List<List<double>> FlattenedLengths { get; }
  public Rect Bounds { get; }
  public Geometry SetSpots(double x1, double y1, double x2, double y2, double offx1 = 0, double offy1 = 0, double offx2 = 0, double offy2 = 0) { throw new NotImplementedException(); }
  public Geometry Add(PathFigure figure) { throw new NotImplementedException(); }
  public static Geometry Parse(string str, bool filled = false) { throw new NotImplementedException(); }
  public static string Stringify(Geometry geo) { throw new NotImplementedException(); }
}
