using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class PathSegment {
  public PathSegment(SegmentType type, double ex, double ey, double x1, double y1, double x2, double y2, bool clockwise) { }
  public SegmentType Type { get; set; }
  public double EndX { get; set; }
  public double EndY { get; set; }
  public double Point1X { get; set; }
  public double Point1Y { get; set; }
  public double Point2X { get; set; }
  public double Point2Y { get; set; }
  public double CenterX { get; set; }
  public double CenterY { get; set; }
  public bool IsClosed { get; set; }
  internal bool _InvalidBounds;
  internal List<List<double>> _Beziers;
  public PathSegment Copy() { throw new NotImplementedException(); }
  public PathSegment Close() { throw new NotImplementedException(); }
  public bool EqualsApprox(PathSegment s) { throw new NotImplementedException(); }
  internal void Freeze() { throw new NotImplementedException(); }
  internal void Thaw() { throw new NotImplementedException(); }
  internal List<List<double>> BuildBeziers(PathFigure fig) { throw new NotImplementedException(); }
  internal List<List<double>> BuildSvgBeziers(PathFigure fig, double lastx, double lasty) { throw new NotImplementedException(); }
  public string ToString(int precision) { throw new NotImplementedException(); }
}
