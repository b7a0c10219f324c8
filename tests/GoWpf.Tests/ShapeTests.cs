using Northwoods.Go;
using Northwoods.Go.Tools;
using Xunit;

namespace GoWpf.Tests;

public class ShapeTests {
  [Fact]
  public void PathStringParsesAndStringifiesBack() {
    // Relative commands, H/V, implicit repeats and S/T reflections come back as absolute segments.
    var g = Geometry.Parse("F m1 1 h4 v4 l-4 0z X M10 10 L12 10 14 12 C15 10 17 10 18 12 S21 14 22 12 Q23 10 24 12 T26 12 A2 2 0 0 1 30 12");
    var s = Geometry.Stringify(g);
    Assert.Equal("F M1 1 L5 1 L5 5 L1 5z X M10 10 L12 10 L14 12 C15 10 17 10 18 12 C19 14 21 14 22 12 Q23 10 24 12 Q25 14 26 12 A2 2 0 0 1 30 12", s);
    var back = Geometry.Parse(s);
    Assert.Equal(2, back.Figures.Count);
    Assert.True(back.Figures[0].IsFilled);
    Assert.False(back.Figures[1].IsFilled);
    for (var i = 0; i < 2; i++) Assert.True(g.Figures[i].EqualsApprox(back.Figures[i]));
    Assert.Equal(s, Geometry.Stringify(back));
  }

  [Fact]
  public void FigureGeometryHasItsBoundsAtTheSize() {
    var g = Geo.GeometryGenerators["Diamond"](null, 40, 20);
    var b = g.Bounds;
    Assert.Equal((0.0, 0.0, 40.0, 20.0), (b.X, b.Y, b.Width, b.Height));
    Assert.Equal(0.25, g.Spot1.X);
    // A Capsule's round ends are arcs; their curves bound it exactly.
    b = Geo.GeometryGenerators["Capsule"](null, 100, 40).Bounds;
    Assert.Equal(0, b.X, 6);
    Assert.Equal(0, b.Y, 6);
    Assert.Equal(100, b.Width, 6);
    Assert.Equal(40, b.Height, 6);
  }

  [Fact]
  public void ShapeMeasuresToGeometryPlusStroke() {
    var s = new Shape("Rectangle") { DesiredSize = new Size(40, 20), StrokeWidth = 4 };
    s.Measure(double.PositiveInfinity, double.PositiveInfinity);
    Assert.Equal(44, s.MeasuredBounds.Width);
    Assert.Equal(24, s.MeasuredBounds.Height);
    var b = s.Geometry.Bounds;
    Assert.Equal((40.0, 20.0), (b.Width, b.Height));
    // A given geometry keeps its size, moved by its bounds' origin.
    var p = new Shape { GeometryString = "M10 10 L30 20", StrokeWidth = 2 };
    p.Measure(double.PositiveInfinity, double.PositiveInfinity);
    Assert.Equal((22.0, 12.0), (p.MeasuredBounds.Width, p.MeasuredBounds.Height));
  }

  [Fact]
  public void FilledShapeContainsPointsInside() {
    var s = new Shape("Diamond") { DesiredSize = new Size(40, 40), StrokeWidth = 0, Stroke = null };
    s.Measure(double.PositiveInfinity, double.PositiveInfinity);
    Assert.True(s.ContainsLocalPoint(new Point(20, 20)));
    Assert.True(s.ContainsLocalPoint(new Point(20, 2)));
    Assert.False(s.ContainsLocalPoint(new Point(3, 3)));
    s.Fill = null;
    Assert.False(s.ContainsLocalPoint(new Point(20, 20)));
  }

  [Fact]
  public void DragSelectingBoxIsNotFilled() {
    // its Fill is (string)null: a brush with no paint, which fills nothing
    var s = (Shape)new DragSelectingTool().Box.FindElement("SHAPE");
    s.DesiredSize = new Size(40, 40);
    s.Measure(double.PositiveInfinity, double.PositiveInfinity);
    Assert.False(s.ContainsLocalPoint(new Point(20, 20)));
  }

  [Fact]
  public void StrokedLineContainsPointsNearIt() {
    var s = new Shape { GeometryString = "M0 0 L100 0", StrokeWidth = 4, Fill = "black" };
    s.Measure(double.PositiveInfinity, double.PositiveInfinity);
    // The line is drawn at y = 2, half the stroke in.
    Assert.True(s.ContainsLocalPoint(new Point(50, 4.5)));
    Assert.False(s.ContainsLocalPoint(new Point(50, 6)));
    Assert.False(s.ContainsLocalPoint(new Point(106, 2)));
    // after a close, the next line starts again at the figure's start
    var closed = new Shape { GeometryString = "M0 0 L100 0 L100 100 Z L0 100", StrokeWidth = 4, Fill = null };
    closed.Measure(double.PositiveInfinity, double.PositiveInfinity);
    Assert.True(closed.ContainsLocalPoint(new Point(2, 60)));
  }

  [Fact]
  public void GivenGeometryStretchesToTheSizeGiven() {
    // The check mark of CheckBoxButton: 16.2 square, stretched uniformly into 14 less the stroke.
    var s = new Shape { GeometryString = "M0 0 M0 8.85 L4.9 13.75 16.2 2.45 M16.2 16.2", StrokeWidth = 2,
                        Stretch = Stretch.Fill, GeometryStretch = GeometryStretch.Uniform };
    s.Measure(14, 20);
    Assert.Equal((14.0, 20.0), (s.MeasuredBounds.Width, s.MeasuredBounds.Height));
    // A point on the stretched stroke (4.9, 13.75 scaled by 12/16.2, moved by half the stroke).
    Assert.True(s.ContainsLocalPoint(new Point(1 + 4.9 * 12 / 16.2, 1 + 13.75 * 12 / 16.2)));
    Assert.False(s.ContainsLocalPoint(new Point(1 + 4.9, 1 + 13.75)));
  }

  [Fact]
  public void SvgArcSweepsTheWayItsFlagSays() {
    var down = Geometry.Parse("M0 0 A50 50 0 0 0 100 0").Bounds;
    var up = Geometry.Parse("M0 0 A50 50 0 0 1 100 0").Bounds;
    Assert.Equal((0.0, 50.0), (Math.Round(down.Y, 6), Math.Round(down.Height, 6)));
    Assert.Equal((-50.0, 50.0), (Math.Round(up.Y, 6), Math.Round(up.Height, 6)));
    Assert.Equal(100, down.Width, 6);
  }

  [Fact]
  public void SegmentAfterCloseStartsAtTheFigureStart() {
    // After z the current point is the figure's start (0,0), not (100,10): the arc is a half circle.
    var g = Geometry.Parse("M0 0 L100 0 L100 10z A50 50 0 0 1 100 0");
    Assert.Equal(-50, g.Bounds.Y, 6);
    Assert.Contains(g.FlattenedSegments[0], y => y < -49);
  }
}
