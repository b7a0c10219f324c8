using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class GraphObject : IHasContextMenu, IHasToolTip {
  protected virtual void CloneProtected(GraphObject c) { throw new NotImplementedException(); }
  internal virtual void DrawProtected(IDrawingContext context, Diagram diagram) { throw new NotImplementedException(); }
  public virtual Rect NaturalBounds { get; }
  private protected virtual void MeasureProtected(double width, double height, double minw, double minh) { throw new NotImplementedException(); }
  private protected virtual void ArrangeProtected(double fx, double fy, double fw, double fh) { throw new NotImplementedException(); }
  internal int _Flags;
  internal const int F_VISIBLE = 1;
  internal const int F_ENABLED = 2;
  internal const int F_ISMULTILINE = 4;
  internal const int F_UNDERLINE = 8;
  internal const int F_STRIKETHROUGH = 16;
  internal const int F_EDITABLE = 32;
  internal const int F_NOTGREEKABLE = 64;
  internal double _Opacity;
  internal Brush? _Background;
  internal Size _DesiredSize;
  internal Size _MinSize;
  internal Size _MaxSize;
  internal Transform _LocalTransform;
  internal double _Scale;
  internal double _Angle;
  internal Stretch _Stretch;
  internal Margin _Margin;
  internal Spot _Alignment;
  internal Spot _AlignmentFocus;
  internal Rect? _ClipRect;
  internal bool? _ShadowVisible;
  internal Rect _NaturalBounds;
  internal Transform _Transform;
  internal Transform _AllTransforms;
  internal double _DocumentScale;
  internal ReshapingBehavior _ReshapingBehavior;
  internal bool InvalidMeasure { get; set; }
  internal bool InvalidArrange { get; set; }
  internal bool InvalidTransform { get; set; }
  internal bool InvalidAllTransforms { get; set; }
  public string Name { get; set; }
  public bool Visible { get; set; }
  public double Opacity { get; set; }
  public Brush? Background { get; set; }
  public Size DesiredSize { get; set; }
  public Size MinSize { get; set; }
  public Size MaxSize { get; set; }
  public double Width { get; set; }
  public double Height { get; set; }
  public double Scale { get; set; }
  public double Angle { get; set; }
  public Stretch Stretch { get; set; }
  public Margin Margin { get; set; }
  public Spot Alignment { get; set; }
  public Spot AlignmentFocus { get; set; }
  public Point Position { get; set; }
  public Rect ActualBounds { get; set; }
  public Rect MeasuredBounds { get; set; }
  public bool? ShadowVisible { get; set; }
  public int Row { get; set; }
  public int Column { get; set; }
  public int RowSpan { get; set; }
  public int ColumnSpan { get; set; }
  public Func<GraphObject, RowDefinition, double, double> RowSpanAllocation { get; set; }
  public Func<GraphObject, ColumnDefinition, double, double> ColumnSpanAllocation { get; set; }
  public double SegmentIndex { get; set; }
  public double SegmentFraction { get; set; }
  public Point SegmentOffset { get; set; }
  public SegmentOrientation SegmentOrientation { get; set; }
  public string Cursor { get; set; }
  public string PortId { get; set; }
  public int FromMaxLinks { get; set; }
  public bool IsActionable { get; set; }
  public bool IsPanelMain { get; set; }
  public IShowHidable ContextMenu { get; set; }
  public IShowHidable ToolTip { get; set; }
  public Panel Panel { get; }
  public Part Part { get; }
  public Layer Layer { get; }
  public Diagram Diagram { get; }
  public Action<InputEvent, GraphObject> Click { get; set; }
  public Action<InputEvent, GraphObject, GraphObject> MouseEnter { get; set; }
  public Action<InputEvent, GraphObject, GraphObject> MouseLeave { get; set; }
  public Action<InputEvent, GraphObject> MouseOver { get; set; }
  public Action<InputEvent, GraphObject> MouseHover { get; set; }
  public Action<InputEvent, GraphObject> MouseHold { get; set; }
  public Action<InputEvent, GraphObject> ActionDown { get; set; }
  public Action<InputEvent, GraphObject> ActionMove { get; set; }
  public Action<InputEvent, GraphObject> ActionUp { get; set; }
  public Action<InputEvent, GraphObject> ActionCancel { get; set; }
  public Action<GraphObject, bool> EnabledChanged { get; set; }
  public object this[string propname] { get { throw new NotImplementedException(); } set { throw new NotImplementedException(); } }
  public virtual GraphObject Copy() { throw new NotImplementedException(); }
  public void Measure(double width, double height, double minw = 0, double minh = 0) { throw new NotImplementedException(); }
  public void Arrange(double x, double y, double w, double h, Rect? clipRect = null) { throw new NotImplementedException(); }
  private protected void CommonArrange(double fx, double fy, double fw, double fh) { throw new NotImplementedException(); }
  internal void _MeasureRect(double x, double y, double w, double h) { throw new NotImplementedException(); }
  public virtual void InvalidateMeasure(bool invalidateparent = true) { throw new NotImplementedException(); }
  internal void InvalidateMeasureChildren() { throw new NotImplementedException(); }
  internal void InvalidateArrange() { throw new NotImplementedException(); }
  internal void InvalidateDraw() { throw new NotImplementedException(); }
  internal void _InvalidateTransform() { throw new NotImplementedException(); }
  internal void _SetTransformAngle(Transform t, double x, double y, double w, double h) { throw new NotImplementedException(); }
  internal void _NotifyPorts(Part part) { throw new NotImplementedException(); }
  internal void RaiseChanged(string propname, object oldval, object newval) { throw new NotImplementedException(); }
  internal void SetBrush(IDrawingContext context, Brush? brush, bool fill, Rect bounds, Rect actualBounds) { throw new NotImplementedException(); }
  public Point GetDocumentPoint(Spot s) { throw new NotImplementedException(); }
  public Point GetDocumentPoint(Point p) { throw new NotImplementedException(); }
  public Point GetLocalPoint(Point p) { throw new NotImplementedException(); }
  public double GetDocumentAngle() { throw new NotImplementedException(); }
  public double GetDocumentScale() { throw new NotImplementedException(); }
  public bool IsContainedBy(GraphObject panel) { throw new NotImplementedException(); }
  public bool IsVisibleElement() { throw new NotImplementedException(); }
  public bool IsEnabledElement() { throw new NotImplementedException(); }
  public Panel FindBindingPanel() { throw new NotImplementedException(); }
  internal Stretch GetEffectiveStretch(bool x) { throw new NotImplementedException(); }
  internal Stretch GetEffectiveTableStretch(RowDefinition row, ColumnDefinition col, bool x) { throw new NotImplementedException(); }
  internal void SetPosInplace(double x, double y, bool notify = true) { throw new NotImplementedException(); }
  internal Panel _Panel;
  internal Part _Part;
  internal void Draw(IDrawingContext context, Diagram diagram) { throw new NotImplementedException(); }
  public void RemoveTrigger(AnimationTrigger trigger) { throw new NotImplementedException(); }
  protected internal T _Bind<T>(params Binding[] bindings) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Bind<T>(IEnumerable<Binding> bindings) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Bind<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Bind<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Bind<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Bind<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindTwoWay<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindModel<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _BindElement<T>(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Set<T>(string propertyname, object value) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Set<T>(T obj) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Set<T>(object props) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Apply<T>(Action<T> func) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Trigger<T>(params AnimationTrigger[] triggers) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Trigger<T>(IEnumerable<AnimationTrigger> triggers) where T : GraphObject { throw new NotImplementedException(); }
  protected internal T _Trigger<T>(string propertyName, AnimationSettings animationSettings = null, TriggerStart? startCondition = null) where T : GraphObject { throw new NotImplementedException(); }
  public GraphObject Set(object props) { throw new NotImplementedException(); }
  public GraphObject Bind(params Binding[] bindings) { throw new NotImplementedException(); }
  public GraphObject Bind(IEnumerable<Binding> bindings) { throw new NotImplementedException(); }
  public GraphObject Bind(string prop, TargetConversion conv = null, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject Bind(string prop, TargetConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject Bind(string prop, SimpleConversion conv, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject Bind(string prop, SimpleConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindModel(string prop, TargetConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindModel(string prop, SimpleConversion conv, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindModel(string prop, SimpleConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null) { throw new NotImplementedException(); }
  public GraphObject BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv) { throw new NotImplementedException(); }
  public GraphObject BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string prop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string prop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv, string elementSrcName = "") { throw new NotImplementedException(); }
  public GraphObject Set(string propertyname, object value) { throw new NotImplementedException(); }
  public GraphObject Apply(Action<GraphObject> func) { throw new NotImplementedException(); }
  public GraphObject Trigger(params AnimationTrigger[] triggers) { throw new NotImplementedException(); }
  public GraphObject Trigger(IEnumerable<AnimationTrigger> triggers) { throw new NotImplementedException(); }
  public GraphObject Trigger(string propertyName, AnimationSettings animationSettings = null, TriggerStart? startCondition = null) { throw new NotImplementedException(); }
}
