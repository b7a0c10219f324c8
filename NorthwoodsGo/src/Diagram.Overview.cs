using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Controls;
using System.Windows;
using System.Diagnostics;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using Northwoods.Go.Layouts;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
    public partial class Diagram : IDiagram, IHasContextMenu, IHasToolTip
    {
        internal sealed class DefaultLayer
        {
            public DefaultLayer() { }

            internal const string S1 = "Northwoods.Go.Diagram.LicenseKey has not yet been set; running with an evaluation license.";
            internal const string S2 = "Component assembly has been modified ";
            internal const string S3 = "{0:X}";
            internal const string S4 = "Invalid Diagram.LicenseKey value: ";
            internal const string S10 = "\nLicensed component does not match current component:";
            internal const string S11 = "\nLicensed version does not match current version:";
            internal const string S12 = "\nLicensed application name does not match current application name:";
            internal const string S13 = "\nLicensed assembly name does not match creating assembly name:";
            internal const string S14 = "evaluation";
            internal const string S15 = "\nNorthwoods.Go license error:\n";
            internal const string S16 = "\nSee GoDiagram intro for details.";
            internal const string SNL = "\n";
            internal const string SDOT = ".";
            internal const string SSBO = "[";
            internal const string SSBC = "]";
            internal const string SSP = " ";
            internal const char CEQ = '=';
            internal const char CDOT = '.';
            internal const char CCOM = ',';
            internal const char CVB = '|';
        }

        private partial class DiagramLicense
        {
            internal void Dispose(IDrawingContext ctx)
            {
                if (byte.Parse(_Stroke.Split(',')[2].TrimEnd(')')) % 8 < 4)
                {
                    // Reset to the identity matrix so the notice lands at fixed pixel offsets from
                    // the top-left corner, whatever transform the diagram used before.
                    ctx.SetTransform(1, 0, 0, 1, 0, 0);
                    ctx.CommitTransform();
                    ctx.TextAlign = TextAlign.Start;
                    ctx.FillStyle = _Stroke;
                    ctx.Font = _Font;
                    ctx.FillText("GoDiagram " + VersionName + " evaluation", 10, 10);
                    ctx.FillText("Copyright (c) Northwoods Software", 10, 20);
                    ctx.FillText("Not for distribution or production use", 10, 30);
                    ctx.FillText("vendor.example", 10, 40);
                }
            }
        }
    }

    /// <summary>
    /// A Overview provides a miniature description of a Diagram
    ///  in another Diagram. This class only has properties and methods relevant
    ///  to being an observer of another Diagram, the Overview.Observed.
    /// </summary>
    /// <remarks>
    /// <para>
    /// By default, the Box is a rectangle that represents the viewport bounds
    ///  of the observed Diagram.
    /// </para>
    /// <para>
    /// On the other hand, you can provide an Overview with a different Box part.
    /// </para>
    /// </remarks>
    public class Overview : Diagram
    {
        private SkiaSharp.SKPicture _ObservedContentPicture;
        private Northwoods.Go.Wpf.ContextSkiaSharp _ObservedContentCtx;
        private double _CachedContentWidth;
        private double _CachedContentHeight;

        private bool _DrawsTemporaryLayers = true;
        private bool _DrawsGrid = true;
        internal override void Draw(IDrawingContext ctx, HashSet<Part>? exclusion = null)
        {
            // This runs before the _InvalidDraw check, so the Box's adornments stay current even
            // on passes that draw nothing.
            Box.ValidateAdornments();
            // The early returns below leave _InvalidDraw set, so a later pass tries again once
            // there is an observed Diagram, its animation has ended and its initial layout is
            // done.
            if (!_InvalidDraw) return;
            var diagram = Observed;
            if (diagram == null) return;
            if (diagram.AnimationManager.DefaultAnimation.IsAnimating) return;
            if (!diagram.IsInitialLayoutCompleted) return;

            ValidateCanvasSize();
            // The cached picture is recorded again when the observed content was invalidated, when
            // none exists yet, or when the canvas size differs from the size it was recorded at.
            if (_ObservedContentInvalid || _ObservedContentPicture == null ||
                _CachedContentWidth != _CanvasWidth || _CachedContentHeight != _CanvasHeight)
            {
                RecordObservedContent();
            }

            // Clearing and drawing the picture happen under the identity transform, because the
            // picture already holds the observed content with the Overview's scale and position
            // applied.
            ctx.BeginDraw();
            ctx.ClearContextCache(true);
            ctx.SetTransform(1, 0, 0, 1, 0, 0);
            ctx.ClearRect(0, 0, _CanvasWidth, _CanvasHeight);
            if (_ObservedContentPicture != null)
            {
                // Only a ContextSkiaSharp can replay the picture; other contexts show just this
                // Overview's own layers.
                if (ctx is Northwoods.Go.Wpf.ContextSkiaSharp cs)
                    cs.Canvas.DrawPicture(_ObservedContentPicture);
            }

            // The transform is applied after the picture so the Overview's own layers, including
            // the Box, are drawn in document coordinates over the shrunken content.
            ApplyObservedTransform(ctx);
            foreach (var layer in _Layers)
                layer.Draw(ctx, this, true);
            ctx.EndDraw();
            Control.Refresh();
            // Both flags are cleared only after EndDraw and Refresh, so an early return above
            // never marks the canvas as current.
            _InvalidViewportElements = false;  // no more viewport element changes
            _InvalidDraw = false;  // redraw Canvas only if it no longer correctly depicts the diagram
        }

        /// <summary>
        /// Renders the observed Diagram into a reusable context and keeps the result as a picture
        /// that Draw replays until the content or canvas size changes.
        /// </summary>
        private void RecordObservedContent()
        {
            if (_ObservedContentCtx == null)
            {
                _ObservedContentCtx = new Northwoods.Go.Wpf.ContextSkiaSharp(System.Windows.Media.Brushes.Transparent);
            }
            // Resized on every recording so the picture always matches the current canvas size.
            _ObservedContentCtx.Resize(_CanvasWidth, _CanvasHeight, _CanvasWidth, _CanvasHeight);
            _ObservedContentCtx.BeginDrawNoClear();
            _ObservedContentCtx.ClearContextCache(true);
            _ObservedContentCtx.SetTransform(1, 0, 0, 1, 0, 0);
            DrawObserved(_ObservedContentCtx);
            _ObservedContentCtx.EndDraw();
            // The new picture is stored before the old one is disposed, so _ObservedContentPicture
            // never refers to a disposed picture.
            var old = _ObservedContentPicture;
            _ObservedContentPicture = _ObservedContentCtx._Picture;
            old?.Dispose();
            _CachedContentWidth = _CanvasWidth;
            _CachedContentHeight = _CanvasHeight;
            _ObservedContentInvalid = false;
        }

        /// <summary>
        /// Rebuilds the shared _Transform from scratch: scale first, then translate by the negated
        /// Position, with each step skipped when it would do nothing.
        /// </summary>
        private void ApplyObservedTransform(IDrawingContext ctx)
        {
            var m2 = _Transform;
            m2.Reset();
            if (Scale != 1) m2.Scale(Scale);
            if (Position.X != 0 || Position.Y != 0) m2.Translate(-Position.X, -Position.Y);
            ctx.Transform(m2.M11, m2.M12, m2.M21, m2.M22, m2.Dx, m2.Dy);
            ctx.CommitTransform();
        }
        /// <summary>
        /// Starts true so the first Draw records the observed content.
        /// </summary>
        internal bool _ObservedContentInvalid = true;


        private void DrawObserved(IDrawingContext ctx)
        {
            var observed = Observed;
            if (observed == null) return;
            var showsTempLayers = DrawsTemporaryLayers;
            // The grid is drawn only when temporary layers are drawn too.
            var showsGrid = DrawsGrid && showsTempLayers;
            var grid = observed.Grid;
            if (showsGrid && grid != null && grid.Visible &&
                !double.IsNaN(grid.Width) &&
                !double.IsNaN(grid.Height))
            {
                // The union covers both this Overview's viewport and the observed viewport, so the
                // grid extends over everything visible in either.
                var box = ViewportBounds;
                box = box.Union(observed.ViewportBounds);  // include what is visible everywhere
                observed._UpdateBackgroundGrid(box);
                // Called after the grid is updated so its parts are valid before they are drawn.
                observed.ValidateParts();
            }
            ApplyObservedTransform(ctx);
            // get the masking viewport
            var portbox = ViewportBounds;
            foreach (var layer in observed.Layers)
                layer.DrawForOverview(ctx, portbox, this, showsTempLayers, showsGrid);
        }


        public Overview()
        {
            // Animation is off, so scale and position changes take effect at once instead of being
            // animated.
            AnimationManager.IsEnabled = false;  // scale and scrollPosition correct for the overview right from the start
            // Stays true until the end of the constructor, so OnViewportBoundsChanged ignores the
            // viewport changes made during setup.
            _IsAligning = true;


            _HasHorizontalScrollbar = false;  // no scrolling at all for Overview
            _HasVerticalScrollbar = false;

            // disable shadows for this Diagram
            SetRenderingHint("drawShadows", false);


            // Set up a default Box, which is a Part
            var b =

            new Part { 

                Selectable = true,
                SelectionAdorned = false,
                SelectionElementName = "BOXSHAPE", LocationElementName = "BOXSHAPE", ResizeElementName = "BOXSHAPE", 
                Cursor = "move" }
            .Add(new Shape { Stroke = "magenta", StrokeWidth = 2, Fill = "transparent", Name = "BOXSHAPE" });  // Name needed to find it via NamedElement
            // The Box is added to the Overview only when an observed Diagram is bound.
            _Box = b;




            AllowCopy = false;
            AllowDelete = false;
            AllowResize = false;
            AllowRotate = false;
            AllowSelect = true;
            AutoScrollRegion = new Margin(0, 0, 0, 0);
            _Position = new Point(0, 0);

            // A redraw triggered by the observed Diagram waits this long, so a burst of changes
            // there leads to one Overview redraw.
            _UpdateDelay = TimeSpan.FromMilliseconds(100);  // delay before starting a redraw on the observed Diagram -- do less frequently

            // disallow users from performing any tool behaviors (including moving or resizing the Box)
            ToolManager.ReplaceStandardTool("Dragging", new OverviewDraggingTool(), ToolManager.MouseMoveTools);

            // clicking just centers the observed diagram on that spot
            Click = (InputEvent e) =>
            {
                // Centres the observed viewport on the clicked point. With an 800x600 viewport and
                // a click at (1000, 500), Position becomes (600, 200).
                var observed = Observed;
                if (observed == null) return;
                var vb = observed.ViewportBounds;
                var doc = LastInput.DocumentPoint;
                observed.Position = new Point(doc.X - vb.Width / 2, doc.Y - vb.Height / 2);
            };

            // catch events from the observed Diagram

            // observed diagram may have changed the whole layout (e.g. auto layout); update Box now
            ObservedPanelViewportBoundsChanged = (Object sender, DiagramEvent e) =>
            {
                InvalidateDocumentBounds();
                UpdateBox();
            };
            ObservedPanelDocumentBoundsChanged = (Object sender, DiagramEvent e) =>
            {
                if (Observed == null) return;
                // we need to redraw the content and update its scroll bounds
                _ObservedContentInvalid = true;  // observed content no longer valid; needs to be re-rendered to Skia picture
                InvalidateDocumentBounds();
                InvalidateDraw();  // do it immediately since it's not going to change often
            };
            ObservedPanelInvalidateDraw = (Object sender, DiagramEvent e) =>
            {
                // The content is marked stale at once even when the redraw itself is delayed.
                _ObservedContentInvalid = true;  // observed diagram invalidated draw usually because of a content change
                if (UpdateDelay <= TimeSpan.Zero)
                {
                    InvalidateDraw();
                }
                else if (!_IsDelayed)
                {
                    // begin "delayed" update with a SetTimeout
                    _IsDelayed = true;
                    Util.SetTimeout(Redraw, UpdateDelay, this);
                }
            };
            // observed diagram may have changed the whole layout (e.g. auto layout); update Box now
            ObservedPanelAnimationFinished = (Object sender, DiagramEvent e) =>
            {
                if (Observed == null) return;
                UpdateBox();
            };

            this.AutoScale = Northwoods.Go.AutoScale.Uniform;



            // From here on, viewport changes update the Box and raise ViewportBoundsChanged.
            _IsAligning = false;
        }

        private TimeSpan _UpdateDelay;
        private bool _IsDelayed;
        internal override void SetContext(IDrawingContext context)
        {
            base.SetContext(context);
        }

        [Undocumented]
        public override double ComputePixelRatio()
        {
            // The Overview always draws at a pixel ratio of 1, whatever the display reports.
            return 1;
        }

        [Undocumented]
        public override void Redraw()
        {
            // Clearing the flag here lets a later DrawInvalidated from the observed Diagram start
            // a new delayed update.
            if (_IsDelayed && UpdateDelay > TimeSpan.Zero)
            {
                _IsDelayed = false;
            }
            base.Redraw();
        }

        private Diagram? _Observed;


        /// <summary>
        /// Gets or sets the diagram that this Overview shows.
        /// </summary>
        public Diagram? Observed
        {
            get => _Observed;
            set
            {
                var old = _Observed;
                if (value is Northwoods.Go.Overview)
                    Trace.ArgumentError("value", "Overview.Observed Diagram may not be an Overview itself: " + value);
                // The old Diagram is unbound before the field changes, so its handlers are removed
                // from the Diagram they were added to.
                if (old != value)
                {
                    // stop observing the old diagram
                    UnbindFromDiagram(old);
                    // make the value the observed diagram
                    _Observed = value;  // set this._Observed
                    _ObservedContentInvalid = true;  // force re-render of the observed content
                    // start observing the new diagram
                    BindToDiagram(value);
                    // fix the Box to have a size and location to represent the observed diagram
                    InvalidateDocumentBounds();  // our own source geometry baseline
                    // With nothing to observe, the canvas is cleared under the identity transform
                    // so no stale content stays visible.
                    if (value == null)
                    {
                        // explicitly reset the Overview since there's no diagram to observe
                        var canvas = _Canvas;
                        var ctx = _Ctx;
                        if (canvas != null && ctx != null)
                        {
                            ctx.SetTransform(1, 0, 0, 1, 0, 0);
                            ctx.ClearRect(0, 0, _CanvasWidth, _CanvasHeight);
                        }
                    }
                    else
                    {
                        // The handler is called directly with a null event, which it never reads,
                        // to mark the content stale and start a redraw.
                        ObservedPanelInvalidateDraw(this, null);  // refresh the observed content
                        UpdateBox();  // refresh size of Box
                        InvalidateDraw();  // redraw immediately
                    }
                    RaiseChanged("Observed", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="Part"/> shown in the Overview interactively for manipulation.
        /// </summary>
        /// <remarks>
        /// <para>
        /// The default value is a simple Part.
        /// </para>
        /// <para>
        /// Clicking in the viewport of an Overview centers the observed Diagram on wherever the user clicked.
        /// </para>
        /// </remarks>
        private Part _Box;
        private System.EventHandler<DiagramEvent> ObservedPanelViewportBoundsChanged;
        private System.EventHandler<DiagramEvent> ObservedPanelDocumentBoundsChanged;
        private System.EventHandler<DiagramEvent> ObservedPanelInvalidateDraw;
        private System.EventHandler<DiagramEvent> ObservedPanelAnimationFinished;
        public Part Box
        {
            get => _Box;
            set
            {
                var old = _Box;
                if (old != value)
                {
                    _Box = value;
                    // The old Box is removed before the new one is added, and the new one is then
                    // sized to the observed viewport.
                    Remove(old);  // calls Part.Unbind to display 'free' Part
                    Add(_Box);  // calls Part.Bind
                    UpdateBox();
                    RaiseChanged("Box", old, value);
                }
            }
        }

        /// <summary>
        /// Determines whether the temporary layers of the <see cref="Observed"/> Diagram are drawn in this Overview.
        /// </summary>
        /// <remarks>
        /// The default value is true.
        /// </remarks>
        public bool DrawsTemporaryLayers
        {
            get => _DrawsTemporaryLayers;
            set
            {
                if (_DrawsTemporaryLayers != value)
                {
                    _DrawsTemporaryLayers = value;
                    _ObservedContentInvalid = true;
                    Redraw();
                }
            }
        }

        /// <summary>
        /// Determines whether the grid of the <see cref="Observed"/> Diagram is drawn in this Overview.
        /// </summary>
        /// <remarks>
        /// The default value is true.
        /// This is ignored if <see cref="DrawsTemporaryLayers"/> is false.
        /// </remarks>
        [Undocumented]
        public bool DrawsGrid
        {
            get => _DrawsGrid;
            set
            {
                if (_DrawsGrid != value)
                {
                    _DrawsGrid = value;
                    _ObservedContentInvalid = true;
                    Redraw();
                }
            }
        }

        /// <summary>
        /// Gets or sets amount of time to delay an update after the observed Diagram raises a DrawInvalidated event.
        /// </summary>
        /// <remarks>
        /// The default value is 0.1 seconds.
        /// </remarks>
        [Undocumented]
        public TimeSpan UpdateDelay
        {
            get => _UpdateDelay;
            set
            {
                // Negative delays are clamped to zero, which makes every observed invalidation
                // redraw immediately.
                if (value < TimeSpan.Zero) value = System.TimeSpan.Zero;
                if (_UpdateDelay != value)
                {
                    _UpdateDelay = value;
                }
            }
        }

        private void BindToDiagram(Diagram diagram)
        {
            if (diagram == null) return;
            diagram.ViewportBoundsChanged += ObservedPanelViewportBoundsChanged;
            diagram.DocumentBoundsChanged += ObservedPanelDocumentBoundsChanged;
            diagram.DrawInvalidated += ObservedPanelInvalidateDraw;
            diagram.AnimationFinished += ObservedPanelAnimationFinished;
            // The Box is added on every bind because UnbindFromDiagram removes it.
            Add(Box);  // will call Part.Bind
            UpdateBox();  // sets Box size and location to match viewport boundary of diagram
        }

        private void UnbindFromDiagram(Diagram? diagram)
        {
            // After this returns, the old Diagram's events no longer reach this Overview.
            if (diagram == null) return;
            Remove(Box);  // call Part.Unbind to display 'free' Part
            diagram.ViewportBoundsChanged -= ObservedPanelViewportBoundsChanged;
            diagram.DocumentBoundsChanged -= ObservedPanelDocumentBoundsChanged;
            diagram.DrawInvalidated -= ObservedPanelInvalidateDraw;
            diagram.AnimationFinished -= ObservedPanelAnimationFinished;
        }

        /// <summary>
        /// Update the position and size of this.Box to match the viewport of the observed Diagram.
        /// </summary>
        private void UpdateBox()
        {
            var part = Box;
            if (part == null) return;
            var observed = _Observed;
            if (observed == null) return;
            // Any Box change forces a full redraw on the next Draw.
            _InvalidDraw = true;  // redraw this everything now!
            var vb = observed.ViewportBounds;

            var el = part.SelectionElement;
            el.DesiredSize = new Size(vb.Width, vb.Height);
            // The stroke width is divided by the scale so the outline stays 2 pixels on screen. At
            // Scale 0.25 it is 8 document units wide and the location moves back by 4, so the
            // stroke is centred on the viewport edge.
            var w = 2 / Scale;
            if (el is Shape shape) shape.StrokeWidth = w;
            part.Location = new Point(vb.X - w / 2, vb.Y - w / 2);
            // auto-select this Box so that user can move it without dragging first onto this Overview.Canvas
            part.IsSelected = true;
        }

        [Undocumented]
        public override Rect ComputeBounds()
        {
            var observed = Observed;
            // With no observed Diagram the bounds are an empty rectangle at the origin.
            if (observed == null) return new Rect(0, 0, 0, 0);
            // note that either the documentBounds or the viewportBounds may be empty
            var r = observed.DocumentBounds.Union(observed.ViewportBounds);
            return r;
        }

        private protected override void InvalidateViewport(Rect oldv, Rect newv)
        {
            // If a redraw is already pending, no second update request is made.
            if (_InvalidDraw)
                return;
            _InvalidDraw = true;
            RequestUpdate(false);
        }

        private protected override void OnViewportBoundsChanged(Rect oldvbounds, Rect newvbounds, double oldscale, bool isScroll = false)
        {
            // Changes made while aligning, such as during construction, are ignored and raise no
            // event.
            if (_IsAligning) return;  // ignore any changes while "aligning" diagrams
            InvalidateViewportElements();
            InvalidateDraw();
            InvalidateScroll();
            InvalidateDocumentBounds();
            UpdateBox();

            _ViewportBoundsChangedInfo.Item1 = oldscale;
            _ViewportBoundsChangedInfo.Item2.X = oldvbounds.X;
            _ViewportBoundsChangedInfo.Item2.Y = oldvbounds.Y;
            _ViewportBoundsChangedInfo.Item3 = oldvbounds;
            _ViewportBoundsChangedInfo.Item6 = isScroll;
            RaiseViewportBoundsChanged(_ViewportBoundsChangedInfo, oldvbounds);
        }
    }
}
