namespace Northwoods.Go.PanelLayouts;

/// <summary>
/// The Horizontal layout puts the visible elements in a row, left to right, each with its margin.
/// An element is placed vertically by its alignment (else the panel's DefaultAlignment, else
/// Center), and one that stretches Vertical or Fill takes the panel's whole height.
/// </summary>
public sealed class PanelLayoutHorizontal : PanelLayout {
  static readonly Lazy<PanelLayoutHorizontal> _Lazy = new Lazy<PanelLayoutHorizontal>(() => new PanelLayoutHorizontal());

  /// <summary>
  /// Gets the single instance of the Horizontal layout.
  /// </summary>
  public static PanelLayoutHorizontal Instance { get { return _Lazy.Value; } }

  PanelLayoutHorizontal() { }

  /// <summary>
  /// Measures the elements one after another in the width that is left, and sets union to the
  /// sum of their widths by the greatest height.
  /// </summary>
  public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
    MeasureStack(panel, width, height, children, ref union, minw, minh, false);
  }

  /// <summary>
  /// Arranges the elements left to right inside the padding.
  /// </summary>
  public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
    ArrangeStack(panel, children, union, false);
  }

  // whether an element stretches across the stack: horizontally in a Vertical panel, vertically
  // in a Horizontal one, and only when DesiredSize does not fix that dimension
  static bool StretchesAcross(GraphObject elt, bool vertical) {
    var st = elt.GetEffectiveStretch(true);
    return st == Stretch.Fill || st == (vertical ? Stretch.Horizontal : Stretch.Vertical);
  }

  internal static void MeasureStack(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh, bool vertical) {
    var locelt = panel.GetLocationElement();
    double along = 0;
    double across = 0;
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      if (!elt.Visible && elt != locelt) continue;
      var m = elt.Margin;
      var mw = m.Left + m.Right;
      var mh = m.Top + m.Bottom;
      // the room given includes the element's margin
      if (vertical) {
        elt.Measure(width, Math.Max(height - along, 0), 0, 0);
      } else {
        elt.Measure(Math.Max(width - along, 0), height, 0, 0);
      }
      if (!elt.Visible) continue;
      var mb = elt.MeasuredBounds;
      along += vertical ? mb.Height + mh : mb.Width + mw;
      across = Math.Max(across, vertical ? mb.Width + mw : mb.Height + mh);
    }
    across = Math.Max(across, vertical ? minw : minh);
    // stretching elements are measured again at the full breadth, so that panels among them lay
    // out their own elements at that size
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      if (!elt.Visible || !StretchesAcross(elt, vertical)) continue;
      var m = elt.Margin;
      var mb = elt.MeasuredBounds;
      if (vertical) {
        if (mb.Width + m.Left + m.Right < across) elt.Measure(across, mb.Height + m.Top + m.Bottom, across, 0);
      } else {
        if (mb.Height + m.Top + m.Bottom < across) elt.Measure(mb.Width + m.Left + m.Right, across, 0, across);
      }
    }
    if (vertical) {
      union = new Rect(0, 0, across, Math.Max(along, minh));
    } else {
      union = new Rect(0, 0, Math.Max(along, minw), across);
    }
  }

  internal static void ArrangeStack(Panel panel, IList<GraphObject> children, Rect union, bool vertical) {
    var pad = panel.Padding;
    var innerw = Math.Max(union.Width - pad.Left - pad.Right, 0);
    var innerh = Math.Max(union.Height - pad.Top - pad.Bottom, 0);
    var pos = vertical ? pad.Top : pad.Left;
    for (var i = 0; i < children.Count; i++) {
      var elt = children[i];
      if (!elt.Visible) continue;
      var m = elt.Margin;
      var mw = m.Left + m.Right;
      var mh = m.Top + m.Bottom;
      var mb = elt.MeasuredBounds;
      var w = mb.Width;
      var h = mb.Height;
      var align = EffectiveAlignment(panel, elt);
      double x, y;
      if (vertical) {
        if (StretchesAcross(elt, true)) w = Math.Max(elt.MinSize.Width, Math.Min(elt.MaxSize.Width, Math.Max(innerw - mw, 0)));
        x = pad.Left + m.Left + (innerw - (w + mw)) * align.X + align.OffsetX;
        y = pos + m.Top;
        pos += h + mh;
      } else {
        if (StretchesAcross(elt, false)) h = Math.Max(elt.MinSize.Height, Math.Min(elt.MaxSize.Height, Math.Max(innerh - mh, 0)));
        x = pos + m.Left;
        y = pad.Top + m.Top + (innerh - (h + mh)) * align.Y + align.OffsetY;
        pos += w + mw;
      }
      // an element that does not fit inside the padding gets that area as its clip
      if (Rect.Contains(pad.Left, pad.Top, innerw, innerh, x, y, w, h)) {
        elt.Arrange(x, y, w, h);
      } else {
        elt.Arrange(x, y, w, h, new Rect(pad.Left, pad.Top, innerw, innerh));
      }
    }
  }
}
