using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Northwoods.Go
{
    /// <summary>
    /// Represents the diagram data and rendering behavior for a graph editing surface.
    /// </summary>
    public partial class Diagram : IDiagram, Tools.IHasContextMenu, Tools.IHasToolTip
    {
        // The background grid is a fixed, non-interactive Panel that fills the currently
        // visible rectangle, so the grid pattern always appears to lie under the diagram.
        internal void _UpdateBackgroundGrid(Rect? viewRect = null)
        {
            var grid = _Grid;
            // Nothing happens unless the grid is visible and placed in a Part and a Layer.
            if (grid == null || !grid.Visible || grid.Part == null || grid.Layer == null) return;
            Rect? vr = viewRect ?? _ViewportBounds;
            // Falls back to the current viewport; a null or non-real rectangle leaves the grid as
            // it is.
            if (vr == null || !vr.Value.IsReal()) return;
            double wid = vr.Value.Width;
            double hgt = vr.Value.Height;
            // If viewport-aligned, the grid shouldn't pan with the viewport.
            grid.Scale = 1;
            // Scale and Angle are reset on every update, so the Width and Height set below are
            // used unscaled and unrotated.
            grid.Angle = 0;
            if (grid.Layer.IsViewportAligned)
            {
                // The viewport size in document units is multiplied by Scale. Example: a 400x300
                // viewport at Scale 2 gives an 800x600 grid.
                grid.Width = wid * Scale;
                grid.Height = hgt * Scale;
                grid.Part.Alignment = Spot.TopLeft;
            }
            else
            {
                var cellSize = grid.ComputeTileSize();
                // A non-real tile size leaves the grid as it was.
                if (!cellSize.IsReal()) return;
                // Expand the grid dimension to show 1 cell horizontally and vertically outside the viewport.
                grid.Width = wid + cellSize.Width * 2;
                // Example: viewport width 500 with 20-unit cells gives a grid 540 wide.
                grid.Height = hgt + cellSize.Height * 2;
                // Find nearest global grid edge to the viewport left/top.
                var pt = Geo.FindNearestInfiniteGridPoint(vr.Value.X, vr.Value.Y, 0, 0, cellSize.Width, cellSize.Height);
                // Offset position by one additional cell size horizontally and vertically.
                pt = pt.Offset(-cellSize.Width, -cellSize.Height);
                // Location stays on a global grid point, so the pattern lines up with document
                // coordinates while the panel follows the view. Example with 20-unit cells: a
                // nearest grid point of (100, 40) becomes Location (80, 20).
                grid.Part.Location = pt;
            }
            // Bounds are refreshed after the size and location changes.
            grid.Part.EnsureBounds();
        }

        /// <summary>
        /// Only marks the grid stale and requests a redraw; the grid itself is not rebuilt here.
        /// </summary>
        internal void _InvalidateBackgroundGrid()
        {
            _GridValid = false;
            InvalidateDraw();
        }

        /// <summary>
        /// Clears the <see cref="Selection" /> collection.
        /// </summary>
        /// <param name="skipsEvents">
        ///   If true, does not raise the <see cref="ChangingSelection" /> and 
        ///   <see cref="ChangedSelection" /> events.
        /// </param>
        public void ClearSelection(bool skipsEvents = false)
        {
            var coll = _Selection;
            // An empty selection returns early, so no selection events are raised.
            if (coll.Count == 0)
            {
                return;
            }

            if (!skipsEvents)
            {
                RaiseChangingSelection(coll);
            }

            // Iterates a copy, since changing IsSelected may change the collection; the Clear
            // afterwards leaves it empty either way.
            foreach (var part in coll.ToArray())
            {
                part.IsSelected = false;
            }
            coll.Clear();

            if (!skipsEvents)
            {
                RaiseChangedSelection(coll);
            }
        }

        /// <summary>
        /// Select a single part, clearing the selection first.
        /// </summary>
        public void Select(Part part)
        {
            if (part == null)
            {
                return;
            }
            // Parts in another diagram are ignored.
            if (part.Layer.Diagram == this)
            {
                // Nothing changes when the part is already the only selected part. Each change
                // raises exactly one ChangingSelection/ChangedSelection pair, since ClearSelection
                // is told to skip its own.
                if (!part.IsSelected || Selection.Count > 1)
                {
                    RaiseChangingSelection(Selection);
                    ClearSelection(true);
                    part.IsSelected = true;
                    RaiseChangedSelection(Selection);
                }
            }
        }

        /// <summary>
        /// Select a collection of parts, clearing the selection first.
        /// </summary>
        public void Select(IEnumerable<Part> coll)
        {
            // Events are raised here, so ClearSelection skips its own. ChangedSelection receives
            // coll rather than Selection, and parts are not checked against this diagram.
            RaiseChangingSelection(Selection);
            ClearSelection(true);
            foreach (var part in coll)
            {
                part.IsSelected = true;
            }
            RaiseChangedSelection(coll);
        }

        /// <summary>
        /// Clears the diagram's highlight state.
        /// </summary>
        public void ClearHighlighteds()
        {
            // Iterates a copy, since changing IsHighlighted may change the collection; the Clear
            // afterwards leaves it empty either way.
            var coll = _Highlighteds;
            if (coll.Count > 0)
            {
                foreach (var part in coll.ToArray())
                {
                    part.IsHighlighted = false;
                }
                coll.Clear();
            }
        }

        /// <summary>
        /// Highlight a single part.
        /// </summary>
        public void Highlight(Part part)
        {
            if (part != null)
            {
                if (part.Layer.Diagram == this)
                {
                    // don't try to highlight things in other Diagrams
                    if (!part.IsHighlighted || Highlighteds.Count > 1)
                    {
                        // Nothing changes when the part is already the only highlighted part;
                        // otherwise all highlights are cleared first. No events are raised.
                        ClearHighlighteds();
                        part.IsHighlighted = true;
                    }
                }
            }
        }

        /// <summary>
        /// Highlight a collection of parts, clearing highlighting state on parts that were highlighted before and are no longer to be.
        /// </summary>
        public void Highlight(IEnumerable<Part> coll)
        {
            // Duplicates in coll collapse in the union. Union is deferred, so coll is enumerated
            // again each time newHighlights is used and must be enumerable more than once.
            var newHighlights = new HashSet<Part>().Union(coll);

            // disable highlighting on parts not in this next set
            foreach (var p in new HashSet<Part>(Highlighteds).Except(newHighlights))
            {
                p.IsHighlighted = false;
            }

            // now highlight the rest
            foreach (var p in newHighlights)
            {
                if (p == null)
                {
                    Trace.ArgumentError("coll", "Diagram.HighlightCollection given something that is not a Part: " + p);
                }
                p.IsHighlighted = true;
            }
        }

        /// <summary>
        /// Scroll the diagram document.
        /// </summary>
        /// <remarks>
        /// Line scrolling uses <see cref="ScrollVerticalLineChange"/> or <see cref="ScrollHorizontalLineChange"/>. <br/>
        /// Page scrolling moves by the viewport size less one line. <br/>
        /// Document scrolling moves to the corresponding edge of the document bounds. <br/>
        /// </remarks>
        /// <param name="unit"></param>
        /// <param name="dir"></param>
        /// <param name="dist">The distance for pixel scrolling, or the number of lines or pages to scroll.</param>
        public void Scroll(ScrollUnit unit, ScrollDirection dir, double dist = 1)
        {
            // True for both Up and Down: vertical directions use the vertical line change and the
            // viewport height.
            var isDown = dir == ScrollDirection.Up || dir == ScrollDirection.Down;
            var amt = 0d;
            if (unit == ScrollUnit.Pixel)
            {
                // document units, i.e. device-independent pixels
                amt = dist;
            }
            else if (unit == ScrollUnit.Line)
            {
                // Example: dist 3 with a vertical line change of 16 gives 48, which is divided by
                // Scale below.
                amt = dist * (isDown ? ScrollVerticalLineChange : ScrollHorizontalLineChange);
            }
            else if (unit == ScrollUnit.Page)
            {
                var pageChange = isDown ? ViewportBounds.Height : ViewportBounds.Width;
                // ViewportBounds is in document units; multiplying by Scale gives screen DIPs, the
                // same unit as the line changes.
                pageChange *= Scale;
                // A zero-sized viewport leaves amt at 0, so Position is reassigned unchanged.
                if (pageChange != 0)
                {
                    // One line of the previous page stays in view, and Max keeps the step from
                    // going negative when the viewport is smaller than a line. Example: height 300
                    // at Scale 2 is 600, minus 16 is 584, which becomes 292 document units after
                    // the division below.
                    pageChange = System.Math.Max(pageChange - (isDown ? ScrollVerticalLineChange : ScrollHorizontalLineChange), 0);
                    amt = dist * pageChange;
                }
            }
            else if (unit == ScrollUnit.Document)
            {
                // Document scrolling sets Position directly and returns before the Scale division;
                // only the scrolled axis changes.
                var b = DocumentBounds;
                var vb = ViewportBounds;
                Point point;
                if (dir == ScrollDirection.Up)
                {
                    point = new Point(vb.X, b.Y);
                    Position = point;
                    return;
                }
                if (dir == ScrollDirection.Left)
                {
                    point = new Point(b.X, vb.Y);
                    Position = point;
                    return;
                }
                if (dir == ScrollDirection.Down)
                {
                    // Puts the viewport's bottom edge on the document's bottom edge.
                    point = new Point(vb.X, b.Bottom - vb.Height);
                    Position = point;
                    return;
                }
                if (dir == ScrollDirection.Right)
                {
                    // Puts the viewport's right edge on the document's right edge.
                    point = new Point(b.Right - vb.Width, vb.Y);
                    Position = point;
                }
                // Any other direction returns without moving and without the exception used for
                // pixel, line and page scrolling.
                return;
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("unit", unit, "Not a ScrollUnit");
            }

            // finally apply direction and viewport scale
            amt /= Scale;
            // Example: amt 48 at Scale 2 moves Position by 24 document units.
            var pos = Position;
            if (dir == ScrollDirection.Up)
            {
                pos.Y = Position.Y - amt;
            }
            else if (dir == ScrollDirection.Down)
            {
                pos.Y = Position.Y + amt;
            }
            else if (dir == ScrollDirection.Left)
            {
                pos.X = Position.X - amt;
            }
            else if (dir == ScrollDirection.Right)
            {
                pos.X = Position.X + amt;
            }
            else
            {
                throw new System.ArgumentOutOfRangeException("dir", dir, "Not a ScrollDirection");
            }
            Position = pos;
        }

        /// <summary>
        /// If the given rectangular area in document coordinates is not within the viewport, scroll so that it is centered in the viewport.
        /// </summary>
        /// <remarks>This differs from Scroll behavior which scrolls relative to the current position by a defined amount, rather than scrolling to include an absolute area.</remarks>
        /// <param name="r"></param>
        public void ScrollToRect(Rect r)
        {
            var vr = ViewportBounds;
            // assume the ViewportBounds already takes Scale into account: r does also
            if (vr.Contains(r))
            {
                return;
            }
            // Example: r centered at (500, 300) in a 400x200 viewport gives Position (300, 200).
            var p = r.Center;
            p.X -= vr.Width / 2;
            p.Y -= vr.Height / 2;
            Position = p;
        }

        /// <summary>
        /// Scrolls to the position so that the given rectangular area in document coordinates at the scroll-view's center.
        /// </summary>
        /// <param name="r"></param>
        public void CenterRect(Rect r)
        {
            // Unlike ScrollToRect, this always moves, even when r is already fully visible.
            var vr = ViewportBounds;
            var p = r.Center;
            p.X -= vr.Width / 2;
            p.Y -= vr.Height / 2;
            Position = p;
        }

        /// <summary>
        /// Convert a point in document coordinates into where it would appear in the viewport.
        /// </summary>
        /// <param name="p"></param>
        /// <returns>A point in viewport coordinates, which lies on the <see cref="Viewport"/> element.</returns>
        public Point TransformDocToView(Point p)
        {
            // The shared _Transform instance is rebuilt from _Scale and _Position on every call.
            var transform = _Transform;
            transform.Reset();
            if (_Scale != 1) transform.Scale(_Scale);
            var l = _Position;
            if (l.X != 0 || l.Y != 0)
            {
                // A non-finite position skips the translation, leaving only the scale.
                if (double.IsFinite(l.X) && double.IsFinite(l.Y))
                {
                    // minus since translating an object is equivalent to translating the matrix by the opposite amount
                    transform.Translate(-l.X, -l.Y);
                }
            }
            return p.Transform(_Transform);
        }

        internal Rect TransformRectDocToView(Rect rect)
        {
            // Uses _Transform as last built by TransformDocToView or TransformViewToDoc; it is not
            // rebuilt here, so one of them must have run with the current scale and position.
            var matrix = _Transform;
            var left = rect.X;
            var top = rect.Y;
            var right = left + rect.Width;
            var bottom = top + rect.Height;
            var m11 = matrix.M11;
            var m12 = matrix.M12;
            var m21 = matrix.M21;
            var m22 = matrix.M22;
            var dx = matrix.Dx;
            var dy = matrix.Dy;
            // All four corners are transformed and their bounding box is returned, so the result
            // also encloses the rect under rotation or skew. Example: scale 2 with Dx = Dy = -20
            // maps (10, 10, 5, 5) to (0, 0, 10, 10).
            var p1x = left * m11 + top * m21 + dx;
            var p1y = left * m12 + top * m22 + dy;
            var p2x = right * m11 + top * m21 + dx;
            var p2y = right * m12 + top * m22 + dy;
            var p3x = left * m11 + bottom * m21 + dx;
            var p3y = left * m12 + bottom * m22 + dy;
            var p4x = right * m11 + bottom * m21 + dx;
            var p4y = right * m12 + bottom * m22 + dy;
            var minX = p1x;
            var maxX = p1x;
            var minY = p1y;
            var maxY = p1y;
            minX = System.Math.Min(minX, p2x);
            maxX = System.Math.Max(maxX, p2x);
            minY = System.Math.Min(minY, p2y);
            maxY = System.Math.Max(maxY, p2y);
            minX = System.Math.Min(minX, p3x);
            maxX = System.Math.Max(maxX, p3x);
            minY = System.Math.Min(minY, p3y);
            maxY = System.Math.Max(maxY, p3y);
            minX = System.Math.Min(minX, p4x);
            maxX = System.Math.Max(maxX, p4x);
            minY = System.Math.Min(minY, p4y);
            maxY = System.Math.Max(maxY, p4y);
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        // Combined DPI scale used to snap content to pixel boundaries.
        internal double _PixelScale
        {
            get
            {
                return _PixelRatio * _DeviceScale;
            }
        }

        internal Point _SnappedPosition
        {
            get
            {
                var p = _Position;
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) return p;
                // Position is rounded to whole device pixels at the current zoom. Example: X =
                // 10.5 with Scale 1 and _PixelScale 1.5: 10.5 * 1.5 = 15.75 rounds to 16, and 16 /
                // 1.5 gives about 10.667.
                var ps = _Scale * _PixelScale;
                // A non-finite or non-positive factor returns the position unrounded, avoiding
                // division by zero.
                if (!double.IsFinite(ps) || ps <= 0) return p;
                return new Point(System.Math.Round(p.X * ps) / ps, System.Math.Round(p.Y * ps) / ps);
            }
        }

        /// <summary>
        /// Convert a point in viewport coordinates, which lies on the <see cref="Viewport"/> element, into where it would appear in the document.
        /// </summary>
        /// <param name="p"></param>
        /// <returns>A point in document coordinates.</returns>
        public Point TransformViewToDoc(Point p)
        {
            // Builds the same matrix as TransformDocToView and applies its inverse.
            var transform = _Transform;
            transform.Reset();
            if (_Scale != 1) transform.Scale(_Scale);
            var l = _Position;
            if (l.X != 0 || l.Y != 0)
            {
                if (double.IsFinite(l.X) && double.IsFinite(l.Y))
                {
                    // minus since translating an object is equivalent to translating the matrix by the opposite amount
                    transform.Translate(-l.X, -l.Y);
                }
            }
            return p.TransformInverted(_Transform);
        }

        /// <summary>
        /// Gets or sets the opacity of the diagram, a value from 0 (invisible) to 1 (opaque).
        /// </summary>
        public double Opacity
        {
            get
            {
                return _Opacity;
            }
            set
            {
                var old = _Opacity;
                if (old != value)
                {
                    if (value < 0 || value > 1) Trace.RangeError(value, "0 <= value <= 1", typeof(Diagram), "Opacity");
                    _Opacity = value;
                    RaiseChanged("Opacity", old, value);
                    InvalidateDraw();
                }
            }
        }

        /// <summary>
        /// Gets or sets the kind of cycles that are valid in the graph.
        /// </summary>
        public CycleMode ValidCycle
        {
            get
            {
                return _ValidCycle;
            }
            set
            {
                var old = _ValidCycle;
                if (old != value)
                {
                    _ValidCycle = value;
                    RaiseChanged("ValidCycle", old, value);
                }
            }
        }

        /// <summary>
        /// Gets a collection of the <see cref="Layer"/>s in this <see cref="Diagram"/>, ordered back to front.
        /// </summary>
        /// <value>A list of <see cref="Layer"/>s.</value>
        public IEnumerable<Layer> Layers
        {
            get { return _Layers; }
        }

        /// <summary>
        /// Gets or sets whether the <see cref="Model"/> is read-only.
        /// </summary>
        /// <value>A boolean that is false when there is no model.</value>
        public bool IsModelReadOnly
        {
            // Reads false and ignores writes while there is no model; the value is stored on the
            // model, not on the diagram.
            get { return _Model != null && _Model.IsReadOnly; }
            set { if (_Model != null) _Model.IsReadOnly = value; }
        }

        /// <summary>
        /// Set or get whether the diagram isReadOnly.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                return _IsReadOnly;
            }
            set
            {
                var old = _IsReadOnly;
                if (old != value)
                {
                    _IsReadOnly = value;
                    RaiseChanged("IsReadOnly", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the diagram is enabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                return _IsEnabled;
            }
            set
            {
                var old = _IsEnabled;
                if (old != value)
                {
                    _IsEnabled = value;
                    RaiseChanged("IsEnabled", old, value);
                }
            }
        }

        // commands

        /// <summary>
        /// Gets or sets whether users can cut, copy, and paste <see cref="Part"/>s to and from this <see cref="Diagram"/>.
        /// </summary>
        public bool AllowClipboard
        {
            get
            {
                return _AllowClipboard;
            }
            set
            {
                // Like the other Allow switches, this only stores the flag and raises Changed when
                // the value differs; no redraw or other side effect follows.
                var old = _AllowClipboard;
                if (old != value)
                {
                    _AllowClipboard = value;
                    RaiseChanged("AllowClipboard", old, value);
                }
            }
        }

        public bool AllowCopy
        {
            get
            {
                return _AllowCopy;
            }
            set
            {
                var old = _AllowCopy;
                if (old != value)
                {
                    _AllowCopy = value;
                    RaiseChanged("AllowCopy", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can delete selected <see cref="Part"/>s.
        /// </summary>
        public bool AllowDelete
        {
            get
            {
                return _AllowDelete;
            }
            set
            {
                var old = _AllowDelete;
                if (old != value)
                {
                    _AllowDelete = value;
                    RaiseChanged("AllowDelete", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can drag selections to other <see cref="Diagram"/>s, copying them.
        /// </summary>
        public bool AllowDragOut
        {
            get
            {
                return _AllowDragOut;
            }
            set
            {
                var old = _AllowDragOut;
                if (old != value)
                {
                    _AllowDragOut = value;
                    RaiseChanged("AllowDragOut", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can drop <see cref="Part"/>s onto this <see cref="Diagram"/> from others.
        /// </summary>
        public bool AllowDrop
        {
            get
            {
                return _AllowDrop;
            }
            set
            {
                var old = _AllowDrop;
                if (old != value)
                {
                    _AllowDrop = value;
                    RaiseChanged("AllowDrop", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can edit texts of editable <see cref="TextBlock" />s.
        /// </summary>
        public bool AllowTextEdit
        {
            get
            {
                return _AllowTextEdit;
            }
            set
            {
                var old = _AllowTextEdit;
                if (old != value)
                {
                    _AllowTextEdit = value;
                    RaiseChanged("AllowTextEdit", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can group the selected <see cref="Part"/>s.
        /// </summary>
        public bool AllowGroup
        {
            get
            {
                return _AllowGroup;
            }
            set
            {
                var old = _AllowGroup;
                if (old != value)
                {
                    _AllowGroup = value;
                    RaiseChanged("AllowGroup", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can ungroup a selected <see cref="Group" />, replacing it with its member parts.
        /// </summary>
        public bool AllowUngroup
        {
            get
            {
                return _AllowUngroup;
            }
            set
            {
                var old = _AllowUngroup;
                if (old != value)
                {
                    _AllowUngroup = value;
                    RaiseChanged("AllowUngroup", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether users can insert new parts into this <see cref="Diagram"/>.
        /// </summary>
        public bool AllowInsert
        {
            get
            {
                return _AllowInsert;
            }
            set
            {
                var old = _AllowInsert;
                if (old != value)
                {
                    _AllowInsert = value;
                    RaiseChanged("AllowInsert", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether a new <see cref="Link" /> can be created by the user.
        /// </summary>
        public bool AllowLink
        {
            get
            {
                return _AllowLink;
            }
            set
            {
                var old = _AllowLink;
                if (old != value)
                {
                    _AllowLink = value;
                    RaiseChanged("AllowLink", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether a <see cref="Link" /> can be reconnected by the user.
        /// </summary>
        public bool AllowRelink
        {
            get
            {
                return _AllowRelink;
            }
            set
            {
                var old = _AllowRelink;
                if (old != value)
                {
                    _AllowRelink = value;
                    RaiseChanged("AllowRelink", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can move a selected, movable part by dragging the mouse.
        /// </summary>
        public bool AllowMove
        {
            get
            {
                return _AllowMove;
            }
            set
            {
                var old = _AllowMove;
                if (old != value)
                {
                    _AllowMove = value;
                    RaiseChanged("AllowMove", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can reshape a selected, reshapable part by dragging a reshape handle.
        /// </summary>
        public bool AllowReshape
        {
            get
            {
                return _AllowReshape;
            }
            set
            {
                var old = _AllowReshape;
                if (old != value)
                {
                    _AllowReshape = value;
                    RaiseChanged("AllowReshape", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can resize a selected, resizable <see cref="Part" /> by dragging a resize handle.
        /// </summary>
        public bool AllowResize
        {
            get
            {
                return _AllowResize;
            }
            set
            {
                var old = _AllowResize;
                if (old != value)
                {
                    _AllowResize = value;
                    RaiseChanged("AllowResize", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can rotate selected, rotatable objects by dragging a rotate handle.
        /// </summary>
        public bool AllowRotate
        {
            get
            {
                return _AllowRotate;
            }
            set
            {
                var old = _AllowRotate;
                if (old != value)
                {
                    _AllowRotate = value;
                    RaiseChanged("AllowRotate", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can select parts.
        /// </summary>
        public bool AllowSelect
        {
            get
            {
                return _AllowSelect;
            }
            set
            {
                var old = _AllowSelect;
                if (old != value)
                {
                    _AllowSelect = value;
                    RaiseChanged("AllowSelect", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can undo or redo changes in this <see cref="Diagram"/>.
        /// </summary>
        public bool AllowUndo
        {
            get
            {
                return _AllowUndo;
            }
            set
            {
                var old = _AllowUndo;
                if (old != value)
                {
                    _AllowUndo = value;
                    RaiseChanged("AllowUndo", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the user can zoom in or out in this <see cref="Diagram"/>.
        /// </summary>
        public bool AllowZoom
        {
            get
            {
                return _AllowZoom;
            }
            set
            {
                var old = _AllowZoom;
                if (old != value)
                {
                    _AllowZoom = value;
                    RaiseChanged("AllowZoom", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether there is a vertical scrollbar in Diagram.
        /// </summary>
        public bool HasVerticalScrollbar
        {
            get
            {
                return _HasVerticalScrollbar;
            }
            set
            {
                var old = _HasVerticalScrollbar;
                if (old != value)
                {
                    _HasVerticalScrollbar = value;
                    // Scroll and drawing are invalidated and Changed is raised before content
                    // alignment is re-evaluated.
                    InvalidateScroll();
                    InvalidateDraw();
                    RaiseChanged("HasVerticalScrollbar", old, value);
                    OnContentAlignmentChanged(false);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether there is a horizontal scrollbar in Diagram.
        /// </summary>
        public bool HasHorizontalScrollbar
        {
            get
            {
                return _HasHorizontalScrollbar;
            }
            set
            {
                var old = _HasHorizontalScrollbar;
                if (old != value)
                {
                    _HasHorizontalScrollbar = value;
                    InvalidateScroll();
                    InvalidateDraw();
                    RaiseChanged("HasHorizontalScrollbar", old, value);
                    OnContentAlignmentChanged(false);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the Diagram scroll position can change horizontally.
        /// </summary>
        public bool AllowHorizontalScroll
        {
            get
            {
                return _AllowHorizontalScroll;
            }
            set
            {
                var old = _AllowHorizontalScroll;
                if (old != value)
                {
                    // Unlike the scrollbar switches, this does not invalidate drawing; only
                    // content alignment is re-evaluated, after Changed.
                    _AllowHorizontalScroll = value;
                    RaiseChanged("AllowHorizontalScroll", old, value);
                    OnContentAlignmentChanged(false);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the Diagram scroll position can change vertically.
        /// </summary>
        public bool AllowVerticalScroll
        {
            get
            {
                return _AllowVerticalScroll;
            }
            set
            {
                var old = _AllowVerticalScroll;
                if (old != value)
                {
                    _AllowVerticalScroll = value;
                    RaiseChanged("AllowVerticalScroll", old, value);
                    OnContentAlignmentChanged(false);
                }
            }
        }
        /// <summary>
        /// Gets or sets the horizontal scroll amount when using Diagram.Scroll.
        /// </summary>
        /// <value>
        /// DIPs of screen distance to move per line scrolled.
        /// </value>
        public double ScrollHorizontalLineChange
        {
            get
            {
                return _ScrollHorizontalLineChange;
            }
            set
            {
                var old = _ScrollHorizontalLineChange;
                if (old != value)
                {
                    // Negative values are reported through Trace. This step is used by line
                    // scrolling and is subtracted from each page scroll.
                    if (value < 0) Trace.RangeError(value, ">= 0", typeof(Diagram), "ScrollHorizontalLineChange");
                    _ScrollHorizontalLineChange = value;
                    RaiseChanged("ScrollHorizontalLineChange", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the vertical scroll amount when using Diagram.Scroll.
        /// </summary>
        /// <value>
        /// DIPs of screen distance to move per line scrolled.
        /// </value>
        public double ScrollVerticalLineChange
        {
            get
            {
                return _ScrollVerticalLineChange;
            }
            set
            {
                var old = _ScrollVerticalLineChange;
                if (old != value)
                {
                    if (value < 0) Trace.RangeError(value, ">= 0", typeof(Diagram), "ScrollVerticalLineChange");
                    _ScrollVerticalLineChange = value;
                    RaiseChanged("ScrollVerticalLineChange", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the most recent input event that was processed by this Diagram.
        /// </summary>
        /// <value>An <see cref="InputEvent" />.</value>
        public InputEvent LastInput { get; set; }

        /// <summary>
        /// Gets or sets the first input event from a user input device since
        /// the current Tool became the active tool.
        /// </summary>
        /// <value>An <see cref="InputEvent" />.</value>
        public InputEvent FirstInput { get; set; }

        /// <summary>
        /// Gets or sets the mouse cursor.
        /// </summary>
        /// <value>
        /// A string.  Setting this property to an empty string will set it to "auto".
        /// </value>
        public string DefaultCursor
        {
            get
            {
                return _DefaultCursor;
            }
            set
            {
                // An empty string becomes "auto" before the comparison, so setting "" while
                // already "auto" raises nothing; null is stored as given.
                if (value == "") value = "auto";
                var old = _DefaultCursor;
                if (old != value)
                {
                    _DefaultCursor = value;
                    RaiseChanged("DefaultCursor", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when a mouse button has been clicked.
        /// </summary>
        public System.Action<InputEvent> Click
        {
            get
            {
                return _Click;
            }
            set
            {
                var old = _Click;
                // Delegates compare by target and method, so assigning an equal delegate raises
                // nothing.
                if (old != value)
                {
                    _Click = value;
                    RaiseChanged("Click", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when a mouse button has been double-clicked.
        /// </summary>
        public System.Action<InputEvent> DoubleClick
        {
            get
            {
                return _DoubleClick;
            }
            set
            {
                var old = _DoubleClick;
                if (old != value)
                {
                    _DoubleClick = value;
                    RaiseChanged("DoubleClick", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the right mouse button has been clicked.
        /// </summary>
        public System.Action<InputEvent> ContextClick
        {
            get
            {
                return _ContextClick;
            }
            set
            {
                var old = _ContextClick;
                if (old != value)
                {
                    _ContextClick = value;
                    RaiseChanged("ContextClick", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the mouse moves over this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseOver
        {
            get
            {
                return _MouseOver;
            }
            set
            {
                var old = _MouseOver;
                if (old != value)
                {
                    _MouseOver = value;
                    RaiseChanged("MouseOver", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the mouse hovers over this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseHover
        {
            get
            {
                return _MouseHover;
            }
            set
            {
                var old = _MouseHover;
                if (old != value)
                {
                    _MouseHover = value;
                    RaiseChanged("MouseHover", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the mouse holds still in this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseHold
        {
            get
            {
                return _MouseHold;
            }
            set
            {
                var old = _MouseHold;
                if (old != value)
                {
                    _MouseHold = value;
                    RaiseChanged("MouseHold", old, value);
                }
            }
        }
        /// <summary>
        /// The handler to call when the mouse is dragged over this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseDragOver
        {
            get
            {
                return _MouseDragOver;
            }
            set
            {
                var old = _MouseDragOver;
                if (old != value)
                {
                    _MouseDragOver = value;
                    RaiseChanged("MouseDragOver", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the mouse is dropped on this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseDrop
        {
            get
            {
                return _MouseDrop;
            }
            set
            {
                var old = _MouseDrop;
                if (old != value)
                {
                    _MouseDrop = value;
                    RaiseChanged("MouseDrop", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets whether this diagram handles drag-and-drop for top-level parts.
        /// </summary>
        public bool HandlesDragDropForTopLevelParts
        {
            get
            {
                return _HandlesDragDropForTopLevelParts;
            }
            set
            {
                var old = _HandlesDragDropForTopLevelParts;
                if (old != value)
                {
                    _HandlesDragDropForTopLevelParts = value;
                    RaiseChanged("HandlesDragDropForTopLevelParts", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the mouse enters this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseEnter
        {
            get
            {
                return _MouseEnter;
            }
            set
            {
                var old = _MouseEnter;
                if (old != value)
                {
                    _MouseEnter = value;
                    RaiseChanged("MouseEnter", old, value);
                }
            }
        }

        /// <summary>
        /// The handler to call when the mouse leaves this diagram.
        /// </summary>
        public System.Action<InputEvent> MouseLeave
        {
            get
            {
                return _MouseLeave;
            }
            set
            {
                var old = _MouseLeave;
                if (old != value)
                {
                    _MouseLeave = value;
                    RaiseChanged("MouseLeave", old, value);
                }
            }
        }
        /// <summary>
        /// Gets or sets the <see cref="IShowHidable" /> shown as the tooltip of this diagram.
        /// </summary>
        /// <value>An instance of <see cref="IShowHidable" />.</value>
        public IShowHidable ToolTip
        {
            get
            {
                return _ToolTip;
            }
            set
            {
                var old = _ToolTip;
                if (old != value)
                {
                    _ToolTip = value;
                    RaiseChanged("ToolTip", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets the default context menu, an <see cref="IShowHidable" />.
        /// </summary>
        /// <value>
        /// An instance of <see cref="IShowHidable" />, or null.
        /// </value>
        public IShowHidable ContextMenu
        {
            get
            {
                return _ContextMenu;
            }
            set
            {
                var old = _ContextMenu;
                if (old != value)
                {
                    _ContextMenu = value;
                    RaiseChanged("ContextMenu", old, value);
                }
            }
        }

        // tools

        /// <summary>
        /// Gets or sets the single instance of CommandHandler that has all the commands
        /// that can be executed in this diagram.
        /// </summary>
        public CommandHandler CommandHandler
        {
            get { return _CommandHandler; }
            set
            {
                if (_CommandHandler != value)
                {
                    // value must not be null, since it is bound back to this diagram.
                    _CommandHandler = value;
                    value.Diagram = this;
                }
            }
        }

        /// <summary>
        /// Gets or sets the single instance of ToolManager that handles all incoming input events.
        /// </summary>
        public Tools.ToolManager ToolManager
        {
            get { return _ToolManager; }
            set
            {
                if (_ToolManager != value)
                {
                    _ToolManager = value;
                    value.Diagram = this;
                }
            }
        }

        /// <summary>
        /// Gets or sets the default tool, used as a fallback when no tools are availabe to set as the current tool.
        /// </summary>
        public Tools.Tool DefaultTool
        {
            get { return _DefaultTool; }
            set
            {
                Tools.Tool oldtool = _DefaultTool;
                if (oldtool != value)
                {
                    _DefaultTool = value;
                    // value must not be null, since it is bound back to this diagram here.
                    value.Diagram = this;

                    // The new default replaces the running tool only when the old default was the
                    // one running; any other current tool keeps running. Assigning CurrentTool
                    // stops the old default.
                    if (CurrentTool == oldtool)
                    {
                        CurrentTool = value;
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets the current tool that performs some operations in response to input events.
        /// </summary>
        /// <remarks>
        /// This property setter stops the old current tool, deactivating it if it is active,
        /// and then starts the new current tool.
        /// </remarks>
        public Tools.Tool CurrentTool
        {
            get
            {
                return _CurrentTool;
            }
            set
            {
                // The old tool is always stopped, even when value is that same tool, which then
                // starts again. Order: deactivate if active, cancel any pending wait, stop; only
                // then is the new tool started.
                Tools.Tool oldtool = _CurrentTool;
                if (oldtool != null)
                {
                    if (oldtool.IsActive)
                    {
                        oldtool.DoDeactivate();
                    }
                    oldtool.CancelWaitAfter();
                    oldtool.DoStop();
                }

                // Null falls back to DefaultTool. If DefaultTool is also null, _CurrentTool keeps
                // the old tool, which has already been stopped above.
                if (value == null)
                {
                    value = DefaultTool;
                }

                if (value != null)
                {
                    _CurrentTool = value;
                    // The diagram is assigned before DoStart runs.
                    value.Diagram = this;
                    value.DoStart();
                }
            }
        }

        /// <summary>
        /// Gets a collection of the currently selected <see cref="Part" />s.
        /// </summary>
        /// <value>A collection of <see cref="Part" />s.</value>
        public IReadOnlyCollection<Part> Selection
        {
            get { return _Selection; }
        }

        /// <summary>
        /// Gets or sets the maximum number of selected parts.
        /// </summary>
        /// <value>A number greater than or equal to <c>0</c>.</value>
        /// <remarks>
        /// When this is reduced below the number of selected parts, the first parts of the selection are deselected.
        /// </remarks>
        public int MaxSelectionCount
        {
            get { return _MaxSelectionCount; }
            set
            {
                int oldmaxcount = _MaxSelectionCount;
                if (oldmaxcount != value)
                {
                    // Negative limits are reported and ignored; zero is accepted and deselects
                    // everything below.
                    if (value < 0)
                    {
                        Trace.RangeError(value, ">= 0", typeof(Diagram), "MaxSelectionCount");
                        return;
                    }
                    _MaxSelectionCount = value;
                    RaiseChanged("MaxSelectionCount", oldmaxcount, value);
                    // While the UndoManager is undoing or redoing, only the limit changes and the
                    // selection is left as is.
                    if (!UndoManager.IsUndoingRedoing)
                    {
                        // find out how many parts we've got to de-select
                        int remove = Selection.Count - value;
                        if (remove > 0)
                        {
                            RaiseChangingSelection(Selection);
                            // Deselecting works on a copy, since changing IsSelected may change
                            // Selection during the loop. The earliest parts in enumeration order
                            // are deselected. Example: 5 selected with a limit of 3 deselects the
                            // first 2.
                            var sorted = Selection.ToArray();
                            for (int n = 0; n < remove; n++)
                            {
                                sorted[n].IsSelected = false;
                            }
                            RaiseChangedSelection(Selection);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Gets or sets a template of type <see cref="Adornment" /> to be used when adorning
        /// the <see cref="Part.IsSelected" /> state of a <see cref="Node" />.
        /// </summary>
        /// <value>A template <c>Adornment</c>.</value>
        public Adornment NodeSelectionAdornmentTemplate
        {
            get
            {
                return _NodeSelectionAdornmentTemplate;
            }
            set
            {
                var old = _NodeSelectionAdornmentTemplate;
                if (old != value)
                {
                    _NodeSelectionAdornmentTemplate = value;
                    RaiseChanged("NodeSelectionAdornmentTemplate", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a template of type <see cref="Adornment" /> to be used when adorning
        /// the <see cref="Part.IsSelected" /> state of a <see cref="Group" />.
        /// </summary>
        /// <value>A template <c>Adornment</c>.</value>
        public Adornment GroupSelectionAdornmentTemplate
        {
            get
            {
                return _GroupSelectionAdornmentTemplate;
            }
            set
            {
                var old = _GroupSelectionAdornmentTemplate;
                if (old != value)
                {
                    _GroupSelectionAdornmentTemplate = value;
                    RaiseChanged("GroupSelectionAdornmentTemplate", old, value);
                }
            }
        }

        /// <summary>
        /// Gets or sets a template of type <see cref="Adornment" /> to be used when adorning
        /// the <see cref="Part.IsSelected" /> state of a <see cref="Link" />.
        /// </summary>
        /// <value>A template <c>Adornment</c>.</value>
        public Adornment LinkSelectionAdornmentTemplate
        {
            get
            {
                return _LinkSelectionAdornmentTemplate;
            }
            set
            {
                var old = _LinkSelectionAdornmentTemplate;
                if (old != value)
                {
                    _LinkSelectionAdornmentTemplate = value;
                    RaiseChanged("LinkSelectionAdornmentTemplate", old, value);
                }
            }
        }

        /// <summary>
        /// Gets a collection of the parts that have state <see cref="Part.IsHighlighted" />.
        /// </summary>
        public IReadOnlyCollection<Part> Highlighteds
        {
            get { return _Highlighteds; }
        }

        // modified

        /// <summary>
        /// This boolean property becomes true when the document model has been modified.
        /// You can reset it to false after you've saved the <see cref="Diagram"/>'s state.
        /// </summary>
        public bool IsModified
        {
            get
            {
                var umgr = UndoManager;
                // if not even recording transactions, just remember IsModified flag
                if (!umgr.IsEnabled)
                {
                    return _IsModified;
                }
                // but primarily rely on the index into the transaction history
                if (umgr.CurrentTransaction != null)
                {
                    // in the middle of a transaction, assume it is modified
                    return true;
                }
                // Modified only while the flag is set and the undo history has moved away from the
                // index recorded when the flag was last cleared. Example: clearing the flag at
                // history index 4 stores 4; with _IsModified true, moving to index 6 reads true,
                // and undoing back to 4 reads false again.
                return _IsModified && !(_HistoryIndex == umgr.HistoryIndex);
            }
            set
            {
                if (_IsModified != value)
                {
                    _IsModified = value;
                    var umgr = UndoManager;
                    if (!value && umgr.IsEnabled)
                    {
                        // Only clearing the flag records the history index, and only when the
                        // UndoManager records transactions; the getter compares against this
                        // value.
                        _HistoryIndex = umgr.HistoryIndex;
                    }
                    // Only clearing raises Modified from this setter, and only if the computed
                    // IsModified really changes; setting true raises nothing here.
                    if (!value) OnModifiedChanged();
                }
            }
        }
        private void OnModifiedChanged()
        {
            // Modified is raised only when the computed IsModified differs from the last value
            // reported, so repeated calls with no change raise nothing.
            var ismodified = IsModified;
            if (_WasModified != ismodified)
            {
                _WasModified = ismodified;
                RaiseModified();
            }
        }

        /// <summary>
        /// Specifies the model data.
        /// </summary>
        /// <value>A model may not be null.</value>
        public Models.IModel Model
        {
            get
            {
                return _Model;
            }
            set
            {
                // Null is reported through Trace; value is dereferenced below, so it must not be
                // null.
                if (value == null) Trace.ArgumentNullError("value", "Diagram.Model cannot be set to null.");
                var oldmodel = _Model;
                if (oldmodel != value)
                {
                    CurrentTool.DoCancel();  // do this first, while Model is still the old value
                    // A transaction in progress is reported only when the two models use different
                    // UndoManagers.
                    if (oldmodel != null && oldmodel.UndoManager != value.UndoManager)
                    {
                        if (oldmodel.UndoManager.IsInTransaction) Trace.Error("Do not replace a Diagram.Model while a transaction is in progress.");
                    }
                    // Parts returned here are added back after the switch, before the modeled
                    // parts are built from the new model's data.
                    var reuseParts = ClearAllParts(true);
                    _IsInitialLayoutCompleted = false;
                    // The initial-layout and first-update flags are reset so both run again for
                    // the new model.
                    _FirstUpdate = true;
                    // The index recorded for the old model is discarded; IsModified records a new
                    // one the next time it is set to false.
                    _HistoryIndex = -2;  // indicate the model has been replaced
                    _UpdateQueued = false;  // don't queue any more updates on the old model

                    // _IsAligning stays true while parts are cleared and rebuilt, and is restored
                    // to its earlier value afterwards; a redraw is requested below only when it
                    // ends false.
                    var oldAlign = _IsAligning;
                    _IsAligning = true;
                    AnimationManager.PrepareAutomaticAnimation("Model");

                    // (this) <- value -> handlers
                    if (oldmodel != null)
                    {
                        // Each ModelChanged subscriber is detached from the old model one by one,
                        // so none keeps receiving its changes; they are reattached to the new
                        // model after loading.
                        if (_ModelChangedEvent != null)
                            foreach (EventHandler<Models.ChangedEvent> handler in _ModelChangedEvent.GetInvocationList())
                            {
                                oldmodel.Changed -= handler;
                            }
                        oldmodel.Changed -= _ModelChangedHandler;
                    }
                    _Model = value;
                    // A fresh PartManager is created for the new model before any part is added.
                    PartManager = new PartManager();

                    // add back original Parts
                    for (var i = 0; i < reuseParts.Count; i++)
                    {
                        Add(reuseParts[i]);
                    }

                    // (this) -> value <- handlers
                    value.Changed += _ModelBindingHandler;

                    // Add data-bound Parts
                    PartManager.AddModeledParts(value.NodeDataSource);
                    if (value is Models.ILinkDataModel ldm)
                    {
                        PartManager.AddModeledLinks(ldm.LinkDataSource);
                    }

                    // (this) -> handlers <- value
                    value.Changed -= _ModelBindingHandler;
                    // ModelChanged subscribers are attached only after loading, so any Changed
                    // raised while the parts were built reaches only the binding handler.
                    value.Changed += _ModelChangedHandler;
                    if (_ModelChangedEvent != null)
                        foreach (EventHandler<Models.ChangedEvent> handler in _ModelChangedEvent.GetInvocationList())
                        {
                            value.Changed += handler;
                        }

                    _IsAligning = oldAlign;
                    InvalidateDocumentBounds();
                    if (!_IsAligning) InvalidateDraw();
                    if (oldmodel != null)
                    {
                        // Settings of the old UndoManager are copied into the new one last;
                        // nothing is copied when there was no previous model.
                        value.UndoManager.CopyProperties(oldmodel.UndoManager);
                    }
                }
            }
        }

        internal bool IsUpdatingModel
        {
            get { return _IsUpdatingModel; }
            set { _IsUpdatingModel = value; }
        }

        // Links that need Route to reroute after reloading Links
        internal HashSet<Part> LoadedRouteLinks
        {
            get { return _LoadedRouteLinks; }
        }
    }
}
