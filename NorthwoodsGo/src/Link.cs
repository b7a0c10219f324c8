using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go;

/// <summary>
/// A Link is a <see cref="Part"/> that connects a port of one <see cref="Node"/> with a port of another
/// (or of the same) node. Its route, the <see cref="Points"/>, is computed from the ports, and its
/// <see cref="Path"/> shape draws that route.
/// </summary>
public class Link : Part {
  /// <summary>
  /// Creates a link whose elements are laid out along its route.
  /// </summary>
  public Link() : base(PanelLayoutLink.Instance) { }

  // the extra length per place on a side that Knot gives orthogonal end segments, to keep them apart
  internal static readonly double _EndSegmentStep = 8;
  // the distance between the links of one bundle, and the half width of a jump over or gap
  private const double BundleSpacing = 10;
  private const double JumpSize = 5;
  // the side spot with all four side flags: the Knot picks one by the port's corners
  private static readonly Spot AllSides = new Spot(double.NaN, double.NaN, 0, 15);

  private Node _FromNode;
  private Node _ToNode;
  private string _FromPortId = "";
  private string _ToPortId = "";
  private Spot _FromSpot = Spot.Default;
  private Spot _ToSpot = Spot.Default;
  private double _FromEndSegmentLength = double.NaN;
  private double _ToEndSegmentLength = double.NaN;
  private double _FromShortLength;
  private double _ToShortLength;
  private Point _DefaultFromPoint = new(double.NaN, double.NaN);
  private Point _DefaultToPoint = new(double.NaN, double.NaN);
  private LinkAdjusting _Adjusting = LinkAdjusting.None;
  private double _Corner;
  private LinkCurve _Curve = LinkCurve.None;
  private double _Curviness = double.NaN;
  private LinkRouting _Routing = LinkRouting.Normal;
  private double _Smoothness = 0.5;
  private bool _IsTreeLink = true;
  private bool _Resegmentable;
  private bool _SuspendsRouting;
  private List<Point> _Points = new();
  private bool _InvalidRoute = true;
  private bool _InvalidGeometry = true;
  private int _RouteDepth;
  private List<Point> _RouteStart;
  internal LinkBundle _Bundle;
  internal List<Point> _SavedRoute;

  [Undocumented]
  protected override void CloneProtected(GraphObject c) {
    base.CloneProtected(c);
    var cc = (Link)c;
    // a copy connects nothing and owns its own route
    cc._FromNode = null;
    cc._ToNode = null;
    cc._Points = new List<Point>(_Points);
    cc._InvalidRoute = true;
    cc._InvalidGeometry = true;
    cc._RouteDepth = 0;
    cc._RouteStart = null;
    cc._Bundle = null;
    cc._SavedRoute = null;
  }

  internal override bool IsReadyToMeasureArrange() {
    // a route needs the bounds of the nodes at both ends
    return (_FromNode == null || !_FromNode.InvalidArrange) && (_ToNode == null || !_ToNode.InvalidArrange);
  }

  private protected override void MeasureProtected(double width, double height, double minw, double minh) {
    UpdateRoute();
    MakeShapeGeometry(false);
    base.MeasureProtected(width, height, minw, minh);
    // the link is where its route and labels are: PanelLayoutLink's union is in document coordinates
    var u = _MeasuredUnion;
    if (_Points.Count > 1 && u.IsReal()) SetPosInplace(u.X, u.Y, false);
  }

  #region Connection

  /// <summary>
  /// Gets or sets the node that this link comes from.
  /// </summary>
  public Node FromNode {
    get { return _FromNode; }
    set {
      var old = _FromNode;
      if (old != value) {
        // the links at the old and new ports are spread again
        InvalidateKnot(old, FromPort);
        _FromNode = value;
        InvalidateKnot(value, FromPort);
        if (old != null && old != _ToNode) ConnectNode(old, false);
        if (value != null && value != _ToNode) ConnectNode(value, true);
        RaiseChanged("FromNode", old, value);
        Reconnected(true);
      }
    }
  }

  /// <summary>
  /// Gets or sets the node that this link goes to.
  /// </summary>
  public Node ToNode {
    get { return _ToNode; }
    set {
      var old = _ToNode;
      if (old != value) {
        // the links at the old and new ports are spread again
        InvalidateKnot(old, ToPort);
        _ToNode = value;
        InvalidateKnot(value, ToPort);
        if (old != null && old != _FromNode) ConnectNode(old, false);
        if (value != null && value != _FromNode) ConnectNode(value, true);
        RaiseChanged("ToNode", old, value);
        Reconnected(false);
      }
    }
  }

  /// <summary>
  /// Gets or sets the <see cref="GraphObject.PortId"/> of the port of the <see cref="FromNode"/> this link comes from.
  /// </summary>
  public string FromPortId {
    get { return _FromPortId; }
    set {
      var old = _FromPortId;
      if (value == null) value = "";
      if (old != value) {
        InvalidateKnot(_FromNode, FromPort);
        _FromPortId = value;
        InvalidateKnot(_FromNode, FromPort);
        RaiseChanged("FromPortId", old, value);
        Reconnected(true);
      }
    }
  }

  /// <summary>
  /// Gets or sets the <see cref="GraphObject.PortId"/> of the port of the <see cref="ToNode"/> this link goes to.
  /// </summary>
  public string ToPortId {
    get { return _ToPortId; }
    set {
      var old = _ToPortId;
      if (value == null) value = "";
      if (old != value) {
        InvalidateKnot(_ToNode, ToPort);
        _ToPortId = value;
        InvalidateKnot(_ToNode, ToPort);
        RaiseChanged("ToPortId", old, value);
        Reconnected(false);
      }
    }
  }

  /// <summary>
  /// Gets the element of the <see cref="FromNode"/> whose PortId is <see cref="FromPortId"/>, else that node's default port.
  /// </summary>
  public GraphObject FromPort {
    get { return FindPort(_FromNode, _FromPortId); }
  }

  /// <summary>
  /// Gets the element of the <see cref="ToNode"/> whose PortId is <see cref="ToPortId"/>, else that node's default port.
  /// </summary>
  public GraphObject ToPort {
    get { return FindPort(_ToNode, _ToPortId); }
  }

  private static GraphObject FindPort(Node node, string pid) {
    if (node == null) return null;
    if (!string.IsNullOrEmpty(pid)) {
      var port = node.FindInVisualTree(o => o.PortId == pid);
      if (port != null) return port;
    }
    return node.Port;
  }

  // All changes to a node's LinksConnected go through here.
  private void ConnectNode(Node node, bool add) {
    if (add) node._AddLinkConnected(this);
    else node._RemoveLinkConnected(this);
  }

  // the link joins or leaves its nodes' LinksConnected as it joins or leaves a Diagram
  internal void ConnectEnds(bool add) {
    if (_FromNode != null) ConnectNode(_FromNode, add);
    if (_ToNode != null) ConnectNode(_ToNode, add);
  }

  // after an end changed: update the model data, the bundle and the route
  private void Reconnected(bool from) {
    UpdateModel(from);
    UpdateBundle();
    _InvalidRoute = true;
    InvalidateMeasure();
  }

  // a modeled link connected to a modeled node names that node and port in its data
  private void UpdateModel(bool from) {
    var d = Diagram;
    var data = Data;
    var node = from ? _FromNode : _ToNode;
    if (d == null || data == null || node?.Data == null || d.SkipsModelSourceBindings || d.UndoManager.IsUndoingRedoing) return;
    var key = d.Model.GetKeyForNodeData(node.Data);
    if (d.Model is ILinkDataModel m && !Equals(m.GetNodeKeyForLinkData(data, from), key)) m.SetNodeKeyForLinkData(data, key, from);
    if (d.Model is ILinkPortsModel pm) {
      var pid = from ? _FromPortId : _ToPortId;
      if (!Equals(pm.GetPortIdForLinkData(data, from) ?? "", pid)) pm.SetPortIdForLinkData(data, pid, from);
    }
    // a tree link's data is its child's: a new parent at its from end is the child's parent key
    if (from && d.Model is ITreeModel tm && _ToNode?.Data == data && !Equals(tm.GetParentKeyForNodeData(data), key)) {
      tm.SetParentKeyForNodeData(data, key);
    }
  }

  /// <summary>
  /// Gets the nodes that label this link (those whose <see cref="Node.LabeledLink"/> is this link).
  /// </summary>
  public IEnumerable<Node> LabelNodes {
    get { return Node._LabelNodesOf(this); }
  }

  /// <summary>
  /// Gets or sets whether this link is part of a tree, from a parent node to a child node. The default is true.
  /// </summary>
  public bool IsTreeLink {
    get { return _IsTreeLink; }
    set {
      var old = _IsTreeLink;
      if (old != value) {
        _IsTreeLink = value;
        RaiseChanged("IsTreeLink", old, value);
      }
    }
  }

  /// <summary>
  /// Whether the user may reconnect the from end of this link.
  /// </summary>
  public bool CanRelinkFrom() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowRelink);
  }

  /// <summary>
  /// Whether the user may reconnect the to end of this link.
  /// </summary>
  public bool CanRelinkTo() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowRelink);
  }

  #endregion

  #region Route properties

  /// <summary>
  /// Gets or sets where the route leaves the from port; <see cref="Spot.Default"/> and <see cref="Spot.None"/>
  /// aim at the other end across the port's outline. The default is <see cref="Spot.Default"/>.
  /// </summary>
  public Spot FromSpot {
    get { return _FromSpot; }
    set { var old = _FromSpot; if (old != value) { _FromSpot = value; RaiseChanged("FromSpot", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets where the route reaches the to port. The default is <see cref="Spot.Default"/>.
  /// </summary>
  public Spot ToSpot {
    get { return _ToSpot; }
    set { var old = _ToSpot; if (old != value) { _ToSpot = value; RaiseChanged("ToSpot", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets the length of the first segment when the from end has a spot; NaN (the default) means 10.
  /// </summary>
  public double FromEndSegmentLength {
    get { return _FromEndSegmentLength; }
    set { var old = _FromEndSegmentLength; if (!old.Equals(value)) { _FromEndSegmentLength = value; RaiseChanged("FromEndSegmentLength", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets the length of the last segment when the to end has a spot; NaN (the default) means 10.
  /// </summary>
  public double ToEndSegmentLength {
    get { return _ToEndSegmentLength; }
    set { var old = _ToEndSegmentLength; if (!old.Equals(value)) { _ToEndSegmentLength = value; RaiseChanged("ToEndSegmentLength", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets how far the drawn path stops short of the from end of the route. The default is 0.
  /// </summary>
  public double FromShortLength {
    get { return _FromShortLength; }
    set { var old = _FromShortLength; if (old != value) { _FromShortLength = value; RaiseChanged("FromShortLength", old, value); InvalidateGeometry(); } }
  }

  /// <summary>
  /// Gets or sets how far the drawn path stops short of the to end of the route. The default is 0.
  /// </summary>
  public double ToShortLength {
    get { return _ToShortLength; }
    set { var old = _ToShortLength; if (old != value) { _ToShortLength = value; RaiseChanged("ToShortLength", old, value); InvalidateGeometry(); } }
  }

  /// <summary>
  /// Gets or sets the document point where the from end lies when no node is connected there.
  /// </summary>
  public Point DefaultFromPoint {
    get { return _DefaultFromPoint; }
    set { var old = _DefaultFromPoint; if (!old.Equals(value)) { _DefaultFromPoint = value; RaiseChanged("DefaultFromPoint", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets the document point where the to end lies when no node is connected there.
  /// </summary>
  public Point DefaultToPoint {
    get { return _DefaultToPoint; }
    set { var old = _DefaultToPoint; if (!old.Equals(value)) { _DefaultToPoint = value; RaiseChanged("DefaultToPoint", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets how a route that was reshaped is kept when an end moves. The default is None: computed anew.
  /// </summary>
  public LinkAdjusting Adjusting {
    get { return _Adjusting; }
    set { var old = _Adjusting; if (old != value) { _Adjusting = value; RaiseChanged("Adjusting", old, value); } }
  }

  /// <summary>
  /// Gets or sets the radius of the rounded corners of a route that is not curved. The default is 0.
  /// </summary>
  public double Corner {
    get { return _Corner; }
    set { var old = _Corner; if (old != value) { _Corner = value; RaiseChanged("Corner", old, value); InvalidateGeometry(); } }
  }

  /// <summary>
  /// Gets or sets how the path is drawn: straight, as Bezier curves, or jumping over or leaving gaps at crossing links.
  /// </summary>
  public LinkCurve Curve {
    get { return _Curve; }
    set { var old = _Curve; if (old != value) { _Curve = value; RaiseChanged("Curve", old, value); InvalidateRoute(); InvalidateGeometry(); } }
  }

  /// <summary>
  /// Gets or sets how far the middle of a Bezier curve lies from the straight line; NaN (the default) spreads
  /// the links of a bundle apart.
  /// </summary>
  public double Curviness {
    get { return _Curviness; }
    set { var old = _Curviness; if (!old.Equals(value)) { _Curviness = value; RaiseChanged("Curviness", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets whether the route is straight (Normal), orthogonal, or orthogonal around nodes.
  /// </summary>
  public LinkRouting Routing {
    get { return _Routing; }
    set { var old = _Routing; if (old != value) { _Routing = value; RaiseChanged("Routing", old, value); InvalidateRoute(); } }
  }

  /// <summary>
  /// Gets or sets how round a Bezier curve through several points is, from 0 to 1. The default is 0.5.
  /// </summary>
  public double Smoothness {
    get { return _Smoothness; }
    set { var old = _Smoothness; if (old != value) { _Smoothness = value; RaiseChanged("Smoothness", old, value); InvalidateGeometry(); } }
  }

  /// <summary>
  /// Gets or sets whether the user may add and remove segments when reshaping. The default is false.
  /// </summary>
  public bool Resegmentable {
    get { return _Resegmentable; }
    set { var old = _Resegmentable; if (old != value) { _Resegmentable = value; RaiseChanged("Resegmentable", old, value); } }
  }

  /// <summary>
  /// Whether the route has only horizontal and vertical segments.
  /// </summary>
  public bool IsOrthogonal {
    get { return _Routing != LinkRouting.Normal; }
  }

  /// <summary>
  /// Whether the route goes around the nodes in its way.
  /// </summary>
  public bool IsAvoiding {
    get { return _Routing == LinkRouting.AvoidsNodes; }
  }

  /// <summary>
  /// Gets or sets whether invalidating the route is ignored, so that the points are kept as they are (while dragging).
  /// </summary>
  public bool SuspendsRouting {
    get { return _SuspendsRouting; }
    set { _SuspendsRouting = value; }
  }

  /// <summary>
  /// Whether the route is up to date.
  /// </summary>
  public bool ValidRoute {
    get { return !_InvalidRoute; }
  }

  /// <summary>
  /// Gets the adjusting that applies when the route is recomputed.
  /// </summary>
  public LinkAdjusting ComputeAdjusting() {
    return _Adjusting;
  }

  /// <summary>
  /// Gets the curve with which the path is drawn.
  /// </summary>
  public LinkCurve ComputeCurve() {
    return _Curve;
  }

  #endregion

  #region Points

  /// <summary>
  /// Gets or sets the route in document coordinates. Setting it copies the list.
  /// </summary>
  public List<Point> Points {
    get { return _Points; }
    set {
      StartRoute();
      _Points = value != null ? new List<Point>(value) : new List<Point>();
      CommitRoute();
      var d = Diagram;
      if (d != null && d.AnimationManager._PendingAnimation) d.AnimationManager._SaveRoute(this, new List<Point>(_Points));
    }
  }

  /// <summary>
  /// Gets the number of points of the route.
  /// </summary>
  public int PointsCount {
    get { return _Points.Count; }
  }

  /// <summary>
  /// Gets the index of the first point that the user may move: 1 past an end segment, else 0.
  /// </summary>
  public int FirstPickIndex {
    get { return _Points.Count <= 2 ? 0 : (IsOrthogonal || !ComputeSpot(true).IsNoSpot()) ? 1 : 0; }
  }

  /// <summary>
  /// Gets the index of the last point that the user may move.
  /// </summary>
  public int LastPickIndex {
    get {
      var n = _Points.Count;
      return n <= 2 ? n - 1 : (IsOrthogonal || !ComputeSpot(false).IsNoSpot()) ? n - 2 : n - 1;
    }
  }

  /// <summary>
  /// Gets the route point at index i.
  /// </summary>
  public Point GetPoint(int i) {
    return _Points[i];
  }

  /// <summary>
  /// Replaces the route point at index i.
  /// </summary>
  public void SetPoint(int i, double x, double y) {
    StartRoute();
    _Points[i] = new Point(x, y);
    CommitRoute();
  }

  /// <summary>
  /// Inserts a route point at index i.
  /// </summary>
  public void InsertPoint(int i, double x, double y) {
    StartRoute();
    _Points.Insert(i, new Point(x, y));
    CommitRoute();
  }

  internal void MovePoints(double dx, double dy) {
    if (dx == 0 && dy == 0) return;
    StartRoute();
    for (int i = 0; i < _Points.Count; i++) _Points[i] = _Points[i].Offset(dx, dy);
    CommitRoute();
  }

  /// <summary>
  /// Begins a change of the route; pair each call with <see cref="CommitRoute"/>. Returns true for the outermost call.
  /// </summary>
  public bool StartRoute() {
    if (_RouteDepth++ > 0) return false;
    _RouteStart = new List<Point>(_Points);
    return true;
  }

  /// <summary>
  /// Ends a change of the route: the route becomes valid, and if the points changed, the change is
  /// recorded and the path, the labels and the crossing links are updated.
  /// </summary>
  public void CommitRoute() {
    if (_RouteDepth == 0 || --_RouteDepth > 0) return;
    var old = _RouteStart;
    _RouteStart = null;
    _InvalidRoute = false;
    if (SamePoints(old, _Points)) return;
    RaiseChanged("Points", old, new List<Point>(_Points));
    var d = Diagram;
    // links that jump over this one must be redrawn where this route was and is
    if (d != null) {
      var r = PointsBounds(old).Union(PointsBounds(_Points));
      d._DelayedGeometries[this] = d._DelayedGeometries.TryGetValue(this, out var r0) ? r0.Union(r) : r;
    }
    PositionLabelNodes();
    InvalidateGeometry();
  }

  /// <summary>
  /// Makes the route be computed again before the link is next measured, unless <see cref="SuspendsRouting"/>.
  /// </summary>
  public void InvalidateRoute() {
    if (_SuspendsRouting || _InvalidRoute) return;
    _InvalidRoute = true;
    InvalidateKnot(_FromNode, FromPort);
    InvalidateKnot(_ToNode, ToPort);
    InvalidateMeasure();
  }

  internal void InvalidateGeometry() {
    _InvalidGeometry = true;
    InvalidateMeasure();
  }

  internal void InvalidateOtherJumpOvers(Rect r) {
    var d = Diagram;
    if (d == null || !r.IsReal()) return;
    foreach (var l in d.Links) {
      if (l != this && (l._Curve == LinkCurve.JumpOver || l._Curve == LinkCurve.JumpGap) && l.ActualBounds.Intersects(r)) l.InvalidateGeometry();
    }
  }

  internal void RestoreSavedRoute() {
    var r = _SavedRoute;
    if (r == null) return;
    _SavedRoute = null;
    StartRoute();
    _Points = new List<Point>(r);
    CommitRoute();
  }

  private static bool SamePoints(List<Point> a, List<Point> b) {
    if (a.Count != b.Count) return false;
    for (int i = 0; i < a.Count; i++) if (a[i] != b[i]) return false;
    return true;
  }

  private static Rect PointsBounds(List<Point> pts) {
    var r = Rect.NoRect;
    foreach (var p in pts) r = r.Union(p);
    return r;
  }

  #endregion

  #region Routing

  // computes the route, if it is invalid
  private void UpdateRoute() {
    if (!_InvalidRoute || _SuspendsRouting) return;
    var pts = new List<Point>();
    if (!ComputePoints(pts)) {
      _InvalidRoute = false;
      return;
    }
    var adj = ComputeAdjusting();
    if (adj != LinkAdjusting.None && _Points.Count >= (IsOrthogonal ? 6 : 3) && pts.Count >= 2) pts = AdjustPoints(_Points, pts, adj);
    StartRoute();
    _Points = pts;
    CommitRoute();
  }

  // one end of a route: the point on the port, and where a fixed end is, its direction and end segment length
  private struct End {
    public Point Pt;
    public double Dir;
    public double Len;
    public bool Fixed;
  }

  private bool ComputePoints(List<Point> pts) {
    Node fn = _FromNode, tn = _ToNode;
    GraphObject fp = FromPort, tp = ToPort;
    VisibleEnd(ref fn, ref fp);
    VisibleEnd(ref tn, ref tp);
    var fc = fp != null ? fp.GetDocumentPoint(Spot.Center) : _DefaultFromPoint;
    var tc = tp != null ? tp.GetDocumentPoint(Spot.Center) : _DefaultToPoint;
    if (!fc.IsReal() || !tc.IsReal()) return false;
    var ortho = IsOrthogonal;
    if (fp != null && fp == tp) {
      LoopRoute(pts, fn, fp, ortho);
      return true;
    }
    var a = ComputeEnd(true, fn, fp, fc, tc, ortho);
    var b = ComputeEnd(false, tn, tp, tc, fc, ortho);
    if (ortho) {
      // a dangling end heads toward the other end
      if (!a.Fixed) { a.Pt = fc; a.Dir = Quadrant(fc, b.Fixed ? b.Pt : tc); }
      if (!b.Fixed) { b.Pt = tc; b.Dir = Quadrant(tc, a.Pt); }
      var a1 = Along(a.Pt, a.Dir, a.Len);
      var b1 = Along(b.Pt, b.Dir, b.Len);
      // the heading with which the route reaches b1
      var hb = (b.Dir + 180) % 360;
      pts.Add(a.Pt);
      pts.Add(a1);
      if (!(IsAvoiding && AvoidRoute(pts, a1, a.Dir, b1, hb))) {
        OrthoMiddle(pts, a1, a.Dir, b1, hb, PortRect(fp, fc), PortRect(tp, tc));
      }
      pts.Add(b1);
      pts.Add(b.Pt);
      return true;
    }
    var curv = ComputeCurviness();
    if (ComputeCurve() == LinkCurve.Bezier) {
      // ends without spots aim at each other; the control points lie a third of the way along,
      // pushed sideways so that the curve's middle is curv away from the straight line
      var p0 = a.Fixed || fp == null ? a.Pt : GetLinkPointFromPoint(fn, fp, fc, b.Fixed ? b.Pt : tc, true);
      var p3 = b.Fixed || tp == null ? b.Pt : GetLinkPointFromPoint(tn, tp, tc, a.Fixed ? a.Pt : fc, false);
      double cx = p3.X - p0.X, cy = p3.Y - p0.Y, cd = Math.Sqrt(cx * cx + cy * cy);
      double k = cd > 0 ? curv * 4 / 3 / cd : 0;
      pts.Add(p0);
      pts.Add(a.Fixed ? Along(a.Pt, a.Dir, Math.Max(a.Len, cd / 3)) : new Point(p0.X + cx / 3 + cy * k, p0.Y + cy / 3 - cx * k));
      pts.Add(b.Fixed ? Along(b.Pt, b.Dir, Math.Max(b.Len, cd / 3)) : new Point(p0.X + 2 * cx / 3 + cy * k, p0.Y + 2 * cy / 3 - cx * k));
      pts.Add(p3);
      return true;
    }
    // a straight route; links of a bundle are shifted sideways to lie apart
    var s = a.Fixed ? Along(a.Pt, a.Dir, a.Len) : fc;
    var e = b.Fixed ? Along(b.Pt, b.Dir, b.Len) : tc;
    double dx = e.X - s.X, dy = e.Y - s.Y, d = Math.Sqrt(dx * dx + dy * dy);
    var o = d > 0 ? new Point(dy / d * curv, -dx / d * curv) : new Point(0, 0);
    pts.Add(a.Fixed || fp == null ? a.Pt : GetLinkPointFromPoint(fn, fp, fc.Add(o), e.Add(o), true));
    if (a.Fixed) pts.Add(s);
    if (b.Fixed) pts.Add(e);
    pts.Add(b.Fixed || tp == null ? b.Pt : GetLinkPointFromPoint(tn, tp, tc.Add(o), s.Add(o), false));
    return true;
  }

  // an end connected to an invisible node goes to the visible node that stands in for it
  private static void VisibleEnd(ref Node node, ref GraphObject port) {
    if (node == null) return;
    var vis = node.FindVisibleNode();
    if (vis != null && vis != node) {
      node = vis;
      port = vis.Port;
    }
  }

  // center is the port's center in document coordinates
  private End ComputeEnd(bool from, Node node, GraphObject port, Point center, Point other, bool ortho) {
    var end = new End { Pt = from ? _DefaultFromPoint : _DefaultToPoint, Dir = double.NaN };
    if (port == null) return end;
    var spot = ComputeSpot(from, port);
    var tilt = port.GetDocumentAngle();
    LinkInfo info = null;
    if (spot.IsSpot()) {
      end.Pt = port.GetDocumentPoint(spot);
      end.Dir = SpotDirection(spot, end.Pt, center, other, tilt, ortho);
    } else if (spot.IsSide() || ortho) {
      var knot = node._GetKnot(port);
      info = spot.IsSide() && node.PortSpreading != PortSpreading.None ? knot.FindLinkInfo(this) : null;
      if (info != null) {
        end.Pt = info.LinkPoint;
        end.Dir = Norm(SideAngle(info.Side) + tilt);
      } else {
        // the middle of the side facing the other end; a plain port offers all four sides. The corners
        // between the sides are those of the port's own bounds, as the angle is in the port's own frame
        var rect = port.NaturalBounds;
        var angle = Norm(center.Direction(other) - tilt);
        var side = knot.GetSideAngle(rect, spot.IsSide() ? spot : AllSides, angle, ortho);
        end.Pt = port.GetDocumentPoint(side == 0 ? new Spot(1, 0.5, 0, 0) : side == 90 ? Spot.Bottom : side == 180 ? new Spot(0, 0.5, 0, 0) : Spot.Top);
        end.Dir = Norm(side + tilt);
      }
    } else {
      return end;  // the point is found on the port's outline once the other end is known
    }
    end.Fixed = true;
    // the length that the Knot gave the end it placed, else the link's own: the Knot is not asked again
    end.Len = info != null ? info.EndSegmentLength : ComputeEndSegmentLength(node, port, Spot.None, from);
    return end;
  }

  // the direction in which a route leaves a spot: out of the edge the spot is on, else away from the center
  private static double SpotDirection(Spot spot, Point pt, Point center, Point other, double tilt, bool ortho) {
    double dir;
    if (spot.X <= 0) dir = 180;
    else if (spot.X >= 1) dir = 0;
    else if (spot.Y <= 0) dir = 270;
    else if (spot.Y >= 1) dir = 90;
    else {
      var far = Math.Abs(pt.X - center.X) + Math.Abs(pt.Y - center.Y) > 0.5 ? pt : other;
      dir = center.Direction(far);
      return ortho ? Quadrant(center, far) : dir;
    }
    return Norm(dir + tilt);
  }

  // the bounds of a port's four corners in document coordinates, or the point where there is no port
  private static Rect PortRect(GraphObject port, Point pt) {
    if (port == null) return new Rect(pt, pt);
    var r = new Rect(port.GetDocumentPoint(Spot.TopLeft), port.GetDocumentPoint(Spot.BottomRight));
    return r.Union(port.GetDocumentPoint(Spot.TopRight)).Union(port.GetDocumentPoint(Spot.BottomLeft));
  }

  // the angle of a Knot side flag
  private static double SideAngle(int side) {
    return side == 8 ? 90 : side == 2 ? 180 : side == 1 ? 270 : 0;
  }

  private static double Norm(double a) {
    a %= 360;
    return a < 0 ? a + 360 : a;
  }

  // the direction from p toward q, rounded to a multiple of 90 degrees
  private static double Quadrant(Point p, Point q) {
    double dx = q.X - p.X, dy = q.Y - p.Y;
    if (Math.Abs(dx) >= Math.Abs(dy)) return dx >= 0 ? 0 : 180;
    return dy >= 0 ? 90 : 270;
  }

  private static Point Along(Point p, double dir, double len) {
    if (double.IsNaN(dir) || len == 0) return p;
    var r = dir * Math.PI / 180;
    double c = Math.Cos(r), s = Math.Sin(r);
    if (Math.Abs(c) < 1e-10) c = 0;
    if (Math.Abs(s) < 1e-10) s = 0;
    return new Point(p.X + c * len, p.Y + s * len);
  }

  private static bool IsHorizontal(double dir) {
    return dir < 45 || dir >= 315 || (dir >= 135 && dir < 225);
  }

  // adds the corners between p, left heading ha, and q, reached heading hb, going around the ports fr and tr
  private static void OrthoMiddle(List<Point> pts, Point p, double ha, Point q, double hb, Rect fr, Rect tr) {
    bool hza = IsHorizontal(ha), hzb = IsHorizontal(hb);
    if (hza == hzb) {
      // parallel: a Z shape when q is ahead; a U shape out and back when the ends face the same way;
      // else along a line between the ports, or past both of them where they overlap
      var same = Math.Abs(ha - hb) < 1;
      var ahead = hza ? (ha < 90 || ha > 270 ? q.X >= p.X : q.X <= p.X) : (ha < 180 ? q.Y >= p.Y : q.Y <= p.Y);
      var overlap = hza ? fr.Top < tr.Bottom && tr.Top < fr.Bottom : fr.Left < tr.Right && tr.Left < fr.Right;
      if (hza) {
        if (same && ahead || !same && !overlap) {
          var x = same ? (p.X + q.X) / 2 : (ha < 90 || ha > 270) ? Math.Max(p.X, q.X) : Math.Min(p.X, q.X);
          pts.Add(new Point(x, p.Y));
          pts.Add(new Point(x, q.Y));
        } else {
          var y = overlap ? Math.Min(fr.Top, tr.Top) - 10 : fr.Bottom <= tr.Top ? (fr.Bottom + tr.Top) / 2 : (tr.Bottom + fr.Top) / 2;
          pts.Add(new Point(p.X, y));
          pts.Add(new Point(q.X, y));
        }
      } else {
        if (same && ahead || !same && !overlap) {
          var y = same ? (p.Y + q.Y) / 2 : ha < 180 ? Math.Max(p.Y, q.Y) : Math.Min(p.Y, q.Y);
          pts.Add(new Point(p.X, y));
          pts.Add(new Point(q.X, y));
        } else {
          var x = overlap ? Math.Max(fr.Right, tr.Right) + 10 : fr.Right <= tr.Left ? (fr.Right + tr.Left) / 2 : (tr.Right + fr.Left) / 2;
          pts.Add(new Point(x, p.Y));
          pts.Add(new Point(x, q.Y));
        }
      }
    } else if (hza) {
      // one corner when q is ahead of p and reached heading hb from it; around by the middle when q
      // is behind; else a corner by which q is reached heading ha
      var ahead = (ha < 90 || ha > 270) ? q.X >= p.X : q.X <= p.X;
      var reach = hb < 180 ? q.Y >= p.Y : q.Y <= p.Y;
      if (!reach) pts.Add(new Point(p.X, q.Y));
      else if (ahead) pts.Add(new Point(q.X, p.Y));
      else { var my = (p.Y + q.Y) / 2; pts.Add(new Point(p.X, my)); pts.Add(new Point(q.X, my)); }
    } else {
      var ahead = ha < 180 ? q.Y >= p.Y : q.Y <= p.Y;
      var reach = hb < 90 || hb > 270 ? q.X >= p.X : q.X <= p.X;
      if (!reach) pts.Add(new Point(q.X, p.Y));
      else if (ahead) pts.Add(new Point(p.X, q.Y));
      else { var mx = (p.X + q.X) / 2; pts.Add(new Point(mx, p.Y)); pts.Add(new Point(mx, q.Y)); }
    }
  }

  // adds the corners of a path between p and q through the unoccupied cells of the diagram
  private bool AvoidRoute(List<Point> pts, Point p, double ha, Point q, double hb) {
    var d = Diagram;
    if (d == null || !d.CanAvoidNodes()) return false;
    var pa = d.GetPositions(true, ContainingGroup, null);
    var corners = pa.FindPath(p, ha, q, hb, pa.SmallMargin, pa.SmallMargin) ?? pa.FindPath(p, ha, q, hb, pa.LargeMarginX, pa.LargeMarginY);
    if (corners == null) return false;
    pts.AddRange(corners);
    return true;
  }

  private void LoopRoute(List<Point> pts, Node node, GraphObject port, bool ortho) {
    var a = port.GetDocumentPoint(new Spot(1, 0.5, 0, 0));
    var b = port.GetDocumentPoint(Spot.Bottom);
    var len = ComputeEndSegmentLength(node, port, Spot.None, true);
    if (!ortho && ComputeCurve() == LinkCurve.Bezier) {
      pts.AddRange(new[] { a, new Point(a.X + 2 * len, a.Y), new Point(b.X, b.Y + 2 * len), b });
    } else {
      pts.AddRange(new[] { a, new Point(a.X + len, a.Y), new Point(a.X + len, b.Y + len), new Point(b.X, b.Y + len), b });
    }
  }

  // the middle points of the old (reshaped) route, kept, scaled or stretched, between the ends of the new route pts
  private List<Point> AdjustPoints(List<Point> old, List<Point> pts, LinkAdjusting adj) {
    var ortho = IsOrthogonal;
    int k = ortho ? 2 : 1, n = old.Count;
    var res = new List<Point>(pts.GetRange(0, k));
    Point o0 = old[0], n0 = pts[0];
    // the old and new vectors from end to end: Scale turns and scales about the from end by their
    // ratio as complex numbers (re, im); Stretch scales x and y apart
    double ox = old[n - 1].X - o0.X, oy = old[n - 1].Y - o0.Y, nx = pts[pts.Count - 1].X - n0.X, ny = pts[pts.Count - 1].Y - n0.Y;
    double dd = ox * ox + oy * oy, re = (nx * ox + ny * oy) / dd, im = (ny * ox - nx * oy) / dd;
    double fx = ox != 0 ? nx / ox : 1, fy = oy != 0 ? ny / oy : 1;
    for (int i = k; i < n - k; i++) {
      var p = old[i];
      double px = p.X - o0.X, py = p.Y - o0.Y;
      if (adj == LinkAdjusting.Scale && dd > 0) p = new Point(n0.X + px * re - py * im, n0.Y + px * im + py * re);
      else if (adj == LinkAdjusting.Stretch) p = new Point(n0.X + px * fx, n0.Y + py * fy);
      res.Add(p);
    }
    res.AddRange(pts.GetRange(pts.Count - k, k));
    if (ortho && adj == LinkAdjusting.End) {
      // the kept points next to the ends move along so that the segments stay orthogonal
      var m = res.Count;
      res[2] = Geo.IsApprox(old[1].X, old[2].X) ? new Point(res[1].X, res[2].Y) : new Point(res[2].X, res[1].Y);
      res[m - 3] = Geo.IsApprox(old[n - 2].X, old[n - 3].X) ? new Point(res[m - 2].X, res[m - 3].Y) : new Point(res[m - 3].X, res[m - 2].Y);
    }
    return res;
  }

  private double ComputeCurviness() {
    if (!double.IsNaN(_Curviness)) return _Curviness;
    var b = _Bundle;
    if (b == null || b.Links.Count < 2) return 0;
    var off = (b.Links.IndexOf(this) - (b.Links.Count - 1) / 2.0) * BundleSpacing;
    return FromPort == b.Port1 ? off : -off;
  }

  /// <summary>
  /// Gets the spot at which the route leaves (from) or reaches the port; the Default spot means none.
  /// </summary>
  public Spot ComputeSpot(bool from, GraphObject port = null) {
    var s = from ? _FromSpot : _ToSpot;
    return s == Spot.Default ? Spot.None : s;
  }

  /// <summary>
  /// Gets the length of the end segment at a port: that spread by the port's links on a side, else the
  /// link's <see cref="FromEndSegmentLength"/> or <see cref="ToEndSegmentLength"/>, 10 if NaN.
  /// </summary>
  public double ComputeEndSegmentLength(Node node, GraphObject port, Spot spot, bool from) {
    if (spot.IsSide() && node != null && port != null && node.PortSpreading != PortSpreading.None) {
      var info = node._GetKnot(port).FindLinkInfo(this);
      if (info != null) return info.EndSegmentLength;
    }
    var len = from ? _FromEndSegmentLength : _ToEndSegmentLength;
    return double.IsNaN(len) ? 10 : len;
  }

  /// <summary>
  /// Gets the point of the other end's port that this end aims at: its spot if it has one, else its center.
  /// </summary>
  public Point ComputeOtherPoint(Node othernode, GraphObject otherport) {
    if (otherport == null) return othernode != null ? othernode.GetDocumentPoint(Spot.Center) : new Point(double.NaN, double.NaN);
    var spot = ComputeSpot(otherport == FromPort, otherport);
    return otherport.GetDocumentPoint(spot.IsSpot() ? spot : Spot.Center);
  }

  /// <summary>
  /// Gets the point where the line from p toward focus (normally the port's center) crosses the port's outline:
  /// the outline of a Shape's geometry, else the port's bounds.
  /// </summary>
  public Point GetLinkPointFromPoint(Node node, GraphObject port, Point focus, Point p, bool from) {
    if (port == null) return focus;
    var lf = port.GetLocalPoint(focus);
    var lp = port.GetLocalPoint(p);
    // the port's bounds in its own coordinates
    var nb = port.NaturalBounds;
    double dx = lp.X - lf.X, dy = lp.Y - lf.Y, len = Math.Sqrt(dx * dx + dy * dy);
    if (len < 1e-9) return focus;
    // a point beyond the port along the line, so that the line crosses all of the outline
    var far = nb.Width + nb.Height + Math.Abs(lf.X - nb.X) + Math.Abs(lf.Y - nb.Y) + len;
    var lq = new Point(lf.X + dx / len * far, lf.Y + dy / len * far);
    var best = -1.0;
    if (port is Shape shape && shape.Geometry != null) {
      // the geometry as the shape draws it: its bounds fill the shape inside half the stroke
      var gb = shape.Geometry.Bounds;
      double sw = shape.StrokeWidth, h = sw / 2;
      double sx = gb.Width > 0 ? (nb.Width - sw) / gb.Width : 1, sy = gb.Height > 0 ? (nb.Height - sw) / gb.Height : 1;
      foreach (var fig in shape.Geometry.FlattenedSegments) {
        for (int j = 2; j + 1 < fig.Count; j += 2) {
          best = Math.Max(best, Cross(lf, lq, h + (fig[j - 2] - gb.X) * sx, h + (fig[j - 1] - gb.Y) * sy, h + (fig[j] - gb.X) * sx, h + (fig[j + 1] - gb.Y) * sy));
        }
      }
    }
    if (best < 0) {
      best = Math.Max(Math.Max(Cross(lf, lq, nb.Left, nb.Top, nb.Right, nb.Top), Cross(lf, lq, nb.Right, nb.Top, nb.Right, nb.Bottom)),
                      Math.Max(Cross(lf, lq, nb.Right, nb.Bottom, nb.Left, nb.Bottom), Cross(lf, lq, nb.Left, nb.Bottom, nb.Left, nb.Top)));
    }
    if (best < 0) return focus;
    return port.GetDocumentPoint(new Point(lf.X + (lq.X - lf.X) * best, lf.Y + (lq.Y - lf.Y) * best));
  }

  // the fraction along a-b where it crosses the segment (x1,y1)-(x2,y2), or -1
  private static double Cross(Point a, Point b, double x1, double y1, double x2, double y2) {
    double rx = b.X - a.X, ry = b.Y - a.Y, sx = x2 - x1, sy = y2 - y1;
    var den = rx * sy - ry * sx;
    if (Math.Abs(den) < 1e-12) return -1;
    double qx = x1 - a.X, qy = y1 - a.Y;
    double t = (qx * sy - qy * sx) / den, u = (qx * ry - qy * rx) / den;
    return t >= 0 && t <= 1 && u >= -1e-9 && u <= 1 + 1e-9 ? t : -1;
  }

  #endregion

  #region Knots and bundles

  // forgets the spreading of the links along the sides of a port, and reroutes them: those the
  // port's Knot placed, and those connected there with a side spot
  private static void InvalidateKnot(Node node, GraphObject port) {
    if (node == null || port == null) return;
    var k = node._GetKnot(port);
    var links = new List<Link>();
    foreach (var info in k.MySortedLinks) if (info != null) links.Add(info.Link);
    foreach (var l in node.LinksConnected) {
      if ((l._FromSpot.IsSide() && l.FromPort == port) || (l._ToSpot.IsSide() && l.ToPort == port)) links.Add(l);
    }
    k.Invalidate();
    foreach (var l in links) l.InvalidateRoute();
  }

  // joins the bundle of the links between the same two ports, leaving any other
  private void UpdateBundle() {
    GraphObject fp = FromPort, tp = ToPort;
    var b = _Bundle;
    if (b != null && !b.Holds(fp, tp)) {
      b.Links.Remove(this);
      _Bundle = null;
      InvalidateBundle(b);
      b = null;
    }
    if (b != null || fp == null || tp == null || fp == tp) return;
    foreach (var l in _FromNode.LinksConnected) {
      if (l != this && (l._Bundle != null ? l._Bundle.Holds(fp, tp) : l.FromPort == fp && l.ToPort == tp || l.FromPort == tp && l.ToPort == fp)) {
        b = l._Bundle;
        if (b == null) {
          b = new LinkBundle { Port1 = l.FromPort, Port2 = l.ToPort };
          b.Links.Add(l);
          l._Bundle = b;
        }
        b.Links.Add(this);
        _Bundle = b;
        InvalidateBundle(b);
        return;
      }
    }
  }

  private void InvalidateBundle(LinkBundle b) {
    var d = Diagram;
    if (d != null) d._InvalidLinkBundles.Add(b);
    else b.Validate();
  }

  #endregion

  #region Geometry

  /// <summary>
  /// Gets the main Shape, which draws the route.
  /// </summary>
  public Shape Path {
    get { return FindMainElement() as Shape; }
  }

  // rebuilds the Path's geometry from the points, if invalid or forced
  internal void MakeShapeGeometry(bool force) {
    if (!_InvalidGeometry && !force) return;
    var path = Path;
    if (path == null || _Points.Count < 2) return;
    _InvalidGeometry = false;
    var pts = new List<Point>(_Points);
    int n = pts.Count;
    pts[0] = Toward(pts[0], pts[1], _FromShortLength);
    pts[n - 1] = Toward(pts[n - 1], pts[n - 2], _ToShortLength);
    // in document coordinates: PanelLayoutLink places the path by its geometry's bounds
    var fig = new PathFigure(pts[0].X, pts[0].Y, false);
    var curve = ComputeCurve();
    if (curve == LinkCurve.Bezier && n == 4 && !IsOrthogonal) {
      fig.Add(new PathSegment(SegmentType.Bezier, pts[3].X, pts[3].Y, pts[1].X, pts[1].Y, pts[2].X, pts[2].Y, false));
    } else if (curve == LinkCurve.Bezier) {
      // a smooth curve through all of the points
      var f = _Smoothness / 3;
      for (int i = 0; i < n - 1; i++) {
        Point a = pts[Math.Max(i - 1, 0)], p = pts[i], q = pts[i + 1], b = pts[Math.Min(i + 2, n - 1)];
        fig.Add(new PathSegment(SegmentType.Bezier, q.X, q.Y, p.X + (q.X - a.X) * f, p.Y + (q.Y - a.Y) * f,
                                q.X - (b.X - p.X) * f, q.Y - (b.Y - p.Y) * f, false));
      }
    } else {
      var jumps = curve == LinkCurve.JumpOver || curve == LinkCurve.JumpGap ? JumpedLinks() : null;
      var start = pts[0];
      for (int i = 1; i < n; i++) {
        var q = pts[i];
        // a rounded corner takes up to Corner off each side of a point
        var r = i < n - 1 ? Math.Min(_Corner, Math.Min(Dist(pts[i - 1], q), Dist(q, pts[i + 1])) / 2) : 0;
        var end = Toward(q, pts[i - 1], r);
        if (jumps != null) AddJumps(fig, start, end, jumps, curve == LinkCurve.JumpGap);
        fig.Add(new PathSegment(SegmentType.Line, end.X, end.Y, 0, 0, 0, 0, false));
        start = end;
        if (r > 0) {
          start = Toward(q, pts[i + 1], r);
          fig.Add(new PathSegment(SegmentType.QuadraticBezier, start.X, start.Y, q.X, q.Y, 0, 0, false));
        }
      }
    }
    var geo = new Geometry(GeometryType.Path);
    geo.Add(fig);
    path._Geometry = geo;
    path.InvalidMeasure = true;
  }

  private static double Dist(Point a, Point b) {
    return Math.Sqrt(a.DistanceSquared(b));
  }

  // the point at distance len from p toward q, but no farther than q
  private static Point Toward(Point p, Point q, double len) {
    var d = Dist(p, q);
    if (len <= 0 || d == 0) return p;
    var f = Math.Min(len, d) / d;
    return new Point(p.X + (q.X - p.X) * f, p.Y + (q.Y - p.Y) * f);
  }

  // the links this one crosses over: those before it in its layer
  private List<Link> JumpedLinks() {
    var res = new List<Link>();
    var layer = Layer;
    if (layer == null) return res;
    foreach (var p in layer._Parts) {
      if (p == this) break;
      if (p is Link l && l._Points.Count > 1 && l.IsVisible()) res.Add(l);
    }
    return res;
  }

  // adds the jumps over, or gaps at, the crossings of the segment a-b with the other links
  private static void AddJumps(PathFigure fig, Point a, Point b, List<Link> others, bool gap) {
    var len = Dist(a, b);
    if (len < 4 * JumpSize) return;
    var ts = new List<double>();
    foreach (var l in others) {
      var pts = l._Points;
      for (int j = 1; j < pts.Count; j++) {
        var t = Cross(a, b, pts[j - 1].X, pts[j - 1].Y, pts[j].X, pts[j].Y);
        if (t * len > 2 * JumpSize && (1 - t) * len > 2 * JumpSize) ts.Add(t * len);
      }
    }
    ts.Sort();
    double ux = (b.X - a.X) / len, uy = (b.Y - a.Y) / len;
    // jumps bulge up, or left on a vertical segment
    double nx = uy, ny = -ux;
    if (ny > 0 || (ny == 0 && nx > 0)) { nx = -nx; ny = -ny; }
    var last = double.MinValue;
    foreach (var t in ts) {
      if (t - last < 2 * JumpSize) continue;
      last = t;
      double x1 = a.X + ux * (t - JumpSize), y1 = a.Y + uy * (t - JumpSize);
      double x2 = a.X + ux * (t + JumpSize), y2 = a.Y + uy * (t + JumpSize);
      fig.Add(new PathSegment(SegmentType.Line, x1, y1, 0, 0, 0, 0, false));
      if (gap) {
        fig.Add(new PathSegment(SegmentType.Move, x2, y2, 0, 0, 0, 0, false));
      } else {
        var h = JumpSize * 4 / 3;
        fig.Add(new PathSegment(SegmentType.Bezier, x2, y2, x1 + nx * h, y1 + ny * h, x2 + nx * h, y2 + ny * h, false));
      }
    }
  }

  /// <summary>
  /// Gets the angle of an element on a segment of the given angle, for its <see cref="SegmentOrientation"/>.
  /// </summary>
  internal static double ComputeAngle(SegmentOrientation orient, double angle) {
    double a;
    switch (orient) {
      case SegmentOrientation.Along: a = angle; break;
      case SegmentOrientation.Plus90: a = angle + 90; break;
      case SegmentOrientation.Minus90: a = angle - 90; break;
      case SegmentOrientation.Opposite: a = angle + 180; break;
      case SegmentOrientation.Upright: a = Upright(angle); break;
      case SegmentOrientation.Plus90Upright: a = Upright(angle + 90); break;
      case SegmentOrientation.Minus90Upright: a = Upright(angle - 90); break;
      case SegmentOrientation.Upright45:
        // Upright gives -90 to 90; normalized, steep angles fall between 45 and 315
        a = Norm(Upright(angle));
        // steeper than 45 degrees stays level
        if (a > 45 && a < 315) a = 0;
        break;
      default: a = 0; break;
    }
    return Norm(a);
  }

  // turns angles that would be upside down by half a turn
  private static double Upright(double a) {
    a = Norm(a);
    return a > 90 && a < 270 ? a - 180 : a;
  }

  internal double ComputeThickness() {
    var path = Path;
    return path != null ? path.StrokeWidth : 1;
  }

  // whether an avoiding route crosses a node that it should go around
  internal bool CrossesOverNode() {
    var d = Diagram;
    if (d == null || !IsAvoiding) return false;
    foreach (var node in d.Nodes) {
      if (node == _FromNode || node == _ToNode || node.LabeledLink == this || !node.IsVisible() || !node.CanAvoid()) continue;
      if ((_FromNode != null && _FromNode.IsMemberOf(node)) || (_ToNode != null && _ToNode.IsMemberOf(node))) continue;
      var r = node.GetAvoidableRect();
      for (int i = 1; i < _Points.Count; i++) {
        Point a = _Points[i - 1], b = _Points[i];
        if (r.Contains(a) || r.Contains(b) ||
            Cross(a, b, r.Left, r.Top, r.Right, r.Top) >= 0 || Cross(a, b, r.Right, r.Top, r.Right, r.Bottom) >= 0 ||
            Cross(a, b, r.Right, r.Bottom, r.Left, r.Bottom) >= 0 || Cross(a, b, r.Left, r.Bottom, r.Left, r.Top) >= 0) return true;
      }
    }
    return false;
  }

  private void PositionLabelNodes() {
    if (_Points.Count < 2) return;
    foreach (var node in LabelNodes) {
      node.Location = PanelLayoutLink.PointOnRoute(_Points, node.SegmentIndex, node.SegmentFraction, out _);
    }
  }

  #endregion
}
