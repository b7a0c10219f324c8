namespace Northwoods.Go;

/// <summary>
/// Something a tool shows for a GraphObject and hides again: an Adornment as context menu or tooltip, or a
/// text editor.
/// </summary>
public interface IShowHidable {
  /// <summary>
  /// Shows this for obj in the diagram, on behalf of the tool.
  /// </summary>
  void Show(GraphObject obj, Diagram diagram, Tools.Tool tool);
  /// <summary>
  /// Hides this again from the diagram, on behalf of the tool that showed it.
  /// </summary>
  void Hide(Diagram diagram, Tools.Tool tool);
}
