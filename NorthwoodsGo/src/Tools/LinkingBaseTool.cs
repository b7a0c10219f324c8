using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

/// <summary>
/// The base class for the <see cref="LinkingTool"/> and the <see cref="RelinkingTool"/>: it holds
/// the original and temporary nodes, ports and link, finds a valid target port near the mouse, and
/// moves the temporary link's dragged end while the mouse moves.
/// </summary>
public class LinkingBaseTool : Tool {
  /// <summary>
  /// The constructor makes the temporary nodes, with a small port each, and the temporary link
  /// that connects them, all in the "Tool" layer.
  /// </summary>
  public LinkingBaseTool() {
    TemporaryFromPort = new Shape { Figure = "Rectangle", DesiredSize = Size.ZeroSize, Fill = (string)null, Stroke = "magenta", PortId = "" };
    TemporaryFromNode = MakeTemporaryNode(TemporaryFromPort);
    TemporaryToPort = new Shape { Figure = "Rectangle", DesiredSize = Size.ZeroSize, Fill = (string)null, Stroke = "magenta", PortId = "" };
    TemporaryToNode = MakeTemporaryNode(TemporaryToPort);
    var link = new Link { LayerName = "Tool", Selectable = false };
    link.Add(new Shape { IsPanelMain = true, Stroke = "blue" });
    TemporaryLink = link;
  }

  /// <summary>
  /// Remove the temporary link and nodes, release the mouse and stop the transaction.
  /// </summary>
  public override void DoDeactivate() {
    // Marked inactive first, so mouse handling stops before the temporary parts are removed.
    IsActive = false;
    var diagram = Diagram;
    diagram.Remove(TemporaryLink);
    diagram.Remove(TemporaryFromNode);
    diagram.Remove(TemporaryToNode);
    diagram.IsMouseCaptured = false;
    diagram.CurrentCursor = "";
    StopTransaction();
  }

  private static Node MakeTemporaryNode(GraphObject port) {
    var node = new Node { LayerName = "Tool", Selectable = false, LocationSpot = Spot.Center };
    node.Add(port);
    return node;
  }

  /// <summary>Gets or sets the link being relinked, or null when drawing a new link.</summary>
  public Link OriginalLink { get; set; }
  /// <summary>Gets or sets the node at the "from" end of the original link, or where a new link starts.</summary>
  public Node OriginalFromNode { get; set; }
  /// <summary>Gets or sets the port at the "from" end of the original link, or where a new link starts.</summary>
  public GraphObject OriginalFromPort { get; set; }
  /// <summary>Gets or sets the node at the "to" end of the original link, or where a new link drawn backwards starts.</summary>
  public Node OriginalToNode { get; set; }
  /// <summary>Gets or sets the port at the "to" end of the original link, or where a new link drawn backwards starts.</summary>
  public GraphObject OriginalToPort { get; set; }
  /// <summary>Gets or sets the temporary node at the "from" end of the temporary link.</summary>
  public Node TemporaryFromNode { get; set; }
  /// <summary>Gets or sets the port of the <see cref="TemporaryFromNode"/>.</summary>
  public GraphObject TemporaryFromPort { get; set; }
  /// <summary>Gets or sets the temporary node at the "to" end of the temporary link.</summary>
  public Node TemporaryToNode { get; set; }
  /// <summary>Gets or sets the port of the <see cref="TemporaryToNode"/>.</summary>
  public GraphObject TemporaryToPort { get; set; }
  /// <summary>Gets or sets the link shown while the user draws or relinks.</summary>
  public Link TemporaryLink { get; set; }
  /// <summary>Gets or sets the valid port that the dragged end is currently over, or null.</summary>
  public GraphObject TargetPort { get; set; }
  /// <summary>Gets or sets whether the "to" end is the one being dragged.</summary>
  public bool IsForwards { get; set; } = true;
  /// <summary>Gets or sets whether a link may end where no port is. The default is false.</summary>
  public bool IsUnconnectedLinkValid { get; set; }
  /// <summary>Gets or sets the cursor shown while linking. The default is "pointer".</summary>
  public string LinkingCursor { get; set; } = "pointer";
  /// <summary>
  /// Gets or sets how far from the mouse, in document units, a port may be to be the target. The default is 100.
  /// </summary>
  public double PortGravity { get; set; } = 100;

  /// <summary>
  /// Make the temporary node and port look like the real ones: the same size and angle, at the
  /// same place in the document.
  /// </summary>
  protected virtual void CopyPortProperties(Node realnode, GraphObject realport, Node tempnode, GraphObject tempport, bool toend) {
    if (realnode == null || realport == null || tempnode == null || tempport == null) return;
    var scale = realport.GetDocumentScale();
    var nb = realport.NaturalBounds;
    tempport.DesiredSize = new Size(nb.Width * scale, nb.Height * scale);
    tempport.Angle = realport.GetDocumentAngle();
    tempnode.Location = realport.GetDocumentPoint(Spot.Center);
  }

  /// <summary>
  /// Find the port nearest to the mouse, within <see cref="PortGravity"/>, that the dragged end
  /// (the "to" end if <paramref name="toend"/>) may validly connect to.
  /// </summary>
  /// <returns>a port, or null if none is valid</returns>
  public virtual GraphObject FindTargetPort(bool toend) {
    return FindTargetPortAt(Diagram.LastInput.DocumentPoint, toend);
  }

  /// <summary>
  /// The valid port for the "to" end (or the "from" end) nearest to the point <paramref name="p"/>
  /// within <see cref="PortGravity"/>, or null.
  /// </summary>
  internal GraphObject FindTargetPortAt(Point p, bool toend) {
    var diagram = Diagram;
    var elts = diagram.FindElementsNear(p, Math.Max(PortGravity, 0.1), null, x => x.Layer != null && !x.Layer.IsTemporary, true);
    GraphObject best = null;
    var bestdist = double.PositiveInfinity;
    // many elements lie within one port: each port is judged once
    var seen = new HashSet<GraphObject>();
    foreach (var elt in elts) {
      var port = FindPort(elt);
      if (port == null || !seen.Add(port) || port.Part is not Node node) continue;
      var dist = port.GetDocumentPoint(Spot.Center).DistanceSquared(p);
      if (dist >= bestdist) continue;
      var valid = toend ? IsValidLink(OriginalFromNode, OriginalFromPort, node, port)
                        : IsValidLink(node, port, OriginalToNode, OriginalToPort);
      if (!valid) continue;
      best = port;
      bestdist = dist;
    }
    return best;
  }

  /// <summary>
  /// The port that an element is, or is within: the nearest element up its panels with a <see cref="GraphObject.PortId"/>.
  /// </summary>
  internal static GraphObject FindPort(GraphObject elt) {
    for (var x = elt; x != null; x = x.Panel) {
      if (x.PortId != null) return x;
    }
    return null;
  }

  /// <summary>
  /// Whether a link from <paramref name="fromport"/> to <paramref name="toport"/> is allowed: the
  /// model must hold links, the from port must have fewer links out than its <see cref="GraphObject.FromMaxLinks"/>,
  /// a node does not link to itself, a tree model gives a node at most one parent, and the link
  /// must not make a cycle that <see cref="Diagram.ValidCycle"/> forbids.
  /// The <see cref="OriginalLink"/> being relinked does not count. A missing node at one end is valid.
  /// </summary>
  internal bool IsValidLink(Node fromnode, GraphObject fromport, Node tonode, GraphObject toport) {
    var diagram = Diagram;
    if (diagram.Model is not ILinkModel) return false;
    if (fromport != null && fromnode != null && CountFromLinks(fromnode, fromport) >= fromport.FromMaxLinks) return false;
    if (fromnode == null || tonode == null) return true;
    if (fromnode == tonode) return false;
    var mode = diagram.ValidCycle;
    if (diagram.Model is ITreeModel) mode = CycleMode.DestinationTree;
    switch (mode) {
      case CycleMode.All:
        return true;
      case CycleMode.NotUndirected:
        return !IsReachable(fromnode, tonode, false);
      case CycleMode.DestinationTree:
        if (CountLinks(tonode, false) > 0) return false;
        break;
      case CycleMode.SourceTree:
        if (CountLinks(fromnode, true) > 0) return false;
        break;
    }
    // no directed path back from the new link's destination to its source
    return !IsReachable(tonode, fromnode, true);
  }

  // the number of links going out of the port, not counting the link being relinked
  internal int CountFromLinks(Node node, GraphObject port) {
    var n = 0;
    foreach (var l in node.LinksConnected) {
      if (l != OriginalLink && l.FromPort == port) n++;
    }
    return n;
  }

  // the number of links going out of (or coming into) the node, not counting the link being relinked
  private int CountLinks(Node node, bool outof) {
    var n = 0;
    foreach (var l in node.LinksConnected) {
      if (l == OriginalLink) continue;
      if ((outof ? l.FromNode : l.ToNode) == node) n++;
    }
    return n;
  }

  // whether a path of links leads from start to goal, following link directions if directed
  private bool IsReachable(Node start, Node goal, bool directed) {
    var seen = new HashSet<Node> { start };
    var stack = new Stack<Node>();
    stack.Push(start);
    while (stack.Count > 0) {
      var n = stack.Pop();
      foreach (var l in n.LinksConnected) {
        if (l == OriginalLink || l == TemporaryLink) continue;
        Node other;
        if (l.FromNode == n) other = l.ToNode;
        else if (directed) continue;
        else other = l.FromNode;
        if (other == null || !seen.Add(other)) continue;
        if (other == goal) return true;
        stack.Push(other);
      }
    }
    return false;
  }

  /// <summary>
  /// Forget the original link, nodes and ports and the target port.
  /// </summary>
  public override void DoStop() {
    OriginalLink = null;
    OriginalFromNode = null;
    OriginalFromPort = null;
    OriginalToNode = null;
    OriginalToPort = null;
    TargetPort = null;
  }

  /// <summary>
  /// While active, move the dragged end of the temporary link: onto the <see cref="TargetPort"/>
  /// when there is a valid one near the mouse, otherwise to the mouse point.
  /// </summary>
  public override void DoMouseMove() {
    if (!IsActive) return;
    var diagram = Diagram;
    TargetPort = FindTargetPort(IsForwards);
    var tempnode = IsForwards ? TemporaryToNode : TemporaryFromNode;
    var tempport = IsForwards ? TemporaryToPort : TemporaryFromPort;
    if (tempnode == null || tempport == null) return;
    if (TargetPort != null && TargetPort.Part is Node realnode) {
      CopyPortProperties(realnode, TargetPort, tempnode, tempport, IsForwards);
    } else {
      tempport.DesiredSize = Size.ZeroSize;
      tempport.Angle = 0;
      tempnode.Location = diagram.LastInput.DocumentPoint;
    }
    if (diagram.AllowHorizontalScroll || diagram.AllowVerticalScroll) diagram.DoAutoScroll(diagram.LastInput.ViewPoint);
  }
}
