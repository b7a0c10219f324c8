using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public interface IImageManager {
  Dictionary<string, ImageElement> PictureMap { get; }
  Task GetImageForURI(string uri, ImageElement pic);
}
