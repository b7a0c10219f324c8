using Northwoods.Go.Wpf;
using SkiaSharp;
using Xunit;

namespace GoWpf.Tests;

// Parts cannot be drawn here: every colour goes through PlatformConverters.StringToColor, whose class
// initializer builds the WPF cursor table. The drawing context itself draws into a bitmap.
public class DrawingTests {
  class BitmapContext : ContextSkiaSharpBase {
    public BitmapContext(SKBitmap bmp) { Canvas = new SKCanvas(bmp); }
    public override void BeginDraw() { }
    public override void EndDraw() { Canvas.Flush(); }
  }

  [Fact]
  public void StrokeOfWidthOneIsOneUnitWideNotAHairline() {
    using var bmp = new SKBitmap(40, 40);
    var ctx = new BitmapContext(bmp);
    ctx.Canvas.Clear(SKColors.White);
    ctx.Scale(4, 4);
    ctx.CommitTransform();
    // LineWidth 1 equals the reset pen's width, so the setter changes nothing: the paint must already be 1 wide
    ctx.LineWidth = 1;
    ctx.BeginPath();
    ctx.MoveTo(0, 5);
    ctx.LineTo(10, 5);
    ctx.Stroke();
    // at scale 4 the line covers the rows 18 to 21
    Assert.Equal(SKColors.Black, bmp.GetPixel(20, 18));
    Assert.Equal(SKColors.Black, bmp.GetPixel(20, 21));
  }

  [Fact]
  public void DashIsSetAgainAfterThePenIsReset() {
    using var bmp = new SKBitmap(40, 20);
    var ctx = new BitmapContext(bmp);
    ctx.Canvas.Clear(SKColors.White);
    var dash = new float[] { 4, 4 };
    ctx.EnableDash(dash, 0, 1);
    ctx.ClearContextCache(false);
    ctx.EnableDash(new float[] { 4, 4 }, 0, 1);
    ctx.LineWidth = 2;
    ctx.BeginPath();
    ctx.MoveTo(0, 10);
    ctx.LineTo(40, 10);
    ctx.Stroke();
    Assert.Equal(SKColors.Black, bmp.GetPixel(2, 10));
    Assert.Equal(SKColors.White, bmp.GetPixel(6, 10));
  }

  [Fact]
  public void AnticlockwiseArcGoesTheOtherWayRound() {
    using var bmp = new SKBitmap(40, 40);
    var ctx = new BitmapContext(bmp);
    ctx.Canvas.Clear(SKColors.White);
    ctx.LineWidth = 2;
    ctx.BeginPath();
    ctx.Arc(20, 20, 10, 0, Math.PI / 2, true);
    ctx.Stroke();
    // from the right through the top and the left to the bottom, not through the bottom right
    Assert.NotEqual(SKColors.White, bmp.GetPixel(20, 10));
    Assert.NotEqual(SKColors.White, bmp.GetPixel(10, 20));
    Assert.Equal(SKColors.White, bmp.GetPixel(27, 27));
  }

  [Fact]
  public void TextWithAMaximumWidthStopsThere() {
    using var bmp = new SKBitmap(200, 30);
    var ctx = new BitmapContext(bmp);
    ctx.Canvas.Clear(SKColors.White);
    ctx.FillText("MMMMMMMMMMMM", 0, 0, 20, 30);
    bool Inked(int x0, int x1) {
      for (int x = x0; x < x1; x++) for (int y = 0; y < 30; y++) if (bmp.GetPixel(x, y) != SKColors.White) return true;
      return false;
    }
    Assert.True(Inked(0, 30));
    Assert.False(Inked(35, 200));
  }
}
