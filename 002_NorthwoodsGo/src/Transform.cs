using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Transform {
  public double M11 { get; set; }
  public double M12 { get; set; }
  public double M21 { get; set; }
  public double M22 { get; set; }
  public double Dx { get; set; }
  public double Dy { get; set; }
  public void Reset() { throw new NotImplementedException(); }
  public void Set(double m11, double m12, double m21, double m22, double dx, double dy) { throw new NotImplementedException(); }
  public void Scale(double s) { throw new NotImplementedException(); }
  public void Scale(double sx, double sy) { throw new NotImplementedException(); }
  public void Translate(double x, double y) { throw new NotImplementedException(); }
  public void Rotate(double angle, double x, double y) { throw new NotImplementedException(); }
  public void Multiply(Transform t) { throw new NotImplementedException(); }
  public Point InvertedTransformPoint(Point p) { throw new NotImplementedException(); }
  public Point TransformPoint(Point p) { throw new NotImplementedException(); }
  public void Set(Transform t) { throw new NotImplementedException(); }
  public Transform Copy() { throw new NotImplementedException(); }
}
