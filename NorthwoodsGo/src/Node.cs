using System.Runtime.CompilerServices;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go;

/// <summary>
/// A Node is a <see cref="Part"/> that links connect to, at its ports. Nodes and the tree links between them form trees
/// that can be collapsed and expanded.
/// </summary>
public class Node : Part {
  private List<Link> _LinksConnected = new List<Link>();
  private Dictionary<GraphObject, Knot> _Knots;
  private bool _IsTreeExpanded = true;
  private bool _WasTreeExpanded;
  private bool _IsTreeLeaf = true;
  private bool _Avoidable = true;
  private PortSpreading _PortSpreading = PortSpreading.None;
  private Link _LabeledLink;
  // the label nodes of each link, kept by LabeledLink
  private static readonly ConditionalWeakTable<Link, List<Node>> _Labels = new ConditionalWeakTable<Link, List<Node>>();

  /// <summary>
  /// Construct an empty Node.
  /// </summary>
  public Node() { }

  /// <summary>
  /// Construct an empty Node with the given panel layout.
  /// </summary>
  public Node(PanelLayout type) : base(type) { }

  /// <summary>
  /// A copy is connected to no link and labels no link.
  /// </summary>
  protected override void CloneProtected(GraphObject c) {
    base.CloneProtected(c);
    var n = (Node)c;
    n._LinksConnected = new List<Link>();
    n._Knots = null;
    n._LabeledLink = null;
  }

  /// <summary>
  /// Gets or sets whether the subtree of this node is shown. Collapsing hides the tree children (as
  /// <see cref="Diagram.TreeCollapsePolicy"/> allows) and their subtrees; expanding shows them again.
  /// </summary>
  public bool IsTreeExpanded {
    get { return _IsTreeExpanded; }
    set {
      var old = _IsTreeExpanded;
      if (old == value) return;
      _IsTreeExpanded = value;
      RaiseChanged("IsTreeExpanded", old, value);
      UpdateTargetBindings(null, "IsTreeExpanded");
      var diagram = Diagram;
      // while undoing or redoing, the visibility changes are replayed on their own
      if (diagram != null && diagram.UndoManager.IsUndoingRedoing) return;
      var oldce = diagram != null && diagram.IsCollapsingExpanding;
      if (diagram != null) diagram.IsCollapsingExpanding = true;
      try {
        if (value) _ShowTree(this, this);
        else _HideTree(this, this);
      } finally {
        if (diagram != null) diagram.IsCollapsingExpanding = oldce;
      }
      InvalidateLayout(value ? LayoutConditions.Added : LayoutConditions.Removed);
      InvalidatePortInfo(null);
    }
  }

  /// <summary>
  /// Gets or sets whether this node's subtree was expanded when a collapsing tree parent hid it.
  /// </summary>
  public bool WasTreeExpanded {
    get { return _WasTreeExpanded; }
    set {
      var old = _WasTreeExpanded;
      if (old != value) {
        _WasTreeExpanded = value;
        RaiseChanged("WasTreeExpanded", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether this node has no tree children; <see cref="UpdateTreeLeaf"/> keeps it up to date.
  /// </summary>
  public bool IsTreeLeaf {
    get { return _IsTreeLeaf; }
    set {
      var old = _IsTreeLeaf;
      if (old != value) {
        _IsTreeLeaf = value;
        RaiseChanged("IsTreeLeaf", old, value);
        UpdateTargetBindings(null, "IsTreeLeaf");
      }
    }
  }

  /// <summary>
  /// Gets or sets whether avoiding links route around this node. The default is true.
  /// </summary>
  public bool Avoidable {
    get { return _Avoidable; }
    set {
      var old = _Avoidable;
      if (old != value) {
        _Avoidable = value;
        Diagram?.InvalidatePositionArray(null);
        RaiseChanged("Avoidable", old, value);
      }
    }
  }

  /// <summary>
  /// Gets the default port: the element whose <see cref="GraphObject.PortId"/> is the empty string, or the node itself.
  /// </summary>
  public GraphObject Port {
    get { return FindInVisualTree(o => o.PortId == "") ?? this; }
  }

  /// <summary>
  /// Gets or sets how the ends of links at one side of a port are spread along it. The default is None.
  /// </summary>
  public PortSpreading PortSpreading {
    get { return _PortSpreading; }
    set {
      var old = _PortSpreading;
      if (old != value) {
        _PortSpreading = value;
        InvalidatePortInfo(null);
        foreach (var l in _LinksConnected) l.InvalidateRoute();
        RaiseChanged("PortSpreading", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the Link that this node is a label of, or null.
  /// </summary>
  public Link LabeledLink {
    get { return _LabeledLink; }
    set {
      var old = _LabeledLink;
      if (old == value) return;
      if (old != null && _Labels.TryGetValue(old, out var list)) list.Remove(this);
      _LabeledLink = value;
      if (value != null) _Labels.GetOrCreateValue(value).Add(this);
      RaiseChanged("LabeledLink", old, value);
    }
  }

  /// <summary>
  /// The label nodes of a link: the nodes whose <see cref="LabeledLink"/> is that link.
  /// </summary>
  internal static IEnumerable<Node> _LabelNodesOf(Link link) {
    if (link != null && _Labels.TryGetValue(link, out var list)) return list;
    return Array.Empty<Node>();
  }

  /// <summary>
  /// Gets the links connected to this node, at any port.
  /// </summary>
  public IEnumerable<Link> LinksConnected {
    get { return _LinksConnected; }
  }

  /// <summary>
  /// Called by a Link when this node becomes one of its ends.
  /// </summary>
  internal void _AddLinkConnected(Link link) {
    if (link == null || _LinksConnected.Contains(link)) return;
    _LinksConnected.Add(link);
    _LinksChanged(link);
  }

  /// <summary>
  /// Called by a Link when this node stops being one of its ends.
  /// </summary>
  internal void _RemoveLinkConnected(Link link) {
    if (!_LinksConnected.Remove(link)) return;
    _LinksChanged(link);
  }

  private void _LinksChanged(Link link) {
    InvalidatePortInfo(null);
    UpdateTreeLeaf();
    // the link's other end gains or loses a tree child as well
    if (link.FromNode != this) link.FromNode?.UpdateTreeLeaf();
    if (link.ToNode != this) link.ToNode?.UpdateTreeLeaf();
    var g = ContainingGroup;
    while (g != null) {
      g._ExternalLinksConnected = null;
      g = g.ContainingGroup;
    }
    if (this is Group gr) gr._ExternalLinksConnected = null;
  }

  /// <summary>
  /// Whether avoiding links route around this node: it is <see cref="Avoidable"/>, not a link label,
  /// and not an expanded group with members (whose members are avoided instead).
  /// </summary>
  public bool CanAvoid() {
    if (!_Avoidable || LabeledLink != null) return false;
    if (this is Group g && g.IsSubGraphExpanded && g.MemberParts.Count > 0) return false;
    return true;
  }

  /// <summary>
  /// The document rectangle that avoiding links route around.
  /// </summary>
  internal Rect GetAvoidableRect() {
    return ActualBounds;
  }

  /// <summary>
  /// Collapse the subtree at the given depth: with level 1 this node, with level 2 its tree children, and so on.
  /// </summary>
  public void CollapseTree(int level = 1) {
    if (level < 1) level = 1;
    _Collapse(this, level, 1);
  }

  private static void _Collapse(Node n, int level, int depth) {
    if (depth >= level) {
      n.IsTreeExpanded = false;
      return;
    }
    foreach (var c in n.FindTreeChildrenNodes().ToArray()) _Collapse(c, level, depth + 1);
  }

  /// <summary>
  /// Expand this node and its descendants, so that the given number of levels (this node counting as one) are shown.
  /// </summary>
  public void ExpandTree(int level = 2) {
    if (level < 2) level = 2;
    _Expand(this, level, 1);
  }

  private static void _Expand(Node n, int level, int depth) {
    if (depth >= level) return;
    n.IsTreeExpanded = true;
    foreach (var c in n.FindTreeChildrenNodes().ToArray()) _Expand(c, level, depth + 1);
  }

  private static void _HideTree(Node n, Node root) {
    var diagram = n.Diagram;
    foreach (var link in n.FindTreeChildrenLinks().ToArray()) {
      var child = link.FromNode == n ? link.ToNode : link.FromNode;
      if (child == null || child == root) continue;
      if (!_MayHide(child, n)) continue;
      if (child.Visible) {
        diagram?.AddCollapsedNode(child, root);
        child.WasTreeExpanded = child.IsTreeExpanded;
        child.Visible = false;
        child._UpdateAdornmentsIfAny();
        _UpdateLinkVisibility(child);
        if (child.IsTreeExpanded) _HideTree(child, root);
      }
    }
    _UpdateLinkVisibility(n);
  }

  private static void _ShowTree(Node n, Node root) {
    var diagram = n.Diagram;
    foreach (var link in n.FindTreeChildrenLinks().ToArray()) {
      var child = link.FromNode == n ? link.ToNode : link.FromNode;
      if (child == null || child == root) continue;
      if (!child.Visible && _MayShow(child)) {
        child.Visible = true;
        child._UpdateAdornmentsIfAny();
        diagram?.AddExpandedNode(child, root);
        _UpdateLinkVisibility(child);
        if (child.IsTreeExpanded) _ShowTree(child, root);
      }
    }
    _UpdateLinkVisibility(n);
  }

  /// <summary>
  /// A link is shown only while neither of its end nodes is hidden by a collapsed tree.
  /// </summary>
  private static void _UpdateLinkVisibility(Node n) {
    foreach (var l in n._LinksConnected) {
      var from = l.FromNode;
      var to = l.ToNode;
      var vis = (from == null || from.Visible) && (to == null || to.Visible);
      if (l.Visible == vis) continue;
      l.Visible = vis;
      l._UpdateAdornmentsIfAny();
    }
  }

  /// <summary>
  /// The tree links of this node towards its tree parents (with <paramref name="parents"/>) or its tree children:
  /// those that go out of the node when the diagram's tree paths and the wanted direction agree, else those that come in.
  /// </summary>
  private IEnumerable<Link> _TreeLinks(bool parents) {
    var outgoing = (Diagram?.IsTreePathToChildren ?? true) != parents;
    foreach (var l in _LinksConnected) {
      if (!l.IsTreeLink) continue;
      var other = outgoing ? (l.FromNode == this ? l.ToNode : null) : (l.ToNode == this ? l.FromNode : null);
      if (other != null && other != this) yield return l;
    }
  }

  /// <summary>
  /// The tree parents of a node: the other ends of its tree links towards the root.
  /// </summary>
  private IEnumerable<Node> _TreeParents() {
    foreach (var l in _TreeLinks(true)) yield return l.FromNode == this ? l.ToNode : l.FromNode;
  }

  private static CollapsePolicy _Policy(Node n) {
    return n.Diagram?.TreeCollapsePolicy ?? CollapsePolicy.TreeParent;
  }

  // AllParents: a child stays shown while some other parent of it is expanded and visible
  private static bool _MayHide(Node child, Node collapsing) {
    if (_Policy(child) != CollapsePolicy.AllParents) return true;
    foreach (var p in child._TreeParents()) {
      if (p != collapsing && p.IsTreeExpanded && p.Visible) return false;
    }
    return true;
  }

  // AnyParents: a child is shown only when every parent of it is expanded and visible
  private static bool _MayShow(Node child) {
    if (_Policy(child) != CollapsePolicy.AnyParents) return true;
    foreach (var p in child._TreeParents()) {
      if (!p.IsTreeExpanded || !p.Visible) return false;
    }
    return true;
  }

  /// <summary>
  /// Return the links connected to this node at the port with the given id, or at any port if the id is null.
  /// </summary>
  public IEnumerable<Link> FindLinksConnected(string pid = null) {
    if (pid == null) return _LinksConnected.ToArray();
    var list = new List<Link>();
    foreach (var l in _LinksConnected) {
      if ((l.FromNode == this && (l.FromPortId ?? "") == pid) || (l.ToNode == this && (l.ToPortId ?? "") == pid)) list.Add(l);
    }
    return list;
  }

  /// <summary>
  /// Return the tree links that go from this node to its tree children.
  /// </summary>
  public IEnumerable<Link> FindTreeChildrenLinks() {
    return _TreeLinks(false).ToList();
  }

  /// <summary>
  /// Return the tree children of this node.
  /// </summary>
  public IEnumerable<Node> FindTreeChildrenNodes() {
    var list = new List<Node>();
    foreach (var l in FindTreeChildrenLinks()) {
      var child = l.FromNode == this ? l.ToNode : l.FromNode;
      if (!list.Contains(child)) list.Add(child);
    }
    return list;
  }

  /// <summary>
  /// Return the tree link that comes to this node from its tree parent, or null for a tree root.
  /// </summary>
  public Link FindTreeParentLink() {
    return _TreeLinks(true).FirstOrDefault();
  }

  /// <summary>
  /// Return the tree parent of this node, or null for a tree root.
  /// </summary>
  public Node FindTreeParentNode() {
    var l = FindTreeParentLink();
    if (l == null) return null;
    return l.FromNode == this ? l.ToNode : l.FromNode;
  }

  /// <summary>
  /// Return the links that connect this node or its subtree with nodes outside the subtree.
  /// </summary>
  public IEnumerable<Link> FindExternalTreeLinksConnected() {
    var tree = new HashSet<Node>();
    var stack = new Stack<Node>();
    stack.Push(this);
    while (stack.Count > 0) {
      var n = stack.Pop();
      if (!tree.Add(n)) continue;
      foreach (var c in n.FindTreeChildrenNodes()) stack.Push(c);
    }
    var list = new List<Link>();
    foreach (var n in tree) {
      foreach (var l in n._LinksConnected) {
        var other = l.FromNode == n ? l.ToNode : l.FromNode;
        if (other != null && tree.Contains(other)) continue;
        if (!list.Contains(l)) list.Add(l);
      }
    }
    return list;
  }

  /// <summary>
  /// Return the node that is shown in place of this one: itself if visible, else the nearest visible containing group,
  /// else the nearest visible tree ancestor; null if there is none.
  /// </summary>
  internal Node FindVisibleNode() {
    Node n = this;
    var seen = new HashSet<Node>();
    while (n != null && !n.IsVisible()) {
      if (!seen.Add(n)) return null;
      var g = n.ContainingGroup;
      if (g != null && !(g.IsSubGraphExpanded && g.IsVisible())) n = g;
      else if (!n.Visible) n = n.FindTreeParentNode();
      else n = n.LabeledLink?.FromNode;
    }
    return n;
  }

  /// <summary>
  /// Set <see cref="IsTreeLeaf"/> to whether this node has no tree children.
  /// </summary>
  internal void UpdateTreeLeaf() {
    IsTreeLeaf = !_TreeLinks(false).Any();
  }

  /// <summary>
  /// Forget what was computed about the links at a port (at every port if null), so that their ends are spread again.
  /// </summary>
  internal void InvalidatePortInfo(GraphObject port) {
    if (_Knots == null) return;
    if (port == null) {
      foreach (var k in _Knots.Values) k.Invalidate();
    } else if (_Knots.TryGetValue(port, out var knot)) {
      knot.Invalidate();
    }
  }

  /// <summary>
  /// The port information of a port of this node, made when first asked for.
  /// </summary>
  internal Knot _GetKnot(GraphObject port) {
    if (_Knots == null) _Knots = new Dictionary<GraphObject, Knot>();
    if (!_Knots.TryGetValue(port, out var knot)) {
      knot = new Knot { Node = this, Port = port };
      _Knots[port] = knot;
    }
    return knot;
  }

  /// <summary>
  /// Disconnect the links connected to this node as it is removed; a link goes with it only when
  /// it is removed too (CommandHandler.DeletesConnectedLinks gathers them).
  /// </summary>
  internal override void DeleteCascade() {
    foreach (var l in _LinksConnected.ToArray()) {
      if (l.FromNode == this) l.FromNode = null;
      if (l.ToNode == this) l.ToNode = null;
    }
  }

  /// <summary>
  /// When a node moves or changes size, the links connected to it must be routed again.
  /// </summary>
  internal override void _BoundsChanged(Rect old, Rect nb) {
    base._BoundsChanged(old, nb);
    foreach (var l in _LinksConnected) l.InvalidateRoute();
    InvalidatePortInfo(null);
    var diagram = Diagram;
    if (diagram != null && CanAvoid()) diagram.InvalidatePositionArray(this);
  }
}
