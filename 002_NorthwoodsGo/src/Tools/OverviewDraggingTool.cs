using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

internal class OverviewDraggingTool : DraggingTool {

}
