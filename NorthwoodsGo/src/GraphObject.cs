using System.Reflection;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go;

/// <summary>
/// The base class of every visual element: text, pictures, shapes, panels and the parts built from them.
/// </summary>
/// <remarks>
/// An element is measured (<see cref="Measure"/>) and then arranged (<see cref="Arrange"/>) by its containing
/// <see cref="Panel"/>. Its local coordinates are those of its <see cref="NaturalBounds"/>; its
/// <see cref="MeasuredBounds"/> and <see cref="ActualBounds"/> are in the coordinates of its panel, after
/// <see cref="Scale"/> and <see cref="Angle"/>, without the <see cref="Margin"/>.
/// </remarks>
public class GraphObject : IHasContextMenu, IHasToolTip {
  internal int _Flags;
  internal const int F_VISIBLE = 1;
  internal const int F_ENABLED = 2;
  internal const int F_ISMULTILINE = 4;
  internal const int F_UNDERLINE = 8;
  internal const int F_STRIKETHROUGH = 16;
  internal const int F_EDITABLE = 32;
  internal const int F_NOTGREEKABLE = 64;

  // Blur of the shadows drawn for shadowed parts.
  private const float _ShadowBlur = 4;

  private string _Name = "";
  internal double _Opacity = 1;
  internal Brush? _Background;
  internal Size _DesiredSize = new Size(double.NaN, double.NaN);
  internal Size _MinSize = new Size(0, 0);
  internal Size _MaxSize = new Size(double.PositiveInfinity, double.PositiveInfinity);
  /// <summary>
  /// The inverse of <see cref="_AllTransforms"/>, document to local coordinates, as last used by <see cref="GetLocalPoint"/>.
  /// </summary>
  internal Transform _LocalTransform;
  internal double _Scale = 1;
  internal double _Angle;
  internal Stretch _Stretch = Stretch.Default;
  internal Margin _Margin = new Margin(0);
  internal Spot _Alignment = Spot.Default;
  internal Spot _AlignmentFocus = Spot.Default;
  /// <summary>
  /// The area, in the panel's coordinates, that the panel gave this element when it did not fit; drawing is clipped to it.
  /// </summary>
  internal Rect? _ClipRect;
  internal bool? _ShadowVisible;
  internal Rect _NaturalBounds = new Rect(0, 0, double.NaN, double.NaN);
  internal Rect _MeasuredBounds = new Rect(0, 0, 0, 0);
  internal Rect _ActualBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
  internal Point _Position = new Point(double.NaN, double.NaN);
  /// <summary>
  /// Local coordinates to the panel's coordinates.
  /// </summary>
  internal Transform _Transform = new Transform();
  /// <summary>
  /// Local coordinates to document coordinates.
  /// </summary>
  internal Transform _AllTransforms = new Transform();
  internal double _DocumentScale = 1;
  internal ReshapingBehavior _ReshapingBehavior = ReshapingBehavior.None;
  internal Panel _Panel;
  internal Part _Part;
  internal List<Binding> _Bindings;
  internal List<AnimationTrigger> _Triggers;
  /// <summary>
  /// Values stored by the indexer under names that are not properties, such as "_ButtonFillOver".
  /// </summary>
  internal Dictionary<string, object> _OtherProperties;
  /// <summary>
  /// Set on a binding panel while its Data is being applied to its elements, so that property changes made by
  /// the bindings are not written back to the data by TwoWay bindings.
  /// </summary>
  internal bool _UpdatingTargets;

  private int _Row;
  private int _Column;
  private int _RowSpan = 1;
  private int _ColumnSpan = 1;
  private Func<GraphObject, RowDefinition, double, double> _RowSpanAllocation;
  private Func<GraphObject, ColumnDefinition, double, double> _ColumnSpanAllocation;
  private double _SegmentIndex = double.NaN;
  private double _SegmentFraction;
  private Point _SegmentOffset = new Point(0, 0);
  private SegmentOrientation _SegmentOrientation = SegmentOrientation.None;
  private string _Cursor = "";
  private string _PortId;
  private int _FromMaxLinks = int.MaxValue;
  private bool _IsActionable;
  private bool _IsPanelMain;
  private IShowHidable _ContextMenu;
  private IShowHidable _ToolTip;
  private Action<InputEvent, GraphObject> _Click;
  private Action<InputEvent, GraphObject, GraphObject> _MouseEnter;
  private Action<InputEvent, GraphObject, GraphObject> _MouseLeave;
  private Action<InputEvent, GraphObject> _MouseOver;
  private Action<InputEvent, GraphObject> _MouseHover;
  private Action<InputEvent, GraphObject> _MouseHold;
  private Action<InputEvent, GraphObject> _ActionDown;
  private Action<InputEvent, GraphObject> _ActionMove;
  private Action<InputEvent, GraphObject> _ActionUp;
  private Action<InputEvent, GraphObject> _ActionCancel;
  private Action<GraphObject, bool> _EnabledChanged;

  /// <summary>
  /// Construct a visible, enabled element with no size of its own.
  /// </summary>
  public GraphObject() {
    _Flags = F_VISIBLE | F_ENABLED;
    InvalidMeasure = true;
    InvalidArrange = true;
    InvalidTransform = true;
    InvalidAllTransforms = true;
  }

  #region Copying

  /// <summary>
  /// Copy every field of this element into <paramref name="c"/>, which starts as a field-by-field copy of this one,
  /// giving it its own transforms, bindings, triggers and indexer values, and no panel or part.
  /// </summary>
  protected virtual void CloneProtected(GraphObject c) {
    c._Panel = null;
    c._Part = null;
    c._Transform = _Transform.Copy();
    c._AllTransforms = _AllTransforms.Copy();
    c._LocalTransform = null;
    c._UpdatingTargets = false;
    if (_Bindings != null) c._Bindings = new List<Binding>(_Bindings);
    if (_Triggers != null) {
      c._Triggers = new List<AnimationTrigger>(_Triggers.Count);
      foreach (var t in _Triggers) {
        var tc = t.Copy();
        tc._TargetElement = c;
        c._Triggers.Add(tc);
      }
    }
    if (_OtherProperties != null) c._OtherProperties = new Dictionary<string, object>(_OtherProperties);
  }

  /// <summary>
  /// Make a deep copy of this element, with its bindings, triggers and property values, not in any panel.
  /// </summary>
  public virtual GraphObject Copy() {
    var c = (GraphObject)MemberwiseClone();
    CloneProtected(c);
    return c;
  }

  #endregion

  #region Properties

  /// <summary>
  /// Gets or sets the name of this element, for finding it in its panel. The default is the empty string.
  /// </summary>
  public string Name {
    get { return _Name; }
    set {
      var old = _Name;
      if (old != value) {
        _Name = value;
        RaiseChanged("Name", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether this element is drawn, measured and found at points. The default is true.
  /// </summary>
  public bool Visible {
    get { return (_Flags & F_VISIBLE) != 0; }
    set {
      var old = (_Flags & F_VISIBLE) != 0;
      if (old != value) {
        _Flags ^= F_VISIBLE;
        var pan = _Panel;
        if (pan != null) {
          pan.InvalidateMeasure();
        } else if (this is Part part) {
          part.InvalidateMeasure();
          part.Diagram?.InvalidateDocumentBounds();
        }
        InvalidateDraw();
        RaiseChanged("Visible", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the opacity of this element and everything it contains, from 0 (transparent) to 1 (opaque). The default is 1.
  /// </summary>
  public double Opacity {
    get { return _Opacity; }
    set {
      var old = _Opacity;
      if (old != value) {
        _Opacity = value;
        InvalidateDraw();
        RaiseChanged("Opacity", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the brush that fills the natural bounds of this element behind its contents. The default is null.
  /// </summary>
  public Brush? Background {
    get { return _Background; }
    set {
      var old = _Background;
      if (old != value) {
        _Background = value;
        InvalidateDraw();
        RaiseChanged("Background", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the size this element wants in local coordinates; NaN in a dimension lets the element size itself.
  /// </summary>
  public Size DesiredSize {
    get { return _DesiredSize; }
    set {
      var old = _DesiredSize;
      if (old != value) {
        _DesiredSize = value;
        InvalidateMeasure();
        RaiseChanged("DesiredSize", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the smallest size of this element. The default is (0, 0).
  /// </summary>
  public Size MinSize {
    get { return _MinSize; }
    set {
      var old = _MinSize;
      if (old != value) {
        if (double.IsNaN(value.Width)) value.Width = 0;
        if (double.IsNaN(value.Height)) value.Height = 0;
        _MinSize = value;
        InvalidateMeasure();
        RaiseChanged("MinSize", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the largest size of this element. The default is infinite in both dimensions.
  /// </summary>
  public Size MaxSize {
    get { return _MaxSize; }
    set {
      var old = _MaxSize;
      if (old != value) {
        if (double.IsNaN(value.Width)) value.Width = double.PositiveInfinity;
        if (double.IsNaN(value.Height)) value.Height = double.PositiveInfinity;
        _MaxSize = value;
        InvalidateMeasure();
        RaiseChanged("MaxSize", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the width of <see cref="DesiredSize"/>.
  /// </summary>
  public double Width {
    get { return _DesiredSize.Width; }
    set { DesiredSize = new Size(value, _DesiredSize.Height); }
  }

  /// <summary>
  /// Gets or sets the height of <see cref="DesiredSize"/>.
  /// </summary>
  public double Height {
    get { return _DesiredSize.Height; }
    set { DesiredSize = new Size(_DesiredSize.Width, value); }
  }

  /// <summary>
  /// Gets or sets the scale of this element in its panel. The default is 1.
  /// </summary>
  public double Scale {
    get { return _Scale; }
    set {
      var old = _Scale;
      if (old != value) {
        _Scale = value;
        InvalidateMeasure();
        _InvalidateTransform();
        RaiseChanged("Scale", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the clockwise rotation of this element in its panel, in degrees, from 0 up to 360. The default is 0.
  /// </summary>
  public double Angle {
    get { return _Angle; }
    set {
      var old = _Angle;
      if (old != value) {
        value %= 360;
        if (value < 0) value += 360;
        if (old == value) return;
        _Angle = value;
        InvalidateMeasure();
        _InvalidateTransform();
        RaiseChanged("Angle", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how this element fills the room its panel gives it. The default, <see cref="Stretch.Default"/>, leaves it to the panel.
  /// </summary>
  public Stretch Stretch {
    get { return _Stretch; }
    set {
      var old = _Stretch;
      if (old != value) {
        _Stretch = value;
        InvalidateMeasure();
        RaiseChanged("Stretch", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the room kept around this element in its panel. The default is no margin.
  /// </summary>
  public Margin Margin {
    get { return _Margin; }
    set {
      var old = _Margin;
      if (!old.Equals(value)) {
        _Margin = value;
        InvalidateMeasure();
        RaiseChanged("Margin", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets where this element goes in the area its panel gives it. The default, <see cref="Spot.Default"/>, leaves it to the panel.
  /// </summary>
  public Spot Alignment {
    get { return _Alignment; }
    set {
      var old = _Alignment;
      if (!old.Equals(value)) {
        _Alignment = value;
        _InvalidatePanelArrange();
        RaiseChanged("Alignment", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the spot of this element that is put at its <see cref="Alignment"/>. The default is <see cref="Spot.Default"/>.
  /// </summary>
  public Spot AlignmentFocus {
    get { return _AlignmentFocus; }
    set {
      var old = _AlignmentFocus;
      if (!old.Equals(value)) {
        _AlignmentFocus = value;
        _InvalidatePanelArrange();
        RaiseChanged("AlignmentFocus", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the position of this element: in its panel's coordinates for an element of a Position panel,
  /// in document coordinates for a <see cref="Part"/> (the top-left of its <see cref="ActualBounds"/>).
  /// </summary>
  public Point Position {
    get { return _Position; }
    set {
      var old = _Position;
      if (old == value) return;
      _Position = value;
      if (this is Part && _Panel == null) {
        // a part moves where it is: its elements keep their places in it
        var ab = _ActualBounds;
        if (ab.IsReal()) ActualBounds = new Rect(value.X, value.Y, ab.Width, ab.Height);
        InvalidateArrange();
        // a part moved while an automatic animation is being prepared, as by a layout, is animated from where it was
        // (not the grid, adornments and tool parts of temporary layers, which follow the viewport and their parts)
        var am = Diagram?.AnimationManager;
        if (am != null && am._PendingAnimation && !Layer.IsTemporary) am.AddToAnimation(this, old, value, false);
      } else {
        InvalidateMeasure();
      }
      RaiseChanged("Position", old, value);
    }
  }

  /// <summary>
  /// Gets or sets the bounds of this element in its panel's coordinates (document coordinates for a Part), as arranged.
  /// </summary>
  public Rect ActualBounds {
    get { return _ActualBounds; }
    set {
      var old = _ActualBounds;
      if (old.Equals(value)) return;
      _ActualBounds = value;
      if (this is Part && _Panel == null) _Position = new Point(value.X, value.Y);
      _InvalidateTransform();
    }
  }

  /// <summary>
  /// Gets or sets the bounds this element asked for when measured, in its panel's coordinates, without its margin.
  /// </summary>
  public Rect MeasuredBounds {
    get { return _MeasuredBounds; }
    set { _MeasuredBounds = value; }
  }

  /// <summary>
  /// Gets the bounds of this element in its own coordinates, as measured.
  /// </summary>
  public virtual Rect NaturalBounds {
    get { return _NaturalBounds; }
  }

  /// <summary>
  /// Gets or sets whether this element casts a shadow when its part is shadowed; null leaves it to the part.
  /// </summary>
  public bool? ShadowVisible {
    get { return _ShadowVisible; }
    set {
      var old = _ShadowVisible;
      if (old != value) {
        _ShadowVisible = value;
        InvalidateDraw();
        RaiseChanged("ShadowVisible", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the row of this element in a Table panel. The default is 0.
  /// </summary>
  public int Row {
    get { return _Row; }
    set {
      var old = _Row;
      if (old != value) {
        _Row = value;
        InvalidateMeasure();
        RaiseChanged("Row", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the column of this element in a Table panel. The default is 0.
  /// </summary>
  public int Column {
    get { return _Column; }
    set {
      var old = _Column;
      if (old != value) {
        _Column = value;
        InvalidateMeasure();
        RaiseChanged("Column", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how many rows this element covers in a Table panel. The default is 1.
  /// </summary>
  public int RowSpan {
    get { return _RowSpan; }
    set {
      var old = _RowSpan;
      if (old != value) {
        _RowSpan = value;
        InvalidateMeasure();
        RaiseChanged("RowSpan", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how many columns this element covers in a Table panel. The default is 1.
  /// </summary>
  public int ColumnSpan {
    get { return _ColumnSpan; }
    set {
      var old = _ColumnSpan;
      if (old != value) {
        _ColumnSpan = value;
        InvalidateMeasure();
        RaiseChanged("ColumnSpan", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the function that gives how much of its height this element, spanning rows, needs in a given row.
  /// </summary>
  public Func<GraphObject, RowDefinition, double, double> RowSpanAllocation {
    get { return _RowSpanAllocation; }
    set {
      var old = _RowSpanAllocation;
      if (old != value) {
        _RowSpanAllocation = value;
        InvalidateMeasure();
        RaiseChanged("RowSpanAllocation", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the function that gives how much of its width this element, spanning columns, needs in a given column.
  /// </summary>
  public Func<GraphObject, ColumnDefinition, double, double> ColumnSpanAllocation {
    get { return _ColumnSpanAllocation; }
    set {
      var old = _ColumnSpanAllocation;
      if (old != value) {
        _ColumnSpanAllocation = value;
        InvalidateMeasure();
        RaiseChanged("ColumnSpanAllocation", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the segment of its link that a link label is placed on; NaN (the default) means the middle of the link.
  /// </summary>
  public double SegmentIndex {
    get { return _SegmentIndex; }
    set {
      var old = _SegmentIndex;
      if (!old.Equals(value)) {
        _SegmentIndex = value;
        _InvalidatePanelArrange();
        RaiseChanged("SegmentIndex", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the fraction along its segment where a link label is placed. The default is 0.
  /// </summary>
  public double SegmentFraction {
    get { return _SegmentFraction; }
    set {
      var old = _SegmentFraction;
      if (!old.Equals(value)) {
        _SegmentFraction = value;
        _InvalidatePanelArrange();
        RaiseChanged("SegmentFraction", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the offset of a link label from its point on the link, turned with the segment. The default is (0, 0).
  /// </summary>
  public Point SegmentOffset {
    get { return _SegmentOffset; }
    set {
      var old = _SegmentOffset;
      if (old != value) {
        _SegmentOffset = value;
        _InvalidatePanelArrange();
        RaiseChanged("SegmentOffset", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how a link label is turned along its segment. The default is <see cref="SegmentOrientation.None"/>.
  /// </summary>
  public SegmentOrientation SegmentOrientation {
    get { return _SegmentOrientation; }
    set {
      var old = _SegmentOrientation;
      if (old != value) {
        _SegmentOrientation = value;
        _InvalidatePanelArrange();
        RaiseChanged("SegmentOrientation", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the name of the mouse cursor shown over this element. The default is the empty string.
  /// </summary>
  public string Cursor {
    get { return _Cursor; }
    set {
      var old = _Cursor;
      if (old != value) {
        _Cursor = value;
        RaiseChanged("Cursor", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the id of the port this element is; null (the default) means it is not a port.
  /// </summary>
  public string PortId {
    get { return _PortId; }
    set {
      var old = _PortId;
      if (old != value) {
        _PortId = value;
        var part = Part;
        if (part != null) _NotifyPorts(part);
        RaiseChanged("PortId", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets how many links may come out of this port. The default is no limit.
  /// </summary>
  public int FromMaxLinks {
    get { return _FromMaxLinks; }
    set {
      var old = _FromMaxLinks;
      if (old != value) {
        _FromMaxLinks = value;
        RaiseChanged("FromMaxLinks", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether the ActionTool handles mouse actions on this element. The default is false.
  /// </summary>
  public bool IsActionable {
    get { return _IsActionable; }
    set {
      var old = _IsActionable;
      if (old != value) {
        _IsActionable = value;
        RaiseChanged("IsActionable", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets whether this element is the main element of its panel. The default is false.
  /// </summary>
  public bool IsPanelMain {
    get { return _IsPanelMain; }
    set {
      var old = _IsPanelMain;
      if (old != value) {
        _IsPanelMain = value;
        InvalidateMeasure();
        RaiseChanged("IsPanelMain", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the context menu shown for this element. The default is null.
  /// </summary>
  public IShowHidable ContextMenu {
    get { return _ContextMenu; }
    set {
      var old = _ContextMenu;
      if (old != value) {
        _ContextMenu = value;
        RaiseChanged("ContextMenu", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the tooltip shown for this element. The default is null.
  /// </summary>
  public IShowHidable ToolTip {
    get { return _ToolTip; }
    set {
      var old = _ToolTip;
      if (old != value) {
        _ToolTip = value;
        RaiseChanged("ToolTip", old, value);
      }
    }
  }

  /// <summary>
  /// Gets or sets the function called when this element is clicked.
  /// </summary>
  public Action<InputEvent, GraphObject> Click {
    get { return _Click; }
    set { var old = _Click; if (old != value) { _Click = value; RaiseChanged("Click", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function called when the mouse comes over this element; its third argument is the element it left.
  /// </summary>
  public Action<InputEvent, GraphObject, GraphObject> MouseEnter {
    get { return _MouseEnter; }
    set { var old = _MouseEnter; if (old != value) { _MouseEnter = value; RaiseChanged("MouseEnter", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function called when the mouse leaves this element; its third argument is the element it comes to.
  /// </summary>
  public Action<InputEvent, GraphObject, GraphObject> MouseLeave {
    get { return _MouseLeave; }
    set { var old = _MouseLeave; if (old != value) { _MouseLeave = value; RaiseChanged("MouseLeave", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function called when the mouse moves over this element.
  /// </summary>
  public Action<InputEvent, GraphObject> MouseOver {
    get { return _MouseOver; }
    set { var old = _MouseOver; if (old != value) { _MouseOver = value; RaiseChanged("MouseOver", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function called when the mouse rests over this element.
  /// </summary>
  public Action<InputEvent, GraphObject> MouseHover {
    get { return _MouseHover; }
    set { var old = _MouseHover; if (old != value) { _MouseHover = value; RaiseChanged("MouseHover", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function called when a mouse button is held down without moving over this element.
  /// </summary>
  public Action<InputEvent, GraphObject> MouseHold {
    get { return _MouseHold; }
    set { var old = _MouseHold; if (old != value) { _MouseHold = value; RaiseChanged("MouseHold", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function the ActionTool calls when a button goes down on this element.
  /// </summary>
  public Action<InputEvent, GraphObject> ActionDown {
    get { return _ActionDown; }
    set { var old = _ActionDown; if (old != value) { _ActionDown = value; RaiseChanged("ActionDown", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function the ActionTool calls when the mouse moves after an action began on this element.
  /// </summary>
  public Action<InputEvent, GraphObject> ActionMove {
    get { return _ActionMove; }
    set { var old = _ActionMove; if (old != value) { _ActionMove = value; RaiseChanged("ActionMove", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function the ActionTool calls when the button comes up after an action began on this element.
  /// </summary>
  public Action<InputEvent, GraphObject> ActionUp {
    get { return _ActionUp; }
    set { var old = _ActionUp; if (old != value) { _ActionUp = value; RaiseChanged("ActionUp", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function the ActionTool calls when an action on this element is cancelled.
  /// </summary>
  public Action<InputEvent, GraphObject> ActionCancel {
    get { return _ActionCancel; }
    set { var old = _ActionCancel; if (old != value) { _ActionCancel = value; RaiseChanged("ActionCancel", old, value); } }
  }

  /// <summary>
  /// Gets or sets the function called when this element becomes enabled or disabled.
  /// </summary>
  public Action<GraphObject, bool> EnabledChanged {
    get { return _EnabledChanged; }
    set { var old = _EnabledChanged; if (old != value) { _EnabledChanged = value; RaiseChanged("EnabledChanged", old, value); } }
  }

  /// <summary>
  /// Gets the panel that contains this element, or null.
  /// </summary>
  public Panel Panel {
    get { return _Panel; }
  }

  /// <summary>
  /// Gets the part this element belongs to: itself for a Part, or null if it is in no part.
  /// </summary>
  public Part Part {
    get {
      if (this is Part p) return p;
      if (_Part != null) return _Part;
      return _Panel?.Part;
    }
  }

  /// <summary>
  /// Gets the layer of the part this element belongs to, or null.
  /// </summary>
  public Layer Layer {
    get { return Part?._Layer; }
  }

  /// <summary>
  /// Gets the diagram of the part this element belongs to, or null.
  /// </summary>
  public Diagram Diagram {
    get { return Layer?.Diagram; }
  }

  /// <summary>
  /// Gets or sets a property of this element by name. A name that is not a public property, such as
  /// "_ButtonFillOver", holds any value on this element; getting one that was never set gives null.
  /// </summary>
  public object this[string propname] {
    get {
      var pi = _FindProperty(propname);
      if (pi != null && pi.CanRead) return pi.GetValue(this);
      if (_OtherProperties != null && _OtherProperties.TryGetValue(propname, out var val)) return val;
      return null;
    }
    set {
      var pi = _FindProperty(propname);
      if (pi != null) {
        ModelHelper.PropertySet(this, pi, value);
        return;
      }
      _OtherProperties ??= new Dictionary<string, object>();
      _OtherProperties.TryGetValue(propname, out var old);
      _OtherProperties[propname] = value;
      RaiseChanged(propname, old, value);
    }
  }

  private PropertyInfo _FindProperty(string name) {
    foreach (var pi in GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
      // the most derived declaration comes first, so a "new" property hides its base
      if (pi.Name == name && pi.GetIndexParameters().Length == 0) return pi;
    }
    return null;
  }

  #endregion

  #region Measuring and arranging

  internal bool InvalidMeasure { get; set; }
  internal bool InvalidArrange { get; set; }
  internal bool InvalidTransform { get; set; }
  internal bool InvalidAllTransforms { get; set; }

  /// <summary>
  /// Measure this element in the room given, in its panel's coordinates including its margin:
  /// at most <paramref name="width"/> by <paramref name="height"/>, at least <paramref name="minw"/> by <paramref name="minh"/>.
  /// This sets <see cref="NaturalBounds"/> and <see cref="MeasuredBounds"/> (scaled and rotated, without the margin).
  /// </summary>
  public void Measure(double width, double height, double minw = 0, double minh = 0) {
    var m = _Margin;
    var mw = m.Left + m.Right;
    var mh = m.Top + m.Bottom;
    width = Math.Max(width - mw, 0);
    height = Math.Max(height - mh, 0);
    minw = Math.Max(minw - mw, 0);
    minh = Math.Max(minh - mh, 0);
    // a quarter turn swaps the room across and down
    var a = _Angle;
    if (a == 90 || a == 270) {
      (width, height) = (height, width);
      (minw, minh) = (minh, minw);
    }
    // the room stays in the panel's units; the minimums and the limits are in this element's units
    var s = _Scale;
    if (s > 0) {
      width = Math.Min(width, _MaxSize.Width * s);
      height = Math.Min(height, _MaxSize.Height * s);
      minw /= s;
      minh /= s;
    }
    minw = Math.Min(Math.Max(minw, _MinSize.Width), _MaxSize.Width);
    minh = Math.Min(Math.Max(minh, _MinSize.Height), _MaxSize.Height);
    MeasureProtected(width, height, minw, minh);
    // MeasureProtected left the local rectangle in _MeasuredBounds; it becomes its bounds in the panel
    _MeasuredBounds = _TransformedBounds(_MeasuredBounds);
    InvalidMeasure = false;
    _InvalidateTransform();
  }

  /// <summary>
  /// Measure this element given the room in <see cref="Measure"/>, setting <see cref="_NaturalBounds"/> and calling
  /// <see cref="_MeasureRect"/> with the rectangle it takes in its own coordinates.
  /// The default takes its <see cref="DesiredSize"/>, or nothing, within the minimums.
  /// </summary>
  private protected virtual void MeasureProtected(double width, double height, double minw, double minh) {
    var ds = _DesiredSize;
    var w = Util.IsFinite(ds.Width) ? ds.Width : 0;
    var h = Util.IsFinite(ds.Height) ? ds.Height : 0;
    w = Math.Max(Math.Min(w, _MaxSize.Width), minw);
    h = Math.Max(Math.Min(h, _MaxSize.Height), minh);
    _NaturalBounds.Width = w;
    _NaturalBounds.Height = h;
    _MeasureRect(0, 0, w, h);
  }

  /// <summary>
  /// Record the rectangle, in this element's own coordinates, that <see cref="MeasureProtected"/> measured.
  /// </summary>
  internal void _MeasureRect(double x, double y, double w, double h) {
    _MeasuredBounds = new Rect(x, y, w, h);
  }

  /// <summary>
  /// The bounds, in the panel's coordinates, of a local rectangle scaled by <see cref="Scale"/> and turned by
  /// <see cref="Angle"/> about its centre. Its X and Y are where the transform puts them when the element is at the origin.
  /// </summary>
  private Rect _TransformedBounds(Rect r) {
    var s = _Scale;
    var a = _Angle;
    if (a == 0) return new Rect(r.X * s, r.Y * s, r.Width * s, r.Height * s);
    var rad = a * Math.PI / 180;
    var cos = Math.Abs(Math.Cos(rad));
    var sin = Math.Abs(Math.Sin(rad));
    if (a == 90 || a == 270) { cos = 0; sin = 1; } else if (a == 180) { cos = 1; sin = 0; }
    var hw = (cos * r.Width + sin * r.Height) / 2;
    var hh = (sin * r.Width + cos * r.Height) / 2;
    var cx = r.X + r.Width / 2;
    var cy = r.Y + r.Height / 2;
    return new Rect((cx - hw) * s, (cy - hh) * s, hw * 2 * s, hh * 2 * s);
  }

  /// <summary>
  /// Place this element in its panel: <paramref name="x"/>, <paramref name="y"/> is the top-left of its bounds
  /// (inside its margin) in the panel's coordinates, <paramref name="w"/> by <paramref name="h"/> their size.
  /// When given, <paramref name="clipRect"/> is the panel area this element is to be clipped to.
  /// </summary>
  public void Arrange(double x, double y, double w, double h, Rect? clipRect = null) {
    _ClipRect = clipRect;
    // the natural bounds may have changed without the actual bounds changing
    _InvalidateTransform();
    ArrangeProtected(x, y, w, h);
    InvalidArrange = false;
  }

  /// <summary>
  /// Arrange this element at the given bounds in its panel's coordinates; the default calls <see cref="CommonArrange"/>.
  /// </summary>
  private protected virtual void ArrangeProtected(double fx, double fy, double fw, double fh) {
    CommonArrange(fx, fy, fw, fh);
  }

  /// <summary>
  /// Set <see cref="ActualBounds"/> to the given bounds in the panel's coordinates.
  /// </summary>
  private protected void CommonArrange(double fx, double fy, double fw, double fh) {
    ActualBounds = new Rect(fx, fy, fw, fh);
  }

  /// <summary>
  /// Mark this element as needing to be measured again, and with <paramref name="invalidateparent"/> its panels up to
  /// its part; the part is then left for its Diagram to measure and arrange again.
  /// </summary>
  public virtual void InvalidateMeasure(bool invalidateparent = true) {
    // an element already invalid has already told its panels
    if (InvalidMeasure) return;
    InvalidMeasure = true;
    InvalidArrange = true;
    var pan = _Panel;
    if (pan != null) {
      if (invalidateparent) {
        pan.InvalidateMeasure(true);
        return;
      }
      var part = Part;
      if (part != null) _InvalidatePart(part);
    } else if (this is Part p) {
      _InvalidatePart(p);
    }
  }

  private static void _InvalidatePart(Part p) {
    var d = p.Diagram;
    if (d != null) {
      d.InvalidatePart(p);
      d.RequestUpdate();
    }
  }

  /// <summary>
  /// Mark this element and everything in it as needing to be measured again, without telling its panels.
  /// </summary>
  internal void InvalidateMeasureChildren() {
    InvalidMeasure = true;
    if (this is Panel pan && pan._Elements != null) {
      foreach (var elt in pan._Elements) elt.InvalidateMeasureChildren();
    }
  }

  /// <summary>
  /// Mark this element, its panels and its part as needing to be arranged again.
  /// </summary>
  internal void InvalidateArrange() {
    InvalidArrange = true;
    var pan = _Panel;
    if (pan != null) pan.InvalidateArrange();
    else if (this is Part p) _InvalidatePart(p);
    InvalidateDraw();
  }

  // A change that only moves this element within its panel; the Link layout places its elements when it measures them.
  private void _InvalidatePanelArrange() {
    var pan = _Panel;
    if (pan == null) return;
    if (pan.Type is PanelLayouts.PanelLayoutLink) InvalidateMeasure();
    else pan.InvalidateArrange();
  }

  /// <summary>
  /// Ask the Diagram of this element to draw again.
  /// </summary>
  internal void InvalidateDraw() {
    Diagram?.InvalidateDraw();
  }

  /// <summary>
  /// Mark the transform of this element to its panel as out of date.
  /// </summary>
  internal void _InvalidateTransform() {
    InvalidTransform = true;
    InvalidAllTransforms = true;
  }

  /// <summary>
  /// Apply to <paramref name="t"/> the scale of this element and its rotation about the centre of the rectangle
  /// <paramref name="x"/>, <paramref name="y"/>, <paramref name="w"/>, <paramref name="h"/> in its own coordinates.
  /// </summary>
  internal void _SetTransformAngle(Transform t, double x, double y, double w, double h) {
    var s = _Scale;
    if (s != 1) t.Scale(s, s);
    var a = _Angle;
    if (a != 0) t.Rotate(a, x + w / 2, y + h / 2);
  }

  /// <summary>
  /// The transform from this element's coordinates to its panel's, rebuilt when out of date.
  /// </summary>
  internal Transform _GetTransform() {
    var t = _Transform;
    if (InvalidTransform) {
      t.Reset();
      var ab = _ActualBounds;
      var nb = NaturalBounds;
      // the natural bounds, scaled and turned, have their bounds' top-left at the actual bounds' top-left
      var b = _TransformedBounds(nb);
      t.Translate(ab.X - b.X, ab.Y - b.Y);
      _SetTransformAngle(t, nb.X, nb.Y, nb.Width, nb.Height);
      InvalidTransform = false;
    }
    return t;
  }

  /// <summary>
  /// The transform from this element's coordinates to document coordinates, made from those of its panels.
  /// </summary>
  internal Transform _GetAllTransforms() {
    var t = _AllTransforms;
    var pan = _Panel;
    var local = _GetTransform();
    if (pan != null) {
      // the panel's transform to the document after this element's transform to the panel
      t.Set(pan._GetAllTransforms());
      t.Multiply(local);
      _DocumentScale = pan._DocumentScale * _Scale;
    } else {
      t.Set(local);
      _DocumentScale = _Scale;
    }
    InvalidAllTransforms = false;
    return t;
  }

  /// <summary>
  /// Tell the part that a port of it changed its id or its bounds, so that links connected to it are routed again.
  /// </summary>
  internal void _NotifyPorts(Part part) {
    if (part is not Node node) return;
    // this element and every port in it
    if (_PortId != null) node.InvalidatePortInfo(this);
    if (this is Panel pan && pan._Elements != null) {
      foreach (var elt in pan._Elements) elt._NotifyPorts(part);
    }
  }

  /// <summary>
  /// Position this element at a new top-left without measuring or arranging its panel again; with
  /// <paramref name="notify"/> the change is raised as a change of <see cref="Position"/>.
  /// </summary>
  internal void SetPosInplace(double x, double y, bool notify = true) {
    var old = _Position;
    var ab = _ActualBounds;
    _Position = new Point(x, y);
    if (ab.IsReal() && (ab.X != x || ab.Y != y)) ActualBounds = new Rect(x, y, ab.Width, ab.Height);
    InvalidateDraw();
    if (notify) RaiseChanged("Position", old, _Position);
  }

  /// <summary>
  /// The stretch of this element, with <see cref="Stretch.Default"/> taken as <see cref="Stretch.None"/>.
  /// With <paramref name="x"/> true, a dimension fixed by <see cref="DesiredSize"/> does not stretch.
  /// </summary>
  internal Stretch GetEffectiveStretch(bool x) {
    var s = _Stretch;
    if (s == Stretch.Default) s = Stretch.None;
    return x ? _WithoutFixedSides(s) : s;
  }

  /// <summary>
  /// The stretch of this element in a Table cell of the given row and column: its <see cref="GetEffectiveStretch"/>,
  /// since rows and columns have no stretch of their own, so a Table does not stretch its elements unless they ask to.
  /// </summary>
  internal Stretch GetEffectiveTableStretch(RowDefinition row, ColumnDefinition col, bool x) {
    return GetEffectiveStretch(x);
  }

  private Stretch _WithoutFixedSides(Stretch s) {
    var ds = _DesiredSize;
    var fixw = Util.IsFinite(ds.Width);
    var fixh = Util.IsFinite(ds.Height);
    if (fixw && (s == Stretch.Fill || s == Stretch.Horizontal)) s = s == Stretch.Fill ? Stretch.Vertical : Stretch.None;
    if (fixh && (s == Stretch.Fill || s == Stretch.Vertical)) s = s == Stretch.Fill ? Stretch.Horizontal : Stretch.None;
    return s;
  }

  #endregion

  #region Coordinates

  /// <summary>
  /// Return the document point at a spot of this element's natural bounds.
  /// </summary>
  public Point GetDocumentPoint(Spot s) {
    return _GetAllTransforms().TransformPoint(Point.SetSpot(NaturalBounds, s));
  }

  /// <summary>
  /// Return the document point of a point in this element's coordinates.
  /// </summary>
  public Point GetDocumentPoint(Point p) {
    return _GetAllTransforms().TransformPoint(p);
  }

  /// <summary>
  /// Return the point in this element's coordinates of a document point.
  /// </summary>
  public Point GetLocalPoint(Point p) {
    var t = _GetAllTransforms();
    // the inverse of the transform to the document
    var det = t.M11 * t.M22 - t.M12 * t.M21;
    var inv = _LocalTransform ??= new Transform();
    inv.Set(t.M22 / det, -t.M12 / det, -t.M21 / det, t.M11 / det,
            (t.M21 * t.Dy - t.M22 * t.Dx) / det, (t.M12 * t.Dx - t.M11 * t.Dy) / det);
    return inv.TransformPoint(p);
  }

  /// <summary>
  /// Return the angle of this element in the document: its own angle plus those of its panels, from 0 up to 360.
  /// </summary>
  public double GetDocumentAngle() {
    double a = 0;
    for (var g = this; g != null; g = g._Panel) a += g._Angle;
    a %= 360;
    if (a < 0) a += 360;
    return a;
  }

  /// <summary>
  /// Return the scale of this element in the document: its own scale times those of its panels.
  /// </summary>
  public double GetDocumentScale() {
    double s = 1;
    for (var g = this; g != null; g = g._Panel) s *= g._Scale;
    return s;
  }

  /// <summary>
  /// Return whether this element is inside the given panel, at any depth.
  /// </summary>
  public bool IsContainedBy(GraphObject panel) {
    if (panel == null) return false;
    for (var p = _Panel; p != null; p = p._Panel) {
      if (p == panel) return true;
    }
    return false;
  }

  /// <summary>
  /// Return whether this element and all the panels containing it are <see cref="Visible"/>.
  /// </summary>
  public bool IsVisibleElement() {
    for (var g = this; g != null; g = g._Panel) {
      if ((g._Flags & F_VISIBLE) == 0) return false;
    }
    return true;
  }

  /// <summary>
  /// Return whether this element and all the panels containing it are enabled.
  /// </summary>
  public bool IsEnabledElement() {
    for (var g = this; g != null; g = g._Panel) {
      if ((g._Flags & F_ENABLED) == 0) return false;
    }
    return true;
  }

  #endregion

  #region Hit testing

  /// <summary>
  /// Return whether a point in this element's own coordinates is on it. The default tests its natural bounds;
  /// elements with another shape override this.
  /// </summary>
  internal virtual bool ContainsLocalPoint(Point p) {
    return NaturalBounds.Contains(p);
  }

  /// <summary>
  /// Return whether this element is visible and a point in document coordinates is on it, through its transforms.
  /// </summary>
  internal bool ContainsPoint(Point p) {
    if (!Visible || _Scale == 0) return false;
    return ContainsLocalPoint(GetLocalPoint(p));
  }

  #endregion

  #region Drawing

  /// <summary>
  /// Draw this element unless it is invisible: in its panel's coordinates, with its opacity, clipping, shadow and
  /// background, then its contents through <see cref="DrawProtected"/>.
  /// </summary>
  internal void Draw(IDrawingContext context, Diagram diagram) {
    if (!Visible) return;
    var opacity = _Opacity;
    if (opacity == 0) return;
    var t = _GetTransform();
    var det = t.M11 * t.M22 - t.M12 * t.M21;
    if (!(det != 0) || !double.IsFinite(det) || !double.IsFinite(t.Dx) || !double.IsFinite(t.Dy)) return;
    var oldalpha = context.GlobalAlpha;
    context.Save();
    if (_ClipRect is Rect cr) {
      context.BeginPath();
      context.Rect(cr.X, cr.Y, cr.Width, cr.Height);
      context.Clip();
    }
    context.Transform(t.M11, t.M12, t.M21, t.M22, t.Dx, t.Dy);
    context.CommitTransform();
    if (opacity != 1) context.GlobalAlpha = oldalpha * opacity;
    var sk = context as Wpf.ContextSkiaSharpBase;
    var shadowed = false;
    var part = Part;
    if (sk != null && part != null && part.IsShadowed && _ShadowVisible != false &&
        !(diagram.GetRenderingHint("drawShadows") is bool ds && !ds)) {
      var off = part.ShadowOffset;
      sk.ShadowColor = part.ShadowColor;
      sk.ShadowsSet((float)off.X, (float)off.Y, _ShadowBlur);
      sk.ShadowsOn(GetDocumentScale());
      shadowed = true;
    }
    var bg = _Background;
    if (bg is Brush b && b.Paint != null) {
      var nb = NaturalBounds;
      SetBrush(context, b, true, nb, _ActualBounds);
      context.FillRect(nb.X, nb.Y, nb.Width, nb.Height);
    }
    DrawProtected(context, diagram);
    if (shadowed) sk.ShadowsOff();
    context.GlobalAlpha = oldalpha;
    context.Restore();
    // Restore put back the canvas; the context's own copy of the transform is put back by the inverse
    context.Transform(t.M22 / det, -t.M12 / det, -t.M21 / det, t.M11 / det,
                      (t.M21 * t.Dy - t.M22 * t.Dx) / det, (t.M12 * t.Dx - t.M11 * t.Dy) / det);
  }

  /// <summary>
  /// Draw the contents of this element in its own coordinates. The default draws nothing.
  /// </summary>
  internal virtual void DrawProtected(IDrawingContext context, Diagram diagram) {
  }

  /// <summary>
  /// Make a brush the context's fill (or, with <paramref name="fill"/> false, its stroke): a solid colour, or a
  /// linear or radial gradient spread over <paramref name="bounds"/> (or <paramref name="actualBounds"/> when those are empty).
  /// </summary>
  internal void SetBrush(IDrawingContext context, Brush? brush, bool fill, Rect bounds, Rect actualBounds) {
    if (brush is not Brush b || b.Paint == null) return;
    var sk = context as Wpf.ContextSkiaSharpBase;
    if (b.Paint is SolidPaint sp) {
      if (fill) context.FillStyle = sp.Color;
      else if (sk != null) sk.StrokeStyle = sp.Color;
      return;
    }
    if (sk == null || b.Paint is not GradientPaint gp) return;
    if (!(bounds.Width > 0 && bounds.Height > 0) && actualBounds.Width > 0 && actualBounds.Height > 0) {
      bounds = new Rect(0, 0, actualBounds.Width, actualBounds.Height);
    }
    var w = bounds.Width;
    var h = bounds.Height;
    var p0 = Point.SetSpot(bounds, gp.Start);
    var p1 = Point.SetSpot(bounds, gp.End);
    GradientRef grad;
    if (gp is RadialGradientPaint rp) {
      var r0 = double.IsNaN(rp.StartRadius) ? 0 : rp.StartRadius;
      var r1 = double.IsNaN(rp.EndRadius) ? Math.Max(w, h) / 2 : rp.EndRadius;
      grad = sk.CreateRadialGradient(b, w, h, p0.X, p0.Y, r0, p1.X, p1.Y, r1);
    } else {
      grad = sk.CreateLinearGradient(b, w, h, p0.X, p0.Y, p1.X, p1.Y);
    }
    if (fill) sk.SetGradientFill(grad);
    else sk.SetGradientStroke(grad);
  }

  #endregion

  #region Changes, bindings and triggers

  /// <summary>
  /// Report a change of a property of this element to its part, for the undo manager and the Diagram's listeners,
  /// animate it when this element has a trigger for that property, and, unless the Diagram skips model source
  /// bindings, write the new value back to the data through this element's TwoWay bindings of that property.
  /// </summary>
  internal void RaiseChanged(string propname, object oldval, object newval) {
    var part = Part;
    if (part == null) return;
    part.RaisePartChangedEvent(ChangeType.Property, propname, this, oldval, newval);
    var diagram = part.Diagram;
    if (_Triggers != null && diagram != null) _StartTriggers(diagram.AnimationManager, propname, oldval, newval);
    // Bindings that read an element, such as a PanelExpanderButton's icon reading the Visible of the element it
    // collapses, follow the change (but not while the Bindings are setting their targets)
    var ebinder = FindBindingPanel() ?? part;
    if (!ebinder._UpdatingTargets) ebinder.UpdateTargetBindings(null, propname, true);
    var bindings = _Bindings;
    if (bindings == null || diagram != null && diagram.SkipsModelSourceBindings) return;
    Panel binder = null;
    foreach (var b in bindings) {
      if (b.Mode != BindingMode.TwoWay || b.TargetProperty != propname || b.IsToModel) continue;
      binder ??= FindBindingPanel();
      if (binder == null || binder._UpdatingTargets) return;
      object src = b.SourceName == null ? binder.Data : b.FindSourceGraphObject(binder, this);
      if (src != null) b.UpdateSource(this, src, propname, binder);
    }
  }

  /// <summary>
  /// Return the nearest panel, this one or one containing this element, whose Data the bindings read, or null.
  /// </summary>
  public Panel FindBindingPanel() {
    for (var pan = this as Panel ?? _Panel; pan != null; pan = pan._Panel) {
      if (pan.Data != null) return pan;
    }
    return null;
  }

  private void _AddBinding(Binding b) {
    if (b == null) return;
    var tp = b.TargetProperty;
    if (b.TargetPropertyInfo == null && !string.IsNullOrEmpty(tp) && tp[0] != '_') b.TargetPropertyInfo = _FindProperty(tp);
    (_Bindings ??= new List<Binding>()).Add(b);
  }

  /// <summary>
  /// Remove an animation trigger from this element.
  /// </summary>
  public void RemoveTrigger(AnimationTrigger trigger) {
    if (trigger == null || _Triggers == null) return;
    if (_Triggers.Remove(trigger)) trigger._TargetElement = null;
  }

  // Animate a property change from the old value to the new one for each trigger of that property: a Default
  // trigger joins the default animation when one is running or being prepared, otherwise the trigger's own
  // animation, with its settings, starts at once. Changes made by ticking animations start nothing.
  private void _StartTriggers(AnimationManager am, string propname, object oldval, object newval) {
    if (am.IsTicking || am._AvoidTriggers || oldval == null || newval == null) return;
    foreach (var t in _Triggers) {
      if (t.PropertyName != propname) continue;
      var da = am.DefaultAnimation;
      if (t.StartCondition == TriggerStart.Default && (am._PendingAnimation || da.IsAnimating)) {
        da.Add(this, propname, oldval, newval);
      } else {
        var anim = new Animation();
        t.ApplySettings(anim);
        anim.Add(this, propname, oldval, newval).Start();
      }
    }
  }

  private void _AddTrigger(AnimationTrigger t) {
    if (t == null) return;
    t._TargetElement = this;
    (_Triggers ??= new List<AnimationTrigger>()).Add(t);
  }

  protected internal T _Bind<T>(params Binding[] bindings) where T : GraphObject {
    foreach (var b in bindings) _AddBinding(b);
    return (T)this;
  }
  protected internal T _Bind<T>(IEnumerable<Binding> bindings) where T : GraphObject {
    foreach (var b in bindings) _AddBinding(b);
    return (T)this;
  }
  protected internal T _Bind<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv));
    return (T)this;
  }
  protected internal T _Bind<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv));
    return (T)this;
  }
  protected internal T _Bind<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv));
    return (T)this;
  }
  protected internal T _Bind<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv));
    return (T)this;
  }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).MakeTwoWay());
    return (T)this;
  }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).MakeTwoWay());
    return (T)this;
  }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).MakeTwoWay());
    return (T)this;
  }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).MakeTwoWay());
    return (T)this;
  }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfModel());
    return (T)this;
  }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfModel());
    return (T)this;
  }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfModel());
    return (T)this;
  }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfModel());
    return (T)this;
  }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfElement(elementSrcName));
    return (T)this;
  }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfElement(elementSrcName));
    return (T)this;
  }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfElement(elementSrcName));
    return (T)this;
  }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") where T : GraphObject {
    _AddBinding(new Binding(targetprop, sourceprop, conv, backconv).OfElement(elementSrcName));
    return (T)this;
  }

  /// <summary>
  /// Set a property by name; a name that is not a public property is stored as with the indexer only if it starts with "_".
  /// </summary>
  protected internal T _Set<T>(string propertyname, object value) where T : GraphObject {
    if (_FindProperty(propertyname) == null && !propertyname.StartsWith("_", StringComparison.Ordinal)) {
      Trace.Error("GraphObject.Set: " + GetType().Name + " has no property " + propertyname);
    }
    this[propertyname] = value;
    return (T)this;
  }

  /// <summary>
  /// Set on this element the writable public properties that were set on <paramref name="obj"/>: those whose
  /// values differ from a new element of its type.
  /// </summary>
  protected internal T _Set<T>(T obj) where T : GraphObject {
    if (obj == null || obj == this) return (T)this;
    var fresh = Activator.CreateInstance(obj.GetType());
    foreach (var pi in obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
      if (!pi.CanRead || !pi.CanWrite || pi.GetIndexParameters().Length != 0) continue;
      var val = pi.GetValue(obj);
      if (Equals(val, pi.GetValue(fresh))) continue;
      var mine = _FindProperty(pi.Name);
      if (mine != null && mine.CanWrite) mine.SetValue(this, val);
    }
    return (T)this;
  }

  /// <summary>
  /// Set on this element, by name, every public property of <paramref name="props"/>, typically an anonymous object.
  /// </summary>
  protected internal T _Set<T>(object props) where T : GraphObject {
    if (props == null) return (T)this;
    if (props is T same) return _Set<T>(same);
    foreach (var pi in props.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)) {
      if (!pi.CanRead || pi.GetIndexParameters().Length != 0) continue;
      _Set<T>(pi.Name, pi.GetValue(props));
    }
    return (T)this;
  }

  protected internal T _Apply<T>(Action<T> func) where T : GraphObject {
    func((T)this);
    return (T)this;
  }

  protected internal T _Trigger<T>(params AnimationTrigger[] triggers) where T : GraphObject {
    foreach (var t in triggers) _AddTrigger(t);
    return (T)this;
  }
  protected internal T _Trigger<T>(IEnumerable<AnimationTrigger> triggers) where T : GraphObject {
    foreach (var t in triggers) _AddTrigger(t);
    return (T)this;
  }
  protected internal T _Trigger<T>(string propertyName, AnimationSettings animationSettings = null, TriggerStart? startCondition = null) where T : GraphObject {
    _AddTrigger(new AnimationTrigger(propertyName, animationSettings, startCondition));
    return (T)this;
  }

  #endregion

  #region Fluent methods

  /// <summary>Set properties by name from the public properties of an object.</summary>
  public GraphObject Set(object props) => _Set<GraphObject>(props);
  /// <summary>Set one property by name.</summary>
  public GraphObject Set(string propertyname, object value) => _Set<GraphObject>(propertyname, value);
  /// <summary>Call a function on this element.</summary>
  public GraphObject Apply(Action<GraphObject> func) => _Apply<GraphObject>(func);
  /// <summary>Add bindings to this element.</summary>
  public GraphObject Bind(params Binding[] bindings) => _Bind<GraphObject>(bindings);
  /// <summary>Add bindings to this element.</summary>
  public GraphObject Bind(IEnumerable<Binding> bindings) => _Bind<GraphObject>(bindings);
  /// <summary>Bind a property to the data property of the same name.</summary>
  public GraphObject Bind(string prop, TargetConversion conv = null, BackConversion backconv = null) => _Bind<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to the data property of the same name.</summary>
  public GraphObject Bind(string prop, TargetConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to the data property of the same name.</summary>
  public GraphObject Bind(string prop, SimpleConversion conv, BackConversion backconv = null) => _Bind<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to the data property of the same name.</summary>
  public GraphObject Bind(string prop, SimpleConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to a data property.</summary>
  public GraphObject Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to a data property.</summary>
  public GraphObject Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to a data property.</summary>
  public GraphObject Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to a data property.</summary>
  public GraphObject Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) => _Bind<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property both ways to the data property of the same name.</summary>
  public GraphObject BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property both ways to the data property of the same name.</summary>
  public GraphObject BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property both ways to the data property of the same name.</summary>
  public GraphObject BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property both ways to the data property of the same name.</summary>
  public GraphObject BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property both ways to a data property.</summary>
  public GraphObject BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property both ways to a data property.</summary>
  public GraphObject BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property both ways to a data property.</summary>
  public GraphObject BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property both ways to a data property.</summary>
  public GraphObject BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) => _BindTwoWay<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to the model data property of the same name.</summary>
  public GraphObject BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null) => _BindModel<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to the model data property of the same name.</summary>
  public GraphObject BindModel(string prop, TargetConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to the model data property of the same name.</summary>
  public GraphObject BindModel(string prop, SimpleConversion conv, BackConversion backconv = null) => _BindModel<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to the model data property of the same name.</summary>
  public GraphObject BindModel(string prop, SimpleConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(prop, prop, conv, backconv);
  /// <summary>Bind a property to a model data property.</summary>
  public GraphObject BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to a model data property.</summary>
  public GraphObject BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to a model data property.</summary>
  public GraphObject BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to a model data property.</summary>
  public GraphObject BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) => _BindModel<GraphObject>(targetprop, sourceprop, conv, backconv);
  /// <summary>Bind a property to the property of the same name of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to the property of the same name of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to the property of the same name of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string prop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to the property of the same name of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(prop, prop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to a property of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to a property of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to a property of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
  /// <summary>Bind a property to a property of an element, by default the binding panel.</summary>
  public GraphObject BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") => _BindElement<GraphObject>(targetprop, sourceprop, conv, backconv, elementSrcName);
  /// <summary>Add animation triggers to this element.</summary>
  public GraphObject Trigger(params AnimationTrigger[] triggers) => _Trigger<GraphObject>(triggers);
  /// <summary>Add animation triggers to this element.</summary>
  public GraphObject Trigger(IEnumerable<AnimationTrigger> triggers) => _Trigger<GraphObject>(triggers);
  /// <summary>Add an animation trigger of a property to this element.</summary>
  public GraphObject Trigger(string propertyName, AnimationSettings animationSettings = null, TriggerStart? startCondition = null) => _Trigger<GraphObject>(propertyName, animationSettings, startCondition);

  #endregion
}
