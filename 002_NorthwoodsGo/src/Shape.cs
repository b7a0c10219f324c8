using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Shape : GraphObject, IGraduatedObject {
  public Shape() { }
  public Shape(string figure) { }
  public string Figure { get; set; }
  public Brush? Fill { get; set; }
  public Brush? Stroke { get; set; }
  public double StrokeWidth { get; set; }
  public float StrokeDashOffset { get; set; }
  public Geometry Geometry { get; set; }
  internal Geometry _Geometry;
  public string GeometryString { get; set; }
  public GeometryStretch GeometryStretch { get; set; }
  public Spot Spot1 { get; set; }
  public Spot Spot2 { get; set; }
  public double Parameter1 { get; set; }
  public double Parameter2 { get; set; }
  public new Shape Bind(params Binding[] bindings) { throw new NotImplementedException(); }
  public string ToArrow { get; set; }
  public int Interval { get; set; }
  public Func<double, GraphObject, bool> GraduatedSkip { get; set; }
  internal GeometryStretch GetGeometryStretch() { throw new NotImplementedException(); }
}
