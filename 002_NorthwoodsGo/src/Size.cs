using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public struct Size {
  public Size(double w, double h) { }
  public double Width { get; set; }
  public double Height { get; set; }
  public bool IsReal() { throw new NotImplementedException(); }
  public static readonly Size ZeroSize;
  public static readonly Size SixSize;
  public static readonly Size EightSize;
  public static readonly Size InfiniteSize;
  public static bool operator ==(Size a, Size b) { throw new NotImplementedException(); }
  public static bool operator !=(Size a, Size b) { throw new NotImplementedException(); }
  public override bool Equals(object obj) { throw new NotImplementedException(); }
  public override int GetHashCode() { throw new NotImplementedException(); }
}
