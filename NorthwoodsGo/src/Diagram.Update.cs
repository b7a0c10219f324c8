using System;
using System.Collections.Generic;
using System.Linq;

using Northwoods.Go;
using Northwoods.Go.PanelLayouts;
namespace Northwoods.Go {
// Class Diagram

/// <summary>
/// This represents a Diagram, which holds a model and a view of a network of nodes and links.
/// </summary>
public partial class Diagram : IDiagram, Tools.IHasContextMenu, Tools.IHasToolTip
{
    ///////// Diagram layer methods ///////////

    private void _SetupLayers()
    {
        // Layers are added in ascending index order. The Find methods walk from the last index
        // down, so layers added later are searched first, and Grid is always searched last.
        int i = 0;
        Layer lay = new Layer { Name = "Grid", AllowSelect = false, Pickable=false, IsTemporary=true, IsInDocumentBounds=false };
        this.AddLayerAt(lay, i++);

        lay = new Layer { Name = "ViewportBackground", IsViewportAligned=true, IsTemporary=true, IsInDocumentBounds=false};
        this.AddLayerAt(lay, i++);

        lay = new Layer { Name = "Background" };  // default background layer
        this.AddLayerAt(lay, i++);
        
        lay = new Layer { Name = "" };  // default main layer
        this.AddLayerAt(lay, i++);
        
        lay = new Layer { Name = "Foreground" };  // default foreground layer
        this.AddLayerAt(lay, i++);

        lay = new Layer { Name = "ViewportForeground", IsViewportAligned=true, IsTemporary=true, IsInDocumentBounds=false };
        this.AddLayerAt(lay, i++);

        // Temporary layers are skipped by the NoTemp finders. Layers with IsInDocumentBounds=false
        // are skipped by ComputeBoundsNoValidate.
        lay = new Layer { Name = "Adornment", IsTemporary=true, IsInDocumentBounds=false };
        this.AddLayerAt(lay, i++);

        // This layer is temporary, yet its Parts still count toward the document bounds.
        lay = new Layer { Name = "Tool", IsTemporary=true, IsInDocumentBounds=true };
        this.AddLayerAt(lay, i++);
    }

    /// <summary>
    /// Create the background grid.
    /// </summary>
    /// <returns>a non-null Panel of type <see cref="PanelLayoutGrid"/> that is (temporarily) in a temporary Layer named "Grid"</returns>
    private Panel _SetupBackgroundGrid()
    {
        // create a grid by drawing a bunch of thin lines spaced apart
        Panel grid = new Panel(PanelLayoutGrid.Instance) { Name = "GRID" };
        grid.Add(
            new Shape("LineH") { Stroke = "lightgray", StrokeWidth = 0.5, Interval = 1 },
            new Shape("LineV") { Stroke = "lightgray", StrokeWidth = 0.5, Interval = 1 },
            new Shape("LineH") { Stroke = "gray", StrokeWidth = .5, Interval = 5 },
            new Shape("LineV") { Stroke = "gray", StrokeWidth = .5, Interval = 5 },
            new Shape("LineH") { Stroke = "gray", StrokeWidth = 1, Interval = 10 },
            new Shape("LineV") { Stroke = "gray", StrokeWidth = 1, Interval = 10 });

        // The Part is outside the document bounds and not pickable, so it never affects
        // ComputeBounds or hit testing.
        Part p = new Part
        {
            LayerName = "Grid", ZOrder = 0, IsInDocumentBounds = false,
            IsAnimated = false, Pickable = false, LocationElementName = "GRID"
        };
        p.Add(grid);
        // Adding attaches the Part to the Grid layer, and removing it from PartManager.Parts
        // afterwards keeps it out of the diagram's part collection.
        this.Add(p);
        // but make sure this Part doesn't interfere with the rest of the Diagram
        PartManager.Parts.Remove(p);
        // (but make sure the GRID panel itself is not visible by default)
        grid.Visible = false;
        // The grid is returned hidden and empty. DoUpdate fills it in once it becomes visible.
        return grid;  // give the Diagram the grid
    }

    #region Diagram bounds

    /// <summary>
    /// Recompute the value of <see cref="ActualBounds"/>
    /// by looking at all of the Layers' Parts and unioning their areas.
    /// </summary>
    /// <remarks>
    /// This calls <see cref="ValidateParts"/> first if any Parts are invalid.
    /// </remarks>
    /// <returns>union of all visible Parts that have areas</returns>
    public virtual Rect ComputeBounds()
    {
        if (_InvalidParts.Count > 0) ValidateParts();  // make sure all Part bounds are valid
        return ComputeBoundsNoValidate();
    }

    /// <summary>
    /// This does not validate Parts, so the caller must make sure Part bounds are already valid.
    /// </summary>
    private Rect ComputeBoundsNoValidate()
    {
        Rect b = new();
        {
            // Real FixedBounds replace the computed union, but the padding is still added.
            if (FixedBounds.IsReal())
            {
                Rect r = FixedBounds;
                r = r.Inflate(_Padding);
                return r;
            }
        }

        // The first real rect seeds b, so the empty initial rect is never unioned in and the
        // origin is not dragged into the result.
        bool first = true;
        foreach (Layer lay in _Layers)
        {
            if (lay.Visible && lay.IsInDocumentBounds)
            {
                foreach (Part p in lay._Parts)
                {
                    if (p.IsInDocumentBounds && p.IsVisible())
                    {
                        Rect r = p.ActualBounds;
                        if (r.IsReal())
                        {
                            if (first)
                            {
                                first = false;
                                b = r;
                            }
                            else
                            {
                                b = b.Union(r);
                            }
                        }
                    }
                }
            }
        }

        // With no counted Parts the result is a zero rect at the origin, inflated by the padding.
        if (first)
        {  // never became true, so no bounds
            b = new Rect(0, 0, 0, 0);
        }

        b = b.Inflate(_Padding);
        return b;
    }

    /// <summary>
    /// Computes the bounding rectangle of a collection of parts.
    /// </summary>
    /// <param name="coll">any collection of Parts</param>
    /// <param name="includeLinks">optional flag to include Links (by default this is false)</param>
    /// <returns>the union of all of the parts' actual bounds, could be "empty" if no parts</returns>
    public Rect ComputePartsBounds(IEnumerable<Part> coll, bool includeLinks = false)
    {
        Rect b = new();

        bool first = true;
        var e = coll.GetEnumerator();
        while (e.MoveNext())
        {
            Part p = e.Current;
            if (includeLinks || !(p is Link))
            {
                // These Parts may not have been validated, so each one's bounds are ensured before
                // use.
                p.EnsureBounds();
                if (first)
                {
                    first = false;
                    b = p.ActualBounds;
                }
                else
                {
                    b = b.Union(p.ActualBounds);
                }
            }
        }

        if (first)
        {  // never became true, so no bounds
            // An empty set gives a NaN position, unlike ComputeBounds, which returns a rect at the
            // origin. Callers should test IsReal.
            return new Rect(double.NaN, double.NaN, 0, 0);
        }

        return b;
    }

    #endregion  // bounds related

    #region Diagram positioning related

    private void OnContentAlignmentChanged(bool initial)
    {

        // Non-initial alignment waits until the initial layout has completed.
        if (!initial && !_IsInitialLayoutCompleted)
            return;

        if (_IsAligning) return;  // prevent re-entrancy

        if (!DocumentBounds.IsReal())
            return;

        AutoScale s;
        double newScale;

        // On the initial pass a real InitialPosition wins outright. It returns before any auto
        // scale or content alignment is applied.
        if (initial)
        { // see if need to use initial position
            Point q = InitialPosition;
            if (q.IsReal())
            {
                _IsAligning = false;
                Position = q;
                return;
            }
            // With no initial position set, the document spot is placed under the viewport spot.
            // For example, with DocumentBounds (0,0,1000,800), a 400x300 viewport and Center for
            // both spots, p is (500,400), p2 is (200,150) and Position becomes (300,250). Scale
            // and alignment below may still change it.
            Spot loc = InitialDocumentSpot;
            Spot loc2 = InitialViewportSpot;
            if (loc.IsNoSpot()) loc = Spot.TopLeft;
            if (loc2.IsNoSpot()) loc2 = Spot.TopLeft;
            Point p = Northwoods.Go.Point.SetSpot(DocumentBounds, loc);
            Rect vb = ViewportBounds;
            Point p2 = Northwoods.Go.Point.SetSpot(new Rect(0, 0, vb.Width, vb.Height), loc2);
            p2 = new Point(p.X - p2.X, p.Y - p2.Y);
            _IsAligning = false;
            Position = p2;
        }

        // This stays true for the rest of the method, so RequestUpdate and Redraw return early
        // while the scale and position are being changed.
        _IsAligning = true;

        s = _AutoScale;
        if (initial && _InitialAutoScale != AutoScale.None)
        {
            s = _InitialAutoScale;
        }
        newScale = (s != AutoScale.None) ? _ComputeScaleForStretch(s) : Scale;
        double oldposx = _Position.X;
        double oldposy = _Position.Y;
        // This is the view size in document units at the new scale. For example, an 800-pixel
        // canvas at scale 2 is 400 wide.
        double newpotw = _CanvasWidth / newScale;
        double newpoth = _CanvasHeight / newScale;

        // determine how the content is aligned
        Spot spot = _ContentAlignment;
        Spot spot2 = _InitialContentAlignment;
        // The initial content alignment is used only on the initial pass, and only when
        // ContentAlignment is not a real spot. A Default initial alignment becomes Center, unless
        // both the initial document and viewport spots are set. In that case the Default spot is
        // kept, and because _SetupPos aligns only when IsSpot() is true, the position computed
        // from those spots is kept.
        if (initial && !spot.IsSpot())
        {
            if (spot2.IsSpot() || spot2.IsDefault())
            {  // but the initial alignment spot overrides whatever we would have determined
                bool hasSpots = InitialDocumentSpot.IsSpot() && InitialViewportSpot.IsSpot();
                spot = (spot2.IsDefault() && !hasSpots ? Spot.Center : spot2);
            }
        }

        // _SetupPos gets the view size for the new scale before Scale itself is assigned.
        _SetupPos(DocumentBounds,
                 newpotw, newpoth,
                 spot, initial);

        double oldScale = Scale;
        Scale = newScale;  // this may raise ScaleChanged event, and others that bother the result of ActualBounds

        // This must be cleared before the scroll calls, because UpdateScrollbars does nothing
        // while _IsAligning is true. Passing align=false keeps UpdateScrollbars from calling back
        // into this method.
        _IsAligning = false;
        InvalidateScroll();
        UpdateScrollbars(true, false);
        // Raise external event only if there was a change
        Rect newViewb = ViewportBounds;
        Rect oldViewb = new Rect(oldposx, oldposy, newpotw, newpoth);
        if (!newViewb.EqualsApprox(oldViewb))
        {
            OnViewportBoundsChanged(oldViewb, newViewb, oldScale, false);
        }
    }

    // Return zoom factor appropriate for a ScrollMode=Diagram Diagram
    private double _ComputeScaleForStretch(AutoScale policy)
    {
        double maxscale = _DefaultScale;
        // Without a canvas there is nothing to fit, so the default scale is returned.
        if (_Canvas == null) return maxscale;
        if (policy == AutoScale.None) return Scale;
        EnsureBounds();
        Rect b = DocumentBounds;
        if (!b.IsReal()) return maxscale;
        double bw = b.Width;
        double bh = b.Height;
        // The scrollbar breadth is added back, so the ratios are based on the full canvas as if no
        // scrollbars were shown. For example, a 600-wide canvas with no vertical scrollbar and a
        // 1200-wide document gives neww 0.5.
        double w = _CanvasWidth + (_HasVScroll ? _ScrollBarBreadth : 0);
        double h = _CanvasHeight + (_HasHScroll ? _ScrollBarBreadth : 0);
        double neww = w / bw;
        double newh = h / bh;

        // The area for scrolling might cause 1 or 2 scrollbars to be visible
        bool aw = _ScrollMargin.Left + _ScrollMargin.Right != 0;
        bool ah = _ScrollMargin.Top + _ScrollMargin.Bottom != 0;
        // Non-zero scroll margins can make scrollbars appear. The larger of the two ratios, or
        // both when they are equal, is recomputed with one scrollbar breadth removed.
        if (aw || ah)
        {
            if (newh == neww)
            {  // if areas in both dimensions are taking away part of the viewing space, use both
                newh = (h - _ScrollBarBreadth) / bh;
                neww = (w - _ScrollBarBreadth) / bw;
            }
            else if (newh > neww)
            {
                newh = (h - _ScrollBarBreadth) / bh;
            }
            else
            {
                neww = (w - _ScrollBarBreadth) / bw;
            }
        }

        // Policies other than Uniform and UniformToFill leave this at 0, which the clamps below
        // turn into MinScale.
        double scale = 0;

        if (policy == AutoScale.Uniform)
        {
            scale = System.Math.Min(newh, neww);  // scale to the smaller ratio
        }
        else if (policy == AutoScale.UniformToFill)
        {
            // Fill uses the larger ratio, so the other dimension overflows. A scrollbar breadth is
            // reserved for the scrollbar that overflow brings. For example, with h 400, w 600 and
            // a 200x600 document, newh 2 beats neww 1, so scale = (400 - breadth) / 200.
            if (newh > neww)
            {
                scale = (h - _ScrollBarBreadth) / bh;
            }
            else
            {
                scale = (w - _ScrollBarBreadth) / bw;
            }
        }

        // The cap at _DefaultScale comes first, so fitting never zooms in past the default scale.
        // MaxScale is applied last, so it wins if MinScale exceeds it.
        if (scale > maxscale) scale = maxscale;
        if (scale < MinScale) scale = MinScale;
        if (scale > MaxScale) scale = MaxScale;
        return scale;
    }

    /// <summary>
    /// Zoom and scroll so that all of the diagram contents are visible.
    /// This is equivalent to setting <see cref="AutoScale"/> to <see cref="AutoScale.Uniform"/>.
    /// </summary>
    /// <remarks>
    /// If <see cref="ScrollMode"/> is not <see cref="ScrollMode.Document"/>,
    /// this also reapplies the <see cref="ContentAlignment"/>.
    /// </remarks>
    /// <seealso cref="ZoomToRect"/>
    public void ZoomToFit()
    {

        // temporarily make viewportbounds independent of maximum scroll limits
        ScrollMode sm = _ScrollMode;

        // Document mode keeps the fit and the centring from being limited by scroll rules. The
        // original mode is restored at the end.
        _ScrollMode = ScrollMode.Document;
        Scale = _ComputeScaleForStretch(AutoScale.Uniform);
        AlignDocument(Spot.Center, Spot.Center);
        if (sm != ScrollMode.Document)
        { // reapply content alignments
            OnContentAlignmentChanged(false);  // will invoke CommonLayout, InvalidateScroll, UpdateScrollbars
            // The position is recomputed with the current scale and ContentAlignment.
            // OnContentAlignmentChanged returns early before the initial layout.
            _SetupPos(DocumentBounds,
                   _CanvasWidth / _Scale, _CanvasHeight / _Scale,
                   ContentAlignment, false);  // change ViewportBounds
        }
        _ScrollMode = sm;
    }

    /// <summary>
    /// Zoom and scroll so that the given rectangle fits in the viewport.
    /// This does nothing when the rectangle is empty.
    /// </summary>
    /// <param name="r">not-empty, real content-coordinates rectangle - zoom so that this rectangle fits in the viewport</param>
    /// <param name="scaling">how much to expand or shrink the rectangle - only (optional) AutoScale.Uniform and AutoScale.UniformToFill are supported</param>
    public void ZoomToRect(Rect r, AutoScale scaling = AutoScale.Uniform)
    {
        double w = r.Width;
        double h = r.Height;
        // The method does nothing when either dimension is 0 or both are NaN. A single NaN
        // dimension means fit only the other one.
        if (w == 0 || h == 0 || (double.IsNaN(w) && double.IsNaN(h)))
        {  // don't do anything if no content
            return;
        }

        double s = 1;
        if (scaling == AutoScale.Uniform || scaling == AutoScale.UniformToFill)
        {
            if (double.IsNaN(w))
            {  // assumes height of canvas is the desired dimension
                // ViewportBounds.Height * Scale is the viewport height in pixels. For example, a
                // 300-unit-high viewport at Scale 2 with h 150 gives s = 4.
                s = ViewportBounds.Height * Scale / h;
            }
            else if (double.IsNaN(h))
            {  // assumes width of canvas is the desired dimension
                s = ViewportBounds.Width * Scale / w;
            }
            else
            {
                double cw = _CanvasWidth;
                double ch = _CanvasHeight;
                if (scaling == AutoScale.UniformToFill)
                {
                    // Fill picks the larger ratio and removes a scrollbar breadth only for a
                    // scrollbar that is currently shown. For example, an 800x600 canvas and a
                    // 400x100 rect give 6 > 2, so s = (600 - breadth) / 100.
                    if (ch / h > cw / w)
                    {
                        s = (ch - (_HasHScroll ? _ScrollBarBreadth : 0)) / h;
                    }
                    else
                    {
                        s = (cw - (_HasVScroll ? _ScrollBarBreadth : 0)) / w;
                    }
                }
                else
                {
                    s = System.Math.Min(ch / h, cw / w);
                }
            }
        }

        Scale = s;
        // Position is set after Scale. The rect's top-left goes to the viewport's top-left rather
        // than being centred.
        Position = new Point(r.X, r.Y);
    }

    internal bool IsAligning
    {
        get { return _IsAligning; }
        set { _IsAligning = value; }
    }

    /// <summary>
    /// Set <see cref="ContentAlignment"/> appropriately and show the viewport area
    /// such that the given document area points to the given viewport area.
    /// </summary>
    /// <param name="documentspot">the spot or point in the document</param>
    /// <param name="viewportspot">the spot or point in the viewport</param>
    public void AlignDocument(Spot documentspot, Spot viewportspot)
    {
        EnsureBounds();  // make sure we have the proper DocumentBounds

        Rect r = DocumentBounds;
        Rect b = ViewportBounds;
        // Both spot offsets add to the position: OffsetX moves the document point, and subtracting
        // (X * width - OffsetX) also adds the viewport offset. For example, Center/Center with a
        // 1000x800 document and a 400x300 view gives (300,250).
        Position = new Point(
            r.X + (documentspot.X * r.Width + documentspot.OffsetX) - (viewportspot.X * b.Width - viewportspot.OffsetX),
            r.Y + (documentspot.Y * r.Height + documentspot.OffsetY) - (viewportspot.Y * b.Height - viewportspot.OffsetY)
        );
    }

    /// <summary>
    /// Move the Diagram.Position just enough to make the given GraphObject visible in the Viewport.
    /// </summary>
    /// <param name="obj">a GraphObject in the Diagram</param>
    [Go.Undocumented]
    public void FocusElement(GraphObject obj)
    {
        if (obj != null)
        {
            // The element's viewport point is recorded now, so that _SetupPos can keep the element
            // there.
            _FocusElement = obj;
            // at the time of the call, remember the positions
            _FocusViewportPoint = TransformDocToView(obj.GetDocumentPoint(Spot.TopLeft));
        }
        else
        {
            _FocusElement = null;
            _FocusViewportPoint = new Point(double.NaN, double.NaN);
        }
    }

    private void _SetupPos(Rect bounds, double viewwidth, double viewheight, Spot contentAlignment, bool initial)
    {
        Point proposed = new(_Position.X, _Position.Y);
        double x = proposed.X;
        double y = proposed.Y;

        // This keeps the focused element at the viewport point recorded by FocusElement: x = docX
        // - viewX / Scale. For example, an element at document x 500, remembered at viewport x 100
        // with Scale 2, gives x = 450. Scale is whatever it is at call time, and content alignment
        // is then turned off.
        if (_FocusElement != null)
        {
            Point p = _FocusElement.GetDocumentPoint(Spot.TopLeft);
            x = p.X - _FocusViewportPoint.X / Scale;
            y = p.Y - _FocusViewportPoint.Y / Scale;
            // don't try to adjust position due to content alignment
            contentAlignment = Spot.None;
        }
        // Other scroll modes keep the current position after the initial pass, except for focus
        // tracking.
        if (initial || ScrollMode == ScrollMode.Document)
        {  // compute position or maybe align based on align spots
            if (contentAlignment.IsSpot())
            {
                // adjust position so that region not scrolled off to left/top even if contentalignment elsewhere
                if (viewwidth > bounds.Width)
                {  // region smaller than the viewport, use contentalignment of left/right
                    // This places the same fraction of the content and the view on top of each
                    // other. For example, with bounds X 0 and width 200, a 600-wide view and a
                    // Center spot, x = 0 + 100 - 300 = -200, which centres the content.
                    x = bounds.X + (contentAlignment.X * bounds.Width + contentAlignment.OffsetX) - (contentAlignment.X * viewwidth - contentAlignment.OffsetX);
                }
                if (viewheight > bounds.Height)
                {
                    y = bounds.Y + (contentAlignment.Y * bounds.Height + contentAlignment.OffsetY) - (contentAlignment.Y * viewheight - contentAlignment.OffsetY);
                }
            }

            Margin m = _ScrollMargin;
            double BW = viewwidth - bounds.Width;
            // The view is narrower than the content plus its scroll margins, so the view centre is
            // clamped. For example, with bounds 0..1000, a 400-wide view and zero margins, BW is
            // -600, so x is limited to 0..600. With margins of 50 it is limited to -50..650.
            // Math.Max is applied last, so the left limit wins if the two limits cross.
            if (viewwidth < bounds.Width + m.Left + m.Right)
            {  // if region smaller than sum of region size + scrollbuffer size,
                x = (Math.Max(Math.Min(x + viewwidth / 2, bounds.Right + Math.Max(BW, m.Right) - viewwidth / 2), bounds.Left - Math.Max(BW, m.Left) + viewwidth / 2)) - viewwidth / 2;
            } // else it fits and is automatically visible, so no need to take special action
            else if (x > bounds.Left)
            {  // region visible, so it's current x position is OK
                x = bounds.Left;
            }
            else if (x < bounds.Right - viewwidth)
            {  // if visible, is OK, otherwise position at right
                x = bounds.Right - viewwidth;
            }

            double BH = viewheight - bounds.Height;
            if (viewheight < bounds.Height + m.Top + m.Bottom)
            {  // if clipping is needed in both directions, then give it
                y = Math.Max(Math.Min(y + viewheight / 2, bounds.Bottom + Math.Max(BH, m.Bottom) - viewheight / 2), bounds.Top - Math.Max(BH, m.Top) + viewheight / 2) - viewheight / 2;
            } // else it fits and is automatically visible, so no need to take special action
            else if (y > bounds.Top)
            {
                y = bounds.Top;
            }
            else if (y < bounds.Bottom - viewheight)
            {
                y = bounds.Bottom - viewheight;
            }
        }  // else ignore content alignment, preserve scroll position

        // ensure not NaN coordinates
        proposed.X = Util.IsFinite(x) ? x : -_Padding.Left;
        proposed.Y = Util.IsFinite(y) ? y : -_Padding.Top;
        // PositionComputation has the final say, after all the clamping above.
        var pc = PositionComputation;  // Allow clients to control scrolling
        if (pc != null)
        {
            Point p = pc(this, proposed);
            proposed.X = p.X;
            proposed.Y = p.Y;
        }

        // The animation receives the old position, so this call must come before _Position is
        // overwritten.
        _AnimationManager.AddDiagramPos(_Position, proposed);
        _Position = new Point(proposed.X, proposed.Y);

        SetViewportBounds();
        _NotifyLayers();
    }
    #endregion

    #region Element and Part findings

    /// <summary>
    /// This function is designed to be used in conjunction with one of the
    /// Diagram.FindPartsXx methods, for example <see cref="FindPartsAt"/>,
    /// to find the first selectable Part.
    /// </summary>
    /// <param name="p">a document coordinate.</param>
    /// <param name="selectable">if true, only return Parts where Part.CanSelect() is true</param>
    /// <returns>a Part or null</returns>
    public Part FindPartAt(Point p, bool selectable = true)
    {
        if (selectable)
        {
            // Temporary layers such as Grid, Adornment and Tool are skipped. The predicate is
            // applied to the Part rather than the hit element.
            Part part = FindElementAtNoTemp(p, (x) => { return x.Part; }, (x) => { return x.CanSelect(); });
            if (part != null)
                return part;
        }
        else
        {
            var part = FindElementAtNoTemp(p, (x) => { return x.Part; });
            if (part != null)
            {
                return part;
            }
        }
        return null;
    }

    /// <summary>
    /// This function finds the first found GraphObject at or nearest to the given document point <paramref name="p"/>,
    /// that is optionally shown by <paramref name="navig"/> and passes the optional <paramref name="pred"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="p">document coordinate</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <returns>a GraphObject or null</returns>
    public T? FindElementAt<T>(Point p, Func<GraphObject, T?>? navig = null, Predicate<T>? pred = null)
        where T : GraphObject
    {
        ValidateParts();
        // The search runs from the top layer down and the first hit wins. Temporary layers are
        // included.
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible)
            {
                var go = lay.FindElementAt<T>(p, navig, pred);
                if (go != null)
                    return go;
            }
        }
        return null;
    }

    /// <summary>
    /// This function finds the first found GraphObject at or nearest to the given document point <paramref name="p"/>,
    /// that is optionally shown by <paramref name="navig"/> and passes the optional <paramref name="pred"/>.
    /// </summary>
    /// <param name="p">document coordinate</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <returns>a GraphObject or null</returns>
    public GraphObject? FindElementAt(Point p, Func<GraphObject, GraphObject>? navig = null, Predicate<GraphObject>? pred = null)
    {
        return FindElementAt<GraphObject>(p, navig, pred);
    }
    internal T? FindElementAtNoTemp<T>(Point p, Func<GraphObject, T?>? navig = null, Predicate<T>? pred = null)
        where T : GraphObject
    {
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible && !lay.IsTemporary)
            {
                var go = lay.FindElementAt(p, navig, pred);
                if (go != null)
                    return go;
            }
        }
        return null;
    }

    /// <summary>
    /// This function finds all Parts at the document point <paramref name="p"/>
    /// that can be selected if <paramref name="selectable"/> is true.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="p">document coordinate</param>
    /// <param name="selectable">true if Part.CanSelect() must be true for a Part to be found</param>
    /// <param name="coll">an optional collection of Parts</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public S FindPartsAt<T, S>(Point p, bool selectable = true, S? coll = null)
        where T : Part
        where S : class, ICollection<T>
    {
        Predicate<Part>? pred = null;
        if (selectable)
        {
            pred = (part) => { return part != null && part.CanSelect(); };
        }
        return FindElementsAtNoTemp<T, S>(p, (x) => { return (T)x.Part; }, pred, coll);
    }

    /// <summary>
    /// This function finds all Parts at the document point <paramref name="p"/> that
    /// can be selected if <paramref name="selectable"/> is true.
    /// </summary>
    /// <param name="p"></param>
    /// <param name="selectable">true if Part.CanSelect() must be true for a Part to be found</param>
    /// <param name="coll">an optional collection of Parts, otherwise a new <see cref="HashSet{Part}"/></param>
    /// <returns>if <paramref name="coll"/> is null return a new <see cref="HashSet{Part}"/> else return <paramref name="coll"/></returns>
    public ICollection<Part> FindPartsAt(Point p, bool selectable = true, ICollection<Part>? coll = null)
    {
        return FindPartsAt<Part, ICollection<Part>>(p, selectable, coll);
    }

    /// <summary>
    /// This function finds all GraphObjects at the document point <paramref name="p"/> that are
    /// shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="p">document coordinate</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public S FindElementsAt<T, S>(Point p, Func<GraphObject, T>? navig = null, Predicate<T>? pred = null, S? coll = null)
        where T : GraphObject
        where S : class, ICollection<T>
    {
        // When coll is null, S must be a type that HashSet<T> can be cast to, such as
        // ICollection<T>. Otherwise the `as` cast yields null. Layers are walked from the top
        // down, so an ordered coll receives the topmost hits first.
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible)
            {
                lay.FindElementsAt<T, S>(p, navig, pred, coll);
            }
        }
        return coll!;
    }

    /// <summary>
    /// This function finds all GraphObjects at the document point <paramref name="p"/> that are
    /// shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <param name="p">document coordinate</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public ICollection<GraphObject> FindElementsAt(Point p, Func<GraphObject, GraphObject>? navig = null, Predicate<GraphObject>? pred = null, ICollection<GraphObject>? coll = null)
    {
        return FindElementsAt<GraphObject, ICollection<GraphObject>>(p, navig, pred, coll);
    }

    /// <summary>
    /// This function finds all GraphObjects at the document point <paramref name="p"/> that are
    /// shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="p">document coordinate</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    internal S FindElementsAtNoTemp<T, S>(Point p, Func<GraphObject, T> navig, Predicate<T>? pred, S? coll)
        where T : GraphObject
        where S : class, ICollection<T>
    {
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible && !lay.IsTemporary)
            {
                lay.FindElementsAt(p, navig, pred, coll!);
            }
        }
        return coll!;
    }
    #endregion

    #region FindElementsIn Methods
    /// <summary>
    /// This function finds all Parts that are entirely inside the document rectangle <paramref name="r"/>
    /// that can be selected if <paramref name="selectable"/> is true.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="r">document rectangle</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="r"/></param>
    /// <param name="selectable">if true, only return Parts where Part.CanSelect() is true</param>
    /// <param name="coll"></param>
    /// <returns></returns>
    public S FindPartsIn<T, S>(Rect r, bool partialInclusion = false, bool selectable = true, S? coll = null)
        where T : Part
        where S : class, ICollection<T>
    {
        return FindElementsInNoTemp<T, S>(r, null, (part) => { return part != null && (!selectable || part.CanSelect()); }, partialInclusion, coll);
    }

    /// <summary>
    /// This function finds all Parts that are entirely inside the document rectangle <paramref name="r"/>
    /// that can be selected if <paramref name="selectable"/> is true.
    /// </summary>
    /// <param name="r">a document coordinate rectangle</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="r"/></param>
    /// <param name="selectable">if true, only return Parts where Part.CanSelect() is true</param>
    /// <param name="coll">an optional collection of Parts, otherwise a new <see cref="HashSet{Part}"/></param>
    /// <returns>if <paramref name="coll"/> is null return a new <see cref="HashSet{Part}"/> else return <paramref name="coll"/></returns>
    public ICollection<Part> FindPartsIn(Rect r, bool partialInclusion = false, bool selectable = true, ICollection<Part>? coll = null)
    {
        return FindPartsIn<Part, ICollection<Part>>(r, partialInclusion, selectable, coll);
    }

    /// <summary>
    /// This function finds all GraphObjects that are entirely inside the document rectangle <paramref name="r"/>
    /// that are shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="r">document rectangle</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="r"/></param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public S FindElementsIn<T, S>(Rect r, Func<GraphObject, T?>? navig = null, Predicate<T>? pred = null, bool partialInclusion = false, S? coll = null)
        where T : GraphObject
        where S : class, ICollection<T>
    {
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible)
            {
                lay.FindElementsIn<T, S>(r, navig, pred, partialInclusion, coll);
            }
        }
        return coll!;
    }

    /// <summary>
    /// This function finds all GraphObjects that are entirely inside the document rectangle <paramref name="r"/>
    /// that are shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <param name="r">document rectangle</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="r"/></param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public ICollection<GraphObject> FindElementsIn(Rect r, Func<GraphObject, GraphObject>? navig = null, Predicate<GraphObject>? pred = null, bool partialInclusion = false, ICollection<GraphObject>? coll = null)
    {
        return FindElementsIn<GraphObject, ICollection<GraphObject>>(r, navig, pred, partialInclusion, coll);
    }

    internal S FindElementsIn2<T, S>(
          Rect r,
          Func<GraphObject, T>? navig,
          Predicate<T>? pred,
          bool partialInclusion,
          Predicate<T>? extraPred,
          bool inView,
          S? coll = null)
          where T : GraphObject
          where S : class, ICollection<T>
    {
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible)
            {
                lay.FindElementsIn2<T, S>(r, navig, pred, partialInclusion, coll, extraPred, inView);
            }
        }
        return coll!;
    }

    internal S FindElementsInNoTemp<T, S>(Rect r, Func<GraphObject, T>? navig = null, Predicate<T>? pred = null, bool partialInclusion = false, S? coll = null)
        where T : GraphObject
        where S : class, ICollection<T>
    {
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible && !lay.IsTemporary)
            {
                lay.FindElementsIn<T, S>(r, navig, pred, partialInclusion, coll);
            }
        }
        return coll!;
    }
    #endregion

    #region FindElementsNear Methods
    /// <summary>
    /// This function finds all Parts near (within a given distance) of the document point <paramref name="p"/> 
    /// that are CanSelect() if <paramref name="selectable"/> is true.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="p">a document coordinate point</param>
    /// <param name="dist">distance to consider "near"</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="p"/> + and - <paramref name="dist"/> in both X and Y directions.</param>
    /// <param name="selectable">if true, only return Parts where Part.CanSelect() is true</param>
    /// <param name="coll">an optional collection of Parts, otherwise a new <see cref="HashSet{Part}"/></param>
    /// <returns>if <paramref name="coll"/> is null return a new <see cref="HashSet{T}"/> else return <paramref name="coll"/></returns>
    public S FindPartsNear<T, S>(Point p, double dist, bool partialInclusion = true, bool selectable = true, S? coll = null)
        where T : Part
        where S : class, ICollection<T>
    {
        // Near searches default to partial inclusion, while In searches default to containment.
        return FindElementsNearNoTemp<T, S>(p, dist, null, (part) => { return part != null && (!selectable || part.CanSelect()); }, partialInclusion, coll);
    }

    /// <summary>
    /// This function finds all Parts near (within a given distance) of the document point <paramref name="p"/> 
    /// that are CanSelect() if <paramref name="selectable"/> is true.
    /// </summary>
    /// <param name="p">a document coordinate point</param>
    /// <param name="dist">distance to consider "near"</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="p"/> + and - <paramref name="dist"/> in both X and Y directions.</param>
    /// <param name="selectable">if true, only return Parts where Part.CanSelect() is true</param>
    /// <param name="coll">an optional collection of Parts, otherwise a new <see cref="HashSet{Part}"/></param>
    /// <returns>if <paramref name="coll"/> is null return a new <see cref="HashSet{Part}"/> else return <paramref name="coll"/></returns>
    public ICollection<Part> FindPartsNear(Point p, double dist, bool partialInclusion = true, bool selectable = true, ICollection<Part>? coll = null)
    {
        return FindPartsNear<Part, ICollection<Part>>(p, dist, partialInclusion, selectable, coll);
    }

    /// <summary>
    /// This function finds all GraphObjects near (within a given distance) of the document point <paramref name="p"/> that are
    /// shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <typeparam name="S"></typeparam>
    /// <param name="p">a document coordinate point</param>
    /// <param name="dist">distance to consider "near"</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="p"/> + and - <paramref name="dist"/> in both X and Y directions.</param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public S FindElementsNear<T, S>(Point p, double dist, Func<GraphObject, T?>? navig = null, Predicate<T>? pred = null, bool partialInclusion = true, S? coll = null)
        where T : GraphObject
        where S : class, ICollection<T>
    {
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible)
            {
                lay.FindElementsNear<T, S>(p, dist, navig, pred, partialInclusion, coll);
            }
        }
        return coll!;
    }

    /// <summary>
    /// This function finds all GraphObjects near (within a given distance) of the document point <paramref name="p"/> that are
    /// shown by the given <paramref name="navig"/> function and pass the optional <paramref name="pred"/>.
    /// </summary>
    /// <param name="p">a document coordinate point</param>
    /// <param name="dist">distance to consider "near"</param>
    /// <param name="navig">function to generate an element to test against the search parameters</param>
    /// <param name="pred">function that returns true if the element returned by the navig function should be return in the list</param>
    /// <param name="partialInclusion">if true, look for any intersection of the <see cref="GraphObject.ActualBounds"/>;
    /// otherwise the bounds of the element found must actually be contained within the
    /// given rectangle <paramref name="p"/> + and - <paramref name="dist"/> in both X and Y directions.</param>
    /// <param name="coll">an optional collection of GraphObjects</param>
    /// <returns>if <paramref name="coll"/> was not null, return that collection; otherwise create and return a new
    /// <see cref="HashSet{T}"/></returns>
    public ICollection<GraphObject> FindElementsNear(Point p, double dist, Func<GraphObject, GraphObject>? navig = null, Predicate<GraphObject>? pred = null, bool partialInclusion = true, ICollection<GraphObject>? coll = null)
    {
        return FindElementsNear<GraphObject, ICollection<GraphObject>>(p, dist, navig, pred, partialInclusion, coll);
    }

    internal S FindElementsNearNoTemp<T, S>(Point p, double dist, Func<GraphObject, T?>? navig = null, Predicate<T>? pred = null, bool partialInclusion = true, S? coll = null)
        where T : GraphObject
        where S : class, ICollection<T>
    {
        if (coll == null) coll = new HashSet<T>() as S;
        ValidateParts();
        for (int i = _Layers.Count - 1; i >= 0; i--)
        {
            Layer lay = _Layers[i];
            if (lay.Visible && !lay.IsTemporary)
            {
                lay.FindElementsNear<T, S>(p, dist, navig, pred, partialInclusion, coll);
            }
        }
        return coll!;
    }
    #endregion

    #region Update
    /// <summary>
    /// Invalidate the value of the <see cref="DocumentBounds"/> property,
    /// that is, mark it as needing a recompute.
    /// </summary>
    /// <remarks>
    /// This also requests an update.
    /// </remarks>
    [Go.Undocumented]
    public void InvalidateDocumentBounds()
    {
        // Only the first call after the flag is set requests an update. It forces queuing even
        // during an update.
        if (_InvalidDocBounds) return;
        _InvalidDocBounds = true;
        RequestUpdate(true);
    }

    internal void UpdateBounds()
    {
        // During an update, DoUpdate validates Parts itself.
        if (!_IsUpdating)
            ValidateParts();  // make sure all Part bounds are valid
        EnsureBounds();
    }

    /// <summary>
    /// Draw now without waiting for the <see cref="RequestUpdate"/>.
    /// </summary>
    [Go.Undocumented]
    public virtual void Redraw()
    {
        // Inside an alignment or update this does nothing.
        if (_IsAligning || _IsUpdating) return;
        InvalidateDraw(null);
        InvalidateScroll();
        Immediate();
    }

    private void _RedrawLater()
    {
        _TempPixelRatio = null;
        InvalidateDraw(null);
    }

    internal void RedrawLater()
    {
        // Calls that come in quick succession collapse into one redraw after the debounce
        // interval.
        Util.Debounce(_RedrawLater, 300, this);
    }

    internal void ResizeLater()
    {
        Util.Debounce(MaybeResize, 250, this);
    }

    internal bool IsUpdateRequested()
    {
        return _UpdateQueued;
    }

    /// <summary>
    /// Model loading is asynchronous with the Diagram being created, so
    /// this method disables the possibility of click and drag gestures until
    /// the func returns.
    /// The func should be a timeout with the Diagram passed to it, to cause
    /// the update of the model. See the function <see cref="DoUpdate"/> for
    /// how that updating is happening.
    /// </summary>
    /// <remarks>
    /// This can only be called before the first update, when there are absolutely
    /// no parts in the model.
    /// </remarks>
    /// <param name="func"></param>
    public void DelayInitialization(Action<Diagram>? func)
    {
        var am = AnimationManager;
        // The pending update runs immediately with animation disabled. The initial layout is then
        // reset, so the next update lays out again from scratch.
        var ok = am.IsEnabled;
        am.StopAnimation(false);
        am.IsEnabled = false;
        Immediate();
        _IsInitialLayoutCompleted = false;
        _SavedPosition = new Point(double.NaN, double.NaN);
        am.IsEnabled = ok;
        // With a function, this blocks DoUpdate, and RequestUpdate calls made without
        // alwaysQueueUpdate, until the timeout runs. Without one, nothing would clear it.
        _IsUpdating = func != null;
        if (func != null)
        {
            Util.SetTimeout(() => {
                // This is cleared before func runs, so func's model changes can trigger updates.
                _IsUpdating = false;
                am.PrepareAutomaticAnimation("Model");
                func(this);
            }, 1, this);
        }
    }

    /// <summary>
    /// This stimulates a do-able update, if updates are not being deferred.
    /// </summary>
    /// <remarks>
    /// This sets a flag and requests a frame, during which the update is performed,
    /// unless an update is already queued.
    /// </remarks>
    /// <param name="alwaysQueueUpdate">by default, if an update is already in progress then this method is a NOP</param>
    public virtual void RequestUpdate(bool alwaysQueueUpdate = false)
    {
        // if already queued, don't do it now, and don't set the flag to true now
        if (_UpdateQueued) return;
        // check whether we are in the midst of AlignDocument or if we've requested updates to be postponed
        if (_IsAligning || (!alwaysQueueUpdate && _IsUpdating))
            return;
        // The flag is set before the frame is requested, so repeated calls queue only one frame.
        // The callback checks it again because DoUpdate clears it.
        _UpdateQueued = true;
        RequestFrame(() => {
            if (!_UpdateQueued) return;  // may have been cleared by an update in the meantime
            Immediate();
        });
    }

    /// <summary>
    /// Perform the update right now, rather than waiting for the next animation frame,
    /// unless this is the first update and no update has been requested.
    /// </summary>
    [Go.Undocumented]
    public void MaybeUpdate()
    {
        // The first update is skipped unless one was requested.
        if (_FirstUpdate && !_UpdateQueued)
        {  // skip the first update unless an update was requested
            return;
        }
        if (_FirstUpdate) _FirstUpdate = false;
        DoUpdate(false);
    }

    /// <summary>
    /// Invalidate the scroll limits, if necessary, update the scrollbars, if necessary,
    /// and maybe align the contents if needed.
    /// </summary>
    /// <param name="validateparts">if true, call ValidateParts, which validates each Part's layout, if necessary</param>
    /// <param name="align">if true, update the alignment</param>
    internal void UpdateScrollbars(bool validateparts, bool align)
    {
        // don't update UI if animating layout
        if (AnimationManager.DefaultAnimation.IsAnimating) return;
        if (!_IsAligning && _InvalidScrollBars)
        {
            // Parts are validated and content is aligned only when UpdateScroll returns false.
            if (!UpdateScroll())
            {
                if (validateparts)
                    ValidateParts();
                if (align)
                    OnContentAlignmentChanged(false);
            }
        }
    }

    internal void DoUpdate(bool avoidDraw = false)
    {
        if (_IsUpdating) return;
        // The flag is cleared before the early return below, so a pending frame callback finds it
        // false and does not run a second update.
        _UpdateQueued = false;
        if (_Canvas == null && !_ViewSize.IsReal()) return;  // if not yet in the visual tree, avoid doing any work
        // This makes nested DoUpdate calls, and RequestUpdate calls made without
        // alwaysQueueUpdate, return early until the end of this method.
        _IsUpdating = true;

        AnimationManager am = AnimationManager;

        // unmeasure all invalid Pictures if not animating
        var pics = _PicturesToInvalidate;
        // While animating, pictures keep their pending invalidation, and a later non-animating
        // update remeasures them.
        if (!am.IsAnimating && pics.Count > 0)
        {
            List<Picture> list = pics;
            for (int i = 0, len = list.Count; i < len; i++)
            {
                Picture p = list[i];
                p.InvalidMeasure = false;
                p.InvalidateMeasure(false);
            }
            pics.Clear();
        }

        // validate link route calculations
        HashSet<LinkBundle> bundles = _InvalidLinkBundles;
        if (bundles.Count > 0)
        {
            foreach (var b in bundles)
            {
                b.Validate();
            }
            // The set is cleared only after the loop. A HashSet throws if it is changed while
            // being enumerated, so Validate must not add bundles to _InvalidLinkBundles.
            bundles.Clear();
        }

        bool oldSkipsUpdate = false;
        bool oldSkipsUndoInsertersAnimating = false;
        // The UndoManager is skipped while the default animation runs. The previous value is
        // restored near the end of this method.
        if (am.DefaultAnimation.IsAnimating)
        {  // temporarily skip the UndoManager while animating
            oldSkipsUndoInsertersAnimating = true;
            oldSkipsUpdate = SkipsUndoManager;
            SkipsUndoManager = true;
        }

        if (!avoidDraw)
        {
            UpdateScrollbars(false, true);
        }

        ValidateParts();
        bool didlayouts = false;
        // do layouts
        if (!_IsInitialLayoutCompleted || _AnyLayoutInvalid)
        {
            // The first layout runs inside the "Initial Layout" transaction. That transaction is
            // committed below only when this pass completed the initial layout.
            if (!_IsInitialLayoutCompleted)
            {
                StartTransaction("Initial Layout");
                if (!am.IsEnabled) am.StopAnimation(false);
                UpdateAllLayouts(false);
            }
            else
            {
                UpdateAllLayouts(!_DoNonRealtimeLayouts);
            }
            didlayouts = true;
        }
        _DoNonRealtimeLayouts = false;

        ValidateParts();  // make sure all Part bounds are valid

        if (!_SkipsBoundsUpdates) UpdateBounds();

        if (!avoidDraw)
        {
            UpdateScrollbars(true, false); // call after ValidateParts, otherwise Document bounds are wrong
        }

        bool doc = false;
        if (didlayouts)
        {
            // The flag is set before the event and alignment calls below. UpdateScrollbars(true,
            // true) reaches OnContentAlignmentChanged(false), which returns early until this flag
            // is true.
            if (!_IsInitialLayoutCompleted)
            {
                _IsInitialLayoutCompleted = true;
                doc = true;
                if (!SkipsUndoManager)
                {
                    UndoManager.IsPendingClear = true;
                }
                UndoManager.IsPendingUnmodified = true;
                OnInitialLayoutCompleted();
            }
            OnLayoutCompleted();
            ValidateParts();
            if (!avoidDraw)
            {
                UpdateScrollbars(true, true);
            }
            // Layouts may be invalidated again by the event handlers. Only one more pass is done
            // here, and anything left waits for the next update.
            if (_AnyLayoutInvalid)
            {  // layouts may have been invalidated again, but do only one more pass
                UpdateAllLayouts(false);
                ValidateParts();  // make sure all Part bounds are valid
                if (!_SkipsBoundsUpdates) UpdateBounds();
                if (!avoidDraw)
                {
                    UpdateScrollbars(true, false);
                }
                OnLayoutCompleted();
            }
        }
        else if (am._InitialAnimationOngoing && am._UseInitialPositioning)
        {
            if (_InitialAutoScale != AutoScale.None)
            {
                Scale = _ComputeScaleForStretch(_InitialAutoScale);
            }
            else if (_AutoScale != AutoScale.None)
            {
                Scale = _ComputeScaleForStretch(_AutoScale);
            }
            else
            {
                double isc = InitialScale;
                if (Util.IsFinite(isc) && isc > 0)
                    Scale = isc;
            }
            OnContentAlignmentChanged(true);
        }

        if (didlayouts && doc)
        {
            CommitTransaction("Initial Layout");
        }

        ValidateParts();  // make sure all Part bounds are valid

        _NotifyLayers();

        // Parts are validated again so bounds are valid for the grid and drawing steps that follow
        // _NotifyLayers.
        ValidateParts();  // make sure all Part bounds are valid

        // see if we need to change the grid's visibility
        if (_Grid != null)
        {
            // The grid contents are built lazily the first time the grid is visible. Hiding it
            // clears _GridValid, so the contents are rebuilt when it is shown again.
            if (_Grid.Visible && !_GridValid)
            {
                _UpdateBackgroundGrid(null);  // create the grid contents
                _GridValid = true;
            }
            if (!_Grid.Visible && _GridValid)
            {
                _GridValid = false;
            }
        }

        // assign inview for visible layers and their parts
        var layers = _Layers;
        int lenn = layers.Count;
        // InView is assigned after every position change in this pass and before drawing.
        SetInView(layers, lenn, this, ViewportBounds);

        if (!avoidDraw)
            Draw(_Ctx, null);

        if (oldSkipsUndoInsertersAnimating)
        {
            SkipsUndoManager = oldSkipsUpdate;
        }

        // This is cleared last, so nothing above could start another update.
        _IsUpdating = false;
    }

    internal bool IsInitialLayoutCompleted
    {
        get { return _IsInitialLayoutCompleted; }
    }

    private void OnInitialLayoutCompleted()
    {
        // initial automatic scale policy
        double oldscale = _Scale;
        // Priority order is the initial auto scale, then the auto scale, then InitialScale if it
        // is finite and positive.
        if (_InitialAutoScale != AutoScale.None)
        {  // apply auto scale policy
            Scale = _ComputeScaleForStretch(_InitialAutoScale);
        }
        else if (_AutoScale != AutoScale.None)
        {  // apply auto scale policy
            Scale = _ComputeScaleForStretch(_AutoScale);
        }
        else
        {  // apply initial scale
            double isc = InitialScale;
            if (Util.IsFinite(isc) && isc > 0)
                Scale = isc;
        }
        if (_Scale != oldscale)
        {  // relevant to scrollbars visible states
            InvalidateScroll();
            UpdateScrollbars(true, false);
        }
        // Alignment runs after the scale is final, because positioning uses the view size at the
        // new scale.
        OnContentAlignmentChanged(true);
        var layers = _Layers;
        SetInView(layers, layers.Count, this, ViewportBounds);
        RaiseInitialLayoutCompleted(null, null);
        // remember the position after the initial layout
        _SavedPosition = _Position;
        _InvalidateBackgroundGrid();
    }

    private void OnLayoutCompleted()
    {
        RaiseLayoutCompleted(null, null);
    }

    internal void InvalidatePart(Part part)
    {
        _InvalidParts.Add(part);
    }

    // Validate the invalid Parts.
    // Repeat the process for any Parts that were invalidated during this process.
    internal void ValidateParts()
    {
        if (_InvalidParts.Count == 0)
            return;
        // Layouts can run before animation completes, so don't recalculate part layout
        // if animating.
        if (!_IsUpdating && AnimationManager.IsTicking) return;
        #region recalculate
        // Validating a Part can invalidate other Parts, so this runs up to 23 passes. Each pass
        // swaps in a fresh set, and anything invalidated during Validate goes into the next pass
        // instead of changing the set being walked. Parts still invalid after the 23rd pass stay
        // in _InvalidParts for a later call. The trace is written whenever a 23rd pass runs.
        for (int iter = 0; iter < 23; iter++)
        {
            HashSet<Part> toValidate = _InvalidParts;
            if (_InvalidParts.Count == 0)
                break;
            _InvalidParts = new HashSet<Part>();
            Validate(toValidate, _InvalidParts);
            if (iter == 22) Trace.Debug("failure to validate parts");
        }

        // Group route flags are reset after all passes. An early return above leaves them
        // unchanged.
        foreach (var n in Nodes)
        {
            if (n is Group group)
            {
                group.HasInvalidatedConnectedRoutes = false;
            }
        }
        #endregion
    }
    #endregion
} // class Diagram
} // Namespace
