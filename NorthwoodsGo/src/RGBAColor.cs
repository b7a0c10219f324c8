namespace Northwoods.Go;

/// <summary>
/// A color as red, green and blue from 0 to 255 and alpha from 0 to 1. Plain mutable fields.
/// </summary>
internal struct RGBAColor {
  public double R;
  public double G;
  public double B;
  public double A;
}
