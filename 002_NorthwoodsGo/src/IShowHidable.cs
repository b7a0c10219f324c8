namespace Northwoods.Go;

public interface IShowHidable {
  void Show(GraphObject obj, Diagram diagram, Tools.Tool tool);
  void Hide(Diagram diagram, Tools.Tool tool);
}
