using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace Northwoods.Go
{
  // A Knot is a location for a Port to connect Links associated with this "knot."
  // Links are represented by LinkInfos and owned by the Knot.
  internal class Knot
  {
    // Knots cache the predicted link connection point information
    // in order to avoid unnecessary recalculations while laying out orthogonal links.

    // side flags, as held in the OffsetY of a side Spot and in LinkInfo.Side
    private const int TopSide = 1;
    private const int LeftSide = 2;
    private const int RightSide = 4;
    private const int BottomSide = 8;

    public Node Node;
    public GraphObject? Port;
    // these values are valid after GetLinkInfos is called:
    public List<LinkInfo?> MySortedLinks;
    public bool MyRespreading;

    public Knot()
    {
      Node = null!;
      Port = null;
      MySortedLinks = [];
      MyRespreading = false;
    }

    public override string ToString()
    {
      List<LinkInfo?> sorted = MySortedLinks;
      string s = Node.ToString() + " " + sorted.Count.ToString() + ":";
      for (int i = 0; i < sorted.Count; i++)
      {
        LinkInfo? info = sorted[i];
        if (info != null) s += "\n  " + info.ToString();
      }
      return s;
    }

    // Compute a desired angle for a side that lies along a rectangle, given a general angle.
    // Angles go clockwise: 0 is right, 90 is bottom, 180 is left, 270 is top.
    // Spots allowing several sides choose among them using the rectangle's corner angle.
    public double GetSideAngle(Rect rect, Spot spot, double generalangle, bool ortho)
    {
      // OffsetY holds the side flags. A single side fixes the angle whatever the general angle is.
      switch (spot.OffsetY)
      {
        case BottomSide: return 90;
        case LeftSide: return 180;
        case TopSide: return 270;
        case RightSide: return 0;
      }
      double angle = generalangle;
      switch (spot.OffsetY)
      {
        // With two opposite sides, the side is chosen by which half of the circle the angle falls
        // in.
        case TopSide | BottomSide:
          if (angle > 180) return 270; else return 90;
        case LeftSide | RightSide:
          if (angle > 90 && angle <= 270) return 180; else return 0;
        default:
          // The corner angle depends on the port's shape: a 100 by 100 port gives 45 degrees and a
          // 200 by 100 port gives about 26.57 degrees.
          double corner = Math.Atan2(rect.Height, rect.Width) * 180 / Math.PI;
          switch (spot.OffsetY)
          {
            case TopSide | LeftSide:
              if (angle > corner && angle <= 180 + corner) return 180; else return 270;
            case TopSide | RightSide:
              if (angle > 180 - corner && angle <= 360 - corner) return 270; else return 0;
            case RightSide | BottomSide:
              if (angle > corner && angle <= 180 + corner) return 90; else return 0;
            case LeftSide | BottomSide:
              if (angle > 180 - corner && angle <= 360 - corner) return 180; else return 90;
            case TopSide | LeftSide | RightSide:
              if (angle > 90 && angle <= 180 + corner) return 180;
              if (angle > 180 + corner && angle <= 360 - corner) return 270;
              return 0;
            case TopSide | RightSide | BottomSide:
              if (angle > 180 && angle <= 360 - corner) return 270;
              if (angle > corner && angle <= 180) return 90;
              return 0;
            case LeftSide | RightSide | BottomSide:
              if (angle > corner && angle <= 180 - corner) return 90;
              if (angle > 180 - corner && angle <= 270) return 180;
              return 0;
            case TopSide | LeftSide | BottomSide:
              if (angle > 180 - corner && angle <= 180 + corner) return 180;
              if (angle > 180 + corner) return 270;
              return 90;
          }
          // This point is reached only by OffsetY values that no case above matched; only the value
          // holding all four sides is rotated.
          if (ortho && spot.OffsetY == (TopSide | LeftSide | RightSide | BottomSide))  // rotate by 15 degrees for orthogonal links
          {
            angle -= 15;
            if (angle < 0) angle += 360;
          }
          // Angles exactly on a corner boundary go to Left or Right rather than Top or Bottom.
          if (angle > corner && angle < 180 - corner) return 90;  // Bottom
          if (angle >= 180 - corner && angle <= 180 + corner) return 180;  // Left
          if (angle > 180 + corner && angle < 360 - corner) return 270;  // Top
          return 0;  // Right
      }
    }

    // clears the cached link infos, so they will be recomputed when next needed
    public void Invalidate()
    {
      MySortedLinks.Clear();
    }

    public LinkInfo? FindLinkInfo(Link link)
    {
      List<LinkInfo?> sorted = MySortedLinks;
      // An empty cache triggers a recompute, so a knot with no side-spotted links recomputes on
      // every lookup.
      if (sorted.Count == 0)
      {
        GetLinkInfos();
        sorted = MySortedLinks;
      }
      for (int i = 0; i < sorted.Count; i++)
      {
        LinkInfo? info = sorted[i];
        if (info != null && info.Link == link) return info;
      }
      return null;
    }

    public List<LinkInfo?> GetLinkInfos()
    {
      // Reentrant calls get the cached list as it stands. Every exit path restores the flag.
      if (MyRespreading)  // avoid reentrancy!
        return MySortedLinks;

      bool oldrespreading = MyRespreading;
      MyRespreading = true;
      IEnumerable<Link> links;
      Group? g = null;
      Node n = Node;
      Group? gr = n as Group;
      if (gr != null && !gr.IsSubGraphExpanded)  // find all external links
      {
        Rect b = gr.ActualBounds;
        // Without real bounds the cache is left unchanged.
        if (!b.IsReal())
        {
          MyRespreading = oldrespreading;
          return MySortedLinks;
        }
        g = gr;
        links = g.FindExternalLinksConnected();
      }
      else if (!n.IsTreeExpanded)
      {
        links = n.FindExternalTreeLinksConnected();
      }
      else
      {
        links = n.FindLinksConnected(Port!.PortId);
      }
      List<LinkInfo?> sorted = MySortedLinks;

      // Link infos are rebuilt from scratch, so the list holds only the links counted by i.
      sorted.Clear();
      int i = 0;

      // Port must be set before this method or AssignLinkPoints is called.
      Point topleft = Port!.GetDocumentPoint(Spot.TopLeft);
      Point bottomright = Port.GetDocumentPoint(Spot.BottomRight);
      Rect rect = new(topleft.X, topleft.Y, 0, 0);
      rect = rect.Union(bottomright);
      Point center = new(rect.X + rect.Width / 2, rect.Y + rect.Height / 2);

      double tilt = Port.GetDocumentAngle();

      // collect and sort all of the links associated with this port
      foreach (Link link in links)
      {
        if (!link.IsVisible()) continue;
        GraphObject? fromport = link.FromPort;
        GraphObject? toport = link.ToPort;
        // don't need to layout reflexive links
        if (fromport == toport) continue;
        // if linking to/from a group, must consider all of its links, but only connected to/from ports
        if (g != null && Port == g.Port)
        {
          if (fromport?.Part == g && fromport != Port) continue;
          if (toport?.Part == g && toport != Port) continue;
        }
        // ignore links that don't correspond to our port
        else if (fromport != Port && toport != Port) continue;

        // The "== true" test treats a missing FromNode as not coming from this port.
        bool portFrom = fromport == Port || (link.FromNode?.IsMemberOf(g) == true);
        Spot spot = link.ComputeSpot(portFrom, Port);
        if (spot.IsSide())
        {
          GraphObject? portgo = portFrom ? toport : fromport;
          if (portgo != null)
          {
            Node? othernode = portgo.Part as Node;
            if (othernode != null)
            {
              Node? visnode = othernode.FindVisibleNode();
              // When the other end is not visible, the link is aimed at the visible node standing
              // in for it, and at that node's Port.
              if (visnode != null && visnode != othernode)
              {
                othernode = visnode;
                portgo = othernode.Port;
              }

              Point otherpt = link.ComputeOtherPoint(othernode!, portgo);
              // compute directed angle between link and node center (the Port Line's origin)
              double angle = center.Direction(otherpt);
              // to compare link angles we need to consider any angle of rotation
              angle -= tilt;
              if (angle < 0) angle += 360;
              else if (angle >= 360) angle -= 360;
              int side;
              double arcangle = GetSideAngle(rect, spot, angle, link.IsOrthogonal);
              if (arcangle == 0)
              { // Right
                side = RightSide;
                // Angles are shifted per side so each side's range is continuous for sorting
                // across the 0/360 wrap; on the Right side 350 becomes -10 and sorts before 10.
                if (angle > 180) angle -= 360;
              }
              else if (arcangle == 90)
              { // Bottom
                side = BottomSide;
                // On the Bottom side an angle near the right edge, such as 300, becomes -60 so it
                // sorts before the angles around 90.
                if (angle > 270) angle -= 360;
              }
              else if (arcangle == 180)
              { // Left
                side = LeftSide;
              }
              else  //=== 270 Top
              {
                side = TopSide;
                // On the Top side angles just past 0 follow those near 360, so 10 becomes 370 and
                // sorts after 350.
                if (angle < 90) angle += 360;
              }
              LinkInfo? info = sorted.ElementAtOrDefault(i);
              if (info == null)
              {
                info = new LinkInfo(link, angle, side);
                sorted.Insert(i, info);  // array did not yet contain this item
              }
              else
              {
                info.Link = link;
                info.Angle = angle;
                info.Side = side;
              }
              info.OtherPoint = otherpt;
              i++;
            }
          }
        }
      }

      SortLinkInfos();

      // collect indexes into sorted array of sections
      int sortedcount = sorted.Count;
      int side2 = -1;
      int arrayindex = 0;
      // number of links in each section
      // fill in the IndexOnSide properties
      for (i = 0; i < sortedcount; i++)
      {
        LinkInfo? info = sorted.ElementAtOrDefault(i);
        if (info != null)
        {
          if (info.Side != side2)
          {
            side2 = info.Side;
            arrayindex = 0;
          }
          info.IndexOnSide = arrayindex;
          arrayindex++;
        }
      }

      // fill in the CountOnSide properties
      side2 = -1;
      arrayindex = 0;
      // Walking backwards, the last link of each side has IndexOnSide = count - 1, so every link
      // on that side gets that count plus one; three Left links get indexes 0, 1, 2 and each gets
      // CountOnSide 3.
      for (i = sortedcount - 1; i >= 0; i--)
      {  // in reverse iteration order
        LinkInfo? info = sorted.ElementAtOrDefault(i);
        if (info != null)
        {
          if (info.Side != side2)
          {
            side2 = info.Side;
            arrayindex = info.IndexOnSide + 1;
          }
          info.CountOnSide = arrayindex;
        }
      }

      // Point assignment needs IndexOnSide and CountOnSide, and end segment lengths read
      // LinkPoint, so these two calls must stay in this order.
      AssignLinkPoints(sorted);
      AssignEndSegmentLengths(sorted);

      MyRespreading = oldrespreading;
      return sorted;
    }

    /// <summary>
    /// Nulls sort first. Sides sort in flag order Top, Left, Right, Bottom; the later loops only
    /// need them grouped.
    /// </summary>
    public static int MyComparer(LinkInfo? a, LinkInfo? b)
    {
      if (a == b) return 0;
      if (a == null) return -1;
      if (b == null) return 1;
      if (a.Side < b.Side) return -1;
      else if (a.Side > b.Side) return 1;
      if (a.Angle < b.Angle) return -1;
      else if (a.Angle > b.Angle) return 1;
      return 0;
    }

    // sorts the link infos by side and then by angle
    public void SortLinkInfos()
    {
      MySortedLinks.Sort(MyComparer);
    }

    // this member assigns the link points for this knot
    public void AssignLinkPoints(List<LinkInfo?> linkinfos)
    {
      GraphObject port = Port!;
      PortSpreading spread = Node.PortSpreading;
      Point topleft = port.GetDocumentPoint(Spot.TopLeft);
      Point topright = port.GetDocumentPoint(Spot.TopRight);
      Point bottomright = port.GetDocumentPoint(Spot.BottomRight);
      Point bottomleft = port.GetDocumentPoint(Spot.BottomLeft);
      double Tsides = 0;
      double Rsides = 0;
      double Bsides = 0;
      double Lsides = 0;
      if (spread == PortSpreading.Packed)
      {  // if packing, determine the total amount of space needed so that we can center it
        for (int i = 0; i < linkinfos.Count; i++)
        {
          LinkInfo? info = linkinfos[i];
          if (info != null)
          {
            double thick = info.Link.ComputeThickness();
            switch (info.Side)
            {
              case TopSide: Tsides += thick; break;
              case LeftSide: Lsides += thick; break;
              case BottomSide: Bsides += thick; break;
              // Any side other than Top, Left or Bottom is counted as Right, matching the default
              // branches below.
              default: Rsides += thick; break;
            }
          }
        }
      }

      int lastsection = 0;
      double offset = 0;
      double ratio = 1;  // we'll compute a ratio to ensure the links don't go out of bounds
      Point pt0 = new();
      Point pt1 = new();
      double deltax = 0;
      double deltay = 0;
      for (int i = 0; i < linkinfos.Count; i++)
      {
        LinkInfo? info = linkinfos[i];
        if (info != null)
        {
          if (lastsection != info.Side)
          {
            lastsection = info.Side;
            switch (lastsection)
            {  // note readjusting the available area for each side
              // Each side runs clockwise from pt0 to pt1, so deltax is negative on Bottom and
              // deltay is negative on Left.
              case BottomSide: pt0 = bottomright; pt1 = bottomleft; break;
              case LeftSide: pt0 = bottomleft; pt1 = topleft; break;
              case TopSide: pt0 = topleft; pt1 = topright; break;
              default: pt0 = topright; pt1 = bottomright; break;
            }
            deltax = pt1.X - pt0.X;
            deltay = pt1.Y - pt0.Y;
            switch (lastsection)
            {
              case TopSide:
                if (Tsides > Math.Abs(deltax))
                {
                  // Packed links wider than the side are scaled down to fit; a total thickness of
                  // 30 on a side 20 long gives a ratio of 2/3 and a packed width of 20.
                  ratio = Math.Abs(deltax) / Tsides;
                  Tsides = Math.Abs(deltax);
                }
                else ratio = 1;
                break;
              case LeftSide:
                if (Lsides > Math.Abs(deltay))
                {
                  ratio = Math.Abs(deltay) / Lsides;
                  Lsides = Math.Abs(deltay);
                }
                else ratio = 1;
                break;
              case BottomSide:
                if (Bsides > Math.Abs(deltax))
                {
                  ratio = Math.Abs(deltax) / Bsides;
                  Bsides = Math.Abs(deltax);
                }
                else ratio = 1;
                break;
              default:
                if (Rsides > Math.Abs(deltay))
                {
                  ratio = Math.Abs(deltay) / Rsides;
                  Rsides = Math.Abs(deltay);
                }
                else ratio = 1;
                break;
            }
            offset = 0;
          }
          Point linkpt = info.LinkPoint;
          if (spread == PortSpreading.Packed)
          {  // Then use the total amount of space available to centralize it, 
             // using arithmetic to center the links along any given port line side
            double thick = info.Link.ComputeThickness();
            thick *= ratio;
            // Only the coordinate along the side is recomputed; the other coordinate stays on the
            // side from pt0.
            linkpt = pt0;
            switch (lastsection)
            {
              case BottomSide: linkpt.X = pt0.X + deltax / 2 + Bsides / 2 - offset - thick / 2; break;
              case LeftSide: linkpt.Y = pt0.Y + deltay / 2 + Lsides / 2 - offset - thick / 2; break;
              // Top example: thicknesses 2 and 4 give Tsides 6; with the center at X 50, the links
              // land at 48 and 51.
              case TopSide: linkpt.X = pt0.X + deltax / 2 - Tsides / 2 + offset + thick / 2; break;
              default: linkpt.Y = pt0.Y + deltay / 2 - Rsides / 2 + offset + thick / 2; break;
            }
            offset += thick;
          }
          else
          {  // otherwise use the middle of the side, or divide the side evenly
            double fraction = 0.5;
            // With three links on a side, Evenly puts them at 0.25, 0.5 and 0.75 of the way from
            // pt0; the other modes use the middle.
            if (spread == PortSpreading.Evenly) fraction = (info.IndexOnSide + 1.0) / (info.CountOnSide + 1.0);
            linkpt.X = pt0.X + deltax * fraction;
            linkpt.Y = pt0.Y + deltay * fraction;
          }
          info.LinkPoint = linkpt;
        }
      }
    }

    public void AssignEndSegmentLengths(List<LinkInfo?> linkinfos)
    {
      for (int i = 0; i < linkinfos.Count; i++)
      {
        LinkInfo? info = linkinfos[i];
        if (info != null) info.EndSegmentLength = ComputeEndSegmentLength(info);
      }
    }

    // if a link connects with a node side (knot), extend the length of the end segment
    //  so as not to overlap other ports pointing away from the node
    public double ComputeEndSegmentLength(LinkInfo info)
    {
      Link link = info.Link;
      bool portFrom = link.FromPort == Port;
      double defaultLength = link.ComputeEndSegmentLength(Node, Port!, Spot.None, portFrom);
      int index = info.IndexOnSide;
      // Without a place on a side, or as the only link on it, or when not orthogonal, the link
      // keeps its default length.
      if (index < 0) return defaultLength;
      int count = info.CountOnSide;
      if (count <= 1) return defaultLength;
      if (!link.IsOrthogonal) return defaultLength;
      Point other = info.OtherPoint;
      Point pt = info.LinkPoint;
      // flip the index so that the first link in the array splits from the node
      if (info.Side == LeftSide || info.Side == BottomSide)
      {
        // After flipping, the index grows with X on Top and Bottom and with Y on Left and Right,
        // since Bottom and Left are sorted in the opposite direction.
        index = count - 1 - index;
      }
      double step = Link._EndSegmentStep;
      bool horizontal = (info.Side == LeftSide || info.Side == RightSide);
      // if the link points to an earlier point on the same side,
      //   it causes a small jog back towards the node
      if (horizontal ? other.Y < pt.Y : other.X < pt.X)
      {
        // A link whose other end lies before its own point gets longer the farther along the side
        // it is; with count 3, index 2 gets defaultLength + 2 * step.
        return defaultLength + index * step;
      }
      else
      {
        // if it points to its own central point, it avoids causing any other jogs
        if (horizontal ? other.Y == pt.Y : other.X == pt.X)
        {
          return defaultLength;
        }
        // otherwise it points to stuff that is not on its own side, so it is longer than the links to the earlier points
        return defaultLength + (count - 1 - index) * step;
      }
    }
  } // end Knot class
} // end Northwoods.Go namespace
