using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

internal struct GraduatedMetrics {
  public double MaxLineWidth { get; set; }
  public double LastAvailableWidth { get; set; }
  public double? FontHeight { get; set; }
  public int NumLines { get; set; }
  public List<double> ArrSize { get; set; }
  public List<string> ArrText { get; set; }
  public string FirstLine { get; set; }
}
