using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public struct Rect {
  public Rect(double x, double y, double w, double h) { }
  public Rect(Point p1, Point p2) { }
  public double X { get; set; }
  public double Y { get; set; }
  public double Width { get; set; }
  public double Height { get; set; }
  public double Left { get; }
  public double Top { get; }
  public double Right { get; }
  public double Bottom { get; }
  public Point Center { get; }
  public double CenterX { get; }
  public double CenterY { get; }
  public static readonly Rect NoRect;
  public bool IsReal() { throw new NotImplementedException(); }
  public bool EqualsApprox(Rect r) { throw new NotImplementedException(); }
  public bool Intersects(Rect r) { throw new NotImplementedException(); }
  public bool Contains(Point p) { throw new NotImplementedException(); }
  public bool Contains(Rect r) { throw new NotImplementedException(); }
  public Rect Union(Rect r) { throw new NotImplementedException(); }
  public Rect Union(Point p) { throw new NotImplementedException(); }
  public Rect UnionNoCheck(double x, double y, double w, double h) { throw new NotImplementedException(); }
  public Rect Inflate(double w, double h) { throw new NotImplementedException(); }
  public Rect Inflate(Margin m) { throw new NotImplementedException(); }
  public Rect Deflate(Margin m) { throw new NotImplementedException(); }
  public bool EqualsApproxClose(Rect r) { throw new NotImplementedException(); }
  public static bool Contains(double rx, double ry, double rw, double rh, double x, double y, double w, double h) { throw new NotImplementedException(); }
  public static implicit operator System.Windows.Rect(Rect r) { throw new NotImplementedException(); }
  public static bool operator ==(Rect a, Rect b) { throw new NotImplementedException(); }
  public static bool operator !=(Rect a, Rect b) { throw new NotImplementedException(); }
  public override bool Equals(object obj) { throw new NotImplementedException(); }
  public override int GetHashCode() { throw new NotImplementedException(); }
}
