using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

public class LinkingBaseTool : Tool {
  public Link OriginalLink { get; set; }
  public Node OriginalFromNode { get; set; }
  public GraphObject OriginalFromPort { get; set; }
  public Node OriginalToNode { get; set; }
  public GraphObject OriginalToPort { get; set; }
  public Node TemporaryFromNode { get; set; }
  public GraphObject TemporaryFromPort { get; set; }
  public Node TemporaryToNode { get; set; }
  public GraphObject TemporaryToPort { get; set; }
  public Link TemporaryLink { get; set; }
  public GraphObject TargetPort { get; set; }
  public bool IsForwards { get; set; }
  public bool IsUnconnectedLinkValid { get; set; }
  public string LinkingCursor { get; set; }
  protected virtual void CopyPortProperties(Node realnode, GraphObject realport, Node tempnode, GraphObject tempport, bool toend) { throw new NotImplementedException(); }
  public virtual GraphObject FindTargetPort(bool toend) { throw new NotImplementedException(); }
}
