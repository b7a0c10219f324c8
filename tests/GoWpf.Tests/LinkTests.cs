using Northwoods.Go;
using Xunit;

namespace GoWpf.Tests;

public class LinkTests {
  // a 40x20 node at (x, y), measured and placed
  static Node MakeNode(double x, double y) {
    var n = new Node();
    n.Add(new Shape("Rectangle") { DesiredSize = new Size(40, 20), StrokeWidth = 0 });
    n.Position = new Point(x, y);
    n.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    n.Arrange();
    return n;
  }

  static Link MakeLink(Node from, Node to, Action<Link> init = null, params GraphObject[] labels) {
    var l = new Link();
    l.Add(new Shape());
    foreach (var lab in labels) l.Add(lab);
    init?.Invoke(l);
    l.FromNode = from;
    l.ToNode = to;
    l.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    l.Arrange();
    return l;
  }

  static void Near(double expected, double actual) {
    Assert.InRange(actual, expected - 0.01, expected + 0.01);
  }

  [Fact]
  public void EndsLieOnTheNodeEdgesFacingEachOther() {
    var link = MakeLink(MakeNode(0, 0), MakeNode(100, 60));
    // the line between the centers (20,10) and (120,70) leaves A by its bottom and enters B by its top
    var p = link.Points;
    Assert.Equal(2, p.Count);
    Near(20 + 10 / 0.6, p[0].X);
    Near(20, p[0].Y);
    Near(120 - 10 / 0.6, p[1].X);
    Near(60, p[1].Y);
  }

  [Fact]
  public void EndLiesOnTheOutlineOfAShapePort() {
    var a = new Node();
    a.Add(new Shape("Ellipse") { DesiredSize = new Size(40, 40), StrokeWidth = 0, PortId = "" });
    a.Position = new Point(0, 0);
    a.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    a.Arrange();
    var link = MakeLink(a, MakeNode(80, 90));
    // toward (100,100), 45 degrees from the circle's center (20,20): on the circle, not on its bounds
    var p = link.GetPoint(0);
    Assert.InRange(Math.Sqrt((p.X - 20) * (p.X - 20) + (p.Y - 20) * (p.Y - 20)), 19.5, 20.5);
    Near(p.X, p.Y);
  }

  [Fact]
  public void OrthogonalRouteHasOnlyHorizontalAndVerticalSegments() {
    var link = MakeLink(MakeNode(0, 0), MakeNode(100, 20), l => l.Routing = LinkRouting.Orthogonal);
    var p = link.Points;
    Assert.True(p.Count >= 3);
    for (int i = 1; i < p.Count; i++) {
      Assert.True(Math.Abs(p[i].X - p[i - 1].X) < 1e-9 || Math.Abs(p[i].Y - p[i - 1].Y) < 1e-9, "segment " + i);
    }
    // from the middle of A's right side to the middle of B's left side
    Near(40, p[0].X);
    Near(10, p[0].Y);
    Near(100, p[p.Count - 1].X);
    Near(30, p[p.Count - 1].Y);
  }

  [Fact]
  public void OrthogonalRouteGoesAroundNodesInLine() {
    // out of A's right side and into the left side of B, which lies left of A on the same line
    Node a = MakeNode(0, 0), b = MakeNode(-200, 0);
    var link = MakeLink(a, b, l => { l.Routing = LinkRouting.Orthogonal; l.FromSpot = new Spot(1, 0.5, 0, 0); l.ToSpot = new Spot(0, 0.5, 0, 0); });
    var p = link.Points;
    for (int i = 2; i < p.Count - 1; i++) {
      var seg = new Rect(Math.Min(p[i - 1].X, p[i].X), Math.Min(p[i - 1].Y, p[i].Y), Math.Abs(p[i].X - p[i - 1].X), Math.Abs(p[i].Y - p[i - 1].Y));
      Assert.False(seg.Intersects(a.ActualBounds) || seg.Intersects(b.ActualBounds), "segment " + i);
    }
  }

  [Fact]
  public void RotatedPortChoosesItsSideByItsOwnProportions() {
    // a 40x20 port turned upright: toward 135 degrees in the document is 45 in the port's own
    // frame, past its 26.6 degree corner, so the route leaves by its long (bottom) side, now on the left
    var a = new Node();
    a.Add(new Shape("Rectangle") { DesiredSize = new Size(40, 20), StrokeWidth = 0, Angle = 90, PortId = "" });
    a.Position = new Point(0, 0);
    a.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    a.Arrange();
    var link = MakeLink(a, MakeNode(-110, 110), l => l.Routing = LinkRouting.Orthogonal);
    var p = link.Points;
    Assert.True(p[1].X < p[0].X);
    Near(p[0].Y, p[1].Y);
  }

  [Fact]
  public void RouteLeavesAtTheFromSpot() {
    var link = MakeLink(MakeNode(0, 0), MakeNode(100, 60), l => l.FromSpot = Spot.Bottom);
    var p = link.Points;
    Near(20, p[0].X);
    Near(20, p[0].Y);
    // then straight down for the end segment
    Near(20, p[1].X);
    Near(30, p[1].Y);
  }

  [Fact]
  public void BezierCurveBulgesByItsCurviness() {
    var link = MakeLink(MakeNode(0, 0), MakeNode(100, 0), l => { l.Curve = LinkCurve.Bezier; l.Curviness = 20; });
    Assert.Equal(4, link.PointsCount);
    var top = double.MaxValue;
    foreach (var fig in link.Path.Geometry.FlattenedSegments) {
      for (int j = 1; j < fig.Count; j += 2) top = Math.Min(top, fig[j]);
    }
    // the middle of the curve lies 20 above the line y = 10 between the nodes
    Assert.InRange(top, -10.5, -9.5);
  }

  [Fact]
  public void LabelSitsAtItsSegmentFraction() {
    var label = new Shape("Rectangle") { DesiredSize = new Size(6, 6), StrokeWidth = 0, SegmentIndex = 0, SegmentFraction = 0.25 };
    MakeLink(MakeNode(0, 0), MakeNode(100, 0), null, label);
    var c = label.GetDocumentPoint(Spot.Center);
    Near(40 + 0.25 * 60, c.X);
    Near(10, c.Y);
  }

  [Fact]
  public void Upright45KeepsLabelsOfSteepSegmentsLevel() {
    // 120 degrees turns upright to -60, which is steep whichever way it leans
    Assert.Equal(0, Link.ComputeAngle(SegmentOrientation.Upright45, 120));
    Assert.Equal(330, Link.ComputeAngle(SegmentOrientation.Upright45, 150));
  }

  [Fact]
  public void LinksOnASideSpotAreSpreadEvenly() {
    var a = MakeNode(0, 0);
    var up = MakeLink(a, MakeNode(100, -60), l => l.FromSpot = Spot.RightSide);
    a.PortSpreading = PortSpreading.Evenly;
    var down = MakeLink(a, MakeNode(100, 60), l => l.FromSpot = Spot.RightSide);
    // connecting the second link moved the first one's end
    up.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    Near(40, up.GetPoint(0).X);
    Near(20 / 3.0, up.GetPoint(0).Y);
    Near(40, down.GetPoint(0).X);
    Near(40 / 3.0, down.GetPoint(0).Y);
  }

  [Fact]
  public void ChangingTheCurveToJumpOverRedrawsTheSameRoute() {
    var layer = new Layer();
    var under = MakeLink(MakeNode(80, -100), MakeNode(80, 100));
    var over = MakeLink(MakeNode(0, 0), MakeNode(200, 0));
    layer.InternalAdd(-1, under, false);
    layer.InternalAdd(-1, over, false);
    over.Curve = LinkCurve.JumpOver;
    over.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    // the straight route is unchanged, but the path now jumps over the link before it in the layer
    Assert.Contains(over.Path.Geometry.Figures[0].Segments, s => s.Type == SegmentType.Bezier);
  }

  [Fact]
  public void LinksBetweenTheSamePortsAreKeptApart() {
    Node a = MakeNode(0, 0), b = MakeNode(100, 0);
    var one = MakeLink(a, b);
    var back = MakeLink(b, a);
    one.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    // parallel, 10 apart, whichever way they go
    Near(one.GetPoint(0).Y, one.GetPoint(1).Y);
    Near(back.GetPoint(0).Y, back.GetPoint(1).Y);
    Near(10, Math.Abs(one.GetPoint(0).Y - back.GetPoint(0).Y));
  }

  [Fact]
  public void EndAdjustingKeepsTheReshapedMiddle() {
    var b = MakeNode(100, 20);
    var link = MakeLink(MakeNode(0, 0), b, l => { l.Routing = LinkRouting.Orthogonal; l.Adjusting = LinkAdjusting.End; });
    Assert.Equal(6, link.PointsCount);
    link.SetPoint(2, 60, 10);
    link.SetPoint(3, 60, 30);
    b.Position = new Point(100, 40);
    b.Arrange();
    link.InvalidateRoute();
    link.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    // the ends follow B down; the middle stays at x = 60 and the segments stay orthogonal
    Near(60, link.GetPoint(2).X);
    Near(10, link.GetPoint(2).Y);
    Near(60, link.GetPoint(3).X);
    Near(50, link.GetPoint(3).Y);
    Near(50, link.GetPoint(5).Y);
  }

  [Fact]
  public void AvoidingSearchGoesAroundOccupiedCells() {
    var pa = new PositionArray(new Size(10, 10));
    pa.Initialize(new Rect(0, 0, 200, 200));
    pa.SetOccupied(80, 0, 40, 150);  // a wall from the top down to y = 150
    var corners = pa.FindPath(new Point(55, 55), 0, new Point(155, 55), 0, 20, 20);
    Assert.NotNull(corners);
    var route = new List<Point> { new Point(55, 55) };
    route.AddRange(corners);
    route.Add(new Point(155, 55));
    for (int i = 1; i < route.Count; i++) {
      Point p = route[i - 1], q = route[i];
      Assert.True(p.X == q.X || p.Y == q.Y);
      // no segment passes through the wall
      Assert.True(pa.IsUnoccupied(Math.Min(p.X, q.X), Math.Min(p.Y, q.Y), Math.Abs(q.X - p.X), Math.Abs(q.Y - p.Y)));
    }
  }
}
