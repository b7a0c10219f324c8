using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

internal struct RGBAColor {
  public double R;
  public double G;
  public double B;
  public double A;
}
