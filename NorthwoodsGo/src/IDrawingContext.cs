namespace Northwoods.Go;

/// <summary>
/// Canvas-style drawing commands (paths, fills, strokes, text, images, transforms) with which a diagram
/// draws; implemented over SkiaSharp.
/// </summary>
public interface IDrawingContext {
  /// <summary>
  /// Gets or sets the color string with which Fill, FillRect and FillText paint.
  /// </summary>
  string FillStyle { get; set; }
  /// <summary>
  /// Gets or sets the font that FillText uses.
  /// </summary>
  Font Font { get; set; }
  /// <summary>
  /// Gets or sets how FillText aligns text about its x coordinate.
  /// </summary>
  TextAlign TextAlign { get; set; }
  /// <summary>
  /// Gets or sets the width of stroked lines.
  /// </summary>
  double LineWidth { get; set; }
  /// <summary>
  /// Gets or sets the opacity, 0 to 1, applied to fill and stroke styles as they are set and to drawn
  /// images.
  /// </summary>
  double GlobalAlpha { get; set; }
  /// <summary>
  /// Sets whether DrawImage may use a cached smaller copy of an image that is drawn much smaller than its
  /// size.
  /// </summary>
  bool PictureRatioOptimization { set; }
  /// <summary>
  /// Gets or sets whether images are drawn smoothly resampled; when false, DrawImage takes the nearest
  /// pixel.
  /// </summary>
  bool ImageSmoothingEnabled { get; set; }
  /// <summary>
  /// Starts drawing a frame on a fresh canvas cleared to the background color.
  /// </summary>
  void BeginDraw();
  /// <summary>
  /// Finishes the frame begun by BeginDraw, producing its picture or document.
  /// </summary>
  void EndDraw();
  /// <summary>
  /// Empties the current path.
  /// </summary>
  void BeginPath();
  /// <summary>
  /// Starts a new subpath at the given point.
  /// </summary>
  void MoveTo(double x, double y);
  /// <summary>
  /// Adds a straight line from the current point to the given point.
  /// </summary>
  void LineTo(double x, double y);
  /// <summary>
  /// Adds a closed rectangle to the current path.
  /// </summary>
  void Rect(double x, double y, double width, double height);
  /// <summary>
  /// Intersects the clipping region with the current path.
  /// </summary>
  void Clip();
  /// <summary>
  /// Strokes the current path with the stroke style, line width, cap, join and dash.
  /// </summary>
  void Stroke();
  /// <summary>
  /// Fills a rectangle with the fill style, leaving the current path as it is.
  /// </summary>
  void FillRect(double x, double y, double width, double height);
  /// <summary>
  /// Draws text in the fill color, font and alignment; y is the top of the line and baselineY the offset
  /// from it to the baseline.
  /// </summary>
  void FillText(string text, double x, double y, double baselineY = 0, double? maxWidth = null);
  /// <summary>
  /// Clears to the background color, after committing the pending transform; the SkiaSharp contexts clear
  /// the whole canvas, not just the rectangle.
  /// </summary>
  void ClearRect(double x, double y, double width, double height);
  /// <summary>
  /// Resets the fill and stroke to black, and the font to the default when clearFont is true.
  /// </summary>
  void ClearContextCache(bool clearFont);
  /// <summary>
  /// Sets the canvas size from the pixel size, truncated to whole pixels; returns true when that size
  /// changed.
  /// </summary>
  bool Resize(double pixelWidth, double pixelHeight, double width, double height);
  /// <summary>
  /// Commits the pending transform, then saves the canvas state.
  /// </summary>
  void Save();
  /// <summary>
  /// Restores the canvas state last saved by Save.
  /// </summary>
  void Restore();
  /// <summary>
  /// Scales the pending transform, which CommitTransform applies to the canvas.
  /// </summary>
  void Scale(double x, double y);
  /// <summary>
  /// Translates the pending transform, which CommitTransform applies to the canvas.
  /// </summary>
  void Translate(double x, double y);
  /// <summary>
  /// Replaces the pending transform with the given matrix.
  /// </summary>
  void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy);
  /// <summary>
  /// Multiplies the pending transform by the given matrix, which then acts in the current local space.
  /// </summary>
  void Transform(double m11, double m12, double m21, double m22, double dx, double dy);
  /// <summary>
  /// Applies the pending transform to the canvas, replacing its matrix.
  /// </summary>
  void CommitTransform();
  /// <summary>
  /// Draws the source rectangle (sx, sy, sw, sh) of a raster or SVG image into the destination rectangle
  /// (dx, dy, dw, dh).
  /// </summary>
  void DrawImage(ImageElement elem, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh);
  /// <summary>
  /// Gets or sets how the ends of stroked lines are drawn.
  /// </summary>
  LineCap LineCap { get; set; }
  /// <summary>
  /// Gets or sets how the corners of stroked lines are drawn.
  /// </summary>
  LineJoin LineJoin { get; set; }
  /// <summary>
  /// Closes the current subpath with a line back to its start.
  /// </summary>
  void ClosePath();
  /// <summary>
  /// Adds a cubic Bezier curve from the current point, with two control points, to (x, y).
  /// </summary>
  void BezierCurveTo(double cp1X, double cp1Y, double cp2X, double cp2Y, double x, double y);
  /// <summary>
  /// Adds a quadratic Bezier curve from the current point, with one control point, to (x, y).
  /// </summary>
  void QuadraticCurveTo(double cpx, double cpy, double x, double y);
  /// <summary>
  /// Fills the current path with the fill style.
  /// </summary>
  void Fill();
  /// <summary>
  /// Dashes strokes in the current stroke style with the given dash and gap lengths from the offset; null
  /// segments change nothing.
  /// </summary>
  void EnableDash(float[]? segments, float strokeDashOffset, float strokeWidth);
  /// <summary>
  /// Makes strokes in the current stroke style solid again.
  /// </summary>
  void DisableDash();
}
