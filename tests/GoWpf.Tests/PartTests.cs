/*
 * Checks how parts place themselves, relate to each other and are found. This covers location
 * versus position under a location spot and location element, and tree and group membership with
 * the visibility that follows from collapsing. It also covers placeholder bounds, the default
 * layout of unplaced nodes, z-order and hit testing in a layer, and adornment categories. NodeAt
 * builds a node holding one red box and brings its bounds up to date, so the node has a real size
 * before use. Links and groups are wired by setting FromNode, ToNode and ContainingGroup directly,
 * with no diagram or model.
 */
using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
using Xunit;

namespace GoWpf.Tests;

public class PartTests {
  static Panel Box(double w, double h, string name = null) {
    // The red background gives the box an area that hit testing can find.
    return new Panel { DesiredSize = new Size(w, h), Name = name, Background = "red" };
  }

  static Node NodeAt(double x, double y, double w, double h) {
    var n = new Node();
    n.Add(Box(w, h));
    n.Location = new Point(x, y);
    n.EnsureBounds();
    return n;
  }

  [Fact]
  public void LocationNamesTheLocationSpotOfTheLocationElement() {
    var n = new Node(PanelLayoutVertical.Instance) { LocationSpot = Spot.Center, LocationElementName = "BODY" };
    n.Add(Box(40, 10), Box(40, 20, "BODY"));
    n.Location = new Point(100, 100);
    n.EnsureBounds();
    // the centre of BODY, which lies 10 below the top of the node, is at the location
    Assert.Equal(new Rect(80, 80, 40, 30), n.ActualBounds);
    n.Position = new Point(0, 0);
    // Setting Position moves the location with it: (0, 0) plus BODY's centre offset (20, 20).
    Assert.Equal(new Point(20, 20), n.Location);
  }

  [Fact]
  public void ResizedPartKeepsItsLocation() {
    var box = Box(20, 20);
    var n = new Node { LocationSpot = Spot.Center };
    n.Add(box);
    n.Location = new Point(50, 50);
    n.EnsureBounds();
    box.DesiredSize = new Size(40, 60);
    n.EnsureBounds();
    Assert.Equal(new Point(50, 50), n.Location);
    // The box grows about the centre location: 50 - 40 / 2 = 30 and 50 - 60 / 2 = 20.
    Assert.Equal(new Rect(30, 20, 40, 60), n.ActualBounds);
  }

  [Fact]
  public void ArrangingAgainLeavesThePartWhereItIs() {
    var n = new Node { LocationSpot = Spot.Center };
    // Sizes with many decimals, so that halving them gives no round numbers.
    n.Add(Box(31.522847498, 37.655659998));
    n.Location = new Point(59.5, 30);
    n.EnsureBounds();
    var b = n.ActualBounds;
    // with nothing changed, no rounding of location to position and back may move the part
    for (int i = 0; i < 2; i++) {
      n.InvalidateArrange();
      n.EnsureBounds();
      Assert.Equal(b, n.ActualBounds);
    }
  }

  [Fact]
  public void UndoingAResizePutsThePartBackAtItsLocation() {
    var box = Box(60, 40);
    var n = new Node { LocationSpot = Spot.Center };
    n.Add(box);
    n.Location = new Point(0, 0);
    n.EnsureBounds();
    // a resize by the bottom-right corner: the part grows about its location, then moves to keep its top-left corner
    box.DesiredSize = new Size(90, 60);
    n.EnsureBounds();
    // Growing to 90 by 60 about the centre location (0, 0) leaves Position at (-45, -30).
    var grown = n.Position;
    // Moving the location by (15, 10) brings the top-left back to (-30, -20), as a corner resize
    // would.
    n.Location = new Point(15, 10);
    n.EnsureBounds();
    // undo replays the recorded changes backwards: the location, the position it had before, the size
    n.Location = new Point(0, 0);
    n.Position = grown;
    box.DesiredSize = new Size(60, 40);
    n.EnsureBounds();
    Assert.Equal(new Point(0, 0), n.Location);
    // Shrinking about location (0, 0) again gives the original 60 by 40 bounds centred there.
    Assert.Equal(new Rect(-30, -20, 60, 40), n.ActualBounds);
  }

  [Fact]
  public void ElementsBoundToThePartFollowItsState() {
    var mark = Box(5, 5);
    // OfElement binds to a property of the part itself rather than its data, so Visible follows
    // IsSelected though the node has no Data.
    mark.Bind(new Northwoods.Go.Models.Binding("Visible", "IsSelected").OfElement());
    var n = new Node();
    n.Add(mark);
    n.IsSelected = true;
    Assert.True(mark.Visible);
    n.IsSelected = false;
    Assert.False(mark.Visible);
  }

  [Fact]
  public void TreeParentAndChildrenFollowTheLinks() {
    var a = new Node();
    var b = new Node();
    var c = new Node();
    var ab = new Link { FromNode = a, ToNode = b };
    Assert.False(a.IsTreeLeaf);  // its one child, whose link got its ToNode last
    var ac = new Link { FromNode = a, ToNode = c };
    Assert.Same(a, b.FindTreeParentNode());
    Assert.Same(ab, b.FindTreeParentLink());
    Assert.Null(a.FindTreeParentNode());
    // Children are listed in the order their links were made.
    Assert.Equal(new[] { b, c }, a.FindTreeChildrenNodes());
    Assert.False(a.IsTreeLeaf);
    Assert.True(b.IsTreeLeaf);
    // Clearing the link's ToNode drops c from a's children.
    ac.ToNode = null;
    Assert.Equal(new[] { b }, a.FindTreeChildrenNodes());
  }

  [Fact]
  public void CollapsingATreeHidesTheSubtreeAndItsLinks() {
    var a = new Node();
    var b = new Node();
    var c = new Node();
    var ab = new Link { FromNode = a, ToNode = b };
    new Link { FromNode = b, ToNode = c };
    a.IsTreeExpanded = false;
    // Collapsing a hides its whole subtree, c included through b, and the link into it.
    Assert.False(b.IsVisible());
    Assert.False(c.IsVisible());
    Assert.False(ab.IsVisible());
    a.IsTreeExpanded = true;
    Assert.True(c.IsVisible());
    Assert.True(ab.IsVisible());
  }

  [Fact]
  public void GroupPlaceholderCoversTheMembersWithItsPadding() {
    var g = new Group(PanelLayoutAuto.Instance);
    g.Add(new Placeholder { Padding = new Margin(5) });
    var n1 = NodeAt(0, 0, 20, 20);
    var n2 = NodeAt(50, 30, 20, 20);
    n1.ContainingGroup = g;
    n2.ContainingGroup = g;
    // Setting ContainingGroup on each node is all that makes it a member.
    Assert.Equal(new HashSet<Part> { n1, n2 }, new HashSet<Part>(g.MemberParts));
    Assert.True(n2.IsMemberOf(g));
    g.EnsureBounds();
    // The members cover (0, 0) to (70, 50); 5 of padding on every side gives (-5, -5, 80, 60).
    Assert.Equal(new Rect(-5, -5, 80, 60), g.ActualBounds);
    n2.Location = new Point(60, 30);
    // The moved member is updated before the group, which sizes its placeholder from the members'
    // bounds: they now reach x = 80, so the width is 90.
    n2.EnsureBounds();
    g.EnsureBounds();
    Assert.Equal(new Rect(-5, -5, 90, 60), g.ActualBounds);
    n2.ContainingGroup = null;
    g.EnsureBounds();
    // With n2 gone, only n1's 20 by 20 remains, which is 30 by 30 with the padding.
    Assert.Equal(new Rect(-5, -5, 30, 30), g.ActualBounds);
  }

  [Fact]
  public void CopiedAdornmentHasItsOwnPlaceholder() {
    var template = new Adornment(PanelLayoutAuto.Instance);
    template.Add(new Placeholder());
    var copy = (Adornment)template.Copy();
    Assert.True(copy.HasPlaceholder());
    // The copy must not share the template's placeholder object.
    Assert.NotSame(template.Placeholder, copy.Placeholder);
  }

  [Fact]
  public void CollapsedGroupHidesItsMembers() {
    var outer = new Group();
    var inner = new Group { ContainingGroup = outer };
    var n = new Node { ContainingGroup = inner };
    outer.IsSubGraphExpanded = false;
    // Collapsing the outer group hides members two levels down, the inner group included.
    Assert.False(n.IsVisible());
    Assert.False(inner.IsVisible());
    outer.IsSubGraphExpanded = true;
    // Re-expanding shows n again, since inner itself was never collapsed.
    Assert.True(n.IsVisible());
  }

  [Fact]
  public void LinkBetweenMembersOfACollapsedGroupIsHidden() {
    var g = new Group();
    var x = new Node { ContainingGroup = g };
    var z = new Node { ContainingGroup = g };
    var xz = new Link { FromNode = x, ToNode = z };
    var ez = new Link { FromNode = new Node(), ToNode = z };
    g.IsSubGraphExpanded = false;
    Assert.False(xz.IsVisible());
    // ez has one end outside g, so it stays visible; only xz, whose ends are both inside, is
    // hidden.
    Assert.True(ez.IsVisible());
  }

  [Fact]
  public void UnnestedPartsLeaveOutMembersOfOtherParts() {
    var g = new Group();
    var n = new Node { ContainingGroup = g };
    var m = new Node();
    // n is left out because its group g is in the list too.
    Assert.Equal(new HashSet<Part> { g, m }, new HashSet<Part>(Part.FindUnnestedNodes(new Part[] { n, g, m })));
  }

  [Fact]
  public void LayoutGivesNodesWithoutALocationPlacesInRows() {
    var placed = NodeAt(0, 0, 20, 20);
    var a = new Node();
    a.Add(Box(20, 20));
    var b = new Node();
    b.Add(Box(20, 20));
    new Northwoods.Go.Layouts.Layout().DoLayout(new Part[] { placed, a, b });
    a.EnsureBounds();
    b.EnsureBounds();
    Assert.Equal(new Point(0, 0), placed.Location);
    // The unplaced nodes go in a row below the placed one, 30 apart, which is 10 more than their
    // 20 size.
    Assert.Equal(new Point(0, 30), a.Location);
    Assert.Equal(new Point(30, 30), b.Location);
  }

  [Fact]
  public void LayoutPlacesAGroupThatStillNeedsALocation() {
    var placed = NodeAt(0, 0, 20, 20);
    var g = new Group(PanelLayoutAuto.Instance);
    g.Add(new Placeholder());
    var m = NodeAt(0, 0, 20, 20);
    m.ContainingGroup = g;
    g.EnsureBounds();
    // The group's bounds are computed first so the layout has a size to place, and NeedsLocation
    // marks it as not yet placed.
    g.NeedsLocation = true;
    new Northwoods.Go.Layouts.Layout().DoLayout(new Part[] { placed, g });
    Assert.Equal(new Point(0, 30), g.Location);
    Assert.False(g.NeedsLocation);
  }

  [Fact]
  public void LayerFindsTheFrontmostPartAtAPoint() {
    var layer = new Layer();
    var back = NodeAt(0, 0, 50, 50);
    var front = NodeAt(20, 20, 50, 50);
    layer.InternalAdd(99999999, front, false);
    // Both parts get the same large index, front first.
    layer.InternalAdd(99999999, back, false);
    back.ZOrder = -1;
    // ZOrder -1 puts back ahead of front in Parts, which runs from back to front.
    Assert.Equal(new Part[] { back, front }, layer.Parts);
    // (30, 30) is inside both nodes, so the frontmost one is found; (10, 10) is inside back only.
    Assert.Same(front, layer.FindElementAt<Part>(new Point(30, 30), o => o.Part));
    Assert.Same(back, layer.FindElementAt<Part>(new Point(10, 10), o => o.Part));
  }

  [Fact]
  public void SelectionAdornmentLetsClicksThroughItsPlaceholder() {
    // made as the diagram's default selection adornment: a stroked box around a Placeholder, in front of the node
    var layer = new Layer();
    var n = NodeAt(0, 0, 40, 40);
    var ad = new Adornment(PanelLayoutAuto.Instance) { AdornedElement = n };
    ad.Add(new Shape { Fill = null, Stroke = "dodgerblue", StrokeWidth = 3 }, new Placeholder { Margin = new Margin(1.5) });
    ad.EnsureBounds();
    layer.InternalAdd(99999999, n, false);
    layer.InternalAdd(99999999, ad, false);
    // The point lies under the adornment's unfilled shape and its placeholder, yet the node behind
    // them is found.
    Assert.Same(n, layer.FindElementAt<Part>(new Point(20, 20), o => o.Part));
  }

  [Fact]
  public void GroupGoesBehindTheNodesThatJoinIt() {
    // as Ctrl+G does: the group is added after the nodes, which then join it
    var layer = new Layer();
    var a = NodeAt(0, 0, 40, 40);
    var g = new Group();
    layer.InternalAdd(99999999, a, false);
    layer.InternalAdd(99999999, g, false);
    a.ContainingGroup = g;
    // Joining the group puts g before a in the layer, so the group is drawn behind its member.
    Assert.Equal(new Part[] { g, a }, layer.Parts);
  }

  [Fact]
  public void AdornmentsMadeByAToolKeepTheirOwnCategories() {
    var link = new Part();
    var from = new Adornment { AdornedElement = link };
    link.AddAdornment("RelinkFrom", from);
    var to = new Adornment { AdornedElement = link };
    link.AddAdornment("RelinkTo", to);
    Assert.Same(from, link.FindAdornment("RelinkFrom"));
    Assert.Same(to, link.FindAdornment("RelinkTo"));
    // AddAdornment records on the adornment the category it was given.
    Assert.Equal("RelinkTo", to.Category);
    // An empty category matches neither adornment.
    Assert.Null(link.FindAdornment(""));
  }
}
