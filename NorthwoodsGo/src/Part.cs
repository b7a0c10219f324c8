using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go;

/// <summary>
/// A Part is a top-level <see cref="Panel"/> that lives in a <see cref="Layer"/> of a <see cref="Diagram"/>.
/// It has a <see cref="Location"/>, may be selected and highlighted, may belong to a <see cref="Group"/>,
/// and holds the <see cref="Adornment"/>s that tools show for it.
/// </summary>
public class Part : Panel {
  internal PartFlags _PartFlags = PartFlags.Selectable;
  internal string _LayerName = "";
  internal Layer _Layer;
  internal bool _InView = true;
  private Group _ContainingGroup;
  private string _Category = "";
  private double _ZOrder = double.NaN;
  private Point _Location = new Point(double.NaN, double.NaN);
  private Point _LocationOffset = new Point(double.NaN, double.NaN);
  private bool _InvalidPosition;
  private Spot _LocationSpot = Spot.TopLeft;
  private string _LocationElementName = "";
  private Point _MinLocation = new Point(double.NegativeInfinity, double.NegativeInfinity);
  private Point _MaxLocation = new Point(double.PositiveInfinity, double.PositiveInfinity);
  private bool _IsSelected;
  private bool _IsHighlighted;
  private bool _SelectionAdorned = true;
  private string _SelectionElementName = "";
  private string _ResizeElementName = "";
  private Spot _RotationSpot = Spot.Default;
  private bool _IsAnimated = true;
  private bool _IsInDocumentBounds = true;
  private bool _Pickable = true;
  private bool _IsShadowed;
  private string _ShadowColor = "gray";
  private Point _ShadowOffset = new Point(6, 6);
  private Dictionary<string, Adornment> _Adornments;
  private bool _AdornmentsInvalid;
  private bool _ArrangedVisible = true;
  private Point _ArrangedPosition = new Point(double.NaN, double.NaN);
  private Rect _ArrangedBounds = Rect.NoRect;

  /// <summary>
  /// Construct an empty Part.
  /// </summary>
  public Part() { }

  /// <summary>
  /// Construct an empty Part with the given panel layout.
  /// </summary>
  public Part(PanelLayout type) : base(type) { }

  /// <summary>
  /// Construct an empty Part with the panel layout of the given name.
  /// </summary>
  public Part(string type) : base(type) { }

  /// <summary>
  /// Copy the part's own settings, but not its layer, group, selection or adornments.
  /// </summary>
  protected override void CloneProtected(GraphObject c) {
    base.CloneProtected(c);
    var p = (Part)c;
    p._Layer = null;
    p._ContainingGroup = null;
    p._IsSelected = false;
    p._IsHighlighted = false;
    p._Adornments = null;
    p._AdornmentsInvalid = false;
    p._InView = true;
  }

  /// <summary>
  /// Make a copy of this part. The copy's elements are announced to it as inserted, so that a part that keeps track
  /// of its elements, such as an Adornment of its Placeholder, finds them in the copy.
  /// </summary>
  public override GraphObject Copy() {
    var c = (Part)base.Copy();
    var elts = c._Elements;
    for (var i = 0; i < elts.Count; i++) c.RaisePartChangedEvent(ChangeType.Insert, "Elements", c, null, elts[i], null, i);
    return c;
  }

  /// <summary>
  /// Whether this part has a visible Placeholder whose bounds come from other parts. A plain Part has none.
  /// </summary>
  public virtual bool HasPlaceholder() {
    return false;
  }

  /// <summary>
  /// Whether this part can be measured and arranged now; an Adornment waits for the part it adorns.
  /// </summary>
  internal virtual bool IsReadyToMeasureArrange() {
    return true;
  }

  /// <summary>
  /// Whether this part is treated like a node: any part that is not a Link.
  /// </summary>
  internal virtual bool IsNodeLike() {
    return this is not Link;
  }

  /// <summary>
  /// Whether this part is a Link.
  /// </summary>
  internal bool IsLinkLike() {
    return this is Link;
  }

  /// <summary>
  /// Gets or sets the Group that this part is a member of, or null if it is top-level.
  /// Setting it also sets the group key of the part's data in a model that has groups.
  /// </summary>
  public virtual Group ContainingGroup {
    get { return _ContainingGroup; }
    set {
      var old = _ContainingGroup;
      if (old == value) return;
      if (value != null && (value == this || value.IsMemberOf(this))) {
        Trace.Error("Cannot make a Part a member of itself or of one of its own members: " + this);
        return;
      }
      var diagram = Diagram;
      InvalidateLayout(LayoutConditions.Removed);
      if (old != null) {
        old._MemberParts.Remove(this);
        if (this is Group g) old._NestedGroups.Remove(g);
        old._ExternalLinksConnected = null;
        old._InvalidatePlaceholder();
      }
      _ContainingGroup = value;
      if (value != null) {
        value._MemberParts.Add(this);
        if (this is Group g) value._NestedGroups.Add(g);
        value._ExternalLinksConnected = null;
        value._InvalidatePlaceholder();
      }
      // a group is drawn, and hit, behind its members in their layer
      for (Part m = this; m.ContainingGroup is Group cg; m = cg) m.Layer?.PutBehind(cg, m);
      if (this is Group grp && diagram != null) {
        if (value == null) diagram._TopLevelGroups.Add(grp);
        else diagram._TopLevelGroups.Remove(grp);
      }
      InvalidateLayout(LayoutConditions.Added);
      RaiseChanged("ContainingGroup", old, value);
      // keep the model's group key in step, unless the model is what changed
      if (diagram != null && Data != null && this is not Link && !diagram.UndoManager.IsUndoingRedoing &&
          diagram.Model is IGroupModel gm) {
        var gdata = value?.Data;
        var key = gdata != null ? diagram.Model.GetKeyForNodeData(gdata) : null;
        if (!Equals(gm.GetGroupKeyForData(Data), key)) gm.SetGroupKeyForData(Data, key);
      }
      diagram?.InvalidateDraw();
    }
  }

  /// <summary>
  /// Record a change of this part, or of one of its elements, with the Diagram, for the UndoManager and the Diagram's listeners.
  /// </summary>
  internal virtual void RaisePartChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null) {
    Diagram?.RaiseChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
  }

  /// <summary>
  /// Show or remove the selection adornment, and ask each tool of the ToolManager to show or remove its adornments for this part.
  /// </summary>
  public virtual void UpdateAdornments() {
    _AdornmentsInvalid = false;
    var diagram = Diagram;
    if (diagram == null) return;
    var selelt = SelectionElement;
    if (IsSelected && SelectionAdorned && IsVisible() && selelt != null && selelt.IsVisibleElement() && selelt.ActualBounds.IsReal()) {
      var ad = FindAdornment("Selection");
      if (ad == null || ad.AdornedElement != selelt) {
        Adornment template;
        if (this is Group) template = diagram.GroupSelectionAdornmentTemplate;
        else if (this is Link) template = diagram.LinkSelectionAdornmentTemplate;
        else template = diagram.NodeSelectionAdornmentTemplate;
        if (template != null) {
          template.FreezeBindings();
          ad = (Adornment)template.Copy();
          ad.Category = "Selection";
          // assigning AdornedElement adds the adornment to this part and to the diagram
          ad.AdornedElement = selelt;
        } else {
          ad = null;
        }
      }
      if (ad != null) {
        if (this is Link && !ad.HasPlaceholder()) ad.MakeShapeGeometry(false);
        ad.InvalidateMeasure();
        diagram.InvalidatePart(ad);
      } else {
        RemoveAdornment("Selection");
      }
    } else {
      RemoveAdornment("Selection");
      // a part selected before it was arranged gets its adornments when it is
      if (IsSelected && !(ActualBounds.IsReal() && selelt != null && selelt.ActualBounds.IsReal())) _AdornmentsInvalid = true;
    }
    var tm = diagram.ToolManager;
    if (tm == null) return;
    // the ToolManager itself keeps a tooltip shown for this part in step
    tm.UpdateAdornments(this);
    foreach (var list in new[] { tm.MouseDownTools, tm.MouseMoveTools, tm.MouseUpTools }) {
      if (list == null) continue;
      foreach (var tool in list) tool.UpdateAdornments(this);
    }
  }

  /// <summary>
  /// Remove from the Diagram the parts that cannot stay once this one is removed: a link's label nodes.
  /// A plain Part takes nothing with it.
  /// </summary>
  internal virtual void DeleteCascade() {
    var diagram = Diagram;
    if (diagram == null || this is not Link link) return;
    foreach (var n in link.LabelNodes.ToArray()) {
      if (n.Diagram == diagram) diagram.Remove(n);
    }
  }

  /// <summary>
  /// Make this part's relationships match its data, as the Diagram's PartManager reads them from the model:
  /// its containing group, and for a node of a tree model the link from its tree parent.
  /// </summary>
  public virtual void UpdateRelationshipsFromData() {
    var diagram = Diagram;
    if (Data == null || diagram == null) return;
    diagram.PartManager.UpdateRelationshipsFromData(this);
  }

  /// <summary>
  /// Gets or sets the category of this part, naming the template it was made from. The default is the empty string.
  /// </summary>
  public string Category {
    get { return _Category; }
    set {
      var old = _Category;
      if (old != value) {
        _Category = value ?? "";
        RaiseChanged("Category", old, _Category);
      }
    }
  }

  /// <summary>
  /// Gets or sets the name of the Layer this part belongs to. Changing it in a Diagram moves the part to that layer,
  /// or to the default layer if there is none of that name, and calls <see cref="LayerChanged"/>.
  /// </summary>
  public string LayerName {
    get { return _LayerName; }
    set {
      var old = _LayerName;
      _LayerName = value ?? "";
      var layer = Layer;
      var diagram = layer?.Diagram;
      if (diagram != null) {
        // a name that was set again still moves the part if its layer is gone from the diagram
        var newlayer = diagram.FindLayer(_LayerName) ?? diagram.FindLayer("");
        if (newlayer != null && newlayer != layer) {
          var idx = layer.InternalRemove(-1, this, true);
          if (idx >= 0) diagram.RaiseChangedEvent(ChangeType.Remove, "Parts", layer, this, null, idx, true);
          var idx2 = newlayer.InternalAdd(99999999, this, true);
          if (idx2 >= 0) diagram.RaiseChangedEvent(ChangeType.Insert, "Parts", newlayer, null, this, true, idx2);
          if (layer.IsInDocumentBounds != newlayer.IsInDocumentBounds || layer.IsTemporary != newlayer.IsTemporary) diagram.InvalidateDocumentBounds();
          LayerChanged?.Invoke(this, layer, newlayer);
        }
      }
      if (old != _LayerName) RaiseChanged("LayerName", old, _LayerName);
    }
  }

  /// <summary>
  /// Gets or sets the order of this part within its layer: parts of greater z-order are drawn in front.
  /// NaN, the default, counts as zero.
  /// </summary>
  public double ZOrder {
    get { return _ZOrder; }
    set {
      var old = _ZOrder;
      if (!old.Equals(value)) {
        _ZOrder = value;
        Layer?.ResortPart(this);
        RaiseChanged("ZOrder", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the document point of this part's <see cref="LocationSpot"/> on its <see cref="LocationElement"/>.
  /// It moves with <see cref="GraphObject.Position"/>; setting it moves the part. NaN until the part has been given a place.
  /// </summary>
  public Point Location {
    get {
      if (_InvalidPosition) return _Location;
      var pos = Position;
      if (pos.IsReal() && _LocationOffset.IsReal()) return new Point(pos.X + _LocationOffset.X, pos.Y + _LocationOffset.Y);
      return _Location;
    }
    set {
      var old = Location;
      if (old == value) return;
      _Location = value;
      var pos = Position;
      if (!_InvalidPosition && pos.IsReal() && _LocationOffset.IsReal() && value.IsReal()) {
        Position = new Point(value.X - _LocationOffset.X, value.Y - _LocationOffset.Y);
      }
      // the next arrangement places the part by this location, at the size it has then,
      // even if a position is set (as undo and redo do) before it
      InvalidPosition = true;
      RaiseChanged("Location", old, value);
    }
  }

  /// <summary>
  /// Gets or sets the spot of the <see cref="LocationElement"/> that <see cref="Location"/> names. The default is the top-left corner.
  /// </summary>
  public Spot LocationSpot {
    get { return _LocationSpot; }
    set {
      var old = _LocationSpot;
      if (old != value) {
        var loc = Location;
        _LocationSpot = value;
        _KeepLocation(loc);
        RaiseChanged("LocationSpot", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the name of the element whose <see cref="LocationSpot"/> is the part's <see cref="Location"/>.
  /// The default, the empty string, names the part itself.
  /// </summary>
  public string LocationElementName {
    get { return _LocationElementName; }
    set {
      var old = _LocationElementName;
      if (old != value) {
        var loc = Location;
        _LocationElementName = value ?? "";
        _KeepLocation(loc);
        RaiseChanged("LocationElementName", old, value);
      }
    }
  }

  /// <summary>
  /// After the location element or spot changed, keep the location and move the part instead.
  /// </summary>
  private void _KeepLocation(Point loc) {
    _Location = loc;
    if (loc.IsReal()) InvalidPosition = true;
  }

  /// <summary>
  /// Gets the element named by <see cref="LocationElementName"/>, or the part itself.
  /// </summary>
  public GraphObject LocationElement {
    get {
      if (string.IsNullOrEmpty(_LocationElementName)) return this;
      return FindElement(_LocationElementName) ?? this;
    }
  }

  /// <summary>
  /// Gets or sets the least location that moving the part may give it; NaN in a dimension keeps the part from moving in it.
  /// The default is negative infinity in both dimensions.
  /// </summary>
  public Point MinLocation {
    get { return _MinLocation; }
    set {
      var old = _MinLocation;
      if (old != value) {
        _MinLocation = value;
        RaiseChanged("MinLocation", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the greatest location that moving the part may give it; NaN in a dimension keeps the part from moving in it.
  /// The default is positive infinity in both dimensions.
  /// </summary>
  public Point MaxLocation {
    get { return _MaxLocation; }
    set {
      var old = _MaxLocation;
      if (old != value) {
        _MaxLocation = value;
        RaiseChanged("MaxLocation", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether this part is selected. Selecting adds it to <see cref="Diagram.Selection"/>,
  /// unless that already holds <see cref="Diagram.MaxSelectionCount"/> parts, and shows its selection adornment.
  /// </summary>
  public bool IsSelected {
    get { return _IsSelected; }
    set {
      var old = _IsSelected;
      if (old == value) return;
      var diagram = Diagram;
      if (value && diagram != null && diagram._Selection.Count >= diagram.MaxSelectionCount) return;
      _IsSelected = value;
      if (diagram != null) {
        if (value) diagram._Selection.Add(this);
        else diagram._Selection.Remove(this);
        UpdateAdornments();
        diagram.InvalidateDraw();
      }
      // selection is view state: it is not recorded as a model change, but elements of the part may be bound to it
      UpdateTargetBindings(null, "IsSelected");
    }
  }

  /// <summary>
  /// Gets or sets whether this part is highlighted; highlighting adds it to <see cref="Diagram.Highlighteds"/>.
  /// </summary>
  public bool IsHighlighted {
    get { return _IsHighlighted; }
    set {
      var old = _IsHighlighted;
      if (old == value) return;
      _IsHighlighted = value;
      var diagram = Diagram;
      if (diagram != null) {
        if (value) diagram._Highlighteds.Add(this);
        else diagram._Highlighteds.Remove(this);
        diagram.InvalidateDraw();
      }
      UpdateTargetBindings(null, "IsHighlighted");
    }
  }

  /// <summary>
  /// Gets or sets whether the user may select this part. The default is true.
  /// </summary>
  public bool Selectable {
    get { return (_PartFlags & PartFlags.Selectable) != 0; }
    set {
      var old = Selectable;
      if (old != value) {
        if (value) _PartFlags |= PartFlags.Selectable;
        else _PartFlags &= ~PartFlags.Selectable;
        if (!value && IsSelected) IsSelected = false;
        RaiseChanged("Selectable", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether a selected part shows a selection adornment made from the Diagram's selection adornment templates. The default is true.
  /// </summary>
  public bool SelectionAdorned {
    get { return _SelectionAdorned; }
    set {
      var old = _SelectionAdorned;
      if (old != value) {
        _SelectionAdorned = value;
        UpdateAdornments();
        RaiseChanged("SelectionAdorned", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the name of the element that the selection adornment adorns. The default, the empty string, names the part itself.
  /// </summary>
  public string SelectionElementName {
    get { return _SelectionElementName; }
    set {
      var old = _SelectionElementName;
      if (old != value) {
        _SelectionElementName = value ?? "";
        UpdateAdornments();
        RaiseChanged("SelectionElementName", old, value);
      }
    }
  }

  /// <summary>
  /// Gets the element named by <see cref="SelectionElementName"/>, or else a link's path or the part itself.
  /// </summary>
  public GraphObject SelectionElement {
    get {
      // a link is adorned along its path
      if (string.IsNullOrEmpty(_SelectionElementName)) return this is Link l ? (GraphObject)l.Path ?? this : this;
      return FindElement(_SelectionElementName) ?? this;
    }
  }

  /// <summary>
  /// Gets or sets the name of the element that a resizing tool resizes. The default, the empty string, names the part itself.
  /// </summary>
  public string ResizeElementName {
    get { return _ResizeElementName; }
    set {
      var old = _ResizeElementName;
      if (old != value) {
        _ResizeElementName = value ?? "";
        RaiseChanged("ResizeElementName", old, value);
      }
    }
  }

  /// <summary>
  /// Gets the element that the rotating tool rotates: the <see cref="LocationElement"/>.
  /// </summary>
  public GraphObject RotateElement {
    get { return LocationElement; }
  }

  /// <summary>
  /// Gets or sets the spot of the rotated element about which it rotates. The default, Spot.Default, rotates about the location.
  /// </summary>
  public Spot RotationSpot {
    get { return _RotationSpot; }
    set {
      var old = _RotationSpot;
      if (old != value) {
        _RotationSpot = value;
        RaiseChanged("RotationSpot", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the AnimationManager may animate this part. The default is true.
  /// </summary>
  public bool IsAnimated {
    get { return _IsAnimated; }
    set {
      var old = _IsAnimated;
      if (old != value) {
        _IsAnimated = value;
        RaiseChanged("IsAnimated", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether this part counts in the Diagram's document bounds. The default is true.
  /// </summary>
  public bool IsInDocumentBounds {
    get { return _IsInDocumentBounds; }
    set {
      var old = _IsInDocumentBounds;
      if (old != value) {
        _IsInDocumentBounds = value;
        Diagram?.InvalidateDocumentBounds();
        RaiseChanged("IsInDocumentBounds", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the Diagram's find methods may find this part and its elements. The default is true.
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
  /// Gets or sets whether this part is drawn with a shadow. The default is false.
  /// </summary>
  public bool IsShadowed {
    get { return _IsShadowed; }
    set {
      var old = _IsShadowed;
      if (old != value) {
        _IsShadowed = value;
        InvalidateDraw();
        RaiseChanged("IsShadowed", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the colour of the shadow. The default is "gray".
  /// </summary>
  public string ShadowColor {
    get { return _ShadowColor; }
    set {
      var old = _ShadowColor;
      if (old != value) {
        _ShadowColor = value;
        InvalidateDraw();
        RaiseChanged("ShadowColor", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how far the shadow is drawn from the part. The default is (6, 6).
  /// </summary>
  public Point ShadowOffset {
    get { return _ShadowOffset; }
    set {
      var old = _ShadowOffset;
      if (old != value) {
        _ShadowOffset = value;
        InvalidateDraw();
        RaiseChanged("ShadowOffset", old, value);
      }
    }
  }

  /// <summary>
  /// Gets whether this part is not a member of a group and not a label of a link.
  /// </summary>
  public bool IsTopLevel {
    get {
      if (ContainingGroup != null) return false;
      if (this is Node n && n.LabeledLink != null) return false;
      return true;
    }
  }

  /// <summary>
  /// Gets or sets whether the part must be moved so that its location is <see cref="Location"/> when it is next arranged.
  /// Setting it asks the Diagram to arrange the part.
  /// </summary>
  internal bool InvalidPosition {
    get { return _InvalidPosition; }
    set {
      _InvalidPosition = value;
      var diagram = Diagram;
      if (value && diagram != null) {
        diagram.InvalidatePart(this);
        diagram.RequestUpdate();
      }
    }
  }

  /// <summary>
  /// Gets or sets a function that limits where the dragging tool may move this part: given the part, the proposed location
  /// and the snapped location, it returns the location to use.
  /// </summary>
  public Func<Part, Point, Point, Point> DragComputation { get; set; }

  /// <summary>
  /// Gets or sets the adornment template that the rotating tool copies for this part, instead of its own.
  /// </summary>
  public Adornment RotateAdornmentTemplate { get; set; }

  /// <summary>
  /// Gets or sets a function called when this part moves from one layer to another; the old or the new layer is null
  /// when the part is added to or removed from a Diagram.
  /// </summary>
  public Action<Part, Layer, Layer> LayerChanged { get; set; }

  /// <summary>
  /// Ask the containing group to measure its placeholder again, because this member's bounds changed.
  /// </summary>
  internal void InvalidateContainingGroup() {
    ContainingGroup?._InvalidatePlaceholder();
  }

  /// <summary>
  /// Add elements to this part.
  /// </summary>
  public new Part Add(params GraphObject[] elements) {
    return _Add<Part>(elements);
  }

  /// <summary>
  /// Whether the user may copy this part: the Diagram allows copying.
  /// </summary>
  public bool CanCopy() {
    var d = Diagram;
    return d == null || d.AllowCopy;
  }

  /// <summary>
  /// Whether the user may delete this part: the Diagram is not read-only and allows deleting.
  /// </summary>
  public bool CanDelete() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowDelete);
  }

  /// <summary>
  /// Whether the user may edit text in this part: the Diagram is not read-only and allows text editing.
  /// </summary>
  public bool CanEdit() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowTextEdit);
  }

  /// <summary>
  /// Whether the user may group this part: the Diagram is not read-only and allows grouping.
  /// </summary>
  public bool CanGroup() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowGroup);
  }

  /// <summary>
  /// Whether the user may move this part: the Diagram is not read-only and allows moving.
  /// </summary>
  public bool CanMove() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowMove);
  }

  /// <summary>
  /// Whether the user may reshape this part: the Diagram is not read-only and allows reshaping.
  /// </summary>
  public bool CanReshape() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowReshape);
  }

  /// <summary>
  /// Whether the user may rotate this part: the Diagram is not read-only and allows rotating.
  /// </summary>
  public bool CanRotate() {
    var d = Diagram;
    return d == null || (!d.IsReadOnly && d.AllowRotate);
  }

  /// <summary>
  /// Whether the user may select this part: it is <see cref="Selectable"/>, and its layer and the Diagram allow selecting.
  /// </summary>
  public bool CanSelect() {
    if (!Selectable) return false;
    var layer = Layer;
    if (layer != null && !layer.AllowSelect) return false;
    var d = Diagram;
    return d == null || d.AllowSelect;
  }

  /// <summary>
  /// Whether this part counts in the Diagram's document bounds: it is visible and both it and its layer are in the document bounds.
  /// </summary>
  internal bool CanIncludeBounds() {
    if (!IsInDocumentBounds) return false;
    var layer = Layer;
    if (layer != null && !layer.IsInDocumentBounds) return false;
    return IsVisible();
  }

  /// <summary>
  /// Whether this part is shown: it is <see cref="GraphObject.Visible"/> (or kept visible by a running animation),
  /// its layer is visible, its containing groups are expanded and visible, a label node's link is visible,
  /// and a link's two ends are not members of the same collapsed group.
  /// </summary>
  public bool IsVisible() {
    if (!Visible) {
      var d = Diagram;
      if (d == null || !d.AnimationManager.ObjRemainsVisible(this)) return false;
    }
    var layer = Layer;
    if (layer != null && !layer.Visible) return false;
    var g = ContainingGroup;
    if (g != null && (!g.IsSubGraphExpanded || !g.IsVisible())) return false;
    if (this is Node n && n.LabeledLink != null && !n.LabeledLink.IsVisible()) return false;
    // a link between two members hidden in the same collapsed group is hidden with them
    if (this is Link l && l.ToNode != null) {
      for (var c = l.FromNode?.ContainingGroup; c != null; c = c.ContainingGroup) {
        if (!c.IsSubGraphExpanded && l.ToNode.IsMemberOf(c)) return false;
      }
    }
    return true;
  }

  /// <summary>
  /// Whether this part is a member of the given Group, directly or through nested groups.
  /// </summary>
  public bool IsMemberOf(Part part) {
    if (part is not Group) return false;
    var g = ContainingGroup;
    while (g != null) {
      if (g == part) return true;
      g = g.ContainingGroup;
    }
    return false;
  }

  /// <summary>
  /// Register the adornment of a category with this part, replacing and removing any other of that category,
  /// and add it to this part's Diagram.
  /// </summary>
  public void AddAdornment(string category, Adornment ad) {
    if (ad == null) return;
    if (_Adornments == null) _Adornments = new Dictionary<string, Adornment>();
    // an adornment registered under its former category, such as "" by its AdornedElement setter, moves to this one
    if (ad.Category != category) {
      if (_Adornments.TryGetValue(ad.Category, out var prev) && prev == ad) _Adornments.Remove(ad.Category);
      ad.Category = category;
    }
    if (_Adornments.TryGetValue(category, out var old) && old != ad) old.Diagram?.Remove(old);
    _Adornments[category] = ad;
    // the adornment's bindings read the data of the part it adorns
    ad.Data = Data;
    var diagram = Diagram;
    if (diagram != null && ad.Diagram != diagram) {
      ad.Diagram?.Remove(ad);
      diagram.Add(ad);
    }
  }

  /// <summary>
  /// Remove the adornment of a category from this part and from the Diagram.
  /// </summary>
  public void RemoveAdornment(string category) {
    if (_Adornments == null || !_Adornments.TryGetValue(category, out var ad)) return;
    _Adornments.Remove(category);
    ad.Diagram?.Remove(ad);
  }

  /// <summary>
  /// Return the adornment of a category, or null.
  /// </summary>
  public Adornment FindAdornment(string category) {
    if (_Adornments == null) return null;
    return _Adornments.TryGetValue(category, out var ad) ? ad : null;
  }

  /// <summary>
  /// Remove all of this part's adornments.
  /// </summary>
  public void ClearAdornments() {
    if (_Adornments == null) return;
    var all = _Adornments.Values.ToArray();
    _Adornments.Clear();
    foreach (var ad in all) ad.Diagram?.Remove(ad);
  }

  /// <summary>
  /// Note that the adornments must be updated, and ask the Diagram to arrange this part so that they are.
  /// </summary>
  internal void InvalidateAdornments() {
    _AdornmentsInvalid = true;
    Diagram?.InvalidatePart(this);
  }

  /// <summary>
  /// Update the adornments now if the part has any or is selected, after it was shown or hidden.
  /// </summary>
  internal void _UpdateAdornmentsIfAny() {
    if (_IsSelected || (_Adornments != null && _Adornments.Count > 0)) UpdateAdornments();
  }

  /// <summary>
  /// Update the adornments if they were invalidated.
  /// </summary>
  internal void ValidateAdornments() {
    if (_AdornmentsInvalid) UpdateAdornments();
  }

  /// <summary>
  /// Arrange this part after it has been measured: at its <see cref="GraphObject.Position"/>, or where its <see cref="Location"/>
  /// puts it, or where its placeholder covers what it stands for.
  /// </summary>
  public void Arrange() {
    var mb = MeasuredBounds;
    var w = mb.Width;
    var h = mb.Height;
    // compared with the bounds of the last arrangement, since moving the Position moves ActualBounds at once
    var old = _ArrangedBounds;
    var pos = Position;
    var target = HasPlaceholder() ? _PlaceholderTarget() : new Point(double.NaN, double.NaN);
    var layer = Layer;
    if (layer != null && layer.IsViewportAligned && Alignment.IsSpot() && layer.Diagram != null) {
      // in a viewport-aligned layer a part with an Alignment is placed at that spot of the viewport, in view units
      var d = layer.Diagram;
      var vb = d.ViewportBounds;
      var vp = Point.SetSpot(0, 0, vb.Width * d.Scale, vb.Height * d.Scale, Alignment);
      var fp = Point.SetSpot(0, 0, w, h, AlignmentFocus.IsSpot() ? AlignmentFocus : Alignment);
      pos = new Point(vp.X - fp.X, vp.Y - fp.Y);
    } else if (this is Adornment && Type is PanelLayoutLink) {
      // an adornment along a link is where the link layout measured its elements, in document coordinates
      var u = _MeasuredUnion;
      if (u.IsReal()) pos = new Point(u.X - Padding.Left, u.Y - Padding.Top);
    } else if (target.IsReal()) {
      Arrange(0, 0, w, h);
      var off = _FindPlaceholder().GetDocumentPoint(Spot.TopLeft);
      pos = new Point(target.X - off.X, target.Y - off.Y);
    } else if (_InvalidPosition || !pos.IsReal() || (pos == _ArrangedPosition && this is not Link)) {
      // unless the position was changed since the last arrangement, the location stays where it is,
      // also when the part changed size: find where it lies in the part as arranged, and move the part
      // (a link's position follows its route instead)
      var p0 = pos.IsReal() ? pos : new Point(0, 0);
      Arrange(p0.X, p0.Y, w, h);
      var loc = LocationElement.GetDocumentPoint(_EffectiveLocationSpot());
      _LocationOffset = new Point(loc.X - p0.X, loc.Y - p0.Y);
      if (_Location.IsReal()) pos = new Point(p0.X + (_Location.X - loc.X), p0.Y + (_Location.Y - loc.Y));
    }
    var ab = ActualBounds;
    if (pos != Position || InvalidArrange || !ab.Width.Equals(w) || !ab.Height.Equals(h)) Arrange(pos.X, pos.Y, w, h);
    _ArrangedPosition = pos;
    _InvalidPosition = false;
    if (pos.IsReal()) {
      var loc = LocationElement.GetDocumentPoint(_EffectiveLocationSpot());
      _LocationOffset = new Point(loc.X - pos.X, loc.Y - pos.Y);
      _Location = loc;
    }
    var nb = ActualBounds;
    _ArrangedBounds = nb;
    var vis = IsVisible();
    if (vis != _ArrangedVisible) {
      // a member shown or hidden changes what its group's placeholder covers, and a hidden part shows no adornments
      _ArrangedVisible = vis;
      InvalidateContainingGroup();
      if (_IsSelected || (_Adornments != null && _Adornments.Count > 0)) _AdornmentsInvalid = true;
    }
    if (old != nb) _BoundsChanged(old, nb);
    if (_AdornmentsInvalid) UpdateAdornments();
  }

  private Spot _EffectiveLocationSpot() {
    var s = _LocationSpot;
    return s.IsSpot() ? s : Spot.TopLeft;
  }

  /// <summary>
  /// The placeholder in this part's visual tree, if any.
  /// </summary>
  internal Placeholder _FindPlaceholder() {
    if (this is Adornment ad) return ad.Placeholder;
    if (this is Group g) return g.Placeholder;
    return null;
  }

  /// <summary>
  /// The document rectangle that this part's placeholder must cover: the bounds of the adorned element for an Adornment,
  /// the bounds of the visible members with the placeholder's Padding for a Group. NaN when there is nothing to cover.
  /// The Placeholder measures itself to this size.
  /// </summary>
  internal Rect _ComputePlaceholderBounds() {
    if (this is Adornment ad) {
      var elt = ad.AdornedElement;
      if (elt == null) return new Rect(double.NaN, double.NaN, 0, 0);
      if (elt is Part p) return p.ActualBounds;
      // the element's own size, also when it is turned: the lengths of its top and left sides
      var tl = elt.GetDocumentPoint(Spot.TopLeft);
      var tr = elt.GetDocumentPoint(Spot.TopRight);
      var bl = elt.GetDocumentPoint(Spot.BottomLeft);
      return new Rect(tl.X, tl.Y, Math.Sqrt(tl.DistanceSquared(tr)), Math.Sqrt(tl.DistanceSquared(bl)));
    }
    if (this is Group g) {
      var r = _PaddedMemberBounds(g);
      if (r.IsReal() || g.Placeholder == null) return r;
      // no members: a placeholder of just its padding, at the group's location
      var pad = g.Placeholder.Padding;
      return new Rect(_Location.X, _Location.Y, pad.Left + pad.Right, pad.Top + pad.Bottom);
    }
    return new Rect(double.NaN, double.NaN, 0, 0);
  }

  // the bounds of the group's visible members with its placeholder's Padding around them; NaN when there are none
  private static Rect _PaddedMemberBounds(Group g) {
    var r = g._ComputeMemberBounds();
    var ph = g.Placeholder;
    return ph == null ? r : r.Inflate(ph.Padding);
  }

  // where the placeholder's top-left corner goes; NaN for a group without members, which stays at its location
  private Point _PlaceholderTarget() {
    var r = this is Group g ? _PaddedMemberBounds(g) : _ComputePlaceholderBounds();
    return new Point(r.X, r.Y);
  }

  /// <summary>
  /// Called after arranging when the bounds changed: invalidates the containing group, the drawing, the document bounds
  /// and the adornments that follow this part.
  /// </summary>
  internal virtual void _BoundsChanged(Rect old, Rect nb) {
    InvalidateContainingGroup();
    if (_Adornments != null && _Adornments.Count > 0) {
      // adornments follow the part, and tools place some handles themselves, so they are asked again
      _AdornmentsInvalid = true;
      foreach (var ad in _Adornments.Values) ad.InvalidateMeasure();
    }
    var diagram = Diagram;
    if (diagram == null) return;
    if (old.IsReal()) diagram.InvalidateDraw(GetDrawnSize(old));
    if (nb.IsReal()) diagram.InvalidateDraw(GetDrawnSize(nb));
    diagram.InvalidateViewportElements();
    if (CanIncludeBounds()) diagram.InvalidateDocumentBounds();
  }

  /// <summary>
  /// Measure and arrange this part now if it needs it, so that its bounds are up to date; a Group's members first.
  /// </summary>
  public void EnsureBounds() {
    if (this is Group g && g.HasPlaceholder()) {
      foreach (var m in g.MemberParts) {
        if (m is not Link && m.IsVisible()) m.EnsureBounds();
      }
    }
    var measure = InvalidMeasure;
    if (measure) Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
    if (measure || InvalidArrange || _InvalidPosition) Arrange();
  }

  /// <summary>
  /// Freeze the bindings of every element of this part, as is done to a template before it is copied.
  /// </summary>
  public void FreezeBindings() {
    _FreezeBindings(this);
  }

  private static void _FreezeBindings(GraphObject obj) {
    if (obj._Bindings != null) {
      foreach (var b in obj._Bindings) b.Freeze();
    }
    if (obj is Panel p && p._Elements != null) {
      foreach (var e in p._Elements) _FreezeBindings(e);
    }
  }

  /// <summary>
  /// The rectangle that drawing the part covers, given its bounds: larger than the bounds when it has a shadow.
  /// </summary>
  internal Rect GetDrawnSize(Rect r) {
    if (!IsShadowed) return r;
    // the shadow is offset, and blurred as far as GraphObject draws it
    const double blur = 4;
    var off = ShadowOffset;
    var x = Math.Min(r.X, r.X + off.X) - blur;
    var y = Math.Min(r.Y, r.Y + off.Y) - blur;
    return new Rect(x, y, r.Width + Math.Abs(off.X) + 2 * blur, r.Height + Math.Abs(off.Y) + 2 * blur);
  }

  /// <summary>
  /// Invalidate the Layout responsible for this part: the one of the nearest containing group that has one,
  /// or the Diagram's. A group's own layout having run invalidates the layout that arranges the group.
  /// </summary>
  public void InvalidateLayout(LayoutConditions condition) {
    if (condition == LayoutConditions.None) return;
    var diagram = Diagram;
    if (diagram == null || this is Adornment) return;
    var layer = Layer;
    if (layer != null && layer.IsTemporary) return;
    if (diagram.UndoManager.IsUndoingRedoing) return;
    var g = ContainingGroup;
    while (g != null && g.Layout == null) g = g.ContainingGroup;
    var lay = g != null ? g.Layout : diagram.Layout;
    lay?.InvalidateLayout();
  }

  /// <summary>
  /// Redraw this part at the end of an animation that kept it visible, leaving its own <see cref="GraphObject.Visible"/> as it is.
  /// </summary>
  internal void MadeVisible() {
    InvalidateContainingGroup();
    var diagram = Diagram;
    if (diagram != null) {
      diagram.InvalidateDocumentBounds();
      diagram.InvalidateDraw();
    }
  }

  /// <summary>
  /// Called when this part joins (or leaves) a Diagram: registers a top-level group, the selection and highlighting,
  /// and shows its adornments.
  /// </summary>
  internal void NotifyDiagram(bool added, Diagram diagram) {
    if (diagram == null) return;
    // a link is among its nodes' connected links only while it is in the diagram
    (this as Link)?.ConnectEnds(added);
    if (added) {
      if (this is Group g) {
        if (ContainingGroup == null) diagram._TopLevelGroups.Add(g);
        if (g.Layout != null) g.Layout.Diagram = diagram;
      }
      if (_IsSelected) diagram._Selection.Add(this);
      if (_IsHighlighted) diagram._Highlighteds.Add(this);
      InvalidateContainingGroup();
      if (_IsSelected) InvalidateAdornments();
    } else {
      if (this is Group g) diagram._TopLevelGroups.Remove(g);
      diagram._Selection.Remove(this);
      diagram._Highlighteds.Remove(this);
      InvalidateContainingGroup();
    }
  }

  /// <summary>
  /// Call a function on this part and on every panel nested in it.
  /// </summary>
  internal void WalkPanels(Action<Panel> func) {
    _WalkPanels(this, func);
  }

  private static void _WalkPanels(Panel p, Action<Panel> func) {
    func(p);
    if (p._Elements == null) return;
    foreach (var e in p._Elements) {
      if (e is Panel q) _WalkPanels(q, func);
    }
  }

  /// <summary>
  /// Move this part so that its top-left corner is at the given point, moving a group's members along when it has a placeholder.
  /// </summary>
  internal void MoveTo(double x, double y) {
    EnsureBounds();
    var b = ActualBounds;
    if (b.IsReal() && b.X == x && b.Y == y) return;
    var diagram = Diagram;
    if (HasPlaceholder() && this is Group && b.IsReal() && diagram != null) {
      diagram.MoveParts(new Part[] { this }, new Point(x - b.X, y - b.Y), false);
      return;
    }
    var off = _LocationOffset;
    if (!off.IsReal()) off = new Point(0, 0);
    Location = new Point(x + off.X, y + off.Y);
  }

  /// <summary>
  /// Add a part to a collection together with what goes with it: a group's members (if <paramref name="members"/> is true),
  /// connected links (if <paramref name="links"/> is true), label nodes, and tree children down to <paramref name="depth"/> levels.
  /// Parts failing <paramref name="pred"/> are left out.
  /// </summary>
  internal static void GatherCollection(HashSet<Part> coll, Part p, bool members, int depth, bool links, Predicate<Part> pred) {
    if (p == null || coll.Contains(p)) return;
    if (pred != null && !pred(p)) return;
    coll.Add(p);
    if (p is Node n) {
      if (links) {
        foreach (var l in n.LinksConnected) GatherCollection(coll, l, members, 0, links, pred);
      }
      if (members && p is Group g) {
        foreach (var m in g.MemberParts) GatherCollection(coll, m, members, depth, links, pred);
      }
      if (depth > 0) {
        foreach (var l in n.FindTreeChildrenLinks()) {
          GatherCollection(coll, l, members, 0, links, pred);
          var child = l.FromNode == n ? l.ToNode : l.FromNode;
          GatherCollection(coll, child, members, depth == int.MaxValue ? depth : depth - 1, links, pred);
        }
      }
    } else if (p is Link link) {
      foreach (var label in link.LabelNodes) GatherCollection(coll, label, members, 0, links, pred);
    }
  }

  /// <summary>
  /// Return those parts of the collection that are not members, directly or through nested groups, of another part in it.
  /// </summary>
  internal static IEnumerable<Part> FindUnnestedNodes(IEnumerable<Part> coll) {
    var set = new HashSet<Part>(coll);
    var result = new List<Part>();
    foreach (var p in set) {
      var nested = false;
      var g = p.ContainingGroup;
      while (g != null) {
        if (set.Contains(g)) { nested = true; break; }
        g = g.ContainingGroup;
      }
      if (!nested) result.Add(p);
    }
    return result;
  }
}
