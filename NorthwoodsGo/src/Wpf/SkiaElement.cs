/*
 * Software-rendered WPF element that lets subscribers paint with Skia into a WriteableBitmap
 * whenever WPF renders it. OnRender gets the device-pixel size from the DPI transform and reuses
 * or recreates the bitmap. It then wraps the locked back buffer in a Skia surface scaled to
 * logical units and raises PaintSurface. Finally it marks the whole bitmap dirty and draws it at
 * the element's logical size.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;

using SkiaSharp;

namespace Northwoods.Go.Wpf;

internal sealed class SkiaElement : FrameworkElement {
  private const double BitmapDpi = 96.0;

  private readonly bool _DesignMode;

  private WriteableBitmap? _Bitmap;

  public event SkiaPaintHandler? PaintSurface;

  public SkiaElement() {
    _DesignMode = DesignerProperties.GetIsInDesignMode(this);
  }

  protected override void OnRender(DrawingContext drawingContext) {
    base.OnRender(drawingContext);

    if (_DesignMode || Visibility != Visibility.Visible) {
      return;
    }

    var source = PresentationSource.FromVisual(this);
    if (source is null) {
      return;
    }

    var width = ActualWidth;
    var height = ActualHeight;
    if (!IsPositive(width) || !IsPositive(height)) {
      return;
    }

    var matrix = source.CompositionTarget.TransformToDevice;
    var dpiScaleX = (float)matrix.M11;
    var dpiScaleY = (float)matrix.M22;

    // The cast truncates: 200.5 by 100 logical units at a 1.5 scale gives (int)300.75 = 300 by 150
    // pixels.
    var pixelWidth = (int)(width * dpiScaleX);
    var pixelHeight = (int)(height * dpiScaleY);
    if (pixelWidth <= 0 || pixelHeight <= 0) {
      return;
    }

    var info = new SKImageInfo(
        pixelWidth,
        pixelHeight,
        SKImageInfo.PlatformColorType,
        SKAlphaType.Premul);

    if (_Bitmap is null ||
        _Bitmap.PixelWidth != pixelWidth ||
        _Bitmap.PixelHeight != pixelHeight) {
      // The bitmap is recreated only when the pixel size changes. A DPI of 96 times the scale
      // makes WPF treat, for example, 300 pixels at 144 dpi as 200 logical units.
      _Bitmap = new WriteableBitmap(
          pixelWidth,
          pixelHeight,
          BitmapDpi * dpiScaleX,
          BitmapDpi * dpiScaleY,
          PixelFormats.Pbgra32,
          palette: null);
    }

    // Lock must come before writing through BackBuffer, and AddDirtyRect must come before Unlock
    // so that WPF picks up the new pixels.
    _Bitmap.Lock();

    using (var surface = SKSurface.Create(info, _Bitmap.BackBuffer, _Bitmap.BackBufferStride)) {
      var canvas = surface.Canvas;
      canvas.Scale(dpiScaleX, dpiScaleY);

      PaintSurface?.Invoke(
          canvas,
          new SKSizeI(pixelWidth, pixelHeight),
          new SKSize((float)width, (float)height));

      canvas.Flush();
    }

    _Bitmap.AddDirtyRect(new Int32Rect(0, 0, pixelWidth, pixelHeight));
    _Bitmap.Unlock();

    drawingContext.DrawImage(_Bitmap, new Rect(0, 0, width, height));
  }

  protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo) {
    base.OnRenderSizeChanged(sizeInfo);
    InvalidateVisual();
  }

  private static bool IsPositive(double value) {
    return !double.IsNaN(value) && !double.IsInfinity(value) && value > 0;
  }
}
