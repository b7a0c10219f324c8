namespace Northwoods.Go;

/// <summary>
/// Loads the images that Pictures show, keeping one ImageElement per image source.
/// </summary>
public interface IImageManager {
  /// <summary>
  /// The ImageElement of each requested image, keyed by its source.
  /// </summary>
  Dictionary<string, ImageElement> PictureMap { get; }
  /// <summary>
  /// Loads the image at uri (resource, file, URL or base64 data; SVG through ImageElement.SvgLoader) into
  /// pic, then reports it loaded or errored.
  /// </summary>
  Task GetImageForURI(string uri, ImageElement pic);
}
