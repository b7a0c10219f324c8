namespace Northwoods.Go;

/// <summary>
/// A Placeholder takes the size of what it stands for: in a <see cref="Group"/>, the union of the bounds of the
/// group's visible member parts with <see cref="Padding"/> around it; in an <see cref="Adornment"/>, the adorned element.
/// </summary>
public class Placeholder : GraphObject {
  private Margin _Padding = Margin.ZeroMargin;

  /// <summary>
  /// Construct an empty Placeholder.
  /// </summary>
  public Placeholder() {
  }

  /// <summary>
  /// Gets or sets the room around the members of the group. The default is no padding.
  /// </summary>
  public Margin Padding {
    get { return _Padding; }
    set {
      var old = _Padding;
      if (!old.Equals(value)) {
        _Padding = value;
        InvalidateMeasure();
        RaiseChanged("Padding", old, value);
      }
    }
  }

  /// <summary>
  /// Take the size of the area the part puts this placeholder over (the members of a group with the padding, or the
  /// adorned element), in this placeholder's own units.
  /// </summary>
  private protected override void MeasureProtected(double width, double height, double minw, double minh) {
    var part = Part;
    double w = 0, h = 0;
    if (part != null) {
      var r = part._ComputePlaceholderBounds();
      var s = GetDocumentScale();
      if (s > 0 && r.Width >= 0 && r.Height >= 0) {
        w = r.Width / s;
        h = r.Height / s;
      }
    }
    w = Math.Max(w, minw);
    h = Math.Max(h, minh);
    _NaturalBounds.Width = w;
    _NaturalBounds.Height = h;
    _MeasureRect(0, 0, w, h);
  }
}
