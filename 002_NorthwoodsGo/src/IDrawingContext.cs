namespace Northwoods.Go;

public interface IDrawingContext {
  string FillStyle { get; set; }
  Font Font { get; set; }
  TextAlign TextAlign { get; set; }
  double LineWidth { get; set; }
  double GlobalAlpha { get; set; }
  bool PictureRatioOptimization { set; }
  bool ImageSmoothingEnabled { get; set; }
  void BeginDraw();
  void EndDraw();
  void BeginPath();
  void MoveTo(double x, double y);
  void LineTo(double x, double y);
  void Rect(double x, double y, double width, double height);
  void Clip();
  void Stroke();
  void FillRect(double x, double y, double width, double height);
  void FillText(string text, double x, double y, double baselineY = 0, double? maxWidth = null);
  void ClearRect(double x, double y, double width, double height);
  void ClearContextCache(bool clearFont);
  bool Resize(double pixelWidth, double pixelHeight, double width, double height);
  void Save();
  void Restore();
  void Scale(double x, double y);
  void Translate(double x, double y);
  void SetTransform(double m11, double m12, double m21, double m22, double dx, double dy);
  void Transform(double m11, double m12, double m21, double m22, double dx, double dy);
  void CommitTransform();
  void DrawImage(ImageElement elem, double sx, double sy, double? sw, double? sh, double? dx, double? dy, double? dw, double? dh);
  LineCap LineCap { get; set; }
  LineJoin LineJoin { get; set; }
  void ClosePath();
  void BezierCurveTo(double cp1X, double cp1Y, double cp2X, double cp2Y, double x, double y);
  void QuadraticCurveTo(double cpx, double cpy, double x, double y);
  void Fill();
  void EnableDash(float[]? segments, float strokeDashOffset, float strokeWidth);
  void DisableDash();
}
