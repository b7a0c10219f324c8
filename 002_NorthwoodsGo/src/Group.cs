using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Group : Node {
  public Group() { }
  public Group(PanelLayout type) { }
  public bool IsSubGraphExpanded { get; set; }
  public bool WasSubGraphExpanded { get; set; }
  public Layout Layout { get; set; }
  public Placeholder Placeholder { get; }
  public ICollection<Part> MemberParts { get; }
  public Func<Group, Part, bool> MemberValidation { get; set; }
  internal bool NeedsLocation { get; set; }
  internal bool HasInvalidatedConnectedRoutes { get; set; }
  internal HashSet<Link> _ExternalLinksConnected;
  internal HashSet<Group> _NestedGroups;
  public bool CanUngroup() { throw new NotImplementedException(); }
  public void CollapseSubGraph() { throw new NotImplementedException(); }
  public void ExpandSubGraph() { throw new NotImplementedException(); }
  public IEnumerable<Link> FindExternalLinksConnected() { throw new NotImplementedException(); }
}
