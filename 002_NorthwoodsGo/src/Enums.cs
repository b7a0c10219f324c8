namespace Northwoods.Go;

/// <summary>
/// Default is 0, so an unset value means default animation.
/// </summary>
public enum AnimationStyle {
  Default = 0,
  AnimateLocations = 1,
  None = 2,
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

/// <summary>
/// None is 0, so a default value names no event.
/// </summary>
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

/// <summary>
/// Both is the two single flips combined: Vertical | Horizontal = 1 | 2 = 3.
/// </summary>
public enum Flip {
  None = 0,
  Vertical = 1,
  Horizontal = 2,
  Both = 3,
}

/// <summary>
/// Regular is the zero value, so it means no style bits are set. Italic is the only bit.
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
