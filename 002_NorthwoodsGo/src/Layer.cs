using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class Layer {
  public string Name { get; set; }
  public bool Visible { get; set; }
  public bool IsTemporary { get; set; }
  public bool IsInDocumentBounds { get; set; }
  public bool IsViewportAligned { get; set; }
  public bool AllowSelect { get; set; }
  public bool Pickable { get; set; }
  public Diagram Diagram { get; set; }
  public IEnumerable<Part> Parts { get; }
  internal List<Part> _Parts;
  public void Clear() { throw new NotImplementedException(); }
  public string ToString(int details) { throw new NotImplementedException(); }
  internal int InternalAdd(int index, Part part, bool b) { throw new NotImplementedException(); }
  internal int InternalRemove(int index, Part part, bool b = false) { throw new NotImplementedException(); }
  internal void NotifyParts() { throw new NotImplementedException(); }
  internal void SetInView(Diagram diagram, Rect viewport) { throw new NotImplementedException(); }
  internal void Draw(IDrawingContext ctx, Diagram diagram, bool showTemporary) { throw new NotImplementedException(); }
  internal void DrawOnly(IDrawingContext ctx, Diagram diagram, HashSet<Part> parts, bool showTemporary) { throw new NotImplementedException(); }
  internal void DrawExclusion(IDrawingContext ctx, Diagram diagram, HashSet<Part> exclusion) { throw new NotImplementedException(); }
  internal void DrawForOverview(IDrawingContext ctx, Rect portbox, Overview overview, bool showsTempLayers, bool showsGrid) { throw new NotImplementedException(); }
  public T FindElementAt<T>(Point p, Func<GraphObject, T> navig = null, Predicate<T> pred = null) where T : GraphObject { throw new NotImplementedException(); }
  public S FindElementsAt<T, S>(Point p, Func<GraphObject, T> navig, Predicate<T> pred, S coll) where T : GraphObject where S : class, ICollection<T> { throw new NotImplementedException(); }
  public S FindElementsIn<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll) where T : GraphObject where S : class, ICollection<T> { throw new NotImplementedException(); }
  internal S FindElementsIn2<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll, Predicate<T> extraPred, bool inView) where T : GraphObject where S : class, ICollection<T> { throw new NotImplementedException(); }
  public S FindElementsNear<T, S>(Point p, double dist, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll) where T : GraphObject where S : class, ICollection<T> { throw new NotImplementedException(); }
}
