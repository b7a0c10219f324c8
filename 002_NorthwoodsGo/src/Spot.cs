using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public struct Spot {
  public Spot(double x, double y, double offx, double offy) { }
  public double X { get; set; }
  public double Y { get; set; }
  public double OffsetX { get; set; }
  public double OffsetY { get; set; }
  public bool IsSpot() { throw new NotImplementedException(); }
  public bool IsNoSpot() { throw new NotImplementedException(); }
  public bool IsSide() { throw new NotImplementedException(); }
  public bool IncludesSide(Spot side) { throw new NotImplementedException(); }
  public static readonly Spot None;
  public static readonly Spot Default;
  public static readonly Spot Center;
  public static readonly Spot TopLeft;
  public static readonly Spot TopRight;
  public static readonly Spot BottomLeft;
  public static readonly Spot BottomRight;
  public static readonly Spot Top;
  public static readonly Spot Bottom;
  public static readonly Spot LeftSide;
  public static readonly Spot RightSide;
  public static readonly Spot TopSide;
  public static readonly Spot BottomSide;
  internal static readonly Spot GeneratorEllipseSpot1;
  internal static readonly Spot GeneratorEllipseSpot2;
  public static bool operator ==(Spot a, Spot b) { throw new NotImplementedException(); }
  public static bool operator !=(Spot a, Spot b) { throw new NotImplementedException(); }
  public override bool Equals(object obj) { throw new NotImplementedException(); }
  public override int GetHashCode() { throw new NotImplementedException(); }
}
