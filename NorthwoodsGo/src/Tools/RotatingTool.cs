namespace Northwoods.Go.Tools {
  /// <summary>
  /// This tool lets the user rotate the angle of an object by dragging its rotation handle.
  /// </summary>
  /// <remarks>
  ///
  /// <para>
  /// To show this tool's handle, a part must be selected, be able to rotate, have a non-null
  /// <see cref="Part.RotateElement"/> that is visible, and the diagram must not be read-only.
  /// The handle is an <see cref="Adornment"/> copied from the part's <see cref="Part.RotateAdornmentTemplate"/>,
  /// or, if that is null, built from <see cref="HandleArchetype"/>, which is typically an ellipse.
  /// </para>
  ///
  /// <para>
  /// The standard behavior of the tool is to show a round rotation handle at some distance and angle relative
  /// to the selected part's <see cref="Part.RotateElement"/>.
  /// The property <see cref="AdornedElement"/> refers to the GraphObject that is being rotated.
  /// </para>
  ///
  /// <para>
  /// This tool, when activated, looks for a rotation handle at the mouse-down point.
  /// The <see cref="Handle"/> property is set to be that rotation handle.
  /// The <see cref="AdornedElement"/> property is set to be the object being rotated.
  /// </para>
  ///
  /// <para>
  /// From then on the tool will be in control of
  /// continuously updating the adorned element's <see cref="GraphObject.Angle"/> property
  /// while the mouse is moved.
  /// </para>
  ///
  /// <para>
  /// The property <see cref="HandleAngle"/> specifies the angle of the handle,
  /// and <see cref="HandleDistance"/> specifies the distance from the <see cref="Part.RotateElement"/>'s
  /// bounds in document units.
  /// The default handle angle is 0 degrees, which puts the handle to the right of the
  /// rotation element -- 90 degrees puts it below the element.
  /// The default handle distance is 50.
  /// </para>
  ///
  /// <para>
  /// The rotation point is the document point of the part's <see cref="Part.RotationSpot"/> if that is a real spot,
  /// otherwise the part's location spot if the rotated object is the part or its location element,
  /// otherwise the center of the rotated object.
  /// </para>
  ///
  /// <para>
  /// By default the angle snaps when it is
  /// within 2 degrees of 0 degrees, 45 degrees, 90 degrees, etc.
  /// You can change this behavior by setting the <see cref="SnapAngleMultiple"/>
  /// and <see cref="SnapAngleEpsilon"/> properties.
  /// Holding down Shift turns off snapping.
  /// </para>
  /// </remarks>
  public class RotatingTool : Tool {

    private double _SnapAngleMultiple;  // angle multiple to snap to while rotating
    private double _SnapAngleEpsilon;  // how close to a multiple of SnapAngleMultiple the angle must be to snap to it, in degrees

    private GraphObject _HandleArchetype;  // provides default
    private GraphObject _AdornedElement;
    private Adornment _AdornmentTemplate;
    private GraphObject _Handle;
    private double _OriginalAngle;
    private Point _RotationPoint;
    private Point _OriginalLocation;

    private double _HandleAngle;
    private double _HandleDistance;


  #region constructors
    /// <summary>
    /// The constructor sets up the properties to their standard initial values.
    /// </summary>
    public RotatingTool() {
      this.Name = "Rotating";
      this._SnapAngleMultiple = 45.0;
      this._SnapAngleEpsilon = 2.0;
      this._OriginalLocation = new Point();
      // internal variables
      this._AdornedElement = null;
      this.HandleArchetype = new Shape {
        Figure = "Ellipse",
        DesiredSize = Size.EightSize,
        Fill = "lightblue",
        Stroke = "dodgerblue",
        StrokeWidth = 1,
        Cursor = "pointer",
      };
      this._Handle = null;
      this._OriginalAngle = 0;
      // NaN marks the rotation point as unset until DoActivate computes it;
      // ComputeAdornmentLocation tests for this.
      this._RotationPoint = new Point(double.NaN, double.NaN);
      this._HandleAngle = 0;
      this._HandleDistance = 50;
    }

    /// <summary>
    /// Shows or removes the rotation handle adornment for the given part.
    /// The adornment is shown when the part is selected and visible, the diagram is not read-only,
    /// and the part has a visible <see cref="Part.RotateElement"/> and <see cref="Part.CanRotate()"/> is true.
    /// </summary>
    public override void UpdateAdornments(Part part) {
      if (part == null) return;
      // no adornment when a link's rotate element is the link itself, its path or its main element
      if (part.IsLinkLike()) {
        var linkbody = part.RotateElement;
        if (linkbody == part || linkbody == ((Link)part).Path || linkbody.IsPanelMain) return;
      }
      if (part.IsSelected && !this.Diagram.IsReadOnly) {
        var rotateobj = part.RotateElement;
        if (rotateobj != null && part.CanRotate()) {
          if (part.ActualBounds.IsReal() && part.IsVisible()) {
            if (rotateobj.ActualBounds.IsReal() && rotateobj.IsVisibleElement()) {
              var ad = part.FindAdornment(this.Name);
              // An existing adornment is reused only while it still adorns the current rotate
              // element; otherwise a new one is made.
              if (ad == null || ad.AdornedElement != rotateobj) {
                ad = this.MakeAdornment(rotateobj);
              }
              if (ad != null) {
                ad.Angle = rotateobj.GetDocumentAngle();
                // An adornment with a placeholder places itself; only one without is moved to the
                // computed handle location.
                if (!ad.HasPlaceholder()) ad.Location = ComputeAdornmentLocation(rotateobj);
                part.AddAdornment(this.Name, ad);
                return;
              }
            }
          }
        }
      }
      // Any unmet condition, including a null adornment from MakeAdornment, ends here and removes
      // the handle.
      part.RemoveAdornment(this.Name);
    }

    /// <summary>
    /// This virtual function creates an Adornment containing a Shape for the user to drag in order to rotate some object.
    /// </summary>
    /// <returns>null if the adornment template is null; cloned adornment otherwise</returns>
    [Undocumented]
    public virtual Adornment MakeAdornment(GraphObject rotateObj) {
      var template = rotateObj.Part.RotateAdornmentTemplate;
      Adornment ad = null;
      // The part's own template takes precedence over the one built from HandleArchetype.
      if (template != null) {
        template.FreezeBindings();
        ad = (Adornment)template.Copy();
        if (ad == null) return null;
      } else if (this._AdornmentTemplate != null) {
        ad = (Adornment)this._AdornmentTemplate.Copy();
      } else {
        // we didn't make an adornment; no rotating this object
        return null;
      }
      ad.AdornedElement = rotateObj;
      return ad;
    }

    /// <summary>
    /// Gets or sets the handle that the tool will show and that the user will use to rotate parts.
    /// </summary>
    /// <value>
    /// This defaults to a <see cref="Shape" /> that is an "Ellipse" of size 8x8,
    /// colored lightblue with a dodgerblue outline.
    /// </value>
    /// <remarks>
    /// If this is null, no handle will appear unless the part has its own rotate adornment template.
    /// </remarks>
    public GraphObject HandleArchetype {
      get { return this._HandleArchetype; }
      set {
        // Assigning the same archetype still rebuilds the template when none exists.
        if (value != this._HandleArchetype || this._AdornmentTemplate == null) {
          this._HandleArchetype = value;
          if (value != null) {
            var template = new Adornment {
              // it doesn't matter what the panel is
              Type = Northwoods.Go.PanelLayouts.PanelLayoutPosition.Instance,
              LocationSpot = Spot.Center
            };
            // An archetype already inside a panel is copied so it is not taken out of that panel.
            template.Add(value.Panel == null ? value : value.Copy());
            template.FreezeBindings();
            this._AdornmentTemplate = template;
          } else {
            this._AdornmentTemplate = null;
          }
        }
      }
    }

    /// <summary>
    /// Gets or sets the handle that will be used to rotate an object that is being rotated.
    /// </summary>
    /// <value>null if not currently active</value>
    /// <exception cref="System.ArgumentException"><c>value</c> isn't in an <link cref="Adornment">Adornment</link>.</exception>
    /// <remarks>
    /// This is normally null, but while tool is operating it is non-null.
    /// It must already be in an <see cref="Adornment" />.
    /// </remarks>
    public GraphObject Handle {
      get { return this._Handle; }
      set {
        if (value != null && !(value.Part is Adornment)) Trace.ArgumentError("value", "new handle is not in an Adornment: " + value);
        this._Handle = value;
      }
    }

    /// <summary>
    /// Gets or sets the <see cref="GraphObject"/> that is being rotated.
    /// </summary>
    /// <value>null if not currently active</value>
    /// <exception cref="System.ArgumentException"><c>value</c> is in an <link cref="Adornment" text="Adornment" />.</exception>
    /// <remarks>
    /// This is normally null, but while tool is operating it is non-null.
    /// It must not be part of an <link cref="Adornment" text="Adornment" />.
    /// </remarks>
    public GraphObject AdornedElement {
      get { return this._AdornedElement; }
      set {
        if (value != null && value.Part is Adornment) Trace.ArgumentError("value", "new handle must not be in an Adornment: " + value);
        this._AdornedElement = value;
      }
    }
  #endregion


  #region start/stop

    /// <summary>
    /// This boolean predicate indicates whether it would be appropriate to start this tool in
    /// response to the latest input event.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This predicate is false if this tool is not enabled.
    /// </para>
    /// <para>
    /// This predicate is false if the target <see cref="Diagram" /> is read-only.
    /// </para>
    /// <para>
    /// This predicate is false if the <see cref="Diagram"/> property <see cref="Diagram.AllowRotate"/> is false.
    /// </para>
    /// <para>
    /// This predicate is true only if the user is using the left mouse button.
    /// </para>
    /// <para>
    /// This predicate is true only if there is a rotation handle at the document position of the mouse-down event.
    /// </para>
    /// </remarks>
    /// <returns>true if the mouse event is at a mouse-down point of a rotation handle; otherwise false.</returns>
    public override bool CanStart() {
      if (!IsEnabled) return false;

      Diagram diagram = this.Diagram;
      if (diagram.IsReadOnly) return false;
      if (!diagram.AllowRotate) return false;

      InputEvent evt = diagram.LastInput;
      if (!evt.Left) return false;

      // The handle is sought at the mouse-down point, not the current point.
      var h = this.FindToolHandleAt(diagram.FirstInput.DocumentPoint, this.Name);
      return (h != null);
    }

    /// <summary>
    /// This tool requires already having a <see cref="Handle"/> and an <see cref="AdornedElement"/>,
    /// or else there must be a rotation handle at the mouse-down point,
    /// whose <see cref="Adornment"/> provides the adorned element.
    /// It captures the mouse, delays layouts, starts a transaction and remembers the original angle,
    /// rotation point and location.
    /// </summary>
    public override void DoActivate() {
      Diagram diagram = this.Diagram;
      // A caller may preset AdornedElement or Handle; the lookup at the mouse-down point fills in
      // only what is missing.
      if (this.AdornedElement == null) {
        if (this.Handle == null) {
          this.Handle = this.FindToolHandleAt(diagram.FirstInput.DocumentPoint, this.Name);
        }
        if (this.Handle == null) return;
        this.AdornedElement = (Handle.Part as Adornment).AdornedElement;
      }
      if (this.AdornedElement == null) return;
      // Capture and the transaction come before the original angle, rotation point and location
      // are recorded; every later Rotate and a cancel measure from these fixed values.
      diagram.IsMouseCaptured = true;
      diagram.DelaysLayout = true;
      this.StartTransaction(this.Name);
      _OriginalAngle = this.AdornedElement.Angle;
      // Fixed for the whole drag so the pivot does not drift as the element turns.
      _RotationPoint = ComputeRotationPoint(this.AdornedElement);
      _OriginalLocation = this.AdornedElement.Part.Location;
      this.IsActive = true;
    }

    /// <summary>
    /// Determines the rotation point for the given rotate object.
    /// </summary>
    /// <returns>
    /// the document point of the part's <see cref="Part.RotationSpot"/> on the object if that is a real spot;
    /// otherwise the part's location spot on its location element if the object is the part or its location element;
    /// otherwise the center of the object.
    /// </returns>
    public Point ComputeRotationPoint(GraphObject obj) {
      Part part = obj.Part;
      GraphObject locelt = part.LocationElement;
      if (part.RotationSpot.IsSpot()) {
        return obj.GetDocumentPoint(part.RotationSpot);
      } else if (obj == part || obj == locelt) {
        return locelt.GetDocumentPoint(part.LocationSpot);
      } else {
        return obj.GetDocumentPoint(Spot.Center);
      }
    }

    /// <summary>
    /// Computes the adornment offset location given the handle angle, the handle distance, and the
    /// rotation point.
    /// </summary>
    /// <returns>A <see cref="Point"/> of where to position the handle adornment.</returns>
    internal Point ComputeAdornmentLocation(GraphObject obj) {
      Point p = this.RotationPoint;
      // While the tool is idle the rotation point is NaN, so it is computed from the element on
      // each call.
      if (!p.IsReal()) p = this.ComputeRotationPoint(obj);
      // Placement is worked out in the element's local coordinates and converted back at the end,
      // so the handle turns with the element.
      Point lp = obj.GetLocalPoint(p);
      double angle = this.HandleAngle;
      double dist = this.HandleDistance;
      // Exact right, bottom, left and top angles replace only one local coordinate; the other
      // stays at the rotation point's. For example, with width 100 and distance 50, angle 0 puts
      // the handle at local X 150, level with the rotation point.
      if (angle == 0) {  // precise optimizations to place handle to the right
        lp.X = obj.NaturalBounds.Width + dist;
      } else if (angle == 90) {  // precise optimizations to place handle to bottom
        lp.Y = obj.NaturalBounds.Height + dist;
      } else if (angle == 180) {  // precise optimizations to place handle to left
        lp.X = -dist;
      } else if (angle == 270) {  // precise optimizations to place handle to top
        lp.Y = -dist;
      } else {
        // the legacy (and other) angle adjustments is to intersect the angle vector with the element's rect
        Rect b = obj.NaturalBounds.Inflate(dist, dist);
        double ox = lp.X;
        double oy = lp.Y;
        // Since the inflated rect will probably be larger than what the intersection will be, we scale the
        // endpoints of the vector by the maximum dimension. The intersection is nonnegative anyways.
        Point end = new Point(System.Math.Max(b.Width, b.Height) * 2, 0);
        end = end.Rotate(angle);
        Point endpoint = end.Offset(ox, oy);
        // Edges are tested top, right, bottom, left; the first one hit gives the location.
        if (Geo.IntersectingLineSegments(b.X, b.Y, b.Right, b.Y, endpoint.X, endpoint.Y, ox, oy)) {
          Geo.NearestIntersectionOnLine(b.X, b.Y, b.Right, b.Y, endpoint.X, endpoint.Y, ox, oy, out lp);
        } else if (Geo.IntersectingLineSegments(b.Right, b.Y, b.Right, b.Bottom, endpoint.X, endpoint.Y, ox, oy)) {
          Geo.NearestIntersectionOnLine(b.Right, b.Y, b.Right, b.Bottom, endpoint.X, endpoint.Y, ox, oy, out lp);
        } else if (Geo.IntersectingLineSegments(b.Right, b.Bottom, b.X, b.Bottom, endpoint.X, endpoint.Y, ox, oy)) {
          Geo.NearestIntersectionOnLine(b.Right, b.Bottom, b.X, b.Bottom, endpoint.X, endpoint.Y, ox, oy, out lp);
        } else if (Geo.IntersectingLineSegments(b.X, b.Bottom, b.X, b.Y, endpoint.X, endpoint.Y, ox, oy)) {
          Geo.NearestIntersectionOnLine(b.X, b.Bottom, b.X, b.Y, endpoint.X, endpoint.Y, ox, oy, out lp);
        } else {
          // just fallback to right directly
          lp.X = obj.NaturalBounds.Width + dist;
          lp.Y = oy;
        }
      }
      return obj.GetDocumentPoint(lp);
    }

    /// <summary>
    /// This stops the transaction, clears the <see cref="Handle"/>, the <see cref="AdornedElement"/>
    /// and the rotation point, and releases the mouse capture.
    /// </summary>
    public override void DoDeactivate() {
      Diagram diagram = this.Diagram;
      this.StopTransaction();
      this.Handle = null;
      this._AdornedElement = null;
      // Back to NaN so idle handle placement computes the rotation point fresh.
      this._RotationPoint = new Point(double.NaN, double.NaN);
      diagram.IsMouseCaptured = false;
      this.IsActive = false;
    }

    /// <summary>
    /// Do the standard StopTransaction, with optimization.
    /// </summary>
    public override bool StopTransaction() {
      Diagram diagram = this.Diagram;
      var result = base.StopTransaction();
      if (result) {
        // The transaction to undo is optimized only after a successful stop; it holds the angle
        // changes from every mouse move.
        if (diagram.UndoManager.TransactionToUndo != null) diagram.UndoManager.TransactionToUndo.Optimize();
      }
      return result;
    }

    /// <summary>
    /// This restores the original angle and location if the user cancels
    /// while an object is being rotated.
    /// </summary>
    public override void DoCancel() {
      // DoDeactivate does not reset DelaysLayout, so cancel and mouse-up each clear it.
      this.Diagram.DelaysLayout = false;
      // Rotating back to the original angle also returns the location exactly, since it is then
      // rotated by zero around the rotation point.
      this.Rotate(this.OriginalAngle);
      this.StopTool();
    }
    #endregion

  #region events
    /// <summary>
    /// If "rotating", call <see cref="Rotate" /> with rotated angle.
    /// </summary>
    public override void DoMouseMove() {
      Diagram diagram = this.Diagram;
      if (this.IsActive) {
        // The angle comes from the absolute mouse point on each move, so a skipped move loses
        // nothing.
        double angle = ComputeRotate(diagram.LastInput.DocumentPoint);
        Rotate(angle);
      }
    }

    /// <summary>
    /// This ends a rotate (by calling <see cref="StopTool" />) if there is one in progress.
    /// </summary>
    public override void DoMouseUp() {
      Diagram diagram = this.Diagram;
      if (this.IsActive) {
        diagram.DelaysLayout = false;
        double newangle = ComputeRotate(diagram.LastInput.DocumentPoint);
        Rotate(newangle);
        diagram.InvalidateDocumentBounds();
        // The result is set only on a completed mouse-up; a cancel leaves it unset. The event
        // receives the angle from before the drag.
        this.TransactionResult = this.Name;
        diagram.RaisePartRotated(this.AdornedElement, this.OriginalAngle);
      }
      this.StopTool();
    }
    #endregion

    /// <summary>
    /// This actually performs the rotation by setting the adorned element's <see cref="GraphObject.Angle" />,
    /// and moves the part's location around the rotation point when the location element is rotated too.
    /// </summary>
    /// <param name="newangle">The new angle as determine by <see cref="ComputeRotate" />.</param>
    public virtual void Rotate(double newangle) {
      var obj = this.AdornedElement;
      if (obj == null) return;
      obj.Angle = newangle;
      newangle = obj.Angle;  // normalized to be in interval [0,360)
      var part = obj.Part;
      // Bounds are brought up to date after the angle change and before the location is
      // recomputed.
      part.EnsureBounds();
      var locelt = part.LocationElement;
      var rotelt = part.RotateElement;
      // The location moves only when the location element turns with the rotate element; rotating
      // any other element leaves the location alone.
      if (locelt == rotelt || locelt.IsContainedBy(rotelt)) {
        // The location is rotated from the original location by the total change since activation,
        // not by the step since the last move. For example, original location (110,10) around
        // rotation point (10,10) by 90 degrees gives offset (100,0), rotated to (0,100), so the
        // new location is (10,110).
        Point p = _OriginalLocation;
        p = p.Subtract(this.RotationPoint);
        p = p.Rotate(newangle - this.OriginalAngle);
        p = p.Add(this.RotationPoint);
        part.Location = p;
      }
      this.Diagram.Immediate();
    }

    /// <summary>
    /// A virtual function to compute the new angle given the mouse point.
    /// </summary>
    /// <param name="newPoint">the mouse point in document coordinates</param>
    /// <returns>the new angle in degrees, in the interval [0,360)</returns>
    public virtual double ComputeRotate(Point newPoint) {
      // The handle sits at HandleAngle when the element's angle is zero, so that offset is removed
      // from the mouse direction. For example, with the handle below (90) and the mouse straight
      // below the rotation point, the direction is 90 and the result is 0.
      double a = this.RotationPoint.Direction(newPoint);
      a -= this.HandleAngle;

      Panel prnt = this.AdornedElement.Panel;
      // Subtracting the panel's document angle makes the result the element's own Angle within its
      // panel, not an angle in document space.
      if (prnt != null) a -= prnt.GetDocumentAngle();
      if (a >= 360) a -= 360;
      else if (a < 0) a += 360;

      // The multiple is capped at 180 and the epsilon at half the multiple, so the snap windows
      // around neighboring multiples never overlap. With the defaults 45 and 2, an angle of 44
      // snaps to 45, 91 snaps to 90, and 47 is left alone.
      double mult = System.Math.Min(System.Math.Abs(this.SnapAngleMultiple), 180);
      double eps = System.Math.Min(System.Math.Abs(this.SnapAngleEpsilon), mult / 2);
      if (!this.Diagram.LastInput.Shift && mult > 0 && eps > 0) {
        if (a % mult < eps) {  // close to a multiple
          a = System.Math.Floor(a / mult) * mult;
        } else if (a % mult > mult - eps) {
          a = (System.Math.Floor(a / mult) + 1) * mult;
        }
      }
      // Snapping up can give exactly 360, for example 359 with a multiple of 45, which wraps to 0
      // here.
      if (a >= 360) a -= 360;
      else if (a < 0) a += 360;
      return a;
    }

    #region properties

    /// <summary>
    /// Gets or sets the angle multiple to snap to while the user is rotating.
    /// </summary>
    /// <value>
    /// The default is 45.0 degrees.
    /// Values greater than 180 degrees are treated as 180.
    /// </value>
    /// <remarks>
    /// <para>This property causes objects to snap to multiples of a degree value
    /// while the user rotates them. For example, you can set this property
    /// to 90 to get orthogonal rotations.
    /// Modify the <see cref="SnapAngleEpsilon" /> property to adjust the
    /// threshold for snapping to angle multiples.
    /// </para>
    /// <para>
    /// Setting this to 0 turns off snapping.
    /// Snapping is also not done while the Shift key is held down.
    /// </para>
    /// </remarks>
    /// <seealso cref="SnapAngleEpsilon"/>
    public double SnapAngleMultiple {
      get { return this._SnapAngleMultiple; }
      set { this._SnapAngleMultiple = value; }
    }

    /// <summary>
    /// This property is the threshold on how close the rotation has to be to a
    /// multiple of <see cref="SnapAngleMultiple" /> in order to actually snap to the
    /// multiple, in degrees.
    /// </summary>
    /// <remarks>
    /// The default value is 2.0 degrees.  Values larger than half of <see cref="SnapAngleMultiple" />
    /// are treated as half of it; setting this to 0 turns off snapping.
    /// </remarks>
    /// <seealso cref="SnapAngleMultiple" />
    public double SnapAngleEpsilon {
      get { return this._SnapAngleEpsilon; }
      set { this._SnapAngleEpsilon = value; }
    }

    /// <summary>
    /// Gets the angle when the tool started rotating the adorned element.
    /// </summary>
    public double OriginalAngle {
      get { return this._OriginalAngle; }
    }

    /// <summary>
    /// Gets the original location of the adorned element's part when the tool started rotating.
    /// </summary>
    public Point OriginalLocation {
      get { return this._OriginalLocation; }
    }

    /// <summary>
    /// Gets or sets the point around which the rotating occurs.
    /// </summary>
    public Point RotationPoint {
      get { return this._RotationPoint; }
      set {
        if (this._RotationPoint != value) this._RotationPoint = value;
      }
    }

    /// <summary>
    /// Gets or sets the angle of the handle with respect to the element being
    /// rotated. The new value is normalized to the interval [0,360).
    /// </summary>
    /// <value>
    /// Defaults to 0.
    /// </value>
    public double HandleAngle {
      get { return this._HandleAngle; }
      set {
        // The C# remainder keeps the sign of the dividend, so -90 stays -90 and then becomes 270;
        // 720 becomes 0.
        double nv = value % 360;
        if (nv < 0) nv = nv + 360;
        this._HandleAngle = nv;
      }
    }

    /// <summary>
    /// Gets or sets the distance from the adorned element's bounds to the handle.
    /// </summary>
    /// <value>
    /// Defaults to 50.
    /// </value>
    public double HandleDistance {
      get { return this._HandleDistance; }
      set { this._HandleDistance = value; }
    }
    #endregion
  } // end RotatingTool class

}
