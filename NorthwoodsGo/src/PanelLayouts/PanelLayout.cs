namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// A PanelLayout sizes and positions the elements of the <see cref="Panel"/>s whose
/// <see cref="Panel.Type"/> it is. There is one instance of each kind, shared by all panels, so
/// all state is kept on the panel.
/// </summary>
public abstract class PanelLayout {
  /// <summary>
  /// Measures the elements within the given space and sets union to the area they take,
  /// in the panel's coordinates inside its padding.
  /// </summary>
  public abstract void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh);

  /// <summary>
  /// Arranges the measured elements. The union has the X and Y that Measure found and the
  /// panel's arranged width and height, padding included.
  /// </summary>
  public abstract void Arrange(Panel panel, IList<GraphObject> children, Rect union);

  /// <summary>
  /// Draws the panel's elements in order; layouts that draw their elements otherwise override this.
  /// </summary>
  internal virtual void Draw(Panel panel, IDrawingContext context, Diagram diagram) {
    var elts = panel._Elements;
    for (var i = 0; i < elts.Count; i++) {
      var elt = elts[i];
      if (elt.Visible) elt.Draw(context, diagram);
    }
  }

  // the alignment of an element: its own, else the panel's default, else Center
  internal static Spot EffectiveAlignment(Panel panel, GraphObject elt) {
    var spot = elt.Alignment;
    if (spot.IsDefault()) spot = panel.DefaultAlignment;
    if (!spot.IsSpot()) spot = Spot.Center;
    return spot;
  }
}
