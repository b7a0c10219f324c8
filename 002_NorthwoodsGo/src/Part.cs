using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Part : Panel {
  public Part() { }
  public Part(PanelLayout type) { }
  public Part(string type) { }
  public virtual bool HasPlaceholder() { throw new NotImplementedException(); }
  internal virtual bool IsReadyToMeasureArrange() { throw new NotImplementedException(); }
  internal virtual bool IsNodeLike() { throw new NotImplementedException(); }
  public virtual Group ContainingGroup { get; set; }
  internal virtual void RaisePartChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null) { throw new NotImplementedException(); }
  public virtual void UpdateAdornments() { throw new NotImplementedException(); }
  internal virtual void DeleteCascade() { throw new NotImplementedException(); }
  public virtual void UpdateRelationshipsFromData() { throw new NotImplementedException(); }
  internal PartFlags _PartFlags;
  internal string _LayerName;
  public string Category { get; set; }
  public string LayerName { get; set; }
  public double ZOrder { get; set; }
  public Point Location { get; set; }
  public Spot LocationSpot { get; set; }
  public string LocationElementName { get; set; }
  public GraphObject LocationElement { get; }
  public Point MinLocation { get; set; }
  public Point MaxLocation { get; set; }
  public bool IsSelected { get; set; }
  public bool IsHighlighted { get; set; }
  public bool Selectable { get; set; }
  public bool SelectionAdorned { get; set; }
  public string SelectionElementName { get; set; }
  public GraphObject SelectionElement { get; }
  public string ResizeElementName { get; set; }
  public GraphObject RotateElement { get; }
  public Spot RotationSpot { get; set; }
  public bool IsAnimated { get; set; }
  public bool IsInDocumentBounds { get; set; }
  public bool Pickable { get; set; }
  public bool IsShadowed { get; set; }
  public string ShadowColor { get; set; }
  public Point ShadowOffset { get; set; }
  public bool IsTopLevel { get; }
  internal bool InvalidPosition { get; set; }
  public Func<Part, Point, Point, Point> DragComputation { get; set; }
  public Adornment RotateAdornmentTemplate { get; set; }
  internal void InvalidateContainingGroup() { throw new NotImplementedException(); }
  public new Part Add(params GraphObject[] elements) { throw new NotImplementedException(); }
  public Action<Part, Layer, Layer> LayerChanged { get; set; }
  public bool CanCopy() { throw new NotImplementedException(); }
  public bool CanDelete() { throw new NotImplementedException(); }
  public bool CanEdit() { throw new NotImplementedException(); }
  public bool CanGroup() { throw new NotImplementedException(); }
  public bool CanMove() { throw new NotImplementedException(); }
  public bool CanReshape() { throw new NotImplementedException(); }
  public bool CanRotate() { throw new NotImplementedException(); }
  public bool CanSelect() { throw new NotImplementedException(); }
  internal bool CanIncludeBounds() { throw new NotImplementedException(); }
  public bool IsVisible() { throw new NotImplementedException(); }
  internal bool IsLinkLike() { throw new NotImplementedException(); }
  public bool IsMemberOf(Part part) { throw new NotImplementedException(); }
  public void AddAdornment(string category, Adornment ad) { throw new NotImplementedException(); }
  public void RemoveAdornment(string category) { throw new NotImplementedException(); }
  public Adornment FindAdornment(string category) { throw new NotImplementedException(); }
  public void ClearAdornments() { throw new NotImplementedException(); }
  internal void InvalidateAdornments() { throw new NotImplementedException(); }
  internal void ValidateAdornments() { throw new NotImplementedException(); }
  public void Arrange() { throw new NotImplementedException(); }
  public void EnsureBounds() { throw new NotImplementedException(); }
  public void FreezeBindings() { throw new NotImplementedException(); }
  internal Rect GetDrawnSize(Rect r) { throw new NotImplementedException(); }
  public void InvalidateLayout(LayoutConditions condition) { throw new NotImplementedException(); }
  internal void MadeVisible(bool b) { throw new NotImplementedException(); }
  internal void NotifyDiagram(bool added, Diagram diagram) { throw new NotImplementedException(); }
  internal void WalkPanels(Action<Panel> func) { throw new NotImplementedException(); }
  internal static void GatherCollection(HashSet<Part> coll, Part p, bool b, int depth, bool links, Predicate<Part> pred) { throw new NotImplementedException(); }
  internal static IEnumerable<Part> FindUnnestedNodes(IEnumerable<Part> coll) { throw new NotImplementedException(); }
}
