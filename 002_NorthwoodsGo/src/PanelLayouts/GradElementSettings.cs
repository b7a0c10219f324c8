
namespace Northwoods.Go.PanelLayouts;

public class GradElementSettings {
  internal int _Interval;
  internal Func<double, TextBlock, string> _GraduatedFunction;
  internal Func<double, GraphObject, bool> _GraduatedSkip;
  internal GradElementSettings Copy() { throw new NotImplementedException(); }
}
