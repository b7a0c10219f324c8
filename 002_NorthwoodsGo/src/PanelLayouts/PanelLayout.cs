
namespace Northwoods.Go.PanelLayouts;

public abstract class PanelLayout {
  public abstract void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh);
  public abstract void Arrange(Panel panel, IList<GraphObject> children, Rect union);
  internal virtual void Draw(Panel panel, IDrawingContext context, Diagram diagram) { throw new NotImplementedException(); }
}
