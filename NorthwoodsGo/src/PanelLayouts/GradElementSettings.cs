namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The settings that a TextBlock or Shape has only when it is a mark of a Graduated panel:
/// how often it is drawn, how its label text is made, and which marks it skips.
/// </summary>
public class GradElementSettings {
  // draw at every _Interval'th tick; 1 is every tick
  internal int _Interval = 1;
  internal Func<double, TextBlock, string> _GraduatedFunction;
  internal Func<double, GraphObject, bool> _GraduatedSkip;

  /// <summary>
  /// Returns a new settings object with the same values, for a copied element.
  /// </summary>
  internal GradElementSettings Copy() { return (GradElementSettings)MemberwiseClone(); }
}
