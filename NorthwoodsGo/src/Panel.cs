using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go;

/// <summary>
/// A Panel is a <see cref="GraphObject"/> that holds other GraphObjects as its elements and
/// sizes and positions them with its <see cref="Type"/>, a <see cref="PanelLayout"/>.
/// </summary>
public class Panel : GraphObject {
  private PanelLayout _Type = PanelLayoutPosition.Instance;
  internal List<GraphObject> _Elements = new List<GraphObject>();
  private object _Data = null;
  private Margin _Padding = Margin.ZeroMargin;
  private Spot _DefaultAlignment = Spot.Default;
  private int _ItemIndex = -1;
  private IList _ItemList = null;
  private Panel _ItemTemplate = null;
  private Size _GridCellSize = new Size(10, 10);
  private Point _GridOrigin = new Point(0, 0);
  private int _TopIndex = 0;
  private int _LeftIndex = 0;
  private double _GraduatedMin = 0;
  private double _GraduatedMax = 100;
  private double _GraduatedTickUnit = 10;
  private double _GraduatedTickBase = 0;
  // The union that the PanelLayout's Measure computed, before the padding was added. Arrange
  // passes its X and Y back to the layout, which needs them when elements extend to negative
  // coordinates (Position, Graduated and Link layouts).
  internal Rect _MeasuredUnion = new Rect(0, 0, 0, 0);

  /// <summary>
  /// Constructs an empty Panel of type <see cref="PanelLayoutPosition"/>.
  /// </summary>
  public Panel() { }

  /// <summary>
  /// Constructs an empty Panel that lays out its elements with the given <see cref="PanelLayout"/>.
  /// </summary>
  public Panel(PanelLayout type) {
    if (type == null) Trace.ArgumentNullError("type", "Panel type must not be null");
    _Type = type;
  }

  /// <summary>
  /// Constructs an empty Panel whose layout is named: "Auto", "Position", "Horizontal",
  /// "Vertical", "Table", "TableRow", "TableColumn", "Grid", "Graduated" or "Link".
  /// </summary>
  public Panel(string type) {
    _Type = LayoutForName(type);
  }

  internal static PanelLayout LayoutForName(string name) {
    switch (name?.ToLowerInvariant()) {
      case "auto": return PanelLayoutAuto.Instance;
      case "position": return PanelLayoutPosition.Instance;
      case "horizontal": return PanelLayoutHorizontal.Instance;
      case "vertical": return PanelLayoutVertical.Instance;
      case "table": return PanelLayoutTable.Instance;
      case "tablerow": return PanelLayoutTableRow.Instance;
      case "tablecolumn": return PanelLayoutTableColumn.Instance;
      case "grid": return PanelLayoutGrid.Instance;
      case "graduated": return PanelLayoutGraduated.Instance;
      case "link": return PanelLayoutLink.Instance;
    }
    Trace.ArgumentError("type", "Unknown Panel type: " + name);
    return null;
  }

  // sets the Part of an element and of everything inside it
  private static void SetPartTree(GraphObject elt, Part part) {
    elt._Part = part;
    if (elt is Panel p) {
      var elts = p._Elements;
      for (var i = 0; i < elts.Count; i++) SetPartTree(elts[i], part);
    }
  }

  /// <summary>
  /// Gets or sets the <see cref="PanelLayout"/> that sizes and positions the elements.
  /// </summary>
  public PanelLayout Type {
    get { return _Type; }
    set {
      var old = _Type;
      if (old != value) {
        if (value == null) Trace.ArgumentNullError("value", "Panel.Type must not be null");
        _Type = value;
        // data that only the old layout understood
        InRowsCols = null;
        GraduatedMarks = null;
        GraduatedBounds = null;
        GraduatedIntervals = null;
        InvalidateMeasure();
        RaiseChanged("Type", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the data object that the Bindings of this panel and of its elements read.
  /// Setting it evaluates all of those Bindings.
  /// </summary>
  public object Data {
    get { return _Data; }
    set {
      if (_Data != value) {
        _Data = value;
        UpdateTargetBindings();
      }
    }
  }

  /// <summary>
  /// Evaluates the Bindings of root (this panel when null) and of the elements inside it whose
  /// binding panel is this one: data Bindings read <see cref="Data"/> (when there is data), model
  /// Bindings the model's shared data, element Bindings their source element. Nested panels
  /// with data of their own are left to themselves. A srcprop limits the update to Bindings of
  /// that source property (and those of the whole data), after which all the element Bindings are
  /// evaluated again; elementsonly limits it to the element Bindings.
  /// </summary>
  internal void UpdateTargetBindings(GraphObject root = null, string srcprop = "", bool elementsonly = false) {
    // values set by the bindings are not written back to the data by TwoWay bindings
    var old = _UpdatingTargets;
    _UpdatingTargets = true;
    try {
      UpdateTargetBindingsOf(root ?? this, srcprop, elementsonly);
      // the data Bindings may have changed properties that element Bindings read
      if (!elementsonly && srcprop != "") UpdateTargetBindingsOf(root ?? this, "", true);
    } finally {
      _UpdatingTargets = old;
    }
  }

  private void UpdateTargetBindingsOf(GraphObject elt, string srcprop, bool elementsonly) {
    var bindings = elt._Bindings;
    if (bindings != null) {
      foreach (var b in bindings) {
        if (elementsonly && b.SourceName == null) continue;
        if (b.IsToModel) {
          var model = Diagram?.Model;
          if (model != null && model.SharedData != null) b.UpdateTarget(elt, model.SharedData, srcprop);
        } else if (b.SourceName != null) {
          var src = b.FindSourceGraphObject(this, elt);
          if (src != null) b.UpdateTarget(elt, src, srcprop);
        } else if (_Data != null) {
          b.UpdateTarget(elt, _Data, srcprop);
        }
      }
    }
    if (elt is Panel p) {
      if (p != this && p._Data != null) return;
      var elts = p._Elements;
      for (var i = 0; i < elts.Count; i++) UpdateTargetBindingsOf(elts[i], srcprop, elementsonly);
    }
  }

  /// <summary>
  /// Set properties of this panel by name from the properties of an object.
  /// </summary>
  public new Panel Set(object props) { return _Set<Panel>(props); }

  /// <summary>
  /// Add Bindings to this panel.
  /// </summary>
  public new Panel Bind(params Binding[] bindings) { return _Bind<Panel>(bindings); }

  /// <summary>
  /// Gets or sets the space between the panel's border and its elements.
  /// </summary>
  public Margin Padding {
    get { return _Padding; }
    set {
      var old = _Padding;
      if (old != value) {
        _Padding = value;
        InvalidateMeasure();
        RaiseChanged("Padding", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the alignment of elements whose own <see cref="GraphObject.Alignment"/> is the default.
  /// </summary>
  public Spot DefaultAlignment {
    get { return _DefaultAlignment; }
    set {
      var old = _DefaultAlignment;
      if (old != value) {
        _DefaultAlignment = value;
        InvalidateMeasure();
        RaiseChanged("DefaultAlignment", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the index of the item that this panel shows within its containing panel's
  /// <see cref="ItemList"/>, or -1 when it shows no item.
  /// </summary>
  public int ItemIndex {
    get { return _ItemIndex; }
    set {
      var old = _ItemIndex;
      if (old != value) {
        _ItemIndex = value;
        RaiseChanged("ItemIndex", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the list of item data that this panel shows; a panel in a diagram is remembered under its list,
  /// so that changes of the list reach it.
  /// </summary>
  public IList ItemList {
    get { return _ItemList; }
    set {
      var old = _ItemList;
      if (old != value) {
        var diagram = Diagram;
        diagram?.PartManager.ForgetItemListPanel(this, diagram);
        _ItemList = value;
        diagram?.PartManager.RememberItemListPanel(this, diagram);
        RebuildItemElements();
        InvalidateMeasure();
        RaiseChanged("ItemList", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the panel that is copied once per item of <see cref="ItemList"/> to show that item,
  /// each copy with its <see cref="ItemIndex"/> and with the item as its <see cref="Data"/>; null, the default, shows no items.
  /// </summary>
  public Panel ItemTemplate {
    get { return _ItemTemplate; }
    set {
      var old = _ItemTemplate;
      if (old != value) {
        _ItemTemplate = value;
        RebuildItemElements();
        RaiseChanged("ItemTemplate", old, value);
      }
    }
  }

  /// <summary>
  /// Makes the item elements again: removes those made before (the panels with an ItemIndex) and,
  /// where the first of them was, adds a copy of <see cref="ItemTemplate"/> per item of
  /// <see cref="ItemList"/>, in order. The other elements stay. The undo manager records none of it:
  /// undoing the change of the list or of the template makes them again.
  /// </summary>
  internal void RebuildItemElements() {
    var diagram = Diagram;
    var oldskips = diagram != null && diagram.SkipsUndoManager;
    if (diagram != null) diagram.SkipsUndoManager = true;
    try {
      var idx = _Elements.Count;
      for (var i = _Elements.Count - 1; i >= 0; i--) {
        if (_Elements[i] is Panel ip && ip._ItemIndex >= 0) { InternalRemove(i, true); idx = i; }
      }
      var list = _ItemList;
      if (list == null || _ItemTemplate == null) return;
      for (var i = 0; i < list.Count; i++) {
        var ip = (Panel)_ItemTemplate.Copy();
        ip._ItemIndex = i;
        ip._Data = list[i];  // inserting it evaluates its bindings, which read the item
        _InsertAt<Panel>(idx + i, ip);
      }
    } finally {
      if (diagram != null) diagram.SkipsUndoManager = oldskips;
    }
  }

  /// <summary>
  /// Gets or sets the size of one cell of a Grid panel.
  /// </summary>
  public Size GridCellSize {
    get { return _GridCellSize; }
    set {
      var old = _GridCellSize;
      if (old != value) {
        if (!value.IsReal() || value.Width <= 0 || value.Height <= 0) Trace.ArgumentError("value", "Panel.GridCellSize must be a real, positive Size: " + value.ToString());
        _GridCellSize = value;
        InvalidateGrid();
        RaiseChanged("GridCellSize", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets a point that a grid line of a Grid panel passes through.
  /// </summary>
  public Point GridOrigin {
    get { return _GridOrigin; }
    set {
      var old = _GridOrigin;
      if (old != value) {
        if (!value.IsReal()) Trace.ArgumentError("value", "Panel.GridOrigin must be a real Point: " + value.ToString());
        _GridOrigin = value;
        InvalidateGrid();
        RaiseChanged("GridOrigin", old, value);
      }
    }
  }

  private void InvalidateGrid() {
    InvalidateDraw();
    var diagram = Diagram;
    if (diagram != null && diagram.Grid == this) diagram._InvalidateBackgroundGrid();
  }

  /// <summary>
  /// Gets or sets the first row of a Table panel that is shown.
  /// </summary>
  public int TopIndex {
    get { return _TopIndex; }
    set {
      var old = _TopIndex;
      if (old != value) {
        if (value < 0) Trace.ArgumentRangeError("value", "Panel.TopIndex must be non-negative: " + value);
        _TopIndex = value;
        InvalidateMeasure();
        RaiseChanged("TopIndex", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the first column of a Table panel that is shown.
  /// </summary>
  public int LeftIndex {
    get { return _LeftIndex; }
    set {
      var old = _LeftIndex;
      if (old != value) {
        if (value < 0) Trace.ArgumentRangeError("value", "Panel.LeftIndex must be non-negative: " + value);
        _LeftIndex = value;
        InvalidateMeasure();
        RaiseChanged("LeftIndex", old, value);
      }
    }
  }

  /// <summary>
  /// Gets the number of rows of a Table panel: one more than the highest row that has a definition.
  /// </summary>
  public int RowCount { get { return RowDefs.Count == 0 ? 0 : RowDefs.Keys.Max() + 1; } }

  /// <summary>
  /// Gets the number of columns of a Table panel: one more than the highest column that has a definition.
  /// </summary>
  public int ColumnCount { get { return ColDefs.Count == 0 ? 0 : ColDefs.Keys.Max() + 1; } }

  internal SortedDictionary<int, RowDefinition> RowDefs { get; set; } = new SortedDictionary<int, RowDefinition>();
  internal SortedDictionary<int, ColumnDefinition> ColDefs { get; set; } = new SortedDictionary<int, ColumnDefinition>();
  // the visible elements of a Table panel by row and column, as its last Measure found them
  internal List<GraphObject>[,] InRowsCols { get; set; }

  /// <summary>
  /// Gets or sets the value at the start of a Graduated panel's main shape.
  /// </summary>
  public double GraduatedMin {
    get { return _GraduatedMin; }
    set {
      var old = _GraduatedMin;
      if (old != value) {
        if (!double.IsFinite(value) || value >= _GraduatedMax) Trace.ArgumentError("value", "Panel.GraduatedMin must be less than GraduatedMax: " + value);
        _GraduatedMin = value;
        InvalidateMeasure();
        RaiseChanged("GraduatedMin", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the value at the end of a Graduated panel's main shape.
  /// </summary>
  public double GraduatedMax {
    get { return _GraduatedMax; }
    set {
      var old = _GraduatedMax;
      if (old != value) {
        if (!double.IsFinite(value) || value <= _GraduatedMin) Trace.ArgumentError("value", "Panel.GraduatedMax must be greater than GraduatedMin: " + value);
        _GraduatedMax = value;
        InvalidateMeasure();
        RaiseChanged("GraduatedMax", old, value);
      }
    }
  }

  /// <summary>
  /// Gets the difference between <see cref="GraduatedMax"/> and <see cref="GraduatedMin"/>.
  /// </summary>
  public double GraduatedRange { get { return _GraduatedMax - _GraduatedMin; } }

  /// <summary>
  /// Gets or sets the value between two neighbouring ticks of a Graduated panel.
  /// </summary>
  public double GraduatedTickUnit {
    get { return _GraduatedTickUnit; }
    set {
      var old = _GraduatedTickUnit;
      if (old != value) {
        if (!double.IsFinite(value) || value <= 0) Trace.ArgumentError("value", "Panel.GraduatedTickUnit must be positive: " + value);
        _GraduatedTickUnit = value;
        InvalidateMeasure();
        RaiseChanged("GraduatedTickUnit", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets a value at which a tick of a Graduated panel lies.
  /// </summary>
  public double GraduatedTickBase {
    get { return _GraduatedTickBase; }
    set {
      var old = _GraduatedTickBase;
      if (old != value) {
        if (!double.IsFinite(value)) Trace.ArgumentError("value", "Panel.GraduatedTickBase must be a real number: " + value);
        _GraduatedTickBase = value;
        InvalidateMeasure();
        RaiseChanged("GraduatedTickBase", old, value);
      }
    }
  }

  // Graduated layout data: marks per element, bounds from Measure for Arrange, and the larger
  // intervals per element (cleared whenever the elements change)
  internal List<List<GraduatedMark>> GraduatedMarks { get; set; }
  internal List<Rect> GraduatedBounds { get; set; }
  internal List<List<int>> GraduatedIntervals { get; set; }
  internal TextBlock TemporaryTextBlock { get; set; }
  // Link layout data: where Measure put each element, in document coordinates, for Arrange
  internal List<Rect> LinkBounds { get; set; }

  /// <summary>
  /// Adds elements at the end of this panel's elements.
  /// </summary>
  public Panel Add(params GraphObject[] elements) { return _Add<Panel>(elements); }

  /// <summary>
  /// Adds elements at the end of this panel's elements.
  /// </summary>
  public Panel Add(IEnumerable<GraphObject> elements) { return _Add<Panel>(elements); }

  /// <summary>
  /// Adds row definitions to this Table panel, each at its <see cref="RowDefinition.Row"/>.
  /// </summary>
  public Panel Add(params RowDefinition[] rows) { return _Add<Panel>(rows); }

  /// <summary>
  /// Adds column definitions to this Table panel, each at its <see cref="ColumnDefinition.Column"/>.
  /// </summary>
  public Panel Add(params ColumnDefinition[] cols) { return _Add<Panel>(cols); }

  /// <summary>
  /// Removes an element from this panel; nothing happens when it is not one of its elements.
  /// </summary>
  public Panel Remove(GraphObject element) { return _Remove<Panel>(element); }

  /// <summary>
  /// Removes the element at the given index.
  /// </summary>
  public Panel RemoveAt(int idx) { return _RemoveAt<Panel>(idx); }

  /// <summary>
  /// Inserts an element at the given index; an index out of range appends it. An element of
  /// another panel is removed from that panel first, and one of this panel is moved.
  /// </summary>
  public Panel InsertAt(int index, GraphObject element) { return _InsertAt<Panel>(index, element); }

  /// <summary>
  /// Removes the element at the index. With check, an index out of range is an error; without
  /// (when undoing and redoing) it is ignored.
  /// </summary>
  internal void InternalRemove(int index, bool check) {
    if (index < 0 || index >= _Elements.Count) {
      if (check) Trace.ArgumentRangeError("index", "Panel element index out of range: " + index);
      return;
    }
    var elt = _Elements[index];
    _Elements.RemoveAt(index);
    GraduatedIntervals = null;
    InvalidateMeasure();
    Part?.RaisePartChangedEvent(ChangeType.Remove, "Elements", this, elt, null, index, null);
    elt._Panel = null;
    SetPartTree(elt, null);
  }

  /// <summary>
  /// Finds the element with the given name, searching depth-first through nested panels.
  /// </summary>
  public GraphObject FindElement(string name) {
    var elts = _Elements;
    for (var i = 0; i < elts.Count; i++) {
      var elt = elts[i];
      if (elt.Name == name) return elt;
      if (elt is Panel p) {
        var found = p.FindElement(name);
        if (found != null) return found;
      }
    }
    return null;
  }

  /// <summary>
  /// Returns the first element with <see cref="GraphObject.IsPanelMain"/>, or else the first element.
  /// </summary>
  public GraphObject FindMainElement() {
    var elts = _Elements;
    for (var i = 0; i < elts.Count; i++) {
      if (elts[i].IsPanelMain) return elts[i];
    }
    return elts.Count > 0 ? elts[0] : null;
  }

  /// <summary>
  /// Returns this panel or the first element within it, depth-first, for which the predicate is true.
  /// </summary>
  public GraphObject FindInVisualTree(Predicate<GraphObject> pred) {
    if (pred(this)) return this;
    var elts = _Elements;
    for (var i = 0; i < elts.Count; i++) {
      var elt = elts[i];
      if (elt is Panel p) {
        var found = p.FindInVisualTree(pred);
        if (found != null) return found;
      } else if (pred(elt)) {
        return elt;
      }
    }
    return null;
  }

  /// <summary>
  /// The element that gives the Part its location: the one named by
  /// <see cref="Part.LocationElementName"/>, else the Part; this panel when it is in no Part.
  /// Layouts measure it even when it is not visible.
  /// </summary>
  internal GraphObject GetLocationElement() {
    return Part?.LocationElement ?? this;
  }

  /// <summary>
  /// Returns the definition of a row of this Table panel, making it when there is none.
  /// </summary>
  public RowDefinition GetRowDefinition(int idx) {
    if (idx < 0) Trace.ArgumentRangeError("idx", "Row index must be non-negative: " + idx);
    if (!RowDefs.TryGetValue(idx, out var def)) {
      def = new RowDefinition { Row = idx };
      RowDefs[idx] = def;
    }
    return def;
  }

  /// <summary>
  /// Returns the definition of a column of this Table panel, making it when there is none.
  /// </summary>
  public ColumnDefinition GetColumnDefinition(int idx) {
    if (idx < 0) Trace.ArgumentRangeError("idx", "Column index must be non-negative: " + idx);
    if (!ColDefs.TryGetValue(idx, out var def)) {
      def = new ColumnDefinition { Column = idx };
      ColDefs[idx] = def;
    }
    return def;
  }

  // puts back (or, given null, takes away) a row definition when undoing or redoing
  internal void RestoreRowDefinition(int idx, RowDefinition def) {
    if (def == null) {
      RowDefs.Remove(idx);
    } else {
      def.Row = idx;
      RowDefs[idx] = def;
    }
    InvalidateMeasure();
  }

  internal void RestoreColumnDefinition(int idx, ColumnDefinition def) {
    if (def == null) {
      ColDefs.Remove(idx);
    } else {
      def.Column = idx;
      ColDefs[idx] = def;
    }
    InvalidateMeasure();
  }

  // whether this is a row or column panel, whose elements a Table lays out as its own cells
  internal bool IsTableRowCol() {
    return _Type == PanelLayoutTableRow.Instance || _Type == PanelLayoutTableColumn.Instance;
  }

  /// <summary>
  /// The size after which a Grid panel's pattern repeats: the cell size times the least common
  /// multiple of the Intervals of its visible shapes. Cells of 10 with Intervals 1, 5 and 10 give 100.
  /// </summary>
  internal Size ComputeTileSize() {
    var cell = _GridCellSize;
    long lcm = 1;
    var elts = _Elements;
    for (var i = 0; i < elts.Count; i++) {
      if (elts[i] is Shape s && s.Visible) {
        long n = Math.Abs(s.Interval);
        if (n <= 1) continue;
        long a = lcm, b = n;
        while (b != 0) { var t = a % b; a = b; b = t; }
        lcm = lcm / a * n;
        if (lcm > 1000) { lcm = 1000; break; }  // a tile this big repeats too rarely to matter
      }
    }
    return new Size(cell.Width * lcm, cell.Height * lcm);
  }

  // The area of the main element inside which an Auto panel puts its other elements, from the
  // Shape's Spot1/Spot2, else its Geometry's, else the whole element.
  internal static Spot ComputeSpot1(GraphObject main) {
    if (main is Shape s) {
      var spot = s.Spot1;
      if (!spot.IsSpot() && s.Geometry != null) spot = s.Geometry.Spot1;
      if (spot.IsSpot()) return spot;
    }
    return Spot.TopLeft;
  }

  internal static Spot ComputeSpot2(GraphObject main) {
    if (main is Shape s) {
      var spot = s.Spot2;
      if (!spot.IsSpot() && s.Geometry != null) spot = s.Geometry.Spot2;
      if (spot.IsSpot()) return spot;
    }
    return Spot.BottomRight;
  }

  protected internal T _Add<T>(params GraphObject[] elements) where T : Panel {
    return _Add<T>((IEnumerable<GraphObject>)elements);
  }

  protected internal T _Add<T>(IEnumerable<GraphObject> elements) where T : Panel {
    if (elements != null) {
      foreach (var elt in elements) {
        if (elt != null) _InsertAt<T>(_Elements.Count, elt);
      }
    }
    return (T)this;
  }

  protected internal T _Add<T>(params RowDefinition[] rows) where T : Panel {
    if (rows != null) {
      foreach (var def in rows) {
        if (def == null) continue;
        RowDefs[def.Row] = def;
        InvalidateMeasure();
        Part?.RaisePartChangedEvent(ChangeType.Insert, "RowDefinitions", this, null, def, null, def.Row);
      }
    }
    return (T)this;
  }

  protected internal T _Add<T>(params ColumnDefinition[] cols) where T : Panel {
    if (cols != null) {
      foreach (var def in cols) {
        if (def == null) continue;
        ColDefs[def.Column] = def;
        InvalidateMeasure();
        Part?.RaisePartChangedEvent(ChangeType.Insert, "ColumnDefinitions", this, null, def, null, def.Column);
      }
    }
    return (T)this;
  }

  protected internal T _InsertAt<T>(int index, GraphObject element) where T : Panel {
    if (element == null) Trace.ArgumentNullError("element", "Cannot add a null element to a Panel");
    if (element is Part) Trace.ArgumentError("element", "Cannot add a Part to a Panel: " + element.ToString());
    if (element == this || IsContainedBy(element)) Trace.ArgumentError("element", "Cannot add a Panel to itself or to one of its own elements: " + element.ToString());
    var oldpanel = element._Panel;
    if (oldpanel == this) {
      // a move within this panel: the index counts the elements without it
      var oldidx = _Elements.IndexOf(element);
      if (oldidx == index) return (T)this;
      InternalRemove(oldidx, true);
    } else if (oldpanel != null) {
      oldpanel.Remove(element);
    }
    var count = _Elements.Count;
    if (index < 0 || index > count) index = count;
    _Elements.Insert(index, element);
    element._Panel = this;
    SetPartTree(element, Part);
    GraduatedIntervals = null;
    InvalidateMeasure();
    Part?.RaisePartChangedEvent(ChangeType.Insert, "Elements", this, null, element, null, index);
    // an element added after the data was set still gets its bound values
    if (element is Panel ep && ep._Data != null) {
      ep.UpdateTargetBindings();
    } else {
      FindBindingPanel()?.UpdateTargetBindings(element);
    }
    return (T)this;
  }

  protected internal T _Remove<T>(GraphObject element) where T : Panel {
    var idx = _Elements.IndexOf(element);
    if (idx >= 0) InternalRemove(idx, true);
    return (T)this;
  }

  protected internal T _RemoveAt<T>(int idx) where T : Panel {
    InternalRemove(idx, true);
    return (T)this;
  }

  /// <summary>
  /// Measures the elements with the PanelLayout, inside the space less the <see cref="Padding"/>.
  /// The natural size is the union of the elements plus the padding, unless DesiredSize gives it,
  /// and at least minw by minh.
  /// </summary>
  private protected override void MeasureProtected(double width, double height, double minw, double minh) {
    var pad = _Padding;
    var padw = pad.Left + pad.Right;
    var padh = pad.Top + pad.Bottom;
    var union = new Rect(0, 0, 0, 0);
    _Type.Measure(this, Math.Max(width - padw, 0), Math.Max(height - padh, 0), _Elements, ref union, Math.Max(minw - padw, 0), Math.Max(minh - padh, 0));
    _MeasuredUnion = union;
    var w = union.Width + padw;
    var h = union.Height + padh;
    var ds = DesiredSize;
    if (!double.IsNaN(ds.Width)) w = ds.Width;
    if (!double.IsNaN(ds.Height)) h = ds.Height;
    w = Math.Max(Math.Min(w, MaxSize.Width), minw);
    h = Math.Max(Math.Min(h, MaxSize.Height), minh);
    _NaturalBounds = new Rect(0, 0, w, h);
    _MeasureRect(0, 0, w, h);
  }

  /// <summary>
  /// Arranges this panel, then its elements with the PanelLayout. A panel given more or less room
  /// than it measured (stretching) takes that size, in its own coordinates.
  /// </summary>
  private protected override void ArrangeProtected(double fx, double fy, double fw, double fh) {
    CommonArrange(fx, fy, fw, fh);
    var w = _NaturalBounds.Width;
    var h = _NaturalBounds.Height;
    var sc = Scale > 0 ? Scale : 1;
    var a = Angle;
    if (a == 0 || a == 180) {
      w = fw / sc; h = fh / sc;
    } else if (a == 90 || a == 270) {
      w = fh / sc; h = fw / sc;
    }
    _NaturalBounds = new Rect(0, 0, w, h);
    var u = _MeasuredUnion;
    _Type.Arrange(this, _Elements, new Rect(u.X, u.Y, w, h));
    if (_Type == PanelLayoutTable.Instance) {
      // the Table arranged the elements of its row and column panels in its own coordinates;
      // they are moved into those of their panel
      foreach (var elt in _Elements) {
        if (!(elt is Panel rc) || !rc.Visible || !rc.IsTableRowCol()) continue;
        var o = rc.ActualBounds;
        foreach (var c in rc._Elements) {
          if (!c.Visible) continue;
          var ab = c.ActualBounds;
          c.ActualBounds = new Rect(ab.X - o.X, ab.Y - o.Y, ab.Width, ab.Height);
          if (c._ClipRect is Rect cr) c._ClipRect = new Rect(cr.X - o.X, cr.Y - o.Y, cr.Width, cr.Height);
        }
      }
    }
  }

  /// <summary>
  /// Draws the elements through the PanelLayout: in order, or as a Grid or Graduated panel draws them.
  /// </summary>
  internal override void DrawProtected(IDrawingContext context, Diagram diagram) {
    _Type.Draw(this, context, diagram);
  }

  /// <summary>
  /// Gets the bounds of this panel in its own coordinates, as measured and arranged.
  /// </summary>
  public override Rect NaturalBounds { get { return _NaturalBounds; } }

  /// <summary>
  /// Gives the copy, which starts with this panel's own settings, a copy of each element and new row and column
  /// definitions. The copy has no data (its item elements keep their items) and none of the layouts' cached results.
  /// </summary>
  protected override void CloneProtected(GraphObject c) {
    base.CloneProtected(c);
    var p = (Panel)c;
    p._Data = null;
    p.InRowsCols = null;
    p.GraduatedMarks = null;
    p.GraduatedBounds = null;
    p.GraduatedIntervals = null;
    p.TemporaryTextBlock = null;
    p.LinkBounds = null;
    p.RowDefs = new SortedDictionary<int, RowDefinition>();
    foreach (var kv in RowDefs) {
      var d = kv.Value;
      p.RowDefs[kv.Key] = new RowDefinition { Row = d.Row, Height = d.Height, MinHeight = d.MinHeight, MaxHeight = d.MaxHeight, Alignment = d.Alignment };
    }
    p.ColDefs = new SortedDictionary<int, ColumnDefinition>();
    foreach (var kv in ColDefs) {
      var d = kv.Value;
      p.ColDefs[kv.Key] = new ColumnDefinition { Column = d.Column, Width = d.Width, MinWidth = d.MinWidth, MaxWidth = d.MaxWidth, Alignment = d.Alignment };
    }
    var part = p as Part;
    p._Elements = new List<GraphObject>(_Elements.Count);
    foreach (var elt in _Elements) {
      var ec = elt.Copy();
      // a copy of an item element still shows its item
      if (elt is Panel ie && ie._ItemIndex >= 0) ((Panel)ec)._Data = ie._Data;
      ec._Panel = p;
      SetPartTree(ec, part);
      p._Elements.Add(ec);
    }
  }
}
