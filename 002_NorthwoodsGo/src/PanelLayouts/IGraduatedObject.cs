
namespace Northwoods.Go.PanelLayouts;

public interface IGraduatedObject {
  bool Visible { get; set; }
  int Interval { get; set; }
  Func<double, GraphObject, bool> GraduatedSkip { get; set; }
}
