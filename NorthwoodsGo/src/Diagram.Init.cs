/*
 * Renders diagram content to an image and builds, resets and tears down a Diagram. DrawData works
 * out the image size, scale and top-left document point from ImageDataProperties. It then calls
 * one of three generators, which draw through DrawForeign into an off-screen SkiaSharp context and
 * emit base 64 PNG text, an SVG file or a PDF file. The constructor and Reset share _Init,
 * _SetupLayers and the default Layout, running them with _IsAligning and _SkipsUndoManager raised.
 * A static weak reference remembers the last constructed diagram, and low-level input calls are
 * forwarded to whichever tool is current.
 */
#nullable disable

using System;
using System.Diagnostics;
using System.Reflection;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Threading;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Wpf;
using Northwoods.Go.Tools;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using SkiaSharp;
using System.Windows.Input.Manipulations;
using System.Windows.Interop;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media.Animation;

#pragma warning disable format

namespace Northwoods.Go {
  public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip {

    /// <summary>
    /// Generate the image as a base 64 string, or write it to a file for SVG and PDF.
    /// </summary>
    /// <param name="properties">The image options</param>
    /// <param name="type">"svg", "pdf", or any other value for a base 64 PNG string</param>
    /// <param name="path">The file to write for SVG and PDF</param>
    /// <returns>Base 64 string, or null when a file was written</returns>
    internal string DrawData(ImageDataProperties properties, string type, string path = null) {
      // Stops animation and forces a full update before anything is measured, so DocumentBounds,
      // part bounds and canvas size reflect settled positions.
      this.AnimationManager.StopAnimation();
      this.DoUpdate(true);

      // sizeAdjusted means the default cap was filled in because no MaxSize was given; it is used
      // only to decide whether to warn later.
      bool sizeAdjusted = false;
      var size = properties.Size; // final size of the base64 image
      var scale = properties.Scale;
      var maxsz = properties.MaxSize;
      if (maxsz == null) {
        sizeAdjusted = true;
        // Vector output gets an unbounded cap, while raster output is capped at 4000 by 4000.
        maxsz = (type == "svg" || type == "pdf") ? new(double.PositiveInfinity, double.PositiveInfinity) : new Size(4000, 4000);
      }
      var pos = properties.Position;
      var parts = properties.Parts;
      var pad = properties.Padding;
      var bg = properties.Background;
      var showTemporary = properties.ShowTemporary;
      // When ShowGrid is unset, it follows ShowTemporary.
      var showGrid = properties.ShowGrid ?? showTemporary;
      // A size with both dimensions NaN counts as no size at all. A size with only one NaN
      // dimension is kept, and the missing dimension is derived from the scale below.
      if (size != null && ((Size)size).Width.IsNaN() && ((Size)size).Height.IsNaN()) size = null; // undefined size

      // make sure padding is not negative
      pad.Left = Math.Max(pad.Left, 0);
      pad.Right = Math.Max(pad.Right, 0);
      pad.Top = Math.Max(pad.Top, 0);
      pad.Bottom = Math.Max(pad.Bottom, 0);

      // common case:
      // handle MakeImage() and MakeImage({ size: ..., maxSize: ..., background: ..., type:... }) or anything that results in using all Diagram contents unscaled
      if (size == null && scale == null && parts == null && pos == null) {
        // The common case images exactly what the view shows, using the current _Scale and
        // _Position. Padding is added around the canvas size, or around ViewSize when there is no
        // drawing context. For example, 5 of padding per side on a 500 by 500 canvas gives a 510
        // by 510 image. maxsz plays no part in this branch.
        var w  = Math.Ceiling(pad.Left + pad.Right);
        var h = Math.Ceiling(pad.Top + pad.Bottom);
        if (_Ctx != null) {
          w  += _CanvasWidth;
          h += _CanvasHeight;
        } else {
          w  += ViewSize.Width;
          h += ViewSize.Height;
        }

        // PDF and SVG are written to path and return null; any other type returns the PNG as base
        // 64.
        switch (type) {
        case "pdf":
          this.GeneratePdf(path, (int)w, (int)h, pad, _Scale, _Position, parts, bg, showTemporary, showGrid);
          return null;
        case "svg":
          this.GenerateSvg(path, (int)w, (int)h, pad, _Scale, _Position, parts, bg, showTemporary, showGrid);
          return null;
        default:
          return this.GenerateBase64String((int)w, (int)h, pad, _Scale, _Position, parts, bg, showTemporary, showGrid);
        }
      }

      // Outside the common case, the scale falls back to _DefaultScale. The region starts from
      // DocumentBounds with the diagram's own _Padding removed, so the caller's padding takes its
      // place.
      double newscale = _DefaultScale;

      // MakeImage({ scale: num })
      Rect b = this.DocumentBounds;
      b = b.Deflate(_Padding);
      // With temporary parts shown, the region grows to cover each visible part on a visible
      // temporary layer that counts toward document bounds. Parts whose bounds are not real
      // numbers are skipped.
      if (showTemporary) {
        foreach (Layer layer in _Layers) {
          if (layer.Visible && layer.IsTemporary) {
            foreach (Part p in layer._Parts) {
              if (p.IsInDocumentBounds && p.IsVisible()) {
                var ab = p.ActualBounds;
                if (ab.IsReal()) {
                  b = b.Union(ab);
                }
              }
            }
          }
        }
      }
      // position is the document point that maps to the image's top-left corner, inside any
      // padding.
      Point position = new Point(b.X, b.Y);
      // MakeImage({ parts: coll })
      if (parts != null) {
        // reset bounding rectangle
        Rect rect = default(Rect);
        bool first = true;
        foreach (Part p in parts) {
          Layer lay = p.Layer;
          // IsVisibleObject includes layer visible checks
          // except in the case of temporary layers when showTemporary is set
          if (lay == null || lay.Visible) {
            // Parts with no layer always pass; parts on temporary layers pass only when
            // showTemporary is set.
            if (lay == null || showTemporary || !lay.IsTemporary) {
              if (p.IsVisible()) {
                var ar = p.ActualBounds;
                if (ar.IsReal()) {
                  if (first) {
                    first = false;
                    rect = ar;
                  } else {
                    rect = rect.Union(ar);
                  }
                }
              }
            }
          }
        }
        b.Width = rect.Width;
        b.Height = rect.Height;
        position.X = rect.X;
        position.Y = rect.Y;
      }
      // An explicit real position overrides the computed one. If no scale was given, the scale is
      // pinned to the default, so the size-less path below takes the plain scale branch instead of
      // fitting to the max size.
      if (pos != null) {
        Point pt = (Point)pos;
        if (pt.IsReal()) {
          position = pt;
          if (scale == null)
            scale = newscale;
        }
      }
      // Padding totals in image pixels. They are taken out of a requested size and added back
      // after scaling, so padding is never scaled.
      var padWidth = pad.Left + pad.Right;
      var padHeight = pad.Top + pad.Bottom;

      // constrain scale and size
      double sizeW = 0;
      double sizeH = 0;
      // A requested size includes padding, so padding is subtracted and the result clamped at
      // zero. Non-finite dimensions are left as they are. For example, 300 by 200 with 10 per side
      // becomes 280 by 180.
      if (size != null) {
        Size sz = (Size)size;
        sizeW = sz.Width;
        sizeH = sz.Height;
        if (Util.IsFinite(sizeW)) sizeW = Math.Max(0, sizeW - padWidth);
        if (Util.IsFinite(sizeH)) sizeH = Math.Max(0, sizeH - padHeight);
      }
      double width;
      double height;
      if (size != null) {
        Size sz = (Size)size;
        // With both size and scale, a NaN scale becomes the default scale. A fully real size is
        // used as is; otherwise the missing dimension is the region's extent times the scale.
        if (scale != null) {
          var sc = (double)scale;
          if (sc.IsNaN())
            scale = sc = newscale;
          if (sz.IsReal()) {
            width = sizeW;
            height = sizeH;
          } else if (sizeH.IsNaN()) {
            width = sizeW;
            height = b.Height * sc;
          } else {
            width = b.Width * sc;
            height = sizeH;
          }
        } else {
          // Without a scale, the scale is fitted to the size. For example, a 400 by 100 region in
          // 280 by 180 gives min(0.7, 1.8) = 0.7, and the image stays 280 by 180 with the content
          // not filling the height. If only one dimension is given, the scale fits that one.
          if (((Size)size).IsReal()) {
            scale = Math.Min(sizeW/b.Width, sizeH/b.Height);
            width  = sizeW;
            height = sizeH;
          } else if (sizeH.IsNaN()) {
            scale = sizeW/b.Width;
            width = sizeW;
            height = b.Height * (double)scale;
          } else { // so just use the given sizeH
            scale = sizeH/b.Height;
            width = b.Width * (double)scale;
            height = sizeH;
          }
        }
      } else if (scale != null) {
        var sc = (double)scale;
        // A NaN scale with a real max size means "fit within max". The scale is the smaller ratio
        // of max minus padding to region size. If that exceeds the default scale, the default is
        // used at the region's own size. For example, 1000 by 500 within 4000 by 4000 gives min(4,
        // 8) = 4, so the scale is 1 and the size is 1000 by 500. When the max size is used
        // instead, padding added below is trimmed off again by the max-size clamp.
        if (double.IsNaN(sc) && maxsz != null) {
          var mx = (Size)maxsz;
          if (mx.IsReal()) {
            scale = Math.Min((mx.Width-padWidth)/b.Width, (mx.Height-padHeight)/b.Height);
            if (scale > newscale) {
              scale = newscale;
              width  = b.Width;
              height = b.Height;
            } else {
              width  = mx.Width;
              height = mx.Height;
            }
          } else {
            width  = b.Width * sc;
            height = b.Height * sc;
          }
        } else {
          width  = b.Width * sc;
          height = b.Height * sc;
        }
      } else {
        // With no size and no scale, the region is drawn at the default scale and natural size.
        scale  = newscale;
        width  = b.Width;
        height = b.Height;
      }
      // Padding is added back in pixels after scaling.
      width  += padWidth;
      height += padHeight;

      // constrain computed result to given max size dimensions
      if (maxsz != null) {
        Size maxRaw = (Size)maxsz;
        double maxWidth  = maxRaw.Width;
        double maxHeight = maxRaw.Height;
        // The warning fires only when the default cap applied and was exceeded. Setting
        // _WarnedAboutMakeImageSize stops it from repeating, and it is only emitted when Debug is
        // on.
        if (sizeAdjusted && !_WarnedAboutMakeImageSize && Debug) {
          if (width > maxWidth || height > maxHeight) {
            Trace.Warn("Diagram.MakeImage(data): Diagram width or height is larger than the default max size. ("
              + Math.Ceiling(width) + "x" + Math.Ceiling(height) + " vs 4000x4000) Consider increasing the max size.");
            _WarnedAboutMakeImageSize = true;
          }
        }
        // A NaN max dimension falls back to 4000, and an infinite one imposes no limit. Clamping
        // only shrinks the image; scale is left as computed, so content beyond the clamp is cut
        // off rather than shrunk.
        if (maxWidth.IsNaN()) maxWidth = 4000;
        if (maxHeight.IsNaN()) maxHeight = 4000;
        if (Util.IsFinite(maxWidth)) width = Math.Min(width, maxWidth);
        if (Util.IsFinite(maxHeight)) height = Math.Min(height, maxHeight);
      }

      // Keep image size integral so maxSize checks work.
      width  = Math.Ceiling(width);
      height = Math.Ceiling(height);

      // width and height were already rounded up, so the int casts drop nothing.
      switch (type) {
      case "pdf":
        this.GeneratePdf(path, (int)width, (int)height, pad, (double)scale, position, parts, bg, showTemporary, showGrid);
        return null;
      case "svg":
        this.GenerateSvg(path, (int)width, (int)height, pad, (double)scale, position, parts, bg, showTemporary, showGrid);
        return null;
      default:
        return this.GenerateBase64String((int)width, (int)height, pad, (double)scale, position, parts, bg, showTemporary, showGrid);
      }
    }

    ///<summary>Draws the diagram's contents and encodes them as a base 64 PNG string.</summary>
    ///<param name="w">The pixel width of the image.</param>
    ///<param name="h">The pixel height of the image.</param>
    ///<param name="padding">The margin around the drawn contents.</param>
    ///<param name="scale">The zoom-scale factor.</param>
    ///<param name="position">A point in document coordinates that corresponds to the top-left corner of the image.</param>
    ///<param name="parts">The parts to draw, or null for all of them.</param>
    ///<param name="background">The background brush, or null for a transparent background.</param>
    ///<param name="showTemporary">If <c>true</c>, include temporary parts.</param>
    ///<param name="showGrid">If <c>true</c>, show the Grid, if any.</param>
    ///<returns>The base 64 encoded image.</returns>
#pragma warning restore format
    private string GenerateBase64String(int w, int h, Margin padding, double scale, Point position, IEnumerable<Part> parts, string background, bool showTemporary, bool showGrid) {
      // Draws into a recording SkiaSharp context with a transparent brush. _DrawTainted is false
      // only during DrawForeign and is set back to true, its value from _Init. The recorded
      // picture is then replayed onto a raster surface sized from the context's own Width and
      // Height, after clearing to the context's back color. The snapshot is encoded with
      // SkiaSharp's default encoding, PNG, and converted to base 64.
      ContextSkiaSharp ctx = new(Brushes.Transparent);
      _DrawTainted = false;
      DrawForeign(ctx, padding, new(w,h), scale, position, parts, background, showTemporary, showGrid);
      _DrawTainted = true;
      using var surface = SKSurface.Create(new SKImageInfo(ctx.Width, ctx.Height));
      var can = surface.Canvas;
      can.Clear(ctx._BackColor);
      can.DrawPicture(ctx._Picture);
      using var image = surface!.Snapshot();
      using var data = image.Encode();
      return System.Convert.ToBase64String(data.ToArray());
    }

#pragma warning disable format
    private void GenerateSvg(string path, int w, int h, Margin padding, double scale, Point position, IEnumerable<Part> parts, string background, bool showTemporary, bool showGrid) {
      // Same drawing sequence as the PNG path, but through the SVG context; the markup held in its
      // _XDocument is then saved to path.
      ContextSkiaSharpSvg ctx = new(Brushes.Transparent);
      _DrawTainted = false;
      DrawForeign(ctx, padding, new(w,h), scale, position, parts, background, showTemporary, showGrid);
      _DrawTainted = true;
      ctx._XDocument.Save(path);
    }
#pragma warning restore format

#pragma warning disable format
    private void GeneratePdf(string path, int w, int h, Margin padding, double scale, Point position, IEnumerable<Part> parts, string background, bool showTemporary, bool showGrid) {
      // Records the drawing exactly as the PNG path does, then replays the picture onto a single
      // PDF page instead of a raster surface.
      ContextSkiaSharp ctx = new(Brushes.Transparent);
      _DrawTainted = false;
      DrawForeign(ctx, padding, new(w,h), scale, position, parts, background, showTemporary, showGrid);
      _DrawTainted = true;
      // One PDF page of w by h. EndPage must come before Close for the page to be written. The
      // document owns the file stream; disposing it on return closes both and completes the file.
      using var document = SKDocument.CreatePdf(path);
      var canvas = document.BeginPage(w,h);
      canvas.Clear(ctx._BackColor);
      canvas.DrawPicture(ctx._Picture);
      document.EndPage();
      document.Close();
    }
#pragma warning restore format

    /// <summary>
    /// Set to an empty set by _Init.
    /// </summary>
    private HashSet<Part> _LoadedRouteLinks { get; set; }

    /// <summary>
    /// The default templates are also stored under the empty-string key of their template maps by
    /// _SetupTemplates.
    /// </summary>
    internal Node _DefaultNodeTemplate { get; set; }
    internal Link _DefaultLinkTemplate { get; set; }
    internal bool _UpdateQueued { get; set; }
    internal Group _DefaultGroupTemplate { get; set; }
    /// <summary>
    /// Reset to empty by _Init. Along with _PicturesToInvalidate, it is emptied on Clear and
    /// ClearAllParts through _ForgetAllPictures.
    /// </summary>
    internal Dictionary<string, List<Picture>> _PicturesMap { get; set; }

    internal List<Picture> _PicturesToInvalidate { get; set; }
    internal bool _AnyLayoutInvalid { get; set; }
    internal HashSet<Group> _TopLevelGroups { get; set; }
    internal bool _InvalidDocBounds { get; set; }
    internal bool _InvalidViewportElements { get; set; }
    internal HashSet<LinkBundle> _InvalidLinkBundles { get; set; }
    internal bool _IsDrawingForeign { get; set; }
    /// <summary>
    /// Cleared by ClearAllParts together with _InvalidParts and _TopLevelGroups.
    /// </summary>
    internal Dictionary<Link, Rect> _DelayedGeometries { get; set; }

    internal bool _IsRTL { get; set; }
    /// <summary>
    /// _PixelRatio, _DeviceScale and _MinDrawingLength all start at 1 in _Init.
    /// </summary>
    internal double _PixelRatio { get; set; }
    internal double _DeviceScale { get; set; }
    internal double _MinDrawingLength { get; set; }

    internal bool _IsTouchOngoing { get; set; }

    /// <summary>
    /// When non-null, DrawData sizes the common-case image from the canvas dimensions; when null,
    /// it uses ViewSize. Cleanup sets it back to null.
    /// </summary>
    internal IDrawingContext _Ctx { get; set; }
    /// <summary>
    /// These initializers are repeated in _Init, so Reset restores the same values.
    /// </summary>
    private Size _AvoidanceCellSize = new(8, 8);  // manager.avoidablespace.cellsize = new Go.Size(8, 8)
    private double _AvoidanceLimit = 999; // manager.avoidablespace.limit = 999
    internal bool IsMouseOverDiagram { get; set; }
    /// <summary>
    /// _Init sets PreviousInput to a fresh InputEvent bound to this diagram, as it does FirstInput
    /// and LastInput.
    /// </summary>
    internal InputEvent PreviousInput { get; set; }
    internal int LastTouchCount { get; set; }
    internal bool TapHeld { get; set; }

    public Diagram() {
      this.BeginConstructor();
      // Becomes the diagram returned by GetLastDiagram until another is constructed or this one is
      // cleaned up.
      RememberDiagram(this);

      this._IsAligning = true; // suppress computations before setting of initial model data
      // A DiagramLicense is created only while _CurrentResult is null. Any exception from it is
      // caught, leaving _CurrentResult null.
      if (_CurrentResult == null) {
        try {
          _CurrentResult = new DiagramLicense(this);
        } catch (Exception) {
          _CurrentResult = null;
        }
      }
      // The canvas starts at 500 by 500; _Init does not touch these fields.
      _CanvasWidth = 0d;
      _CanvasHeight = 0d;
      _Canvas = null;
      _Ctx = null;
      _PartManager = null;
      _Model = null;
      this._CanvasWidth = 500d;
      this._CanvasHeight = 500d;

      // _Init runs before the model is assigned, so the managers, tools, templates and collections
      // it creates already exist when the model is set.
      this._Init();
      this.Model = ReadOnlyModel.Instance;
      this._SkipsUndoManager = true; // skip undo manager checks in CommitTransaction for this transaction
      this._SetupLayers();
      // The Layout is set while undo checks are skipped, and skipping is turned off right after.
      this.Layout = new Layout();
      this._SkipsUndoManager = false;
      this._DrawCollectionCanvas = null;
      this._DrawCollectionCtx = null;
      // Construction ends unmodified, and _IsAligning is lowered only after everything is set up.
      this._IsModified = false;
      this._IsAligning = false;
      this.CompleteConstructor();
    }

    /// <summary>
    /// Returns nearly every field to its starting value; both the constructor and Reset depend on
    /// it. A new field whose starting value matters must be set here, or Reset will not restore it.
    /// Steps that depend on earlier ones come last: templates, then managers and tools, then
    /// _PlatformInit.
    /// </summary>
    private void _Init() {
      // init var
      _AnimationManager = new AnimationManager(){ Diagram = this };
      _ScrollBarBreadth = 17;
      _ScrollBarBreadthSet = false;
      _IsRTL = false;
      _RtlScrollType = "default";
      _Layers = new List<Layer>();
      _Renderers = new Dictionary<string, IDrawingSurface>();
      _RenderingHints = null;
      // The fields are nulled first and then rebuilt by their Reset methods.
      ResetRenderingHints();
      _InputOptions = null;
      ResetInputOptions();
      _Opacity = 1;
      _Position = new Northwoods.Go.Point(Double.NaN, Double.NaN);
      _SavedPosition = new Northwoods.Go.Point(Double.NaN, Double.NaN);
      _Scale = 1;
      _DefaultScale = 1;
      _InitialPosition = new Northwoods.Go.Point(Double.NaN, Double.NaN);
      _InitialScale = Double.NaN;
      _MinScale = 0.0001;
      _MaxScale = 100;
      _Transform = new Transform();
      _ZoomPoint = new Go.Point(double.NaN, double.NaN);
      _FixedBounds = new Go.Rect(double.NaN, double.NaN, double.NaN, double.NaN);
      _ScrollMargin = new Margin(0, 0, 0, 0);
      _ScrollMode = ScrollMode.Document;
      _ScrollsPageOnFocus = false;
      _PositionComputation = null;
      _ScaleComputation = null;
      _AutoScale = AutoScale.None;
      _ContentAlignment = Spot.Default;
      _InitialAutoScale = AutoScale.None;
      _InitialContentAlignment = Spot.Default;
      _InitialDocumentSpot = Spot.None;
      _InitialViewportSpot = Spot.None;
      _InvalidDraw = true;
      _InvalidCanvasSize = false;
      _InvalidParts = new HashSet<Part>();
      _DelayedGeometries = new Dictionary<Link, Rect>();
      _DrawTainted = true;
      _AutoScrollInterval = TimeSpan.FromMilliseconds(250);
      _AutoScrollRegion = new Margin(16, 16, 16, 16);
      _UpdateQueued = false;
      _DoNonRealtimeLayouts = false;
      _FirstUpdate = true;
      FirstInput = new InputEvent(){ Diagram = this };
      PreviousInput = new InputEvent(){ Diagram = this };
      LastInput = new InputEvent(){ Diagram = this };
      _ChangedEvent = null;
      _ModelChangedEvent = null;
      TapHeld = false;
      _ResetEventHandlers();
      _TopLevelGroups = new HashSet<Group>();
      _IsTreePathToChildren = true;
      _TreeCollapsePolicy = CollapsePolicy.TreeParent;
      _IsCollapsingExpanding = false;
      _ValidCycle = CycleMode.All;
      _ToolManager = null;
      _DefaultTool = null;
      _CurrentTool = null;
      _CurrentCursor = "auto";
      _DefaultCursor = "auto";
      _Click = null;
      _DoubleClick = null;
      _ContextClick = null;
      _MouseOver = null;
      _MouseHover = null;
      _MouseHold = null;
      _MouseDragOver = null;
      _MouseDrop = null;
      _HandlesDragDropForTopLevelParts = false;
      _MouseEnter = null;
      _MouseLeave = null;
      _ToolTip = null;
      _ContextMenu = null;
      _MouseOverQueued = false;
      _CommandHandler = null;
      _SkipsUndoManager = false;
      _SkipsModelSourceBindings = false;
      _SkipsBoundsUpdates = false;
      _DelaysLayout = false;
      _IsUpdatingModel = true;
      _IsUpdating = false;
      _IsDrawingForeign = false;
      _WasModified = true;
      _HistoryIndex = -2;
      _PicturesMap = new Dictionary<string, List<Picture>>();
      _PicturesToInvalidate = new List<Picture>();
      _IsReadOnly = false;
      _IsEnabled = true;
      _AllowClipboard = true;
      _AllowCopy = true;
      _AllowDelete = true;
      _AllowDragOut = false;
      _AllowDrop = true;
      _AllowTextEdit = true;
      _AllowGroup = true;
      _AllowUngroup = true;
      _AllowInsert = true;
      _AllowLink = true;
      _AllowRelink = true;
      _AllowMove = true;
      _AllowReshape = true;
      _AllowResize = true;
      _AllowRotate = true;
      _AllowSelect = true;
      _AllowUndo = true;
      _AllowZoom = true;
      _IsMouseCaptured = false;
      IsMouseOverDiagram = false;
      _HasHorizontalScrollbar = true;
      _HasVerticalScrollbar = true;
      _AllowHorizontalScroll = true;
      _AllowVerticalScroll = true;
      _ScrollHorizontalLineChange = 16;
      _ScrollVerticalLineChange = 16;
      _ScrollBarMoving = false;
      _ScrollTop = 0d;
      _ScrollLeft = 0d;
      _Padding = new Margin(5.0);
      _Selection = new HashSet<Part>();
      _MaxSelectionCount = 999999999;
      _Highlighteds = new HashSet<Part>();
      _InvalidDocBounds = true;
      _InvalidScrollBars = true;
      _InvalidViewportElements = true;
      _HasHScroll = false;
      _HasVScroll = false;
      _Layout = null;
      _AnyLayoutInvalid = true;
      _IsInitialLayoutCompleted = false;
      _LoadedRouteLinks = new HashSet<Part>();
      _InvalidLinkBundles = new HashSet<LinkBundle>();
      _Positions = null;
      _AvoidanceCellSize = new(8, 8);
      _AvoidanceLimit = 999;
      // ModelData
      _OrigScale = 1;
      _StartDist = 0;
      _ViewportBoundsChangedInfo = (1, new Point(), new Rect(), new(), new(), false);
      _ViewportBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
      _ViewSize = new Northwoods.Go.Size(double.NaN, double.NaN);
      _DocumentBounds = new Rect(double.NaN, double.NaN, double.NaN, double.NaN);
      _IsVirtualized = false;
      // Templates
      _NodeTemplateMap = null;
      _GroupTemplateMap = null;
      _LinkTemplateMap = null;
      _DefaultNodeTemplate = null;
      _DefaultGroupTemplate = null;
      _DefaultLinkTemplate = null;
      _NodeSelectionAdornmentTemplate = null;
      _GroupSelectionAdornmentTemplate = null;
      _LinkSelectionAdornmentTemplate = null;
      _SetupTemplates();
      // Other
      _Grid = null;
      _GridValid = false;
      _CurrentEnterLeaveElement = null;
      PartManager = new PartManager();
      ToolManager = new ToolManager();
		// Standard tools are registered before the ToolManager becomes both DefaultTool and
		// CurrentTool, so input forwarded by the Do* methods reaches it first.
		ToolManager.InitializeStandardTools();
      DefaultTool = ToolManager;
      CurrentTool = DefaultTool;
      _DraggedLink = null;
      _DefaultDragOptions = new DraggingOptions();
      OldFromPort = null;
      OldToPort = null;
      _SuspendedRouting = false;
      CommandHandler = new CommandHandler();
      _FocusElement = null;
      _FocusViewportPoint = new Point(double.NaN, double.NaN);
      _UseGroupExternalLinkCache = false;
      _PixelRatio = 1;
      _TempPixelRatio = null;
      _DeviceScale = 1;
      _MinDrawingLength = 1;
      _MovingAvg = 0;
      // Five slots back the moving average that AvgSpf reports.
      _MovingAvgArray = new double[5];
      _MovingAvgFrame = 0;
      LastTouchCount = 1;
      _LastTouchStamp = 0;
      _LastTouchpt = new Point();
      _TouchDoubleClickDelay = 500;
      _AutoScrollPoint = new Point();
      _IsTouchOngoing = false;
      // Platform setup runs last, after all shared state exists.
      _PlatformInit();
    }

    internal void Cleanup() {
      // The static last-diagram reference is dropped only if it still points at this diagram.
      if (GetLastDiagram() == this) {
        RememberDiagram(null);
      }
      _Ctx = null;
      _Canvas = null;
      StopAutoScroll();
      // clear command stack singleton
      var manager = ReadOnlyModel.Instance.UndoManager;
      manager.Clear();
      if (_Model != null) { // clear change event listeners
        if (_ModelChangedEvent != null) {
          // Each handler added through _ModelChangedEvent is removed individually from the model's
          // Changed event, followed by the diagram's own handler.
          foreach (var method in _ModelChangedEvent.GetInvocationList()) {
            _Model.Changed -= (EventHandler<ChangedEvent>)method;
          }
        }
        _Model.Changed -= _ModelChangedHandler;
      }
    }

    public static string LicenseKey {
      get { return _LicenseKey; }
      // Only a changed value does anything. The stored key has all whitespace removed, and
      // replacing an existing key logs a warning.
      set {
        if (_LicenseKey != value) {
          string oldvalue = _LicenseKey;
          _LicenseKey = Regex.Replace(value, @"\s", "");  // remove all white space from the key, just in case the user inserted any whitespace
          if (oldvalue != null) {
            Trace.Warn("Caution: resetting Diagram.LicenseKey from:" + "\n  " + oldvalue + "\n  to:\n  " + _LicenseKey);
          }
          // _CAN stores the calling assembly's simple name, the text before the first comma of
          // FullName. For example, "Shop.App, Culture=neutral, ..." gives "Shop.App".
          string cn = Assembly.GetCallingAssembly().FullName;
          _CAN = cn.Substring(0, cn.IndexOf(','));
        }
      }
    }

    /// <summary>
    /// Set the license key, when required by an implementation's library, on behalf of the main application.
    /// </summary>
    public static string LicenseKeyForDLL(string key) {
      // Stores the whitespace-free key under the calling assembly and returns the cleaned key.
      key = Regex.Replace(key, @"\s", "");  // remove all white space from the key, just in case the user inserted any whitespace
      _LicenseKeysForDLLs.Add(Assembly.GetCallingAssembly(), key);
      return key;
    }

    public void Clear() {
      // Clears the model and the shared clipboard before removing parts. It then drops cached
      // pictures and positions, recomputes bounds and requests a redraw. ClearAllParts(false)
      // returns an empty list here, which is discarded.
      AnimationManager.StopAnimation();
      // remember data and selection
      Model.Clear();
      ClearClipboard();
      // delete Parts
      ClearAllParts(false);
      // clear picture cache
      _PicturesToInvalidate.Clear();
      _ForgetAllPictures();
      _Positions = null;
      InvalidateDocumentBounds();
      EnsureBounds();
      InvalidateDraw();
    }

    private List<Part> ClearAllParts(bool keepUnmodeleds) {
      // Selection and highlights are cleared first. Undo recording is suspended while a model
      // exists and restored at the end.
      AnimationManager.StopAnimation(true);
      ClearSelection();
      ClearHighlighteds();
      bool oldskips = SkipsUndoManager;
      if (Model != null) {
        SkipsUndoManager = true;  // Clear() has already cleared the UndoManager/Model
      }
      // The Grid part is taken out before the layers are cleared and put back afterwards. It is
      // then removed from PartManager.Parts, so it is not tracked as a regular part.
      Part grid = null;           // do not delete or save a Grid part
      if (_Grid != null) {
        grid = _Grid.Part;
        if (grid != null) Remove(grid);
      }
      var list = new List<Part>();  // unmodeled parts to keep
      int layercnt = _Layers.Count;
      // Parts with no data, other than the grid, are collected first and removed in a second loop,
      // so the layer collections are not changed while being enumerated.
      if (keepUnmodeleds) {
        for (int i = 0; i < layercnt; i++) {
          foreach (var part in _Layers[i].Parts) {
            if (part != grid && part.Data == null) {
              list.Add(part);
            }
          }
        }
        for (int i = 0; i < list.Count; i++) {
          var part = list[i];
          Remove(part);
        }
      }
      // delete all parts in all layers
      for (int i = 0; i < layercnt; i++) {
        _Layers[i].Clear();
      }
      PartManager.Clear();
      _InvalidParts.Clear();
      _DelayedGeometries.Clear();
      _TopLevelGroups.Clear();
      _CurrentEnterLeaveElement = null;
      _PicturesToInvalidate.Clear();
      _ForgetAllPictures();
      if (grid != null) {
        Add(grid);
        PartManager.Parts.Remove(grid);
      }
      if (Model != null) {
        SkipsUndoManager = oldskips;
      }
      return list; // unmodeled parts, which can be remembered
    }

    private static void ClearClipboard() {
      // These are static fields, so clearing them empties the clipboard for every diagram.
      _ClipboardParts = null;
      _ClipboardFormat = "";
    }

    /// <summary>Completely resets the diagram to the state it had after its initial construction.</summary>
    [Undocumented]
    public virtual void Reset() {
      // Repeats the constructor's setup after Clear. Unlike the constructor, it assigns the model
      // after layers and layout, ends with InvalidateDraw instead of CompleteConstructor, and
      // leaves the canvas size alone.
      this.Clear();
      this._IsAligning = true;          // suppress computations before setting of initial model data
      this._Init();
      this._SkipsUndoManager = true;    // skip undo manager checks in CommitTransaction for this transaction
      this._SetupLayers();
      this.Layout = new Layout();
      this._SkipsUndoManager = false;
      this.Model = ReadOnlyModel.Instance;
      this._IsModified = false;
      this._IsAligning = false;
      this.InvalidateDraw();
    }

    private void _SetupTemplates() {
      // default templates
      this._NodeTemplateMap = new Dictionary<string, Part>();
      Node nt = new Node();
      TextBlock ntt = new TextBlock();
      ntt.Bind("Text", "", ModelHelper.ToString);
      nt.Add(ntt);
      this._DefaultNodeTemplate = nt;
      this._NodeTemplateMap[""] = nt;
      Node comnt = new Node();
      TextBlock comntt = new TextBlock(){ Stroke = "brown" };
      comntt.Bind("Text", "", ModelHelper.ToString);
      comnt.Add(comntt);
      this._NodeTemplateMap["Comment"] = comnt;
      Node lpnt = new Node(){ Selectable = false, Avoidable = false };
      Shape lpntpath = new Shape("Ellipse"){ Fill = "black", Stroke = null, DesiredSize = new Size(3, 3) };
      lpnt.Add(lpntpath);
      this._NodeTemplateMap["LinkLabel"] = lpnt;

      // containers use the "Vertical" PanelLayout and have a simple Rectangle for the background and
      // an ItemPanel surrounded with padding for showing the group's members.
      // In addition the group has a TextBlock for its label.
      this._GroupTemplateMap = new Dictionary<string, Group>();
      // SelectionElementName points selection at GROUPPANEL. That panel stacks a translucent
      // rectangle behind a placeholder padded by 5 on each side, below the bold label.
      Group grp = new(PanelLayoutVertical.Instance)
      {
        SelectionElementName = "GROUPPANEL"
      };
      TextBlock grptxt = new TextBlock();
      grptxt.Font = new Font("Segoe UI", 16, FontWeight.Bold);
      grptxt.Bind("Text", "", ModelHelper.ToString);
      grp.Add(grptxt);
      Panel grppanel = new(PanelLayoutAuto.Instance)
      {
        Name = "GROUPPANEL"
      };
      Shape grppanelshape = new Shape("Rectangle")
      {
        Fill = "rgba(128,128,128,0.2)",
        Stroke = "black"
      };
      grppanel.Add(grppanelshape);
      Placeholder grppanelph = new Placeholder(){ Padding = new Margin(5, 5, 5, 5) };
      grppanel.Add(grppanelph);
      grp.Add(grppanel);
      this._DefaultGroupTemplate = grp;
      this._GroupTemplateMap[""] = grp;

      this._LinkTemplateMap = new Dictionary<string, Link>();

      // The default link has a main path plus a standard arrowhead; the "Comment" link is a brown
      // path with no arrowhead.
      Link lnk = new Link();
      Shape linkPath = new Shape(){ IsPanelMain = true };
      lnk.Add(linkPath);
      Shape linkArrowhead = new Shape()
      {
        ToArrow = "Standard",
        Fill = "black",
        Stroke = null,
        StrokeWidth = 0
      };
      lnk.Add(linkArrowhead);
      this._DefaultLinkTemplate = lnk;
      this._LinkTemplateMap[""] = lnk;

      Link comlnk = new Link() { };
      Shape commentLinkPath = new Shape() { IsPanelMain = true, Stroke = "brown" };
      comlnk.Add(commentLinkPath);
      this._LinkTemplateMap["Comment"] = comlnk;

      Adornment nodeAdnmt = new Adornment(PanelLayoutAuto.Instance);
      Shape nodepht = new Shape(){ Fill = null, Stroke = "dodgerblue", StrokeWidth = 3 };
      nodeAdnmt.Add(nodepht);
      Placeholder npp = new Placeholder(){ Margin = new Margin(1.5) };
      nodeAdnmt.Add(npp);
      this._NodeSelectionAdornmentTemplate = nodeAdnmt;
      // Nodes and groups share one selection adornment instance.
      this._GroupSelectionAdornmentTemplate = nodeAdnmt;

      // PanelLayoutLink makes the link adornment follow the link's path.
      Adornment linkAdnmt = new Adornment(PanelLayoutLink.Instance);
      Shape linkpath = new Shape(){ IsPanelMain = true, Fill = null, Stroke = "dodgerblue", StrokeWidth = 3 };
      linkAdnmt.Add(linkpath);
      this._LinkSelectionAdornmentTemplate = linkAdnmt;
    }

    internal void SetRTL() {
    }

    [Undocumented]
    public override string ToString() {
      return ToString(0);
    }

    [Undocumented]
    private protected virtual string ToString(int details = 0) {
      string? diavid = this.GetDiagramContainer();
      string returnstr = "Diagram \"" + diavid + "\"";
      // Each extra detail level adds one indented line per layer, passing details minus one down
      // to that layer.
      if (details > 0) {
        foreach (Layer lay in this._Layers) {
          returnstr += "\n  " + lay.ToString(details-1);
        }
      }
      return returnstr;
    }

    // static
    private static void RememberDiagram(Diagram? diag) {
      // A weak reference, so the static field does not keep a diagram alive.
      _Last = diag != null ? new WeakReference<Diagram>(diag) : null;
    }

    // static
    internal static Diagram? GetLastDiagram() {
      // Returns null when nothing was remembered or the diagram has been collected.
      if (_Last == null || !_Last.TryGetTarget(out var diag)) {
        return null;
      }
      return diag;
    }

    internal void AddListeners() {
    }

    internal double AvgSpf {
      get { return _MovingAvg; }
    }

    internal void DoMouseMove() {
      // Each input call goes to the current tool, so the same event is handled by whichever tool
      // is active.
      this.CurrentTool.DoMouseMove();
    }

    internal void DoMouseDown() {
      this.CurrentTool.DoMouseDown();
    }

    internal void DoMouseUp() {
      this.CurrentTool.DoMouseUp();
    }

    internal void DoMouseWheel() {
      this.CurrentTool.DoMouseWheel();
    }

    internal void DoKeyDown() {
      this.CurrentTool.DoKeyDown();
    }

    internal void DoKeyUp() {
      this.CurrentTool.DoKeyUp();
    }

    [Undocumented]
    public virtual void DoFocus() {
      this.Focus();
    }
  }
}
