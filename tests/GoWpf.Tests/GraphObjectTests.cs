/*
 * Tests how GraphObjects measure and arrange, map points between local and document coordinates,
 * hit-test, copy themselves with their bindings and triggers, set properties by name, and draw.
 * Several tests skip Measure and build a tree by hand, assigning _NaturalBounds, _Panel and
 * ActualBounds directly. RecordingContext acts as a drawing context: it keeps its own matrix and
 * logs each FillRect in document units so the drawing test can check where paint landed and then
 * whether the transform was restored.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Xunit;

namespace GoWpf.Tests;

public class GraphObjectTests {
  /// <summary>
  /// Decimal places for comparing doubles that pass through scaling and rotation.
  /// </summary>
  private const int Prec = 6;

  [Fact]
  public void MeasuredBoundsAreScaledWithoutMarginAndArrangeSetsActualBounds() {
    // Scale doubles the measured size, but the margin is not part of MeasuredBounds.
    var tb = new TextBlock("Hello") { Margin = new Margin(1, 2, 3, 4), Scale = 2 };
    tb.Measure(double.PositiveInfinity, double.PositiveInfinity);
    var nb = tb.NaturalBounds;
    Assert.True(nb.Width > 0 && nb.Height > 0);
    Assert.Equal(nb.Width * 2, tb.MeasuredBounds.Width, Prec);
    Assert.Equal(nb.Height * 2, tb.MeasuredBounds.Height, Prec);
    tb.Arrange(10, 20, tb.MeasuredBounds.Width, tb.MeasuredBounds.Height);
    Assert.Equal(new Rect(10, 20, nb.Width * 2, nb.Height * 2), tb.ActualBounds);
    // With no containing panel, the bottom-right spot is simply ActualBounds' origin plus its
    // size.
    var br = tb.GetDocumentPoint(Spot.BottomRight);
    Assert.Equal(10 + nb.Width * 2, br.X, Prec);
    Assert.Equal(20 + nb.Height * 2, br.Y, Prec);
  }

  [Fact]
  public void MarginIsTakenFromTheRoomGiven() {
    var tb = new TextBlock("Hello world again");
    tb.Measure(double.PositiveInfinity, double.PositiveInfinity);
    var full = tb.MeasuredBounds.Width;
    tb.Margin = new Margin(0, 20, 0, 20);
    // The expected limit assumes the two 20s are the left and right margins: the room full + 30
    // minus 40 of margin leaves full - 10 for the text.
    tb.Measure(full + 40 - 10, double.PositiveInfinity);
    Assert.True(tb.MeasuredBounds.Width <= full - 10 + 1e-9);
  }

  [Fact]
  public void PictureWithoutSourceTakesItsDesiredSize() {
    // With no image source, the measured size comes from DesiredSize alone.
    var pic = new Picture { DesiredSize = new Size(40, 30) };
    pic.Measure(double.PositiveInfinity, double.PositiveInfinity);
    Assert.Equal(40, pic.MeasuredBounds.Width, Prec);
    Assert.Equal(30, pic.MeasuredBounds.Height, Prec);
  }

  [Fact]
  public void QuarterTurnSwapsMeasuredSizeAndKeepsTheBoxAtActualBounds() {
    var tb = new TextBlock("Hello") { Angle = 90 };
    tb.Measure(double.PositiveInfinity, double.PositiveInfinity);
    var nb = tb.NaturalBounds;
    Assert.Equal(nb.Height, tb.MeasuredBounds.Width, Prec);
    Assert.Equal(nb.Width, tb.MeasuredBounds.Height, Prec);
    // After a 90 degree turn the box is nb.Height wide, so clockwise rotation puts the local
    // top-left at (nb.Height, 0).
    tb.Arrange(0, 0, tb.MeasuredBounds.Width, tb.MeasuredBounds.Height);
    // turned clockwise: the local top-left lands at the top-right of the box
    var tl = tb.GetDocumentPoint(Spot.TopLeft);
    Assert.Equal(nb.Height, tl.X, Prec);
    Assert.Equal(0, tl.Y, Prec);
  }

  [Fact]
  public void DocumentPointGoesThroughNestedScaledPanels() {
    var outer = new Panel { Scale = 2 };
    outer._NaturalBounds = new Rect(0, 0, 100, 100);
    outer.ActualBounds = new Rect(100, 50, 200, 200);
    var inner = new Panel { Scale = 0.5 };
    inner._NaturalBounds = new Rect(0, 0, 40, 40);
    inner._Panel = outer;
    inner.ActualBounds = new Rect(10, 10, 20, 20);
    var box = new GraphObject();
    box._NaturalBounds = new Rect(0, 0, 8, 8);
    box._Panel = inner;
    box.ActualBounds = new Rect(4, 6, 8, 8);
    // Traced outward: box (4, 6) in inner becomes (10 + 4 * 0.5, 10 + 6 * 0.5) = (12, 13) in
    // outer, then (100 + 12 * 2, 50 + 13 * 2) = (124, 76). The two scales multiply to 1.
    var p = box.GetDocumentPoint(Spot.TopLeft);
    Assert.Equal(124, p.X, Prec);
    Assert.Equal(76, p.Y, Prec);
    Assert.Equal(1, box.GetDocumentScale(), Prec);
    // At document scale 1, an offset of (4, 2) in the document is the same offset locally.
    var back = box.GetLocalPoint(new Point(124 + 4, 76 + 2));
    Assert.Equal(4, back.X, Prec);
    Assert.Equal(2, back.Y, Prec);
    // moving the outer panel moves what is in it
    outer.ActualBounds = new Rect(0, 0, 200, 200);
    // With outer moved to the origin, x becomes 0 + 12 * 2 = 24, because document points are
    // worked out from the current bounds each time.
    Assert.Equal(24, box.GetDocumentPoint(Spot.TopLeft).X, Prec);
  }

  [Fact]
  public void ContainsPointFollowsTheTransform() {
    var box = new GraphObject { Angle = 90 };
    box._NaturalBounds = new Rect(0, 0, 40, 10);
    box.ActualBounds = new Rect(0, 0, 10, 40);
    // (5, 35) lies inside the upright 10 by 40 box. (35, 5) would lie inside the unrotated 40 by
    // 10 shape, so it shows that the rotation is applied before testing. An invisible object
    // contains no point.
    Assert.True(box.ContainsPoint(new Point(5, 35)));
    Assert.False(box.ContainsPoint(new Point(35, 5)));
    box.Visible = false;
    Assert.False(box.ContainsPoint(new Point(5, 35)));
  }

  [Fact]
  public void CopyKeepsPropertiesBindingsTriggersAndNamedValues() {
    var tb = new TextBlock("x") { Name = "label", Margin = new Margin(3), Scale = 1.5 }
      .Bind("Text", "name")
      .Trigger("Opacity")
      .Set(new { _Extra = 5 });
    var c = (TextBlock)tb.Copy();
    Assert.Equal("x", c.Text);
    Assert.Equal("label", c.Name);
    Assert.Equal(new Margin(3), c.Margin);
    Assert.Equal(1.5, c.Scale);
    // The copy gets its own bindings list, but the Binding objects in it are shared. Triggers, by
    // contrast, are retargeted to the copy.
    Assert.Same(tb._Bindings[0], Assert.Single(c._Bindings));
    Assert.Same(c, Assert.Single(c._Triggers)._TargetElement);
    Assert.Equal(5, c["_Extra"]);
    // Changing the copy's named value or bindings must leave the original untouched.
    c["_Extra"] = 6;
    c.Bind(new Binding("Stroke", "color"));
    Assert.Equal(5, tb["_Extra"]);
    Assert.Single(tb._Bindings);
  }

  [Fact]
  public void ATriggeredChangeOutsideADiagramStillWritesBackToTheData() {
    var data = new Dictionary<string, object> { ["op"] = 1.0 };
    var shape = new Shape().Bind(new Binding("Opacity", "op").MakeTwoWay()).Trigger("Opacity");
    var node = new Node();
    node.Add(shape);
    node.Data = data;
    // The object has no diagram, so the trigger sets the value at once, and the two-way binding
    // writes it back to the dictionary.
    shape.Opacity = 0.25;
    Assert.Equal(0.25, data["op"]);
  }

  [Fact]
  public void SetByNameConvertsValuesAndRejectsUnknownNames() {
    // Set converts by target type: the int 3 becomes Margin(3) and the string "red" becomes a
    // Brush. The indexer reads a property by its name.
    var tb = new TextBlock().Set(new { Text = "hi", Margin = 3 });
    Assert.Equal("hi", tb.Text);
    Assert.Equal(new Margin(3), tb.Margin);
    tb.Set("Background", "red");
    Assert.Equal(new Brush("red"), tb.Background);
    Assert.Equal("hi", tb["Text"]);
    Assert.Throws<InvalidOperationException>(() => tb.Set("NoSuchProperty", 1));
  }
  [Fact]
  public void DrawFillsTheBackgroundWithOpacityInPlaceAndLeavesTheContextAsFound() {
    var box = new GraphObject { Background = "red", Opacity = 0.5, Scale = 2 };
    box._NaturalBounds = new Rect(0, 0, 10, 5);
    box.ActualBounds = new Rect(30, 40, 20, 10);
    var ctx = new RecordingContext();
    // The 10 by 5 natural rect, scaled by 2 and placed at (30, 40), must arrive as (30, 40, 20,
    // 10) at alpha 0.5. Afterwards GlobalAlpha and the matrix must be back at 1 and the identity.
    box.Draw(ctx, null);
    Assert.Equal("red", ctx.FillStyle);
    Assert.Equal((30.0, 40.0, 20.0, 10.0, 0.5), Assert.Single(ctx.Fills));
    Assert.Equal(1, ctx.GlobalAlpha);
    Assert.Equal(new[] { 1.0, 0, 0, 1, 0, 0 }, ctx.M);
    // An invisible object draws nothing, so the list of fills stays at one entry.
    box.Visible = false;
    box.Draw(ctx, null);
    Assert.Single(ctx.Fills);
  }

  // Keeps the current matrix like a drawing context and records filled rectangles in document units.
  private class RecordingContext : IDrawingContext {
    /// <summary>
    /// Matrix laid out as m11, m12, m21, m22, dx, dy, starting as the identity.
    /// </summary>
    public double[] M = { 1, 0, 0, 1, 0, 0 };
    public List<(double, double, double, double, double)> Fills = new();
    public string FillStyle { get; set; }
    public Font Font { get; set; }
    public TextAlign TextAlign { get; set; }
    public double LineWidth { get; set; }
    public double GlobalAlpha { get; set; } = 1;
    public bool PictureRatioOptimization { set { } }
    public bool ImageSmoothingEnabled { get; set; }
    public void BeginDraw() { }
    public void EndDraw() { }
    public void BeginPath() { }
    public void MoveTo(double x, double y) { }
    public void LineTo(double x, double y) { }
    public void Rect(double x, double y, double width, double height) { }
    public void Clip() { }
    public void Stroke() { }
    public void FillRect(double x, double y, double w, double h) {
      // The origin goes through the whole matrix, but width and height use only the diagonal
      // scale, which is enough for drawings that are not rotated.
      Fills.Add((M[0] * x + M[2] * y + M[4], M[1] * x + M[3] * y + M[5], M[0] * w, M[3] * h, GlobalAlpha));
    }
    public void FillText(string text, double x, double y, double baselineY = 0, double? maxWidth = null) { }
    public void ClearRect(double x, double y, double width, double height) { }
    public void ClearContextCache(bool clearFont) { }
    public bool Resize(double pixelWidth, double pixelHeight, double width, double height) => false;
    public void Save() { }
    public void Restore() { }
    /// <summary>
    /// Both go through Transform, so they act in the current local frame, the way a canvas
    /// context's scale and translate do.
    /// </summary>
    public void Scale(double x, double y) => Transform(x, 0, 0, y, 0, 0);
    public void Translate(double x, double y) => Transform(1, 0, 0, 1, x, y);
    public void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy) => M = new[] { m11, m12, m21, m22, dx, dy };
    public void Transform(double m11, double m12, double m21, double m22, double dx, double dy) {
      // Computes M times the new matrix, so the new transform applies to points first and the
      // earlier transforms after it.
      M = new[] { M[0] * m11 + M[2] * m12, M[1] * m11 + M[3] * m12, M[0] * m21 + M[2] * m22, M[1] * m21 + M[3] * m22,
                  M[0] * dx + M[2] * dy + M[4], M[1] * dx + M[3] * dy + M[5] };
    }
    public void CommitTransform() { }
    public LineCap LineCap { get; set; }
    public LineJoin LineJoin { get; set; }
    public void ClosePath() { }
    public void BezierCurveTo(double cp1X, double cp1Y, double cp2X, double cp2Y, double x, double y) { }
    public void QuadraticCurveTo(double cpx, double cpy, double x, double y) { }
    public void Fill() { }
    public void EnableDash(float[]? segments, float strokeDashOffset, float strokeWidth) { }
    public void DisableDash() { }
    public void DrawImage(ImageElement elem, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh) { }
  }
}
