/*
 * Connects the diagram to a WPF DiagramControl. It records the hosting control and measures the
 * control's client area and DPI, keeps the ScrollViewer offsets and the diagram Position in step
 * in both directions, runs auto-scroll with a DispatcherTimer, queues frames on the control's
 * Dispatcher and renders the layers through a SkiaSharp drawing context. WPFSetup must supply
 * Control first, because most members return early or yield defaults while Control is null. A
 * resize goes from MaybeResize into scroll invalidation and RequestUpdate, and Draw later rebuilds
 * _Transform from _Scale and _SnappedPosition before painting each layer. Image export goes
 * through DrawData with a format string.
 */
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.Wpf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SkiaSharp;
using static Northwoods.Go.Diagram;
using static Northwoods.Go.Wpf.PlatformConverters;

namespace Northwoods.Go
{
  public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip
  {
    /// <summary>
    /// Non-null only while an auto-scroll step is pending: StartAutoScroll treats a non-null timer
    /// as already running, and StopAutoScroll sets it back to null.
    /// </summary>
    private DispatcherTimer _AutoScrollTimer;
    private AnimationManager _AnimationManager;
    /// <summary>
    /// Width taken off the client area for each visible scroll bar. SetScrollWidth fills it lazily
    /// from the system scroll bar width, and _ScrollBarBreadthSet records that this has been done.
    /// </summary>
    internal double _ScrollBarBreadth;
    internal bool _ScrollBarBreadthSet;
    internal string _RtlScrollType;
    private Dictionary<object, object> _RenderingHints;
    private Dictionary<string, object> _InputOptions;
    private Point _InitialPosition;
    private double _InitialScale;
    private double _MinScale;
    private double _MaxScale;
    private Point _ZoomPoint;
    private Rect _FixedBounds;
    private Margin _ScrollMargin;
    internal ScrollMode _ScrollMode;
    private bool _ScrollsPageOnFocus;
    private Func<Diagram, Point, Point> _PositionComputation;
    private Func<Diagram, double, double> _ScaleComputation;
    private AutoScale _AutoScale;
    private Spot _ContentAlignment;
    private AutoScale _InitialAutoScale;
    private Spot _InitialContentAlignment;
    private Spot _InitialDocumentSpot;
    private Spot _InitialViewportSpot;
    private protected bool _InvalidCanvasSize;
    private HashSet<Part> _InvalidParts;
    private TimeSpan _AutoScrollInterval;
    private Margin _AutoScrollRegion;
    private protected bool _DoNonRealtimeLayouts;
    private bool _FirstUpdate;
    private EventHandler<ChangedEvent> _ChangedEvent;
    private EventHandler<ChangedEvent> _ModelChangedEvent;
    private EventHandler<DiagramEvent> _InitialAnimationStarting;
    private EventHandler<DiagramEvent> _AnimationStarting;
    private EventHandler<DiagramEvent> _AnimationFinished;
    private EventHandler<DiagramEvent> _BackgroundSingleClicked;
    private EventHandler<DiagramEvent> _BackgroundDoubleClicked;
    private EventHandler<DiagramEvent> _BackgroundContextClicked;
    private EventHandler<DiagramEvent> _ChangingSelection;
    private EventHandler<DiagramEvent> _ChangedSelection;
    private EventHandler<DiagramEvent> _ClipboardChanged;
    private EventHandler<DiagramEvent> _ClipboardPasted;
    private EventHandler<DiagramEvent> _DocumentBoundsChanged;
    private EventHandler<DiagramEvent> _ExternalElementsDropped;
    private EventHandler<DiagramEvent> _GainedFocus;
    private EventHandler<DiagramEvent> _InitialLayoutCompleted;
    private EventHandler<DiagramEvent> _InvalidateDraw;
    private EventHandler<DiagramEvent> _LayoutCompleted;
    private EventHandler<DiagramEvent> _LinkDrawn;
    private EventHandler<DiagramEvent> _LinkRelinked;
    private EventHandler<DiagramEvent> _LinkReshaped;
    private EventHandler<DiagramEvent> _LostFocus;
    private EventHandler<DiagramEvent> _Modified;
    private EventHandler<DiagramEvent> _ElementSingleClicked;
    private EventHandler<DiagramEvent> _ElementDoubleClicked;
    private EventHandler<DiagramEvent> _ElementContextClicked;
    private EventHandler<DiagramEvent> _PartCreated;
    private EventHandler<DiagramEvent> _PartResized;
    private EventHandler<DiagramEvent> _PartRotated;
    private EventHandler<DiagramEvent> _SelectionMoved;
    private EventHandler<DiagramEvent> _SelectionCopied;
    private EventHandler<DiagramEvent> _SelectionDeleting;
    private EventHandler<DiagramEvent> _SelectionDeleted;
    private EventHandler<DiagramEvent> _SelectionGrouped;
    private EventHandler<DiagramEvent> _SelectionUngrouped;
    private EventHandler<DiagramEvent> _SubGraphCollapsed;
    private EventHandler<DiagramEvent> _SubGraphExpanded;
    private EventHandler<DiagramEvent> _TextEdited;
    private EventHandler<DiagramEvent> _TreeCollapsed;
    private EventHandler<DiagramEvent> _TreeExpanded;
    private EventHandler<DiagramEvent> _ViewportBoundsChanged;
    private bool _IsTreePathToChildren;
    private CollapsePolicy _TreeCollapsePolicy;
    private bool _IsCollapsingExpanding;
    private CycleMode _ValidCycle;
    private ToolManager _ToolManager;
    private Tool _DefaultTool;
    private Tool _CurrentTool;
    internal string _CurrentCursor;
    internal string _DefaultCursor;
    private Action<InputEvent> _Click;
    private Action<InputEvent> _DoubleClick;
    private Action<InputEvent> _ContextClick;
    private Action<InputEvent> _MouseOver;
    private Action<InputEvent> _MouseHover;
    private Action<InputEvent> _MouseHold;
    private Action<InputEvent> _MouseDragOver;
    private Action<InputEvent> _MouseDrop;
    private bool _HandlesDragDropForTopLevelParts;
    private Action<InputEvent> _MouseEnter;
    private Action<InputEvent> _MouseLeave;
    private IShowHidable _ToolTip;
    private IShowHidable _ContextMenu;
    private bool _MouseOverQueued;
    private CommandHandler _CommandHandler;
    private bool _SkipsUndoManager;
    private bool _SkipsModelSourceBindings;
    private bool _SkipsBoundsUpdates;
    private bool _DelaysLayout;
    private bool _IsUpdatingModel;
    private IModel _Model;
    private bool _WasModified;
    private double _HistoryIndex;
    private bool _IsReadOnly;
    private bool _IsEnabled;
    private bool _AllowClipboard;
    private bool _AllowCopy;
    private bool _AllowDelete;
    private bool _AllowDragOut;
    private bool _AllowDrop;
    private bool _AllowTextEdit;
    private bool _AllowGroup;
    private bool _AllowUngroup;
    private bool _AllowInsert;
    private bool _AllowLink;
    private bool _AllowRelink;
    private bool _AllowMove;
    private bool _AllowReshape;
    private bool _AllowResize;
    private bool _AllowRotate;
    private bool _AllowSelect;
    private bool _AllowUndo;
    private bool _AllowZoom;
    internal bool _IsMouseCaptured;
    internal bool _HasHorizontalScrollbar;
    internal bool _HasVerticalScrollbar;
    private bool _AllowHorizontalScroll;
    private bool _AllowVerticalScroll;
    private double _ScrollHorizontalLineChange;
    private double _ScrollVerticalLineChange;
    internal bool _ScrollBarMoving;
    /// <summary>
    /// Last ScrollViewer offsets in device units. HandleScroll compares them with the viewer, so an
    /// offset that has already been applied does not move Position a second time.
    /// </summary>
    internal double _ScrollTop;
    internal double _ScrollLeft;
    private Margin _Padding;
    internal HashSet<Part> _Selection;
    private int _MaxSelectionCount;
    internal HashSet<Part> _Highlighteds;
    internal bool _InvalidScrollBars;
    internal bool _HasHScroll;
    internal bool _HasVScroll;
    private Layout _Layout;
    private bool _IsInitialLayoutCompleted;
    private PositionArray _Positions;
    internal Rect _ViewportBounds;
    private Size _ViewSize;
    private Rect _DocumentBounds;
    private bool _IsVirtualized;
    private IDictionary<string, Part> _NodeTemplateMap;
    private IDictionary<string, Link> _LinkTemplateMap;
    private IDictionary<string, Group> _GroupTemplateMap;
    private Adornment _NodeSelectionAdornmentTemplate;
    private Adornment _GroupSelectionAdornmentTemplate;
    private Adornment _LinkSelectionAdornmentTemplate;
    private Panel _Grid;
    private bool _GridValid;
    private Point _AutoScrollPoint;
    private bool _IsModified;
    internal Dictionary<string, IDrawingSurface> _Renderers;
    private PartManager _PartManager;
    private double _DefaultScale;
    internal bool _IsAligning;
    internal Transform _Transform;
    internal bool _InvalidDraw;
    internal (double, Point, Rect, Size, Size, bool) _ViewportBoundsChangedInfo;
    internal bool _IsUpdating;
    internal bool _DrawTainted;
    internal List<Layer> _Layers;
    internal Point _Position;
    internal double _Scale;
    /// <summary>
    /// Client size as last measured by GetClientWidth and GetClientHeight. MaybeResize compares
    /// these values, plus the breadth of any visible scroll bar, against fresh measurements to
    /// detect a resize.
    /// </summary>
    internal double _CanvasWidth;
    internal double _CanvasHeight;
    internal object _Canvas;
    internal IDrawingSurface _DrawCollectionCanvas;
    internal IDrawingContext _DrawCollectionCtx;
    internal double? _TempPixelRatio;
    internal double _LastTouchStamp;
    internal Point _LastTouchpt;
    internal double _TouchDoubleClickDelay;
    internal double _OrigScale;
    internal double _StartDist;
    internal GraphObject _CurrentEnterLeaveElement;
    internal double _Opacity;
    private static WeakReference<Diagram> _Last;
    private bool _SuspendedRouting;
    private Link _DraggedLink;
    internal DraggingOptions _DefaultDragOptions;
    /// <summary>
    /// Ring buffer of recent Draw durations in milliseconds. _MovingAvgFrame is the next slot to
    /// overwrite, and _MovingAvg is the mean over the whole array.
    /// </summary>
    private double _MovingAvg;
    private double[] _MovingAvgArray;
    private int _MovingAvgFrame;
    private GraphObject _FocusElement;
    private Point _FocusViewportPoint;
    internal Point _SavedPosition;
    internal bool _UseGroupExternalLinkCache;
    private static bool _Debug;
    private static string _LicenseKey;
    private static Dictionary<System.Reflection.Assembly, string> _LicenseKeysForDLLs;
    private static string _CAN;
    /// <summary>
    /// Set by BeginConstructor to the first calling assembly found past this library's frames and
    /// the framework's frames, or to the last one examined if the stack runs out; stays null if the
    /// walk aborts.
    /// </summary>
    internal System.Reflection.Assembly CreatingAssembly;
    private readonly DiagramLicense _CurrentResult;
    internal static ITextInfo _TextInfo;
    internal static IImageManager _ImageManager;
    /// <summary>
    /// Static, so a single value is shared by every Diagram instance in the process.
    /// </summary>
    internal static ICollection<Part> _ClipboardParts;
    internal static string _ClipboardFormat;
    private static bool _WarnedAboutMakeImageSize;

    internal DiagramControl Control { get; set; }

    public static System.Resources.ResourceManager ResourceManager { get; set; }

    /// <summary>
    /// Resets the shared static state and installs a new ImageManager and TextInfo as the
    /// process-wide image and text services.
    /// </summary>
    static Diagram()
    {
      _Last = null;
      _LicenseKeysForDLLs = new Dictionary<System.Reflection.Assembly, string>();
      _CAN = "";
      _TextInfo = null;
      _ImageManager = null;
      _ClipboardParts = null;
      _ClipboardFormat = "";
      _WarnedAboutMakeImageSize = false;
      if(_ImageManager == null)
      {
        _ImageManager = new ImageManager();
      }

      if(_TextInfo == null)
      {
        _TextInfo = new TextInfo();
      }
    }

    /// <summary>
    /// Walks the current call stack to find the assembly that created this diagram. It first skips
    /// frames whose assembly name is this library's, then skips assemblies that IsWPFAssem classes
    /// as framework, and stores the result in CreatingAssembly. A frame with no method or module
    /// ends the search without setting anything, and any exception is only written as a trace
    /// warning.
    /// </summary>
    private void BeginConstructor()
    {
      try
      {
        var trace = new StackTrace();
        System.Reflection.Assembly assembly = null;
        string name = "GoWpf";
        // frame counts the frames already read; the seeded name forces the first loop to read
        // frame 0, which is this method itself.
        int frame = 0;

        // skip frames belonging to this library
        while(frame < trace.FrameCount && (name == "GoWpf" || name == "Northwoods.GoDiagram.Wpf"))
        {
          assembly = trace.GetFrame(frame++).GetMethod()?.Module.Assembly;
          if(assembly == null) return;
          name = assembly.GetName().Name;
        }

        // skip frames belonging to the framework
        while(frame < trace.FrameCount && IsWPFAssem(name))
        {
          assembly = trace.GetFrame(frame++).GetMethod()?.Module.Assembly;
          if(assembly == null) return;
          name = assembly.GetName().Name;
        }

        if(frame <= trace.FrameCount)
        {
          CreatingAssembly = assembly;
        }
      }
      catch(Exception ex)
      {
        Trace.Warn(ex.ToString());
      }
    }

    private void CompleteConstructor()
    {
    }

    /// <summary>
    /// Starts with no auto-scroll timer, which StartAutoScroll treats as idle.
    /// </summary>
    private void _PlatformInit()
    {
      _AutoScrollTimer = null;
    }

    /// <summary>
    /// Treats an assembly as framework when its simple name starts with System., Microsoft.,
    /// Accessibility or UIAutomationClientsideProviders, or equals mscorlib. A null or empty name
    /// counts as not framework, which ends the second stack walk.
    /// </summary>
    private static bool IsWPFAssem(string name)
    {
      if(name == null || name == "") return false;
      if(name.StartsWith("System.")) return true;
      if(name.StartsWith("Microsoft.")) return true;
      if(name.StartsWith("Accessibility")) return true;
      if(name.StartsWith("UIAutomationClientsideProviders")) return true;
      return name == "mscorlib";
    }

    /// <summary>
    /// Attaches the hosting control; until this runs, the drawing, measuring and input members
    /// return early.
    /// </summary>
    internal void WPFSetup(DiagramControl control)
    {
      Control = control;
    }

    /// <summary>
    /// Names the container by the control's Name, or returns an empty string when there is no
    /// control.
    /// </summary>
    private string GetDiagramContainer()
    {
      if(Control == null) return "";
      return Control.Name;
    }

    /// <summary>
    /// Links a Picture to this diagram in both directions. The picture's ImageElement gains this
    /// diagram in its _Diagrams set, its load status is checked, and the picture is appended to the
    /// _PicturesMap list keyed by Src. The list is created on first use, and a picture already in
    /// it is not added twice. Objects that are not Pictures, and pictures without an element, are
    /// ignored.
    /// </summary>
    internal void RememberPicture(GraphObject g)
    {
      var pic = g as Picture;
      if(pic == null) return;
      ImageElement elt = pic.Element;
      if(elt == null) return;

      if(elt._Diagrams == null)
      {
        elt._Diagrams = new HashSet<Diagram>();
      }

      elt._Diagrams.Add(this);
      pic.CheckLoadStatus();
      string src = elt.Src;
      if(!_PicturesMap.TryGetValue(src, out List<Picture> list))
      {
        _PicturesMap[src] = new List<Picture> { pic };
        return;
      }

      if(list.Contains(pic)) return;
      list.Add(pic);
    }

    /// <summary>
    /// Reverses RememberPicture. The picture leaves its Src list, and only when that list becomes
    /// empty is the map entry removed and this diagram dropped from the element's _Diagrams. While
    /// other pictures with the same Src remain, the element keeps its link to this diagram.
    /// </summary>
    internal void ForgetPicture(GraphObject g)
    {
      var pic = g as Picture;
      if(pic == null) return;
      ImageElement elt = pic.Element;
      if(elt == null) return;

      string src = elt.Src;
      if(_PicturesMap.TryGetValue(src, out List<Picture> list))
      {
        list.Remove(pic);
        if(list.Count == 0)
        {
          _PicturesMap.Remove(src);
          if(elt._Diagrams != null)
          {
            elt._Diagrams.Remove(this);
          }
        }
      }
    }

    public bool IsMouseCaptured
    {
      get { return _IsMouseCaptured; }
      set { _IsMouseCaptured = value; }
    }

    /// <summary>
    /// Stores the primary drawing target. Draw compares the context it is given against this one to
    /// decide how to treat caches and invalid flags.
    /// </summary>
    internal virtual void SetContext(IDrawingContext context)
    {
      _Ctx = context;

      _Canvas = Control;
    }

    /// <summary>
    /// Queues the callback on the control's UI thread instead of running it inline. With no
    /// control, or a dispatcher that has begun shutting down, the callback is dropped.
    /// </summary>
    internal Task RequestFrame(Action callback)
    {
      DiagramControl control = Control;
      if(control == null) return Task.CompletedTask;
      Dispatcher dispatcher = control.Dispatcher;
      if(dispatcher == null || dispatcher.HasShutdownStarted) return Task.CompletedTask;

      // Every frame, animating or not, is queued at Render priority. The returned task is always
      // already complete, so awaiting it never waits for the callback.
      _ = dispatcher.InvokeAsync(callback, DispatcherPriority.Render);
      return Task.CompletedTask;
    }

    /// <summary>
    /// Runs any pending update synchronously through MaybeUpdate; UpdateViewport and the
    /// auto-scroll tick rely on this to repaint within the same step.
    /// </summary>
    internal void Immediate()
    {
      MaybeUpdate();
    }

    public void Focus()
    {
      Control?.Focus();
    }

    /// <summary>
    /// Only drag-and-drop events yield a position here; any other event, or a missing control,
    /// gives the default Point. The position relative to the control is then turned into document
    /// coordinates by TransformMousePoint.
    /// </summary>
    internal Point GetMouse(InputEvent e)
    {
      if(Control == null) return default;

      var args = e.Event as DragEventArgs;
      if(args == null) return default;

      var mp = args.GetPosition(Control);
      return TransformMousePoint(new Point(mp.X, mp.Y));
    }

    /// <summary>
    /// Applies the inverse of the view transform that Draw builds. A fresh transform receives a
    /// copy, so _Transform itself is never inverted, and when _Transform is null the point comes
    /// back unchanged.
    /// </summary>
    internal Point TransformMousePoint(Point pt)
    {
      var tempxform = new Transform();
      if(_Transform != null)
      {
        tempxform.Multiply(_Transform);
      }

      return tempxform.InvertedTransformPoint(pt);
    }

    /// <summary>
    /// Starts a WPF drag-and-drop with a DataObject that carries a marker string and the current
    /// Selection, allowing copy or move. DragDrop.DoDragDrop blocks until the drop ends, so the
    /// tool captured beforehand is cancelled afterwards if it is still active. Nothing starts when
    /// there is no control or no native input event.
    /// </summary>
    internal void DoDragDrop()
    {
      if(Control == null) return;

      var data = new DataObject();
      data.SetData("GoWpf", "gowpf-custom-dnd");
      data.SetData("Selection", Selection);
       
      if (LastInput.Event == null) return;
      var tool = CurrentTool;
      DragDropEffects result = DragDrop.DoDragDrop(Control, data, DragDropEffects.Copy | DragDropEffects.Move);
      if (tool.IsActive)
      {
        tool.DoCancel();
      }
    }

    /// <summary>
    /// Re-measures DPI and client size unconditionally and validates the canvas size at once.
    /// MaybeResize uses this path until the initial layout has completed.
    /// </summary>
    internal void ImmediateResize()
    {
      _DeviceScale = ComputeDeviceScale();
      _CanvasWidth = GetClientWidth();
      _CanvasHeight = GetClientHeight();
      _InvalidCanvasSize = true;
      ValidateCanvasSize();
    }

    /// <summary>
    /// Detects a change in client size or DPI after the initial layout and queues the matching
    /// work: scroll invalidation, a redraw, and a re-layout for viewport-sized layouts.
    /// </summary>
    internal void MaybeResize()
    {
      if(!IsInitialLayoutCompleted) { ImmediateResize(); return; }

      double oldPxR = _PixelRatio;
      double oldDevS = _DeviceScale;
      _PixelRatio = ComputePixelRatio();
      _DeviceScale = ComputeDeviceScale();
      double width = GetClientWidth();
      double height = GetClientHeight();

      // A zero width or height is ignored, leaving the previous canvas size in place.
      if(width == 0 || height ==0) return;
      
      if(!_ScrollBarBreadthSet)
      {
        SetScrollWidth();
      }

      // The comparison adds the breadth of each visible scroll bar to the stored canvas size. For
      // example, a viewer 600 wide with a 17-wide vertical bar and _CanvasWidth 583 counts as
      // unchanged.
      double sbar = _HasVScroll ? _ScrollBarBreadth : 0;
      double sbarH = _HasHScroll ? _ScrollBarBreadth : 0;
      // A change in DPI or pixel ratio marks the canvas size invalid even when the client size is
      // the same.
      if(_PixelRatio != oldPxR || _DeviceScale != oldDevS)
      {
        _InvalidCanvasSize = true;
        RequestUpdate(false);
      }
       
      if(width != _CanvasWidth + sbar || height != _CanvasHeight + sbarH) // queue up a redraw
      {
        InvalidateScroll();

        _InvalidDraw = true; // so we know when it's time to actually do the drawing
        Layout layout = Layout;
        // Only a layout that depends on viewport size is re-run, and only when AutoScale is None.
        if(layout != null && layout.IsViewportSized && AutoScale == AutoScale.None)
        {
          _DoNonRealtimeLayouts = true;
          layout.InvalidateLayout();
        }

        if(!_IsUpdating)
        {
          RequestUpdate(false);
        }
      }
    }

    /// <summary>
    /// Uses the system vertical scroll bar width as the breadth of both bars; MaybeResize and
    /// SetScrollInfo also subtract it for a horizontal bar.
    /// </summary>
    [Undocumented]
    public void SetScrollWidth()
    {
      _ScrollBarBreadth=SystemParameters.VerticalScrollBarWidth;
      _ScrollBarBreadthSet=true;
    }

    /// <summary>
    /// By default returns the current ratio, so MaybeResize sees no change unless an override
    /// supplies a different value.
    /// </summary>
    [Undocumented]
    public virtual double ComputePixelRatio()
    {
      return _PixelRatio;
    }

    /// <summary>
    /// Reads the control's horizontal DPI scale, for example 1.5 at 144 DPI. A NaN, infinite or
    /// non-positive value falls back to 1, and with no control the previous value is kept.
    /// </summary>
    internal double ComputeDeviceScale()
    {
      if (Control == null) return _DeviceScale;
      // not currently dependent on the document scale!
      DpiScale result = VisualTreeHelper.GetDpi(Control);
      double dpiX = result.DpiScaleX;
      if(!Util.IsFinite(dpiX) || !(dpiX > 0)) return 1;
      return dpiX;
    }

    internal void UpdateViewport(Rect oldv, Rect newv)
    {
      // meanwhile, make sure anything currently seen is updated during the same animation frame:
      Immediate();
    }

    /// <summary>
    /// Reports the viewer's visible size, its extent as ClientWidth and ClientHeight, and its
    /// offsets; returns a default ScrollInfo when there is no viewer.
    /// </summary>
    internal ScrollInfo GetScrollInfo()
    {
      if(Control?._ScrollViewer == null) return default;

      ScrollViewer viewer = Control._ScrollViewer;
      return new ScrollInfo
      {
        Width = viewer.ActualWidth,
        Height = viewer.ActualHeight,
        ClientWidth = viewer.ExtentWidth,
        ClientHeight = viewer.ExtentHeight,
        Left = viewer.HorizontalOffset,
        Top = viewer.VerticalOffset
      };
    }

    /// <summary>
    /// Sizes the wrapper canvas to the larger of the scaled document and the viewer area minus any
    /// visible bars. For example, a document 400 wide at scale 2, in a viewer 600 wide with a
    /// 17-wide bar, gives max(800, 583) = 800.
    /// </summary>
    internal void SetScrollInfo(ScrollInfo scrollInfo)
    {
      if(Control == null) return;

      if(Control._ScrollViewer == null || Control._Canvas == null) return;
      Control._WrapperCanvas.Width = Math.Max(DocumentBounds.Width * Scale, Control._ScrollViewer.ActualWidth - (_HasVScroll ? _ScrollBarBreadth : 0));
      Control._WrapperCanvas.Height = Math.Max(DocumentBounds.Height * Scale, Control._ScrollViewer.ActualHeight - (_HasHScroll ? _ScrollBarBreadth : 0));
     
      Control._UpdateSKElementViewport();
      // The viewer is remeasured synchronously so that the new extent is in place before the
      // offsets are applied.
      Control._ScrollViewer.InvalidateMeasure();
      Control._ScrollViewer.UpdateLayout();
      Control._ScrollViewer.ScrollToVerticalOffset(scrollInfo.Top);
      Control._ScrollViewer.ScrollToHorizontalOffset(scrollInfo.Left);
      // With these offsets stored, HandleScroll's first branch leaves Position alone when
      // ScrollChanged reports the same values.
      _ScrollTop = scrollInfo.Top;
      _ScrollLeft = scrollInfo.Left;
    }

    /// <summary>
    /// Prefers the ScrollViewer's measured width; otherwise uses the control width minus its left
    /// and right borders, and returns 0 when neither has a size.
    /// </summary>
    internal double GetClientWidth()
    {
      if(Control != null)
      {
        if(Control._ScrollViewer != null && Control._ScrollViewer.ActualWidth > 0)
        {
          return Control._ScrollViewer.ActualWidth;
        }
        else if(Control.ActualWidth > 0)
        {
          return Control.ActualWidth - Control.BorderThickness.Left - Control.BorderThickness.Right;
        }
      }

      return 0;
    }

    /// <summary>
    /// Same fallback order as GetClientWidth, subtracting the top and bottom borders instead.
    /// </summary>
    internal double GetClientHeight()
    {
      if(Control != null)
      {
        if(Control._ScrollViewer != null && Control._ScrollViewer.ActualHeight > 0)
        {
          return Control._ScrollViewer.ActualHeight;
        }
        else if(Control.ActualHeight > 0)
        {
          return Control.ActualHeight - Control.BorderThickness.Top - Control.BorderThickness.Bottom;
        }
      }

      return 0;
    }

    internal bool UpdateScroll()
    {
      return UpdateScrollCore();
    }

    /// <summary>
    /// Turns a ScrollViewer scroll into a new diagram Position. _ScrollBarMoving is raised while
    /// this runs, and on both exit paths it and _InvalidScrollBars are cleared.
    /// </summary>
    internal void HandleScroll(object sender, ScrollChangedEventArgs e)
    {
      if(!(sender is ScrollViewer sv)) return;

      _ScrollBarMoving = true;

      Rect db = DocumentBounds;
      Rect vb = ViewportBounds;
      Margin mar = ScrollMargin;

      // The scrollable area is the document bounds grown by ScrollMargin, in document units.
      double left = db.X - mar.Left;
      double top = db.Y - mar.Top;
      double docWidth = db.Width+ mar.Left + mar.Right;
      double docHeight = db.Height + mar.Top + mar.Bottom;
      double right = db.Right + mar.Right;
      double bottom = db.Bottom + mar.Bottom;

      double vbx = vb.X;
      double vby = vb.Y;
      double vw = vb.Width;
      double vh = vb.Height;
      double vr = vb.Right;
      double vbot = vb.Bottom;

      double s = Scale;

      // When the viewport is smaller than the scrollable area in either direction, offsets map
      // linearly: the device offset divided by Scale, plus the area's left or top. For example,
      // left -20, scale 2 and HorizontalOffset 100 give X = 50 - 20 = 30.
      if(vw < docWidth || vh < docHeight)
      {
        var pos = new Point(Position.X, Position.Y);
        if(AllowHorizontalScroll && e.HorizontalChange != 0 && _ScrollLeft != sv.HorizontalOffset)
        {
          pos.X = sv.HorizontalOffset / s + left;
          _ScrollLeft = sv.HorizontalOffset;
        }

        if(AllowVerticalScroll && e.VerticalChange != 0 && _ScrollTop != sv.VerticalOffset)
        {
          pos.Y = sv.VerticalOffset / s + top;
          _ScrollTop = sv.VerticalOffset;
        }

        Position = pos;
        _ScrollBarMoving = false;
        _InvalidScrollBars = false;
        return;
      }

      // Otherwise the scrollable area fits, and Position moves only when the area extends past the
      // viewport on that side.
      if(AllowHorizontalScroll && e.HorizontalChange != 0)
      {
        if(left < vbx)
        {
          var pos = new Point(sv.HorizontalOffset + left, Position.Y);
          Position = pos;
        }

        if(right > vr)
        {
          // gap is the viewer width not counted in _CanvasWidth.
          double gap = sv.ActualWidth - _CanvasWidth;
          var pos = new Point(-gap + sv.HorizontalOffset - _CanvasWidth / s + right, Position.Y);
          Position = pos;
        }
      }

      if(AllowVerticalScroll && e.VerticalChange != 0)
      {
        if(top < vby)
        {
          var pos = new Point(Position.X, sv.VerticalOffset + top); 
          Position = pos;
        }

        if(bottom > vbot)
        {
          double gap = sv.ActualHeight- _CanvasHeight;
          var pos = new Point(Position.X, -gap + sv.VerticalOffset - _CanvasHeight / s + bottom);
          Position = pos;
        }
      }

      // The viewport may have moved, so the set of elements in view is marked stale.
      InvalidateViewportElements();
      _ScrollBarMoving = false;
      _InvalidScrollBars = false;
    }

    /// <summary>
    /// An empty string selects the default cursor. Before a canvas exists the value is discarded
    /// rather than remembered; otherwise it is converted to a WPF Cursor and applied to the
    /// control.
    /// </summary>
    public string CurrentCursor
    {
      get { return _CurrentCursor; }
      set
      {
        if(value == "")
        {
          value = _DefaultCursor;
        }

        if(_CurrentCursor != value)
        {
          if(_Canvas == null) return;
          _CurrentCursor = value;
          Cursor wcur = StringToCursor(value);

          if(Control != null)
          {
            Control.Cursor = wcur;
          }
        }
      }
    }

    /// <summary>
    /// Runs auto-scroll as a chain of one-shot ticks. Each tick stops and discards the timer, moves
    /// Position toward _AutoScrollPoint, replays a mouse move at the new document point, grows
    /// DocumentBounds, redraws immediately and starts a new timer. The chain ends when a tick finds
    /// no native input event or a position that no longer changes, and a call while a timer exists
    /// does nothing.
    /// </summary>
    internal virtual void StartAutoScroll()
    {
      if(_AutoScrollTimer != null) return;

      _AutoScrollTimer = new DispatcherTimer();
      _AutoScrollTimer.Tick += (s, e) =>
      {
        if(this._AutoScrollTimer != null && this._AutoScrollTimer.IsEnabled)
        { 
          this.StopAutoScroll();
          if (this.LastInput.Event == null) { return;  }
          var newpos = this.ComputeAutoScrollPosition(this._AutoScrollPoint);
          if (!newpos.EqualsApprox(this.Position)) {
            this.Position = newpos;
            this.LastInput.DocumentPoint = this.TransformViewToDoc(this._AutoScrollPoint);
            this.DoMouseMove();
            // Union only grows DocumentBounds, so the bounds computed after each step are added
            // without dropping earlier ones.
            this._InvalidDocBounds = true;
            this.DocumentBounds = this.DocumentBounds.Union(this.ComputeBounds());
            this._InvalidDraw = true;
            this.Immediate();
            this.StartAutoScroll();
          }
        }
      };

      // The interval is read when the timer is created, so a change to _AutoScrollInterval applies
      // from the next restart.
      _AutoScrollTimer.Interval = _AutoScrollInterval;

      _AutoScrollTimer.Start();
    }

    /// <summary>
    /// Setting the timer to null lets StartAutoScroll create a new one; a tick that finds the timer
    /// missing or disabled returns without acting.
    /// </summary>
    [Undocumented]
    public virtual void StopAutoScroll()
    {
      if(_AutoScrollTimer == null) return;

      if(_AutoScrollTimer.IsEnabled)
      {
        _AutoScrollTimer.Stop();
      }

      _AutoScrollTimer = null;
    }

    /// <summary>
    /// Paints every layer into ctx and marshals to the control's UI thread when called from another
    /// thread. Nothing is drawn while an animation is pending, or while one is animating without
    /// ticking. For the primary context it also skips the frame when nothing is invalid, no
    /// exclusion set is given and no animation is running. A different context has its cache
    /// cleared and viewport elements invalidated before and after drawing, and only the primary
    /// context resets the invalid flags.
    /// </summary>
    internal virtual void Draw(IDrawingContext ctx, HashSet<Part> exclusion = null)
    {
      if(Control == null) return;
      if(!Control.CheckAccess())
      {
        Control.Dispatcher.BeginInvoke(new Action<IDrawingContext,HashSet<Part>>(Draw), ctx, exclusion);
        return;
      }
      // Returns without drawing while the SkiaSharp context has no _Recorder.
      if((ctx as ContextSkiaSharp)._Recorder == null) return;
        
      var animMgr = AnimationManager;
        
      if (animMgr._PendingAnimation) return;

      if (animMgr.IsAnimating && !animMgr.IsTicking) return;

      DateTime start = DateTime.Now;
      ValidateCanvasSize();

      bool usingOtherContext = ctx != _Ctx;

      var layers = _Layers;
      int num = layers.Count;
      SetInView(layers, num, this, ViewportBounds);

      if(usingOtherContext)
      {
        ctx.ClearContextCache(true);
        InvalidateViewportElements();
      }
      else if(!_InvalidDraw && exclusion == null && !animMgr.IsAnimating)
      {
        // it should stay this way!
        return;
      }

      // Begin drawing the primary layers
      ctx.BeginDraw();

      var pos = _SnappedPosition;
      double zoom = _Scale;
      var xform = _Transform;
      // The view transform is rebuilt every frame: scale by _Scale, then translate by the negated
      // snapped position, skipping either step when it would be the identity.
      xform.Reset();
      if(zoom != 1)
      {
        xform.Scale(zoom);
      }

      if(pos.X != 0 || pos.Y != 0)
      {
        xform.Translate(-pos.X, -pos.Y);
      }

      double pixelRatio = _PixelRatio;
      // The clear uses only the pixel-ratio transform, so the area cleared is _CanvasWidth by
      // _CanvasHeight whatever the zoom or position.
      ctx.SetTransform(pixelRatio, 0, 0, pixelRatio, 0, 0);
      ctx.ClearRect(0, 0, _CanvasWidth, _CanvasHeight);

      if(_Opacity != 1)
      {
        ctx.GlobalAlpha = _Opacity;
      }

      CommitRenderingHints(ctx);

      Action<Layer> draw;
      if(exclusion != null)
      {
        draw = lay => lay.DrawExclusion(ctx, this, exclusion);
      }
      else
      {
        draw = lay=> lay.Draw(ctx, this, true);
      }

      num = layers.Count;
      for(int i = 0; i < num; i++)
      {
        var layer = layers[i];
        // The transform is reset for each layer, so any change a layer makes while drawing does
        // not carry into the next one.
        ctx.SetTransform(pixelRatio,  0,  0, pixelRatio,  0, 0);
        ctx.Transform(xform.M11,  xform.M12,  xform.M21,  xform.M22, xform.Dx, xform.Dy);
        ctx.CommitTransform();
        draw(layer);
      }

      if (usingOtherContext) {
        ctx.ClearContextCache(true);
        this.InvalidateViewportElements();
      } else {
        this._InvalidViewportElements = false;
        this._InvalidDraw = false;
      }

      TimeSpan duration = DateTime.Now - start;

      // Frames drawn under a temporary pixel ratio are left out of the timing average. With a
      // 10-slot array, durations fill slots 0 to 9 and then wrap, and the mean always divides by
      // the full length.
      if(!_TempPixelRatio.HasValue)
      {
        _MovingAvgArray[_MovingAvgFrame] = duration.TotalMilliseconds;
        _MovingAvgFrame = (_MovingAvgFrame + 1) % _MovingAvgArray.Length;
        double total = 0;
        for(int i = 0; i < _MovingAvgArray.Length; i++)
        {
          total += _MovingAvgArray[i];
        }

        _MovingAvg = total / _MovingAvgArray.Length; // compute average
      }

      // Reset alpha
      if(_Opacity != 1)
      {
        ctx.GlobalAlpha = 1;
      }

      _CurrentResult.Dispose(ctx);

      ctx.EndDraw();
  
      Control.Refresh() ;
    }

    internal void EnableTempPixelRatio()
    {
    }

    internal void DisableTempPixelRatio(bool redraw)
    {
    }

    /// <summary>
    /// Decodes the base64 text from MakeImageData into a BitmapImage. OnLoad caching reads the
    /// whole stream during EndInit, so the MemoryStream can be disposed afterwards, and Freeze
    /// makes the bitmap usable from other threads.
    /// </summary>
    public BitmapSource MakeImage(ImageDataProperties properties = null)
    {
      using (MemoryStream ms = new MemoryStream(Convert.FromBase64String(MakeImageData(properties))))
      {
        BitmapImage result = new BitmapImage();
        result.BeginInit();
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.StreamSource = ms;
        result.EndInit();
        result.Freeze();
        return result;
      }
    }

    /// <summary>
    /// A null properties value becomes a default ImageDataProperties; the string format with no
    /// path makes DrawData return the image as base64 text, which is how MakeImage decodes it.
    /// </summary>
    public string MakeImageData(ImageDataProperties properties = null)
    {
      if(properties == null) properties = new ImageDataProperties();
      return DrawData(properties, "string", null);
    }

    /// <summary>
    /// Writes the diagram to path in the svg format through DrawData, using default properties when
    /// none are given.
    /// </summary>
    [Undocumented]
    public void MakeSvg(string path, ImageDataProperties properties = null)
    {
      if(properties == null) properties = new ImageDataProperties();
      DrawData(properties, "svg", path);
    }

    /// <summary>
    /// Same as MakeSvg but with the pdf format.
    /// </summary>
    [Undocumented]
    public void MakePdf(string path, ImageDataProperties properties = null)
    {
      if(properties == null) properties = new ImageDataProperties();
      DrawData(properties, "pdf", path);
    }
  }
}
