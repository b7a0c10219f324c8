using System.Windows.Media.Imaging;

using SkiaSharp;

using WpfMediaColor = System.Windows.Media.Color;
using WpfMediaPixelFormats = System.Windows.Media.PixelFormats;

namespace Northwoods.Go.Wpf;

/// <summary>
/// A static class of extension methods on two WPF classes: <see cref="WpfMediaColor"/> and <see cref="BitmapSource"/>.
/// </summary>
internal static class SkiaWpfExtensions {

  /// <summary>
  /// Extends <see cref="WpfMediaColor"/> to convert it into SkiaSharp's <see cref="SKColor"/>.
  /// </summary>
  /// <param name="color"></param>
  /// <returns></returns>
  public static SKColor ToSKColor(this WpfMediaColor color) {
    // Channels are copied as they are. Both types hold unpremultiplied 0–255 values.
    return new SKColor(color.R, color.G, color.B, color.A);
  }

  /// <summary>
  /// Extends <see cref="BitmapSource"/> to convert it into SkiaSharp's <see cref="SKImage"/>.
  /// </summary>
  /// <param name="bitmap"></param>
  /// <returns></returns>
  public static SKImage ToSKImage(this BitmapSource bitmap) {
    var info = new SKImageInfo(bitmap.PixelWidth, bitmap.PixelHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
    // Skia allocates the pixel memory. WPF pixels are converted to premultiplied BGRA and copied
    // straight into it, row by row, with Skia's stride.
    var image = SKImage.Create(info);
    using var pixels = image.PeekPixels();

    var convertedBitmap = new FormatConvertedBitmap(bitmap, WpfMediaPixelFormats.Pbgra32, null, 0);
    convertedBitmap.CopyPixels(new(0, 0, info.Width, info.Height), pixels.GetPixels(), info.BytesSize, info.RowBytes);
    return image;
  }

}
