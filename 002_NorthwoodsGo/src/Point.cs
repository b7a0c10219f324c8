using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public struct Point {
  public Point(double x, double y) { }
  public double X { get; set; }
  public double Y { get; set; }
  internal static readonly Point _Origin;
  public static Point SetSpot(Rect r, Spot spot) { throw new NotImplementedException(); }
  public static Point SetSpot(double x, double y, double w, double h, Spot spot) { throw new NotImplementedException(); }
  public Point Add(Point p) { throw new NotImplementedException(); }
  public Point Subtract(Point p) { throw new NotImplementedException(); }
  public Point Offset(double dx, double dy) { throw new NotImplementedException(); }
  public Point Rotate(double angle) { throw new NotImplementedException(); }
  public Point Scale(double sx, double sy) { throw new NotImplementedException(); }
  public Point Transform(Transform t) { throw new NotImplementedException(); }
  public Point TransformInverted(Transform t) { throw new NotImplementedException(); }
  public double Direction(Point p) { throw new NotImplementedException(); }
  public double DistanceSquared(Point p) { throw new NotImplementedException(); }
  public bool EqualsApprox(Point p) { throw new NotImplementedException(); }
  public bool IsReal() { throw new NotImplementedException(); }
  public static bool operator ==(Point a, Point b) { throw new NotImplementedException(); }
  public static bool operator !=(Point a, Point b) { throw new NotImplementedException(); }
  public override bool Equals(object obj) { throw new NotImplementedException(); }
  public override int GetHashCode() { throw new NotImplementedException(); }
}
