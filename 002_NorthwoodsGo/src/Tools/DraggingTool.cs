using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

public class DraggingTool : Tool {
  public DraggingOptions DragOptions { get; set; }
  public bool IsComplexRoutingRealtime { get; set; }
  internal static DraggingTool _Source;
  internal static Diagram _CurrentDiagram;
  internal static DropEffect ComputeDropEffect(Diagram diagram) { throw new NotImplementedException(); }
}
