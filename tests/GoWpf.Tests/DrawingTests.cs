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
}
