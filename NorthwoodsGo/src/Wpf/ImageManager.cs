using System.IO;
using System.Net.Http;
using System.Windows.Media.Imaging;

using SkiaSharp;

namespace Northwoods.Go.Wpf;

/// <summary>
/// A cache that manages the loading of images.
/// </summary>
/// <remarks>
/// This class maps each image path to an <see cref="ImageElement"/> that represents that image.
/// When an image has been loaded, the <see cref="ImageElement"/>'s Image or Svg and its size are set.
/// </remarks>
internal class ImageManager : IImageManager {
  private readonly Dictionary<string, ImageElement> _PictureMap = new();
  private static readonly HttpClient _Client = new();

  public ImageManager() {
    _Client.DefaultRequestHeaders.Add("User-Agent", "GoDiagram Image Getter");
  }

  /// <summary>
  /// The dictionary of all <see cref="ImageElement"/>
  /// that represents the requested images.
  /// </summary>
  public Dictionary<string, ImageElement> PictureMap => _PictureMap;

  /// <summary>
  /// An asynchronous operation to get a URI and set the <see cref="ImageElement"/>'s Image or Svg from that URI.
  /// </summary>
  /// <param name="uri"></param>
  /// <param name="pic"></param>
  /// <returns></returns>
  /// <remarks>
  /// For SVGs, the image needs to have a loader to load it, otherwise it won't display.
  /// <see cref="ImageElement.SvgLoader"/> must be set before any SVG image can be loaded.
  /// </remarks>
  public async Task GetImageForURI(string uri, ImageElement pic) {
    // Sources are tried in a fixed order: app resource, file or URI, encoded file, HTTP download,
    // then base64 text. The first one that yields an image wins, and the rest are skipped.
    SKImage? img = null;

    // Only names ending in ".svg" (case-sensitive) take the vector path. If the SVG fails, no
    // raster source is tried and the image is marked as errored.
    if (uri.EndsWith(".svg")) {
      var svg = await GetSvg(uri);
      if (svg is not null) {
        SetImage(pic, svg);
        return;
      }
    }
    else {
      // The pack URI resolves the path against resources compiled into the entry assembly.
      try {
        // First, try to load a WPF BitmapImage
        var bi = new BitmapImage(new Uri($"pack://application:,,,/{System.Reflection.Assembly.GetEntryAssembly()?.GetName().Name};component/{uri}"));
        if (bi is not null)
          img = bi.ToSKImage();
      }
      catch (Exception) { }

      if (img is not null) {
        SetImage(pic, img);
        return;
      }

      try {
        // Second, try to load a WPF BitmapImage
        var bi = new BitmapImage(new Uri(uri, UriKind.RelativeOrAbsolute));
        if (bi is not null) {
          // A bitmap is accepted only if it is wider or taller than one pixel. A 1x1 result falls
          // through to the later sources.
          if (bi.Height > 1 || bi.Width > 1) {
            img = bi.ToSKImage();
          }
        }
      }
      catch (Exception) { }

      if (img is not null) {
        SetImage(pic, img);
        return;
      }

      try {
        // This overload reads the string as a file path and decodes it with Skia's own codecs.
        img = SKImage.FromEncodedData(uri);
      }
      catch (Exception) { }

      if (img is not null) {
        SetImage(pic, img);
        return;
      }
      try {
        using var response = await _Client.GetAsync(uri);
        if (response.IsSuccessStatusCode) {
          using var fileStream = await response.Content.ReadAsStreamAsync();
          if (fileStream is not null)
            img = SKImage.FromEncodedData(fileStream);
        }
      }
      catch (Exception) { }

      if (img is not null) {
        SetImage(pic, img);
        return;
      }

      // As a last resort, the whole string is read as base64 image bytes. A string that is not
      // base64 throws and is ignored here.
      try {
        using var ms = new MemoryStream(Convert.FromBase64String(uri));
        if (ms is not null)
          img = SKImage.FromEncodedData(ms);
      }
      catch (Exception) { }

      if (img is not null) {
        SetImage(pic, img);
        return;
      }
    }

    // Each attempt's exceptions are swallowed so the next source gets a turn. The element is
    // marked errored only when every source has failed.
    Picture.ImageError(pic, "errored");
    Trace.Warn($"Unable to load image {uri}");
  }

  private async Task<SKPicture?> GetSvg(string uri) {
    var load = ImageElement.SvgLoader;
    if (load is null) {
      Trace.Warn($"Unable to load SVG image {uri}: ImageElement.SvgLoader is not set");
      return null;
    }

    SKPicture? svg = null;

    // The local file is tried first, then HTTP. The SvgLoader delegate parses whichever stream
    // opens.
    try {
      using var svgStream = File.OpenRead(uri);
      svg = load(svgStream);
    }
    catch (Exception) { }

    if (svg is not null) {
      return svg;
    }

    try {
      using var response = await _Client.GetAsync(uri);
      if (response.IsSuccessStatusCode) {
        using var svgStream = await response.Content.ReadAsStreamAsync();
        if (svgStream is not null)
          svg = load(svgStream);
      }
    }
    catch (Exception) { }

    return svg;
  }

  /// <summary>
  /// Width and Height come from the decoded pixels and are set before ImageLoaded is raised.
  /// </summary>
  private static void SetImage(ImageElement pic, SKImage img) {
    pic.Image = img;
    pic.Width = img.Width;
    pic.Height = img.Height;
    Picture.ImageLoaded(pic, "loaded");
  }

  private static void SetImage(ImageElement pic, SKPicture svg) {
    pic.Svg = svg;
    // An SVG's size is taken from its cull rectangle.
    pic.Width = svg.CullRect.Width;
    pic.Height = svg.CullRect.Height;
    Picture.ImageLoaded(pic, "loaded");
  }
}
