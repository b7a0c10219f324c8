/*
 * Declares the enumerations the diagram library uses for options such as animation, text,
 * geometry, input, links and scrolling. Every member is given an explicit integer, so each value
 * stays the same if members are reordered. A default-initialized field of any of these types holds
 * the member numbered 0. Three of the types (FontStyle, LayoutConditions and PartFlags) carry the
 * Flags attribute, so their values are bit masks that may be OR-ed together; the rest hold one
 * choice at a time.
 */
namespace Northwoods.Go;

public enum AnimationStyle {
  Default = 0,
  AnimateLocations = 1,
  None = 2,
  AnimateExpansion = 3,
}

public enum AutoScale {
  None = 0,
  Uniform = 1,
  UniformToFill = 2,
}

[Undocumented]
public enum CollapsePolicy {
  TreeParent = 0,
  AllParents = 1,
  AnyParents = 2,
}

public enum ColorSpace {
  Lab = 0,
  HSL = 1,
  Oklch = 2,
}

public enum CycleMode {
  All = 0,
  NotDirected = 1,
  [Undocumented]
  NotDirectedFast = 2,
  NotUndirected = 3,
  DestinationTree = 4,
  SourceTree = 5,
}

public enum DiagramEventName {
  [Undocumented]
  None = 0,
  InitialAnimationStarting = 1,
  AnimationStarting = 2,
  AnimationFinished = 3,
  BackgroundSingleClicked = 4,
  BackgroundDoubleClicked = 5,
  BackgroundContextClicked = 6,
  ChangingSelection = 7,
  ChangedSelection = 8,
  ClipboardChanged = 9,
  ClipboardPasted = 10,
  DocumentBoundsChanged = 11,
  ExternalElementsDropped = 12,
  GainedFocus = 13,
  InitialLayoutCompleted = 14,
  LayoutCompleted = 15,
  LinkDrawn = 16,
  LinkRelinked = 17,
  LinkReshaped = 18,
  LostFocus = 19,
  Modified = 20,
  ElementSingleClicked = 21,
  ElementDoubleClicked = 22,
  ElementContextClicked = 23,
  PartCreated = 24,
  PartResized = 25,
  PartRotated = 26,
  SelectionMoved = 27,
  SelectionCopied = 28,
  SelectionDeleted = 29,
  SelectionDeleting = 30,
  SelectionGrouped = 31,
  SelectionUngrouped = 32,
  SubGraphCollapsed = 33,
  SubGraphExpanded = 34,
  TextEdited = 35,
  TreeCollapsed = 36,
  TreeExpanded = 37,
  ViewportBoundsChanged = 38,
}

public enum Flip {
  None = 0,
  Vertical = 1,
  Horizontal = 2,
  /// <summary>
  /// Both is 3, which equals Vertical (1) OR Horizontal (2), although this type is not marked with
  /// Flags.
  /// </summary>
  Both = 3,
}

/// <summary>
/// Regular is 0, so it means the absence of Italic rather than a bit of its own;
/// HasFlag(FontStyle.Regular) is true for every value.
/// </summary>
[Flags]
public enum FontStyle {
  Regular = 0,
  Italic = 1,
}

public enum FontUnit {
  Pixel = 0,
  Point = 1,
}

public enum FontWeight {
  Light = 0,
  Regular = 1,
  Bold = 2,
}

public enum GeometryStretch {
  Default = 0,
  None = 1,
  Fill = 2,
  Uniform = 3,
}

public enum GeometryType {
  Line = 0,
  Ellipse = 1,
  Rectangle = 2,
  Path = 3,
}

public enum DropEffect {
  None = 0,
  Copy = 1,
  Move = 2,
}

public enum GestureMode {
  Zoom = 0,
  Cancel = 1,
  None = 2,
}

public enum ImageStretch {
  None = 0,
  Fill = 1,
  Uniform = 2,
  UniformToFill = 3,
}

public enum InputEventType {
  PointerDown = 0,
  PointerMove = 1,
  PointerUp = 2,
  PointerWheel = 3,
  KeyDown = 4,
  KeyUp = 5,
  DragEnter = 6,
  DragOver = 7,
  DragLeave = 8,
  Drop = 9,
}

/// <summary>
/// None is 0, so a default value asks for no layout; the others are bits that may be combined.
/// </summary>
[Flags]
public enum LayoutConditions {
  None = 0,
  Added = 1,
  Removed = 2,
  GroupLayout = 4,
}

public enum LineCap {
  Butt = 0,
  Round = 1,
  Square = 2,
}

public enum LineJoin {
  Miter = 0,
  Round = 1,
  Bevel = 2,
}

public enum LinkAdjusting {
  None = 0,
  End = 1,
  Scale = 2,
  Stretch = 3,
}

public enum LinkCurve {
  None = 0,
  Bezier = 1,
  JumpOver = 2,
  JumpGap = 3,
}

public enum LinkRouting {
  Normal = 0,
  Orthogonal = 1,
  AvoidsNodes = 2,
}

/// <summary>
/// Selectable is the only bit defined, so 0 and 1 are the only meaningful values of this internal
/// mask.
/// </summary>
[Flags]
internal enum PartFlags {
  None = 0,
  Selectable = 1,
}

public enum PortSpreading {
  None = 0,
  Evenly = 1,
  Packed = 2,
}

public enum ReshapingBehavior {
  None = 0,
  Horizontal = 1,
  Vertical = 2,
  /// <summary>
  /// All is 3, the same number as Horizontal (1) OR Vertical (2).
  /// </summary>
  All = 3,
}

public enum ScrollDirection {
  Up = 0,
  Down = 1,
  Left = 2,
  Right = 3,
}

public enum ScrollMode {
  Document = 0,
  Infinite = 1,
  DocumentScroll = 2,
}

public enum ScrollUnit {
  Pixel = 0,
  Line = 1,
  Page = 2,
  Document = 3,
}

public enum SegmentOrientation {
  None = 0,
  Along = 1,
  Plus90 = 2,
  Minus90 = 3,
  Opposite = 4,
  Upright = 5,
  Plus90Upright = 6,
  Minus90Upright = 7,
  Upright45 = 8,
}

public enum SegmentType {
  Move = 0,
  Line = 1,
  Bezier = 2,
  QuadraticBezier = 3,
  Arc = 4,
  SvgArc = 5,
}

public enum Sizing {
  Default = 0,
  None = 1,
  ProportionalExtra = 2,
}

public enum Stretch {
  Default = 0,
  None = 1,
  Fill = 2,
  Horizontal = 3,
  Vertical = 4,
}

public enum TextAlign {
  Default = 0,
  Start = 1,
  End = 2,
  Left = 3,
  Right = 4,
  Center = 5,
}

public enum TextEditingAccept {
  Enter = 0,
  Tab = 1,
  LostFocus = 2,
}

public enum TextFormat {
  Trim = 0,
  None = 1,
}

public enum TextOverflow {
  Clip = 0,
  Ellipsis = 1,
}

public enum TextWrap {
  DesiredSize = 0,
  None = 1,
  Fit = 2,
  BreakAll = 3,
}

public enum TriggerStart {
  Default = 0,
  Immediate = 1,
}

public enum WheelMode {
  Scroll = 0,
  Zoom = 1,
}
