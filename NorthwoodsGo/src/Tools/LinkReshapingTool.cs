using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace Northwoods.Go.Tools;

/// <summary>
/// A tool for reshaping <see cref="Link">Links</see>.
/// </summary>
public class LinkReshapingTool : Tool
{
  /// <summary>
  /// Constructs a LinkReshapingTool and sets the handles and name of the tool.
  /// </summary>
  public LinkReshapingTool()
  {
    Name = "LinkReshaping";
    _HandleArchetype = new Shape
    {
      Figure = "Rectangle",
      DesiredSize = Size.SixSize,
      Fill = "lightblue",
      Stroke = "dodgerblue"
    };
    _MidHandleArchetype = new Shape
    {
      Figure = "Diamond",
      DesiredSize = Size.EightSize,
      Fill = "lightblue",
      Stroke = "dodgerblue",
      Cursor = "move"
    };
    _ResegmentingDistance = 3;
    _Handle = null;
    _AdornedLink = null;
    _OriginalPoint = null;
    _OriginalPoints = new List<Point>();
  }

  #region Properties

  /// <summary>
  /// Gets or sets the "handle" <see cref="GraphObject"/> to use for reshaping <see cref="Link"/> points.
  /// </summary>
  /// <value>
  /// The default value is a <c>Shape</c> with a stroked Rectangle of size 6,6,
  /// using a stroke of "dodgerblue" and a fill of "lightblue".
  /// </value>
  /// <remarks>
  /// This <see cref="GraphObject"/> is copied for each point in the link's <see cref="Link.Points"/>.
  /// </remarks>
  public GraphObject HandleArchetype
  {
    get { return _HandleArchetype; }
    set { _HandleArchetype = value; }
  }

  /// <summary>
  /// Gets or sets the <see cref="GraphObject"/> to use for splitting an existing segment by moving the mouse far enough away.
  /// </summary>
  /// <value>
  /// By default this property is a <c>Shape</c> with a stroked Diamond of size 8,8,
  /// using a stroke of "dodgerblue" and a fill of "lightblue".
  /// </value>
  /// <remarks>
  /// This <see cref="GraphObject"/> is copied for each segment in the link's <see cref="Link.Points"/>.
  /// </remarks>
  public GraphObject MidHandleArchetype
  {
    get { return _MidHandleArchetype; }
    set { _MidHandleArchetype = value; }
  }

  /// <summary>
  /// Gets or sets the current "handle" being dragged by the tool.
  /// </summary>
  /// <value>
  /// The default value is null.
  /// </value>
  public GraphObject Handle
  {
    get { return _Handle; }
    set
    {
      // Null is accepted to clear the handle; any other value must belong to an Adornment.
      if (value != null && !(value.Part is Adornment))
      {
        Trace.ArgumentError(nameof(value), "new handle is not in an Adornment: " + value);
      }

      _Handle = value;
    }
  }

  /// <summary>
  /// Gets the <see cref="Link"/> that is currently being reshaped.
  /// </summary>
  /// <remarks>
  /// You can use this property to find out which Link is being re-shaped,
  /// not to actually reconfigure the link.
  /// </remarks>
  public Link AdornedLink
  {
    get { return _AdornedLink; }
  }

  /// <summary>
  /// Gets or sets the distance from a node port
  /// within which a new segment is considered to be orthogonal to a node side.
  /// </summary>
  /// <value>
  /// The default value is 3 (device independent pixels).
  /// </value>
  public double ResegmentingDistance
  {
    get { return _ResegmentingDistance; }
    set { _ResegmentingDistance = value; }
  }

  /// <summary>
  /// Gets the saved original location for the <see cref="Handle"/> as it existed upon tool activation.
  /// </summary>
  public Point? OriginalPoint
  {
    get { return _OriginalPoint; }
  }

  /// <summary>
  /// Gets the original points of the <see cref="Link"/> at the start of the tool operation.
  /// </summary>
  public IReadOnlyCollection<Point> OriginalPoints
  {
    get { return _OriginalPoints; }
  }

  // member variables

  private GraphObject _HandleArchetype;
  private GraphObject _MidHandleArchetype;
  private double _ResegmentingDistance;
  private GraphObject? _Handle;
  private Link? _AdornedLink;

  // simple properties

  private Point? _OriginalPoint;
  private List<Point> _OriginalPoints;

  #endregion // Properties

  #region Methods

  #region Reshaping Attached Properties


  protected ReshapingBehavior GetReshapingBehavior(GraphObject obj)
  {
    return obj._ReshapingBehavior;
  }
  protected void SetReshapingBehavior(GraphObject obj, ReshapingBehavior behavior)
  {
    obj._ReshapingBehavior = behavior;
  }
  #endregion

  #region updating adornments
  /// <summary>
  /// Update any existing <see cref="Adornment">Adornments</see> for the given part.
  /// </summary>
  /// <remarks>
  /// This is commonly overridden in order to invalidate the current <see cref="Adornment"/>
  /// and create a new one.
  /// </remarks>
  public override void UpdateAdornments(Part part)
  {
    if (part == null || part is not Link) return;
    Adornment? adornment = null;
    if (part.IsSelected && !Diagram.IsReadOnly)
    {  // show a reshaping adornment only on the primary selection of a mutable diagram
      var link = part as Link;
      if (link != null)
      {
        var shape = link.Path;
        if (shape != null && part.CanReshape())
        {
          if (part.ActualBounds.IsReal() && part.IsVisible())
          {
            if (shape.ActualBounds.IsReal() && shape.IsVisibleElement())
            {
              adornment = part.FindAdornment(Name);
              // The adornment is rebuilt only when the point count or Resegmentable has changed;
              // otherwise the existing handles are reused.
              if (adornment == null || adornment._OldPointsCount != link.PointsCount || adornment._WasResegmentable != link.Resegmentable)
              {  // regenerate all of the handles of the reshaping adornment
                adornment = MakeAdornment(shape);
                if (adornment != null)
                {
                  adornment._OldPointsCount = link.PointsCount;
                  adornment._WasResegmentable = link.Resegmentable;
                  part.AddAdornment(Name, adornment);
                }
              }
            }
          }
        }
      }
    }
    // Any old adornment is cleared whenever the link no longer qualifies for one.
    if (adornment == null) part.RemoveAdornment(Name);
  }


  /// <summary>
  /// Create an <see cref="Adornment"/> for the <see cref="Link"/> that includes handles for reshaping the link.
  /// </summary>
  /// <param name="pathshape">The link path <see cref="Shape"/>.</param>
  /// <remarks>
  /// One handle is created for each route point,
  /// except the first and last route point of an orthogonal link. Instead of the first
  /// and last points, there will be up to two that are the endpoint segments.
  /// </remarks>
  [Undocumented]
  public virtual Adornment? MakeAdornment(GraphObject pathshape)
  {
    Link? link = pathshape.Part as Link;
    var pts = link.Points;
    var n = link.PointsCount;
    bool orthogonal = link.IsOrthogonal;
    Adornment? result = null;
    if (pts != null && n > 1)
    {
      result = new Adornment();
      result.Type = PanelLayoutLink.Instance;

      int f = link.FirstPickIndex;
      int l = link.LastPickIndex;
      int adj = (orthogonal) ? 1 : 0;

      if (link.Resegmentable)
      {  // add a mid-seg point resegmenting handle on each segment, not on the outer-most segments
        if ((link.ComputeCurve() != LinkCurve.Bezier) || link.IsOrthogonal)
        {
          // adj excludes the first and last segments of an orthogonal link, so those never get a
          // resegment handle.
          for (int i = (f + adj); i < (l - adj); i++)
          {
            var h = MakeResegmentHandle(pathshape, i);
            if (h != null)
            {
              h.SegmentIndex = i;
              // Fraction 0.5 centers the handle on segment i; GetResegmentingPoint later reads
              // that center as the inserted point.
              h.SegmentFraction = 0.5;
              h.FromMaxLinks = 999;
              result.Add(h);
            }
          }
        }
      }

      // Handles are added in pairs from both ends inward: for FirstPickIndex 0 and LastPickIndex 5
      // the order is 1, 4, 2, 3. With an odd count the middle index is added once and the loop
      // stops. The first and last pick points get no handle.
      for (int andx = f + 1, bndx = l - 1; andx <= bndx; andx = andx + 1, bndx = bndx - 1)
      {
        if (andx < bndx)
        {
          AddHandle(pathshape, result, f, l, andx);
          AddHandle(pathshape, result, f, l, bndx);
        }
        else
        {
          AddHandle(pathshape, result, f, l, andx);
          break;
        }
      }
      result.AdornedElement = pathshape;
    }
    return result;
  }

  private void AddHandle(GraphObject pathshape, Adornment adornment, int firstindex, int lastindex, int i)
  {
    Link? link = pathshape.Part as Link;
    var orthogonal = link.IsOrthogonal;
    var h = MakeHandle(pathshape, i);
    if (h != null)
    {
      h.SegmentIndex = i;
      // disallow the first or last segment to be resegmentable unless it's orthogonal
      if (i == firstindex)
      {
      }
      else if (i == firstindex + 1 && orthogonal)
      {
        // determine restricted orthogonal reshaping behavior
        var p0 = link.GetPoint(firstindex);
        var p1 = link.GetPoint(firstindex + 1);
        if (Geo.IsApprox(p0.X, p1.X) && Geo.IsApprox(p0.Y, p1.Y))
        {
          // points are coincident
          p1 = link.GetPoint(firstindex - 1);
          if (Geo.IsApprox(p0.X, p1.X))
          {
            SetReshapingBehavior(h, ReshapingBehavior.Vertical);
            h.Cursor = "n-resize";
          }
          else if (Geo.IsApprox(p0.Y, p1.Y))
          {
            SetReshapingBehavior(h, ReshapingBehavior.Horizontal);
            h.Cursor = "w-resize";
          }
        }
        else if (Geo.IsApprox(p0.X, p1.X))
        {  // from point is directly above or below the from port, so can only reshape vertically
          SetReshapingBehavior(h, ReshapingBehavior.Vertical);
          h.Cursor = "n-resize";
        }
        else if (Geo.IsApprox(p0.Y, p1.Y))
        {  // from point is directly to the left or right, so can only reshape horizontally
          SetReshapingBehavior(h, ReshapingBehavior.Horizontal);
          h.Cursor = "w-resize";
        }
      }
      else if (i == lastindex - 1 && orthogonal)
      {
        // determine restricted orthogonal reshaping behavior
        var p0 = link.GetPoint(lastindex - 1);
        var p1 = link.GetPoint(lastindex);
        if (Geo.IsApprox(p0.X, p1.X) && Geo.IsApprox(p0.Y, p1.Y))
        {
          // points are coincident
          p0 = link.GetPoint(lastindex + 1);
          if (Geo.IsApprox(p0.X, p1.X))
          {
            SetReshapingBehavior(h, ReshapingBehavior.Vertical);
            h.Cursor = "n-resize";
          }
          else if (Geo.IsApprox(p0.Y, p1.Y))
          {
            SetReshapingBehavior(h, ReshapingBehavior.Horizontal);
            h.Cursor = "w-resize";
          }
        }
        else if (Geo.IsApprox(p0.X, p1.X))
        {  // to point is directly above or below the to port, so can only reshape vertically
          SetReshapingBehavior(h, ReshapingBehavior.Vertical);
          h.Cursor = "n-resize";
        }
        else if (Geo.IsApprox(p0.Y, p1.Y))
        {  // to point is directly to the left or right, so can only reshape horizontally
          SetReshapingBehavior(h, ReshapingBehavior.Horizontal);
          h.Cursor = "w-resize";
        }
      }
      else if (i != lastindex)
      {
        SetReshapingBehavior(h, ReshapingBehavior.All);
        h.Cursor = "move";
      }
      adornment.Add(h);
    }
  }

  /// <summary>
  /// Make a "handle" <see cref="GraphObject"/> for resizing a <see cref="Link"/>.
  /// </summary>
  /// <param name="pathshape">The link path <see cref="Shape"/>.</param>
  /// <param name="idx">The route point segment index that this handle is for.</param>
  /// <remarks>
  /// All of the handles acting on the route points are <see cref="ReshapingBehavior.All"/> by default.
  /// </remarks>
  [Undocumented]
  public virtual GraphObject? MakeHandle(GraphObject pathshape, double idx)
  {
    var temp = HandleArchetype;
    if (temp == null) return null;
    return temp.Copy();
  }

  /// <summary>
  /// Make a "resegment" handle <see cref="GraphObject"/> for resegmenting a <see cref="Link"/>.
  /// </summary>
  /// <param name="pathshape">The link path <see cref="Shape"/>.</param>
  /// <param name="idx">The link point index where this resegment handle is/starts.</param>
  [Undocumented]
  public virtual GraphObject? MakeResegmentHandle(GraphObject pathshape, double idx)
  {
    var temp = MidHandleArchetype;
    if (temp == null) return null;
    return temp.Copy();
  }

  #endregion // updating adornments

  #region activation

  /// <summary>
  /// Return true if a reshape handle can be found at the current mouse point.
  /// </summary>
  public override bool CanStart()
  {
    if (!IsEnabled) return false;
    var diagram = Diagram;
    if (diagram.IsReadOnly) return false;
    if (!diagram.AllowReshape) return false;
    // require left button
    if (!diagram.LastInput.Left) return false;
    // The handle is looked up at FirstInput, the mouse-down point, not at the current mouse point.
    return (FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name) != null);
  }

  /// <summary>
  /// This optional tool looks for a reshapable object to be reshaped.
  /// </summary>
  public override void DoActivate()
  {
    var diagram = Diagram;
    // A Handle set before activation is kept; otherwise it is found at the mouse-down point.
    if (null == Handle) Handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name);
    if (null == Handle) return;
    var adornment = Handle.Part as Adornment;
    if (adornment == null) return;
    var link = adornment.AdornedPart as Link;
    if (link == null) return;
    _AdornedLink = link;
    // Capture is released in DoDeactivate.
    diagram.IsMouseCaptured = true;
    StartTransaction(Name);

    // if this is a resegment handle, insert a new, real link point
    if (link.Resegmentable)
    {
      // A resegment handle is recognized only by FromMaxLinks being 999, which MakeAdornment sets
      // on each handle from MakeResegmentHandle; route-point handles must not carry that value.
      if (Handle.FromMaxLinks == 999)
      {
        var list = new List<Point>(link.Points);
        Point mid = GetResegmentingPoint();
        list.Insert((int)Handle.SegmentIndex + 1, mid);
        if (link.IsOrthogonal)
        {
          // For an orthogonal link the midpoint is inserted twice, giving two coincident points
          // that the drag can pull apart into a new corner pair. Example: splitting segment 2
          // inserts at index 3 twice, so points 3 and 4 both equal the midpoint and the old point
          // 3 becomes point 5.
          list.Insert((int)Handle.SegmentIndex + 1, mid);
        }
        link.Points = list;
        link.InvalidateAdornments();
        link.UpdateAdornments();
        // Handle must be a different GraphObject now! retrieve the correct one
        Handle = FindToolHandleAt(diagram.FirstInput.DocumentPoint, Name);
        if (Handle == null)
        {  // failed somehow
          DoDeactivate();
          return;
        }
      }
    }

    // remember state for restoring if it is canceled
    if (Handle.SegmentIndex >= 0 && (int)Handle.SegmentIndex < link.PointsCount)
    {
      _OriginalPoint = link.GetPoint((int)Handle.SegmentIndex);
    }
    // This snapshot is taken after any resegment insertion, so it already includes the inserted
    // point or points. DoCancel restores it and RaiseLinkReshaped reports it.
    _OriginalPoints = new List<Point>(link.Points);

    IsActive = true;
  }

  /// <summary>
  /// Call <see cref="Reshape"/> with a new point determined by the mouse
  /// to change the route of the <see cref="AdornedLink"/>.
  /// </summary>
  public override void DoMouseMove()
  {
    var diagram = Diagram;
    if (IsActive)
    {
      Point newPoint = ComputeReshape(diagram.LastInput.DocumentPoint);
      Reshape(newPoint);
    }
  }

  /// <summary>
  /// For this tool, the corresponding input is the left-button-up event.
  /// </summary>
  public override void DoMouseUp()
  {
    var diagram = Diagram;
    if (IsActive)
    {
      Point newPoint = ComputeReshape(diagram.LastInput.DocumentPoint);
      Reshape(newPoint);

      // Remove redundant points on orthogonal resegmentable links
      var link = AdornedLink;
      if (link != null)
        if (link.Resegmentable)
          if (Handle != null)
          {
            if (link.ComputeCurve() != LinkCurve.Bezier || link.IsOrthogonal)
            {
              var index = (int)Handle.SegmentIndex;
              // compare segment at mouse-up against segment to the left and right, removing the redundant points
              Point p0 = link.GetPoint(index - 1);
              Point p1 = link.GetPoint(index);
              Point p2 = link.GetPoint(index + 1);
              if (link.IsOrthogonal)
              {
                // Requiring index > FirstPickIndex + 1 and index < LastPickIndex - 1 keeps index -
                // 2 and index + 2 within the pickable points, so the segments at the ports are
                // never merged.
                if (index > link.FirstPickIndex + 1 && index < link.LastPickIndex - 1)
                {
                  Point p = link.GetPoint(index - 2);
                  // Merge when the segment p0-p1 is shorter than ResegmentingDistance on both axes
                  // and p, p0, p1, p2 all lie within that distance of one horizontal or vertical
                  // line. Example with distance 3: p=(0,10), p0=(50,11), p1=(51,12), p2=(100,12)
                  // count as horizontal; p becomes (0,11), p2 becomes (100,11), and p0 and p1 are
                  // removed.
                  if (IsWithinResegmentingDistance(p0, p1) && (IsInLineOrtho(p, p0, p1, p2, true) || IsInLineOrtho(p, p0, p1, p2, false)))
                  {
                    // adjust points if the line is equal to or less than the resegmenting distance
                    var list = new List<Point>(link.Points);
                    if (IsInLineOrtho(p, p0, p1, p2, true)) {  // horizontal line so adjust the points vertically
                      list[index - 2] = new Point(p.X, (p2.Y + p.Y) / 2);
                      list[index + 1] = new Point(p2.X, (p2.Y + p.Y) / 2);
                    } else {  // vertical line so adjust the points horizontally
                      list[index - 2] = new Point((p2.X + p.X) / 2, p.Y);
                      list[index + 1] = new Point((p2.X + p.X) / 2, p2.Y);
                    }
                    // The higher index is removed first so that index - 1 still names the same
                    // point when it is removed next.
                    list.RemoveAt(index);
                    list.RemoveAt(index - 1);
                    link.Points = list;
                    link.InvalidateAdornments();
                  } else {
                    // Otherwise the other side is checked: the segment p1-p2 together with p0 and
                    // the point at index + 2.
                    p = link.GetPoint(index + 2);
                    if (IsWithinResegmentingDistance(p1, p2) && (IsInLineOrtho(p0, p1, p2, p, true) || IsInLineOrtho(p0, p1, p2, p, false)))
                    {
                      // adjust points if the line is equal to or less than the resegmenting distance
                      var list = new List<Point>(link.Points);
                      if (IsInLineOrtho(p0, p1, p2, p, true)) {  // horizontal line so adjust the points vertically
                        list[index - 1] = new Point(p0.X, (p0.Y + p.Y) / 2);
                        list[index + 2] = new Point(p.X, (p0.Y + p.Y) / 2);
                      } else {  // vertical line so adjust the points horizontally
                        list[index - 1] = new Point((p0.X + p.X) / 2, p0.Y);
                        list[index + 2] = new Point((p0.X + p.X) / 2, p.Y);
                      }
                      // Same ordering: index + 1 is removed before index.
                      list.RemoveAt(index + 1);
                      list.RemoveAt(index);
                      link.Points = list;
                      link.InvalidateAdornments();
                    }
                  }
                }
              }
              else
              {
                Point pCross;
                // The dragged point is dropped when it lies within ResegmentingDistance of the
                // straight line p0-p2. Comparing squared distances avoids a square root; a
                // distance of 3 compares against 9.
                if (Geo.NearestPointOnLine(p0.X, p0.Y, p2.X, p2.Y, p1.X, p1.Y, out pCross)
                    && pCross.DistanceSquared(p1) < ResegmentingDistance * ResegmentingDistance)
                {
                  // keeping the same direction, so remove the original point
                  var list = new List<Point>(link.Points);
                  list.RemoveAt(index);
                  link.Points = list;
                  link.InvalidateAdornments();
                }
              }
            }
          }

      diagram.InvalidateDocumentBounds();
      TransactionResult = Name;
      // The points saved at activation are passed along so handlers can compare the old and new
      // routes.
      diagram.RaiseLinkReshaped(AdornedLink, _OriginalPoints);
    }
    StopTool();
  }

  /// <summary>
  /// Detect a point with the given distance between points p1 and p2.
  /// </summary>
  private protected bool IsWithinResegmentingDistance(Point p1, Point p2) {
    // Both axes are compared strictly, so this tests a square of side 2 × ResegmentingDistance,
    // not a circle; a difference exactly equal to the distance does not count.
    return Math.Abs(p1.X - p2.X) < ResegmentingDistance && Math.Abs(p1.Y - p2.Y) < ResegmentingDistance;
  }

  /// <summary>
  /// Detect a horizontal or vertical line with the given distance between points a, b, c and d.
  /// </summary>
  private protected bool IsInLineOrtho(Point a, Point b, Point c, Point d, bool horiz) {
    // Each neighboring pair must differ by less than ResegmentingDistance on the one axis, so the
    // four points can drift slightly across the chain and still count as one line.
    if (horiz)
      return Math.Abs(a.Y - b.Y) < ResegmentingDistance && Math.Abs(b.Y - c.Y) < ResegmentingDistance && Math.Abs(c.Y - d.Y) < ResegmentingDistance;
    return Math.Abs(a.X - b.X) < ResegmentingDistance && Math.Abs(b.X - c.X) < ResegmentingDistance && Math.Abs(c.X - d.X) < ResegmentingDistance;
  }

  /// <summary>
  /// Change the route of the <see cref="AdornedLink"/> by moving the point corresponding to the current
  /// <see cref="Handle"/> to be at the given point.
  /// </summary>
  /// <param name="newPoint">The new location for the route point of the handle.</param>
  /// <remarks>
  /// For orthogonal links the neighboring points are adjusted to keep the segments orthogonal.
  /// For other links the end points may be recomputed when the ports have no fixed spots.
  /// </remarks>
  public virtual void Reshape(Point newPoint)
  {
    var link = AdornedLink;
    link.StartRoute();
    var index = (int)Handle.SegmentIndex;
    var behavior = GetReshapingBehavior(Handle);
    if (link.IsOrthogonal)
    {
      // The handle next to the first end moves as a pair: midx and midx + 1 take the new
      // coordinate, while each keeps its other coordinate from its outer neighbor, so both
      // adjoining segments stay orthogonal. With behavior All or None nothing is changed here.
      if (index == link.FirstPickIndex + 1)
      {
        var midx = link.FirstPickIndex + 1;
        if (behavior == ReshapingBehavior.Vertical)
        {
          link.SetPoint(midx, link.GetPoint(midx - 1).X, newPoint.Y);
          link.SetPoint(midx + 1, link.GetPoint(midx + 2).X, newPoint.Y);
        }
        else if (behavior == ReshapingBehavior.Horizontal)
        {
          link.SetPoint(midx, newPoint.X, link.GetPoint(midx - 1).Y);
          link.SetPoint(midx + 1, newPoint.X, link.GetPoint(midx + 2).Y);
        }
      }
      else if (index == link.LastPickIndex - 1)
      {
        // Mirror of the first-end case, moving midx - 1 and midx.
        var midx = link.LastPickIndex - 1;
        if (behavior == ReshapingBehavior.Vertical)
        {
          link.SetPoint(midx - 1, link.GetPoint(midx - 2).X, newPoint.Y);
          link.SetPoint(midx, link.GetPoint(midx + 1).X, newPoint.Y);
        }
        else if (behavior == ReshapingBehavior.Horizontal)
        {
          link.SetPoint(midx - 1, newPoint.X, link.GetPoint(midx - 2).Y);
          link.SetPoint(midx, newPoint.X, link.GetPoint(midx + 1).Y);
        }
      }
      else
      {
        var current = link.GetPoint(index);
        // Skipping an unchanged point keeps repeated mouse events from inserting extra corner
        // points.
        if (!newPoint.EqualsApprox(current))
        {
          var before2 = link.GetPoint(index - 2);
          var before = link.GetPoint(index - 1);
          var after = link.GetPoint(index + 1);
          var after2 = link.GetPoint(index + 2);
          if (Geo.IsApprox(before.X, current.X) && Geo.IsApprox(current.Y, after.Y))
          {  // vertical segment before, horizontal segment after
            // If before2-before is a vertical segment of nonzero length and X is changing, moving
            // before would tilt that segment, so a new corner is inserted after before instead,
            // and index is incremented to keep pointing at the dragged point.
            if (Geo.IsApprox(before.X, before2.X) && !Geo.IsApprox(before.Y, before2.Y) && !Geo.IsApprox(newPoint.X, current.X))
            {
              link.InsertPoint(index, newPoint.X, before.Y);
              index++;
            }
            else
            {
              link.SetPoint(index - 1, newPoint.X, before.Y);
            }
            // Same rule on the after side; inserting at index + 1 needs no index change because
            // only later points shift.
            if (Geo.IsApprox(after.Y, after2.Y) && !Geo.IsApprox(after.X, after2.X) && !Geo.IsApprox(newPoint.Y, current.Y))
            {
              link.InsertPoint(index + 1, after.X, newPoint.Y);
            }
            else
            {
              link.SetPoint(index + 1, after.X, newPoint.Y);
            }
          }
          else if (Geo.IsApprox(before.Y, current.Y) && Geo.IsApprox(current.X, after.X))
          {  // horizontal segment before, vertical segment after
            // Mirror of the case above with the axes swapped: a horizontal before2-before segment
            // gets a new corner rather than being tilted.
            if (Geo.IsApprox(before.Y, before2.Y) && !Geo.IsApprox(before.X, before2.X) && !Geo.IsApprox(newPoint.Y, current.Y))
            {
              link.InsertPoint(index, before.X, newPoint.Y);
              index++;
            }
            else
            {
              link.SetPoint(index - 1, before.X, newPoint.Y);
            }
            if (Geo.IsApprox(after.X, after2.X) && !Geo.IsApprox(after.Y, after2.Y) && !Geo.IsApprox(newPoint.X, current.X))
            {
              link.InsertPoint(index + 1, newPoint.X, after.Y);
            }
            else
            {
              link.SetPoint(index + 1, newPoint.X, after.Y);
            }
          }
          else if (Geo.IsApprox(before.X, current.X) && Geo.IsApprox(current.X, after.X))
          {  // vertical segments on both sides
            if (Geo.IsApprox(before.X, before2.X) && !Geo.IsApprox(before.Y, before2.Y) && !Geo.IsApprox(newPoint.X, current.X))
            {
              link.InsertPoint(index, newPoint.X, before.Y);
              index++;
            }
            else
            {
              link.SetPoint(index - 1, newPoint.X, before.Y);
            }
            if (Geo.IsApprox(after.X, after2.X) && !Geo.IsApprox(after.Y, after2.Y) && !Geo.IsApprox(newPoint.X, current.X))
            {
              link.InsertPoint(index + 1, newPoint.X, after.Y);
            }
            else
            {
              link.SetPoint(index + 1, newPoint.X, after.Y);
            }
          }
          else if (Geo.IsApprox(before.Y, current.Y) && Geo.IsApprox(current.Y, after.Y))
          {  // horizontal segments on both sides
            if (Geo.IsApprox(before.Y, before2.Y) && !Geo.IsApprox(before.X, before2.X) && !Geo.IsApprox(newPoint.Y, current.Y))
            {
              link.InsertPoint(index, before.X, newPoint.Y);
              index++;
            }
            else
            {
              link.SetPoint(index - 1, before.X, newPoint.Y);
            }
            if (Geo.IsApprox(after.Y, after2.Y) && !Geo.IsApprox(after.X, after2.X) && !Geo.IsApprox(newPoint.Y, current.Y))
            {
              link.InsertPoint(index + 1, after.X, newPoint.Y);
            }
            else
            {
              link.SetPoint(index + 1, after.X, newPoint.Y);
            }
          }
          // The dragged point is placed last, after its neighbors have been moved or inserted,
          // using the index that may have shifted.
          link.SetPoint(index, newPoint.X, newPoint.Y);
        }
      }
    }
    else
    {
      // A non-orthogonal route moves only this one point; an end point is recomputed below only
      // when the handle is next to that end.
      link.SetPoint(index, newPoint.X, newPoint.Y);
      var fromNode = link.FromNode;
      var fromPort = link.FromPort;
      if (fromNode != null)
      {
        // When FindVisibleNode returns a different node, that node and its port are used instead
        // of the link's own FromNode and FromPort.
        var visible = fromNode.FindVisibleNode();
        if (visible != null && visible != fromNode)
        {
          fromNode = visible;
          fromPort = fromNode.Port;
        }
      }
      // Only the second point sets the direction of the from end. With no spot, the end point is
      // placed on the port along the line from its center toward newPoint.
      if (index == 1)
      {
        if (link.ComputeSpot(true, fromPort).IsNoSpot())
        {
          var center = fromPort.GetDocumentPoint(Spot.Center);
          var end = link.GetLinkPointFromPoint(fromNode, fromPort, center, newPoint, true);
          link.SetPoint(0, end.X, end.Y);
        }
      }
      var toNode = link.ToNode;
      var toPort = link.ToPort;
      if (toNode != null)
      {
        var visible = toNode.FindVisibleNode();
        if (visible != null && visible != toNode)
        {
          toNode = visible;
          toPort = toNode.Port;
        }
      }
      // Likewise, only the next-to-last point affects the to end.
      if (index == link.PointsCount - 2)
      {
        if (link.ComputeSpot(false, toPort).IsNoSpot())
        {
          var center = toPort.GetDocumentPoint(Spot.Center);
          var end = link.GetLinkPointFromPoint(toNode, toPort, center, newPoint, false);
          link.SetPoint(link.PointsCount - 1, end.X, end.Y);
        }
      }
    }
    link.CommitRoute();
  }

  /// <summary>
  /// This utility method calculates the new point value for the <see cref="Handle"/>.
  /// </summary>
  /// <returns>A new point value, either at the mouse point, or at the position of the handle
  /// modified by the mouse point according to the Handle's <see cref="ReshapingBehavior"/> value,
  /// or at the current position of the handle.</returns>
  /// <remarks>
  /// If the Handle's <see cref="ReshapingBehavior"/> value is <c>All</c>, the returned point is the
  /// current mouse point.
  /// If the value is <c>Vertical</c> or <c>Horizontal</c> the point will be at the same position as
  /// the Handle, except for the Y or X coordinate, which will be the position of the mouse.
  /// If the value is <c>None</c>, the returned point will be at the same position as the handle.
  /// </remarks>
  public virtual Point ComputeReshape(Point p)
  {
    var link = AdornedLink;
    var idx = (int)Handle.SegmentIndex;
    // None, and any value not listed, returns the current route point, so the handle stays where
    // it is.
    switch (GetReshapingBehavior(Handle)) {
      case ReshapingBehavior.All:
        return p;
      case ReshapingBehavior.Vertical: {
        var loc = link.GetPoint(idx);
        return new Point(loc.X, p.Y);
      }
      case ReshapingBehavior.Horizontal: {
        var loc = link.GetPoint(idx);
        return new Point(p.X, loc.Y);
      }
      default: // None:
        return link.GetPoint(idx);
    }
  }
  #endregion // activation

  #region termination

  /// <summary>
  /// This stops the current reshaping operation with the link as it is.
  /// </summary>
  public override void DoDeactivate()
  {
    StopTransaction();
    Handle = null;
    _AdornedLink = null;
    Diagram.IsMouseCaptured = false;
    IsActive = false;
  }

  /// <summary>
  /// Stops the current tool with a Transaction result value equal to <see cref="ToolBase.Name"/>.
  /// </summary>
  public override bool StopTransaction()
  {
    var diagram = Diagram;
    bool result = base.StopTransaction();
    // Optimize runs only when the transaction stopped successfully and an undoable transaction
    // exists.
    if (result && diagram.UndoManager.TransactionToUndo != null) {
      diagram.UndoManager.TransactionToUndo.Optimize();
    }
    return result;
  }

  /// <summary>
  /// Cancel reshaping by restoring the original route.
  /// </summary>
  public override void DoCancel()
  {
    var link = AdornedLink;
    if (link != null) {
      link.Points = _OriginalPoints;
    }
    StopTool();
  }


  /// <summary>
  /// This utility method returns the center of the <see cref="Handle"/> in document coordinates.
  /// </summary>
  /// <remarks>
  /// <p>
  /// This method is used when inserting a new route point when resegmenting.
  /// </p>
  /// You could override this method if your links snap to a grid.
  /// </remarks>
  [Undocumented]
  protected virtual Point GetResegmentingPoint()
  {
    return Handle.GetDocumentPoint(Spot.Center);
  }

  #endregion // termination
  #endregion
}
