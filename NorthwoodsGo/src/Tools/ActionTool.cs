using System;

namespace Northwoods.Go.Tools {

  /// <summary>
  /// This tool calls event handlers provided by GraphObjects when the user
  /// presses, moves, releases, or cancels with a mouse button.
  /// Install an instance as the value of the
  /// <see cref="Diagram.ActionTool">Diagram.ActionTool</see> property.
  /// </summary>
  /// <remarks>
  ///
  /// <para>
  /// This tool may become active when there is a GraphObject at the mouse-down point
  /// that is, or is contained in a panel that is, <see cref="GraphObject.IsActionable" />.
  /// That element is set aside to be used while the tool is active.
  /// </para>
  ///
  /// <para>
  /// While active, the tool calls the element's <see cref="GraphObject.ActionDown" />,
  /// <see cref="GraphObject.ActionMove" />, <see cref="GraphObject.ActionUp" /> and
  /// <see cref="GraphObject.ActionCancel" /> event handlers, and on mouse-up also performs
  /// the standard click behavior for that element.
  /// </para>
  /// </remarks>
  public class ActionTool : Tool {

    private GraphObject _ActElt;

  #region constructors
    /// <summary>
    /// Construct an instance of ActionTool that calls event handlers
    /// when the user presses and releases the mouse button on an actionable element.
    /// </summary>
    public ActionTool() {
      this.Name = "Action";
      this._ActElt = null;
    }
    #endregion

    /// <summary>
    /// This returns true if there is an actionable element at the current mouse point,
    /// which is then remembered as the element to act on.
    /// </summary>
    public override bool CanStart() {
      if (!IsEnabled) return false;

      Diagram diagram = this.Diagram;

      InputEvent evt = diagram.LastInput;

      GraphObject gn = diagram.FindElementAt(evt.DocumentPoint,
        x => {
          // Walks up from the hit element to the nearest actionable one; with none, it ends at the
          // outermost element, which has no panel.
          while (x.Panel != null) {
            if (x.IsActionable) {
              return x;
            } else {
              x = x.Panel;
              continue;
            }
          }
          return x;
        },
        null);

      if (gn != null) {
        // The walk can end without finding an actionable element, so the result is checked again.
        if (!gn.IsActionable) return false;

        // Remembered so every later event of this gesture goes to the same element, even after the
        // mouse has moved off it.
        _ActElt = gn;
        // The enter/leave element is the deepest element at the point, not the actionable
        // ancestor.
        diagram._CurrentEnterLeaveElement = diagram.FindElementAt(evt.DocumentPoint);
        return true;
      }

      return false;
    }

    /// <summary>
    /// If this tool is not active, it activates if it can start;
    /// otherwise this calls the <see cref="GraphObject.ActionDown" /> event handler.
    /// </summary>
    public override void DoMouseDown() {
      if (!IsActive) {
        // The first mouse-down only activates; ActionDown runs from the branch below once active.
        if (CanStart()) DoActivate();
      } else {
        InputEvent evt = this.Diagram.LastInput;
        GraphObject curobj = _ActElt;
        if (curobj == null) return;
        evt.TargetElement = curobj;
        if (curobj.ActionDown != null) curobj.ActionDown(evt, curobj);
      }
    }

    /// <summary>
    /// This calls <see cref="GraphObject.ActionMove" /> event handlers
    /// if it is <see cref="Tool.IsActive" />.
    /// </summary>
    public override void DoMouseMove() {
      if (IsActive) {
        InputEvent evt = this.Diagram.LastInput;
        GraphObject curobj = _ActElt;
        if (curobj == null) return;
        evt.TargetElement = curobj;
        if (curobj.ActionMove != null) curobj.ActionMove(evt, curobj);
      }
    }

    /// <summary>
    /// This calls <see cref="GraphObject.ActionUp" /> event handlers when the mouse button is up,
    /// if it is <see cref="Tool.IsActive" />.
    /// It also performs the standard click behavior for the element.
    /// </summary>
    public override void DoMouseUp() {
      if (IsActive) {
        InputEvent evt = this.Diagram.LastInput;
        GraphObject curobj = _ActElt;
        if (curobj == null) return;
        evt.TargetElement = curobj;
        if (curobj.ActionUp != null) curobj.ActionUp(evt, curobj);

        // The first predicate resolves a hit to the remembered element only through its chain of
        // panels; the second accepts only that element, so releasing over something else gives no
        // click.
        StandardMouseClick(
          x => {
            while (x.Panel != null) {
              if (x.IsActionable && x == curobj) {
                return x;
              } else {
                x = x.Panel;
                continue;
              }
            }
            return x;
          },
          x => x == curobj
        );
      }
      this.StopTool();
    }

    /// <summary>
    /// When the tool is cancelled, call the <see cref="GraphObject.ActionCancel" /> event handler, if any.
    /// </summary>
    public override void DoCancel() {
      InputEvent evt = this.Diagram.LastInput;
      GraphObject curobj = _ActElt;
      if (curobj == null) return;
      evt.TargetElement = curobj;
      if (curobj.ActionCancel != null) curobj.ActionCancel(evt, curobj);
      this.StopTool();
    }

    [Undocumented]
    public override void DoStop() {
      // Cleared so the next start finds its element afresh.
      _ActElt = null;
    }
  }
}
