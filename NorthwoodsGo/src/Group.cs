using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

/// <summary>
/// A Group is a <see cref="Node"/> that contains other parts, its members. Its <see cref="Placeholder"/>, if it has one,
/// covers the members, its <see cref="Layout"/> arranges them, and collapsing the subgraph hides them.
/// </summary>
public class Group : Node {
  internal HashSet<Part> _MemberParts = new HashSet<Part>();
  internal HashSet<Link> _ExternalLinksConnected;
  internal HashSet<Group> _NestedGroups = new HashSet<Group>();
  private Placeholder _Placeholder;
  private bool _PlaceholderKnown;
  private bool _IsSubGraphExpanded = true;
  private bool _WasSubGraphExpanded;
  private Layout _Layout;

  /// <summary>
  /// Construct an empty Group with the default Layout.
  /// </summary>
  public Group() {
    _Layout = new Layout { Group = this };
  }

  /// <summary>
  /// Construct an empty Group with the given panel layout and the default Layout.
  /// </summary>
  public Group(PanelLayout type) : base(type) {
    _Layout = new Layout { Group = this };
  }

  /// <summary>
  /// A copy has no members, finds its own placeholder and gets a copy of the Layout.
  /// </summary>
  protected override void CloneProtected(GraphObject c) {
    base.CloneProtected(c);
    var g = (Group)c;
    g._MemberParts = new HashSet<Part>();
    g._NestedGroups = new HashSet<Group>();
    g._ExternalLinksConnected = null;
    g._Placeholder = null;
    g._PlaceholderKnown = false;
    g._Layout = null;
    if (_Layout != null) {
      g._Layout = _Layout._Copy();
      g._Layout.Group = g;
    }
  }

  /// <summary>
  /// Gets or sets whether the members of this group are shown. Collapsing hides them, expanding shows them again.
  /// </summary>
  public bool IsSubGraphExpanded {
    get { return _IsSubGraphExpanded; }
    set {
      var old = _IsSubGraphExpanded;
      if (old == value) return;
      var diagram = Diagram;
      var animate = diagram != null && !diagram.UndoManager.IsUndoingRedoing;
      if (animate && !value) {
        // animate while the members are still visible
        foreach (var m in _MemberParts) {
          if (m is Node n) diagram.AddCollapsedNode(n, this);
        }
      }
      _IsSubGraphExpanded = value;
      RaiseChanged("IsSubGraphExpanded", old, value);
      UpdateTargetBindings(null, "IsSubGraphExpanded");
      // the CommandHandler may register the expanded members itself afterwards
      if (animate && value && !diagram.AnimationManager._DefersExpandAnimation) {
        foreach (var m in _MemberParts) {
          if (m is Node n && n.IsVisible()) diagram.AddExpandedNode(n, this);
        }
      }
      _InvalidatePlaceholder();
      _UpdateMemberAdornments(this);
      _ExternalLinksConnected = null;
      // the links to the outside are routed again to their new ends: the animation does not put back their old routes
      foreach (var l in FindExternalLinksConnected()) { l._SavedRoute = null; l.InvalidateRoute(); }
      InvalidatePortInfo(null);
      InvalidateLayout(value ? LayoutConditions.Added : LayoutConditions.Removed);
      if (diagram != null) {
        diagram.InvalidateDocumentBounds();
        diagram.InvalidateDraw();
      }
    }
  }

  // members hidden or shown by collapsing or expanding lose or get their adornments
  private static void _UpdateMemberAdornments(Group g) {
    foreach (var m in g._MemberParts) {
      m._UpdateAdornmentsIfAny();
      if (m is Group mg) _UpdateMemberAdornments(mg);
    }
  }

  /// <summary>
  /// Gets or sets whether this group's subgraph was expanded when a containing group collapsed.
  /// </summary>
  public bool WasSubGraphExpanded {
    get { return _WasSubGraphExpanded; }
    set {
      var old = _WasSubGraphExpanded;
      if (old != value) {
        _WasSubGraphExpanded = value;
        RaiseChanged("WasSubGraphExpanded", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the Layout that arranges the members of this group, or null to leave them to the enclosing layout.
  /// </summary>
  public Layout Layout {
    get { return _Layout; }
    set {
      var old = _Layout;
      if (old == value) return;
      if (old != null) {
        old.Diagram = null;
        old.Group = null;
      }
      _Layout = value;
      if (value != null) {
        value.Diagram = Diagram;
        value.Group = this;
      }
      RaiseChanged("Layout", old, value);
      if (value != null) value.InvalidateLayout();
    }
  }

  /// <summary>
  /// Gets the Placeholder in this group's visual tree, or null.
  /// </summary>
  public Placeholder Placeholder {
    get {
      if (!_PlaceholderKnown) {
        _Placeholder = FindInVisualTree(e => e is Placeholder) as Placeholder;
        _PlaceholderKnown = true;
      }
      return _Placeholder;
    }
  }

  /// <summary>
  /// Whether this group has a visible Placeholder that covers its members.
  /// </summary>
  public override bool HasPlaceholder() {
    var ph = Placeholder;
    return ph != null && ph.IsVisibleElement();
  }

  /// <summary>
  /// The placeholder is found again after an element is inserted into or removed from the visual tree.
  /// </summary>
  internal override void RaisePartChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null) {
    if (propertyname == "Elements" && (change == ChangeType.Insert || change == ChangeType.Remove)) {
      _PlaceholderKnown = false;
      _Placeholder = null;
    }
    base.RaisePartChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
  }

  /// <summary>
  /// Gets the parts that are members of this group.
  /// </summary>
  public ICollection<Part> MemberParts {
    get { return _MemberParts; }
  }

  /// <summary>
  /// Gets or sets a predicate deciding whether a part may become a member of this group.
  /// </summary>
  public Func<Group, Part, bool> MemberValidation { get; set; }

  /// <summary>
  /// Whether the group must get a location from its layout because it has none of its own.
  /// </summary>
  internal bool NeedsLocation { get; set; }

  /// <summary>
  /// Whether the routes of the links connected to this group were invalidated during the current validation.
  /// </summary>
  internal bool HasInvalidatedConnectedRoutes { get; set; }

  /// <summary>
  /// The union of the bounds of the visible members that have real bounds; NaN if there is none.
  /// </summary>
  internal Rect _ComputeMemberBounds() {
    var r = new Rect(double.NaN, double.NaN, 0, 0);
    if (!_IsSubGraphExpanded) return r;
    foreach (var m in _MemberParts) {
      // Union skips bounds that are not real, and starts from the first real ones
      if (m is not Adornment && m.IsVisible()) r = r.Union(m.ActualBounds);
    }
    return r;
  }

  /// <summary>
  /// Ask for the placeholder to be measured again because the members changed.
  /// </summary>
  internal void _InvalidatePlaceholder() {
    var ph = Placeholder;
    if (ph == null) return;
    ph.InvalidateMeasure();
    Diagram?.InvalidatePart(this);
  }

  /// <summary>
  /// Whether the user may ungroup this group: the Diagram is not read-only and allows ungrouping.
  /// </summary>
  public bool CanUngroup() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowUngroup);
  }

  /// <summary>
  /// Hide the members of this group.
  /// </summary>
  public void CollapseSubGraph() {
    IsSubGraphExpanded = false;
  }

  /// <summary>
  /// Show the members of this group.
  /// </summary>
  public void ExpandSubGraph() {
    IsSubGraphExpanded = true;
  }

  /// <summary>
  /// Return the links connected to this group or to any of its members, nested or not, whose other end is outside the group.
  /// </summary>
  public IEnumerable<Link> FindExternalLinksConnected() {
    if (_ExternalLinksConnected != null) return _ExternalLinksConnected;
    var set = new HashSet<Link>();
    _GatherExternal(this, set);
    var diagram = Diagram;
    if (diagram != null && diagram._UseGroupExternalLinkCache) _ExternalLinksConnected = set;
    return set;
  }

  private void _GatherExternal(Node n, HashSet<Link> set) {
    foreach (var l in n.LinksConnected) {
      var other = l.FromNode == n ? l.ToNode : l.FromNode;
      if (other != null && (other == this || other.IsMemberOf(this))) continue;
      set.Add(l);
    }
    if (n is Group g) {
      foreach (var m in g._MemberParts) {
        if (m is Node mn) _GatherExternal(mn, set);
      }
    }
  }
}
