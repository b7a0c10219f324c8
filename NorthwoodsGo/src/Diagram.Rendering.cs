/*
 * Keeps the diagram's parts laid out and drawn. Invalid parts are measured and arranged in batches
 * ordered nodes, groups, links, adornments, and parts not yet ready go into a delay set. Moving
 * gathers every part that must travel along into one map before a single move call, while adding
 * and removing go through the part's layer, the PartManager and change events. Shared flags such
 * as _InvalidDraw, _InvalidCanvasSize and _InvalidViewportElements are set by the invalidation
 * methods and consumed by the viewport, canvas-size and scroll-bar code. Rendering can also be
 * redirected to a foreign context at another scale, after which the real viewport state is
 * restored.
 */
using System;
using System.Collections.Generic;

namespace Northwoods.Go
{

    public partial class Diagram : IDiagram, Tools.IHasContextMenu, Tools.IHasToolTip
    {

        /// <summary>
        /// Runs four passes over invalids, so the sequence must be re-enumerable: non-group
        /// node-like parts, then visible groups, then visible links, then visible adornments.
        /// Because of this order, every node and group in the same batch is already arranged by the
        /// time a link is measured. Parts whose IsReadyToMeasureArrange is false go into delay and
        /// are not measured. The first pass does not check visibility.
        /// </summary>
        private void Validate(IEnumerable<Part> invalids, HashSet<Part> delay)
        {
            foreach (var part in invalids)
            {
                if (part.IsNodeLike() && part is not Group)
                {
                    if (part.IsReadyToMeasureArrange())
                    {
                        part.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                        part.Arrange();
                    }
                    else
                    {
                        delay.Add(part);
                    }
                }
            }
            foreach (var part in invalids)
            {
                // Visible groups go through MeasureArrangeGroup without an IsReadyToMeasureArrange
                // check, so a group is never added to delay.
                if (part is Group group && part.IsVisible())
                {
                    MeasureArrangeGroup(group);
                }
            }
            foreach (var part in invalids)
            {
                if (part is Link link1)
                {
                    if (link1.IsVisible())
                    {
                        if (link1.IsReadyToMeasureArrange())
                        {
                            link1.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                            link1.Arrange();
                        }
                        else
                        {
                            delay.Add(link1);
                        }
                    }
                }
            }
            foreach (var part in invalids)
            {
                if (part is Adornment adornment && part.IsVisible())
                {
                    if (part.IsReadyToMeasureArrange())
                    {
                        adornment.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                        adornment.Arrange();
                    }
                    else
                    {
                        delay.Add(adornment);
                    }
                }
            }
        }

        /// <summary>
        /// Brings a group up to date from the inside out. Still-invalid visible subgroups are
        /// handled recursively first, and other visible non-link members are measured and arranged
        /// at once. Next come member links not attached to this group, then the group itself, and
        /// last the links whose FromNode or ToNode is this group, so those are measured only after
        /// the group has been arranged. Invisible members are skipped entirely.
        /// </summary>
        void MeasureArrangeGroup(Group group)
        {
            List<Link> highers = new List<Link>();
            List<Link> context = new List<Link>();
            foreach (var part in group.MemberParts)
            {
                if (part.IsVisible())
                {
                    if (part is Group subgroup)
                    {
                        // A subgroup with none of the three invalid flags is left alone, whereas
                        // plain member nodes are measured every time.
                        if (part.InvalidMeasure || part.InvalidArrange || part.InvalidPosition)
                        {
                            MeasureArrangeGroup(subgroup);
                        }
                    }
                    else if (part is Link link)
                    {
                        // A link from this group to one of its own members goes into context,
                        // while a link between two members goes into highers.
                        if (link.FromNode == group || link.ToNode == group)
                        {
                            context.Add(link);
                        }
                        else
                        {
                            highers.Add(link);
                        }
                    }
                    else
                    {
                        part.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                        part.Arrange();
                    }
                }
            }
            for (int i = 0; i < highers.Count; i++)
            {
                Link link = highers[i];
                link.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                link.Arrange();
            }
            group.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
            group.Arrange();
            for (int i = 0; i < context.Count; i++)
            {
                Link link = context[i];
                link.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                link.Arrange();
            }
        }

        /// <summary>
        /// Does nothing unless viewport elements were invalidated or an animation is running.
        /// Otherwise each of the first l layers recomputes its in-view parts for viewport, then
        /// ValidateParts runs. This method does not clear _InvalidViewportElements itself.
        /// </summary>
        void SetInView(List<Layer> layers, int l, Diagram diagram, Rect viewport)
        {
            if (!this._InvalidViewportElements && !this.AnimationManager.IsAnimating) return;
            for (int i = 0; i < l; i++)
            {
                layers[i].SetInView(diagram, viewport);
            }
            ValidateParts();
        }

        /// <summary>
        /// Flushes links whose geometry was put off, but only outside nested transactions: while
        /// TransactionLevel is above 1 the queue is kept.
        /// </summary>
        internal void ClearDelayedGeometries()
        {
            if (this._DelayedGeometries.Count == 0) return;
            if (this.UndoManager.TransactionLevel > 1) return;
            // The dictionary is swapped for a fresh one before iterating. Links queued by
            // InvalidateOtherJumpOvers or InvalidateGeometry therefore land in the new dictionary
            // instead of the one being enumerated, and the while loop repeats until a round queues
            // nothing.
            while (this._DelayedGeometries.Count > 0)
            {
                var dg1 = this._DelayedGeometries;
                this._DelayedGeometries = new Dictionary<Link, Rect>();
                foreach (var item in dg1)
                {
                    var link = item.Key;
                    link.InvalidateOtherJumpOvers(item.Value);
                    link.InvalidateGeometry();
                }
            }
            // One draw invalidation covers all rounds.
            this.InvalidateDraw();
        }

        private protected void RedrawViewport(List<Rect> rects, List<Rect> viewRects, double x, double y)
        {
            if (this._Canvas == null)
            {
                Trace.Error("No canvas specified");
            }
            _ = this.AnimationManager._PendingAnimation;
        }

        /// <summary>
        /// Moves coll, or every part when coll is null, by offset. check is passed to GatherMembers
        /// as its dragging flag, so with check set, parts that can neither move nor copy are left
        /// out and nothing is gathered through them. The whole set goes into one map, so MoveParts2
        /// sees each part once.
        /// </summary>
        public void MoveParts(IEnumerable<Part>? coll, Point offset, bool check = false, DraggingOptions dragOptions = null)
        {
            if (dragOptions == null) dragOptions = GetDragOptions();
            // Without a ToolManager nothing moves, even for an explicit collection.
            if (this.ToolManager == null) return;
            Dictionary<Part, DraggingInfo> map = new Dictionary<Part, DraggingInfo>();
            if (coll != null)
            {
                foreach (var item in coll)
                {
                    GatherMembers(map, item, check, dragOptions);
                }
            }
            else
            {
                // Parts, Nodes and Links are all walked; GatherMembers ignores anything already in
                // map, so overlaps cost only a lookup.
                foreach (var item in Parts) { GatherMembers(map, item, check, dragOptions); }
                foreach (var item in Nodes) { GatherMembers(map, item, check, dragOptions); }
                foreach (var item in Links) { GatherMembers(map, item, check, dragOptions); }
            }
            MoveParts2(map, offset, dragOptions, check);

        }


        /// <summary>
        /// Adds p and whatever must move with it to map, recursing as it goes. map doubles as the
        /// visited set: the early ContainsKey return stops duplicates and keeps recursion through
        /// membership, links and trees from looping. When dragging, a part that can neither move
        /// nor copy is skipped unless groupsAlwaysMove is true. Within this method, that flag is
        /// set only from dragOptions.GroupsAlwaysMove while descending into a group's members.
        /// Adornments are never recorded, links get a null location and other parts their current
        /// Location.
        /// </summary>
        internal void GatherMembers(Dictionary<Part, DraggingInfo> map, Part p, bool dragging, DraggingOptions dragOptions = null, bool groupsAlwaysMove = false)
        {
            if (map.ContainsKey(p)) return;

            if (dragging)
            {
                if (!groupsAlwaysMove && !p.CanMove() && !p.CanCopy()) return;
            }

            if (dragOptions == null) dragOptions = GetDragOptions();

            if (p is Node node)
            {
                map[p] = _NewDraggingInfo(dragOptions, p, p.Location);
                if (p is Group group)
                {
                    // Members are gathered only when the group has a placeholder or DragsMembers
                    // is on.
                    if (group.HasPlaceholder() || dragOptions.DragsMembers)
                    {
                        foreach (var item in group.MemberParts)
                        {
                            GatherMembers(map, item, dragging, dragOptions, dragOptions.GroupsAlwaysMove);
                        }
                    }
                }
                // A connected link is taken only once both its ends are in map, so whichever end
                // is gathered second pulls it in. Example: for A and B joined by L, gathering A
                // finds B missing and skips L, then gathering B finds A present and adds L. A link
                // with a null end is never added here.
                foreach (var link in node.LinksConnected)
                {
                    if (!map.ContainsKey(link))
                    {
                        var fn = link.FromNode;
                        var tn = link.ToNode;
                        if (fn != null && map.ContainsKey(fn)
                            && tn != null && map.ContainsKey(tn))
                        {
                            GatherMembers(map, link, dragging, dragOptions, false);
                        }
                    }
                }
                // Each tree child is gathered with the same options, so with DragsTree a whole
                // subtree follows its root.
                if (dragOptions.DragsTree)
                {
                    foreach (var item in node.FindTreeChildrenNodes())
                    {
                        GatherMembers(map, item, dragging, dragOptions, false);
                    }
                }
            }
            else if (p is Link link)
            {
                map[p] = _NewDraggingInfo(dragOptions, p, null);
                // dragging a Link always moves any label Nodes
                foreach (var item in link.LabelNodes)
                {
                    GatherMembers(map, item, dragging, dragOptions);
                }
            }
            else if (p is Adornment)
            {
                return;
            }
            else
            {
                map[p] = _NewDraggingInfo(dragOptions, p, p.Location);
            }
        }

        /// <summary>
        /// Copies coll into a HashSet first, so a part listed twice is removed once, and
        /// enumeration of coll finishes before any part is removed. With check set, parts whose
        /// CanDelete is false stay. Each removal cascades through Remove.
        /// </summary>
        public Diagram RemoveParts(IEnumerable<Part> coll, bool check = false)
        {
            var hash = new HashSet<Part>(coll);
            foreach (var part in hash)
            {
                if (check)
                {
                    if (!part.CanDelete()) continue;
                }
                Remove(part);
            }
            return this;
        }

        public IDictionary<Part, Part> CopyParts(IEnumerable<Part> coll, Diagram diagram, bool check = false)
        {
            // The target diagram and check pass straight through to PartManager.CopyParts, which
            // supplies the returned dictionary.
            return PartManager.CopyParts(coll, diagram, check);
        }

        /// <summary>
        /// Uses the dictionary indexer, so a name that was never set and is not among the defaults
        /// throws KeyNotFoundException.
        /// </summary>
        internal object GetInputOption(string name)
        {
            return _InputOptions[name];
        }
        internal void SetInputOption(string name, object val)
        {
            _InputOptions[name] = val;
        }
        /// <summary>
        /// Replaces the whole table, dropping any option set earlier; the two numeric defaults are
        /// boxed doubles.
        /// </summary>
        private void ResetInputOptions()
        {
            _InputOptions = new Dictionary<string, object>()
            {
                ["extraTouchArea"] = 10.0,
                ["extraTouchThreshold"] = 10.0,
                ["hasGestureZoom"] = true
            };
        }

        /// <summary>
        /// Unlike GetInputOption, an unknown name yields null instead of throwing, so callers test
        /// the result's type, as InvalidateViewport does.
        /// </summary>
        [Undocumented]
        public object GetRenderingHint(string name)
        {
            if (_RenderingHints.TryGetValue(name, out var result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// minDrawingLength is also cached in _MinDrawingLength. The unboxing cast needs val to be
        /// a boxed double, so an int such as 1 throws InvalidCastException before the dictionary is
        /// touched. Every call triggers Redraw, even for an unchanged value.
        /// </summary>
        [Undocumented]
        public void SetRenderingHint(string name, object val)
        {
            if (name == "minDrawingLength")
            {
                _MinDrawingLength = (double)val;
            }
            _RenderingHints[name] = val;
            Redraw();
        }

        /// <summary>
        /// Restores six defaults and resets the cached _MinDrawingLength to match.
        /// imageSmoothingEnabled and defaultFont get no default, so CommitRenderingHints leaves
        /// those context settings alone until they are set.
        /// </summary>
        private void ResetRenderingHints()
        {
            this._RenderingHints = new Dictionary<object, object>()
            {
                ["drawShadows"] = true,
                ["textGreeking"] = true,
                ["viewportOptimizations"] = false,
                ["temporaryPixelRatio"] = true,
                ["pictureRatioOptimization"] = true,
                ["minDrawingLength"] = 1
            };
            _MinDrawingLength = 1;
        }

        /// <summary>
        /// Copies only three hints onto ctx, each only when present, and the casts require a bool,
        /// a bool and a Font. Other hints such as drawShadows are not applied here, and a null
        /// table leaves ctx untouched.
        /// </summary>
        private void CommitRenderingHints(IDrawingContext ctx)
        {
            var hints = _RenderingHints;
            if (hints == null) return;
            if (hints.TryGetValue("imageSmoothingEnabled", out var val))
            {
                ctx.ImageSmoothingEnabled = (bool)val;
            }
            if (hints.TryGetValue("pictureRatioOptimization", out val))
            {
                ctx.PictureRatioOptimization = (bool)val;
            }
            if (hints.TryGetValue("defaultFont", out val))
            {
                ctx.Font = (Font)val;
            }
        }

        /// <summary>
        /// SetInView returns early unless this flag is set or an animation is running.
        /// </summary>
        internal void InvalidateViewportElements()
        {
            if (!_InvalidViewportElements)
            {
                _InvalidViewportElements = true;
            }
        }

        /// <summary>
        /// With no rect, the whole diagram is marked for redraw. With a rect, the flag is set only
        /// when the rect is real and intersects ViewportBounds: for viewport (0,0,100,100), a rect
        /// at (200,200,10,10) sets nothing. RaiseInvalidateDraw runs in every case, including that
        /// one.
        /// </summary>
        internal void InvalidateDraw(Rect? rect1 = null)
        {
            if (rect1 == null)
            {
                this._InvalidDraw = true;
                RequestUpdate();
            }
            else
            {
                var vpb = ViewportBounds;
                if (rect1 is { } r && r.IsReal() && vpb.Intersects(r))
                {
                    this._InvalidDraw = true;
                    RequestUpdate();
                }
            }
            RaiseInvalidateDraw();
        }

        /// <summary>
        /// Reacts at most once per pending draw: if _InvalidDraw is already set it returns,
        /// otherwise it sets the flag and redraws at once. A temporaryPixelRatio hint that is
        /// missing or not a bool counts as false.
        /// </summary>
        private protected virtual void InvalidateViewport(Rect oldv, Rect newv)
        {
            if (this._InvalidDraw) return;
            this._InvalidDraw = true;

            bool temp;
            object val = GetRenderingHint("temporaryPixelRatio");
            if (val is bool tempbool)
            {
                temp = tempbool;
            }
            else
            {
                temp = false;
            }
            // The partial path needs viewportOptimizations on, a non-infinite scroll mode, zero
            // scroll margin and an unchanged viewport size. rr is the overlap of old and new
            // viewports, with its size scaled to pixels. Old (0,0,100,100) and new (30,0,100,100)
            // at scale 1 overlap 70 by 100, so UpdateViewport runs. New (150,0,100,100) gives r -
            // x = -50, clamped to 0, so Immediate redraws everything.
            if (GetRenderingHint("viewportOptimizations") is bool bb && bb &&
                this.ScrollMode != ScrollMode.Infinite &&
                this._ScrollMargin.Equals(0, 0, 0, 0) &&
                newv.Width == oldv.Width && newv.Height == oldv.Height)
            {
                var s = Scale;
                var x = Math.Max(oldv.X, newv.X);
                var y = Math.Max(oldv.Y, newv.Y);
                var r = Math.Min(oldv.X + oldv.Width, newv.X + newv.Width);
                var b = Math.Min(oldv.Y + oldv.Height, newv.Y + newv.Height);
                var rr = new Rect(x, y, Math.Max(0, r - x) * s, Math.Max(0, b - y) * s);
                if (rr.Width > 0 && rr.Height > 0)
                {
                    UpdateViewport(oldv, newv);
                }
                else
                {
                    Immediate();
                }
                // With the hint on, one more Immediate pass runs between EnableTempPixelRatio and
                // DisableTempPixelRatio(true), after the update above.
                if (temp)
                {
                    EnableTempPixelRatio();
                    Immediate();
                    DisableTempPixelRatio(true);
                }
            }
            else
            {
                if (temp)
                {
                    EnableTempPixelRatio();
                    Immediate();
                    DisableTempPixelRatio(true);
                }
                else
                {
                    Immediate();
                }
            }
        }
        /// <summary>
        /// Only sets the flag; UpdateScrollCore clears it when it recomputes the bars.
        /// </summary>
        private protected void InvalidateScroll()
        {
            if (!this._InvalidScrollBars) this._InvalidScrollBars = true;
        }

        /// <summary>
        /// The flag is cleared before UpdateCanvasSize, so an invalidation raised during the update
        /// stays set for the next call.
        /// </summary>
        private protected void ValidateCanvasSize()
        {
            if (!this._InvalidCanvasSize) return;
            this._InvalidCanvasSize = false;
            UpdateCanvasSize(this._CanvasWidth, this._CanvasHeight);
        }

        /// <summary>
        /// Viewport bounds are recomputed first. The backing size is the logical size times
        /// _PixelRatio, so 300 by 200 at ratio 2 gives 600 by 400. Only when Resize reports a
        /// change is a full redraw requested and the context cache cleared.
        /// </summary>
        private void UpdateCanvasSize(double width, double height)
        {
            SetViewportBounds();
            var wr = width * this._PixelRatio;
            var hr = height * this._PixelRatio;
            var changed = this._Ctx.Resize(wr, hr, width, height);
            if (changed)
            {
                this._InvalidDraw = true;
                this._Ctx.ClearContextCache(true);
            }
        }

        /// <summary>
        /// Reconciles canvas size, scroll-bar presence and scroll offsets with the host's client
        /// size and DocumentBounds, then publishes them through SetScrollInfo. It returns true
        /// early with no canvas, a set _ViewSize or an unreal viewport. It returns false after a
        /// redraw during a bar drag, or after OnViewportBoundsChanged when the canvas size changed
        /// or an animation is pending. Document distances times Scale give pixels.
        /// </summary>
        internal virtual bool UpdateScrollCore()
        {
            if (this._Canvas == null) return true;
            if (this._ViewSize.IsReal()) return true;
            var oldwidth = this._CanvasWidth;
            var oldheight = this._CanvasHeight;
            var vp = this.ViewportBounds;
            var oldvp = vp;
            if (!vp.IsReal()) return true;
            var canvasSizeChanged = false;
            // horzv is the width a present vertical bar takes and vertv the height a present
            // horizontal bar takes. The canvas excludes them, so canvas size plus these is the
            // expected client size.
            var horzv = this._HasVScroll ? this._ScrollBarBreadth : 0;
            var vertv = this._HasHScroll ? this._ScrollBarBreadth : 0;
            var scrollInfo = GetScrollInfo();
            var scw = scrollInfo.Width;
            var sch = scrollInfo.Height;
            var scw2 = scrollInfo.ClientWidth;
            var sch2 = scrollInfo.ClientHeight;
            var scl = scrollInfo.Left;

            // A non-finite client measurement is replaced by the expected value, so it never
            // counts as a change. Example: canvas width 483 with a 17-wide vertical bar expects
            // 500. A client width of 600 differs, so both bars are dropped and the canvas takes
            // the full 600.
            var w = GetClientWidth();
            w = Util.IsFinite(w) ? w : oldwidth + horzv;
            var h = GetClientHeight();
            h = Util.IsFinite(h) ? h : oldheight + vertv;
            if (w != oldwidth + horzv || h != oldheight + vertv)
            {
                this._HasVScroll = false;
                this._HasHScroll = false;
                horzv = 0;
                vertv = 0;
                this._CanvasWidth = w;
                this._CanvasHeight = h;
                this._InvalidCanvasSize = true;
                canvasSizeChanged = true;
                SetViewportBounds();
                vp = this.ViewportBounds;
            }
            if (!canvasSizeChanged && !this._HasVScroll && !this._HasHScroll && !this._HasHorizontalScrollbar && !this._HasVerticalScrollbar)
            {
                return true;
            }
            this._InvalidScrollBars = false;
            var docbnds = DocumentBounds;
            double mleft, mright, mtop, mbottom;
            double vw = vp.Width;
            double vh = vp.Height;
            var sm = this._ScrollMargin;
            mleft = 0;
            mright = 0;
            mtop = 0;
            mbottom = 0;
            // Scroll margins always count when ContentAlignment is not a spot; with a spot
            // alignment they count only on an axis where the document is larger than the viewport.
            var ca = ContentAlignment;
            if (!ca.IsSpot())
            {
                mleft = sm.Left;
                mright = sm.Right;
                mtop = sm.Top;
                mbottom = sm.Bottom;
            }
            else
            {
                if (docbnds.Width > vw)
                {
                    mleft = sm.Left;
                    mright = sm.Right;
                }
                if (docbnds.Height > vh)
                {
                    mtop = sm.Top;
                    mbottom = sm.Bottom;
                }
            }
            // width and height are the document plus margins in document units. The viewport's
            // right and bottom are widened by any present bar, so edges are measured as if that
            // bar were absent.
            var width = docbnds.Width + mleft + mright;
            var height = docbnds.Height + mtop + mbottom;
            var docLeft = docbnds.X - mleft;
            var vpLeft = vp.X;
            var docRight = docbnds.Right + mright;
            var vpRight = vp.Right + horzv;
            var docTop = docbnds.Y - mtop;
            var vpTop = vp.Y;
            var docBottom = docbnds.Bottom + mbottom;
            var vpBottom = vp.Bottom + vertv;
            var newHMax = (double)1;
            var newVMax = (double)1;
            var oldScale = Scale;
            // Overflow compares sizes in document units: client width 500 at scale 2 is 250 units,
            // so a 300-wide document overflows.
            var overflowsH = width > w / oldScale;
            var overflowsV = height > h / oldScale;
            // Only in Document scroll mode are extents computed here; otherwise newHMax and
            // newVMax stay 1, meaning no bar.
            if (this.ScrollMode == ScrollMode.Document && (overflowsH || overflowsV))
            {
                if (overflowsH && HasHorizontalScrollbar && AllowHorizontalScroll)
                {
                    newHMax = 1;
                    // Each candidate is an overflow distance in pixels plus the canvas size, and
                    // the largest wins; the +1 allowances ignore overflows of one unit or less.
                    // Example: docLeft -50, vpLeft 0, scale 1 and canvas width 500 give 550.
                    if (docLeft + 1 < vpLeft) newHMax = Math.Max(((vpLeft - docLeft) * oldScale) + this._CanvasWidth, newHMax);
                    if (docRight > vpRight + 1) newHMax = Math.Max(((docRight - vpRight) * oldScale) + this._CanvasWidth, newHMax);
                    if (vw + horzv + 1 < width) newHMax = Math.Max(((width - vw) * oldScale) + this._CanvasWidth, newHMax);
                }
                if (overflowsV && HasVerticalScrollbar && AllowVerticalScroll)
                {
                    newVMax = 1;
                    if (docTop + 1 < vpTop) newVMax = Math.Max(((vpTop - docTop) * oldScale) + this._CanvasHeight, newVMax);
                    if (docBottom > vpBottom + 1) newVMax = Math.Max(((docBottom - vpBottom) * oldScale) + this._CanvasHeight, newVMax);
                    if (vh + vertv + 1 < height) newVMax = Math.Max(((height - vh) * oldScale) + this._CanvasHeight, newVMax);
                }
            }
            var needsHScroll = newHMax != 1;
            var needsVScroll = newVMax != 1;
            // When exactly one bar is needed, it takes room from the other axis. Both axes are
            // therefore re-evaluated with the viewport shrunk by that bar, which may make the
            // second bar necessary too.
            if (!(needsHScroll & needsVScroll) && (needsHScroll || needsVScroll))
            {
                overflowsH = width >= vw + horzv;
                overflowsV = height >= vh + vertv;
                if (needsVScroll) vpRight -= this._ScrollBarBreadth;
                if (needsHScroll) vpBottom -= this._ScrollBarBreadth;

                if (overflowsH && HasHorizontalScrollbar && AllowHorizontalScroll)
                {
                    newHMax = 1;
                    if (docLeft + 1 < vpLeft) newHMax = Math.Max(((vpLeft - docLeft) * oldScale) + this._CanvasWidth, newHMax);
                    if (docRight > vpRight + 1) newHMax = Math.Max(((docRight - vpRight) * oldScale) + this._CanvasWidth, newHMax);
                    if (vw + 1 < width) newHMax = Math.Max(((width - vw) * oldScale) + this._CanvasWidth, newHMax);
                }
                needsHScroll = newHMax != 1;

                // subh is the canvas height for the vertical extent, corrected by one bar breadth
                // when the horizontal bar is about to appear or disappear.
                var subh = this._CanvasHeight;
                if (needsHScroll != this._HasHScroll)
                {
                    subh = needsHScroll ? this._CanvasHeight - _ScrollBarBreadth : this._CanvasHeight + _ScrollBarBreadth;
                }
                if (overflowsV && HasVerticalScrollbar && AllowVerticalScroll)
                {
                    newVMax = 1;
                    if (docTop + 1 < vpTop) newVMax = Math.Max(((vpTop - docTop) * oldScale) + subh, newVMax);
                    if (docBottom > vpBottom + 1) newVMax = Math.Max(((docBottom - vpBottom) * oldScale) + subh, newVMax);
                    if (vh + 1 < height) newVMax = Math.Max(((height - vh) * oldScale) + subh, newVMax);

                }
                needsVScroll = newVMax != 1;
            }
            // While a bar is being dragged and neither bar changes, the scroll info is left as it
            // is; only a changed canvas size triggers an immediate redraw.
            if (this._ScrollBarMoving && needsHScroll == this._HasHScroll && needsVScroll == this._HasVScroll)
            {
                if (oldwidth != this._CanvasWidth || oldheight != this._CanvasHeight)
                {
                    Immediate();
                }
                return false;
            }
            double xLeftOffset = double.NaN;
            // Showing or hiding a bar takes its breadth from, or gives it back to, the canvas,
            // never going below 1 pixel.
            if (needsHScroll != this._HasHScroll)
            {
                if (newHMax == 1)
                {
                    this._CanvasHeight += this._ScrollBarBreadth;
                }
                else
                {
                    this._CanvasHeight = Math.Max(this._CanvasHeight - this._ScrollBarBreadth, 1);
                }
                canvasSizeChanged = true;
            }
            this._HasHScroll = needsHScroll;
            if (needsVScroll != this._HasVScroll)
            {
                if (newVMax == 1)
                {
                    this._CanvasWidth += this._ScrollBarBreadth;
                }
                else
                {
                    this._CanvasWidth = Math.Max(this._CanvasWidth - this._ScrollBarBreadth, 1);
                }
                canvasSizeChanged = true;
                // In right-to-left mode, a vertical bar change sets the canvas left offset, and
                // Position moves by breadth / Scale document units: breadth 17 at scale 0.5 shifts
                // 34 units.
                if (this._IsRTL)
                {
                    if (needsVScroll)
                    {
                        xLeftOffset = this._ScrollBarBreadth;
                        Position = new Point(this._Position.X + (this._ScrollBarBreadth / Scale), this._Position.Y);
                    }
                    else
                    {
                        xLeftOffset = 0;
                        Position = new Point(this._Position.X - (this._ScrollBarBreadth / Scale), this._Position.Y);
                    }
                }
            }
            if (canvasSizeChanged)
            {
                SetViewportBounds();
            }
            this._HasVScroll = needsVScroll;
            if (canvasSizeChanged)
            {
                this._InvalidCanvasSize = true;
            }
            // newLeft starts from the current scroll left. It is measured from the padded
            // document's left edge when the document is wider than the viewport. It becomes the
            // previous Width minus ClientWidth when content extends only on the left, or
            // Position.X times scale when it extends only on the right.
            var newLeft = scl;
            if (HasHorizontalScrollbar && AllowHorizontalScroll)
            {
                if (vw + 1 < width)
                {
                    var pos = Position;
                    newLeft = (pos.X - docLeft) * oldScale;
                }
                else if (docLeft + 1 < vpLeft)
                {
                    newLeft = scw - scw2;
                }
                else if (docRight > vpRight + 1)
                {
                    var pos = Position;
                    newLeft = pos.X * oldScale;
                }
            }

            // reverse mirrors the offset, so Width 1000, ClientWidth 500 and newLeft 100 give 400;
            // negative gives that magnitude negated. Any other scroll type keeps newLeft.
            if (this._IsRTL)
            {
                switch (this._RtlScrollType)
                {
                    case "negative":
                        newLeft = -(scw - newLeft - scw2);
                        break;
                    case "reverse":
                        newLeft = scw - newLeft - scw2;
                        break;
                }
            }
            // newTop follows the same rules as newLeft but starts at 0 instead of the current top.
            double newTop = 0;
            if (this.HasVerticalScrollbar && this.AllowVerticalScroll)
            {
                if (vh + 1 < height)
                {
                    var pos = this.Position;
                    newTop = (pos.Y - docTop) * oldScale;
                }
                else if (docTop + 1 < vpTop)
                {
                    newTop = sch - sch2;
                }
                else if (docBottom > vpBottom + 1)
                {
                    var pos = Position;
                    newTop = pos.Y * oldScale;
                }
            }
            double xw = this._CanvasWidth;
            double yh = this._CanvasHeight;
            // Width and Height add back any present bar, Left and Top are clamped at 0, and
            // ClientWidth and ClientHeight carry the computed extents. CanvasLeft stays NaN unless
            // a right-to-left bar change set it.
            SetScrollInfo(new ScrollInfo()
            {
                Width = xw + (this._HasVScroll ? this._ScrollBarBreadth : 0),
                Height = yh + (this._HasHScroll ? this._ScrollBarBreadth : 0),
                Left = Math.Max(newLeft, 0),
                Top = Math.Max(newTop, 0),
                ClientWidth = newHMax,
                ClientHeight = newVMax,
                CanvasLeft = xLeftOffset
            });

            // The change is reported against the viewport read at entry.
            if (oldwidth != xw || oldheight != yh || this.AnimationManager._PendingAnimation)
            {
                OnViewportBoundsChanged(oldvp, ViewportBounds, oldScale, canvasSizeChanged);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Renders the diagram into ctx at the given scale and document position instead of onto
        /// its own canvas. ctx is sized to size with no pixel ratio applied. The diagram's scale
        /// and in-view state are borrowed for the duration and restored in the finally block.
        /// </summary>
        private void DrawForeign(IDrawingContext ctx, Margin padding, Size size, double scale, Point position, IEnumerable<Part>? parts = null, string? background = null, bool showTemporary = false, bool showGrid = false)
        {
            if (this._Ctx != null)
            {
                // The diagram's own pending canvas size is applied and its context cache cleared
                // before the shared scale is swapped.
                ValidateCanvasSize();
                this._Ctx.ClearContextCache(true);
            }
            ctx.ClearContextCache(true);
            ctx.Resize(size.Width, size.Height, size.Width, size.Height);
            // Forces the SetInView below to recompute visibility for the foreign bounds instead of
            // returning early.
            InvalidateViewportElements();
            this._IsDrawingForeign = true;
            var oldScale = this._Scale;
            this._Scale = scale;
            var layers = this._Layers;
            var l = this._Layers.Count;
            try
            {
                // bounds is the document area covered: size 400 by 300 at scale 2 from position
                // (10,20) gives (10,20,200,150). The background grid covers that area inflated by
                // padding, while visibility uses the uninflated bounds.
                var bounds = new Rect(position.X, position.Y, size.Width / scale, size.Height / scale);
                var inflated = bounds;
                inflated = inflated.Inflate(padding);
                _UpdateBackgroundGrid(inflated);

                ValidateParts();
                SetInView(layers, l, this, bounds);
                ctx.BeginDraw();
                ctx.SetTransform(1, 0, 0, 1, 0, 0);
                ctx.ClearRect(0, 0, size.Width, size.Height);

                if (background != null && background != "")
                {
                    ctx.FillStyle = background;
                    ctx.FillRect(0, 0, (float)size.Width, (float)size.Height);
                }

                // A pixel is padding plus (document point - position) times scale, so position
                // lands at the padded top-left corner. With scale 2 and left padding 5, document x
                // 15 from position x 10 maps to pixel 15.
                Transform trans = new Transform();
                trans.Reset();
                trans.Translate(padding.Left, padding.Top);
                trans.Scale(scale);
                if (position.X != 0 || position.Y != 0)
                {
                    trans.Translate(-position.X, -position.Y);
                }
                ctx.SetTransform(trans.M11, trans.M12, trans.M21, trans.M22, trans.Dx, trans.Dy);
                ctx.CommitTransform();
                CommitRenderingHints(ctx);
                ctx.GlobalAlpha = _Opacity;
                Layer gridlayer = FindLayer("Grid");

                // Null entries are dropped and grid-layer parts are kept only with showGrid; each
                // layer then draws just the parts in that set.
                if (parts != null)
                {
                    var hash = new HashSet<Part>();
                    var enumerator = parts.GetEnumerator();
                    while (enumerator.MoveNext())
                    {
                        var part = enumerator.Current;
                        if (part != null)
                        {
                            if (showGrid || part.Layer != gridlayer)
                            {
                                hash.Add(part);
                            }
                        }
                    }
                    for (int i = 0; i < l; i++)
                    {
                        layers[i].DrawOnly(ctx, this, hash, showTemporary);
                    }
                }
                else
                {
                    // The grid layer draws only with showGrid, and is then passed true as its
                    // third argument instead of showTemporary.
                    for (int i = 0; i < l; i++)
                    {
                        var layer = layers[i];
                        if (layer == gridlayer)
                        {
                            if (showGrid)
                            {
                                layer.Draw(ctx, this, true);
                            }
                        }
                        else
                        {
                            layer.Draw(ctx, this, showTemporary);
                        }
                    }
                }
                this._IsDrawingForeign = false;
            }
            finally
            {
                // Runs even if drawing throws. Scale is restored, cached context state dropped,
                // and visibility recomputed for the real ViewportBounds, so later drawing is not
                // based on the foreign bounds; the grid is invalidated for the same reason.
                ctx.EndDraw();
                this._Scale = oldScale;
                if (this._Ctx != null)
                {
                    this._Ctx.ClearContextCache(true);
                }
                InvalidateViewportElements();
                SetInView(layers, l, this, this.ViewportBounds);
                _InvalidateBackgroundGrid();
            }
        }
        #region Adding/Removing API

        /// <summary>
        /// A part already in this diagram is left as is, and one in another diagram is reported
        /// through Trace.ArgumentError. The layer comes from LayerName, with the default-layer
        /// lookup as fallback.
        /// </summary>
        public Diagram Add(Part part)
        {
            var dia = part.Diagram;
            if (dia == this) return this;
            if (dia != null)
            {
                Trace.ArgumentError("part", "Cannot add part " + part.ToString() + " to " + ToString(0) + ". It is already a part of " + dia.ToString(0));
            }
            var layer = FindLayer(part.LayerName);
            if (layer == null)
            {
                layer = FindLayer("");
            }
            if (layer == null)
            {
                Trace.Error("Cannot add a Part when unable find a Layer named \"" + part.LayerName + "\" and there is no default Layer");
            }
            if (part.Layer == layer)
            {
                return this;
            }
            // A change event is raised only for a non-negative index, and parts in temporary
            // layers do not invalidate document bounds.
            var idx = layer.InternalAdd(99999999, part, part.Diagram == this);
            if (idx >= 0)
            {
                RaiseChangedEvent(Models.ChangeType.Insert, "Parts", layer, null, part, null, idx);
            }
            if (!layer.IsTemporary)
            {
                InvalidateDocumentBounds();
            }
            // Layout is invalidated with the Added condition, and LayerChanged is called with no
            // old layer.
            part.InvalidateLayout(LayoutConditions.Added);
            part.LayerChanged?.Invoke(part, null, layer);
            return this;
        }

        /// <summary>
        /// Registers a part that has just entered the diagram: PartManager bookkeeping, pictures in
        /// every panel, item-list panels of data-bound parts and shared-data bindings. Placeholder
        /// parts get their measure invalidated. Pending arrange or position work is queued through
        /// InvalidatePart before NotifyDiagram runs.
        /// </summary>
        internal void InternalAdd(Part part)
        {
            PartManager.InternalAdd(part);
            part.WalkPanels((p) =>
            {
                this.RememberPictures(p);
            });
            if (part.HasPlaceholder())
            {
                part.InvalidateMeasure();
            }
            if (part.Data != null)
            {
                part.WalkPanels(p =>
                {
                    this.PartManager.RememberItemListPanel(p, null);
                });
            }
            // Bindings to the model's shared data were skipped while the part was in no diagram.
            if (Model?.SharedData != null)
            {
                part.WalkPanels(p =>
                {
                    if (p == part || p.Data != null) p.UpdateTargetBindings();
                });
            }
            if (part.InvalidArrange || part.InvalidPosition)
            {
                InvalidatePart(part);
            }
            part.NotifyDiagram(true, this);
            // A part that counts toward document bounds redraws its drawn area and invalidates
            // DocumentBounds; any other visible part only redraws its area. Unreal bounds skip the
            // area redraw.
            if (part.CanIncludeBounds())
            {
                if (part.ActualBounds.IsReal())
                {
                    InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
                }
                InvalidateDocumentBounds();
            }
            else if (part.IsVisible())
            {
                if (part.ActualBounds.IsReal())
                {
                    InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
                }
            }
            RequestUpdate();
        }

        /// <summary>
        /// Undoes InternalAdd. Adornments are cleared first, then PartManager and panel bookkeeping
        /// is dropped. The part leaves _InvalidParts so a pending validation skips it, and a node
        /// that CanAvoid invalidates the position array.
        /// </summary>
        internal void InternalRemove(Part part)
        {
            part.ClearAdornments();
            PartManager.InternalRemove(part);
            // The pictures remembered when the part was added are forgotten.
            part.WalkPanels(p => this.ForgetPictures(p));
            if (part.Data != null)
            {
                part.WalkPanels(p =>
                {
                    this.PartManager.ForgetItemListPanel(p, this);
                });
            }
            this._InvalidParts.Remove(part);
            if (part is Node node)
            {
                if (node.CanAvoid())
                    InvalidatePositionArray(node);
            }
            // The vacated area is redrawn under the same rules as in InternalAdd.
            if (part.CanIncludeBounds())
            {
                if (part.ActualBounds.IsReal())
                {
                    InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
                }
                InvalidateDocumentBounds();
            }
            else if (part.IsVisible())
            {
                if (part.ActualBounds.IsReal())
                {
                    InvalidateDraw(part.GetDrawnSize(part.ActualBounds));
                }
            }
            RequestUpdate();
        }

        public Diagram Remove(Part part)
        {
            this.DoRemove(part, true);
            return this;
        }
        /// <summary>
        /// Does nothing for a part with no layer or whose layer belongs to another diagram.
        /// Selection and highlight are cleared and layout invalidated while the part is still in
        /// its layer. With cascade, DeleteCascade runs before the layer removal, and the Remove
        /// event is raised only when the layer reports an index.
        /// </summary>
        internal void DoRemove(Part part, bool cascade)
        {
            var layer = part.Layer;
            if (layer == null) return;
            if (layer.Diagram != this)
            {
                return;
            }
            part.IsSelected = false;
            part.IsHighlighted = false;
            part.InvalidateLayout(LayoutConditions.Removed);
            if (cascade)
            {
                part.DeleteCascade();
            }
            var idx = layer.InternalRemove(-1, part);
            if (idx >= 0)
            {
                RaiseChangedEvent(Models.ChangeType.Remove, "Parts", layer, part, null, idx, null);
            }
            part.LayerChanged?.Invoke(part, layer, null);
        }

        #endregion
    }
}
