/*
 * Draws diagrams onto a SkiaSharp canvas through IDrawingContext, in the style of the HTML canvas
 * 2D context: style strings, path commands, transforms, gradients, dashes, shadows and images.
 * Path commands edit one shared builder, and Fill, Stroke and Clip draw a snapshot of it that is
 * taken when needed. Style setters change the current fill and stroke paints. Transform calls only
 * update _CachedTransform, which reaches the canvas when CommitTransform runs from Save or
 * ClearRect. Gradient paints are kept in a list indexed by GradientRef.UID and are shared between
 * calls. Derived classes must assign Canvas and implement BeginDraw and EndDraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using Northwoods.Go;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using SkiaSharp;

namespace Northwoods.Go.Wpf
{
    internal abstract class ContextSkiaSharpBase : IDrawingContext
    {
        // create a path for the life of this context
        private readonly SKPathBuilder _PathBuilder = new();

        /// <summary>
        /// Every drawing call goes to this canvas, so it must be assigned before any Fill, Stroke,
        /// DrawImage or transform commit.
        /// </summary>
        internal SKCanvas Canvas;

        // this knows width, height, and is the repaint function
        public int Width { get; private set; } = 400;
        public int Height { get; private set; } = 400;

        /// <summary>
        /// The default font: the default typeface at size 13 with subpixel positioning.
        /// ClearContextCache(true) builds the same font again.
        /// </summary>
        private SKFont _CurrentFont { get; set; } = new()
        {
            Typeface = SKTypeface.CreateDefault(),
            Size = 13,
            Subpixel = true,
        };

        private SKPaint _CurrentFill { get; set; } = new()
        {
            IsAntialias = true,
            Color = SKColors.Black
        };

        /// <summary>
        /// The pen values of this paint (width, cap, join, miter) come from ResetCurrentPen in the
        /// constructor.
        /// </summary>
        private SKPaint _CurrentStroke { get; set; } = new()
        {
            IsAntialias = true,
            Color = SKColors.Black,
            IsStroke = true
        };

        /// <summary>
        /// One paint is reused by every FillText call. Only the fill colour, including its alpha,
        /// is copied into it, so fill gradients and shadow filters do not reach text.
        /// </summary>
        private readonly SKPaint _TextPaint = new() { IsAntialias = true };

        /// <summary>
        /// The colour that ClearRect paints the canvas with.
        /// </summary>
        internal SKColor _BackColor;

        /// <summary>
        /// A snapshot of _PathBuilder, or null once the builder has changed since the last
        /// snapshot.
        /// </summary>
        private SKPath? _CurrentPath;

        /// <summary>
        /// The snapshot is taken on first use, so a Fill followed by a Stroke of the same path
        /// shares one snapshot.
        /// </summary>
        private SKPath CurrentPath => _CurrentPath ??= _PathBuilder.Snapshot();
        /// <summary>
        /// Every path command edits through this method, which disposes and drops the old snapshot
        /// first. Without that step, Fill would keep drawing the shape as it was before the edit.
        /// </summary>
        private SKPathBuilder EditPath()
        {
            _CurrentPath?.Dispose();
            _CurrentPath = null;
            return _PathBuilder;
        }

        /// <summary>
        /// When true, FillContext clips to the path instead of filling it, and StrokeContext draws
        /// nothing.
        /// </summary>
        public bool ClipInsteadOfFill { get; set; }

        // gradient support
        public Dictionary<(Brush, double, double), GradientRef> ConstructedGradients { get; } = new();
        /// <summary>
        /// These paints are made by CreateLinearGradient and CreateRadialGradient, and a paint's
        /// list index is the GradientRef.UID handed out for it. The style setters never dispose
        /// them.
        /// </summary>
        private List<SKPaint> _GradientArr = new();

        /// <summary>
        /// The next UID to hand out. It stays equal to _GradientArr.Count because both change only
        /// together.
        /// </summary>
        private int _GradientIdx = 0;

        /// <summary>
        /// Rotate, Scale, Translate, Transform and SetTransform change only this matrix; the canvas
        /// sees it at CommitTransform.
        /// </summary>
        public Transform _CachedTransform { get; } = new();

        private string? _FillStyle;
        public string? FillStyle
        {
            get => _FillStyle;
            set
            {
                // The trimmed string is both stored and parsed into the fill colour.
                value = value!.Trim();
                _FillStyle = value;

                // The current paint is reused unless it is a shared gradient paint, because
                // changing that paint would change the gradient wherever its UID is used.
                if (_CurrentFill == null || _GradientArr.Contains(_CurrentFill))
                    _CurrentFill = new SKPaint() { IsAntialias = true };

                _CurrentFill.Color = PlatformConverters.StringToColor(value);
                // Clears any drop shadow left by MaybeShadow, so the new colour starts without
                // one.
                _CurrentFill.ImageFilter = null;
                // GlobalAlpha is baked in when the style is set, so a later GlobalAlpha change
                // affects only styles set after it.
                ApplyGlobalAlpha(_CurrentFill);
            }
        }

        private string? _StrokeStyle;
        public string? StrokeStyle
        {
            get => _StrokeStyle;
            set
            {
                value = value!.Trim();
                _StrokeStyle = value;

                // As for the fill: a shared gradient paint is replaced by a new paint rather than
                // recoloured.
                if (_CurrentStroke == null || _GradientArr.Contains(_CurrentStroke))
                    _CurrentStroke = new SKPaint() { IsAntialias = true };

                _CurrentStroke.IsStroke = true;
                _CurrentStroke.Color = PlatformConverters.StringToColor(value);
                // A new solid stroke starts from the pen defaults (ResetCurrentPen), without
                // gradient, dash or shadow.
                _CurrentStroke.Shader = null;
                _CurrentStroke.PathEffect = null;
                _CurrentStroke.ImageFilter = null;
                ApplyGlobalAlpha(_CurrentStroke);
                // This also resets width, cap, join, miter limit and dash, so those must be set
                // after StrokeStyle, or they are lost.
                ResetCurrentPen();
            }
        }

        private void ApplyGlobalAlpha(SKPaint orig)
        {
            if (GlobalAlpha == 1) return;
            // Scales the existing alpha. For example, alpha 255 with GlobalAlpha 0.5 gives 127.5,
            // which the byte cast truncates to 127.
            orig.SetColor(orig.Color.WithAlpha((byte)(orig.Color.Alpha * GlobalAlpha)), _ColorSpace);
        }

        private Font? _Font;
        public Font? Font
        {
            get => _Font;
            set
            {
                // The SkFont is switched only when a different Font is given.
                if (_Font != value)
                {
                    _Font = value!;
                    // FillText draws with this SkFont, and MeasureText reads the same object from
                    // the Font.
                    _CurrentFont = value!.SkFont;
                }
            }
        }

        private TextAlign _TextAlign;

        /// <summary>
        /// Only FillText reads this value, when it picks the Skia alignment.
        /// </summary>
        public TextAlign TextAlign
        {
            get => _TextAlign;
            set
            {
                if (_TextAlign == value) return;
                _TextAlign = value;
            }
        }

        private double _LineWidth = 1;
        public double LineWidth
        {
            get => _LineWidth;
            set
            {
                // An unchanged value is skipped, so the cached field must match the paint;
                // ResetCurrentPen keeps the two in step.
                if (_LineWidth == value) return;
                _LineWidth = value;
                _CurrentStroke.StrokeWidth = (float)value;
            }
        }

        private LineCap _LineCap;

        public LineCap LineCap
        {
            get => _LineCap;
            set
            {
                if (_LineCap == value) return;
                _LineCap = value;
                // Any value the switch does not list leaves the cap as Butt.
                var skStrokeCap = SKStrokeCap.Butt;
                switch (_LineCap)
                {
                    case LineCap.Butt:
                        skStrokeCap = SKStrokeCap.Butt;
                        break;
                    case LineCap.Round:
                        skStrokeCap = SKStrokeCap.Round;
                        break;
                    case LineCap.Square:
                        skStrokeCap = SKStrokeCap.Square;
                        break;
                }
                _CurrentStroke.StrokeCap = skStrokeCap;
            }
        }

        private LineJoin _LineJoin;

        public LineJoin LineJoin
        {
            get => _LineJoin;
            set
            {
                if (_LineJoin == value) return;
                _LineJoin = value;
                // Any value the switch does not list leaves the join as Miter.
                var skStrokeJoin = SKStrokeJoin.Miter;
                switch (_LineJoin)
                {
                    case LineJoin.Miter:
                        skStrokeJoin = SKStrokeJoin.Miter;
                        break;
                    case LineJoin.Bevel:
                        skStrokeJoin = SKStrokeJoin.Bevel;
                        break;
                    case LineJoin.Round:
                        skStrokeJoin = SKStrokeJoin.Round;
                        break;
                }
                _CurrentStroke.StrokeJoin = skStrokeJoin;
            }
        }

        private double _MiterLimit = 10;

        public double MiterLimit
        {
            get => _MiterLimit;
            set
            {
                if (_MiterLimit == value) return;
                _MiterLimit = value;
                _CurrentStroke.StrokeMiter = (float)value;
            }
        }

        /// <summary>
        /// Read when a fill or stroke style is set, and read at draw time by DrawImage and DrawSvg.
        /// </summary>
        public double GlobalAlpha { get; set; } = 1;

        private bool _PictureRatioOptimization = true;

        /// <summary>
        /// Write-only. When false, DrawImage never swaps in a smaller cached image.
        /// </summary>
        public bool PictureRatioOptimization
        {
            set
            {
                if (_PictureRatioOptimization == value) return;
                _PictureRatioOptimization = value;
            }
        }

        /// <summary>
        /// Whether images are drawn smoothly resampled; when false, DrawImage takes the nearest pixel.
        /// </summary>
        public bool ImageSmoothingEnabled { get; set; } = true;

        /// <summary>
        /// Only stored here. MaybeShadow uses it as both blur sigmas, without dividing it by the
        /// document scale.
        /// </summary>
        public float ShadowBlur
        {
            get => _ShadowBlur;
            set
            {
                if (_ShadowBlur == value) return;
                _ShadowBlur = value;
            }
        }

        private string? _ShadowColor;

        /// <summary>
        /// While this is null, MaybeShadow adds no shadow even when shadows are on.
        /// </summary>
        public string? ShadowColor
        {
            get => _ShadowColor;
            set
            {
                if (_ShadowColor == value) return;
                _ShadowColor = value;
            }
        }

        /// <summary>
        /// Only stored here. MaybeShadow divides the offsets by _DocumentScale before use.
        /// </summary>
        public float ShadowOffsetX
        {
            get => _ShadowOffsetX;
            set
            {
                if (_ShadowOffsetX == value) return;
                _ShadowOffsetX = value;
            }
        }

        public float ShadowOffsetY
        {
            get => _ShadowOffsetY;
            set
            {
                if (_ShadowOffsetY == value) return;
                _ShadowOffsetY = value;
            }
        }

        public void Clip()
        {
            // Intersects the clip with the current path without antialiasing the clip edge. The
            // clip stays narrowed until a Restore pops it.
            Canvas.ClipPath(CurrentPath, SKClipOperation.Intersect, false);
        }

        public void Fill()
        {
            // The shadow filter has to be on the paint before the draw call that uses it.
            MaybeShadow(true);
            Canvas.DrawPath(CurrentPath, _CurrentFill);
        }

        public void FillContext(Brush? areaBackground)
        {
            // The brush argument is not read; the current path and the current fill paint decide
            // what is drawn.
            FillOrClip();
        }

        private void FillOrClip()
        {
            if (ClipInsteadOfFill)
                Clip();
            else
                Fill();
        }

        public void FillRect(double x, double y, double width, double height)
        {
            FillRect((float)x, (float)y, (float)width, (float)height);
        }

        public void FillRect(float x, float y, float width, float height)
        {
            // No shadow is computed here. The fill paint carries whatever filter the last Fill
            // left on it, until ShadowsOff or FillStyle clears it.
            Canvas.DrawRect(x, y, width, height, _CurrentFill);
        }

        public void FillText(string text, double x, double y, double baselineY, double? maxWidth = null)
        {
            float? maxWidthFloat = null;
            // Narrows the nullable width to float, keeping null as null.
            if (maxWidth != null)
                maxWidthFloat = (float)(double)maxWidth;
            FillText(text, (float)x, (float)y, (float)baselineY, maxWidthFloat);
        }

        public void FillText(string text, float x, float y, float baselineY, float? maxWidth = null)
        {
            var paint = _TextPaint;
            paint.Color = _CurrentFill.Color;
            // Left is the default, so Start and any value not listed draw left-aligned.
            SKTextAlign align = SKTextAlign.Left;
            switch (TextAlign)
            {
                case TextAlign.Start:
                    align = SKTextAlign.Left;
                    break;
                case TextAlign.Center:
                    align = SKTextAlign.Center;
                    break;
                case TextAlign.Right:
                case TextAlign.End:
                    align = SKTextAlign.Right;
                    break;
            }
            if (maxWidth == null)
            {
                // y is the top of the text and baselineY the distance to its baseline. For
                // example, y 10 with baselineY 12 draws on the baseline at 22.
                Canvas.DrawText(text, x, y + baselineY, align, _CurrentFont, paint);
            }
            else
            {
                using (var pathBuilder = new SKPathBuilder())
                {
                    // The text is laid along the baseline, and what goes past maxWidth is not drawn.
                    pathBuilder.MoveTo(x, y + baselineY);
                    // A straight path maxWidth long. Text laid on a path stops at the path's end.
                    pathBuilder.LineTo(x + (float)maxWidth!, y + baselineY);
                    using (var path = pathBuilder.Snapshot())
                    {
                        Canvas.DrawTextOnPath(text, path, 0, 0, align, _CurrentFont, paint);
                    }
                }
            }
        }

        public void Stroke()
        {
            // As in Fill, the shadow filter is attached before drawing.
            MaybeShadow(false);
            Canvas.DrawPath(CurrentPath, _CurrentStroke);
        }

        public void StrokeContext()
        {
            // In clip mode only the fill path shapes the clip, so stroking is skipped.
            if (ClipInsteadOfFill) return;
            Stroke();
        }

        public void BeginPath()
        {
            // Reset drops every contour, so the next command starts an empty path.
            EditPath().Reset();
        }

        public void ClosePath()
        {
            EditPath().Close();
        }

        public void Arc(double x, double y, double radius, double startAngle, double endAngle, bool anticlockwise = false, double lastx = 0, double lasty = 0)
        {
            // A zero radius or a zero sweep adds nothing at all, not even a line to the arc's
            // start.
            if (radius == 0.0 || endAngle - startAngle == 0.0)
                return;

            // Radians become degrees for Skia; for example, π/2 gives 90.
            var start = (float)(startAngle * 180.0 / Math.PI);
            var sweep = (float)((endAngle - startAngle) * 180.0 / Math.PI);
            // A full turn from 0 to 2π gives exactly 360 and is shortened just below it, so the
            // path gets a complete circle as an arc.
            if (sweep == 360f) sweep = 359.9999f;
            // Skia sweeps clockwise for a positive sweep, so an anticlockwise arc goes the other
            // way round. For example, from 0 to π/2 it sweeps -270.
            if (anticlockwise && sweep > 0) sweep -= 360;
            // The oval is the square around the centre. With forceMoveTo false, a line joins the
            // current point to the arc's start.
            EditPath().ArcTo(new(
                        (float)(x - radius),
                        (float)(y - radius),
                        (float)(x + radius),
                        (float)(y + radius)),
                        start,
                        sweep,
                        false);
        }

        public void BezierCurveTo(double cp1X, double cp1Y, double cp2X, double cp2Y, double x, double y)
        {
            EditPath().CubicTo((float)cp1X, (float)cp1Y, (float)cp2X, (float)cp2Y, (float)x, (float)y);
        }

        public void LineTo(double x, double y)
        {
            EditPath().LineTo((float)x, (float)y);
        }

        public void MoveTo(double x, double y)
        {
            EditPath().MoveTo((float)x, (float)y);
        }

        public void QuadraticCurveTo(double cpx, double cpy, double x, double y)
        {
            EditPath().QuadTo((float)cpx, (float)cpy, (float)x, (float)y);
        }

        public void Rect(double x, double y, double width, double height)
        {
            // Skia takes left, top, right and bottom, so the right and bottom edges are x + width
            // and y + height.
            EditPath().AddRect(new((float)x, (float)y, (float)(x + width), (float)(y + height)), SKPathDirection.Clockwise);
        }

        public void DrawImage(ImageElement elem, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh)
        {
            // Vector pictures are drawn by DrawSvg, which scales them instead of resampling
            // pixels.
            if (elem.Svg is not null)
            {
                DrawSvg(elem, sx, sy, sw, sh, dx, dy, dw, dh);
                return;
            }

            var img = elem.Image!;
            // Both rectangles are built as left, top, right and bottom from the origin and size
            // arguments.
            SKRect srcRect = new((float)sx, (float)sy, (float)(sx + sw), (float)(sy + sh));
            SKRect dstRect = new((float)dx!, (float)dy!, (float)(dx + dw), (float)(dy + dh));

            // First, attempt to choose a more efficient image scale.

            // Calculate the canvas's relative pixel scaling, in the form of a scalar and vertical skew.
            float pixelSourceArea = srcRect.Width * srcRect.Height;
            // The length of each basis vector of the cached matrix. For example, a 45° rotation at
            // scale 2 has M11 = M12 ≈ 1.414, which gives xScale 2.
            var xScale = Math.Sqrt(_CachedTransform.M11 * _CachedTransform.M11 + _CachedTransform.M12 * _CachedTransform.M12);
            var yScale = Math.Sqrt(_CachedTransform.M21 * _CachedTransform.M21 + _CachedTransform.M22 * _CachedTransform.M22);
            // The destination area in device pixels after the cached transform.
            var actualArea = dstRect.Width * xScale * (dstRect.Height * yScale);
            // Source pixels per device pixel. For example, a 1000×1000 source drawn into 100×100
            // at scale 1 gives 1,000,000 / 10,000 = 100.
            var pixelImageRatio = pixelSourceArea / actualArea;
            int maxPixelRatio = ImageElement._MaxPixelRatio;
            // A smaller copy is used only if optimization is on, the image is loaded, the target
            // covers more than 4 device pixels, and the ratio exceeds the square of the
            // pixel-ratio limit.
            if (_PictureRatioOptimization && elem.IsLoaded && actualArea > 4 && pixelImageRatio > maxPixelRatio * maxPixelRatio)
            {
                // Try to pick a smaller image if we can, that will perform better, and not suffer anti-aliasing issues.
                elem._CacheSmallerImage(4);
                // Both reduced copies are cached before choosing one. The factor-16 copy is chosen
                // when the ratio also exceeds the fourth power of the limit.
                elem._CacheSmallerImage(16);
                var possibleImage = pixelImageRatio > Math.Pow(maxPixelRatio, 4) ? elem._GetSmallerImage(16) : elem._GetSmallerImage(4);

                if (possibleImage is not null)
                {
                    img = possibleImage;
                    // The source rectangle becomes the whole smaller image, placed at sx, sy.
                    srcRect = new((float)sx, (float)sy, (float)(sx + img.Width), (float)(sy + img.Height));
                }
            }

            // Smoothing uses Mitchell cubic resampling; without it, each target pixel takes the
            // nearest source pixel.
            var sampling = ImageSmoothingEnabled ? new SKSamplingOptions(SKCubicResampler.Mitchell) : new SKSamplingOptions(SKFilterMode.Nearest);
            // At full opacity no paint is needed.
            if (GlobalAlpha == 1)
            {
                Canvas.DrawImage(img, srcRect, dstRect, sampling, paint: null);
            }
            else
            {
                using var paint = new SKPaint();
                // A new paint is opaque black, so its alpha becomes 255 × GlobalAlpha, and that
                // alpha fades the image.
                ApplyGlobalAlpha(paint);
                Canvas.DrawImage(img, srcRect, dstRect, sampling, paint);
            }
        }

        public void DrawSvg(ImageElement elem, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh)
        {
            var img = elem.Svg!;

            // The picture is clipped to the destination rectangle, so any source area outside the
            // crop is not shown.
            var cropFirst = new SKRect((float)dx!, (float)dy!, (float)(dx + dw), (float)(dy + dh));

            // The shift is chosen so that source point sx lands on dx. For example, sx 10, sw 20,
            // dx 100, dw 40 gives scx 0.5 and finalx -100 + 20 = -80; after translating by 80 and
            // scaling by 2, x 10 maps to 100.
            double? tranx = -dx;
            double? trany = -dy;

            double? scx = sx / sw;
            double? scy = sy / sh;

            float finalx = (float)(tranx + scx * dw)!;
            float finaly = (float)(trany + scy * dh)!;

            // Save brackets the clip, translate and scale, so that Restore at the end undoes them
            // for later drawing.
            Canvas.Save();
            Canvas.ClipRect(cropFirst, SKClipOperation.Intersect, false);
            Canvas.Translate(-finalx, -finaly);
            Canvas.Scale((float)(dw / sw)!, (float)(dh / sh)!);
            using var paint = new SKPaint();

            if (GlobalAlpha == 1)
            {
                Canvas.DrawPicture(img, paint);
            }
            else
            {
                // The paint's alpha, reduced by GlobalAlpha, fades the whole picture.
                ApplyGlobalAlpha(paint);
                Canvas.DrawPicture(img, paint);
            }

            Canvas.Restore();
        }

        public void ClearContextCache(bool clearFont)
        {
            // With clearFont, the font is rebuilt with the same defaults as the field initializer,
            // and Font reads null.
            if (clearFont)
            {
                _Font = null;
                _CurrentFont = new() { Typeface = SKTypeface.CreateDefault(), Size = 13, Subpixel = true };
            }

            _StrokeStyle = null;
            // Shared gradient paints are left alive; only a paint owned by this context is
            // disposed.
            if (_CurrentStroke != null && !_GradientArr.Contains(_CurrentStroke))
                _CurrentStroke.Dispose();
            _CurrentStroke = new() { IsAntialias = true, Color = SKColors.Black, IsStroke = true };
            // The new stroke gets the default pen, and its dash state is cleared.
            ResetCurrentPen();

            _FillStyle = null;
            if (_CurrentFill != null && !_GradientArr.Contains(_CurrentFill))
                _CurrentFill.Dispose();
            _CurrentFill = new() { IsAntialias = true, Color = SKColors.Black };
        }

        public void ClearRect(double x, double y, double width, double height)
        {
            // The transform is committed first. Canvas.Clear fills the current clip with
            // _BackColor, whatever the matrix is.
            CommitTransform();
            Canvas.Clear(_BackColor);
        }

        /// <summary>
        /// Resets the pen to width 1, butt caps, miter joins and miter limit 10: both the stroke
        /// paint and the cached fields that the LineWidth, LineCap, LineJoin and MiterLimit setters
        /// compare against, so that a setter skipped as unchanged leaves the paint right.
        /// </summary>
        private void ResetCurrentPen()
        {
            _LineWidth = 1;
            _LineCap = LineCap.Butt;
            _LineJoin = LineJoin.Miter;
            _MiterLimit = 10;
            _CurrentStroke.StrokeWidth = 1;
            _CurrentStroke.StrokeCap = SKStrokeCap.Butt;
            _CurrentStroke.StrokeJoin = SKStrokeJoin.Miter;
            _CurrentStroke.StrokeMiter = 10;
            // The stroke paint has no dash now, so the next EnableDash must set one.
            _DashIntervals = null;
        }

        public void Restore()
        {
            // Pops the canvas state only; _CachedTransform keeps its current value.
            Canvas.Restore();
        }

        public void Save()
        {
            // Committing first means the saved canvas state holds the cached transform.
            CommitTransform();
            Canvas.Save();
        }

        public bool Resize(double pixelWidth, double pixelHeight, double width, double height)
        {
            // Pixel sizes are truncated; for example, 800.7 × 600.2 becomes 800 × 600.
            int newWidth = (int)pixelWidth;
            int newHeight = (int)pixelHeight;
            if (Width != newWidth || Height != newHeight)
            {
                Width = newWidth;
                Height = newHeight;
                // True tells the caller that the size changed; the logical width and height are
                // not read.
                return true;
            }
            return false;
        }

        /// <summary>
        /// Shadows are only enabled when they are on. By default, shadows are disabled.
        /// </summary>
        private bool HasShadowsOn = false;
        private float _ShadowOffsetY;
        private float _ShadowOffsetX;
        private float _ShadowBlur;

        /// <summary>
        /// Turns shadows off, which is the default, and clears the shadow from the current paints.
        /// </summary>
        public void ShadowsOff()
        {
            // Filters already on the paints are cleared too, including one on a shared gradient
            // paint, so later draws have no shadow.
            HasShadowsOn = false;
            _CurrentFill.ImageFilter = null;
            _CurrentStroke.ImageFilter = null;
        }

        /// <summary>
        /// Turns shadows on and sets the document scale used for shadow offsets.
        /// </summary>
        /// <param name="documentScale"></param>
        public void ShadowsOn(double documentScale)
        {
            HasShadowsOn = true;
            // MaybeShadow divides shadow offsets by this scale.
            _DocumentScale = (float)documentScale;
        }

        /// <summary>
        /// Turns shadows on, keeping the current document scale.
        /// </summary>
        public void ShadowsOn()
        {
            HasShadowsOn = true;
        }

        public void ShadowsSet(float offsetX, float offsetY, float shadowBlur)
        {
            // These go through the setters, so unchanged values are skipped.
            ShadowOffsetX = offsetX;
            ShadowOffsetY = offsetY;
            ShadowBlur = shadowBlur;
        }

        /// <summary>
        /// The dash segments last applied, or null while the stroke has no dash. EnableDash
        /// compares against these to avoid rebuilding the effect.
        /// </summary>
        private float[] _DashIntervals;
        private float _DashPhase;

        public void Rotate(double angle)
        {
            // Rotates the cached matrix about the origin.
            _CachedTransform.Rotate(angle, 0, 0);
        }

        public void Scale(double x, double y)
        {
            _CachedTransform.Scale(x, y);
        }

        public void Translate(double x, double y)
        {
            _CachedTransform.Translate(x, y);
        }

        public void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            // Replaces the cached matrix instead of combining with it.
            _CachedTransform.Set(m11, m12, m21, m22, dx, dy);
        }

        public void Transform(double m11, double m12, double m21, double m22, double dx, double dy)
        {
            // An identity matrix leaves the cached one unchanged.
            if (m11 != 1.0 || m12 != 0.0 || m21 != 0.0 || m22 != 1.0 || dx != 0.0 || dy != 0.0)
            {
                Transform transform = _CachedTransform;
                // Multiplies the cached matrix by the given one, so the new matrix acts first. For
                // example, a cached translation (10, 20) with Transform(2, 0, 0, 2, 5, 5) gives
                // scale 2 and offset (15, 25).
                double m11_1 = transform.M11 * m11 + transform.M21 * m12;
                double m12_1 = transform.M12 * m11 + transform.M22 * m12;
                double m21_1 = transform.M11 * m21 + transform.M21 * m22;
                double m22_1 = transform.M12 * m21 + transform.M22 * m22;
                // The offsets are computed before M11 to M22 are overwritten, because they need
                // the old values.
                transform.Dx = transform.M11 * dx + transform.M21 * dy + transform.Dx;
                transform.Dy = transform.M12 * dx + transform.M22 * dy + transform.Dy;
                transform.M11 = m11_1;
                transform.M12 = m12_1;
                transform.M21 = m21_1;
                transform.M22 = m22_1;
            }
        }

        public void CommitTransform()
        {
            // transform: matrix(a,b,c,d,e,f)  ===  ctx.transform(a, b, c, d, e, f)
            double m11 = _CachedTransform.M11;
            double m12 = _CachedTransform.M12;
            double m21 = _CachedTransform.M21;
            double m22 = _CachedTransform.M22;
            double dx = _CachedTransform.Dx;
            double dy = _CachedTransform.Dy;
            // The identity is applied with ResetMatrix rather than by building a matrix.
            if (m11 == 1.0 && m12 == 0.0 && m21 == 0.0 && m22 == 1.0 && dx == 0.0 && dy == 0.0)
            {
                Canvas.ResetMatrix();
            }
            else
            {
                // SKMatrix takes its values by row: scaleX, skewX, transX, skewY, scaleY, transY
                // and the perspective row. So m21 goes in the skewX slot and m12 in the skewY
                // slot.
                var transform = new SKMatrix((float)m11, (float)m21, (float)dx, (float)m12, (float)m22, (float)dy, 0, 0, 1);
                Canvas.SetMatrix(ref transform);
            }
        }

        public GradientRef CreateLinearGradient(Brush b, double w, double h, double x0, double y0, double x1, double y1)
        {
            // if it's already constructed, just return it
            if (ConstructedGradients.TryGetValue((b, w, h), out var prevGrad) && prevGrad.Width == w && prevGrad.Height == h)
                return prevGrad;

            // A brush that is not a linear gradient gets the default GradientRef.
            if (b.Paint is not LinearGradientPaint gp)
                return default;

            // Colours and positions come from the Values and Keys of the same stop collection and
            // are paired by position.
            var colors = gp.ColorStops.Values.Select(s => PlatformConverters.StringToColor(s)).ToArray();

            // Clamp extends the end colours beyond the first and last stops.
            var grad = SKShader.CreateLinearGradient(
                new SKPoint((float)x0, (float)y0),
                new SKPoint((float)x1, (float)y1),
                colors,
                gp.ColorStops.Keys.ToArray(),
                SKShaderTileMode.Clamp);

            // The paint's index in the list is the UID set just below, because the counter and the
            // list grow together.
            _GradientArr.Add(new SKPaint { Shader = grad });
            var val = new GradientRef(_GradientIdx++, w, h);
            // The entry for this key is overwritten, so a lookup returns the newest paint.
            ConstructedGradients[(b, w, h)] = val;
            return val;
        }

        public GradientRef CreateRadialGradient(Brush b, double w, double h, double x0, double y0, double r0, double x1, double y1, double r1)
        {
            // if it's already constructed, just return it
            if (ConstructedGradients.TryGetValue((b, w, h), out var prevGrad) && prevGrad.Width == w && prevGrad.Height == h)
                return prevGrad;
            if (b.Paint is not RadialGradientPaint gp)
                return default;

            var colors = gp.ColorStops.Values.Select(s => PlatformConverters.StringToColor(s)).ToArray();

            // Two circles, given by centre and radius, define the radial gradient; clamping works
            // as in the linear case.
            var grad = SKShader.CreateTwoPointConicalGradient(
                new SKPoint((float)x0, (float)y0),
                (float)r0,
                new SKPoint((float)x1, (float)y1),
                (float)r1,
                colors,
                gp.ColorStops.Keys.ToArray(),
                SKShaderTileMode.Clamp);

            _GradientArr.Add(new SKPaint { Shader = grad });
            var val = new GradientRef(_GradientIdx++, w, h);
            ConstructedGradients[(b, w, h)] = val;
            return val;
        }

        public void AddColorStops(GradientRef grad, IReadOnlyDictionary<float, string> stops)
        {
            // no-op, GoDiagram color stops already know what's what
        }

        public void SetGradientFill(GradientRef grad)
        {

            // The style string is set straight away, bypassing the FillStyle setter, so no colour
            // is parsed.
            _FillStyle = grad.ToString();
            if (_CurrentFill != null && !_GradientArr.Contains(_CurrentFill))
                _CurrentFill.Dispose();
            // The cached gradient paint becomes the current fill itself, not a copy. Shadow
            // filters applied later land on that shared paint until ShadowsOff. The previous paint
            // is disposed only if it is not a shared gradient.
            _CurrentFill = _GradientArr[grad.UID];
        }

        public void SetGradientStroke(GradientRef grad)
        {

            // The style string is set straight away, bypassing the StrokeStyle setter.
            _StrokeStyle = grad.ToString();
            if (_CurrentStroke != null && !_GradientArr.Contains(_CurrentStroke))
                _CurrentStroke.Dispose();
            // A copy, so that making it a stroke leaves the shared paint a fill.
            _CurrentStroke = _GradientArr[grad.UID].Clone();
            // Only the copy is turned into a stroke; the shared paint stays a fill.
            _CurrentStroke.IsStroke = true;
            // The pen is reset here too, so width, caps and dash must be set after the gradient
            // stroke.
            ResetCurrentPen();
        }

        /// <summary>
        /// Applies the current shadow settings to the fill or stroke paint when shadows are on
        /// and a shadow color is set.
        /// </summary>
        private void MaybeShadow(bool fill)
        {
            // Nothing is done unless shadows are on and a colour is set. A filter set by an
            // earlier call stays on the paint.
            if (!HasShadowsOn || _ShadowColor is null) return;
            if (fill)
                _CurrentFill.ImageFilter =
                    SKImageFilter.CreateDropShadow(_ShadowOffsetX / _DocumentScale, _ShadowOffsetY / _DocumentScale,
                      _ShadowBlur, _ShadowBlur, PlatformConverters.StringToColor(_ShadowColor));
            else
                _CurrentStroke.ImageFilter =
                    SKImageFilter.CreateDropShadow(_ShadowOffsetX / _DocumentScale, _ShadowOffsetY / _DocumentScale,
                      _ShadowBlur, _ShadowBlur, PlatformConverters.StringToColor(_ShadowColor));
        }

        /// <summary>
        /// Measures text using SkiaSharp's font metrics without requiring
        /// WPF to be initialized. Returns the width and height of the text.
        /// </summary>
        public static Size MeasureText(string str, Font font)
        {
            // Height is descent minus ascent, and ascent is negative. For example, ascent -12 and
            // descent 3 give 15.
            SKFontMetrics metrics = font.SkFont.Metrics;
            float textWidth = font.SkFont.MeasureText(str);
            float textHeight = metrics.Descent - metrics.Ascent;
            return new Size(textWidth, textHeight);
        }
        /// <summary>
        /// With 1, shadow offsets pass through unchanged until ShadowsOn(documentScale) sets a
        /// scale.
        /// </summary>
        private float _DocumentScale = 1;

        public void DisableDash()
        {
            // Does nothing when no dash is set, so the path effect is not rebuilt needlessly.
            if (_DashIntervals != null)
                SetStrokeDash(null, 0, 1);
        }

        public void EnableDash(float[]? segments, float strokeDashOffset, float strokeWidth)
        {
            // A zero stroke width is read as 1.
            strokeWidth = (strokeWidth == 0 ? 1 : strokeWidth); // sensible default value
            if (segments == null)
                return;

            // The effect is rebuilt only when the values or the phase differ. SequenceEqual
            // compares the elements, not the arrays themselves.
            if (_DashIntervals == null
              || !_DashIntervals.SequenceEqual(segments)
              || strokeDashOffset != _DashPhase)
            {
                SetStrokeDash(segments, strokeDashOffset, strokeWidth);
            }
        }

        /// <summary>
        /// The sRGB colour space that ApplyGlobalAlpha passes with the faded colour.
        /// </summary>
        private static readonly SKColorSpace _ColorSpace = SKColorSpace.CreateSrgb();

        private void SetStrokeDash(float[]? segments, float strokeDashOffset, float strokeWidth)
        {
            // A path effect describes how the stroke is drawn e.g. dashed.
            if (segments == null)
            {
                _CurrentStroke.PathEffect = null;
            }
            else
            {
                // Segments alternate drawn and gap lengths, with the phase shifting the start. For
                // example, [4, 2] at phase 0 draws 4 units, then leaves a gap of 2.
                _CurrentStroke.PathEffect = SKPathEffect.CreateDash(segments, strokeDashOffset);
            }
            // Recording these lets EnableDash skip a request that is the same, and lets
            // DisableDash tell whether a dash exists.
            _DashIntervals = segments;
            _DashPhase = strokeDashOffset;
        }

        protected ContextSkiaSharpBase() : base()
        {
            // Field initializers have already created the stroke paint, so the pen defaults can be
            // written onto it here.
            ResetCurrentPen();
        }

        /// <summary>
        /// Derived classes implement these two methods to begin and end a drawing pass.
        /// </summary>
        public abstract void BeginDraw();
        public abstract void EndDraw();
    }
}
