using System;
using System.Collections.Generic;
using System.Threading;
using Northwoods.Go.Models;

namespace Northwoods.Go.Tools {
  /// <summary>
  /// A ToolManager manages a collection of mouse-tools.
  /// </summary>
  /// <remarks>
  /// There is just one instance, obtainable as <see cref="Diagram.ToolManager"/>,
  /// and you should not need to create your own instance of this class.
  ///
  /// There are three stages to top-level mouse input processing, each with their own list of tools:
  /// <see cref="MouseDownTools"/>, <see cref="MouseMoveTools"/>, and <see cref="MouseUpTools"/>.
  /// <para>
  /// The tool to run is found by calling <see cref="Tool.CanStart"/> on each of the tools
  /// in the list for the current stage until one of them returns true.
  /// </para><para>
  /// The standard tools are installed by <see cref="InitializeStandardTools"/>.
  /// You can find, replace, or remove a tool by calling <see cref="FindTool"/>, <see cref="ReplaceTool"/>,
  /// or <see cref="ReplaceStandardTool"/>.
  /// </para>
  /// </remarks>
  public class ToolManager : Tool {

    /// <summary>
    /// The three lists start empty; nothing responds to mouse input until InitializeStandardTools
    /// or the caller adds tools.
    /// </summary>
    public ToolManager() : base() {
      this.Name = "ToolManager";
      this.MouseDownTools = new List<Tool>();
      this.MouseMoveTools = new List<Tool>();
      this.MouseUpTools = new List<Tool>();
    }

    /// <summary>
    /// Controls whether or not the mouse wheel zooms or scrolls when the user
    /// turns it without any modifier key being pressed.
    /// </summary>
    /// <remarks>
    /// The default value is <see cref="WheelMode.Scroll"/>.
    /// </remarks>
    public WheelMode MouseWheelBehavior {
      get => this._MouseWheelBehavior;
      set => this._MouseWheelBehavior = value; }
    private WheelMode _MouseWheelBehavior = WheelMode.Scroll;

    /// <summary>
    /// Controls what happens when multiple touches move ("pinch") or end ("release") over the diagram.
    /// </summary>
    /// <remarks>
    /// The default value is <see cref="GestureMode.Zoom"/>.
    /// </remarks>
    public GestureMode GestureBehavior {
      get => this._GestureBehavior;
      set => this._GestureBehavior = value; }
    private GestureMode _GestureBehavior = GestureMode.Zoom;

    /// <summary>
    /// Install the standard set of tools.
    /// </summary>
    /// <returns>The receiver, for convenience of installing your tools.</returns>
    public virtual ToolManager InitializeStandardTools() {
      // Each call appends when the name is not yet present, so the call order here becomes the
      // CanStart priority within each list. Calling this again replaces existing tools at the same
      // index and keeps that order.
      this.ReplaceStandardTool("Action", new ActionTool(), this.MouseDownTools);
      this.ReplaceStandardTool("Relinking", new RelinkingTool(), this.MouseDownTools);
      this.ReplaceStandardTool("LinkReshaping", new LinkReshapingTool(), this.MouseDownTools);
      this.ReplaceStandardTool("Rotating", new RotatingTool(), this.MouseDownTools);
      this.ReplaceStandardTool("Resizing", new ResizingTool(), this.MouseDownTools);
      this.ReplaceStandardTool("Linking", new LinkingTool(), this.MouseMoveTools);
      this.ReplaceStandardTool("Dragging", new DraggingTool(), this.MouseMoveTools);
      this.ReplaceStandardTool("DragSelecting", new DragSelectingTool(), this.MouseMoveTools);
      this.ReplaceStandardTool("Panning", new PanningTool(), this.MouseMoveTools);
      this.ReplaceStandardTool("ContextMenu", new ContextMenuTool(), this.MouseUpTools);
      this.ReplaceStandardTool("TextEditing", new TextEditingTool(), this.MouseUpTools);
      this.ReplaceStandardTool("ClickCreating", new ClickCreatingTool(), this.MouseUpTools);
      this.ReplaceStandardTool("ClickSelecting", new ClickSelectingTool(), this.MouseUpTools);
      return this;
    }

    /// <summary>
    /// Re-shows the current tooltip for the given part if it is still adorning it, or hides it otherwise.
    /// </summary>
    [Undocumented]
    public override void UpdateAdornments(Part? part) {
      var tooltip = this.CurrentToolTip;
      // Acts only when the tooltip is an Adornment recorded for this same part; any other tooltip
      // is left alone.
      if (tooltip is Adornment adornment && this._CurrentToolTipPart == part) {
        GraphObject? adorned = adornment.AdornedElement;
        // For a null part, the tooltip is re-shown only if it adorns no element. Otherwise it must
        // still adorn an element of the given part.
        if (part != null ? adorned!.Part == part : adorned == null) {
          // Re-showing also re-positions the tooltip and restarts its duration timer.
          this.ShowToolTip(tooltip, adorned);
          return;
        }
        this.HideToolTip();
      }
    }

    #region Hover and hold delays

    /// <summary>
    /// Gets or sets how long the mouse must stay still, when this tool is not active,
    /// before <see cref="DoWaitAfter"/> is called.
    /// </summary>
    /// <remarks>
    /// If the mouse hasn't moved far enough after hovering this time,
    /// the tool's <see cref="DoMouseHover"/> and <see cref="DoToolTip"/>
    /// methods are called.
    ///
    /// See also <seealso cref="HoldDelay"/>.
    /// The default value is 850 milliseconds.
    /// </remarks>
    public TimeSpan HoverDelay { get => _HoverDelay; set => _HoverDelay = value; }
    /// <summary>
    /// Used by StandardMouseActivity while this manager is inactive, which is the plain hover case.
    /// </summary>
    private TimeSpan _HoverDelay = TimeSpan.FromMilliseconds(850);  // in milliseconds

    /// <summary>
    /// Gets or sets how long the mouse must stay still, when this tool is active,
    /// before <see cref="DoWaitAfter"/> is called.
    /// </summary>
    /// <remarks>
    /// If the mouse hasn't moved far enough after holding this time,
    /// the tool's <see cref="DoMouseHover"/> method is called.
    ///
    /// The default value is 850 milliseconds.
    /// </remarks>
    public TimeSpan HoldDelay { get => _HoldDelay; set => _HoldDelay = value; }
    /// <summary>
    /// Used by StandardMouseActivity and DoMouseDown while this manager is active, that is, while a
    /// button is held without any tool having started.
    /// </summary>
    private TimeSpan _HoldDelay = TimeSpan.FromMilliseconds(850);  // in milliseconds
    
    #endregion

    #region Mouse-Move stopping distance

    /// <summary>
    /// Gets or sets the size that the mouse must move before
    /// mouse movement is considered a drag.
    /// </summary>
    /// <remarks>
    /// The default value is 2 by 2.
    /// </remarks>
    public Size DragSize { get => _DragSize; set => _DragSize = value; }
    /// <summary>
    /// Small on purpose, so ordinary hand jitter does not count as movement.
    /// </summary>
    private Size _DragSize = new Size(2, 2);  // device independent pixels
    #endregion

    #region ToolTips

    /// <summary>
    /// Gets or sets the duration for showing the "tool-tip".
    /// After this length of time, <see cref="HideToolTip"/> is called.
    ///
    /// The default value is 5 seconds.
    /// </summary>
    public TimeSpan ToolTipDuration { get => _ToolTipDuration; set => _ToolTipDuration = value; }
    private TimeSpan _ToolTipDuration = TimeSpan.FromSeconds(5);
    #endregion

    #region Standard Tools

    #region MouseDown standard tools

    /// <summary>
    /// Gets or sets the standard tool named "Action" in the <see cref="MouseDownTools"/>.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="ActionTool"/>.
    /// </value>
    public ActionTool ActionTool {
      get => (this.FindTool("Action") as ActionTool);
      set => this.ReplaceStandardTool("Action", value, this.MouseDownTools); }

    /// <summary>
    /// Gets or sets the tool responsible for redirecting an existing link by dragging one of its end points.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="RelinkingTool"/>.
    /// </value>
    public RelinkingTool RelinkingTool {
      get => (this.FindTool("Relinking") as RelinkingTool);
      set => this.ReplaceStandardTool("Relinking", value, this.MouseDownTools); }

    /// <summary>
    /// Gets or sets the tool responsible for reshaping a link by dragging one of its handles.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="LinkReshapingTool"/>.
    /// </value>
    public LinkReshapingTool LinkReshapingTool {
      get => (this.FindTool("LinkReshaping") as LinkReshapingTool);
      set => this.ReplaceStandardTool("LinkReshaping", value, this.MouseDownTools); }

    /// <summary>
    /// Gets or sets the tool responsible for resizing an object by dragging one of its adornment handles.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="ResizingTool"/>.
    /// </value>
    public ResizingTool ResizingTool {
      get => (this.FindTool("Resizing") as ResizingTool);
      set => this.ReplaceStandardTool("Resizing", value, this.MouseDownTools); }

    /// <summary>
    /// Gets or sets the tool responsible for rotating an object by dragging one of its rotation handles.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="RotatingTool"/>.
    /// </value>
    public RotatingTool RotatingTool {
      get => (this.FindTool("Rotating") as RotatingTool);
      set => this.ReplaceStandardTool("Rotating", value, this.MouseDownTools); }
    #endregion

    #region MouseMove standard tools

    /// <summary>
    /// Gets or sets the <see cref="Tool"/> responsible for drawing a new <see cref="Link"/> by dragging.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="LinkingTool"/>.
    /// </value>
    public LinkingTool LinkingTool {
      get => (this.FindTool("Linking") as LinkingTool);
      set => this.ReplaceStandardTool("Linking", value, this.MouseMoveTools); }

    /// <summary>
    /// Gets or sets the tool responsible for moving selected <see cref="Part"/>s by dragging.
    /// </summary>
    /// <value>
    /// The default value is a <see cref="DraggingTool"/>.
    /// </value>
    public DraggingTool DraggingTool {
      get => (this.FindTool("Dragging") as DraggingTool);
      set => this.ReplaceStandardTool("Dragging", value, this.MouseMoveTools); }

    /// <summary>
    /// Gets or sets the tool responsible for selecting <see cref="Part"/>s by dragging a rectangular area around them.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="DragSelectingTool"/>.
    /// </value>
    public DragSelectingTool DragSelectingTool {
      get => (this.FindTool("DragSelecting") as DragSelectingTool);
      set => this.ReplaceStandardTool("DragSelecting", value, this.MouseMoveTools); }

    /// <summary>
    /// Gets or sets the tool responsible for scrolling the <see cref="Diagram"/> by dragging the mouse.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="PanningTool"/>.
    /// </value>
    public PanningTool PanningTool {
      get => (this.FindTool("Panning") as PanningTool);
      set => this.ReplaceStandardTool("Panning", value, this.MouseMoveTools); }
    #endregion

    #region MouseUp standard Tool

    /// <summary>
    /// Gets or sets the tool responsible for displaying a context menu.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="ContextMenuTool"/>.
    /// </value>
    public ContextMenuTool ContextMenuTool {
      get => (this.FindTool("ContextMenu") as ContextMenuTool);
      set => this.ReplaceStandardTool("ContextMenu", value, this.MouseUpTools); }

    /// <summary>
    /// Gets or sets the tool responsible for editing text in place.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="TextEditingTool"/>.
    /// </value>
    public TextEditingTool TextEditingTool {
      get => (this.FindTool("TextEditing") as TextEditingTool);
      set => this.ReplaceStandardTool("TextEditing", value, this.MouseUpTools); }

    /// <summary>
    /// Gets or sets the tool responsible for creating parts in response to a mouse click.
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="ClickCreatingTool"/>.
    /// </value>
    public ClickCreatingTool ClickCreatingTool {
      get => (this.FindTool("ClickCreating") as ClickCreatingTool);
      set => this.ReplaceStandardTool("ClickCreating", value, this.MouseUpTools); }

    /// <summary>
    /// Gets or sets the <see cref="Tool"/> responsible for selecting 
    /// <see cref="Part"/>s by clicking, the last of the <see cref="MouseUpTools"/>. 
    /// </summary>
    /// <value>
    /// The default value is a standard <see cref="ClickSelectingTool"/>.
    /// </value>
    public ClickSelectingTool ClickSelectingTool {
      get => (this.FindTool("ClickSelecting") as ClickSelectingTool);
      set => this.ReplaceStandardTool("ClickSelecting", value, this.MouseUpTools); }
    #endregion
    #endregion
    #region Standard tool lists

    /// <summary>
    /// Gets or sets the <see cref="IList{T}"/> containing all tools that can respond to a mouse-down event.
    /// </summary>
    /// <value>
    /// The default value is a <see cref="List{T}"/> of <see cref="Tool"/>s whose <see cref="Tool.Name"/>s are "Action", "Relinking", "LinkReshaping", "Rotating", and "Resizing".
    /// </value>
    public IList<Tool> MouseDownTools { get; internal set; }

    /// <summary>
    /// Gets or sets the <see cref="IList{T}"/> containing all tools that can respond to a mouse-move event.
    /// </summary>
    /// <value>
    /// The default value is a <see cref="List{T}"/> of <see cref="Tool"/>s whose <see cref="Tool.Name"/>s are "Linking", "Dragging", "DragSelecting", and "Panning".
    /// </value>
    public IList<Tool> MouseMoveTools { get; internal set; }

    /// <summary>
    /// Gets or sets the <see cref="IList{T}"/> containing all tools that can respond to a mouse-up event.
    /// </summary>
    /// <value>
    /// The default value is a <see cref="List{T}"/> of <see cref="Tool"/>s whose <see cref="Tool.Name"/>s are "ContextMenu", "TextEditing", "ClickCreating", and "ClickSelecting".
    /// </value>
    public IList<Tool> MouseUpTools { get; internal set; }
    #endregion

    #region Handling Mouse Events

    /// <summary>
    /// Handle the mouse-down event, dispatching to tools in the <see cref="MouseDownTools"/> collection.
    /// </summary>
    public override void DoMouseDown() {
      Diagram diagram = this.Diagram;
      InputEvent evt = diagram.LastInput;
      // Take over all bubbling touch events
      if (evt.IsTouchEvent && this.GestureBehavior == GestureMode.Cancel) {
        evt.Bubbles = false;
      }
      // Check for multi-touch before a "touch hold".
      if (evt.IsMultiTouch) {
        this.CancelWaitAfter();
        if (this.GestureBehavior == GestureMode.None) {
          // GestureMode.None hands the gesture back to the host by letting the event bubble. No
          // tool runs.
          evt.Bubbles = true;
          return;
        } else if (this.GestureBehavior == GestureMode.Cancel) {
          // return without performing default tool behavior and without bubbling.
          return;
        } else {
          // GestureMode.Zoom: 
          if (diagram.CurrentTool.CanStartMultiTouch()) {
            // If the current tool cannot handle multi-touch, this falls through to the normal
            // mouse-down dispatch below.
            diagram.CurrentTool.StandardPinchZoomStart();
            return;
          }
        }
      }
      UndoManager um = diagram.UndoManager;
      // This only reports the problem; dispatch continues regardless.
      if (um.ChecksTransactionLevel && um.TransactionLevel != 0)
        Trace.Debug("WARNING: In ToolManager.DoMouseDown: UndoManager.TransactionLevel is not zero");
      int num = this.MouseDownTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseDownTools[i];
        // The Diagram is assigned before CanStart, so a tool shared or replaced later still tests
        // against this diagram.
        tool.Diagram = this.Diagram;
        if (tool.CanStart()) {
          diagram.DoFocus();
          diagram.CurrentTool = tool;
          // The assignment to CurrentTool may not take. Either way the search stops at the first
          // tool that could start, and later tools are never asked.
          if (diagram.CurrentTool == tool) {
            // Skips DoActivate for a tool that is already active, so activation side effects are
            // not repeated.
            if (!tool.IsActive)
              tool.DoActivate();
            tool.DoMouseDown();
          }
          return;
        }
      }
      // a middle-button click toggles the mouse wheel behavior
      if (diagram.LastInput.Button == 1) {
        if (this.MouseWheelBehavior == WheelMode.Scroll)
          this.MouseWheelBehavior = WheelMode.Zoom;
        else if (this.MouseWheelBehavior == WheelMode.Zoom)
          this.MouseWheelBehavior = WheelMode.Scroll;
      }
      // Activating the manager itself is what lets DoMouseMove and DoMouseUp consult their tool
      // lists. The hold wait starts from this mouse-down.
      this.DoActivate();
      this.StandardWaitAfter(this.HoldDelay, evt);
    }

    /// <summary>
    /// Handle the mouse-move event.
    /// </summary>
    /// <remarks>
    /// If this tool is still active since the mouse-down, it cycles through
    /// the <see cref="MouseMoveTools"/> to find one that can start.
    /// Otherwise this mouse-move event is handled as a possible start of a mouse-hover.
    /// </remarks>
    public override void DoMouseMove() {
      Diagram diagram = this.Diagram;
      InputEvent evt = diagram.LastInput;
      // Unlike DoMouseDown, this neither cancels the wait nor clears Bubbles for
      // GestureMode.Cancel.
      if (evt.IsMultiTouch) {
        if (this.GestureBehavior == GestureMode.None) {
          evt.Bubbles = true;
          return;
        } else if (this.GestureBehavior == GestureMode.Cancel) {
          // return without performing default tool behavior and without bubbling.
          return;
        } else {
          // GestureMode.Zoom: 
          if (diagram.CurrentTool.CanStartMultiTouch()) {
            diagram.CurrentTool.StandardPinchZoomMove();
            return;
          }
        }
      }
      // Move tools are tried only between a mouse-down that started no tool and the matching
      // mouse-up. Otherwise the move is treated as hovering.
      if (this.IsActive) {  // if we have remained active since this tool was last activated
        int num = this.MouseMoveTools.Count;
        for (int i = 0; i < num; i++) {
          Tool tool = this.MouseMoveTools[i];
          tool.Diagram = this.Diagram;
          if (tool.CanStart()) {
            diagram.DoFocus();
            diagram.CurrentTool = tool;
            if (diagram.CurrentTool == tool) {
              if (!tool.IsActive) tool.DoActivate();
              tool.DoMouseMove();
            }
            return;
          }
        }
      }
      // Reached when the manager is inactive or no mouse-move tool could start.
      this.StandardMouseActivity(diagram);
    }

    /// <summary>
    /// Hover/hold tracking: mouse-over handling always runs, but the wait restarts only once the
    /// pointer has moved beyond DragSize. The delay is HoldDelay while active and HoverDelay
    /// otherwise.
    /// </summary>
    internal void StandardMouseActivity(Diagram diagram) {
      // call this here before checking the mouse dragging so that tool tips can work if the mouse moves a little
      this.StandardMouseOver();
      if (this.IsBeyondDragSize()) {
        this.StandardWaitAfter((this.IsActive ? this.HoldDelay : this.HoverDelay), diagram.LastInput);
      }
    }

    /// <summary>
    /// Hides the tooltip whenever the element under the pointer changes. The exception is moving
    /// onto the tooltip Adornment itself or something inside it, so users can point at a tooltip
    /// without it vanishing.
    /// </summary>
    internal override void DoCurrentElementChanged(GraphObject? prev, GraphObject? curr) {
      var tooltip = this.CurrentToolTip;
      if (tooltip == null) return;
      if (curr != null && tooltip is Adornment adornment) {
        if (curr == adornment || curr.IsContainedBy(adornment)) return;
      }
      this.HideToolTip();
    }

    /// <summary>
    /// Called when the mouse has stayed still for the hover or hold delay.
    /// This calls <see cref="DoMouseHover"/> and, if not active, <see cref="DoToolTip"/>.
    /// </summary>
    /// <param name="ievent">The Northwoods.Go.InputEvent.</param>
    /// <remarks>
    /// For an unhandled touch hold this simulates a right-button mouse-up.
    /// </remarks>
    public override void DoWaitAfter(InputEvent ievent) {
      Diagram diagram = this.Diagram;
      // Without a canvas there is nothing to hover over, and a touch hold is not turned into a
      // mouse-up either.
      if (diagram._Canvas == null) return;
      this.DoMouseHover();
      // Tooltips are considered only for hover, never while a button is held.
      if (!this.IsActive) {
        this.DoToolTip();
      }
      // Reads the Handled flag that DoMouseHover may have just set. An unhandled touch hold is
      // replayed as a right-button (2) mouse-up with TapHeld set, so the mouse-up tools, such as
      // the context menu tool, can respond.
      if (ievent.IsTouchEvent && !diagram.LastInput.Handled) {
        diagram.LastInput = new InputEvent(ievent) {
          Button = 2,
          Buttons = 2
        };
        diagram.TapHeld = true;
        diagram.DoMouseUp();
        return;
      }
    }

    /// <summary>
    /// This performs the mouse-hover or mouse-hold behavior.
    /// </summary>
    /// <remarks>
    /// This calls the MouseHover (or MouseHold, when active) handlers of the element at the mouse point
    /// and its containing panels, until one handles the event,
    /// or else of the <see cref="Diagram"/> when there is no element there.
    /// </remarks>
    public virtual void DoMouseHover() {
      Diagram diagram = this.Diagram;

      InputEvent evt = diagram.LastInput;
      // The found element is stored on the event, so DoToolTip for the same event reuses it
      // instead of searching again.
      if (evt.TargetElement == null) {
        evt.TargetElement = diagram.FindElementAt(evt.DocumentPoint, null, null);
      }
      GraphObject? obj = evt.TargetElement;
      if (obj != null) {
        // Handled is cleared so that the first handler setting it stops the walk up the containing
        // panels.
        evt.Handled = false;
        while (obj != null) {
          // MouseHold is used while a button is held, which is when the manager is active;
          // MouseHover is used otherwise.
          Action<InputEvent, GraphObject>? act = this.IsActive ? obj.MouseHold : obj.MouseHover;
          if (act != null) {
            act(evt, obj);
            if (evt.Handled) break;
          }
          obj = obj.Panel;
        }
      } else {
        // The diagram handler runs only when no element is under the pointer. It does not run when
        // elements exist but none handled the event.
        Action<InputEvent>? act = this.IsActive ? diagram.MouseHold : diagram.MouseHover;
        if (act != null) {
          act(evt);
        }
      }
    }

    /// <summary>
    /// Finds a ToolTip for the element at the mouse point, or for the diagram, and shows it, or else hides the current one.
    /// </summary>
    public virtual void DoToolTip() {
      Diagram diagram = this.Diagram;
      InputEvent evt = diagram.LastInput;
      if (evt.TargetElement == null) {
        evt.TargetElement = diagram.FindElementAt(evt.DocumentPoint, null, null); }
      GraphObject? obj = evt.TargetElement;
      if (obj != null) {
        // if the target object is part of the ToolTip, quit the search
        Adornment? tooltip = this.CurrentToolTip as Adornment;
        // Pointing at the current tooltip leaves it as is, without re-showing it or restarting its
        // timer.
        if (tooltip != null && (obj == tooltip || obj.IsContainedBy(tooltip))) {
          return;
        }
        // look for an element with a ToolTip all the way to the top
        while (obj != null) {
          IShowHidable? istooltip = obj.ToolTip;
          if (istooltip != null) {
            this.ShowToolTip(istooltip, obj);
            return;  // success
          }

          obj = obj.Panel;
        }
      } else {
        IShowHidable? diagramtooltip = diagram.ToolTip;
        if (diagramtooltip != null) {
          this.ShowToolTip(diagramtooltip, null);
          return;  // success
        }
      }
      // Reached when neither the element chain nor the diagram has a tooltip.
      this.HideToolTip();
    }

    /// <summary>
    /// Call this with a non-null argument to show some ToolTip, or with a null argument to hide the current one.
    /// </summary>
    /// <remarks>
    /// You may want to modify <see cref="Adornment.Position"/> after
    /// calling the base method, since we show the tooltip just under the mouse position.
    /// </remarks>
    public virtual void ShowToolTip(IShowHidable tooltip, GraphObject? obj) {
      Diagram diagram = this.Diagram;
      // A different tooltip replaces the old one, which is hidden first. Showing the same one
      // again skips the hide and only re-shows, re-positions and restarts the timer.
      if (tooltip != this.CurrentToolTip) {
        this.HideToolTip();
      }
      if (tooltip != null) {
        tooltip.Show(obj, diagram, this);
        if (tooltip is Adornment adornment) {
          // Positioned after Show; only Adornment tooltips are positioned here.
          this.PositionToolTip(adornment, obj);
        }
      }
      // Assigned after showing; the setter also records the adorned part that UpdateAdornments
      // compares against.
      this.CurrentToolTip = tooltip;
      // Every show restarts the timer with the full ToolTipDuration.
      this.ExtendToolTip(this.ToolTipDuration);
    }

    /// <summary>
    /// Extend the currently showing tool tip for the specified amount of time.
    /// If the <paramref name="duration"/> is null, three seconds are used.
    /// A duration that is not positive just cancels any timer.
    /// When the timer runs out, <see cref="HideToolTip"/> is called.
    /// </summary>
    /// <param name="duration"><see cref="TimeSpan"/> to extend the current tooltip.</param>
    [Undocumented]
    public void ExtendToolTip(TimeSpan? duration = null) {
      // Without a current tooltip, any running timer is left untouched.
      if (this.CurrentToolTip == null) return;
      if (this._ToolTipCTS != null) {
        Util.ClearTimeout(this._ToolTipCTS);
        this._ToolTipCTS = null;
      }
      // A null duration means 3 seconds. Zero or negative only cancels the timer, so the tooltip
      // stays until something else hides it.
      var dt = duration ?? TimeSpan.FromSeconds(3);
      if (dt > TimeSpan.Zero) {
        this._ToolTipCTS = Util.SetTimeout(() => HideToolTip(), dt, Diagram);
      }
    }

    /// <summary>
    /// Determines where to show a ToolTip.
    /// </summary>
    /// <param name="tooltip"></param>
    /// <param name="obj"></param>
    /// <remarks>
    /// By default this just shows the tool-tip just under the current mouse point in <see cref="Adornment.Position"/>.
    /// </remarks>
    public virtual void PositionToolTip(Adornment tooltip, GraphObject? obj) {
      // A tooltip with a placeholder is left where it is placed.
      if (tooltip.HasPlaceholder()) return;
      Diagram diagram = this.Diagram;
      Point pos = diagram.LastInput.DocumentPoint;
      Rect bnd = tooltip.MeasuredBounds;
      Rect vbounds = diagram.ViewportBounds;

      if (diagram.LastInput.IsTouchEvent) {
        // For touch, the tooltip shifts left by its own width so the finger does not cover it.
        pos.X -= bnd.Width;
      }

      // don't extend past right side of viewport
      if (pos.X + bnd.Width > vbounds.Right) pos.X -= bnd.Width + 5 / diagram.Scale;
      // The left clamp runs after the right-side flip, so a tooltip wider than the viewport is
      // pinned to the left edge.
      if (pos.X < vbounds.X) pos.X = vbounds.X;

      // put tool tip under the mouse, if possible
      if (pos.Y + 20 / diagram.Scale + bnd.Height > vbounds.Bottom) {
        // unless that's too low
        pos.Y -= bnd.Height + 5 / diagram.Scale;
      } else {
        // if it fits, put it just slightly away from the mouse position
        pos.Y += 20 / diagram.Scale;
      }
      // The top clamp runs last, so a tooltip taller than the viewport is pinned to the top.
      if (pos.Y < vbounds.Y) pos.Y = vbounds.Y;

      tooltip.Position = pos;
    }

    /// <summary>
    /// Hides the current ToolTip; also called when the <see cref="ShowToolTip"/> timer has expired.
    /// </summary>
    /// <remarks>
    /// This cancels any timer, hides the tooltip, and sets <see cref="CurrentToolTip"/> to <c>null</c>.
    /// </remarks>
    public virtual void HideToolTip() {
      // The timer is cleared even when no tooltip is current.
      if (this._ToolTipCTS != null) {
        Util.ClearTimeout(this._ToolTipCTS);
        this._ToolTipCTS = null;
      }
      var tooltip = this.CurrentToolTip;
      if (tooltip == null) return;
      // Hidden before CurrentToolTip is cleared, which also clears the recorded adorned part.
      tooltip.Hide(this.Diagram, this);
      this.CurrentToolTip = null;
    }

    /// <summary>
    /// Gets the object currently being used as a ToolTip.
    /// </summary>
    /// <remarks>
    /// Show one or hide one by calling <see cref="ShowToolTip"/>.
    /// </remarks>
    public IShowHidable? CurrentToolTip {
      get => this._CurrentToolTip;
      internal set {
        this._CurrentToolTip = value;
        // The part is recorded only for Adornment tooltips; for any other kind it is null.
        this._CurrentToolTipPart = (value != null && value is Adornment adornment) ? adornment.AdornedPart : null;
      }
    }

    /// <summary>
    /// Handle the mouse-up event, dispatching to tools in the MouseUpTools collection.
    /// </summary>
    public override void DoMouseUp() {
      // Releasing the button always cancels a pending hover/hold wait, so DoWaitAfter cannot fire
      // for a finished press.
      this.CancelWaitAfter();
      Diagram diagram = this.Diagram;
      // If a mouse-down or mouse-move tool took over, or the manager was deactivated, mouse-up
      // tools are not consulted.
      if (this.IsActive) {  // if we have remained active since this tool was last activated
        int num = this.MouseUpTools.Count;
        for (int i = 0; i < num; i++) {
          Tool tool = this.MouseUpTools[i];
          tool.Diagram = this.Diagram;
          if (tool.CanStart()) {
            diagram.DoFocus();
            diagram.CurrentTool = tool;
            if (diagram.CurrentTool == tool) {
              if (!tool.IsActive) tool.DoActivate();
              tool.DoMouseUp();
            }
            return;
          }
        }
      }
      // Deactivating ends the press. Following moves are then handled as hover and do not start
      // mouse-move tools.
      diagram.DoFocus();
      this.DoDeactivate();
    }

    /// <summary>
    /// Handle the mouse-wheel event by calling <see cref="Tool.StandardMouseWheel"/>.
    /// </summary>
    public override void DoMouseWheel() {
      this.StandardMouseWheel();
    }
    
    /// <summary>
    /// Handle the key-down event.
    /// </summary>
    /// <remarks>
    /// This just calls the diagram's CommandHandler's DoKeyDown.
    /// </remarks>
    public override void DoKeyDown() {
      Diagram diagram = this.Diagram;
      // Keys are ignored when the diagram has no CommandHandler.
      if (diagram.CommandHandler != null)
        diagram.CommandHandler.DoKeyDown();
    }

    /// <summary>
    /// Handle the key-up event.
    /// </summary>
    /// <remarks>
    /// This just calls the diagram's CommandHandler's DoKeyUp.
    /// </remarks>
    public override void DoKeyUp() {
      Diagram diagram = this.Diagram;
      if (diagram.CommandHandler != null)
        diagram.CommandHandler.DoKeyUp();
    }
    #endregion

    /// <summary>
    /// Find a Tool by name, returning <c>null</c> if not found.
    /// </summary>
    /// <remarks>
    /// There should be at most one tool that has the given name since its value
    /// is assigned to <see cref="Tool.Name"/>.
    /// </remarks>
    public virtual Tool? FindTool(string name) {
      // Lists are searched in order: down, then move, then up. With duplicate names, the first
      // match wins.
      int num = this.MouseDownTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseDownTools[i];
        if (tool.Name == name) return tool;
      }
      num = this.MouseMoveTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseMoveTools[i];
        if (tool.Name == name) return tool;
      }
      num = this.MouseUpTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseUpTools[i];
        if (tool.Name == name) return tool;
      }
      return null;
    }

    /// <summary>
    /// Replace a tool with the same name in one of the three tool collections and
    /// return the old value.  If no tool with the same name is found, return <c>null</c>.
    /// </summary>
    public virtual Tool? ReplaceTool(string name, Tool? newtool) {
      // The diagram is assigned to the new tool even when no tool with this name exists and
      // nothing is installed.
      if (newtool != null) newtool.Diagram = this.Diagram;

      int num = this.MouseDownTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseDownTools[i];
        if (tool.Name == name) {
          if (newtool != null) {
            // The tool is replaced at the same index, so its CanStart priority is kept.
            this.MouseDownTools[i] = newtool;
          } else {
            // Safe to remove inside the loop only because the method returns immediately after.
            this.MouseDownTools.RemoveAt(i);
          }
          // Only the first match is replaced or removed.
          return tool;
        }
      }
      num = this.MouseMoveTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseMoveTools[i];
        if (tool.Name == name) {
          if (newtool != null) {
            this.MouseMoveTools[i] = newtool;
          } else {
            this.MouseMoveTools.RemoveAt(i);
          }
          return tool;
        }
      }
      num = this.MouseUpTools.Count;
      for (int i = 0; i < num; i++) {
        Tool tool = this.MouseUpTools[i];
        if (tool.Name == name) {
          if (newtool != null) {
            this.MouseUpTools[i] = newtool;
          } else {
            this.MouseUpTools.RemoveAt(i);
          }
          return tool;
        }
      }
      return null;
    }

    /// <summary>
    /// Replace or install a standard tool into the named list.
    /// </summary>
    /// <remarks>If <c>null</c>, the tool is removed from the list.</remarks>
    [Undocumented]
    public void ReplaceStandardTool(string name, Tool? newtool, IList<Tool> list) {
      if (newtool != null) {
        // The Name is forced to the given name, so FindTool and the standard tool properties can
        // find it later.
        newtool.Name = name;
        newtool.Diagram = this.Diagram;
      }
      // An existing tool is replaced in whichever list holds it, not necessarily the given list.
      // The list is used only when adding a new tool.
      if (this.FindTool(name) != null) {
        this.ReplaceTool(name, newtool);
      } else {
        // A null tool with no existing match does nothing.
        if (newtool != null) list.Add(newtool);
      }
    }

    private Part? _CurrentToolTipPart = null;
    private IShowHidable? _CurrentToolTip = null;
    CancellationTokenSource? _ToolTipCTS = null;

    /// <summary>
    /// Cancel the current operation or tool.
    /// </summary>
    /// <remarks>
    /// In addition to the <see cref="ToolManager"/>'s
    /// performing a <see cref="Tool.DoCancel"/>, it also
    /// cancels any drag in progress from a source <see cref="DraggingTool"/>.
    /// </remarks>
    [Undocumented]
    public override void DoCancel() {
      var source = DraggingTool._Source;
      // Any drag in progress from another DraggingTool source is cancelled before this manager's
      // own cancel.
      if (source != null) source.DoCancel();
      base.DoCancel();
    }
  }
}
