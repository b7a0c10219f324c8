using System;
using System.Collections.Generic;

#nullable disable

namespace Northwoods.Go.Tools;

/// <summary>
/// Describes one default button. Visible may be null.
/// </summary>
internal class ContextMenuButtonInfo
{
  /// <summary>
  /// Construct a new <see cref="ContextMenuButtonInfo" /> with the specified values.
  /// </summary>
  /// <param name="text"></param>
  /// <param name="command"></param>
  /// <param name="visible"></param> 
  public ContextMenuButtonInfo(string text, Action<Diagram> command, Predicate<Diagram> visible = null)
  {
    Text = text;
    Command = command;
    Visible = visible;
  }

  /// <summary>
  /// Button label.
  /// </summary>
  public string Text;

  /// <summary>
  /// Executed when button is clicked.
  /// </summary>
  public Action<Diagram> Command;

  /// <summary>
  /// Determines if the button is visible.
  /// <see cref="Diagram" /> is the current diagram.
  /// </summary>
  public Predicate<Diagram> Visible;
}

/// <summary>
/// A tool for showing a context menu appropriate for what is at the mouse point, normally shown with a right mouse button click with no drag.
/// </summary>
/// <remarks>
/// When in operation, this tool will show any context menu that has been assigned
/// to the <see cref="GraphObject" /> at the mouse point or to one of its containing panels,
/// or the diagram's own context menu when the click is not on any element.
/// For touch input, if no element declares a context menu, the
/// <see cref="ContextMenuTool.DefaultTouchContextMenu" /> is used when it is not <c>null</c>.
/// </remarks>
/// <category>Tool</category>
public class ContextMenuTool : Tool
{
  public ContextMenuTool()
  {
    Name = "ContextMenu";
    _ToolStopper = StopTool;
  }

  #region Properties

  private IShowHidable _CurrentContextMenu;

  /// <summary>
  /// Gets or sets the <see cref="IShowHidable" />, typically an <see cref="Adornment" />, that is currently holding the context menu.
  /// </summary>
  public IShowHidable CurrentContextMenu
  {
    get => _CurrentContextMenu;
    set
    {
      _CurrentContextMenu = value;
      // The adorned part is kept in step with the menu and is null whenever the menu is not an
      // Adornment.
      _CurrentContextMenuPart = (value as Adornment)?.AdornedPart;
    }
  }

  private Part _CurrentContextMenuPart;

  /// <summary>
  /// This field is static, so the default touch menu and its setup flag are shared by every
  /// ContextMenuTool.
  /// </summary>
  private static IShowHidable _DefaultTouchContextMenu;

  /// <summary>
  /// Gets or sets a context menu that will be shown for touch input when an empty area of the Diagram
  /// or a diagram element with no context menu is pressed.
  /// </summary>
  /// <remarks>
  /// May be set to <c>null</c> to disable any default context menu.
  /// </remarks>
  public IShowHidable DefaultTouchContextMenu
  {
    get
    {
      if (!_DefaultContextMenuSetup && _DefaultTouchContextMenu == null)
        CreateDefaultContextMenu();

      return _DefaultTouchContextMenu;
    }
    set
    {
      // Setting null marks setup as done, so the getter never lazily creates a default menu
      // afterwards.
      if (value == null)
        _DefaultContextMenuSetup = true;

      _DefaultTouchContextMenu = value;
    }
  }

  private GraphObject _CurrentElement;

  /// <summary>
  /// The element that was found by searching elements at the current mouse point.
  /// </summary>
  public GraphObject CurrentElement
  {
    get => _CurrentElement;
    set
    {
      _CurrentElement = value;
    }
  }

  #endregion

  private void CreateDefaultContextMenu()
  {
    new Adornment();

    _ToolStopper = StopTool;

    if (_DefaultContextMenuSetup)
      return;

    _DefaultContextMenuSetup = true;
  }

  internal static bool PreventDefault(object e) => false;

  /// <summary>
  /// Determine whether this tool should start, when it is not the current tool and
  /// we need to know we need to show something.
  /// </summary>
  public override bool CanStart()
  {
    if (!IsEnabled)
      return false;

    // Starting requires no drag beyond drag size, the right button, and not a double click.
    if (IsBeyondDragSize())
      return false;

    if (!Diagram.LastInput.Right)
      return false;

    if (Diagram.LastInput.ClickCount > 1)
      return false;

    // && binds tighter than ||, so touch input with a default menu starts even where no element
    // has a menu. The field is read directly, so no lazy creation happens here.
    if (Diagram.LastInput.IsTouchEvent && _DefaultTouchContextMenu != null || FindElementWithContextMenu() != null)
      return true;

    return false;
  }

  [Undocumented]
  public override void DoStart()
  {
    // This records the press point, not the release point; the Paste button pastes there.
    _MouseDownPoint = Diagram.FirstInput.DocumentPoint;
  }

  [Undocumented]
  public override void DoStop()
  {
    HideContextMenu();
    CurrentElement = null;
    // Cleared so that a stop during OpenMenu cannot block later openings.
    _IsOpening = false;
  }

  public virtual IHasContextMenu FindElementWithContextMenu(IHasContextMenu obj = null)
  {
    var diagram = Diagram;
    InputEvent e = diagram.LastInput;

    GraphObject currentElement = null;

    // Passing the diagram skips hit-testing, so only the diagram's own menu can be returned.
    if (obj is not Northwoods.Go.Diagram)
    {
      if (obj is GraphObject graphObject)
      {
        currentElement = graphObject;
      }
      else
      {
        // Elements in temporary layers are ignored by the hit test.
        currentElement = diagram.FindElementAt<GraphObject>(e.DocumentPoint, pred: x => !x.Layer.IsTemporary);

      }
    }

    if (currentElement != null)
    {
      // walk up the visual tree to find an object with a ContextMenu
      for (GraphObject target = currentElement; target != null; target = target.Panel)
        if (target.ContextMenu != null)
          return target;

      // For touch with a default menu, the part is returned even without a menu of its own, and
      // OpenMenu then falls back to the default menu.
      if (diagram.LastInput.IsTouchEvent && _DefaultTouchContextMenu != null)
        return currentElement.Part;
    }
    else if (diagram.ContextMenu != null)
    {
      return diagram;
    }

    return null;
  }

  public override void DoActivate()
  {
    // Start was already handled
  }

  public override void DoMouseDown()
  {
    base.DoMouseDown();

    // While a menu adornment is shown, the press goes to the action tool for one activate and
    // deactivate cycle, so buttons inside the menu react.
    if (IsActive && CurrentContextMenu is Adornment)
    {
      if (Diagram.ToolManager.FindTool("Action") is ActionTool tool && tool.CanStart())
      {
        tool.DoActivate();
        tool.DoMouseDown();
        tool.DoDeactivate();
      }
    }

    // When this tool is among the mouse-down tools, the menu opens on press instead of on release.
    if (Diagram.ToolManager.MouseDownTools.Contains(this))
      DoContextClick();
  }

  public override void DoMouseUp()
  {
    if (IsActive && CurrentContextMenu is Adornment)
    {
      if (Diagram.ToolManager.FindTool("Action") is ActionTool tool && tool.CanStart())
      {
        tool.DoActivate();
        // On release the action tool is canceled rather than completed; the click reaches the
        // button through StandardMouseClick in DoContextClick.
        tool.DoCancel();
        tool.DoDeactivate();
      }
    }

    DoContextClick();
  }

  private void DoContextClick()
  {
    var diagram = Diagram;

    // if not currently showing a context menu...
    if (!IsActive)
    {
      if (CanStart())
      {
        OpenMenu(mouseUp: true);
        // Click handlers run by OpenMenu may leave the tool inactive, and then it is stopped
        // fully.
        if (!IsActive)
          StopTool();
      }
    }
    else if (CurrentContextMenu is { } cm)
    {
      if (cm is Adornment a)
      {
        GraphObject obj = diagram.FindElementAt<GraphObject>(diagram.LastInput.DocumentPoint);
        // A click inside the shown menu is passed on as a normal click so its button runs.
        if (obj != null && obj.IsContainedBy(a))
        {
          StandardMouseClick();
        }
      }

      // Any click closes the menu. If the same click qualifies to start, the tool becomes current
      // again and replays mouse-up, which now takes the inactive branch and opens a menu at the
      // new point.
      StopTool();
      if (CanStart())
      {
        diagram.CurrentTool = this;
        DoMouseUp();
      }
    }
  }

  Action _ToolStopper;

  private bool _IsOpening;

  internal void OpenMenu(bool mouseUp, IHasContextMenu cmo = null)
  {
    // StandardMouseClick can re-enter OpenMenu through click handlers; this flag makes nested
    // calls return at once.
    if (_IsOpening)
      return;
    _IsOpening = true;

    // Selection is updated first so the menu's commands act on the clicked element.
    if (mouseUp)
      StandardMouseSelect();

    bool stopped = StandardMouseClick();
    _IsOpening = false;
    // A click handler stopped the tool, so no menu is shown.
    if (stopped)
      return;

    IsActive = true;
    IShowHidable contextmenu = _DefaultTouchContextMenu;

    cmo ??= FindElementWithContextMenu();

    if (cmo != null)
    {
      var cm = cmo.ContextMenu;
      if (cm != null)
      {
        CurrentElement = cmo as GraphObject;
        ShowContextMenu(cm, CurrentElement);
      }
      else if (contextmenu != null)
      {
        // CurrentElement is not reassigned in this branch.
        ShowContextMenu(contextmenu, CurrentElement);
      }
    }
    else if (contextmenu != null)
    {
      ShowContextMenu(contextmenu, null);
    }

    // If showing left the adornment invisible, the tool stops instead of staying active with
    // nothing shown.
    if (CurrentContextMenu is Adornment a && !a.Visible)
      StopTool();

  }

  /// <summary>
  /// Process a MouseMove input event by perhaps tracking the mouse.
  /// </summary>
  public override void DoMouseMove()
  {
    // The action tool always sees moves, and while a menu is open the tool manager's move handling
    // runs as well.
    if (Diagram.ToolManager.FindTool("Action") is ActionTool tool)
      tool.DoMouseMove();
    if (IsActive)
      Diagram.ToolManager.DoMouseMove();
  }

  /// <summary>
  /// Process a <c>MouseWheel</c> input event with the standard mouse wheel behavior.
  /// </summary>
  [Undocumented]
  public override void DoMouseWheel()
  {
    StandardMouseWheel();
  }

  /// <summary>
  /// Show the context menu -- an object that implements <see cref="IShowHidable" />.
  /// </summary>
  /// <remarks>
  /// This method hides any other context menu that is currently shown, calls <see cref="IShowHidable.Show" />,
  /// and, for an <see cref="Adornment" />, calls <see cref="PositionContextMenu" />.
  /// Derived classes may override this method to customize showing the context menu.
  /// </remarks>
  /// <param name="contextmenu"></param>
  /// <param name="obj"></param>
  public virtual void ShowContextMenu(IShowHidable contextmenu, GraphObject obj)
  {
    var diagram = Diagram;
    // Only a different menu is hidden, so showing the current one again does not hide it first.
    if (contextmenu != CurrentContextMenu)
      HideContextMenu();

    if (contextmenu != null)
    {
      contextmenu.Show(obj, diagram, this);
      // Positioning follows Show and reads the adornment's MeasuredBounds.
      if (contextmenu is Adornment a)
        PositionContextMenu(a, obj);
    }

    CurrentContextMenu = contextmenu;
  }

  /// <summary>
  /// Position the context menu, at least if it is an <see cref="Adornment" />.
  /// </summary>
  /// <remarks>
  /// This is called by methods such as <see cref="ShowContextMenu" />.
  /// The default implementation does not reposition the context menu when the
  /// context menu has a placeholder,
  /// otherwise this method disallows the context menu appearing outside the bounds
  /// of the diagram's viewport.
  /// </remarks>
  /// <param name="contextmenu"></param>
  /// <param name="obj"></param>
  public virtual void PositionContextMenu(Adornment contextmenu, GraphObject obj)
  {
    // A menu with a placeholder keeps the position it has after Show.
    if (contextmenu.HasPlaceholder())
      return;
    Point pt = Diagram.LastInput.DocumentPoint;
    var b = contextmenu.MeasuredBounds;
    var bnds = Diagram.ViewportBounds;

    if (Diagram.LastInput.IsTouchEvent)
    {
      // For touch, the menu opens to the left of the finger.
      pt.X -= b.Width;
    }

    // 5 / Scale keeps a 5 view-pixel gap at any zoom. With a viewport X range of 0 to 500, Scale
    // 2, menu width 100 and pointer at 450, the right edge 550 exceeds 500, so X becomes 450 -
    // (100 + 2.5) = 347.5.
    pt.X = pt.X + b.Width > bnds.Right ? pt.X - (b.Width + 5 / Diagram.Scale) : pt.X;  // also shift horizontally

    // The left and top clamps run after the flip, so a menu larger than the viewport keeps its
    // left or top edge visible.
    if (pt.X < bnds.X)
      pt.X = bnds.X;

    pt.Y = pt.Y + b.Height > bnds.Bottom ? pt.Y - (b.Height + 5 / Diagram.Scale) : pt.Y;  // also shift vertically

    if (pt.Y < bnds.Y)
      pt.Y = bnds.Y;

    contextmenu.Position = pt;
  }

  /// <summary>
  /// Hide the context menu, if the user asks or if a right mouse button is released in the <see cref="Diagram" />.
  /// </summary>
  /// <remarks>
  /// Derived classes may override this method to customize hiding the context menu.
  /// </remarks>
  public virtual void HideContextMenu()
  {
    var contextmenu = CurrentContextMenu;
    if (contextmenu == null)
      return;

    contextmenu.Hide(Diagram, this);
    CurrentContextMenu = null;
    // Mouse-over state is refreshed once the menu no longer covers the pointer.
    StandardMouseOver();
  }

  private List<ContextMenuButtonInfo> InitializeDefaultButtons()
  {
    // Paste reads MouseDownPoint when clicked, so it targets where the right button was pressed.
    return new()
    {
      new("Copy", diagram => diagram.CommandHandler.CopySelection(), diagram => diagram.CommandHandler.CanCopySelection()),
      new("Cut", diagram => diagram.CommandHandler.CutSelection(), diagram => diagram.CommandHandler.CanCutSelection()),
      new("Delete", diagram => diagram.CommandHandler.DeleteSelection(), diagram => diagram.CommandHandler.CanDeleteSelection()),
      new(
        "Paste",
        diagram => diagram.CommandHandler.PasteSelection(MouseDownPoint),
        diagram => diagram.CommandHandler.CanPasteSelection(MouseDownPoint)),
      new(
        "Select All",
        diagram => diagram.CommandHandler.SelectAll(),
        diagram => diagram.CommandHandler.CanSelectAll()),
      new("Undo", diagram => diagram.CommandHandler.Undo(), diagram => diagram.CommandHandler.CanUndo()),
      new("Redo", diagram => diagram.CommandHandler.Redo(), diagram => diagram.CommandHandler.CanRedo()),
      new(
        "Scroll To Part",
        diagram => diagram.CommandHandler.ScrollToPart(null),
        diagram => diagram.CommandHandler.CanScrollToPart(null)),
      new("Zoom To Fit", diagram => diagram.CommandHandler.ZoomToFit(), diagram => diagram.CommandHandler.CanZoomToFit()),
      new(
        "Reset Zoom",
        diagram => diagram.CommandHandler.ResetZoom(-1),
        diagram => diagram.CommandHandler.CanResetZoom(-1)),
      new(
        "Group Selection",
        diagram => diagram.CommandHandler.GroupSelection(),
        diagram => diagram.CommandHandler.CanGroupSelection()),
      new(
        "Ungroup Selection",
        diagram => diagram.CommandHandler.UngroupSelection(null),
        diagram => diagram.CommandHandler.CanUngroupSelection(null)),
      new(
        "Edit Text",
        diagram => diagram.CommandHandler.EditTextBlock(null),
        diagram => diagram.CommandHandler.CanEditTextBlock(null)),
    };
  }

  private List<ContextMenuButtonInfo> _DefaultButtons;

  /// <summary>
  /// Prepares the buttons of the default context menu.
  /// </summary>
  /// <remarks>
  /// The default buttons are created only once.
  /// </remarks>
  public virtual void ShowDefaultContextMenu()
  {
    // The button list is built once per tool instance, unlike the static default touch menu.
    _DefaultButtons ??= InitializeDefaultButtons();
  }

  /// <summary>
  /// Hides the default context menu (<see cref="DefaultTouchContextMenu" />) when it is the current context menu.
  /// </summary>
  public virtual void HideDefaultContextMenu()
  {
    if (CurrentContextMenu == null)
      return;

    // Only the default touch menu is cleared here; any other current menu is kept.
    if (CurrentContextMenu != _DefaultTouchContextMenu)
      return;

    CurrentContextMenu = null;
    return;
  }

  public Point MouseDownPoint => _MouseDownPoint;
  private Point _MouseDownPoint;
  private static bool _DefaultContextMenuSetup;
}
