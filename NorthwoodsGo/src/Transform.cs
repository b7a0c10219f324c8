namespace Northwoods.Go;

/// <summary>
/// A 2-D affine matrix. A point x, y maps to x * M11 + y * M21 + Dx, x * M12 + y * M22 + Dy.
/// </summary>
/// <remarks>
/// Scale, Translate, Rotate and Multiply act as a drawing context's operations do: each applies in
/// the current local space, before the matrix already held. So Scale(2) then Translate(-10, -10)
/// maps a point p to (p - (10, 10)) * 2.
/// </remarks>
public class Transform {
  /// <summary>
  /// Create an identity matrix.
  /// </summary>
  public Transform() { Reset(); }

  /// <summary>Gets or sets the X scale (the first column of the first row).</summary>
  public double M11 { get; set; }
  /// <summary>Gets or sets the Y shear (what X adds to Y).</summary>
  public double M12 { get; set; }
  /// <summary>Gets or sets the X shear (what Y adds to X).</summary>
  public double M21 { get; set; }
  /// <summary>Gets or sets the Y scale.</summary>
  public double M22 { get; set; }
  /// <summary>Gets or sets the X translation.</summary>
  public double Dx { get; set; }
  /// <summary>Gets or sets the Y translation.</summary>
  public double Dy { get; set; }

  /// <summary>
  /// Makes this the identity matrix.
  /// </summary>
  public void Reset() { Set(1, 0, 0, 1, 0, 0); }

  /// <summary>
  /// Sets all six numbers.
  /// </summary>
  public void Set(double m11, double m12, double m21, double m22, double dx, double dy) {
    M11 = m11; M12 = m12; M21 = m21; M22 = m22; Dx = dx; Dy = dy;
  }

  /// <summary>
  /// Copies the six numbers of another matrix.
  /// </summary>
  public void Set(Transform t) { Set(t.M11, t.M12, t.M21, t.M22, t.Dx, t.Dy); }

  /// <summary>
  /// Returns a new matrix with the same numbers.
  /// </summary>
  public Transform Copy() {
    var t = new Transform();
    t.Set(this);
    return t;
  }

  /// <summary>
  /// Scales the local space by s in both directions.
  /// </summary>
  public void Scale(double s) { Scale(s, s); }

  /// <summary>
  /// Scales the local space by sx and sy.
  /// </summary>
  public void Scale(double sx, double sy) {
    M11 *= sx; M12 *= sx;
    M21 *= sy; M22 *= sy;
  }

  /// <summary>
  /// Moves the local space by x and y.
  /// </summary>
  public void Translate(double x, double y) {
    Dx += M11 * x + M21 * y;
    Dy += M12 * x + M22 * y;
  }

  /// <summary>
  /// Rotates the local space by an angle in degrees (clockwise as Y goes down) about the local point x, y.
  /// </summary>
  public void Rotate(double angle, double x, double y) {
    if (angle == 0) return;
    var rad = angle * Math.PI / 180;
    var c = Math.Cos(rad);
    var s = Math.Sin(rad);
    Translate(x, y);
    Multiply(c, s, -s, c, 0, 0);
    Translate(-x, -y);
  }

  /// <summary>
  /// Multiplies this matrix by another, so that the other applies first, in the local space of this one.
  /// </summary>
  public void Multiply(Transform t) { Multiply(t.M11, t.M12, t.M21, t.M22, t.Dx, t.Dy); }

  private void Multiply(double m11, double m12, double m21, double m22, double dx, double dy) {
    var n11 = M11 * m11 + M21 * m12;
    var n12 = M12 * m11 + M22 * m12;
    var n21 = M11 * m21 + M21 * m22;
    var n22 = M12 * m21 + M22 * m22;
    var ndx = M11 * dx + M21 * dy + Dx;
    var ndy = M12 * dx + M22 * dy + Dy;
    Set(n11, n12, n21, n22, ndx, ndy);
  }

  /// <summary>
  /// Returns the point mapped by this matrix.
  /// </summary>
  public Point TransformPoint(Point p) {
    return new Point(p.X * M11 + p.Y * M21 + Dx, p.X * M12 + p.Y * M22 + Dy);
  }

  /// <summary>
  /// Returns the point mapped by the inverse of this matrix; a singular matrix gives coordinates that are not real.
  /// </summary>
  public Point InvertedTransformPoint(Point p) {
    var det = M11 * M22 - M12 * M21;
    var x = p.X - Dx;
    var y = p.Y - Dy;
    return new Point((x * M22 - y * M21) / det, (y * M11 - x * M12) / det);
  }
}
