using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go.Tools;

/// <summary>
/// This tool lets the user change the size of an element by dragging one of the eight handles
/// around it.
/// </summary>
/// <remarks>
/// The handles are shown on a selected part, not a link, of a diagram that allows resizing; the element
/// resized is the part's element named by <see cref="Part.ResizeElementName"/>, or the part itself.
/// Dragging a handle sets the element's <see cref="GraphObject.DesiredSize"/>, kept within its
/// <see cref="GraphObject.MinSize"/> and <see cref="GraphObject.MaxSize"/> and rounded to a multiple
/// of <see cref="CellSize"/>, while the opposite side stays in place; the mouse-up ends one transaction
/// and raises <b>PartResized</b>, and Escape restores the original size.
/// </remarks>
public class ResizingTool : Tool {
  private static readonly Spot[] _HandleSpots = {
    Spot.TopLeft, Spot.Top, Spot.TopRight, new Spot(1, 0.5, 0, 0),
    Spot.BottomRight, Spot.Bottom, Spot.BottomLeft, new Spot(0, 0.5, 0, 0)
  };
  private static readonly string[] _HandleCursors = {
    "nw-resize", "n-resize", "ne-resize", "e-resize", "se-resize", "s-resize", "sw-resize", "w-resize"
  };

  private Size _OriginalDesiredSize;
  private Point _OriginalLocation;
  private Point _FixedPoint;
  private Spot _HandleSpot;

  /// <summary>
  /// The constructor sets the <see cref="Tool.Name"/> to "Resizing" and the handle to a small
  /// light blue square.
  /// </summary>
  public ResizingTool() {
    Name = "Resizing";
    HandleArchetype = new Shape {
      Figure = "Rectangle",
      DesiredSize = Size.SixSize,
      Fill = "lightblue",
      Stroke = "dodgerblue",
      StrokeWidth = 1
    };
  }

  /// <summary>
  /// Gets or sets the element that is copied for each resize handle.
  /// </summary>
  public GraphObject HandleArchetype { get; set; }

  /// <summary>
  /// Gets or sets the handle being dragged; null while the tool is not active.
  /// </summary>
  public GraphObject Handle { get; set; }

  /// <summary>
  /// Gets or sets the element being resized; null while the tool is not active.
  /// </summary>
  public GraphObject AdornedElement { get; set; }

  /// <summary>
  /// Gets or sets the size of which the new width and height are multiples, when real and positive.
  /// The default is NaN by NaN: no rounding.
  /// </summary>
  public Size CellSize { get; set; } = new Size(double.NaN, double.NaN);

  /// <summary>
  /// Gets the <see cref="GraphObject.DesiredSize"/> of the element when the resizing started.
  /// </summary>
  public Size OriginalDesiredSize => _OriginalDesiredSize;

  private GraphObject FindResizeElement(Part part) {
    var name = part.ResizeElementName;
    return string.IsNullOrEmpty(name) ? part : part.FindElement(name);
  }

  /// <summary>
  /// Show resize handles around the resize element of a selected part, or remove them.
  /// </summary>
  public override void UpdateAdornments(Part part) {
    if (part == null || part.IsLinkLike()) return;
    var diagram = Diagram;
    if (part.IsSelected && !diagram.IsReadOnly && diagram.AllowResize && HandleArchetype != null) {
      var elt = FindResizeElement(part);
      if (elt != null && part.ActualBounds.IsReal() && part.IsVisible() && elt.ActualBounds.IsReal() && elt.IsVisibleElement()) {
        var ad = part.FindAdornment(Name);
        if (ad == null || ad.AdornedElement != elt) ad = MakeAdornment(elt);
        var hs = HandleArchetype.DesiredSize;
        // each handle is centered on its spot of the element as drawn, also when it is turned
        var pts = Array.ConvertAll(_HandleSpots, elt.GetDocumentPoint);
        var x0 = pts.Min(q => q.X);
        var y0 = pts.Min(q => q.Y);
        for (var i = 0; i < _HandleSpots.Length && i < ad._Elements.Count; i++) {
          ad._Elements[i].Position = new Point(pts[i].X - x0, pts[i].Y - y0);
        }
        ad.Position = new Point(x0 - hs.Width / 2, y0 - hs.Height / 2);
        part.AddAdornment(Name, ad);
        return;
      }
    }
    part.RemoveAdornment(Name);
  }

  /// <summary>
  /// Make the adornment holding the eight handles for the given element.
  /// </summary>
  public virtual Adornment MakeAdornment(GraphObject elt) {
    var ad = new Adornment { Type = PanelLayoutPosition.Instance, Category = Name };
    for (var i = 0; i < _HandleSpots.Length; i++) {
      var h = HandleArchetype.Copy();
      h.Alignment = _HandleSpots[i];
      h.Cursor = _HandleCursors[i];
      ad.Add(h);
    }
    ad.AdornedElement = elt;
    return ad;
  }

  /// <summary>
  /// This tool can start when the diagram allows resizing, the left button is held, and the mouse-down
  /// point is on a resize handle.
  /// </summary>
  public override bool CanStart() {
    if (!IsEnabled) return false;
    var diagram = Diagram;
    if (diagram.IsReadOnly || !diagram.AllowResize) return false;
    if (!diagram.LastInput.Left) return false;
    return FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name) != null;
  }

  /// <summary>
  /// Find the handle at the mouse-down point, remember the element's size, its part's location and
  /// the point of the element opposite the handle, capture the mouse and start a transaction.
  /// </summary>
  public override void DoActivate() {
    var diagram = Diagram;
    Handle ??= FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name);
    if (Handle?.Part is not Adornment ad) return;
    AdornedElement = ad.AdornedElement;
    if (AdornedElement == null) return;
    _HandleSpot = Handle.Alignment;
    _OriginalDesiredSize = AdornedElement.DesiredSize;
    _OriginalLocation = AdornedElement.Part.Location;
    _FixedPoint = AdornedElement.GetDocumentPoint(new Spot(1 - _HandleSpot.X, 1 - _HandleSpot.Y, 0, 0));
    diagram.IsMouseCaptured = true;
    StartTransaction(Name);
    IsActive = true;
  }

  /// <summary>
  /// Stop the transaction, forget the handle and element, and release the mouse.
  /// </summary>
  public override void DoDeactivate() {
    StopTransaction();
    Handle = null;
    AdornedElement = null;
    Diagram.IsMouseCaptured = false;
    IsActive = false;
  }

  /// <summary>
  /// Restore the original size and location and stop the tool.
  /// </summary>
  public override void DoCancel() {
    var elt = AdornedElement;
    if (elt != null) {
      elt.DesiredSize = _OriginalDesiredSize;
      elt.Part.Location = _OriginalLocation;
    }
    StopTool();
  }

  /// <summary>
  /// While active, resize to the mouse point.
  /// </summary>
  public override void DoMouseMove() {
    if (IsActive) Resize(Diagram.LastInput.DocumentPoint);
  }

  /// <summary>
  /// Resize to the mouse point, commit the transaction and raise <b>PartResized</b>.
  /// </summary>
  public override void DoMouseUp() {
    if (IsActive) {
      var diagram = Diagram;
      Resize(diagram.LastInput.DocumentPoint);
      diagram.InvalidateDocumentBounds();
      TransactionResult = Name;
      diagram.RaisePartResized(AdornedElement, _OriginalDesiredSize);
    }
    StopTool();
  }

  /// <summary>
  /// Set the element's desired size so that its side or corner at the handle reaches the point
  /// <paramref name="p"/>, within its minimum and maximum sizes and rounded to the <see cref="CellSize"/>,
  /// and move its part so that the opposite side stays where it was.
  /// </summary>
  public virtual void Resize(Point p) {
    var elt = AdornedElement;
    if (elt == null) return;
    var part = elt.Part;
    var nb = elt.NaturalBounds;
    var s = _HandleSpot;
    // distances from the fixed point along the element's own axes, in its units, negative past it;
    // a middle handle keeps the other dimension
    var lp = elt.GetLocalPoint(p);
    var lf = elt.GetLocalPoint(_FixedPoint);
    var orig = _OriginalDesiredSize;
    var sw = elt is Shape shape ? shape.StrokeWidth : 0;  // a shape's stroke lies outside its DesiredSize
    var w = s.X != 0.5 ? (s.X == 0 ? lf.X - lp.X : lp.X - lf.X) - sw : double.IsNaN(orig.Width) ? nb.Width - sw : orig.Width;
    var h = s.Y != 0.5 ? (s.Y == 0 ? lf.Y - lp.Y : lp.Y - lf.Y) - sw : double.IsNaN(orig.Height) ? nb.Height - sw : orig.Height;
    var cell = CellSize;
    if (cell.Width > 0 && s.X != 0.5) w = Math.Max(cell.Width, Math.Round(w / cell.Width) * cell.Width);
    if (cell.Height > 0 && s.Y != 0.5) h = Math.Max(cell.Height, Math.Round(h / cell.Height) * cell.Height);
    var min = elt.MinSize;
    var max = elt.MaxSize;
    if (!double.IsNaN(max.Width)) w = Math.Min(w, max.Width);
    if (!double.IsNaN(max.Height)) h = Math.Min(h, max.Height);
    if (!double.IsNaN(min.Width)) w = Math.Max(w, min.Width);
    if (!double.IsNaN(min.Height)) h = Math.Max(h, min.Height);
    elt.DesiredSize = new Size(Math.Max(w, 0), Math.Max(h, 0));
    part.EnsureBounds();
    // keep the opposite side at the fixed point
    var now = elt.GetDocumentPoint(new Spot(1 - s.X, 1 - s.Y, 0, 0));
    part.Location = part.Location.Offset(_FixedPoint.X - now.X, _FixedPoint.Y - now.Y);
    Diagram.Immediate();
  }
}
