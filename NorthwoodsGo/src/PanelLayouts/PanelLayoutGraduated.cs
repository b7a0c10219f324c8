using System;
using System.Collections.Generic;

namespace Northwoods.Go.PanelLayouts {
    /// <summary>
    /// One position along the main shape's outline where a tick or label is drawn. Pt is relative
    /// to the main shape and already multiplied by its Scale. Angle is in degrees from 0 up to 360.
    /// The label fields stay null until MeasureGraduatedLabels fills them, and Draw skips marks
    /// whose bounds are still null.
    /// </summary>
    internal class GraduatedMark {
        // the public properties
        public Point Pt { get; set; }
        public double Angle { get; set; }
        // additional properties for measuring the label, if any
        public string Text { get; set; }
        // additional properties, cached for arranging the label, if any
        public double? LabelAngle { get; set; }
        public int? LineCount { get; set; }
        public GraduatedMetrics? Lines { get; set; }
        public Rect? ActualBounds { get; set; }
        public Rect? MeasuredBounds { get; set; }
        public Rect? NaturalBounds { get; set; }

        public GraduatedMark(Point pt, double angle) {
            Pt = pt;
            Angle = angle;
            Text = null;
            LabelAngle = null;
            LineCount = null;
            Lines = null;
            ActualBounds = null;
            MeasuredBounds = null;
            NaturalBounds = null;
        }
    }

    // There is only one instance needed by the Panel class
    /// <summary>
    /// Graduated <see cref="PanelLayout"/> implements a special case used for <see cref="Panel.Graduated"/> panels.
    /// </summary>
    /// <remarks>
    /// <para>
    /// There is always an <see cref="Instance"/> available that you can use when setting
    /// <see cref="Panel.LayoutConditions"/>, or <see cref="Panel.Layout"/>.
    /// However, if you wish to use graduated layout, it is generally far easier to use
    /// the built-in <see cref="Panel.Graduated"/> panel type.
    /// </para>
    /// <para>
    /// This layout requires a <see cref="Shape"/>-derived "<see cref="Panel.MainElement">main</see>" element
    /// and scales the element so that it is the correct size to fit around all
    /// the other elements in the panel.
    /// The other elements must be designed to accept their own width and height.
    /// </para>
    /// </remarks>
    public sealed class PanelLayoutGraduated : PanelLayout {
        /// <summary>
        /// Same single shared instance pattern as the Auto layout. The private constructor keeps it
        /// the only one.
        /// </summary>
        static readonly Lazy<PanelLayoutGraduated> _Lazy = new Lazy<PanelLayoutGraduated>(() => { return new PanelLayoutGraduated(); });

        /// <summary>
        /// Gets the single instance of the Graduated layout that is used by all <see cref="Panel"/> elements
        /// whose <see cref="Panel.Type"/> is <see cref="Panel.Graduated"/>.
        /// </summary>
        public static PanelLayoutGraduated Instance { get { return _Lazy.Value; } }

        PanelLayoutGraduated() {
        }

        /// <summary>
        /// Measure this panel and determines the measured layout.
        /// </summary>
        public override void Measure(Panel panel, double width, double height, IList<GraphObject> children, ref Rect union, double minw, double minh) {
            // Without a Shape main element, nothing is measured and union is left as passed in.
            var mainelt = panel.FindMainElement() as Shape;  // assume it's a shape
            if (mainelt == null) return;  // should not happen

            // establish a new GraduatedBounds array
            panel.GraduatedBounds = new List<Rect>();

            var margin = mainelt.Margin;
            var marginW = margin.Right + margin.Left;
            var marginH = margin.Top + margin.Bottom;
            mainelt.Measure(width, height, minw, minh);
            var ab = mainelt.MeasuredBounds;
            var w = System.Math.Max(ab.Width + marginW, 0);
            var h = System.Math.Max(ab.Height + marginH, 0);

            // Includes the margin, starting at minus the left and top margin.
            var r1 = new Rect(-margin.Left, -margin.Top, w, h);  // not really the ActualBounds
            panel.GraduatedBounds.Add(r1);
            union = r1;

            // determine panel-relative coordinates and angles for all tick marks
            DetermineGraduatedMarks(panel, mainelt);
            // determine the bounds of each of the non-main children that are graduated "ticks" or "labels"
            var gradMarks = panel.GraduatedMarks;
            if (gradMarks == null) return;

            var count = children.Count;
            for (var i = 0; i < count; i++) {
                var elt = children[i];
                // GraduatedMarks holds one list per entry of panel._Elements, so children must
                // line up with it index for index.
                var marks = gradMarks[i];
                if (!elt.Visible || elt == mainelt || marks.Count == 0) continue;

                var shape = elt as Shape;
                if (shape != null) {
                    MeasureGraduatedTicks(panel, elt, marks, ref union);
                } else {
                    var tb = elt as TextBlock;
                    if (tb != null) {
                        MeasureGraduatedLabels(panel, tb, marks, ref union);
                    }
                }
                // These children were measured here rather than through their own Measure, so
                // their flag is cleared directly.
                elt.InvalidMeasure = false;
            }
        }

        /// <summary>
        /// Arrange this panel and determines the arranged layout.
        /// </summary>
        public override void Arrange(Panel panel, IList<GraphObject> children, Rect union) {
            // Null when Measure did not run or found no Shape main element. It is cleared at the
            // end, so each Arrange needs a fresh Measure.
            if (panel.GraduatedBounds == null) return;
            var mainElt = panel.FindMainElement();
            var gradMarks = panel.GraduatedMarks;
            if (gradMarks == null) return;

            var rects = panel.GraduatedBounds;
            var i = 0;

            // arrange the main element first
            var r = rects[i];  // main element uses the first r, which is the same as in Measure
            ++i;
            if (mainElt != null) {
                // Positions are relative to the union's top-left, which lies above or left of the
                // main element when ticks or labels stick out.
                mainElt.Arrange(r.X - union.X, r.Y - union.Y, r.Width, r.Height);
            }

            var n = children.Count;
            for (var j = 0; j < n; j++) {
                var elt = children[j];
                var marks = gradMarks[j];
                if (!elt.Visible || elt == mainElt || marks.Count == 0) continue;

                r = rects[i];  // each "real" element occupies a new r in the array
                ++i;
                // always relative to top-left of union -- all graduated elements can use this (x,y) as origin
                elt.Arrange(r.X - union.X, r.Y - union.Y, r.Width, r.Height);
            }

            // get rid of this temporary information after every layout
            panel.GraduatedBounds = null;
        }

        /// <summary>
        /// Adds one rect that encloses this tick shape drawn at every mark.
        /// </summary>
        internal void MeasureGraduatedTicks(Panel panel, GraphObject elt, List<GraduatedMark> ticks, ref Rect union) {
            // take into account the Shape.Angle and Shape.AlignmentFocus **not** being defaults
            var align = elt.AlignmentFocus;
            // With no AlignmentFocus, the tick's top center sits on the outline point.
            if (align.IsNoSpot()) { align = Spot.Top; }
            var eangle = elt.Angle;
            // The tick is measured unrotated. Rotation by the mark angle plus the element angle is
            // applied to each corner below.
            elt._Angle = 0;  // temporarily for measuring
            elt.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
            elt._Angle = eangle;  // restore
            // on to more-usual processing
            var eltb = elt.MeasuredBounds;
            var eltw = eltb.Width;
            var elth = eltb.Height;
            // This offset puts the tick's alignment focus at the origin, so the corners rotate
            // around it.
            var p = Point.SetSpot(new Rect(0, 0, eltw, elth), align);
            var dx = -p.X;
            var dy = -p.Y;
            var r = new Rect();
            var numticks = ticks.Count;
            for (var i = 0; i < numticks; i++) {
                var t = ticks[i];
                var px = t.Pt.X;
                var py = t.Pt.Y;
                var an = t.Angle;
                for (var j = 0; j < 4; j++) {
                    switch (j) {
                        case 0: p = new Point(dx, dy); break;
                        case 1: p = new Point(dx + eltw, dy); break;
                        case 2: p = new Point(dx, dy + elth); break;
                        case 3: p = new Point(dx + eltw, dy + elth); break;
                    }
                    p = p.Rotate(an + elt.Angle);
                    p = p.Offset(px, py);
                    // Callers skip empty mark lists, so the first corner always seeds r.
                    if (i == 0 && j == 0) {
                        r = new Rect(p.X, p.Y, 0, 0);
                    } else {
                        r = r.Union(p);
                    }
                    p = p.Offset(-px, -py);
                    p = p.Rotate(-an - elt.Angle);
                }
            }
            if (panel.GraduatedBounds != null) {
                panel.GraduatedBounds.Add(r);
            }
            union = union.UnionNoCheck(r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Every label is measured with the panel's one TemporaryTextBlock, set from this element's
        /// properties. Only Text and angle change per mark.
        /// </summary>
        internal void MeasureGraduatedLabels(Panel panel, TextBlock elt, List<GraduatedMark> labels, ref Rect union) {
            // use a temporary TextBlock when measuring
            if (panel.TemporaryTextBlock == null) {
                panel.TemporaryTextBlock = new TextBlock();
            }
            var tb = panel.TemporaryTextBlock;
            _CopyGraduatedLabelProperties(elt, tb);

            var align = elt.AlignmentFocus;
            if (align.IsNoSpot()) { align = Spot.Top; }
            var orient = elt.SegmentOrientation;
            var dxy = elt.SegmentOffset;
            var r = new Rect();
            var numlabels = labels.Count;
            for (var i = 0; i < numlabels; i++) {
                var t = labels[i];
                var px = t.Pt.X;
                var py = t.Pt.Y;
                var an = t.Angle;
                var seg = elt.Angle;
                var a = elt.Angle;
                // None keeps the element's Angle. Along and Upright add the element's Angle to the
                // mark angle. Every other orientation uses the mark angle alone, and
                // Link.ComputeAngle turns that into the text's angle.
                switch (orient) {
                    case SegmentOrientation.None:
                        break;
                    case SegmentOrientation.Along:
                    case SegmentOrientation.Upright:
                        a = (an + elt.Angle);
                        seg = Link.ComputeAngle(orient, a);
                        break;
                    default:
                        a = an;
                        seg = Link.ComputeAngle(orient, a);
                        break;
                }
                // measure label
                tb._Angle = seg;
                tb.Text = t.Text ?? "";
                tb.Measure(double.PositiveInfinity, double.PositiveInfinity, 0, 0);
                var tbMeasured = tb.MeasuredBounds;
                var tbNatural = tb.NaturalBounds;
                // compute actual bounds
                var tw = tbNatural.Width;
                var th = tbNatural.Height;
                var tr = new Transform();
                tr.Reset();
                tr.Translate(-tbMeasured.X, -tbMeasured.Y);
                tr.Scale(tb.Scale, tb.Scale);
                // Rotations are about the center of the natural bounds, so the focus point can be
                // located after rotating.
                tr.Rotate(a, tw / 2, th / 2);
                if (orient == SegmentOrientation.Plus90 || orient == SegmentOrientation.Plus90Upright) tr.Rotate(90, tw / 2, th / 2);
                if (orient == SegmentOrientation.Minus90 || orient == SegmentOrientation.Minus90Upright) tr.Rotate(-90, tw / 2, th / 2);
                // Upright45 takes the default case, where a equals the mark angle. This cancels
                // that rotation for marks between 45 and 135 or between 225 and 315 degrees.
                if (orient == SegmentOrientation.Upright45) {
                    if ((an > 45 && an < 135) || (an > 225 && an < 315)) {
                        tr.Rotate(-an, tw / 2, th / 2);
                    }
                }
                var p = Point.SetSpot(new Rect(0, 0, tw, th), align);
                p = tr.TransformPoint(p);
                var tdx = -p.X;
                var tdy = -p.Y;
                var sep = dxy;
                // A NaN offset means the default: half the text width plus 3 along the outline,
                // and half its height plus 3 toward negative Y, before rotating by the mark angle.
                // Example: text 20 by 10 gives (13, -8).
                if (double.IsNaN(sep.X)) sep.X = tw / 2 + 3;
                if (double.IsNaN(sep.Y)) sep.Y = -(th / 2 + 3);
                sep = sep.Rotate(an);
                px += sep.X + tdx;
                py += sep.Y + tdy;

                var labelb = new Rect(px, py, tbMeasured.Width, tbMeasured.Height);
                var rmeasure = new Rect(tbMeasured.X, tbMeasured.Y, tbMeasured.Width, tbMeasured.Height);
                var rnatural = new Rect(tbNatural.X, tbNatural.Y, tbNatural.Width, tbNatural.Height);
                // remember angles, counts, and bounds
                t.LabelAngle = seg;
                t.LineCount = tb.LineCount;
                t.Lines = tb.GetMetrics();
                t.ActualBounds = labelb;
                t.MeasuredBounds = rmeasure;
                t.NaturalBounds = rnatural;
                if (i == 0) {
                    r = labelb;
                } else {
                    r = r.Union(labelb);
                }
            }
            if (panel.GraduatedBounds != null) {
                panel.GraduatedBounds.Add(r);
            }
            union = union.UnionNoCheck(r.X, r.Y, r.Width, r.Height);
        }

        /// <summary>
        /// Builds panel.GraduatedMarks with one list per element of panel._Elements, left empty
        /// where nothing is drawn.
        /// </summary>
        internal void DetermineGraduatedMarks(Panel panel, Shape main) {
            var geo = main.Geometry;
            var swidth = main.StrokeWidth;
            // Each figure's points form a flat x,y list, and its lengths hold one entry per
            // segment.
            var figpts = geo.FlattenedSegments;
            var figlens = geo.FlattenedLengths;
            var geototlen = geo.FlattenedTotalLength;

            // compute the angles of segments in each figure
            var numfigs = figpts.Count;
            var x = 0.0;
            var y = 0.0;
            var figposes = new List<List<double>>();
            List<List<int>> candidates;
            List<GraphObject> elements;
            int numelements;
            double at, dist, maxLength;

            for (var i = 0; i < numfigs; i++) {
                var figpt = figpts[i];
                var posnangs = new List<double>();
                x = 0.0;
                y = 0.0;

                // Since we increment j by two, the number of segments is figpt.Count/2 - 1.
                var figptCount = figpt.Count;
                for (var j = 0; j < figptCount; j += 2) {
                    var x1 = figpt[j];
                    var y1 = figpt[j + 1];
                    if (j == 0) {
                        x = x1;
                        y = y1;
                    } else {
                        // Compute the angle of the simple line segment (actually a vector).
                        var an = Math.Atan2(y1 - y, x1 - x) * 180 / Math.PI;
                        if (an < 0) an += 360;
                        posnangs.Add(an);
                        x = x1; y = y1;
                    }
                }
                figposes.Add(posnangs);
            }

            // Associate tick/label intervals with each element
            candidates = _CollectTickIntervals(panel);

            elements = panel._Elements;
            numelements = elements.Count;
            at = 0.0;
            dist = 0.0;
            maxLength = geototlen;
            panel.GraduatedMarks = new List<List<GraduatedMark>>();
            for (var i = 0; i < numelements; i++) {
                var grad = elements[i] as IGraduatedObject;
                var eachpts = new List<GraduatedMark>();
                // Empty lists for invisible and main elements keep indices aligned with _Elements.
                if (!grad.Visible || grad == main) {
                    panel.GraduatedMarks.Add(eachpts);
                    continue;
                }
                var usedInterval = Math.Abs(grad.Interval);
                var usedUnit = panel.GraduatedTickUnit;
                // Marks less than 2 units apart along the outline are not made unless
                // GraduatedSkip is set. Example: unit 1, interval 1, length 100 and range 100 give
                // 1, so there are none.
                if (usedUnit * usedInterval * geototlen / panel.GraduatedRange < 2 && grad.GraduatedSkip == null) {
                    panel.GraduatedMarks.Add(eachpts);
                    continue;  // don't add any ticks/labels
                }

                var prevFig = figlens[0][0];  // accumulated length up to the end of the current segment
                var currFig = 0;  // iterates per-figure as we move along the geometry
                var currSeg = 0;  // iterates per-segment as we move along the geometry
                // Small tolerances let marks at exactly 0 and at the total length pass the check
                // below.
                dist = -0.0001;
                maxLength = geototlen + 0.0001;

                var tickUnit = usedUnit * usedInterval;
                var tickBase = panel.GraduatedTickBase;
                // Moves the base to the first tick at or above GraduatedMin. Example: base 0, min
                // 7 and unit 5 give 1.4, rounded up to 2, so the base becomes 10. A base more than
                // one unit above min moves down: base 23, min 0 and unit 5 give 3.
                if (tickBase < panel.GraduatedMin) {
                    var numPartialTicks = (panel.GraduatedMin - tickBase) / tickUnit;
                    numPartialTicks = numPartialTicks % 1 == 0 ? numPartialTicks : Math.Floor(numPartialTicks + 1);
                    tickBase += numPartialTicks * tickUnit;
                } else if (tickBase > panel.GraduatedMin + tickUnit) {
                    var numPartialTicks = Math.Floor((tickBase - panel.GraduatedMin) / tickUnit);
                    tickBase -= numPartialTicks * tickUnit;
                }
                var intv = candidates[i];
                var val = tickBase;
                var delta = panel.GraduatedMax * 0.000001;
                // Each value is recomputed from k, so roundoff does not build up. Delta lets a
                // last value just above GraduatedMax through, and that value is clamped below.
                for (var k = 1; val <= (panel.GraduatedMax + delta); val = (tickUnit * k + tickBase), k++) {
                    // check against the list of candidate tick marks on this element
                    if (!_ShouldDrawTick(panel, val - panel.GraduatedTickBase, intv)) continue;
                    if (val > panel.GraduatedMax) {
                        val = panel.GraduatedMax;
                    }
                    // A mark is dropped when GraduatedSkip returns true for the element as a
                    // TextBlock or as a Shape. Elements that are neither are always dropped here.
                    if (grad.GraduatedSkip != null) {
                        var textblock = grad as TextBlock;
                        if (textblock == null || (grad.GraduatedSkip(val, textblock))) {
                            var shape = grad as Shape;
                            if (shape == null || (grad.GraduatedSkip(val, shape))) {
                                continue;
                            }
                        }
                    }
                    // Maps the value linearly onto the outline. Example: min 0, range 100, length
                    // 300 and value 25 give 75.
                    at = (val - panel.GraduatedMin) * geototlen / panel.GraduatedRange;
                    if (at > geototlen) at = geototlen;  // allow floating point roundoff by round down
                    // The figure and segment cursor only moves forward, which works because values
                    // rise with k.
                    if (dist <= at && at <= maxLength) {
                        var segAngle = figposes[currFig][currSeg];
                        var seglen = figlens[currFig][currSeg];

                        // move forward through segments and figures until reaching the one containing this distance
                        while (currFig < figlens.Count) {
                            // prevFig is the outline length up to the end of the current segment.
                            // The cursor advances a segment while the distance is past it, and a
                            // figure when that figure's segments run out.
                            if (at > prevFig && currSeg < (figlens[currFig].Count - 1)) {
                                currSeg++;
                                segAngle = figposes[currFig][currSeg];
                                seglen = figlens[currFig][currSeg];
                                prevFig += seglen;
                                continue;
                            }
                            if (at <= prevFig) break;
                            currFig++;
                            currSeg = 0;
                            segAngle = figposes[currFig][currSeg];
                            seglen = figlens[currFig][currSeg];
                            prevFig += seglen;
                        }

                        var currfigpts = figpts[currFig];
                        var prevx = currfigpts[currSeg * 2];
                        var prevy = currfigpts[currSeg * 2 + 1];
                        var nextx = currfigpts[currSeg * 2 + 2];
                        var nexty = currfigpts[currSeg * 2 + 3];
                        // Example: a segment spanning 50 to 80 along the outline, with at 65,
                        // gives 0.5.
                        var fraction = (at - (prevFig - seglen)) / seglen;
                        // Half the stroke width is added and the geometry's bounds origin taken
                        // off, so the point is relative to the drawn shape. It is then scaled by
                        // the shape's Scale.
                        var pt = new Point(prevx + (nextx - prevx) * fraction + (swidth / 2) - geo.Bounds.X,
                                           prevy + (nexty - prevy) * fraction + (swidth / 2) - geo.Bounds.Y);
                        pt = pt.Scale(main.Scale, main.Scale);

                        // determine the angle of the tick/label
                        var angle = _WeighAngle(segAngle, fraction, currfigpts, figposes[currFig], currSeg);

                        // add point and angle to the array
                        var mark = new GraduatedMark(pt, angle);
                        var tb = grad as TextBlock;
                        if (tb != null) {
                            var labelText = "";
                            if (tb.GraduatedFunction != null) {
                                labelText = tb.GraduatedFunction(val, tb);
                                labelText = labelText != null ? labelText.ToString() : "";
                            } else {
                                // Whole values print with no decimals and others with two, in the
                                // current culture's number format. An empty label adds no mark.
                                labelText = Math.Round(val) == val ? val.ToString("N0") : val.ToString("N2");
                            }
                            if (labelText != "") {
                                mark.Text = labelText;
                                eachpts.Add(mark);
                            }
                        } else {
                            eachpts.Add(mark);
                        }
                    }  // else it's before the start or after the end
                }  // end of val loop
                panel.GraduatedMarks.Add(eachpts);
            }  // end of element loop
        }

        // Determine tick/label angle
        double _WeighAngle(double angle, double frac, List<double> figPts, List<double> figAngles, int currSeg) {
            // Smooths tick and label angles near segment joins. Within 0.0005 of a segment's
            // middle, its own angle is kept.
            if (frac < 0.50050 && frac > 0.49950)
                return angle;

            var nangle = angle;
            if (frac < 0.50) {
                // The neighbor is the previous segment before the middle and the next one after
                // it. On a closed figure, whose first point equals its last, the first and last
                // segments are neighbors.
                if (currSeg > 0) {
                    nangle = figAngles[currSeg - 1];
                } else if (Geo.IsApproxEqual(figPts[0], figPts[figPts.Count - 2]) && Geo.IsApproxEqual(figPts[1], figPts[figPts.Count - 1])) {
                    // reflex angle is not an angle between two sides of poly
                    nangle = figAngles[figAngles.Count - 1];
                }
            } else if (frac > 0.50) {
                if (currSeg + 1 < figAngles.Count) {
                    nangle = figAngles[currSeg + 1];
                } else if (Geo.IsApproxEqual(figPts[0], figPts[figPts.Count - 2]) && Geo.IsApproxEqual(figPts[1], figPts[figPts.Count - 1])) {
                    // reflex angle is not an angle between two sides of poly
                    nangle = figAngles[0];
                }
            }

            if (angle != nangle) {
                var diff = Math.Abs(angle - nangle);
                // Compares across the 0/360 wrap. Example: 350 and 10 differ by 340, so 10 becomes
                // 370 and the difference becomes 20.
                if (diff > 180) {
                    if (angle < nangle) {
                        angle += 360;
                    } else {
                        nangle += 360;
                    }
                    diff = Math.Abs(angle - nangle);
                }
                if (frac < 0.00050 || frac > 0.99950) {  // user-chosen break points for the geometry
                    return ((angle + nangle) / 2) % 360;
                } else if (diff < 10) {  // moving between angles if the difference is less than 10 degrees
                    // Joins turning less than 10 degrees blend, with avg running from 0.5 at the
                    // ends to 1 at the middle. Example: frac 0.25 takes 0.75 of this angle and
                    // 0.25 of the neighbor's. Sharper joins keep this segment's angle.
                    var avg = 1 - Math.Abs(0.5 - frac);
                    return (angle * avg + nangle * (1 - avg)) % 360;
                }
            }
            return (angle);
        }

        List<List<int>> _CollectTickIntervals(Panel panel) {
            // For each visible element with a non-negative Interval, lists the larger Intervals of
            // other visible elements of the same type. Computed once and reused while
            // panel.GraduatedIntervals is set.
            if (panel.GraduatedIntervals == null) {
                var ints = new List<List<int>>();
                var elements = panel._Elements;
                var numelements = elements.Count;
                for (var i = 0; i < numelements; i++) {
                    var grad = elements[i] as IGraduatedObject;
                    var lis = new List<int>();
                    ints.Add(lis);
                    if (!grad.Visible) continue;
                    var unadjusted = grad.Interval;
                    if (unadjusted < 0) continue;
                    for (var j = 0; j < numelements; j++) {
                        if (j == i) continue;
                        var grad2 = elements[j] as IGraduatedObject;
                        if (!grad2.Visible || grad.GetType() != grad2.GetType()) continue;
                        var unadjustedOther = grad2.Interval;
                        if (unadjustedOther > unadjusted) {
                            lis.Add(unadjustedOther);
                        }
                    }
                }
                panel.GraduatedIntervals = ints;
            }
            return panel.GraduatedIntervals;  // a list of larger intervals for each element
        }

        // determines whether a candidate for a tick/label should be drawn
        // based on whether any more-specific interval would already draw a tick/label there
        bool _ShouldDrawTick(Panel panel, double val, List<int> ints) {
            // A value is left to any larger interval that lands on it. Example: with unit 1 and
            // intervals 1 and 5, the interval-1 element skips 0, 5 and 10. The remainder keeps the
            // sign of val, hence the two-sided check.
            var num = ints.Count;
            for (var i = 0; i < num; i++) {
                var tick = ints[i] * panel.GraduatedTickUnit;
                var mod = val % tick;
                var tol = panel.GraduatedTickUnit * 0.000001;
                if (mod < tol && mod > -tol) {  // dealing with floating-point roundoff
                    return false;
                }
            }
            return true;
        }

        internal override void Draw(Panel panel, IDrawingContext context, Diagram diagram) {
            var oldisf = diagram._IsDrawingForeign;
            // Set for the whole drawing pass and restored afterwards.
            diagram._IsDrawingForeign = true;

            var b = panel.NaturalBounds;
            var w = b.Width;
            var h = b.Height;

            context.Save();
            context.BeginPath();
            // Clips to the panel's natural bounds, with one unit to spare at the top and left.
            context.Rect(-1, -1, w + 1, h + 1);
            context.Clip();

            var mainelt = panel.FindMainElement() as Shape;

            // draw the main element just like any other Shape
            mainelt.Draw(context, diagram);

            var scale = panel.GetDocumentScale() * diagram.Scale;
            // Falls back to 1 for a zero or negative scale.
            if (scale <= 0) scale = 1;

            var mb = mainelt.ActualBounds;
            var els = panel._Elements;
            var graduatedPointsList = panel.GraduatedMarks;

            var max = els.Count;
            for (var i = 0; i < max; i++) {
                // For each element other than the main element, iterate over its graduated points and draw it at each.
                var elt = els[i];
                var graduatedPoints = graduatedPointsList[i];  // the list of GraduatedMarks
                var arrlen = graduatedPoints.Count;
                if (!elt.Visible || elt == mainelt || graduatedPoints.Count == 0) continue;

                var shape = elt as Shape;
                if (shape != null) {
                    // must pass many of the shape's "natural bounds" properties to SetGraduatedShapeTransform in case Angle or AlignmentFocus are set
                    if (!(panel.GraduatedTickUnit * shape.Interval * mainelt.Geometry.FlattenedTotalLength / panel.GraduatedRange * scale < 2) || shape.GraduatedSkip != null) {
                        var shapeb = elt.MeasuredBounds;
                        var shapeWidth = shape.StrokeWidth * elt.Scale;
                        var align = elt.AlignmentFocus;
                        if (align.IsNoSpot()) { align = Spot.Top; }
                        for (var k = 0; k < arrlen; k++) {
                            var pt = graduatedPoints[k].Pt;
                            var angle = graduatedPoints[k].Angle;
                            _SetGraduatedTickTransform(shape, pt, mb, angle, shapeb, shapeWidth, align);
                            elt.Draw(context, diagram);
                            elt._Transform.Reset();  // for next point and for the next element
                        }
                    }
                } else {
                    var textblock = elt as TextBlock;
                    if (textblock != null) {
                        if (panel.TemporaryTextBlock == null) {
                            panel.TemporaryTextBlock = new TextBlock();
                        }
                        var tempText = panel.TemporaryTextBlock;
                        _CopyGraduatedLabelProperties(textblock, tempText);

                        for (var k = 0; k < arrlen; k++) {
                            var mark = graduatedPoints[k];
                            // Labels whose measurements were never cached are skipped.
                            if (mark.ActualBounds == null || mark.MeasuredBounds == null || mark.NaturalBounds == null) continue;
                            tempText.RestoreMeasurements(mark);
                            // arrange TempText in local coordinates
                            var ab = mark.ActualBounds.Value;
                            tempText.Arrange(ab.X, ab.Y, ab.Width, ab.Height);
                            // then set its transform taking rotation into account
                            _SetGraduatedLabelTransform(tempText, mb, ab, mark.MeasuredBounds.Value, mark.NaturalBounds.Value);
                            // The shared block borrows the element's part and panel only for this
                            // draw.
                            tempText._Part = elt.Part;
                            tempText._Panel = elt.Panel;
                            tempText.Draw(context, diagram);
                            tempText._Panel = null;
                            tempText._Part = null;
                        }
                    }
                }
            }

            diagram._IsDrawingForeign = oldisf;
            context.Restore();
            context.ClearContextCache(true);
        }

        void _SetGraduatedTickTransform(Shape s, Point pt, Rect mainab, double angle, Rect mb, double sw, Spot align) {
            // transform for Shape:  tick + sep(x, y) + graduatedRect(x,y) + mainRect(x,y) + offsetpt -> group -> document
            var t = s._Transform;
            t.Reset();
            // determine pt on tick
            // to shift the origin for scale-rotation, offset by -mb.Width/2 and -mb.Height/2
            t.Translate(pt.X + mainab.X, pt.Y + mainab.Y);
            // Rotates about the mark point. The next translation moves the tick so its alignment
            // focus lands there, allowing for half its stroke.
            t.Rotate(angle + s.Angle, 0, 0);
            t.Translate(-mb.Width * align.X + align.OffsetX + sw / 2, -mb.Height * align.Y + align.OffsetY + sw / 2);
            t.Scale(s.Scale, s.Scale);
            // Marks the new transform as current so that it is not recomputed over before drawing.
            s.InvalidTransform = false;
            s._AllTransforms.Set(s._Transform);  // must update _AllTransforms because _Transform is changed here
            s._DocumentScale = s.Scale;
            s.InvalidAllTransforms = false;
        }

        void _SetGraduatedLabelTransform(GraphObject tb, Rect mainab, Rect ab, Rect mb, Rect nb) {
            // transform for Label:  label + sep(x, y) + graduatedRect(x,y) + mainRect(x,y) + offsetpt -> group -> document
            var t = tb._Transform;
            t.Reset();
            t.Translate(ab.X + mainab.X, ab.Y + mainab.Y);
            t.Translate(-mb.X, -mb.Y);
            tb._SetTransformAngle(t, nb.X, nb.Y, nb.Width, nb.Height);
            tb.InvalidTransform = false;
            tb._AllTransforms.Set(tb._Transform);  // must update _AllTransforms because _Transform is changed here
            tb._DocumentScale = tb.Scale;
            tb.InvalidAllTransforms = false;
        }

        internal void _CopyGraduatedLabelProperties(TextBlock elt, TextBlock tempText) {
            tempText.CopyGraduatedLabelPropertiesFrom(elt);
            tempText._IsNotGreekable = true;
        }
    }
}
