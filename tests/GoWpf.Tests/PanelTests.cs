/*
 * Checks the panel layouts by measuring and arranging small element trees with no diagram around
 * them, then comparing the resulting bounds with hand-computed rectangles. Layout runs the same
 * two passes in every test: a measure with unlimited room, then an arrange at the origin with the
 * measured size, so ActualBounds are only meaningful after it. Box makes a plain panel of fixed
 * size, so cell and stack sizes follow directly from its two numbers. Further tests cover
 * point-on-route math for links, label placement along a link segment, hit testing in a layer and
 * item lists built from bound data.
 */
using Northwoods.Go;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;
using Xunit;

namespace GoWpf.Tests;

public class PanelTests {
  static void Layout(GraphObject g) {
    g.Measure(double.PositiveInfinity, double.PositiveInfinity);
    var mb = g.MeasuredBounds;
    g.Arrange(0, 0, mb.Width, mb.Height);
  }

  static Panel Box(double w, double h) {
    return new Panel { DesiredSize = new Size(w, h) };
  }

  [Fact]
  public void TemplateWithDataShowsBoundTextSizedByTextAndMargins() {
    // This Margin reads as top 2, right 3, bottom 4, left 5, as the width and height sums below
    // show.
    var tb = new TextBlock { Name = "TEXT", Margin = new Margin(2, 3, 4, 5) }.Bind("Text", "Name");
    var template = new Part(PanelLayoutVertical.Instance).Add(
      new Panel(PanelLayoutAuto.Instance).Set(new { Padding = new Margin(1) }).Add(tb));
    var part = (Part)template.Copy();
    part.Data = new { Name = "Hello" };
    Layout(part);
    var text = (TextBlock)part.FindElement("TEXT");
    Assert.Equal("Hello", text.Text);
    // Only the copy receives the data; the template's own TextBlock stays unbound and empty.
    Assert.Equal("", tb.Text);
    var tw = text.MeasuredBounds.Width;
    Assert.True(tw > 0);
    Assert.Equal(tw + 5 + 3 + 2, part.MeasuredBounds.Width, 6);
    Assert.Equal(text.MeasuredBounds.Height + 2 + 4 + 2, part.MeasuredBounds.Height, 6);
    // Padding 1 plus left margin 5 puts the text at x = 6.
    Assert.Equal(1 + 5, text.ActualBounds.X, 6);
  }

  [Fact]
  public void TablePutsCellsInRowsAndColumns() {
    var a = Box(30, 10);
    var b = Box(20, 40);
    var c = Box(5, 5);
    b.Column = 1;
    c.Row = 1; c.Column = 1; c.Alignment = Spot.BottomRight;
    var table = new Panel(PanelLayoutTable.Instance).Add(a, b, c);
    Layout(table);
    // Row 0 is 40 high from b and column 0 is 30 wide from a, so a is centred at y = (40 - 10) / 2
    // = 15. Column 1 is 20 wide and row 1 is 5 high, so bottom-right alignment puts c at (50 - 5,
    // 40).
    Assert.Equal(new Rect(0, 15, 30, 10), a.ActualBounds);
    Assert.Equal(new Rect(30, 0, 20, 40), b.ActualBounds);
    Assert.Equal(new Rect(45, 40, 5, 5), c.ActualBounds);
    Assert.Equal(new Rect(0, 0, 50, 45), table.NaturalBounds);
  }

  [Fact]
  public void TableRowElementsAreCellsOfTheTableRow() {
    var a = Box(30, 10);
    var c = Box(20, 20);
    c.Column = 1;
    var row = new Panel(PanelLayoutTableRow.Instance) { Row = 1 }.Add(c);
    var table = new Part(PanelLayoutTable.Instance).Add(a, row);
    Layout(table);
    // The row panel spans both columns, 30 + 20 wide, and sits in row 1 just under a's 10-high
    // row.
    Assert.Equal(new Rect(0, 10, 50, 20), row.ActualBounds);
    Assert.Equal(new Point(30, 10), c.GetDocumentPoint(Spot.TopLeft));
  }

  [Fact]
  public void TableRowsGoByIndexWhateverOrderTheyWereDefinedIn() {
    var a = Box(10, 10);
    var b = Box(10, 20);
    b.Row = 1;
    var table = new Panel(PanelLayoutTable.Instance).Add(new RowDefinition { Row = 1 });
    table.Add(a, b);
    Layout(table);
    // Defining row 1 first does not make it the first row: b still lands below row 0.
    Assert.Equal(new Rect(0, 10, 10, 20), b.ActualBounds);
  }

  [Fact]
  public void TableFixedRowHeightAndColumnWidthAreTheirSizes() {
    var a = Box(10, 10);
    var table = new Panel(PanelLayoutTable.Instance).Add(a);
    table.GetRowDefinition(0).Height = 40;
    table.GetColumnDefinition(0).Width = 60;
    Layout(table);
    // The fixed 60 by 40 cell is larger than a, which is centred: (60 - 10) / 2 = 25 and (40 - 10)
    // / 2 = 15.
    Assert.Equal(new Rect(25, 15, 10, 10), a.ActualBounds);
    Assert.Equal(new Rect(0, 0, 60, 40), table.NaturalBounds);
  }

  [Fact]
  public void TableSpansFitInFixedColumnsAndRows() {
    var a = Box(40, 30);
    a.Row = 1;
    a.Column = 1;
    var wide = Box(100, 10);
    wide.ColumnSpan = 2;
    var tall = Box(10, 70);
    tall.RowSpan = 2;
    var table = new Panel(PanelLayoutTable.Instance).Add(a, wide, tall);
    table.GetColumnDefinition(0).Width = 80;
    table.GetRowDefinition(0).Height = 50;
    Layout(table);
    // Column 1 takes a's width 40 and row 1 a's height 30; wide needs only 100 - 80 = 20 more and
    // tall 70 - 50 = 20 more, so neither span enlarges them.
    Assert.Equal(40, table.GetColumnDefinition(1).ActualWidth);
    Assert.Equal(30, table.GetRowDefinition(1).ActualHeight);
  }

  [Fact]
  public void AutoMainElementFillsTheDesiredSizeInsideThePadding() {
    var main = new Shape("Rectangle");
    var auto = new Panel(PanelLayoutAuto.Instance) { DesiredSize = new Size(14, 14), Padding = new Margin(1) }.Add(main, Box(2, 2));
    Layout(auto);
    // The main element takes the panel's 14 by 14 less 1 of padding on each side.
    Assert.Equal(new Rect(1, 1, 12, 12), main.ActualBounds);
  }

  [Fact]
  public void HorizontalStacksAndStretches() {
    var a = Box(30, 10);
    var b = Box(20, 40);
    b.Margin = new Margin(0, 2, 0, 3);
    var c = new Panel { Width = 10, Stretch = Stretch.Vertical };
    var row = new Panel(PanelLayoutHorizontal.Instance).Add(a, b, c);
    Layout(row);
    // b's margin is 3 on the left and 2 on the right, so b starts at 30 + 3 = 33 and c at 33 + 20
    // + 2 = 55; c stretches to the row height of 40 set by b.
    Assert.Equal(new Rect(0, 15, 30, 10), a.ActualBounds);
    Assert.Equal(new Rect(33, 0, 20, 40), b.ActualBounds);
    Assert.Equal(new Rect(55, 0, 10, 40), c.ActualBounds);
  }

  [Fact]
  public void HitTestFindsTheElementAtAPointAndNotOutsideIt() {
    var box = Box(20, 20);
    box.Position = new Point(10, 10);
    box.Background = "red";
    var part = new Part().Add(box);
    Layout(part);
    var layer = new Layer();
    // The part goes straight into a bare layer, so hit testing is checked with no diagram.
    layer.InternalAdd(0, part, false);
    Assert.Same(box, layer.FindElementAt<GraphObject>(new Point(15, 15)));
    Assert.NotSame(box, layer.FindElementAt<GraphObject>(new Point(5, 5)));
    Assert.Null(layer.FindElementAt<GraphObject>(new Point(35, 5)));
  }

  [Fact]
  public void LinkLayoutCountsNegativeSegmentIndexesFromTheEnd() {
    var pts = new List<Point> { new Point(0, 0), new Point(100, 0), new Point(100, 50) };
    var p = PanelLayoutLink.PointOnRoute(pts, -1, 0.2, out var angle);
    // Segment -1 is the last one, from (100, 0) to (100, 50), and the fraction 0.2 counts from its
    // far end: 50 - 0.2 * 50 = 40, heading straight down at 90 degrees.
    Assert.Equal(new Point(100, 40), p);
    Assert.Equal(90, angle, 6);
    // A NaN index takes the middle of the whole 150-long route, 75 along the first segment.
    var mid = PanelLayoutLink.PointOnRoute(pts, double.NaN, 0, out angle);
    Assert.Equal(new Point(75, 0), mid);
    Assert.Equal(0, angle, 6);
  }

  [Fact]
  public void MovingALinkLabelAlongItsSegmentTakesEffectOnTheNextUpdate() {
    Node N(double x) {
      var n = new Node();
      n.Add(new Shape("Rectangle") { DesiredSize = new Size(40, 20), StrokeWidth = 0 });
      n.Position = new Point(x, 0);
      n.EnsureBounds();
      return n;
    }
    var label = new Shape("Rectangle") { DesiredSize = new Size(6, 6), StrokeWidth = 0, SegmentIndex = 0, SegmentFraction = 0.25 };
    var link = new Link();
    link.Add(new Shape(), label);
    link.FromNode = N(0);
    link.ToNode = N(100);
    link.EnsureBounds();
    // The 40-wide nodes at x = 0 and x = 100 leave the span from 40 to 100, so the label centre is
    // at 40 + 0.25 * 60 = 55, then at 40 + 0.75 * 60 = 85 after the next EnsureBounds.
    Assert.Equal(55, label.GetDocumentPoint(Spot.Center).X, 6);
    label.SegmentFraction = 0.75;
    link.EnsureBounds();
    Assert.Equal(85, label.GetDocumentPoint(Spot.Center).X, 6);
  }

  [Fact]
  public void ItemListMakesOneCopyOfTheItemTemplatePerItemStacked() {
    var header = new TextBlock { Text = "Header" };
    var template = new Part(PanelLayoutVertical.Instance).Add(header);
    template.ItemTemplate = new Panel(PanelLayoutAuto.Instance).Add(new TextBlock().Bind("Text", ""));
    template.Bind(new Binding("ItemList", "Items"));
    var part = (Part)template.Copy();
    part.Data = new { Items = new List<string> { "alpha", "b", "gamma" } };
    Layout(part);
    var elts = part._Elements;
    // One header plus one item panel for each list entry, in list order.
    Assert.Equal(4, elts.Count);
    Assert.Equal("Header", ((TextBlock)elts[0]).Text);
    var y = elts[0].ActualBounds.Bottom;
    var items = new[] { "alpha", "b", "gamma" };
    for (var i = 0; i < 3; i++) {
      var ip = (Panel)elts[i + 1];
      Assert.Equal(i, ip.ItemIndex);
      Assert.Equal(items[i], ((TextBlock)ip._Elements[0]).Text);
      // Each item panel starts where the element above it ends, so the copies stack with no gap.
      Assert.Equal(y, ip.ActualBounds.Y, 6);
      y = ip.ActualBounds.Bottom;
    }
  }
}
