namespace Northwoods.Go;

/// <summary>
/// What a Knot records about one link ending at its port while it spreads the link ends along
/// the port's sides: the link's angle, its side, its place among the links on that side, and
/// the points computed for it.
/// </summary>
public class LinkInfo {
  /// <summary>
  /// Create the record of a link at the given angle (degrees) on the given side (a side flag).
  /// </summary>
  public LinkInfo(Link link, double angle, int side) {
    Link = link;
    Angle = angle;
    Side = side;
  }

  /// <summary>Gets or sets the link.</summary>
  public Link Link { get; set; }
  /// <summary>Gets or sets the angle in degrees from the port's center toward the link's other end.</summary>
  public double Angle { get; set; }
  /// <summary>Gets or sets the side flag: Top 1, Left 2, Right 4, Bottom 8.</summary>
  public int Side { get; set; }
  /// <summary>Gets or sets the index of this link among the links on its side.</summary>
  public int IndexOnSide { get; set; }
  /// <summary>Gets or sets how many links are on its side.</summary>
  public int CountOnSide { get; set; }
  /// <summary>Gets or sets the point at the link's other end.</summary>
  public Point OtherPoint { get; set; }
  /// <summary>Gets or sets the point where the link meets the port.</summary>
  public Point LinkPoint { get; set; }
  /// <summary>Gets or sets the length of the link's end segment at this port.</summary>
  public double EndSegmentLength { get; set; }
}
