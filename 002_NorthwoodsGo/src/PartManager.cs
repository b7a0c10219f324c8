using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class PartManager {
  public Diagram Diagram { get; set; }
  public HashSet<Part> Parts { get; }
  public IReadOnlyCollection<Node> Nodes { get; }
  public IReadOnlyCollection<Link> Links { get; }
  public virtual void Clear() { throw new NotImplementedException(); }
  public virtual void AddModeledParts(IEnumerable<object> nodedatasource) { throw new NotImplementedException(); }
  public virtual void AddModeledLinks(IEnumerable<object> linkdatasource) { throw new NotImplementedException(); }
  public virtual IDictionary<Part, Part> CopyParts(IEnumerable<Part> coll, Diagram diagram, bool check = false) { throw new NotImplementedException(); }
  internal void DoModelChanged(ChangedEvent e) { throw new NotImplementedException(); }
  internal void DoModelDataChanged(ChangedEvent e) { throw new NotImplementedException(); }
  public Part FindPartForKey(object key) { throw new NotImplementedException(); }
  public Node FindNodeForKey(object key) { throw new NotImplementedException(); }
  public Link FindLinkForKey(object key) { throw new NotImplementedException(); }
  public Part FindPartForData(object data) { throw new NotImplementedException(); }
  public Node FindNodeForData(object nodedata) { throw new NotImplementedException(); }
  public Link FindLinkForData(object linkdata, IModel model) { throw new NotImplementedException(); }
  internal void InternalAdd(Part part) { throw new NotImplementedException(); }
  internal void InternalRemove(Part part) { throw new NotImplementedException(); }
  public virtual void RebuildParts() { throw new NotImplementedException(); }
  public void UpdateAllRelationshipsFromData() { throw new NotImplementedException(); }
  public void UpdateAllTargetBindings(string srcprop = "") { throw new NotImplementedException(); }
  internal void RememberItemListPanel(Panel p, Diagram diagram) { throw new NotImplementedException(); }
  internal void ForgetItemListPanel(Panel p, Diagram diagram) { throw new NotImplementedException(); }
}
