using System;
using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts {
    // There is only one instance needed by the Panel class
    /// <summary>
    /// Auto <see cref="PanelLayout"/> implements a special case used for <see cref="Panel.Auto"/> panels.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is always an <see cref="Instance"/> available that you can use when setting
    /// <see cref="Panel.LayoutConditions"/>, or <see cref="Panel.Layout"/>.
    /// However, if you wish to use auto layout, it is generally far easier to use
    /// the built-in <see cref="Panel.Auto"/> panel type.
    /// </para>
    /// <para>
    /// This layout takes the single "<see cref="Panel.MainElement">main</see>" element and scales
    /// the element so that it is the correct size to fit around
    /// all the other elements in the panel.
    /// The other elements are positioned according to how they align
    /// relative to this "main" element.
    /// </para>
    /// <para>
    /// The "main" element is almost always a <see cref="Shape"/>,
    /// because only a Shape has a <see cref="Shape.Geometry">Geometry</see> that can be resized.
    /// </para>
    /// </remarks>
    public sealed class PanelLayoutAuto : PanelLayout {
        /// <summary>
        /// Lazy creates the single shared instance on first use; with its default mode, concurrent
        /// first calls still get one instance. The private constructor keeps it the only one.
        /// </summary>
        static readonly Lazy<PanelLayoutAuto> _Lazy = new Lazy<PanelLayoutAuto>(() => { return new PanelLayoutAuto(); });

        /// <summary>
        /// Gets the single instance of the Auto panel layout that is used by
        /// <see cref="Panel.LayoutConditions"/>'s default value or
        /// all <see cref="Panel"/> elements whose <see cref="Panel.Type"/> is <see cref="Panel.Auto"/>.
        /// </summary>
        public static PanelLayoutAuto Instance { get { return _Lazy.Value; } }

        PanelLayoutAuto() {
        }

        /// <summary>
        /// Measure this panel and determines the measured layout.
        /// </summary>
        public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
            var count = children.Count;
            if (count == 0) return;  // this should not ever happen
            var mainelt = panel.FindMainElement();
            var margin = mainelt.Margin;
            var availWidth = width;
            var availHeight = height;
            var marginW = margin.Right + margin.Left;
            var marginH = margin.Top + margin.Bottom;
            // a DesiredSize fixes the room inside the padding, which the main element then fills
            var ds = panel.DesiredSize;
            var pad = panel.Padding;
            if (!double.IsNaN(ds.Width)) width = Math.Max(ds.Width - pad.Left - pad.Right, 0);
            if (!double.IsNaN(ds.Height)) height = Math.Max(ds.Height - pad.Top - pad.Bottom, 0);

            // we want to resize the main element, if there is one
            mainelt.Measure(width, height, minw, minh);
            var ab = mainelt.MeasuredBounds;
            var strokeW = 0.0;
            var mainShape = mainelt as Shape;
            if (mainShape != null) {
                strokeW = mainShape.StrokeWidth * mainShape.Scale;
            }
            var w = System.Math.Max(ab.Width + marginW, 0);
            var h = System.Math.Max(ab.Height + marginH, 0);
            // The room for the other elements is the distance between the main element's Spot1 and
            // Spot2, minus its stroke. Example: main 100 wide with no margin, Spot1.X 0, Spot2.X 1
            // and stroke 2 give 98.
            var spot1 = Panel.ComputeSpot1(mainelt);
            var x1 = spot1.X * w + spot1.OffsetX;
            var y1 = spot1.Y * h + spot1.OffsetY;
            var spot2 = Panel.ComputeSpot2(mainelt);
            var x2 = spot2.X * w + spot2.OffsetX;
            var y2 = spot2.Y * h + spot2.OffsetY;
            // An infinite width or height passes through unchanged, so the other elements can size
            // freely.
            if (Util.IsFinite(width)) {
                availWidth = System.Math.Max(System.Math.Abs(x1 - x2) - strokeW, 0);
            }
            if (Util.IsFinite(height)) {
                availHeight = System.Math.Max(System.Math.Abs(y1 - y2) - strokeW, 0);
            }

            // determine minimum sizes of non-main elements
            var minimumWidth = 0.0;
            var minimumHeight = 0.0;
            // Panel minimums become minimums for the other elements in the same way, through the
            // spots. A zero or negative minimum leaves them at zero.
            if (minw > 0) {
                minimumWidth = System.Math.Max(System.Math.Abs(spot1.X * minw + spot1.OffsetX - (spot2.X * minw + spot2.OffsetX)) - strokeW, 0);
            }
            if (minh > 0) {
                minimumHeight = System.Math.Max(System.Math.Abs(spot1.Y * minh + spot1.OffsetY - (spot2.Y * minh + spot2.OffsetY)) - strokeW, 0);
            }

            // measure all other elements given the new available size
            var other = new Size();
            var locelt = panel.GetLocationElement();
            for (var i = 0; i < count; i++) {
                var elt = children[i];
                if (elt == mainelt) continue;
                // Invisible elements are skipped, except the location element, which still needs
                // measured bounds.
                if (!elt.Visible && elt != locelt) continue;
                margin = elt.Margin;
                var eltMarginW = margin.Right + margin.Left;
                var eltMarginH = margin.Top + margin.Bottom;
                elt.Measure(availWidth, availHeight, minimumWidth, minimumHeight);
                ab = elt.MeasuredBounds;
                w = System.Math.Max(ab.Width + eltMarginW, 0);
                h = System.Math.Max(ab.Height + eltMarginH, 0);
                other = new Size(System.Math.Max(w, other.Width), System.Math.Max(h, other.Height));
            }

            // With only the main element, the loop measured nothing, so w and h still hold the
            // main size plus margin from above.
            if (count == 1) {
                // when there is only one element, the Panel is just as big as that one element
                ab = mainelt.MeasuredBounds;
                union.Width = w;
                union.Height = h;
                return;
            }

            // determine the size of the main element
            spot1 = Panel.ComputeSpot1(mainelt);
            spot2 = Panel.ComputeSpot2(mainelt);
            var newW = 0.0;
            var newH = 0.0;
            // Spots that are equal in X or Y would divide by zero, so the size then stays zero
            // before the additions below. Example: others need 80 by 40, with Spot1 (0.1,0.1) and
            // Spot2 (0.9,0.9), giving 100 by 50.
            if (spot2.X != spot1.X && spot2.Y != spot1.Y) {  // at least one corner
                newW = other.Width / System.Math.Abs(spot2.X - spot1.X);
                newH = other.Height / System.Math.Abs(spot2.Y - spot1.Y);
            }
            // keep stroke same thickness no matter how the shape is resized
            strokeW = 0;
            if (mainShape != null) {
                strokeW = mainShape.StrokeWidth * mainShape.Scale;
                // keep aspect ratio as close to original as possible
                if (mainShape.GetGeometryStretch() == GeometryStretch.Uniform) {
                    newW = newH = System.Math.Max(newW, newH);
                }
            }
            // adjust by strokeW and per-spot offsets
            newW += System.Math.Abs(spot1.OffsetX) + System.Math.Abs(spot2.OffsetX) + strokeW;
            newH += System.Math.Abs(spot1.OffsetY) + System.Math.Abs(spot2.OffsetY) + strokeW;

            // don't affect the geometry when using these exact stretches
            var stretch = mainelt.Stretch;
            if (stretch == Stretch.Default) {
                stretch = mainelt.GetEffectiveStretch(false);
            }
            // None and the single-axis stretches drop the panel minimum on each axis they do not
            // stretch. Fill and the stretched axes take the given finite size instead of the
            // computed one.
            switch (stretch) {
                case Stretch.None:
                    minw = 0; minh = 0; break;
                case Stretch.Fill:
                    if (Util.IsFinite(width)) newW = width;
                    if (Util.IsFinite(height)) newH = height;
                    break;
                case Stretch.Horizontal:
                    if (Util.IsFinite(width)) newW = width;
                    minh = 0;
                    break;
                case Stretch.Vertical:
                    minw = 0;
                    if (Util.IsFinite(height)) newH = height;
                    break;
            }
            if (!double.IsNaN(ds.Width)) newW = width;
            if (!double.IsNaN(ds.Height)) newH = height;

            mainelt.InvalidateMeasureChildren();  // needed to get TextBlock to re-wrap
            // Second measure of the main element, now at the size that wraps the others. The union
            // includes its margin.
            mainelt.Measure(newW, newH, minw, minh);

            union.Width = mainelt.MeasuredBounds.Width + marginW;
            union.Height = mainelt.MeasuredBounds.Height + marginH;
        }

        /// <summary>
        /// Arrange this panel and determines the arranged layout.
        /// </summary>
        public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
            var count = children.Count;
            if (count == 0) return;  // this should not ever happen
            var mainelt = panel.FindMainElement();
            var ab = mainelt.MeasuredBounds;

            // Placeholder: X and Y come from Spot1, then the union with Spot2 gives the inner
            // area.
            var main = new Rect(0, 0, 1, 1);
            var margin = mainelt.Margin;
            var dx = margin.Left;
            var dy = margin.Top;
            var padding = panel.Padding;
            var panx = padding.Left;
            var pany = padding.Top;

            // arrange the main element first
            var offsx = dx;
            var offsy = dy;
            var wid = ab.Width;
            var hgt = ab.Height;
            mainelt.Arrange(panx + offsx, pany + offsy, wid, hgt);

            var spot1 = Panel.ComputeSpot1(mainelt);
            var spot2 = Panel.ComputeSpot2(mainelt);
            var sx1 = 0 + spot1.X * ab.Width + spot1.OffsetX;
            var sy1 = 0 + spot1.Y * ab.Height + spot1.OffsetY;
            var sx2 = 0 + spot2.X * ab.Width + spot2.OffsetX;
            var sy2 = 0 + spot2.Y * ab.Height + spot2.OffsetY;
            main.X = sx1;
            main.Y = sy1;
            main = main.UnionNoCheck(sx2, sy2, 0, 0);  // allows negative Width and Height

            // Moves the inner area from main-element coordinates into panel coordinates, by the
            // main margin and the panel padding.
            main.X += dx + panx;
            main.Y += dy + pany;

            // arrange all other elements, some possibly constrained
            for (var i = 0; i < count; i++) {
                var elt = children[i];
                if (elt == mainelt) continue;
                var eltb = elt.MeasuredBounds;
                margin = elt.Margin;
                var mw = System.Math.Max(eltb.Width + margin.Right + margin.Left, 0);
                var mh = System.Math.Max(eltb.Height + margin.Top + margin.Bottom, 0);
                var spot = elt.Alignment;
                // Alignment falls back to the panel's DefaultAlignment, then to Center when that
                // is not a concrete spot.
                if (spot.IsDefault()) spot = panel.DefaultAlignment;
                if (!spot.IsSpot()) spot = Spot.Center;
                // Puts the element's alignment spot on the same spot of the inner area. Example:
                // inner width 100, spot X 0.5 and element width 20 including margins give 40 from
                // main.X, plus the left margin.
                offsx = main.Width * spot.X + spot.OffsetX - mw * spot.X + margin.Left + main.X;
                offsy = main.Height * spot.Y + spot.OffsetY - mh * spot.Y + margin.Top + main.Y;
                wid = main.Width;
                hgt = main.Height;
                // elements located within the Main element can arrange themselves as they like,
                // but elements located outside the Main element need to be constrained to fit inside the Panel
                if (elt.Visible) {
                    if (Rect.Contains(main.X, main.Y, main.Width, main.Height, offsx, offsy, eltb.Width, eltb.Height)) {
                        elt.Arrange(offsx, offsy, eltb.Width, eltb.Height);
                    } else {
                        // An element not wholly inside the inner area gets that area as the extra
                        // Rect argument.
                        elt.Arrange(offsx, offsy, eltb.Width, eltb.Height, new Rect(main.X, main.Y, main.Width, main.Height));
                    }
                }
            }
        }
    }
}
