using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public interface IShowHidable {
  void Show(GraphObject obj, Diagram diagram, Tools.Tool tool);
  void Hide(Diagram diagram, Tools.Tool tool);
}
