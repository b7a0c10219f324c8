/*
 * Mutable value type holding four public double fields: H, S, L and A.
 */
namespace Northwoods.Go;

internal struct HSLAColor {
  public double H;
  public double S;
  public double L;
  public double A;
}
