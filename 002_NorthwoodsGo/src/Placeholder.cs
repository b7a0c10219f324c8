using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

/// <summary>
/// A Placeholder takes the size of what it stands for: in a <see cref="Group"/>, the union of the bounds of the
/// group's visible member parts; in an <see cref="Adornment"/>, the adorned element; in both with <see cref="Padding"/> around it.
/// </summary>
public class Placeholder : GraphObject {
  private Margin _Padding = new Margin(0);

  /// <summary>
  /// The area, in document coordinates and including the padding, that this placeholder covered when last measured.
  /// A Group puts itself so that its placeholder lies over this area.
  /// </summary>
  internal Rect _UnionBounds = new Rect(0, 0, 0, 0);

  /// <summary>
  /// Construct an empty Placeholder.
  /// </summary>
  public Placeholder() {
  }

  /// <summary>
  /// Gets or sets the room around the members or the adorned element. The default is no padding.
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
  /// Measure the members of the group, or the adorned element, and add the padding.
  /// </summary>
  private protected override void MeasureProtected(double width, double height, double minw, double minh) {
    var part = Part;
    var r = new Rect(0, 0, 0, 0);
    if (part is Adornment ad) {
      // the adorned element's own size in document units; the adornment is turned and placed to match it
      var elt = ad.AdornedElement;
      if (elt != null) {
        var nb = elt.NaturalBounds;
        var s = elt.GetDocumentScale();
        var p = elt.GetDocumentPoint(new Point(nb.X, nb.Y));
        r = new Rect(p.X, p.Y, nb.Width * s, nb.Height * s);
      }
    } else if (part is Group group) {
      var found = false;
      foreach (var m in group.MemberParts) {
        if (!m.IsVisible()) continue;
        var b = m.ActualBounds;
        if (!b.IsReal()) continue;
        r = found ? r.Union(b) : b;
        found = true;
      }
      // with no members it stands at the group's location
      if (!found) {
        var loc = group.Location;
        if (loc.IsReal()) r = new Rect(loc.X, loc.Y, 0, 0);
      }
    }
    var pad = _Padding;
    r = new Rect(r.X - pad.Left, r.Y - pad.Top, r.Width + pad.Left + pad.Right, r.Height + pad.Top + pad.Bottom);
    _UnionBounds = r;
    var w = Math.Max(r.Width, minw);
    var h = Math.Max(r.Height, minh);
    _NaturalBounds.Width = w;
    _NaturalBounds.Height = h;
    _MeasureRect(0, 0, w, h);
  }
}
