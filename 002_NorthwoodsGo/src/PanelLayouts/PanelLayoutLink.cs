
namespace Northwoods.Go.PanelLayouts;

public sealed class PanelLayoutLink : PanelLayout {
  public static PanelLayoutLink Instance { get; }
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) { throw new NotImplementedException(); }
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) { throw new NotImplementedException(); }
}
