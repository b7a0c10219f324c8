using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

internal static class DoubleExtensions {
  public static bool IsNaN(this double d) { throw new NotImplementedException(); }
}
