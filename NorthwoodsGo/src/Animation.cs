using System;
using System.Collections.Generic;
using System.Windows;

namespace Northwoods.Go
{
  /// <summary>
  /// Create single or coordinated animations to run on Diagrams.
  /// </summary>
  /// <remarks>
  /// Animations can be run on one or more <see cref="GraphObject"/>s within a <see cref="Diagram"/>.
  /// 
  /// An animation is defined by its effects, and an ending point in time. Effects are prospectively
  /// expressed in terms of their starting and ending values, as well as the type of 
  /// interpolation function, also called "easing", to be applied.
  /// 
  /// The easing function defaults to a quadratic ease-in-out curve, unless otherwise specified.
  /// Other variations are available, like linear, exponential, and quadratic motion.
  /// </remarks>
  public class Animation
  {
    /// <summary>
    /// Construct an <see cref="Animation"/> object.
    /// </summary>
    public Animation()
    {
    }

    private Action<Animation>? _Finished;
    internal TimeSpan? _Duration;
    private bool _Reversible;

    /// <summary>
    /// Gets or sets the duration of the animation, must be set before animation starts.
    /// </summary>
    public TimeSpan? Duration
    {
      get
      {
        return this._Duration;
      }
      set
      {
        if (value.HasValue)
        {
          // Durations under 1 ms are rejected. A null Duration means the AnimationManager's
          // duration is used.
          if (value.Value.TotalMilliseconds < 1)
          {
            Trace.RangeError(value, ">= 1 millisecond || null", "Duration");
          }
        }
        this._Duration = value;
      }
    }
    /// <summary>
    /// Gets or sets whether an animation's start and end points should be reversible.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When true, after reaching its end the animation runs back from its end values to its start values.
    /// </para>
    /// <para>
    /// Use the code below to change the duration of the default animation.
    /// </para>
    /// <code>
    /// diagram.AnimationManager.DefaultAnimation.Duration = TimeSpan.FromMilliseconds(1000); // 1-second duration
    /// diagram.AnimationManager.DefaultAnimation.Reversible = true;
    /// diagram.AnimationManager.DefaultAnimation.Easing = Animation.EaseLinear;
    /// </code>
    /// </remarks>
    public bool Reversible
    {
      get
      {
        return this._Reversible;
      }
      set
      {
        this._Reversible = value;
      }
    }
    /// <summary>
    /// Gets or sets the number of times that the animation should be performed.
    /// </summary>
    /// <remarks>
    /// When set to two or greater, the animation will restart with its objects in their original starting state.
    /// </remarks>
    public int RunCount
    {
      get
      {
        return this._RunCount;
      }
      set
      {
        // Zero and negative counts are reported, and the previous count is kept.
        if (value > 0)
        {
          this._RunCount = value;
        }
        else
        {
          Trace.ArgumentRangeError("value", "Animation.RunCount value must be a positive integer.");
        }
      }
    }
    /// <summary>
    /// Gets or sets a function which will be called when the animation finishes.
    /// </summary>
    public Action<Animation>? Finished
    {
      get
      {
        return this._Finished;
      }
      set
      {
        if (this._Finished != value)
        {
          this._Finished = value;
        }
      }
    }
    /// <summary>
    /// Gets or sets an easing function to use for animations.
    /// </summary>
    public EasingFunction Easing
    {
      get
      {
        return this._Easing;
      }
      set
      {
        this._Easing = value;
      }
    }
    private bool _IsViewportUnconstrained;
    /// <summary>
    /// Gets or sets whether the animation may go beyond the Diagram's viewport, extending its scale, initial angle, or bounds.
    /// </summary>
    /// <remarks>
    /// This property is used to set the <see cref="ScrollMode"/> to <see cref="Go.ScrollMode.Infinite"/> while the animation is running.
    /// </remarks>
    public bool IsViewportUnconstrained
    {
      get
      {
        return this._IsViewportUnconstrained;
      }
      set
      {
        this._IsViewportUnconstrained = value;
      }
    }
    /// <summary>
    /// Gets a value indicating whether an animation is currently running.
    /// </summary>
    public bool IsAnimating
    {
      get
      {
        return this._IsAnimating;
      }
    }

    internal bool _IsAnimating = false;

    /// <summary>
    /// Gets a dictionary associated with the given state object for temporary use while this animation is being used.
    /// </summary>
    /// <remarks>
    /// Sometimes an <see cref="AnimationFunction"/> needs to remember its state during the animation.
    /// You can call this method to retrieve a state dictionary associated with the
    /// given object, which might be a <see cref="Link"/>, <see cref="Part"/>, or some other custom
    /// key or "handle" object.
    /// </remarks>
    /// <param name="obj">the state object to use as the key for the state dictionary</param>
    /// <returns>a state dictionary</returns>
    public Dictionary<string, object?> GetTemporaryState(object obj)
    {
      // The dictionary is created on first use, and the same key returns the same dictionary until
      // the animation completes.
      if (!this._ObjectsState.TryGetValue(obj, out var state))
      {
        state = new Dictionary<string, object?>();
        this._ObjectsState.Add(obj, state);
      }
      return state;
    }
    /// <summary>
    /// Stop all interference with the diagram until this animation is resumed.
    /// </summary>
    /// <remarks>
    /// Use the <see cref="AdvanceTo"/> method to resume and change to a specific time during the animation.
    /// </remarks>
    [Undocumented()]
    public void Suspend()
    {
      this._IsSuspended = true;
    }
    /// <summary>
    /// Move the animation to a specific time while it has been suspended.
    /// </summary>
    /// <remarks>
    /// You can use this only after calling <see cref="Animation.Suspend"/>. This is useful for stepping
    /// an animation through its states, or even animating backwards if the time goes down.
    /// </remarks>
    /// <param name="duration">millisecond time between the start and end of the animation</param>
    /// <param name="resume">supply true to not suspend during the time change; the default is false, so the animation will stay suspended</param>
    [Undocumented()]
    public void AdvanceTo(int duration, bool resume = false)
    {
      // this is typically used for debugging purposes in stepping through animations to see if their end points are correctly placed
      if (resume) this._IsSuspended = false;
      // A reversible animation runs its full duration forward and then its full duration back, so
      // a requested time at or past the duration is mapped into the reverse leg. For example, with
      // a duration of 600 ms a request for 900 ms plays the reverse leg at 300 ms. The subtraction
      // happens only once, so requests beyond twice the duration are clamped later by Tick.
      if (this._Reversible && duration >= this._CurrentDuration)
      {
        this._IsReversing = true;
        duration -= this._CurrentDuration;
      }
      this._DebugCurrentTime = duration;
      // This forces a frame even while the animation is suspended. The frame is then applied
      // immediately with undo skipped.
      this.Tick(true);
      this._AnimationManager!.SkipState();
      this._Diagram!.Immediate();
      this._AnimationManager.RestoreState();
      this._Diagram.Redraw();
    }

    internal bool             _IsSuspended = false;
    internal AnimationTrigger? _Trigger;
    internal GraphObject?     _TriggerTarget;
    internal int              _CurrentDuration = -1;
    internal AnimationManager? _AnimationManager;
    private Diagram?          _Diagram;

    private EasingFunction _Easing = EaseInOutQuad;
    private EasingFunction _CurrentEasing = EaseInOutQuad;

    private double _DebugCurrentTime;
    private Point _OriginPoint = Point._Origin;
    private readonly HashSet<Part> _TemporaryParts = new HashSet<Part>();
    private readonly HashSet<GraphObject> _ObjectsToRecompute = new HashSet<GraphObject>();
    internal Dictionary<object, AnimationState> _ObjectsToAnimate = new Dictionary<object, AnimationState>();
    private double _Start;
    private double _Finish;
    // Temporary state dictionaries, keyed by state object, cleared when the animation completes.
    internal Dictionary<object, Dictionary<string, object?>> _ObjectsState = new Dictionary<object, Dictionary<string, object?>>();
    private bool _IsReversing;
    private int _Repeats = 0;
    private int _RunCount = 1;
    internal ScrollMode _SavedScrollMode; // tracks ScrollMode during animation

    internal void ClearState(Diagram? d)
    {
      // This resets per-run state only. The animated objects are kept, and state dictionaries
      // survive repeats because a repeat does not call this.
      this._ObjectsState.Clear();
      this._IsReversing = false;
      this._Repeats = 0;
      // A value of -1 means no run has started.
      this._CurrentDuration = -1;
      if (this._TemporaryParts.Count > 0) this._TemporaryParts.Clear();
      if (this._ObjectsToRecompute.Count > 0) this._ObjectsToRecompute.Clear();
      if (d != null)
      {  // not really necessary to do this, as these values would be reset by the next animation
        foreach (var link in d.Links)
        {
          link._SavedRoute = null;
        }
      }
    }

    // Ensure that nothing happens when we have nothing to do
    internal bool IsAnythingAnimating()
    {
      return _ObjectsToAnimate.Count > 0;
    }

    /// <summary>
    /// Start a prospective <see cref="Animation"/>.
    /// </summary>
    /// <remarks>
    /// This function triggers a pre-arranged animation to start.
    /// Use this method after you have called <see cref="AnimationManager.DefaultAnimation"/>
    /// to retrieve an <see cref="Animation"/> instance, and then call
    /// the Add method to add all needed <see cref="GraphObject"/> instances and effects.
    /// </remarks>
    public Animation Start()
    {
      // An animation with no effects, or one that is already running, is not restarted.
      if (this._ObjectsToAnimate.Count == 0) return this;
      if (this._IsAnimating)
      {
        return this;
      }

      // This should go to the first object with a Diagram, not the first object altogether.
      // ... Animating a temporary (non-diagram) node before the main node broke the logic.
      Diagram? d = this._Diagram;

      foreach (KeyValuePair<object, AnimationState> kvp in this._ObjectsToAnimate)
      {
        var o = kvp.Key;
        // The first key that is a Diagram, or a GraphObject already in a Diagram, supplies the
        // diagram. If no key does, nothing starts.
        if (d == null)
        {
          var dd = o as Diagram;
          if (dd != null) d = dd;
          else
          {
            var obj = o as GraphObject;
            if (obj != null) d = obj.Diagram;
          }
        }
      }

      if (d != null)
      {
          this._Diagram = d;
          this._AnimationManager = d.AnimationManager;
      }
      else
      {
          return this;
      }

      var am = this._AnimationManager;
      if (!am.IsEnabled) return this; // do nothing if disabled

      // The animation's own Duration overrides the manager's. For example, with no Duration set
      // and a manager duration of 600 ms, the animation runs for 600 ms.
      this._CurrentDuration = (int)(this._Duration ?? am.Duration).TotalMilliseconds;
      this._CurrentEasing = this._Easing;
      if (am._InitialAnimationOngoing && am._InitialAnimationStyle == AnimationStyle.AnimateExpansion)
      {
        if (this == am.DefaultAnimation) // only for the default animation
        {
          this._CurrentEasing = Animation.EaseOutExpo;
          // During the initial expansion animation, the default animation uses EaseOutExpo. If
          // neither duration was changed from 600 ms, it is also stretched to 900 ms.
          if (!this._Duration.HasValue && am.Duration == System.TimeSpan.FromMilliseconds(600)) this._CurrentDuration = 900;
        }
      }

      // The ScrollMode is saved before it may be replaced, and DoCompletion restores it.
      this._SavedScrollMode = d.ScrollMode; // save current ScrollMode
      if (this.IsViewportUnconstrained)
        d._ScrollMode = ScrollMode.Infinite;  // temporarily modify ScrollMode

      // Add all temporary Parts to the Diagram.
      am.SkipState(); // avoid writing to undo history
      // Temporary parts are added only when the animation starts, and with undo skipped. Clearing
      // Data keeps them out of the model.
      foreach (Part obj in this._TemporaryParts)
      {
        obj.Data = null;  // avoid these parts (e.g. copies of nodes or temporary nodes) from participating in the model
        d.Add(obj);
      }
      am.RestoreState();

      this._IsAnimating = true;

      // Times are wall-clock Unix milliseconds. _Finish is _Start plus the duration.
      this._Start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      this._Finish = this._Start + this._CurrentDuration;

      am.AnimateObjects(this);
      return this;
    }
    /// <summary>
    /// Provide a temporary Part to animate; useful when you have no corresponding Part representing
    /// the before or after state.
    /// </summary>
    /// <remarks>
    /// Adding this temporary Part <em>will not</em> result in any changes written to the undo manager.
    /// <para>
    /// The <i>Diagram</i> references the Diagram that will accommodate this
    /// Part for the duration of the animation; this Part is not actually added to the Diagram unless and until the animation starts,
    /// </para>
    /// </remarks>
    public Animation AddTemporaryPart(Part part, Diagram diagram)
    {
      // Only Nodes and Groups can be temporary parts. Parts of other kinds are ignored.
      if (!part.IsNodeLike()) return this;  // do not support temporary parts other than Node or Group
      // These argument checks run only when Diagram.Debug is set. Otherwise a later call simply
      // replaces the associated Diagram.
      if (Diagram.Debug)
      {
          if (diagram == null) Trace.ArgumentNullError("diagram", "AddTemporaryPart: Required Diagram argument missing");
          if (part.Diagram == diagram) Trace.ArgumentError("part", "AddTemporaryPart: Part already in Diagram, did you mean to pass in a copy?");
          if (this._Diagram != null && this._Diagram != diagram) Trace.ArgumentError("diagram", "AddTemporaryPart: A different Diagram is already associated with this Animation: " + this._Diagram);
      }
      this._TemporaryParts.Add(part);
      this._Diagram = diagram;
      return this;
    }
    /// <summary>
    /// Associate an <see cref="Animation"/> effect with a <see cref="GraphObject"/> instance.
    /// </summary>
    /// <returns>this <see cref="Animation"/> instance</returns>
    /// <param name="obj">the <see cref="GraphObject"/> instance to target with the effect</param>
    /// <param name="effectName">a string identifying the effect</param>
    /// <param name="startValue">an object with the starting state; see <see cref="AnimationFunction"/></param>
    /// <param name="endValue">an object with the ending state; see <see cref="AnimationFunction"/></param>
    /// <param name="cosmetic">whether this effect should only apply while the animation is running; the default value is false</param>
    public Animation Add(object obj, string effectName, object startValue, object endValue, bool cosmetic = false)
    {
      if (string.Equals(effectName, "Fill", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(effectName, "Stroke", StringComparison.OrdinalIgnoreCase) ||
        string.Equals(effectName, "Background", StringComparison.OrdinalIgnoreCase))
      {
        // Colour effects take Brushes and animate only solid paints. If either end is any other
        // kind of paint, the effect is dropped.
        if (!(((Brush)startValue).Paint is SolidPaint scolor)
            ||  !(((Brush)endValue).Paint is SolidPaint ecolor))
          return this;

        startValue = scolor.Color;
        endValue = ecolor.Color;
      }

      if (this._Diagram == null)
      {
        var d = obj as Diagram;
        if (d != null) this._Diagram = d;
        else
        {
          var obj1 = obj as GraphObject;
          if (obj1 != null && obj1.Diagram != null) this._Diagram = obj1.Diagram;
        }
      }

      // don't need to do this calculation for Diagram, since only need to calculate Part positions for animation
      if (obj is Part part)
      {
        // Parts whose IsAnimated is false are ignored.
        if (!part.IsAnimated) return this;
        // Part positions are stored under their own key, so different animation functions handle
        // Parts and Diagrams.
        if (string.Equals(effectName, "Position", StringComparison.OrdinalIgnoreCase)) effectName = "Position:Part";
      }
      this.Add2(obj, effectName, startValue, endValue, cosmetic);

      return this;
    }

    internal void Add2(object obj, string effectName, object startValue, object endValue, bool cosmetic = false)
    {
      var objects = this._ObjectsToAnimate;

      if (obj is Diagram && string.Equals(effectName, "Position", StringComparison.OrdinalIgnoreCase))
        effectName = "Position:Diagram";

      if (string.Equals(effectName, "Fill", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(effectName, "Stroke", StringComparison.OrdinalIgnoreCase) ||
          string.Equals(effectName, "Background", StringComparison.OrdinalIgnoreCase))
      {
        // The colour conversion results live in shared static state. Each result must be read
        // before the next conversion overwrites it. Colours are stored as {H, S, L, A} arrays.
        Colors._ColorToRgba(startValue as string);
        Colors._RgbaToHsla();
        startValue = new double[] { Colors._HSLA.H, Colors._HSLA.S, Colors._HSLA.L, Colors._HSLA.A };

        Colors._ColorToRgba(endValue as string);
        Colors._RgbaToHsla();
        endValue = new double[] { Colors._HSLA.H, Colors._HSLA.S, Colors._HSLA.L, Colors._HSLA.A };
      }

      Dictionary<string, object?> start;
      Dictionary<string, object?> end;

      // When an object already has this effect, its first start value is kept and only the end
      // value is replaced. Repeated Adds therefore run from the earliest start to the latest end.
      // Start and End always hold the same keys. The Cosmetic flag comes only from the first Add
      // for an object.
      if (objects.TryGetValue(obj, out var state1))
      {
        start = state1.Start;
        end = state1.End;

        if (!start.ContainsKey(effectName))
        {
          // Keep an existing start value; only set it for a new effect on this object.
          start[effectName] = startValue;
        }
        end[effectName] = endValue;
      }
      else
      {
        // This is a new animation so if the start and end values are the same, we can skip it.
        if (string.Equals(effectName, "Position", StringComparison.OrdinalIgnoreCase))
        {
          if (((Point)startValue!).EqualsApprox((Point)endValue!))
          {
            return;
          }
        }

        start = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
        end = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);

        start[effectName] = startValue;
        end[effectName] = endValue;

        state1 = new AnimationState(start, end, cosmetic);
        objects.Add(obj, state1);
      }

      if (start.TryGetValue(effectName, out var o) && o is Point p)
      {
        // A non-real start point, such as one with a NaN coordinate, is replaced with the origin
        // so that interpolation stays finite.
        if (!p.IsReal())
        {
          start[effectName] = this._OriginPoint;
        }
      }

      // Because cosmetic animations also modify the Location temporarily,
      // we have to remember to fix it afterwards (in DoCompletion).
      if (cosmetic && effectName.IndexOf("Position:", StringComparison.OrdinalIgnoreCase) == 0 &&
          obj is Part part)
      {
        // For a cosmetic Part move, the Part's current Location is recorded so that DoCompletion
        // can put it back. No start value is recorded in this case.
        state1.Final["Location"] = part.Location;
        return;
      }

      if (cosmetic)
      {
        // Add it to Final, to be used later when DoCompletion is called.
        state1.Final[effectName] = startValue;
      }
    }
    internal void MarkVisible(GraphObject obj)
    {
      if (this._ObjectsToAnimate.TryGetValue(obj, out var state))
      {
        state.RemainsVisible = true;
      }
    }
    internal bool ObjRemainsVisible(GraphObject obj)
    {
      // Outside a running animation, no object is reported as kept visible.
      if (!this._IsAnimating) return false;

      this._ObjectsToAnimate.TryGetValue(obj, out var state);
      return state?.RemainsVisible ?? false;
    }
    internal bool IsAnimatingPosition(GraphObject obj)
    {
      if (!this._IsAnimating) return false;

      this._ObjectsToAnimate.TryGetValue(obj, out var state);
      // An object counts as moving if any position-like effect was added for it.
      return (state?.Start.ContainsKey("Position") ?? false) ||
             (state?.Start.ContainsKey("Position:Part") ?? false) ||
             (state?.Start.ContainsKey("Location") ?? false);
    }
    internal bool ObjectsHaveDiagram()
    {
      // Temporary parts count as having a diagram because Start adds them to one.
      if (this._TemporaryParts.Count > 0)
        return true;
      foreach (var kvp in this._ObjectsToAnimate)
      {
        var obj = kvp.Key;
        var go = obj as GraphObject;
        if ((go != null && go.Diagram != null) || obj is Diagram) return true;
      }
      return false;
    }

    internal void Tick(bool force)
    {
      if (this._IsSuspended && !force) return;

      var am = this._AnimationManager;

      if (!this._IsAnimating) return;

      var currentTime = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
      // Once the wall clock is past _Finish, the frame is clamped to the full duration, so the
      // easing lands exactly on the end values before completion.
      var timeValue = currentTime > this._Finish ? this._CurrentDuration : currentTime - this._Start;

      if (force)
      {
        // A forced tick plays the requested time instead of the clock. It moves _Start back so
        // that later real ticks continue from this point. For example, a debug time of 200 ms with
        // a duration of 600 ms gives _Start = now - 200 and _Finish = now + 400.
        timeValue = this._DebugCurrentTime;
        if (timeValue < this._CurrentDuration)
        {
          this._Start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - timeValue;
          this._Finish = this._Start + this._CurrentDuration;
        }
        else
        {
          timeValue = this._CurrentDuration;
        }
      }

      // Frames and the following update run with undo recording skipped.
      am!.SkipState();
      this.ModifyObjects(timeValue);
      this._Diagram!.DoUpdate(true); // Called to invalidate position
      am.RestoreState();

      // This uses the clock time read above, not the forced time. The first overrun of a
      // reversible animation restarts the clock for the reverse leg. Any later overrun completes
      // the animation.
      if (currentTime > this._Finish)
      {
        if (this._Reversible && !this._IsReversing)
        {
          this._Start = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
          this._Finish = this._Start + this._CurrentDuration;
          this._IsReversing = true;
        }
        else
        {
          this.DoCompletion(false);
        }
      }
    }

    internal void ModifyObjects(double currentTime)
    {
      var duration = this._CurrentDuration;

      var reversing = this._IsReversing;

      foreach (KeyValuePair<object, AnimationState> kvp in this._ObjectsToAnimate)
      {
        var objKey = kvp.Key;
        var obj = objKey as GraphObject;
        // GraphObjects that have left their Diagram are skipped. Keys that are not GraphObjects,
        // such as a Diagram, are always animated.
        if (obj == null || obj.Diagram != null)
        {
          var state = kvp.Value;

          // While reversing, start and end are swapped, so the same easing plays backwards.
          var start = !reversing ? state.Start : state.End;
          var end = !reversing ? state.End : state.Start;

          var animationProperties = AnimationManager._AnimationProperties;

          foreach (var p in end.Keys)
          {
            // don't need to animate the Position when animating Placeholder bounds or node collapse/expansion
            if ((p.Equals("Position", StringComparison.OrdinalIgnoreCase) || p.Equals("Position:Part", StringComparison.OrdinalIgnoreCase))
                && (end.ContainsKey("Position:Placeholder") || end.ContainsKey("Position:NodeCollapse")))
              continue;

            if (animationProperties.TryGetValue(p, out var animateFunc))
            {
              // This lookup relies on Start and End holding the same keys, which Add2 guarantees.
              var startProp = start[p];
              var endProp = end[p];

              animateFunc(objKey, startProp, endProp, this._CurrentEasing, currentTime, duration, this);
            }
          }

        }
      }
    }

    /// <summary>
    /// Stop an ongoing <see cref="Animation"/>.
    /// </summary>
    public Animation Stop()
    {
      if (!this._IsAnimating)
        return this;
      this.DoCompletion(true);
      return this;
    }

    internal void RecomputeOnCompletion(GraphObject obj)
    {
      this._ObjectsToRecompute.Add(obj);
    }

    internal void DoCompletion(bool stopped)
    {
      // Remove the trigger if it exists.
      if (this._TriggerTarget != null)
      {
        this._TriggerTarget.RemoveTrigger(this._Trigger);
      }

      // Ensure that repeating won't happen after DoCompletion is called
      // DoCompletion may be called externally and we need to ensure we're still animating
      if (!this._IsAnimating) return;

      var diagram = this._Diagram;
      var am = this._AnimationManager!;
      am._InitialAnimationOngoing = false;
      this._IsAnimating = false;
      this._IsSuspended = false;  // don't remain suspended, ever; can't call animate step by step again
      // Removing temporary parts and applying the final values are kept out of the undo history.
      am.SkipState();

      var objects = this._ObjectsToAnimate;

      // Delete temporary Parts.
      foreach (var obj in this._TemporaryParts)
      {
        diagram!.Remove(obj);
      }

      foreach (var obj in this._ObjectsToRecompute)
      {
        obj.InvalidateMeasure(false);
      }

      var reversal = this._Reversible;

      var animationProperties = AnimationManager._AnimationProperties;

      foreach (KeyValuePair<object, AnimationState> kvp in objects)
      {
        var obj = kvp.Key;
        var state = kvp.Value;

        // Completion depends on Reversible, not on the current direction, so a reversible
        // animation always settles on its start values.
        var start = !reversal ? state.Start : state.End;
        var end = !reversal ? state.End : state.Start;
        var final = state.Final;

        foreach (var p in end.Keys)
        {
          var pname = p;
          // Collapse and placeholder moves are applied through the plain Position function, while
          // the values are still looked up under the original key.
          if (state.Cosmetic)
          {
            if (p.Equals("Position:NodeCollapse", StringComparison.OrdinalIgnoreCase) || p.Equals("Position:Placeholder", StringComparison.OrdinalIgnoreCase))
              pname = "Position";
          }

          if (animationProperties.TryGetValue(pname, out var animateFunc))
          {
            // A value recorded in Final takes priority. Without one, a cosmetic effect returns to
            // its start value and a normal effect goes to its end value.
            start.TryGetValue(p, out var startProp);
            final.TryGetValue(p, out var endProp);
            if (endProp == null)
            {
              if (state.Cosmetic) endProp = startProp;
              else end.TryGetValue(pname, out endProp);
            }

            // Passing the full duration as the current time makes the easing return exactly start
            // plus change.
            animateFunc(obj, startProp, endProp, this._CurrentEasing, this._CurrentDuration, this._CurrentDuration, this);
          }
        }

        if (obj is Part part)
        {
          if (state.Cosmetic && final.TryGetValue("Location", out var s))
          {
            part.Location = (Point)s!;  // just in case canUndo got turned off for some reason
          }
          if (state.RemainsVisible)
          {
            part.MadeVisible(); // This is temporary
          }
        }
      }

      this._Repeats++;


      // RunCount == Int32.MaxValue repeats without limit. Otherwise, with RunCount 3, the
      // animation repeats after runs 1 and 2 and stops after run 3. Stop() never repeats.
      bool repeat = (!stopped && (this._RunCount > this._Repeats || this._RunCount == Int32.MaxValue));

      if (!repeat)
      {
        // Only the default and bundle animations forget their objects. Other animations keep them
        // so they can be started again, because Start does nothing when there are no objects.
        if (this == am._BundleAnimation || this == am.DefaultAnimation)
        {
          this._ObjectsToAnimate.Clear(); // don't need to remember objects until next animation if the animation does not repeat
        }
      }

      // Clear the last animation frame (.adjustRoute)
      diagram!.LoadedRouteLinks.Clear();
      diagram.DisableTempPixelRatio(false);

      diagram.InvalidateDocumentBounds();
      diagram.InvalidateDraw();
      diagram.DoUpdate(true); // This is also intended to invalidate the route!

      // Saved routes are restored only after the final update, and another update follows because
      // restoring may change the layout.
      if (am.DefaultAnimation == this)
      {
        foreach (var link in am._SavedLinks)
        {
          link.RestoreSavedRoute();
        }

        am._SavedLinks.Clear();
      }

      diagram.DoUpdate(true);   // Invalidate again just in case restoring a link's route did something

      // Restore scrollmode. Leave this until after all scroll-changing events are done.
      if (this.IsViewportUnconstrained)
        diagram.ScrollMode = this._SavedScrollMode;  // restore temporarily modified ScrollMode

      // restore previous SkipsUndoManager setting
      am.RestoreState();

      // Repeat Animation if there hasn't been `this._RunCount` full iterations.
      // This is done after the restore of SkipsUndoManager so that the repeat animation behaves predictably.
      if (repeat) 
      {
        // Start refuses to run while _IsAnimating is true, which is why it was cleared above. The
        // direction is reset so every repeat begins going forward.
        this._IsReversing = false;
        this.Start(); // Begin running the animation from the start.

        return;
      }

      this.ClearState(null);
      diagram.ClearDelayedGeometries(); // remove cached delayed geometries
      am.DoCompletion(this);

      this._Finished?.Invoke(this);

      diagram.RequestUpdate();
    }

    /// <summary>
    /// An expanding node grows from scale 0.01 up to its own scale. It starts at the placeholder's
    /// padded top-left corner, or otherwise at the root's centre. For example, root bounds (100,
    /// 50, 200, 80) give a start of (200, 90). The effects are not cosmetic, so the node keeps its
    /// end state.
    /// </summary>
    internal void AddExpandedNode(Node node, Node rootNode)
    {
      var rootBounds = rootNode.ActualBounds;
      Placeholder? ph = null;
      if (rootNode is Group group) ph = group.Placeholder;

      if (ph != null && ph.Visible)  // if Placeholder changes size, explicitly move the node so that it isn't left behind
      {
        var pos = ph.GetDocumentPoint(Spot.TopLeft);
        var pad = ph.Padding;
        pos.X += pad.Left;
        pos.Y += pad.Top;

        this.Add(node, "Position", pos, node.Position, false);
      }
      else
      {
        this.Add(node, "Position", new Point((rootBounds.X + (rootBounds.Width / 2)), (rootBounds.Y + (rootBounds.Height / 2))), node.Position, false);
      }

      // Nested groups are handled recursively, and every member moves relative to the same root
      // node.
      this.Add(node, "Scale", 0.01, node.Scale, false);
      if (node is Group g)
        this.ExpandVisible(g, rootNode);
    }

    private void ExpandVisible(Group group, Node rootNode)
    {
      foreach (var obj in group.MemberParts)
      {
        var node = obj as Node;
        if (node != null)
        {
          this.AddExpandedNode(node, rootNode);
        }
      }
    }

    /// <summary>
    /// Invisible nodes are skipped. The collapse effects are cosmetic, so completion restores each
    /// node's position and scale after it has shrunk to 0.01.
    /// </summary>
    internal void AddCollapsedNode(Node node, Node rootNode)
    {
      if (!node.IsVisible()) return;

      Placeholder? ph = null;
      if (rootNode is Group rootGroup) ph = rootGroup.Placeholder;

      if (ph != null && ph.Visible)
      {
        // if the Placeholder changes size, explicitly collapse so that the node doesn't remain behind
        var phpos = ph.GetDocumentPoint(Spot.TopLeft);
        var phpadding = ph.Padding;
        phpos = phpos.Offset(phpadding.Left, phpadding.Top);
        this.Add(node, "Position:Placeholder", node.Position, phpos, true);
      }
      else
      {
        this.Add(node, "Position:NodeCollapse", node.Position, rootNode, true);
      }

      this.Add(node, "Scale", node.Scale, 0.01, true);

      // don't mess with it - might be being animated back in momentarily by .expandVisible
      this.MarkVisible(node);

      if (node is Group g)
        this.CollapseVisible(g, rootNode);
    }

    private void CollapseVisible(Group group, Node rootNode)
    {
      foreach (var obj in group.MemberParts)
      {
        var node = obj as Node;
        if (node != null)
        {
          this.AddCollapsedNode(node, rootNode);
        }
      }
    }

    /// <summary>
    /// Default linear easing function, no slowing down or speeding up.
    /// </summary>
    public static double EaseLinear(double currentTime, double startValue, double byValue, int duration)
    {
      return (byValue * (currentTime) / duration) + startValue;
    }
    /// <summary>
    /// Default easing function, some slowing down.
    /// </summary>
    public static double EaseInOutQuad(double currentTime, double startValue, double byValue, int duration)
    {
      // Time is measured in half-durations. For example, with a duration of 600, t=150 gives 0.5
      // and start + 0.125·change, and t=450 gives start + 0.875·change.
      currentTime /= duration / 2.0;
      double x;

      if (currentTime < 1)
        return ((byValue / 2) * (currentTime) * (currentTime)) + startValue;

      x = (-byValue) / 2;
      currentTime--;

      return (x * ((currentTime * (currentTime - 2)) - 1)) + startValue;
    }
    /// <summary>
    /// Some slowing down at the end.
    /// </summary>
    public static double EaseInQuad(double currentTime, double startValue, double byValue, int duration)
    {
      // This is (t/d)² of the change. At the midpoint it gives 0.25·change.
      return byValue * (currentTime /= duration) * currentTime + startValue;
    }
    /// <summary>
    /// Some slowing down at the beginning.
    /// </summary>
    public static double EaseOutQuad(double currentTime, double startValue, double byValue, int duration)
    {
      // At the midpoint this gives 0.75·change, and at t=d it gives the full change.
      return -byValue * (currentTime /= duration) * (currentTime - 2) + startValue;
    }
    /// <summary>
    /// Exponential function, moving slower at the end.
    /// </summary>
    public static double EaseInExpo(double currentTime, double startValue, double byValue, int duration)
    {
      // At t=0 the formula would give 2^-10 ≈ 0.001 of the change, so the start value is returned
      // exactly instead.
      return (currentTime == 0) ? startValue : byValue * Math.Pow(2, 10 * ((currentTime) / duration - 1)) + startValue;
    }
    /// <summary>
    /// Exponential function, moving faster at the end.
    /// </summary>
    public static double EaseOutExpo(double currentTime, double startValue, double byValue, int duration)
    {
      // At t=d the formula would give 1 - 2^-10 ≈ 0.999 of the change, so the end value is
      // returned exactly instead.
      return (currentTime == duration) ? startValue + byValue : byValue * (-Math.Pow(2, -10 * currentTime / duration) + 1) + startValue;
    }

  }


  /// <summary>
  /// Start and End hold the same effect names. Final holds the values that completion applies for
  /// cosmetic effects.
  /// </summary>
  internal class AnimationState
  {
    public Dictionary<string, object?> Start;
    public Dictionary<string, object?> End;
    public Dictionary<string, object?> Final = new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase);
    public bool Cosmetic;
    public bool RemainsVisible;

    public AnimationState(Dictionary<string, object?> start, Dictionary<string, object?> end, bool cosmetic)
    {
      this.Start = start;
      this.End = end;
      this.Cosmetic = cosmetic;
    }
  }
}
