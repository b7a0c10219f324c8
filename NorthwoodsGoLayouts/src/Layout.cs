
namespace Northwoods.Go.Layouts;

/// <summary>
/// The base class of all layouts, and the layout that a Diagram and a Group get by default:
/// it only gives each node that has no real location one, arranging those nodes in rows.
/// </summary>
public class Layout {
  private bool _IsValidLayout = false;

  /// <summary>
  /// Gets or sets the Diagram that owns this layout. Setting <see cref="Diagram.Layout"/> or <see cref="Group.Layout"/> sets it.
  /// </summary>
  public Diagram Diagram { get; set; }

  /// <summary>
  /// Gets or sets the Group whose members this layout arranges, or null if it is the Diagram's layout.
  /// </summary>
  public Group Group { get; set; }

  /// <summary>
  /// Gets or sets whether this layout needs no run. <see cref="InvalidateLayout"/> makes it false, a run makes it true.
  /// </summary>
  public bool IsValidLayout {
    get { return _IsValidLayout; }
    set { _IsValidLayout = value; }
  }

  /// <summary>
  /// Gets or sets whether this layout runs during a transaction as soon as it becomes invalid, instead of at its end.
  /// Null, the default, lets the Diagram decide.
  /// </summary>
  public bool? IsRealtime { get; set; }

  /// <summary>
  /// Gets or sets whether this layout becomes invalid when the viewport changes size. The default is false.
  /// </summary>
  public bool IsViewportSized { get; set; }

  // the space between the nodes placed in rows
  private const double _Spacing = 10;

  /// <summary>
  /// A copy of this layout with its settings, for a copy of its group; it belongs to no diagram or group and needs a run.
  /// </summary>
  internal Layout _Copy() {
    var c = (Layout)MemberwiseClone();
    c.Diagram = null;
    c.Group = null;
    c._IsValidLayout = false;
    return c;
  }

  /// <summary>
  /// Mark this layout as needing a run, and ask the Diagram for an update.
  /// </summary>
  public virtual void InvalidateLayout() {
    _IsValidLayout = false;
    var diagram = Diagram ?? Group?.Diagram;
    if (diagram != null && !diagram.UndoManager.IsUndoingRedoing) {
      diagram._AnyLayoutInvalid = true;
      diagram.RequestUpdate();
    }
  }

  /// <summary>
  /// Give every node without a real location one, placing them in rows below the nodes that already have one.
  /// </summary>
  /// <param name="coll">the parts to arrange; by default the group's members or the Diagram's top-level parts</param>
  public virtual void DoLayout(IEnumerable<Part> coll = null) {
    if (coll == null) coll = _CollectParts();
    var nodes = new List<Node>();
    var placed = new List<Node>();
    foreach (var p in coll) {
      if (p is not Node n || n.LabeledLink != null) continue;
      if (!n.IsVisible()) continue;
      // a group that its own layout placed for want of a Location still needs one
      if (n.Location.IsReal() && !(n is Group g && g.NeedsLocation)) placed.Add(n);
      else nodes.Add(n);
    }
    if (nodes.Count == 0) {
      _IsValidLayout = true;
      return;
    }
    // start below whatever already has a place, or at the group's location or the origin
    double x0 = 0;
    double y0 = 0;
    var grp = Group;
    if (grp != null && grp.Location.IsReal() && !grp.NeedsLocation) {
      x0 = grp.Location.X;
      y0 = grp.Location.Y;
    }
    var any = false;
    foreach (var n in placed) {
      n.EnsureBounds();
      var b = n.ActualBounds;
      if (!b.IsReal()) continue;
      if (!any) { x0 = b.X; y0 = b.Bottom + _Spacing; any = true; }
      else { x0 = Math.Min(x0, b.X); y0 = Math.Max(y0, b.Bottom + _Spacing); }
    }
    // a row is as wide as the square root of the total area, at least as wide as the widest node
    double area = 0;
    double widest = 0;
    foreach (var n in nodes) {
      n.EnsureBounds();
      var b = n.ActualBounds;
      var w = double.IsNaN(b.Width) ? 0 : b.Width;
      var h = double.IsNaN(b.Height) ? 0 : b.Height;
      area += (w + _Spacing) * (h + _Spacing);
      widest = Math.Max(widest, w);
    }
    var rowWidth = Math.Max(Math.Sqrt(area) + _Spacing, widest);
    var x = x0;
    var y = y0;
    double rowHeight = 0;
    foreach (var n in nodes) {
      var b = n.ActualBounds;
      var w = double.IsNaN(b.Width) ? 0 : b.Width;
      var h = double.IsNaN(b.Height) ? 0 : b.Height;
      if (x > x0 && x + w > x0 + rowWidth) {
        x = x0;
        y += rowHeight + _Spacing;
        rowHeight = 0;
      }
      n.MoveTo(x, y);
      if (n is Group mg) mg.NeedsLocation = false;
      x += w + _Spacing;
      rowHeight = Math.Max(rowHeight, h);
    }
    _IsValidLayout = true;
  }

  /// <summary>
  /// The parts this layout arranges by default: the members of its group, or the top-level parts of its Diagram.
  /// </summary>
  private IEnumerable<Part> _CollectParts() {
    if (Group != null) return Group.MemberParts;
    var diagram = Diagram;
    if (diagram == null) return new List<Part>();
    var list = new List<Part>();
    foreach (var n in diagram.Nodes) {
      if (n.IsTopLevel) list.Add(n);
    }
    return list;
  }
}
