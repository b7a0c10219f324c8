using Northwoods.Go.Models;

namespace Northwoods.Go;

/// <summary>
/// A Layer holds an ordered list of <see cref="Part"/>s of a <see cref="Diagram"/>.
/// Parts are drawn in the order of the list, which follows their <see cref="Part.ZOrder"/>,
/// and layers are drawn in the order of the Diagram's layers.
/// </summary>
public class Layer {
  private string _Name = "";
  private bool _Visible = true;
  private bool _IsTemporary = false;
  private bool _IsInDocumentBounds = true;
  private bool _IsViewportAligned = false;
  private bool _AllowSelect = true;
  private bool _Pickable = true;
  internal List<Part> _Parts = new List<Part>();
  private Size _ViewportSize = new Size(double.NaN, double.NaN);

  /// <summary>
  /// Gets or sets the name of this layer, unique within its <see cref="Diagram"/>. The default layer's name is the empty string.
  /// </summary>
  public string Name {
    get { return _Name; }
    set {
      var old = _Name;
      if (old != value) {
        var diagram = Diagram;
        if (diagram != null && diagram.FindLayer(value) != null) {
          Trace.Error("Layer.Name is already present in this diagram: " + value);
          return;
        }
        _Name = value;
        // parts that named this layer keep naming it
        foreach (var p in _Parts) {
          if (p._LayerName == old) p._LayerName = value;
        }
        RaiseChanged("Name", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the parts of this layer are drawn and can be found by the Diagram's find methods. The default is true.
  /// </summary>
  public bool Visible {
    get { return _Visible; }
    set {
      var old = _Visible;
      if (old != value) {
        _Visible = value;
        RaiseChanged("Visible", old, value);
        var diagram = Diagram;
        if (diagram != null) {
          if (!_IsTemporary) diagram.InvalidateDocumentBounds();
          diagram.InvalidateDraw();
        }
      }
    }
  }

  /// <summary>
  /// Gets or sets whether changes to the parts of this layer are not recorded by the UndoManager,
  /// and whether its parts are left out of ordinary searches. The default is false.
  /// </summary>
  public bool IsTemporary {
    get { return _IsTemporary; }
    set {
      var old = _IsTemporary;
      if (old != value) {
        _IsTemporary = value;
        RaiseChanged("IsTemporary", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the parts of this layer count in the Diagram's document bounds. The default is true.
  /// </summary>
  public bool IsInDocumentBounds {
    get { return _IsInDocumentBounds; }
    set {
      var old = _IsInDocumentBounds;
      if (old != value) {
        _IsInDocumentBounds = value;
        RaiseChanged("IsInDocumentBounds", old, value);
        Diagram?.InvalidateDocumentBounds();
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the parts of this layer are positioned in viewport coordinates instead of document coordinates. The default is false.
  /// </summary>
  public bool IsViewportAligned {
    get { return _IsViewportAligned; }
    set {
      var old = _IsViewportAligned;
      if (old != value) {
        _IsViewportAligned = value;
        RaiseChanged("IsViewportAligned", old, value);
        Diagram?.InvalidateDraw();
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the user may select parts of this layer. The default is true.
  /// </summary>
  public bool AllowSelect {
    get { return _AllowSelect; }
    set {
      var old = _AllowSelect;
      if (old != value) {
        _AllowSelect = value;
        RaiseChanged("AllowSelect", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the find methods may return elements of this layer. The default is true.
  /// </summary>
  public bool Pickable {
    get { return _Pickable; }
    set {
      var old = _Pickable;
      if (old != value) {
        _Pickable = value;
        RaiseChanged("Pickable", old, value);
      }
    }
  }

  /// <summary>
  /// Gets the Diagram that this layer belongs to; the Diagram sets it when the layer is added.
  /// </summary>
  public Diagram Diagram { get; set; }

  /// <summary>
  /// Gets the parts of this layer, from back to front.
  /// </summary>
  public IEnumerable<Part> Parts {
    get { return _Parts; }
  }

  private void RaiseChanged(string name, object old, object value) {
    Diagram?.RaiseChangedEvent(ChangeType.Property, name, this, old, value);
  }

  /// <summary>
  /// Remove every part of this layer from the Diagram.
  /// </summary>
  public void Clear() {
    var diagram = Diagram;
    foreach (var p in _Parts.ToArray()) {
      if (diagram != null) diagram.Remove(p);
      else InternalRemove(-1, p);
    }
  }

  /// <summary>
  /// Return a debugging string naming this layer, and with details greater than zero, its parts.
  /// </summary>
  public string ToString(int details) {
    var s = "Layer \"" + _Name + "\"";
    if (details <= 0) return s;
    s += " " + _Parts.Count + " parts";
    foreach (var p in _Parts) s += "\n    " + p.ToString();
    return s;
  }

  /// <summary>
  /// Returns the layer and its name.
  /// </summary>
  public override string ToString() {
    return ToString(0);
  }

  /// <summary>
  /// The index at which a part of the given z-order goes: after every part whose z-order is not greater.
  /// A part without a real z-order counts as zero.
  /// </summary>
  private int _ZIndex(Part part) {
    var z = part.ZOrder;
    if (double.IsNaN(z)) z = 0;
    var i = _Parts.Count;
    while (i > 0) {
      var z2 = _Parts[i - 1].ZOrder;
      if (double.IsNaN(z2)) z2 = 0;
      if (z2 <= z) break;
      i--;
    }
    return i;
  }

  /// <summary>
  /// Insert a part, at the given index if that keeps the z-order, otherwise where its z-order puts it.
  /// When <paramref name="layerchange"/> is true the part is only moving from another layer of the same
  /// Diagram, so it is not added to the Diagram again.
  /// </summary>
  /// <returns>the index, or -1 if the part was already in this layer</returns>
  internal int InternalAdd(int index, Part part, bool layerchange) {
    if (_Parts.Contains(part)) return -1;
    // a part with a z-order goes where that puts it; one without keeps a given index before the parts placed by z-order
    var zidx = _ZIndex(part);
    if (index < 0 || index > zidx || !double.IsNaN(part.ZOrder)) index = zidx;
    _Parts.Insert(index, part);
    part._Layer = this;
    var diagram = Diagram;
    if (diagram != null) {
      if (!layerchange) diagram.InternalAdd(part);
      else part.InvalidateAdornments();
      diagram.InvalidateDraw();
    }
    return index;
  }

  /// <summary>
  /// Remove a part, looked for at the given index first. When <paramref name="layerchange"/> is true
  /// the part is only moving to another layer of the same Diagram, so it stays in the Diagram.
  /// </summary>
  /// <returns>the index it had, or -1 if it was not in this layer</returns>
  internal int InternalRemove(int index, Part part, bool layerchange = false) {
    if (index < 0 || index >= _Parts.Count || _Parts[index] != part) index = _Parts.IndexOf(part);
    if (index < 0) return -1;
    _Parts.RemoveAt(index);
    var diagram = Diagram;
    if (diagram != null && !layerchange) {
      diagram.InternalRemove(part);
      part.NotifyDiagram(false, diagram);
    }
    if (part._Layer == this) part._Layer = null;
    diagram?.InvalidateDraw();
    return index;
  }

  /// <summary>
  /// Move a part within this layer after its z-order changed.
  /// </summary>
  internal void ResortPart(Part part) {
    var i = _Parts.IndexOf(part);
    if (i < 0) return;
    _Parts.RemoveAt(i);
    _Parts.Insert(_ZIndex(part), part);
    Diagram?.InvalidateDraw();
  }

  /// <summary>
  /// Move <paramref name="back"/> just behind <paramref name="front"/> if both are in this layer at the same z-order
  /// and <paramref name="back"/> is in front.
  /// </summary>
  internal void PutBehind(Part back, Part front) {
    var i = _Parts.IndexOf(back);
    var j = _Parts.IndexOf(front);
    if (j < 0 || i < j || !back.ZOrder.Equals(front.ZOrder)) return;
    _Parts.RemoveAt(i);
    _Parts.Insert(j, back);
    Diagram?.InvalidateDraw();
  }

  /// <summary>
  /// Tell every part of this layer that it is in this layer's Diagram.
  /// </summary>
  internal void NotifyParts() {
    var diagram = Diagram;
    foreach (var p in _Parts) p.NotifyDiagram(diagram != null, diagram);
  }

  /// <summary>
  /// Mark which parts intersect the viewport, so that drawing can skip the others.
  /// </summary>
  internal void SetInView(Diagram diagram, Rect viewport) {
    var aligned = _IsViewportAligned;
    var size = new Size(viewport.Width, viewport.Height);
    if (aligned && size != _ViewportSize) {
      // parts aligned to a spot of the viewport move when it changes size
      _ViewportSize = size;
      foreach (var p in _Parts) {
        if (p.Alignment.IsSpot()) p.InvalidPosition = true;
      }
    }
    foreach (var p in _Parts) {
      var b = p.ActualBounds;
      p._InView = aligned || (b.IsReal() && p.GetDrawnSize(b).Intersects(viewport));
    }
  }

  /// <summary>
  /// Whether the given part of this layer is to be drawn.
  /// </summary>
  private bool _Drawable(Part p, Diagram diagram) {
    if (!p.IsVisible()) return false;
    if (_IsViewportAligned || diagram._IsDrawingForeign) return true;
    return p._InView;
  }

  /// <summary>
  /// Draw the visible parts of this layer that are in view, from back to front.
  /// A temporary layer is drawn only if <paramref name="showTemporary"/> is true.
  /// </summary>
  internal void Draw(IDrawingContext ctx, Diagram diagram, bool showTemporary) {
    if (!_Visible) return;
    if (_IsTemporary && !showTemporary) return;
    foreach (var p in _Parts) {
      if (_Drawable(p, diagram)) _DrawPart(ctx, diagram, p);
    }
  }

  /// <summary>
  /// Draw only those parts of this layer that are in the given set.
  /// </summary>
  internal void DrawOnly(IDrawingContext ctx, Diagram diagram, HashSet<Part> parts, bool showTemporary) {
    if (!_Visible) return;
    if (_IsTemporary && !showTemporary) return;
    foreach (var p in _Parts) {
      if (parts.Contains(p) && p.IsVisible()) _DrawPart(ctx, diagram, p);
    }
  }

  /// <summary>
  /// Draw the parts of this layer that are not in the given set.
  /// </summary>
  internal void DrawExclusion(IDrawingContext ctx, Diagram diagram, HashSet<Part> exclusion) {
    if (!_Visible) return;
    foreach (var p in _Parts) {
      if (!exclusion.Contains(p) && _Drawable(p, diagram)) _DrawPart(ctx, diagram, p);
    }
  }

  /// <summary>
  /// Draw this layer of an observed Diagram into an Overview: the parts that intersect the Overview's viewport.
  /// Temporary layers only with <paramref name="showsTempLayers"/>, and the "Grid" layer only with <paramref name="showsGrid"/>.
  /// </summary>
  internal void DrawForOverview(IDrawingContext ctx, Rect portbox, Overview overview, bool showsTempLayers, bool showsGrid) {
    if (!_Visible) return;
    if (_Name == "Grid") {
      if (!showsGrid) return;
    } else if (_IsTemporary && !showsTempLayers) {
      return;
    }
    // viewport-aligned parts belong to the observed diagram's view, not to its document
    if (_IsViewportAligned) return;
    foreach (var p in _Parts) {
      if (!p.IsVisible()) continue;
      var b = p.ActualBounds;
      if (!b.IsReal() || !p.GetDrawnSize(b).Intersects(portbox)) continue;
      // the overview draws in the observed diagram's document coordinates
      p.Draw(ctx, overview);
    }
  }

  private void _DrawPart(IDrawingContext ctx, Diagram diagram, Part p) {
    if (_IsViewportAligned) {
      // draw in viewport coordinates: undo the diagram's scale and position
      ctx.Save();
      var s = diagram.Scale;
      var pos = diagram.Position;
      ctx.Transform(1 / s, 0, 0, 1 / s, pos.X, pos.Y);
      ctx.CommitTransform();
      p.Draw(ctx, diagram);
      ctx.Restore();
    } else {
      p.Draw(ctx, diagram);
    }
  }

  /// <summary>
  /// Whether a part of this layer may be found by the find methods: it is pickable and visible.
  /// </summary>
  private bool _CanPick(Part p) {
    return p.Pickable && p.IsVisible();
  }

  /// <summary>
  /// Find the frontmost element at a point, from the front part to the back part of this layer,
  /// that <paramref name="navig"/> maps to a non-null result that satisfies <paramref name="pred"/>.
  /// </summary>
  /// <param name="p">a point in document coordinates</param>
  /// <param name="navig">maps a found element to the element to return; by default the element itself</param>
  /// <param name="pred">a test of the mapped element; by default every element passes</param>
  /// <returns>the mapped element, or null if there is none</returns>
  public T FindElementAt<T>(Point p, Func<GraphObject, T> navig = null, Predicate<T> pred = null) where T : GraphObject {
    if (!_Pickable) return null;
    p = _ToLayer(p);
    for (var i = _Parts.Count - 1; i >= 0; i--) {
      var part = _Parts[i];
      if (!_CanPick(part)) continue;
      var b = part.ActualBounds;
      if (!b.IsReal() || !b.Contains(p)) continue;
      var found = _FindAt(part, p, navig, pred);
      if (found != null) return found;
    }
    return null;
  }

  /// <summary>
  /// The deepest, frontmost element of <paramref name="obj"/> containing the point that maps to a result passing the predicate.
  /// </summary>
  private static T _FindAt<T>(GraphObject obj, Point p, Func<GraphObject, T> navig, Predicate<T> pred) where T : GraphObject {
    if (!obj.Visible) return null;
    if (obj is Panel panel && panel._Elements != null) {
      for (var i = panel._Elements.Count - 1; i >= 0; i--) {
        var found = _FindAt(panel._Elements[i], p, navig, pred);
        if (found != null) return found;
      }
    }
    if (!_Hit(obj, p)) return null;
    var t = navig != null ? navig(obj) : obj as T;
    if (t != null && (pred == null || pred(t))) return t;
    return null;
  }

  /// <summary>
  /// The document bounds of an element: the rectangle around its four corners.
  /// </summary>
  private static Rect _DocBounds(GraphObject obj) {
    if (obj is Part) return obj.ActualBounds;
    var r = new Rect(obj.GetDocumentPoint(Spot.TopLeft), obj.GetDocumentPoint(Spot.BottomRight));
    return r.Union(obj.GetDocumentPoint(Spot.TopRight)).Union(obj.GetDocumentPoint(Spot.BottomLeft));
  }

  /// <summary>
  /// Whether a point is on an element itself: on its real shape, and for a panel or a placeholder only where it has
  /// a background (the point is tested on the elements of a panel before the panel).
  /// </summary>
  private static bool _Hit(GraphObject obj, Point p) {
    if ((obj is Panel || obj is Placeholder) && obj.Background == null) return false;
    return obj.ContainsPoint(p);
  }

  /// <summary>
  /// Add to <paramref name="coll"/> every element at a point, frontmost first, mapped by <paramref name="navig"/>
  /// and passing <paramref name="pred"/>.
  /// </summary>
  /// <returns>the collection</returns>
  public S FindElementsAt<T, S>(Point p, Func<GraphObject, T> navig, Predicate<T> pred, S coll) where T : GraphObject where S : class, ICollection<T> {
    if (!_Pickable) return coll;
    p = _ToLayer(p);
    for (var i = _Parts.Count - 1; i >= 0; i--) {
      var part = _Parts[i];
      if (!_CanPick(part)) continue;
      var b = part.ActualBounds;
      if (!b.IsReal() || !b.Contains(p)) continue;
      _FindAllAt(part, p, navig, pred, coll);
    }
    return coll;
  }

  private static void _FindAllAt<T, S>(GraphObject obj, Point p, Func<GraphObject, T> navig, Predicate<T> pred, S coll) where T : GraphObject where S : class, ICollection<T> {
    if (!obj.Visible) return;
    if (obj is Panel panel && panel._Elements != null) {
      for (var i = panel._Elements.Count - 1; i >= 0; i--) _FindAllAt(panel._Elements[i], p, navig, pred, coll);
    }
    if (!_Hit(obj, p)) return;
    var t = navig != null ? navig(obj) : obj as T;
    if (t != null && (pred == null || pred(t)) && !coll.Contains(t)) coll.Add(t);
  }

  /// <summary>
  /// Add to <paramref name="coll"/> every element inside a rectangle, or only intersecting it if <paramref name="partialInclusion"/>
  /// is true, frontmost first, mapped by <paramref name="navig"/> and passing <paramref name="pred"/>.
  /// </summary>
  /// <returns>the collection</returns>
  public S FindElementsIn<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll) where T : GraphObject where S : class, ICollection<T> {
    return FindElementsIn2(r, navig, pred, partialInclusion, coll, null, false);
  }

  /// <summary>
  /// Like <see cref="FindElementsIn"/>, with an extra test of each result, and only among the parts in view if <paramref name="inView"/> is true.
  /// </summary>
  internal S FindElementsIn2<T, S>(Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll, Predicate<T> extraPred, bool inView) where T : GraphObject where S : class, ICollection<T> {
    if (!_Pickable) return coll;
    r = new Rect(_ToLayer(new Point(r.X, r.Y)), _ToLayer(new Point(r.Right, r.Bottom)));
    for (var i = _Parts.Count - 1; i >= 0; i--) {
      var part = _Parts[i];
      if (!_CanPick(part)) continue;
      if (inView && !part._InView) continue;
      var b = part.ActualBounds;
      if (!b.IsReal() || !b.Intersects(r)) continue;
      _FindAllIn(part, r, navig, pred, partialInclusion, coll, extraPred);
    }
    return coll;
  }

  private static void _FindAllIn<T, S>(GraphObject obj, Rect r, Func<GraphObject, T> navig, Predicate<T> pred, bool partial, S coll, Predicate<T> extraPred) where T : GraphObject where S : class, ICollection<T> {
    if (!obj.Visible) return;
    var b = _DocBounds(obj);
    if (!b.IsReal() || !b.Intersects(r)) return;
    if (obj is Panel panel && panel._Elements != null) {
      for (var i = panel._Elements.Count - 1; i >= 0; i--) _FindAllIn(panel._Elements[i], r, navig, pred, partial, coll, extraPred);
    }
    if (!partial && !r.Contains(b)) return;
    var t = navig != null ? navig(obj) : obj as T;
    if (t == null || coll.Contains(t)) return;
    if (pred != null && !pred(t)) return;
    if (extraPred != null && !extraPred(t)) return;
    if (!partial && t != obj) {
      // the mapped element must be entirely inside too
      var tb = _DocBounds(t);
      if (!tb.IsReal() || !r.Contains(tb)) return;
    }
    coll.Add(t);
  }

  /// <summary>
  /// Add to <paramref name="coll"/> every element within a distance of a point: intersecting the circle
  /// if <paramref name="partialInclusion"/> is true, otherwise entirely inside it; frontmost first.
  /// </summary>
  /// <returns>the collection</returns>
  public S FindElementsNear<T, S>(Point p, double dist, Func<GraphObject, T> navig, Predicate<T> pred, bool partialInclusion, S coll) where T : GraphObject where S : class, ICollection<T> {
    var r = new Rect(p.X - dist, p.Y - dist, dist * 2, dist * 2);
    // the circle test is made in the layer's coordinates, like the parts' bounds
    var s = _IsViewportAligned && Diagram != null ? Diagram.Scale : 1;
    p = _ToLayer(p);
    dist *= s;
    var d2 = dist * dist;
    return FindElementsIn2(r, navig, pred, partialInclusion, coll, t => {
      var b = _DocBounds(t);
      if (partialInclusion) {
        // the nearest point of the bounds is within the distance
        var nearest = new Point(Math.Max(b.X, Math.Min(p.X, b.Right)), Math.Max(b.Y, Math.Min(p.Y, b.Bottom)));
        return p.DistanceSquared(nearest) <= d2;
      }
      // every corner is within the distance
      return p.DistanceSquared(new Point(b.X, b.Y)) <= d2 && p.DistanceSquared(new Point(b.Right, b.Y)) <= d2 &&
             p.DistanceSquared(new Point(b.X, b.Bottom)) <= d2 && p.DistanceSquared(new Point(b.Right, b.Bottom)) <= d2;
    }, false);
  }

  /// <summary>
  /// A document point in this layer's coordinates: view units for a viewport-aligned layer.
  /// </summary>
  private Point _ToLayer(Point p) {
    var d = Diagram;
    if (!_IsViewportAligned || d == null) return p;
    var pos = d.Position;
    var s = d.Scale;
    return new Point((p.X - pos.X) * s, (p.Y - pos.Y) * s);
  }
}
