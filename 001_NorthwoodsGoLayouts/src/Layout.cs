
namespace Northwoods.Go.Layouts;

public class Layout {
  public Diagram Diagram { get; set; }
  public Group Group { get; set; }
  public bool IsValidLayout { get; set; }
  public bool? IsRealtime { get; set; }
  public bool IsViewportSized { get; set; }
  public virtual void InvalidateLayout() { throw new NotImplementedException(); }
  public virtual void DoLayout(IEnumerable<Part> coll = null) { throw new NotImplementedException(); }
}
