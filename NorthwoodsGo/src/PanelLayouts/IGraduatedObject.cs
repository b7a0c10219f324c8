
namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// A Shape or TextBlock that a Graduated panel repeats as tick marks or labels along its main shape.
/// </summary>
public interface IGraduatedObject {
  /// <summary>
  /// Gets or sets whether the element is visible; an invisible one gets no marks.
  /// </summary>
  bool Visible { get; set; }
  /// <summary>
  /// Gets or sets how many tick units apart the marks of the element are; the default is 1.
  /// </summary>
  int Interval { get; set; }
  /// <summary>
  /// Gets or sets a function of the value and the element that returns true where no mark is drawn, or
  /// null.
  /// </summary>
  Func<double, GraphObject, bool> GraduatedSkip { get; set; }
}
