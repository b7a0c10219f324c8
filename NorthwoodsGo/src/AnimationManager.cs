using System;
using System.Collections.Generic;

namespace Northwoods.Go {

  /// <summary>
  /// An AnimationManager manages animations.
  /// </summary>
  /// <category>Animation</category>
  public class AnimationManager {
    /// <summary>
    /// Starts as whichever diagram GetLastDiagram returns; the internal Diagram setter replaces it.
    /// </summary>
    private Diagram _Diagram = Diagram.GetLastDiagram(); // the Diagram being animated

    /// <summary>
    /// Defaults to false, so a load with the "Model" reason does not animate unless IsInitial is
    /// set.
    /// </summary>
    private bool _IsInitial;
    private bool _IsEnabled = true;

    private TimeSpan _Duration = TimeSpan.FromMilliseconds(600);
    private readonly Animation _DefaultAnimation = new Animation(); // built-in default animation
    internal readonly Animation _BundleAnimation = new Animation(); // animates the `Link.RunningProgress` property

    /// <summary>
    /// Sets, so starting or queuing the same animation twice has no extra effect.
    /// </summary>
    private readonly HashSet<Animation> _ActiveAnimations = new HashSet<Animation>();
    private readonly HashSet<Animation> _SteppingAnimations = new HashSet<Animation>(); // animations stepping
    private readonly HashSet<Animation> _ToAddSoon = new HashSet<Animation>(); // animations to start after ticking

    private bool _Undoskip;
    private bool _Bindskip;
    private bool _IsTicking;
    private bool _IsFrameRequested;

    // True while the built-in default Animation is ticking.
    internal bool _IsAnimating;

    // True while a built-in default Animation is waiting to happen.
    internal bool _PendingAnimation;

    // True for an initial animation on a freshly loaded diagram.
    internal bool _InitialAnimationOngoing;

    // External code controls when this animation occurs
    internal bool _UseInitialPositioning;

    // How a diagram will animate upon first being loaded.
    internal AnimationStyle _InitialAnimationStyle;

    // A collection of the reasons why an animation will happen. This prevents animations from happening twice.
    internal HashSet<string> _AnimationReasons = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    // Whether to ignore animation triggers.
    internal bool _AvoidTriggers;

    // Defer the "ExpandNodeAnimation" to when we have run AnimationFinished.
    internal bool _DefersExpandAnimation;

    // Links whose routes are saved for collapse/expand animations.
    internal HashSet<Link> _SavedLinks = new HashSet<Link>();

    /// <summary>
    /// Constructor for an AnimationManager
    /// </summary>
    public AnimationManager() {
      _DefaultAnimation._AnimationManager = this;
    }

    /// <summary>
    /// Gets the <see cref="Diagram"/> that owns this <see cref="AnimationManager"/>.
    /// </summary>
    internal Diagram Diagram {
      get => _Diagram;
      set => _Diagram = value;
    }

    /// <summary>
    /// If this method returns false, any automatic animations will be suppressed.
    /// </summary>
    public virtual bool CanStart(string reason) {
      return true;
    }

    /// <summary>
    /// Used to set up an animation before it happens.
    /// </summary>
    internal bool PrepareAutomaticAnimation(string reason) {
      if (!IsEnabled) {
        return false;
      }

      if (Diagram._Ctx == null) {
        return false;
      }

      if (!CanStart(reason)) {
        return false;
      }

      // The reason is recorded before any running default animation is stopped, and the parts are
      // validated before the animation is marked pending.
      _AnimationReasons.Add(reason);
      // A new automatic animation completes the running default one first, leaving custom
      // animations untouched.
      if (DefaultAnimation.IsAnimating) {
        StopAnimation(false);
      }

      _Diagram.ValidateParts();
      _PendingAnimation = true;

      return true;
    }

    /// <summary>
    /// Start the default animation.
    /// </summary>
    internal void BeginAnimation() {
      // do nothing if AnimationManager is not allowing animations.
      if (!IsEnabled) {
        return;
      }

      if (_BundleAnimation._ObjectsToAnimate.Count > 0) {
        _BundleAnimation.Start(); // bundle animation
      }

      // some other animation starts
      if (!_PendingAnimation) {
        return;
      }

      // must have context
      if (Diagram._Ctx == null) {
        return;
      }

      var da = _DefaultAnimation;
      var diagram = _Diagram;

      var isModel = _AnimationReasons.Contains("Model");
      if (isModel) {
        // Setting up animations on a diagram.
        _InitialAnimationOngoing = true;
        // Default style replaces anything queued with a slide from 200 units above plus a fade-in.
        // For example, a position of (0,0) starts at (0,-200).
        if (_InitialAnimationStyle == AnimationStyle.Default) {
          da.IsViewportUnconstrained = true;
          da._ObjectsToAnimate.Clear();
          da.Add(diagram, "Position", diagram.Position.Offset(0, -200), diagram.Position, false);
          da.Add(diagram, "Opacity", 0.0, 1.0, false);
        } else if (_InitialAnimationStyle == AnimationStyle.None) {
          da._ObjectsToAnimate.Clear();
        }

        // Initial positioning is used only for AnimateLocations, and only when the diagram
        // position still equals the saved one.
        if (_InitialAnimationStyle == AnimationStyle.AnimateLocations
            && diagram._SavedPosition.Equals(diagram._Position)) {
          _UseInitialPositioning = true;
        } else {
          _UseInitialPositioning = false;
        }

        // Raised after the default style is set up, so handlers see and can change the queued
        // objects before the emptiness check.
        diagram.RaiseInitialAnimationStarting(this, null);
      }

      // if the user opted not to animate on load or the default animation is empty, don't continue
      if ((isModel && !_IsInitial) || da._ObjectsToAnimate.Count == 0) {
        // Reached when the reason includes "Model" but IsInitial is false, or when nothing was
        // queued. All pending state is discarded and just a redraw is requested.
        _AnimationReasons.Clear();
        _PendingAnimation = false;
        da._ObjectsToAnimate.Clear();
        da.ClearState(diagram);
        _InitialAnimationOngoing = false;
        diagram.InvalidateDraw(null);
        return;
      }

      // Reasons are cleared now because later additions check them, for example through
      // _OnlyTriggerAnimation.
      _AnimationReasons.Clear(); // reset before analyzing the transaction -- need to know if anything happened
      diagram._UpdateQueued = false; // ignore any pending update that may have been queued

      // if the diagram autoscales, do not animate the diagram's scale
      if (diagram.AutoScale != AutoScale.None && da._ObjectsToAnimate.TryGetValue(diagram, out var _)) {
        // Under AutoScale the diagram's scale is computed, so animating it would fight that
        // computation; both the start and end entries are dropped.
        _ = da._ObjectsToAnimate[diagram].Start.Remove("Scale");
        _ = da._ObjectsToAnimate[diagram].End.Remove("Scale");
      }

      diagram.RequestFrame(() => {
        // StopAnimation may have cleared the pending flag between this request and the frame. A
        // default animation already ticking is not restarted either.
        if (!_PendingAnimation || da._IsAnimating) {
          return;
        }

        if (diagram.GetRenderingHint("temporaryPixelRatio") != null) {
          diagram.EnableTempPixelRatio(); // if we rescale, don't need to do this later
        }

        diagram.MaybeResize();

        _PendingAnimation = false;

        // stop any in progress animation, commits any changes mid-way through an animation
        da.Start();
        // Start can leave the animation not running; in that case nothing is modified and
        // AnimationStarting is not raised.
        if (!da._IsAnimating) {
          return; // may happen at first stage
        }

        // don't allow updates or layouts during this tick
        SkipState();

        // The first frame is applied and drawn with undo and bindings skipped, and only then is
        // AnimationStarting raised.
        diagram.InvalidateDocumentBounds();

        da.ModifyObjects(0);
        diagram.DoUpdate(true);

        RestoreState();

        diagram.RaiseAnimationStarting(this, null);
        return;
      });
    }

    /// <summary>
    /// True only when "Trigger" is the sole reason. Position and scale changes are then not added
    /// to the default animation.
    /// </summary>
    private bool _OnlyTriggerAnimation() {
      return _AnimationReasons.Contains("Trigger") && _AnimationReasons.Count == 1;
    }

    internal void AddToAnimation(object obj, Point start, Point end, bool cosmetic) {
      // Changes made by the animation itself while ticking must not be queued again as new
      // animation entries.
      if (IsTicking) {
        return;
      }

      if (_OnlyTriggerAnimation()) {
        return;
      }

      // Only links with neither end connected are animated by position here.
      var link = obj as Link;
      if (link != null) {
        if (link.FromNode != null || link.ToNode != null) {
          return;
        }
      }

      _DefaultAnimation.Add(obj, "Position", start, end, cosmetic);
    }

    /// <summary>
    /// Returns if an object will remain visible during an ongoing animation.
    /// </summary>
    internal bool ObjRemainsVisible(GraphObject obj) {
      return _DefaultAnimation.ObjRemainsVisible(obj);
    }

    /// <summary>
    /// Returns if a <see cref="GraphObject">GraphObject</see> is animating its <see cref="GraphObject.Position">position</see>
    /// during an ongoing animation.
    /// </summary>
    internal bool IsAnimatingPosition(GraphObject obj) {
      return _DefaultAnimation.IsAnimatingPosition(obj);
    }

    internal void AnimateObjects(Animation animation) {
      if (!_IsAnimating) {
        _IsAnimating = true;

        // A frame loop is already requested but has not yet run; queue the animation so that loop
        // picks it up rather than starting a second loop.
        if (_IsFrameRequested) {
          AddSoon(animation);
          return;
        }

        _IsFrameRequested = true;

        _ = _ActiveAnimations.Add(animation);

        // Only one Step loop runs per manager, guarded by _IsFrameRequested. Each call re-requests
        // itself until there is nothing left to tick.
        void Step() {
          // Animations started while the loop was running join here, at the start of a frame,
          // never in the middle of an iteration.
          if (_ToAddSoon.Count > 0) {
            _ActiveAnimations.UnionWith(_ToAddSoon);
            _ToAddSoon.Clear();
            _IsAnimating = true;
          }

          if (!_IsAnimating || _ActiveAnimations.Count == 0) {
            _IsFrameRequested = false;
            return;
          }

          // Ticking is done over a copy, so an animation that completes during Tick can be removed
          // from _ActiveAnimations without changing the set being enumerated.
          _SteppingAnimations.UnionWith(_ActiveAnimations);

          foreach (var anim in _SteppingAnimations) {
            if (anim._IsAnimating) {
              // Animations whose objects are no longer in a diagram are suspended rather than
              // ticked; ClearSuspendedAnimations resets the flag.
              if (!anim.ObjectsHaveDiagram()) {
                anim._IsSuspended = true;
              } else {
                anim.Tick(false);
              }
            }
          }

          _SteppingAnimations.Clear();

          // Every active animation completed during this frame. One more frame is still requested
          // so that animations queued in _ToAddSoon meanwhile get picked up; if none arrive, the
          // next Step clears _IsFrameRequested and the loop ends.
          if (!_IsAnimating) {
            _Diagram.RequestFrame(Step);
            return;
          }

          // The redraw for this frame runs with undo recording and model source bindings skipped,
          // so intermediate values never reach the UndoManager or the model.
          SkipState();
          _Diagram.Immediate();
          RestoreState();

          _Diagram.RequestFrame(Step);
        }

        _Diagram.RequestFrame(Step);
      } else {
        AddSoon(animation);
      }
    }

    private void AddSoon(Animation animation) {
      _ToAddSoon.Add(animation);
    }

    internal void ClearSuspendedAnimations() {
      foreach (var animation in _ActiveAnimations) {
        animation._IsSuspended = false;
      }
    }

    internal void SkipState() {
      // Without this guard a nested call would save the already-forced true values, and
      // RestoreState would leave both skip flags stuck on. There is no nesting count: a single
      // RestoreState ends ticking.
      if (_IsTicking) {
        return; // don't reskip if already skipping
      }

      var diagram = _Diagram;

      // avoid intermediate updates
      _Undoskip = diagram.SkipsUndoManager;
      _Bindskip = diagram.SkipsModelSourceBindings;
      diagram.SkipsUndoManager = true;
      diagram.SkipsModelSourceBindings = true;
      _IsTicking = true;
    }

    internal void RestoreState() {
      var diagram = _Diagram;

      // re-enable model source binding and undo skip setting
      diagram.SkipsUndoManager = _Undoskip;
      diagram.SkipsModelSourceBindings = _Bindskip;
      _IsTicking = false;
    }

    /// <summary>
    /// Stops all built-in default animations and animations created by <see cref="GetBundleAnimation"/>.
    /// </summary>
    /// <param name="stopsAllAnimations">
    /// If <c>true</c>, then custom Animations started with <see cref="Animation.Start">Animation.Start()</see>
    /// are also stopped; otherwise they are not affected.
    /// </param>
    public void StopAnimation(bool stopsAllAnimations = false) {
      var da = _DefaultAnimation;
      if (_PendingAnimation) {
        _PendingAnimation = false;
        _InitialAnimationOngoing = false;
        _AnimationReasons.Clear();
        // Pending changes that were never animated still need an update to be shown.
        if (da.IsAnythingAnimating()) {
          _Diagram.RequestUpdate(false);
        }
      }

      if (_IsAnimating) {
        da.DoCompletion(true);
        da.ClearState(null);

        // Only custom animations in _ActiveAnimations are completed, and only when asked.
        // Completion jumps each one to its end state.
        if (stopsAllAnimations) {
          foreach (var animation in _ActiveAnimations) {
            animation.DoCompletion(true);
          }
        }
      } else {
        // Nothing is running, so any objects queued for a default animation that never started are
        // discarded.
        da._ObjectsToAnimate.Clear();
        da.ClearState(_Diagram);
      }
    }

    internal void DoCompletion(Animation animation) {
      _ = _ActiveAnimations.Remove(animation);
      // The last active animation to finish clears _IsAnimating and requests an update.
      // AnimationFinished is raised only for the default animation.
      if (_ActiveAnimations.Count == 0) {
        _IsAnimating = false;
        _Diagram.RequestUpdate(false);
      }

      if (animation == DefaultAnimation) {
        _Diagram.RaiseAnimationFinished(this, null);
      }
    }

    /// <summary>
    /// Handles both GraphObjects and the Diagram itself; any other object is left unchanged.
    /// </summary>
    private static void _PosAnimation(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
      var start = (Point)starts;
      var end = (Point)ends;

      // if the object is a part, set the position w/o updating the whole diagram
      if (obj is GraphObject go) {
        // For a linear easing, easing(t, start, change, duration) at t=300 with duration 600,
        // start 0 and change 100 gives 50. Each axis is eased independently.
        go.Position = new Point(easing(currentTime, start.X, end.X - start.X, duration),
          easing(currentTime, start.Y, end.Y - start.Y, duration));
      } else if (obj is Diagram d) {
        d.Position = new Point(easing(currentTime, start.X, end.X - start.X, duration),
          easing(currentTime, start.Y, end.Y - start.Y, duration));
      }
    }

    /// <summary>
    /// Defines a function used to animate a GraphObject's property.
    /// </summary>
    public static void DefineAnimationEffect(string effectName, AnimationFunction animationFunction) {
      // Overwrites any existing effect of the same name, including built-ins. Keys ignore case,
      // and the table is static, so it is shared by every diagram.
      _AnimationProperties[effectName] = animationFunction;
    }

    /// <summary>
    /// Keys ignore case. An entry such as "Position:Part" is an effect name on its own, distinct
    /// from "Position".
    /// </summary>
    internal static Dictionary<string, AnimationFunction> _AnimationProperties = new Dictionary<string, AnimationFunction>(StringComparer.OrdinalIgnoreCase) {
      { "Position:Diagram", _PosAnimation },
      { "Position", _PosAnimation },
      { "Position:Part", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var go = obj as GraphObject;
        var start = (Point)starts;
        var end = (Point)ends;
        // Intermediate frames use SetPosInplace. Only the final frame, at currentTime >= duration,
        // assigns Position through the property setter.
        if (currentTime < duration){
          go.SetPosInplace(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration),
            false);
        } else { go.Position = new Point(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration)); }
      } },
      { "Location", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var part = obj as Part;
        var start = (Point)starts;
        var end = (Point)ends;
        // Same split as "Position:Part", but passing true, and the final frame sets Location
        // rather than Position. The eased values are locations, so the top-left keeps its offset from the location.
        if (currentTime < duration){
          var loc = part.Location; var pos = part.Position;
          part.SetPosInplace(easing(currentTime, start.X, end.X - start.X, duration) - loc.X + pos.X, easing(currentTime, start.Y, end.Y - start.Y, duration) - loc.Y + pos.Y,
            true);
        } else { part.Location = new Point(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration)); }
      } },
      { "Position:Placeholder", _AnimatePlaceholderPos },
      { "Position:NodeCollapse", _AnimatesNodeCollapsePos },
      { "DesiredSize", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var expandGo = obj as GraphObject;
        var start = (Size)starts;
        var end = (Size)ends;
        expandGo.DesiredSize = new Size(easing(currentTime, start.Width, end.Width - start.Width, duration), easing(currentTime, start.Height, end.Height - start.Height, duration));
      } },
      { "Width", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var expandGo = obj as GraphObject;
        var start = Convert.ToDouble(starts);
        var end = Convert.ToDouble(ends);
        expandGo.Width = easing(currentTime, start, end - start, duration);
      } },
      { "Height", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var expandGo = obj as GraphObject;
        var start = Convert.ToDouble(starts);
        var end = Convert.ToDouble(ends);
        expandGo.Height = easing(currentTime, start, end - start, duration);
      } },
      { "Fill", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var shape = obj as Shape;
        var start = starts as double[];
        var end = ends as double[];
        shape.Fill = new Brush(StaticEaseColor(start, end, currentTime, duration, easing));
      } },
      { "Stroke", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var shape = obj as Shape;
        var start = starts as double[];
        var end = ends as double[];
        shape.Stroke = new Brush(StaticEaseColor(start, end, currentTime, duration, easing));
      } },
      { "StrokeWidth", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var shape = obj as Shape;
        var start = Convert.ToDouble(starts);
        var end = Convert.ToDouble(ends);
        shape.StrokeWidth = easing(currentTime, start, end - start, duration);
      } },
      { "StrokeDashOffset", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var shape = obj as Shape;
        var start = Convert.ToSingle(starts);
        var end = Convert.ToSingle(ends);
        shape.StrokeDashOffset = (float)easing(currentTime, start, end - start, duration);
      } },
      { "Background", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var go = obj as GraphObject;
        var start = starts as double[];
        var end = ends as double[];
        go.Background = new Brush(StaticEaseColor(start, end, currentTime, duration, easing));
      } },
      { "Opacity", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var start = Convert.ToDouble(starts);
        var end = Convert.ToDouble(ends);
        if (obj is GraphObject go){
          go.Opacity = easing(currentTime, start, end - start, duration);
        }
        else
        if (obj is Diagram d){
          d.Opacity = easing(currentTime, start, end - start, duration);
        }
      } },
      { "Scale", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var start = Convert.ToDouble(starts);
        var end = Convert.ToDouble(ends);
        if (obj is GraphObject go){
          go.Scale = easing(currentTime, start, end - start, duration);
        }
        else
        if (obj is Diagram d){
          d.Scale = easing(currentTime, start, end - start, duration);
        }
      } },
      { "Angle", delegate(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
        var go = obj as GraphObject;
        var start = Convert.ToDouble(starts);
        var end = Convert.ToDouble(ends);
        go.Angle = easing(currentTime, start, end - start, duration);
      } }
    };

    internal static string StaticEaseColor(double[] starts, double[] ends, double currentTime, int duration, EasingFunction easing) {
      // A null array means all components are zero. A non-null array must hold at least four
      // values: hue, saturation, lightness and alpha.
      starts ??= new double[4];
      ends ??= new double[4];

      var h1 = starts[0];
      var s1 = starts[1];
      var l1 = starts[2];
      var a1 = starts[3];
      var h2 = ends[0];
      var s2 = ends[1];
      var l2 = ends[2];
      var a2 = ends[3];

      // "fix" black and white colors: if there is black(0) or white(100) in either the starting or ending
      // colors, use the hue and saturation of the opposite color
      if (l1 is 0 or 100) {
        // Black or white carries no meaningful hue, so taking the other color's hue and saturation
        // lets only lightness and alpha change. Without this, fading to white would also sweep
        // through hues.
        h1 = h2;
        s1 = s2;
      } else if (l2 is 0 or 100) {
        h2 = h1;
        s2 = s1;
      }

      // Handles the case where the starting and ending hues are on opposite
      if (Math.Abs(h2 - h1) > 180) {
        if (h2 > h1) {
          h1 += 360;
        } else {
          h2 += 360;
        }
      }

      // The hue wraps the short way round the circle. For example, 350 to 10 differs by 340, so
      // the end becomes 370; halfway the hue is 360, which % 360 turns into 0.
      var h = easing(currentTime, h1, h2 - h1, duration) % 360;
      var s = easing(currentTime, s1, s2 - s1, duration);
      var l = easing(currentTime, l1, l2 - l1, duration);
      var a = easing(currentTime, a1, a2 - a1, duration);
      return $"hsla({h}, {s}%, {l}%, {a})";
    }

    private static void _AnimatePlaceholderPos(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
      var go = obj as GraphObject;
      var start = (Point)starts;
      var end = (Point)ends;
      if (currentTime < duration){
        go.SetPosInplace(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration), false);
      } else { go.Position = new Point(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration)); }
    }

    private static void _AnimatesNodeCollapsePos(object obj, object starts, object ends, EasingFunction easing, double currentTime, int duration, Animation animation) {
      var nodeCollapsed = obj as Part;
      var start = (Point)starts;
      var node = ends as GraphObject;

      var nodeCollapsedActualBounds = nodeCollapsed.ActualBounds;
      var nodeActualBounds = node.ActualBounds;
      // The target is recomputed every frame from the node's current bounds, so the collapsing
      // part converges on the node's center even if the node moves. Example: node bounds
      // (100,100,60,40) with a collapsed part of 20x10 gives an end of (120,115).
      var end = new Point(nodeActualBounds.X + nodeActualBounds.Width / 2 - nodeCollapsedActualBounds.Width / 2,
        nodeActualBounds.Y + nodeActualBounds.Height / 2 - nodeCollapsedActualBounds.Height / 2);

      if (currentTime < duration){
        nodeCollapsed.SetPosInplace(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration), false);
      } else { nodeCollapsed.Position = new Point(easing(currentTime, start.X, end.X - start.X, duration), easing(currentTime, start.Y, end.Y - start.Y, duration)); }
    }

    internal void AddExpandedNode(Node node, Node rootNode) {
      if (!_PendingAnimation) {
        return;
      }

      // Only expand reasons record expanded nodes, and only while an animation is pending.
      if (!_AnimationReasons.Contains("Expand Tree") && !_AnimationReasons.Contains("Expand SubGraph")) {
        return;
      }

      _DefaultAnimation.AddExpandedNode(node, rootNode);
      _SaveRoutes(node);
    }

    internal void AddCollapsedNode(Node node, Node rootNode) {
      if (!_PendingAnimation) {
        return;
      }

      if (!_AnimationReasons.Contains("Collapse Tree") && !_AnimationReasons.Contains("Collapse SubGraph")) {
        return;
      }

      _DefaultAnimation.AddCollapsedNode(node, rootNode);
      _DefaultAnimation.Add2(rootNode, "Position", rootNode.Position, rootNode.Position);
      _SaveRoutes(node);
    }

    internal void AddDiagramPos(Point oldpos, Point newpos) {
      if (!_PendingAnimation || oldpos.Equals(newpos)) {
        return;
      }

      if (_OnlyTriggerAnimation()) {
        return;
      }

      // Before the first layout completes there is no meaningful earlier viewport, so the diagram
      // does not animate from it.
      if (!_Diagram.IsInitialLayoutCompleted) {
        oldpos = newpos;
      }

      _DefaultAnimation.Add2(_Diagram, "Position", oldpos, newpos);
    }

    internal void AddDiagramScale(double oldscale, double newscale) {
      if (!_PendingAnimation) {
        return;
      }

      if (_OnlyTriggerAnimation()) {
        return;
      }

      _DefaultAnimation.Add(_Diagram, "Scale", oldscale, newscale);
    }

    internal void _SaveRoute(Link link, List<Point> route) {
      if (!link.ValidRoute) {
        return;
      }

      // The caller's list itself is stored, not a copy, so it must not be changed afterwards.
      // _SaveRoutes copies the points instead.
      link._SavedRoute = route;
      _ = _SavedLinks.Add(link);
    }

    internal void _SaveRoutes(Node node) {
      // Links without a valid route are skipped and get no saved route.
      foreach (var link in node.FindLinksConnected()) {
        if (!link.ValidRoute) {
          continue;
        }

        link._SavedRoute = new List<Point>(link.Points);
        _ = _SavedLinks.Add(link);
      }
    }

    /// <summary>
    /// Pause and resume animations.
    /// </summary>
    public bool IsEnabled {
      get => _IsEnabled;
      set {
        _IsEnabled = value;

        if (value) {
          // continue suspended animations
          foreach (var animation in _ActiveAnimations) {
            // Re-enabling restarts only suspended animations that repeat indefinitely (RunCount of
            // int.MaxValue). Disabling stops nothing here; it only blocks new automatic
            // animations.
            if (!animation.IsAnimating && animation.RunCount == int.MaxValue) {
              _ = animation.Start();
            }
          }
        }
      }
    }

    /// <summary>
    ///  This read-only property is true if the built-in default animation is running.
    /// </summary>
    public bool IsAnimating => _IsAnimating;

    /// <summary>
    /// Gets whether the <see cref="Diagram"/> is ticking (i.e. running an animation).
    /// </summary>
    public bool IsTicking => _IsTicking;

    /// <summary>
    /// <c>True</c> for an initial animation on a freshly loaded diagram.
    /// </summary>
    public bool IsInitial {
      get => _IsInitial;
      set => _IsInitial = value;
    }

    /// <summary>
    /// Duration of this animation in <see cref="TimeSpan"/>.
    /// Defaults to 600 milliseconds.
    /// </summary>
    public TimeSpan Duration {
      get => _Duration;
      set {
        // Durations under 1 millisecond are reported through Trace.RangeError.
        if (value.TotalMilliseconds < 1) {
          Trace.RangeError(value, ">= 1 millisecond", "Duration");
        }

        _Duration = value;
      }
    }

    /// <summary>
    /// Access to the default animation, which is the built-in one
    /// that occurs automatically upon transactions that cannot be undone/redone.
    /// </summary>
    public Animation DefaultAnimation => _DefaultAnimation;

    /// <summary>
    /// Returns the built-in Animation that is used to animate the `Link.RunningProgress` property.
    /// </summary>
    [Undocumented]
    public virtual Animation GetBundleAnimation() {
      return _BundleAnimation;
    }

    /// <summary>
    /// Gets all active animations.
    /// </summary>
    public IEnumerable<Animation> ActiveAnimations => _ActiveAnimations;

    /// <summary>
    /// Determines how the diagram should animate upon first being loaded.
    /// </summary>
    public AnimationStyle InitialAnimationStyle {
      get => _InitialAnimationStyle;
      set => _InitialAnimationStyle = value;
    }
  }

  /// <summary>
  /// Settings provided for the default animations with <see cref="AnimationManager"/>
  /// </summary>
  public class AnimationSettings {
    /// <summary>
    /// Duration of the animation. Defaults to 600ms (<see cref="TimeSpan.FromMilliseconds">TimeSpan.FromMiliseconds(600)</see>)
    /// <seealso cref="AnimationManager.Duration"/>
    /// </summary>
    public TimeSpan? Duration { get; set; }

    /// <summary>
    /// Delegate called when the animation is complete.
    /// </summary>
    public Action<Animation> Finished { get; set; }

    /// <summary>
    /// Easing function used by the animation.
    /// </summary>
    public EasingFunction Easing { get; set; }

    internal AnimationSettings Copy() {
      return new AnimationSettings {
         Duration = Duration,
         Finished = Finished,
         Easing = Easing
      };
    }
  }

  /// <summary>
  /// Describes a condition for triggering an animation of a certain <see cref="GraphObject">GraphObject</see> property.
  /// </summary>
  public class AnimationTrigger {

    internal GraphObject _TargetElement;

    private string _PropertyName;

    private TriggerStart _StartCondition;

    private AnimationSettings _AnimationSettings;

    /// <summary>
    /// Constructs a new animation trigger for certain <see cref="GraphObject"/> property.
    /// See also the navigtion summary on <see cref="AnimationTrigger">AnimationTrigger class</see>.
    /// </summary>
    /// <param name="propertyName">Name of the property to animate.</param>
    /// <param name="animationSettings">Animation settings, which contains information about animation duration time (in ms), easing function and the animation complete event handler function.</param>
    /// <param name="startCondition">Condtion that triggers this animation. Defaults to <see cref="TriggerStart.Immediate"/> when animation settings are given.</param>
    public AnimationTrigger(string propertyName, AnimationSettings animationSettings = null, TriggerStart? startCondition = null) {
      _PropertyName = propertyName;
      // Without settings the condition is the TriggerStart default. With settings and no explicit
      // condition it becomes Immediate.
      _StartCondition = startCondition ?? default;
      _AnimationSettings = null;
      if (animationSettings != null) {
        _AnimationSettings = animationSettings;
        if (!startCondition.HasValue) {
          _StartCondition = TriggerStart.Immediate;
        }
      }
    }

    /// <summary>
    /// Copies this animation trigger.
    /// </summary>
    public AnimationTrigger Copy() {
      // The settings object is copied, but its Finished and Easing delegates are shared with the
      // original.
      return new AnimationTrigger(_PropertyName) {
         _StartCondition = _StartCondition,
         _AnimationSettings = _AnimationSettings?.Copy()
      };
    }

    /// <summary>
    /// A string defining the property to be animated.
    /// </summary>
    public string PropertyName {
      get => _PropertyName;
      set => _PropertyName = value;
    }

    /// <summary>
    /// An object containing settings for this animation.
    /// </summary>
    public AnimationSettings AnimationSettings {
      get => _AnimationSettings;
      set => _AnimationSettings = value;
    }

    /// <summary>
    /// Behaviors that allow the AnimationSettings to override default values.
    /// </summary>
    internal void ApplySettings(Animation animation) {
      // Only values that are set override the animation's own; null settings leave it unchanged.
      var settings = _AnimationSettings;
      if (settings == null) {
        return;
      }

      if (settings.Duration.HasValue) {
        animation.Duration = settings.Duration;
      }

      if (settings.Finished != null) {
        animation.Finished = settings.Finished;
      }

      if (settings.Easing != null) {
        animation.Easing = settings.Easing;
      }
    }

    /// <summary>
    /// Condition that will trigger an animation for this property.
    /// </summary>
    public TriggerStart StartCondition {
      get => _StartCondition;
      set => _StartCondition = value;
    }
  }

  /// <summary>
  /// Represents an 'image to data' buffered data, height and width.
  /// </summary>
  public class ImageDataProperties {
    /// <summary>
    /// Size which the data needs to be buffered to while making the data-URI.
    /// </summary>
    public Size? Size { get; set; }

    /// <summary>
    /// 'Scale' to apply while making the data-URI.
    /// </summary>
    public double? Scale { get; set; }

    /// <summary>
    /// 'Max size' to apply while making the data-URI.
    /// </summary>
    public Size? MaxSize { get; set; }

    /// <summary>
    /// 'Position' to apply while making the data-URI.
    /// </summary>
    public Point? Position { get; set; }

    /// <summary>
    /// When taking the image, only render these parts.
    /// </summary>
    public IEnumerable<Part> Parts { get; set; }

    /// <summary>
    /// Background to use for the generated image.
    /// </summary>
    public string Background { get; set; }

    /// <summary>
    /// Whether to include any Diagram's Layer whose IsTemporary property is true.
    /// </summary>
    public bool ShowTemporary { get; set; }

    /// <summary>
    /// Whether to, for this call to <see cref="Diagram.MakeImageData"/>, temporarily set
    /// a diagram's <see cref="Diagram.Grid"/>.
    /// </summary>
    public bool? ShowGrid { get; set; }

    /// <summary>
    /// The padding in viewport coordinates to use around the generated image.
    /// </summary>
    public Margin Padding { get; set; } = (Margin)1;
  }

  /// <summary>
  /// Provides methods and properties related to <see cref="DraggingTool">DraggingTool</see>.
  /// </summary>
  public class DraggingInfo {
    /// <summary>
    /// Constructor for a Dragger.
    /// </summary>
    public DraggingInfo(Point pt = default) {
      Point = pt;
      Shifted = default;
    }

    /// <summary>
    /// Gets the current point.
    /// </summary>
    public Point Point { get; set; }

    internal Point Shifted { get; set; }
  }

  internal class DraggingNodeInfoPair {
    public Part Node { get; set; }
    public DraggingInfo Info { get; set; }
    public DraggingInfo GroupInfo { get; set; }

    public DraggingNodeInfoPair(Part node, DraggingInfo info, DraggingInfo groupinfo) {
      Node = node;
      Info = info;
      GroupInfo = groupinfo;
    }
  }

  /// <summary>
  /// Represents a re-arrangable and reusable container of settings for dragged parts.
  /// </summary>
  public class DraggingOptions {
    /// <summary>
    /// Constructor for an <see cref="DraggingOptions"/>..
    /// </summary>
    public DraggingOptions() {
      // The defaults live only in Reset, so construction and reset always agree.
      Reset();
    }

    /// <summary>
    /// Restores a DraggingOptions to its default values.
    /// </summary>
    internal void Reset() {
      IsGridSnapEnabled = false;
      IsGridSnapRealtime = true;
      // Cell size and origin default to NaN in both dimensions.
      GridSnapCellSize = new Size(double.NaN, double.NaN);
      GridSnapCellSpot = Spot.TopLeft;
      GridSnapOrigin = new Point(double.NaN, double.NaN);
      DragsLink = false;
      DragsTree = false;
      GroupsSnapMembers = false;
      GroupsAlwaysMove = true;
      DragsMembers = true;
    }

    /// <summary>
    /// Gets or sets whether <see cref="Part.Position">Part.Position</see>
    /// corners should be constrained to a grid or simply where the user drops the parts.
    /// </summary>
    public bool IsGridSnapEnabled { get; set; }

    /// <summary>
    /// Gets or sets whether dragged <see cref="Node">nodes</see> will be repositioned continuously at
    /// grid points during the drag or whether the positioning will wait to the end of the drag.
    /// </summary>
    public bool IsGridSnapRealtime { get; set; }

    /// <summary>
    /// Gets or sets the grid spacing for the snapping of parts.
    /// </summary>
    /// <value>Default value is NaN x NaN.</value>
    public Size GridSnapCellSize { get; set; }

    /// <summary>
    /// Gets or sets the grid spot for calculating the grid origin.
    /// </summary>
    /// <value>Default value is <see cref="Spot.TopLeft"/>.</value>
    public Spot GridSnapCellSpot { get; set; }

    /// <summary>
    /// Gets or sets the grid origin.
    /// </summary>
    /// <value>Default value is NaN x NaN.</value>
    public Point GridSnapOrigin { get; set; }

    /// <summary>
    /// Gets or sets whether <see cref="Link">relinkable links</see> are copied if them or both their ends are moved.
    /// </summary>
    public bool DragsLink { get; set; }

    /// <summary>
    /// Gets or sets whether dragging a <see cref="Node">node</see> also brings along all links deeper down the spanning tree.
    /// </summary>
    public bool DragsTree { get; set; }

    /// <summary>
    /// Gets or sets whether <see cref="Group">members of a group</see> are snapped to the grid when the group is dragged.
    /// </summary>
    public bool GroupsSnapMembers { get; set; }

    /// <summary>
    /// Gets or sets whether a <see cref="Group"/> will always conceptually move its member parts, ignoring any
    /// <see cref="Group.AddMembers(IEnumerable{Part}, bool)">Group.AddMembers()</see> mode that otherwise do not move the part.
    /// </summary>
    public bool GroupsAlwaysMove { get; set; }

    /// <summary>
    /// Gets or sets whether dragging a <see cref="Group">group</see> will also drag the <see cref="Group.GetMemberParts">member parts</see>.
    /// </summary>
    public bool DragsMembers { get; set; }
  }
}
