using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

public class ResizingTool : Tool {

}
