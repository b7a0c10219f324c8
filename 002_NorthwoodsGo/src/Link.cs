using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Link : Part {
  public Link() { }
  internal static readonly double _EndSegmentStep;
  public Node FromNode { get; set; }
  public Node ToNode { get; set; }
  public GraphObject FromPort { get; }
  public GraphObject ToPort { get; }
  public string FromPortId { get; set; }
  public string ToPortId { get; set; }
  public Spot FromSpot { get; set; }
  public Spot ToSpot { get; set; }
  public double FromEndSegmentLength { get; set; }
  public double ToEndSegmentLength { get; set; }
  public double FromShortLength { get; set; }
  public double ToShortLength { get; set; }
  public Point DefaultFromPoint { get; set; }
  public Point DefaultToPoint { get; set; }
  public LinkAdjusting Adjusting { get; set; }
  public double Corner { get; set; }
  public LinkCurve Curve { get; set; }
  public double Curviness { get; set; }
  public LinkRouting Routing { get; set; }
  public double Smoothness { get; set; }
  public bool IsTreeLink { get; set; }
  public bool Resegmentable { get; set; }
  public bool IsOrthogonal { get; }
  public bool IsAvoiding { get; }
  public bool SuspendsRouting { get; set; }
  public bool ValidRoute { get; }
  public List<Point> Points { get; set; }
  public int PointsCount { get; }
  public int FirstPickIndex { get; }
  public int LastPickIndex { get; }
  public Shape Path { get; }
  public IEnumerable<Node> LabelNodes { get; }
  internal List<Point> _SavedRoute;
  public Point GetPoint(int i) { throw new NotImplementedException(); }
  public void SetPoint(int i, double x, double y) { throw new NotImplementedException(); }
  public void InsertPoint(int i, double x, double y) { throw new NotImplementedException(); }
  internal void MovePoints(double dx, double dy) { throw new NotImplementedException(); }
  public bool StartRoute() { throw new NotImplementedException(); }
  public void CommitRoute() { throw new NotImplementedException(); }
  public void InvalidateRoute() { throw new NotImplementedException(); }
  internal void InvalidateGeometry() { throw new NotImplementedException(); }
  internal void InvalidateOtherJumpOvers(Rect r) { throw new NotImplementedException(); }
  internal void RestoreSavedRoute() { throw new NotImplementedException(); }
  internal void MakeShapeGeometry(bool force) { throw new NotImplementedException(); }
  internal bool CrossesOverNode() { throw new NotImplementedException(); }
  public bool CanRelinkFrom() { throw new NotImplementedException(); }
  public bool CanRelinkTo() { throw new NotImplementedException(); }
  public LinkAdjusting ComputeAdjusting() { throw new NotImplementedException(); }
  public LinkCurve ComputeCurve() { throw new NotImplementedException(); }
  public Spot ComputeSpot(bool from, GraphObject port = null) { throw new NotImplementedException(); }
  public double ComputeEndSegmentLength(Node node, GraphObject port, Spot spot, bool from) { throw new NotImplementedException(); }
  public Point ComputeOtherPoint(Node othernode, GraphObject otherport) { throw new NotImplementedException(); }
  public Point GetLinkPointFromPoint(Node node, GraphObject port, Point focus, Point p, bool from) { throw new NotImplementedException(); }
  internal double ComputeThickness() { throw new NotImplementedException(); }
  internal static double ComputeAngle(SegmentOrientation orient, double angle) { throw new NotImplementedException(); }
}
