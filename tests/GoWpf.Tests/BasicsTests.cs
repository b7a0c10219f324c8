/*
 * Checks the basic value types: how Spot values classify themselves, how Rect.Union treats
 * rectangles that are not real, how Transform composes and inverts, and how colour strings parse.
 * _ColorToRgba puts its result in the shared Colors._RGBA rather than returning it, so each
 * assertion has to read that field right after the parse it checks.
 */
using Northwoods.Go;
using Xunit;

namespace GoWpf.Tests;

public class BasicsTests {
  [Fact]
  public void UnsetSpotIsDefaultAndTopLeftIsNot() {
    Spot unset = default;
    Assert.True(unset.IsDefault());
    Assert.Equal(Spot.Default, unset);
    Assert.False(unset.IsSpot());
    Assert.False(Spot.TopLeft.IsDefault());
    Assert.NotEqual(Spot.None, Spot.Default);
  }

  [Fact]
  public void SideSpotsAreSidesNotSpots() {
    Assert.True(Spot.LeftSide.IsSide());
    Assert.True(Spot.LeftSide.IsNoSpot());
    Assert.True(Spot.LeftSide.IncludesSide(Spot.LeftSide));
    Assert.False(Spot.LeftSide.IncludesSide(Spot.RightSide));
    Assert.False(Spot.None.IsSide());
    Assert.False(Spot.Center.IsSide());
  }

  [Fact]
  public void UnionIgnoresRectsThatAreNotReal() {
    var r = new Rect(0, 0, 10, 10);
    Assert.Equal(r, r.Union(Rect.NoRect));
    Assert.Equal(r, Rect.NoRect.Union(r));
    Assert.Equal(new Rect(0, 0, 20, 15), r.Union(new Rect(15, 5, 5, 10)));
  }

  [Fact]
  public void ScaleThenTranslateMapsDocumentToView() {
    // as Diagram.TransformDocToView builds it: view = (doc - position) * scale
    var t = new Transform();
    // Scale and then Translate put the translation in the unscaled frame, so (15, 25) maps to ((15
    // - 10) * 2, (25 - 20) * 2) = (10, 10).
    t.Scale(2);
    t.Translate(-10, -20);
    var v = t.TransformPoint(new Point(15, 25));
    Assert.Equal(new Point(10, 10), v);
    Assert.Equal(new Point(15, 25), t.InvertedTransformPoint(v));
  }

  [Fact]
  public void RotationTurnsClockwiseAboutTheGivenPoint() {
    var t = new Transform();
    // The pivot (5, 5) sits 5 to the left of (10, 5). With y pointing down, a clockwise quarter
    // turn brings that point to 5 below the pivot, (5, 10). EqualsApprox absorbs the error left by
    // sine and cosine.
    t.Rotate(90, 5, 5);
    var p = t.TransformPoint(new Point(10, 5));
    Assert.True(p.EqualsApprox(new Point(5, 10)));
    Assert.True(new Point(1, 0).Rotate(90).EqualsApprox(new Point(0, 1)));
  }

  [Fact]
  public void ColorStringsParse() {
    // The test expects eight hex digits to be read with alpha last, giving 128 / 255, which is why
    // it compares only six decimals.
    Colors._ColorToRgba("#FF000080");
    Assert.Equal((255.0, 0.0, 0.0), (Colors._RGBA.R, Colors._RGBA.G, Colors._RGBA.B));
    Assert.Equal(128 / 255.0, Colors._RGBA.A, 6);
    Colors._ColorToRgba("rgba(0, 128, 255, 0.5)");
    Assert.Equal((0.0, 128.0, 255.0, 0.5), (Colors._RGBA.R, Colors._RGBA.G, Colors._RGBA.B, Colors._RGBA.A));
    Colors._ColorToRgba("lightblue");
    Assert.Equal((173.0, 216.0, 230.0), (Colors._RGBA.R, Colors._RGBA.G, Colors._RGBA.B));
    // Lightening by 0.9 is expected to push a dark named colour far enough that IsDark turns
    // false.
    Assert.True(Colors.IsDark("navy"));
    Assert.False(Colors.IsDark(Colors.Lighten("navy", 0.9)));
  }
}
