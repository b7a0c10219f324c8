using System;
using System.IO;
using SkiaSharp;
using System.Collections.Generic;
using System.Windows.Media.Imaging;
using Northwoods.Go.Wpf;

namespace Northwoods.Go {
  /// <summary>
  /// Holds a loaded bitmap, its Skia copy and downscaled variants keyed by integer ratio.
  /// </summary>
  public class ImageElement {
    static readonly BmpBitmapEncoder _Encoder = new BmpBitmapEncoder();
    internal static int _MaxPixelRatio = 4;

    internal Dictionary<int, SKImage> _SmallerImages;

    // used by both Picture (external image) and ImageRef (internal image)
    public ImageElement(string uri, BitmapSource img) {
      // Marks the element undrawable before any image is attached.
      _Init(uri);
      if (img != null) {
        Image = img.ToSKImage();
        PlatformImage = img;
        // WPF Width/Height are device-independent units (1/96 inch), not necessarily pixels.
        Width = img.Width;
        Height = img.Height;
        // Notified last, so handlers already see Image, PlatformImage and the size.
        Picture.ImageLoaded(this, "loaded");
      }
    }

    internal SKImage Image { get; set; }  // cache, Skia Image's inner ImageSource
    internal SKPicture Svg { get; set; }  // cache, Skia Image's inner Svg
    public static Func<Stream, SKPicture> SvgLoader { get; set; }  // delegate that creates a Skia SVG picture from a stream
    public BitmapSource PlatformImage { get; internal set; } // Image's WPF BitmapSource

    /// <summary>
    /// Callers must cache the ratio first. An uncached ratio throws KeyNotFoundException.
    /// </summary>
    internal SKImage _GetSmallerImage(int ratio) {
      if (_SmallerImages == null) {
        return null;
      }
      return _SmallerImages[ratio];
    }
    internal void _CacheSmallerImage(int ratio) {
      if (_SmallerImages == null) {
        _SmallerImages = new Dictionary<int, SKImage>();
      }
      // Each ratio is resampled only once.
      if (_SmallerImages.TryGetValue(ratio, out SKImage prev)) {
        return;
      }
      var sbmp = SKBitmap.FromImage(Image);
      // Integer division: a 1000×750 image at ratio 4 becomes 250×187. Ratio must be positive, and
      // Image must be set.
      var res = new SKImageInfo(Image.Width / ratio, Image.Height / ratio);
      using (var s = sbmp.Resize(res, new SKSamplingOptions(SKCubicResampler.Mitchell))) {
        _SmallerImages[ratio] = SKImage.FromBitmap(s);
      }
    }

    private void _Init(string uri) {
      Src = uri;
      _CannotDraw = true;
    }

    public string Src { get; internal set; }
    /// <summary>
    /// Not valid until Complete is set.
    /// </summary>
    public double Width { get; internal set; }
    /// <summary>
    /// Not valid until Complete is set.
    /// </summary>
    public double Height { get; internal set; }
    /// <summary>
    /// Not valid until Complete is set.
    /// </summary>
    public bool IsLoaded { get; internal set; }
    public bool IsComplete { get; internal set; }

    // whenever we create a new instance, record the diagram in here
    internal HashSet<Diagram> _Diagrams { get; set; }
    // the original image will be used for drawing, unless scaled down, in which case we use this multiplier
    internal double _Ratio { get; set; }
    // these two are used to temporarily remove the error/success handlers while actually downloading an image
    internal object _SavedErrorEvent { get; set; }
    internal object _SavedSuccessEvent { get; set; }
    internal bool _AttachedEvents { get; set; }
    internal virtual bool _CannotDraw { get; set; } = false;
  }
}
