using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Node : Part {
  public Node() { }
  public bool IsTreeExpanded { get; set; }
  public bool WasTreeExpanded { get; set; }
  public bool Avoidable { get; set; }
  public GraphObject Port { get; }
  public PortSpreading PortSpreading { get; set; }
  public Link LabeledLink { get; set; }
  public IEnumerable<Link> LinksConnected { get; }
  public bool CanAvoid() { throw new NotImplementedException(); }
  internal Rect GetAvoidableRect() { throw new NotImplementedException(); }
  public void CollapseTree(int level = 1) { throw new NotImplementedException(); }
  public void ExpandTree(int level = 2) { throw new NotImplementedException(); }
  public IEnumerable<Link> FindLinksConnected(string pid = null) { throw new NotImplementedException(); }
  public IEnumerable<Link> FindTreeChildrenLinks() { throw new NotImplementedException(); }
  public IEnumerable<Node> FindTreeChildrenNodes() { throw new NotImplementedException(); }
  public Link FindTreeParentLink() { throw new NotImplementedException(); }
  public Node FindTreeParentNode() { throw new NotImplementedException(); }
  public IEnumerable<Link> FindExternalTreeLinksConnected() { throw new NotImplementedException(); }
  internal Node FindVisibleNode() { throw new NotImplementedException(); }
  internal void UpdateTreeLeaf() { throw new NotImplementedException(); }
  internal void InvalidatePortInfo(GraphObject port) { throw new NotImplementedException(); }
}
