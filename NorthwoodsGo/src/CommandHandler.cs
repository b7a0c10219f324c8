using System;
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;

namespace Northwoods.Go {

/// <summary>
/// This class implements actions that are not handled by <see cref="Tool"/>s.
/// These are user command actions via key presses and mouse clicks.
/// </summary>
/// <remarks>
/// <para>
/// The current command handler is available via the <see cref="Diagram.CommandHandler"/> property.
/// </para>
/// <para>
/// Whenever a particular command is requested by an input gesture,
/// there is a corresponding <b>Do</b><i>Command</i> method, like
/// <see cref="CommandHandler.DoKeyDown"/> and
/// <see cref="CommandHandler.DoKeyUp"/>.
/// Such methods call corresponding public methods,
/// such as <see cref="DeleteSelection"/>,
/// after testing <see cref="CanDeleteSelection">CanDeleteSelection</see> to decide whether
/// the command is permitted.
/// By using a custom command handler you can easily
/// change the behavior of any predefined command, introduce new commands,
/// and change the keyboard gestures for executing particular commands.
/// </para>
/// <para>
/// You can disable many of these commands by setting <see cref="Diagram.IsReadOnly"/> to true
/// or by setting properties of the diagram, such as
/// <see cref="Diagram.AllowDelete"/>.
/// However you may want to disable commands on a more individual basis.
/// For example, if you want to allow the user to delete links but not any other
/// parts in the diagram, override this method:
/// <see cref="CanDeleteSelection"/>.
/// </para>
/// </remarks>
public class CommandHandler {
  private Diagram _Diagram;

  private bool _CopiesClipboardData;
  private bool _CopiesConnectedLinks;
  private bool _DeletesConnectedLinks;
  private bool _CopiesTree;
  private bool _DeletesTree;
  private bool _CopiesParentKey;
  private bool _CopiesGroupKey;
  private object? _ArchetypeGroupData;
  private Func<Group, Part, bool>? _MemberValidation;
  private double _ZoomFactor;
  private IEnumerator<Part>? _ScrollToPartIterator;
  private double _ScrollToPartPause;

  /// <summary>
  /// Constructor
  /// </summary>
  public CommandHandler() {
    // The diagram comes from Diagram.GetLastDiagram until the internal setter assigns another.
    _Diagram = Diagram.GetLastDiagram();
    _CopiesClipboardData = true;
    _CopiesConnectedLinks = true;
    _DeletesConnectedLinks = true;
    _CopiesTree = false;
    _DeletesTree = false;
    _CopiesParentKey = false;
    _CopiesGroupKey = false;
    _ArchetypeGroupData = null;
    _MemberValidation = null;
    // Each zoom step changes the scale by 5 percent.
    _ZoomFactor = 1.05;
    _ScrollToPartIterator = null;
    // In milliseconds, as added to the timeout in ScrollToPart.
    _ScrollToPartPause = 200;
  }

  [Undocumented]
  public override string ToString() { return "CommandHandler"; }

  /// <summary>
  /// Gets the <see cref="Diagram"/> that is using this command handler.
  /// </summary>
  public Diagram Diagram {
    get { return _Diagram; }
    internal set { _Diagram = value; }
  }

  /// <summary>
  /// Implement some predefined command keyboard shortcuts.
  /// </summary>
  /// <remarks>
  /// <para>
  /// To execute specific commands, this method checks methods such as <see cref="CanDeleteSelection">CanDeleteSelection</see> and
  /// calls specific command methods, such as <see cref="DeleteSelection"/>,
  /// to perform commands.  So you only have to override <see cref="CanDeleteSelection">CanDeleteSelection</see> and <see cref="DeleteSelection"/>
  /// if you want to change the behavior of these commands.
  /// </para>
  /// <para>
  /// If the key is not one of the recognized command keys, this sets <see cref="InputEvent.Bubbles"/> to true
  /// so that the key event gets passed up the visual tree.
  /// </para>
  /// </remarks>
  /// <seealso cref="InputEvent.Key"/>
  public virtual void DoKeyDown() {
    // Only keys that match no branch bubble. A recognized key whose command is not allowed now, or
    // whose scrolling is disabled, is consumed and nothing happens.
    Diagram diagram = Diagram;
    var evt = diagram.LastInput;
    var ctrl = evt.Control;
    var shift = evt.Shift;
    var alt = evt.Alt;
    var key = evt.Key;

    // Ctrl+C and Ctrl+Insert always return, even when copying is not allowed, so Ctrl+Shift+Insert
    // never reaches paste.
    if (ctrl) {
      if (key == "C" || key == "INSERT") {
        if (CanCopySelection()) { CopySelection(); }
        return;
      }
    }
    // Branch order matters. Shift+Delete is tested before plain Delete. Ctrl+Shift+Z and
    // Alt+Shift+Backspace (redo) come before Ctrl+Z and Alt+Backspace (undo), and Ctrl+Shift+Z
    // before Shift+Z (zoom to fit). The branches are exclusive, so a refused cut does not fall
    // back to delete.
    if (ctrl && key == "X" || shift && key == "DELETE") {
      if (CanCutSelection()) { CutSelection(); return; }
    } else if (ctrl && key == "V" || shift && key == "INSERT") {
      if (CanPasteSelection()) { PasteSelection(); return; }
    } else if (ctrl && key == "Y" || ctrl && shift && key == "Z" || alt && shift && key == "BACKSPACE") {
      if (CanRedo()) { Redo(); return; }
    } else if (ctrl && key == "Z" || alt && key == "BACKSPACE") {
      if (CanUndo()) { Undo(); return; }
    } else if (key == "DELETE" || key == "BACKSPACE") {
      // Reached with any modifiers not claimed above, so Ctrl+Delete also deletes.
      if (CanDeleteSelection()) { DeleteSelection(); return; }
    } else if (ctrl && key == "A") {
      if (CanSelectAll()) { SelectAll(); return; }
    } else if (key == "ESCAPE") {
      if (CanStopCommand()) { StopCommand(); return; }

    } else if (key == "ARROWUP") {
      // Ctrl scrolls by one pixel, otherwise by one line.
      if (diagram.AllowVerticalScroll) {
        if (ctrl) {
          diagram.Scroll(ScrollUnit.Pixel, ScrollDirection.Up, 1);
        } else {
          diagram.Scroll(ScrollUnit.Line, ScrollDirection.Up, 1);
        }
        return;
      }
    } else if (key == "ARROWDOWN") {
      if (diagram.AllowVerticalScroll) {
        if (ctrl) {
          diagram.Scroll(ScrollUnit.Pixel, ScrollDirection.Down, 1);
        } else {
          diagram.Scroll(ScrollUnit.Line, ScrollDirection.Down, 1);
        }
        return;
      }
    } else if (key == "ARROWLEFT") {
      if (diagram.AllowHorizontalScroll) {
        if (ctrl) {
          diagram.Scroll(ScrollUnit.Pixel, ScrollDirection.Left, 1);
        } else {
          diagram.Scroll(ScrollUnit.Line, ScrollDirection.Left, 1);
        }
        return;
      }
    } else if (key == "ARROWRIGHT") {
      if (diagram.AllowHorizontalScroll) {
        if (ctrl) {
          diagram.Scroll(ScrollUnit.Pixel, ScrollDirection.Right, 1);
        } else {
          diagram.Scroll(ScrollUnit.Line, ScrollDirection.Right, 1);
        }
        return;
      }
    } else if (key == "PAGEUP") {
      // Shift makes page scrolling horizontal. When horizontal scrolling is off, Shift+PageUp
      // scrolls vertically instead.
      if (shift && diagram.AllowHorizontalScroll) {
        diagram.Scroll(ScrollUnit.Page, ScrollDirection.Left, 1);
        return;
      } else if (diagram.AllowVerticalScroll) {
        diagram.Scroll(ScrollUnit.Page, ScrollDirection.Up, 1);
        return;
      }
    } else if (key == "PAGEDOWN") {
      if (shift && diagram.AllowHorizontalScroll) {
        diagram.Scroll(ScrollUnit.Page, ScrollDirection.Right, 1);
        return;
      } else if (diagram.AllowVerticalScroll) {
        diagram.Scroll(ScrollUnit.Page, ScrollDirection.Down, 1);
        return;
      }
    } else if (key == "HOME") {
      // Ctrl+Home goes to the top of the document and plain Home to its left edge; End mirrors
      // this.
      if (ctrl && diagram.AllowVerticalScroll) {
        diagram.Scroll(ScrollUnit.Document, ScrollDirection.Up, 1);
        return;
      } else if (!ctrl && diagram.AllowHorizontalScroll) {
        diagram.Scroll(ScrollUnit.Document, ScrollDirection.Left, 1);
        return;
      }
    } else if (key == "END") {
      if (ctrl && diagram.AllowVerticalScroll) {
        diagram.Scroll(ScrollUnit.Document, ScrollDirection.Down, 1);
        return;
      }
      if (!ctrl && diagram.AllowHorizontalScroll) {
        diagram.Scroll(ScrollUnit.Document, ScrollDirection.Right, 1); return;
      }
    } else if (key == " ") {
      // Space steps through highlighted or selected parts, one per press.
      if (CanScrollToPart()) { ScrollToPart(); return; }

    } else if (key == "-") {
      if (CanDecreaseZoom()) { DecreaseZoom(); return; }
    } else if (key == "+") {
      if (CanIncreaseZoom()) { IncreaseZoom(); return; }
    } else if (ctrl && key == "0") {
      if (CanResetZoom()) { ResetZoom(); return; }
    } else if (shift && key == "Z") {
      if (CanZoomToFit()) { ZoomToFit(); return; }

    } else if (ctrl && !shift && key == "G") {
      // Ctrl+G groups; adding Shift ungroups.
      if (CanGroupSelection()) { GroupSelection(); return; }
    } else if (ctrl && shift && key == "G") {
      if (CanUngroupSelection()) { UngroupSelection(); return; }
    } else if (key == "F2") {
      if (CanEditTextBlock()) { EditTextBlock(); return; }
    } else if (key == "APPS" || (shift && key == "F10") || ctrl&&shift&&key=="BACKSLASH") {
      if (CanShowContextMenu()) { ShowContextMenu(); return; }
    } else {
      // no command -- let it bubble
      evt.Bubbles = true;
      return;
    }
  }

  /// <summary>
  /// Override this to implement some behavior at the end of an input event.
  /// By default this lets the key event bubble.
  /// </summary>
  /// <seealso cref="InputEvent.Key"/>
  public virtual void DoKeyUp() {
    // the only command for "key-up" events is to just let them bubble up
    var diagram = Diagram;
    var evt = diagram.LastInput;
    evt.Bubbles = true;
  }

  /// <summary>
  /// Just call <see cref="ToolManager.HideToolTip"/> or <see cref="Tool.DoCancel"/> on <see cref="Diagram.CurrentTool"/>.
  /// </summary>
  /// <remarks>
  /// If <see cref="ToolManager"/> is the current tool and a tooltip is being shown, calling this method will hide the tooltip.
  /// Otherwise, when the <see cref="ToolManager"/> is the current tool, this clears the selection if <see cref="Diagram.AllowSelect"/> is true.
  /// Then this calls <see cref="Tool.DoCancel"/>.
  /// </remarks>
  public virtual void StopCommand() {
    Diagram diagram = Diagram;
    var tool = diagram.CurrentTool;
    var tm = tool as ToolManager;
    if (tm != null) {
      // A visible tooltip takes the whole first Escape: it is hidden, the selection stays and the
      // tool is not cancelled.
      if (tm.CurrentToolTip != null) { tm.HideToolTip(); return; }
      if (diagram.AllowSelect) diagram.ClearSelection(false);
    }
    tool?.DoCancel();
  }

  /// <summary>
  /// Always return true.
  /// </summary>
  public virtual bool CanStopCommand() { return true; }

  /// <summary>
  /// Select all parts in the diagram.
  /// </summary>
  /// <remarks>
  /// <para>
  /// All parts must be selectable and not in a temporary layer to get selected.
  /// </para>
  /// <para>
  /// This method changes <see cref="Part.IsSelected"/> on all the existing parts in the diagram.
  /// </para>
  /// </remarks>
  public virtual void SelectAll() {
    Diagram diagram = Diagram;
    diagram.InvalidateDraw();
    try {
      diagram.CurrentCursor = "wait";
      // ChangingSelection is raised before any part changes, and ChangedSelection in finally, so
      // listeners get the pair even if a setter throws. Selectable parts in temporary layers are
      // not selected by this method.
      diagram.RaiseChangingSelection(diagram.Selection);
      foreach (var part in diagram.Parts) {
        if (part.CanSelect() && !part.Layer.IsTemporary)
          part.IsSelected = true;
      }
      foreach (var node in diagram.Nodes) {
        if (node.CanSelect() && !node.Layer.IsTemporary)
          node.IsSelected = true;
      }
      foreach (var link in diagram.Links) {
        if (link.CanSelect() && !link.Layer.IsTemporary)
          link.IsSelected = true;
      }
    } finally {
      diagram.RaiseChangedSelection(diagram.Selection);
      diagram.CurrentCursor = "";
    }
  }

  /// <summary>
  /// Check if <see cref="Diagram.AllowSelect"/> is true.
  /// </summary>
  public virtual bool CanSelectAll() {
    return Diagram.AllowSelect;
  }

  /// <summary>
  /// Delete all of the selected parts.
  /// </summary>
  /// <remarks>
  /// <para>
  /// If <see cref="DeletesTree"/> is true, all of the trees parented by the
  /// selected nodes also get removed.
  /// If <see cref="DeletesConnectedLinks"/> is true, links connected with the deleted nodes
  /// are deleted as well.
  /// </para>
  /// <para>
  /// This raises the SelectionDeleting event,
  /// removes all selected parts in a single transaction, and then raises the SelectionDeleted event.
  /// </para>
  /// <para>
  /// This method changes the Selection, by first raising the
  /// <b>ChangingSelection</b> event, changing members of the <see cref="Diagram.Selection"/>
  /// collection, and then raising the <b>ChangedSelection</b> event.
  /// </para>
  /// </remarks>
  public virtual void DeleteSelection() {
    Diagram diagram = Diagram;
    try {
      diagram.CurrentCursor = "wait";
      diagram.RaiseChangingSelection(diagram.Selection);
      diagram.StartTransaction("Delete");
      // gather up the collection of all nodes and links to be removed,
      // depending on various flags
      diagram.RaiseSelectionDeleting(diagram.Selection);
      var coll = new HashSet<Part>();
      foreach (var p in diagram.Selection) {
        // int.MaxValue gathers each selected node's whole subtree, 0 none of it. Parts failing
        // CanDelete are not gathered, and the set holds a part reached from several selected parts
        // only once.
        Part.GatherCollection(coll, p, true,
            DeletesTree ? int.MaxValue : 0,
            DeletesConnectedLinks,
            p0 => p0.CanDelete());
      }
      diagram.RemoveParts(coll, true);
      diagram.RaiseSelectionDeleted(coll);
    } finally {
      // Commit and ChangedSelection run in finally, so transaction and selection events stay
      // paired even when removal throws. ChangedSelection follows the commit.
      diagram.CommitTransaction("Delete");
      diagram.RaiseChangedSelection(diagram.Selection);
      diagram.CurrentCursor = "";
    }
  }

  /// <summary>
  /// Return true if not read-only, <see cref="Diagram.AllowDelete"/> is true and there is at least one part selected.
  /// </summary>
  /// <remarks>
  /// This method will not allow any changes if <see cref="Diagram.IsReadOnly"/> or <see cref="Diagram.IsModelReadOnly"/>
  /// is true or if <see cref="Diagram.AllowDelete"/> is false.
  /// </remarks>
  /// <seealso cref="DeleteSelection"/>
  public virtual bool CanDeleteSelection() {
    var diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowDelete) return false;
    if (diagram.Selection.Count == 0) return false;
    return true;
  }

  /// <summary>
  /// Copy selected parts to the clipboard.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Each part must satisfy <see cref="Part.CanCopy"/>.
  /// </para>
  /// <para>
  /// Depending on the flag <see cref="CopiesTree"/>, it will copy all of the trees
  /// of the selected nodes.
  /// Depending on the flag <see cref="CopiesConnectedLinks"/>, it will also copy links
  /// that are connected with selected nodes.
  /// </para>
  /// </remarks>
  public virtual void CopySelection() {
    Diagram diagram = Diagram;
    // No transaction is opened here, since only the clipboard changes.
    var coll = new HashSet<Part>();
    var copiesTree = CopiesTree;
    var copiesConnectedLinks = CopiesConnectedLinks;
    foreach (var part in diagram.Selection) {
      Part.GatherCollection(coll, part, true,
                              copiesTree ? int.MaxValue : 0,
                              copiesConnectedLinks,
                              p => p.CanCopy());
    }
    CopyToClipboard(coll);
  }

  /// <summary>
  /// Return true if <see cref="Diagram.AllowCopy"/> and <see cref="Diagram.AllowClipboard"/> and there is
  /// at least one part selected. There is no test of <see cref="Diagram.IsReadOnly"/>
  /// since copying to the clipboard does not change the diagram model.
  /// </summary>
  /// <seealso cref="CopySelection"/>
  public virtual bool CanCopySelection() {
    Diagram diagram = Diagram;
    if (!diagram.AllowCopy || !diagram.AllowClipboard) return false;
    if (diagram.Selection.Count == 0) return false;
    return true;
  }

  /// <summary>
  /// This calls <see cref="CopySelection"/> and then <see cref="DeleteSelection"/>.
  /// </summary>
  /// <seealso cref="CopySelection"/>
  public virtual void CutSelection() {
    // Copy must come first, because deleting removes the parts from the selection that
    // CopySelection reads. This method does not test CanCutSelection itself.
    CopySelection();
    DeleteSelection();
  }

  /// <summary>
  /// Return true if the diagram and model are not read-only, <see cref="Diagram.AllowCopy"/>,
  /// <see cref="Diagram.AllowDelete"/> and <see cref="Diagram.AllowClipboard"/> are true,
  /// and there is at least one part selected.
  /// </summary>
  public virtual bool CanCutSelection() {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowCopy || !diagram.AllowDelete || !diagram.AllowClipboard) return false;
    if (diagram.Selection.Count == 0) return false;
    return true;
  }

  /// <summary>
  /// Copy a collection of parts to the clipboard, or clear the clipboard if the collection is null.
  /// </summary>
  /// <param name="coll"></param>
  /// <remarks>
  /// This method raises the ClipboardChanged event.
  /// </remarks>
  public virtual void CopyToClipboard(IEnumerable<Part>? coll) {
    Diagram diagram = Diagram;
    List<Part>? copyList = null;
    // A null collection clears the clipboard, and ClipboardChanged is then raised with null.
    if (coll == null) {
      Diagram._ClipboardParts = null;
      Diagram._ClipboardFormat = "";
    } else {
      IDictionary<Part, Part>? copyMap = null;
      try {
        // If CopyParts throws, the clipboard becomes an empty list rather than keeping its
        // previous contents, because it is replaced in finally.
        copyMap = diagram.CopyParts(coll, null, true);
        MaybeCopyKeys(copyMap);
      } finally {
        copyList = copyMap != null ? new List<Part>(copyMap.Values) : new List<Part>();
        Diagram._ClipboardParts = copyList;
        // The model's data format is recorded so that pasting into a model with another format is
        // refused.
        Diagram._ClipboardFormat = diagram.Model.DataFormat;
      }
    }
    diagram.RaiseClipboardChanged(copyList);
  }

  /// <summary>
  /// If CopiesParentKey or CopiesGroupKey is true, also copy the tree parent key or the group key
  /// when the tree parent node or the group node was not itself copied.
  /// </summary>
  /// <param name="map"></param>
  internal void MaybeCopyKeys(IDictionary<Part, Part>? map) {
    // Map from each original part to its copy.
    if (map == null) return;
    Diagram diagram = Diagram;
    var model = diagram.Model;
    // Parent and group keys are alternatives: when CopiesParentKey applies to a tree model, group
    // keys are not copied. A key is kept only if the original's parent still exists in the diagram
    // and was not copied too; otherwise the copy keeps what copying gave it. Example: copying
    // child C without its parent P gives the copy of C the parent key of P, so it lands under P.
    if (CopiesParentKey && model is ITreeModel tree) {
      foreach (var pair in map) {
        var fromNode = pair.Key as Node;
        if (fromNode != null) {
          var toNode = pair.Value as Node;
          if (toNode != null) {
            if (fromNode.Data != null && toNode.Data != null) {
              var parentKey = tree.GetParentKeyForNodeData(fromNode.Data);
              var parentnode = diagram.FindNodeForKey(parentKey);
              if (parentnode != null && !map.ContainsKey(parentnode)) {
                tree.SetParentKeyForNodeData(toNode.Data, parentKey);
              }
            }
          }
        }
      }
    } else if (CopiesGroupKey && model is IGroupModel group) {
      foreach (var pair in map) {
        Part fromPart = pair.Key;
        Part toPart = pair.Value;
        // Links are skipped; only non-link parts get their group key restored.
        if (!(fromPart is Link) && !(toPart is Link)) {
          if (fromPart.Data != null && toPart.Data != null) {
            var groupKey = group.GetGroupKeyForData(fromPart.Data);
            var groupnode = diagram.FindNodeForKey(groupKey);
            if (groupnode != null && !map.ContainsKey(groupnode)) {
              group.SetGroupKeyForData(toPart.Data, groupKey);
            }
          }
        }
      }
    }
  }

  /// <summary>
  /// Get a copy of the objects currently on the clipboard.
  /// </summary>
  public virtual IReadOnlyCollection<Part> PasteFromClipboard() {
    // Every call copies the clipboard parts again, so pasting twice gives two independent sets,
    // and the clipboard itself is left as it was. The result is empty when the clipboard is empty
    // or was filled from a model with another data format.
    var coll = new HashSet<Part>();
    var clipboardParts = Diagram._ClipboardParts;
    if (clipboardParts == null) return coll;
    Diagram diagram = Diagram;
    if (Diagram._ClipboardFormat != diagram.Model.DataFormat) return coll;
    IDictionary<Part, Part>? copyMap = null;
    try {
      copyMap = diagram.CopyParts(clipboardParts, diagram, false);
      MaybeCopyKeys(copyMap);
    } finally {
      if (copyMap != null) {
        foreach (var copypair in copyMap) {
          var copypart = copypair.Value;
          var origpart = copypair.Key;
          // if no pasted part has a real location, if the original has a location, paste it at the same location
          if (!copypart.Location.IsReal()) {
            // Location is preferred. Position is used only when the original has no real Location
            // and the copy has no real Position.
            if (origpart.Location.IsReal()) {
              copypart.Location = origpart.Location;
            } else {
              if (!copypart.Position.IsReal()) {
                if (origpart.Position.IsReal()) {
                  copypart.Position = origpart.Position;
                }
              }
            }
          }
          coll.Add(copypart);
        }
      }
    }
    return coll;
  }

  /// <summary>
  /// Copies the contents of the clipboard into the diagram and selects the pasted parts.
  /// </summary>
  /// <param name="pos">If given, the pasted parts are moved so that they are centered at this point.</param>
  /// <remarks>
  /// <para>
  /// This calls <see cref="PasteFromClipboard"/> and raises the ClipboardPasted event.
  /// </para>
  /// <para>
  /// This method changes the Selection, by first raising the
  /// <b>ChangingSelection</b> event, changing members of the <see cref="Diagram.Selection"/>
  /// collection, and then raising the <b>ChangedSelection</b> event.
  /// </para>
  /// </remarks>
  public virtual void PasteSelection(Point? pos = null) {
    Diagram diagram = Diagram;
    try {
      diagram.CurrentCursor = "wait";
      diagram.RaiseChangingSelection(diagram.Selection);
      diagram.StartTransaction("Paste");

      var coll = PasteFromClipboard();
      // The selection is cleared only when something was pasted, so an empty paste leaves it as it
      // was.
      if (coll.Count > 0) diagram.ClearSelection(true);
      foreach (var p in coll) p.IsSelected = true;
      // the DraggingTool does not know about these pasted parts,
      // so explicitly move the copies to the requested point
      if (pos != null) {
        // The pasted parts are shifted so that the center of their bounds lands on pos. Example:
        // bounds centered at (100, 50) and pos (300, 200) move everything by (200, 150). The
        // effective collection brings along the group members and connected links that the default
        // drag options include. If the bounds are not real, nothing is moved.
        var delta = pos.Value;
        var bnds = diagram.ComputePartsBounds(diagram.Selection, false);
        if (bnds.IsReal()) {
          var parts = ComputeEffectiveCollection(diagram.Selection, diagram._DefaultDragOptions);
          diagram.MoveParts2(parts, new Point(delta.X - bnds.CenterX, delta.Y - bnds.CenterY), diagram._DefaultDragOptions, false);
        }
      }
      // Raised before the commit, so changes made by listeners join the Paste transaction.
      diagram.RaiseClipboardPasted(coll);
    } finally {
      diagram.CommitTransaction("Paste");
      diagram.RaiseChangedSelection(diagram.Selection);
      diagram.CurrentCursor = "";
    }
  }

  /// <summary>
  /// Check <see cref="Diagram.IsReadOnly"/> is false, <see cref="Diagram.AllowInsert"/> and <see cref="Diagram.AllowClipboard"/> are true,
  /// and the clipboard is not empty and has the model's data format.
  /// </summary>
  public virtual bool CanPasteSelection(Point? pos = null) {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowInsert || !diagram.AllowClipboard) return false;
    if (Diagram._ClipboardParts == null || Diagram._ClipboardParts.Count == 0) return false;
    if (Diagram._ClipboardFormat != diagram.Model.DataFormat) return false;
    return true;
  }

  /// <summary>
  /// Call the <see cref="Models.UndoManager.Undo"/> method.
  /// </summary>
  public virtual void Undo() {
    Diagram.UndoManager.Undo();
  }

  /// <summary>
  /// Check <see cref="Diagram.IsReadOnly"/> is false, <see cref="Diagram.AllowUndo"/> is true and
  ///  check <see cref="Models.UndoManager"/>.
  /// </summary>
  /// <seealso cref="Models.UndoManager.CanUndo"/>
  public virtual bool CanUndo() {
    var diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    return diagram.AllowUndo && diagram.UndoManager.CanUndo();
  }

  /// <summary>
  /// Call the <see cref="Models.UndoManager.Redo"/> method.
  /// </summary>
  public virtual void Redo() {
    Diagram.UndoManager.Redo();
  }

  /// <summary>
  /// Check <see cref="Diagram.IsReadOnly"/> is false, <see cref="Diagram.AllowUndo"/> is true and
  ///  check <see cref="Models.UndoManager"/>.
  /// </summary>
  /// <seealso cref="Models.UndoManager.CanRedo"/>
  public virtual bool CanRedo() {
    var diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    // Redo is governed by AllowUndo as well.
    return diagram.AllowUndo && diagram.UndoManager.CanRedo();
  }

  /// <summary>
  /// Decrease <see cref="Diagram.Scale"/> by dividing by <see cref="ZoomFactor"/>.
  /// </summary>
  /// <param name="factor"></param>
  /// <remarks>
  /// This method does nothing if <see cref="Diagram.AutoScale"/> is not <see cref="AutoScale.None"/> or
  /// if the resulting <see cref="Diagram.Scale"/> is not between <see cref="Diagram.MinScale"/> and
  /// <see cref="Diagram.MaxScale"/>, inclusive.
  /// </remarks>
  public virtual void DecreaseZoom(double factor = -1) {
    // -1 stands for using ZoomFactor, so -1 can't be passed as a real factor. With the default
    // 1.05, a scale of 1 becomes about 0.952.
    if (factor == -1) factor = 1 / ZoomFactor;
    var diagram = Diagram;
    // AllowZoom is not consulted here, only in CanDecreaseZoom.
    if (diagram.AutoScale != AutoScale.None) return;
    var newscale = diagram.Scale * factor;
    // A step that would leave the range is refused, not clamped. With MinScale 0.1, a scale of
    // 0.104 would become about 0.099, so it stays 0.104.
    if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return;
    diagram.Scale = newscale;
  }

  /// <summary>
  /// Check that <see cref="Diagram.AutoScale"/> is <see cref="AutoScale.None"/>
  /// and the <see cref="Diagram.Scale"/> divided by the <see cref="ZoomFactor"/> is
  /// between <see cref="Diagram.MinScale"/> and
  /// <see cref="Diagram.MaxScale"/>, inclusive.
  /// </summary>
  public virtual bool CanDecreaseZoom(double factor = -1) {
    if (factor == -1) factor = 1 / ZoomFactor;
    var diagram = Diagram;
    if (diagram.AutoScale != AutoScale.None) return false;
    var newscale = diagram.Scale * factor;
    if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return false;
    return diagram.AllowZoom;
  }

   /// <summary>
   /// Increase the <see cref="Diagram.Scale"/> by multiplying by <see cref="ZoomFactor"/>.
   /// </summary>
   /// <param name="factor"></param>
   /// <remarks>
   /// This method does nothing if <see cref="Diagram.AutoScale"/> is not <see cref="AutoScale.None"/> or
   /// if the resulting <see cref="Diagram.Scale"/> is not between <see cref="Diagram.MinScale"/> and
   /// <see cref="Diagram.MaxScale"/>, inclusive.
   /// </remarks>
   public virtual void IncreaseZoom(double factor = -1) {
    // With the default 1.05, each step multiplies the scale: 1, then 1.05, then 1.1025.
    if (factor == -1) factor = ZoomFactor;
    Diagram diagram = Diagram;
    if (diagram.AutoScale != AutoScale.None) return;
    var newscale = diagram.Scale * factor;
    if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return;
    diagram.Scale = newscale;
  }

  /// <summary>
  /// Check that <see cref="Diagram.AutoScale"/> is <see cref="AutoScale.None"/>
  /// and the <see cref="Diagram.Scale"/> multiplied by the <see cref="ZoomFactor"/> is
  /// between <see cref="Diagram.MinScale"/> and
  /// <see cref="Diagram.MaxScale"/>, inclusive.
  /// </summary>
  public virtual bool CanIncreaseZoom(double factor = -1) {
    if (factor == -1) factor = ZoomFactor;
    var diagram = Diagram;
    if (diagram.AutoScale != AutoScale.None) return false;
    var newscale = diagram.Scale * factor;
    if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return false;
    return diagram.AllowZoom;
  }

  /// <summary>
  /// Set the <see cref="Diagram.Scale"/> to the <see cref="Diagram.DefaultScale"/>.
  /// </summary>
  /// <param name="newscale"></param>
  /// <remarks>
  /// This method does nothing if the resulting <see cref="Diagram.Scale"/> is not between
  /// <see cref="Diagram.MinScale"/> and <see cref="Diagram.MaxScale"/>, inclusive.
  /// </remarks>
  public virtual void ResetZoom(double newscale = -1) {
    // -1 stands for DefaultScale. AutoScale is not tested here, unlike in the other zoom commands.
    if (newscale == -1) newscale = Diagram.DefaultScale;
    Diagram diagram = Diagram;
    if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return;
    diagram.Scale = newscale;
  }

  /// <summary>
  /// Check that the <see cref="Diagram.DefaultScale"/> is
  /// between <see cref="Diagram.MinScale"/> and
  /// <see cref="Diagram.MaxScale"/>, inclusive.
  /// </summary>
  public virtual bool CanResetZoom(double newscale = -1) {
    if (newscale == -1) newscale = Diagram.DefaultScale;
    Diagram diagram = Diagram;
    if (newscale < diagram.MinScale || newscale > diagram.MaxScale) return false;
    return diagram.AllowZoom;
  }

  /// <summary>
  /// Set the <see cref="Diagram.Scale"/> so that all of the diagram contents
  /// are within the view width and height.
  /// </summary>
  /// <remarks>
  /// This changes the <see cref="Diagram.Scale"/>.
  /// It calls <see cref="Diagram.ZoomToFit"/>.
  /// </remarks>
  public virtual void ZoomToFit() {
    Diagram diagram = Diagram;
    var am = diagram.AnimationManager;
    // Any running animation is stopped and the diagram redrawn before the new animation is
    // prepared. The new animation begins only after ZoomToFit has changed the scale.
    am.StopAnimation(false);
    diagram.Redraw();
    am.PrepareAutomaticAnimation("Zoom To Fit");
    diagram.ZoomToFit();
    am.BeginAnimation();
  }

  /// <summary>
  /// Check that <see cref="Diagram.AllowZoom"/> is true.
  /// </summary>
  public virtual bool CanZoomToFit() {
    return Diagram.AllowZoom;
  }

  /// <summary>
  /// Scroll the viewport of the diagram so that the given <paramref name="part"/> is centered
  /// within the viewport.
  /// </summary>
  /// <remarks>
  /// <para>
  /// If no part is supplied, this steps through the parts of <see cref="Diagram.Highlighteds"/>,
  /// or if there are none, of <see cref="Diagram.Selection"/>;
  /// every call moves on to the next part of that collection.
  /// </para>
  /// <para>
  /// When <see cref="ScrollToPartPause"/> is larger than zero and the part is hidden inside
  /// collapsed tree parents or groups, these are expanded one at a time, outermost first,
  /// pausing between each step after each layout completes.
  /// </para>
  /// </remarks>
  public virtual void ScrollToPart(Part? part = null) {
    Diagram diagram = Diagram;
    // Bounds are brought up to date first because all scrolling below is driven by ActualBounds.
    diagram.EnsureBounds();
    // With no part given, a stored enumerator lets each call, such as each press of the space key,
    // move on to the next part. When it runs out or throws, it is dropped. A new one then starts
    // from the first of Highlighteds, or of Selection when nothing is highlighted, so the stepping
    // wraps around.
    if (part == null) {
      try {
        if (_ScrollToPartIterator != null) {
          if (_ScrollToPartIterator.MoveNext()) {
            part = _ScrollToPartIterator.Current;
          } else {
            _ScrollToPartIterator = null;
          }
        }
      } catch (Exception) {
        _ScrollToPartIterator = null;
      }
      if (part == null) {  // try using the Highlighteds before the Selection
        if (diagram.Highlighteds.Count > 0) _ScrollToPartIterator = diagram.Highlighteds.GetEnumerator();
        else if (diagram.Selection.Count > 0) _ScrollToPartIterator = diagram.Selection.GetEnumerator();
        if (_ScrollToPartIterator != null && _ScrollToPartIterator.MoveNext()) {
          part = _ScrollToPartIterator.Current;
        }
      }
    }
    if (part != null) {  // only scroll if we have a Part
      var AM = diagram.AnimationManager;
      AM.PrepareAutomaticAnimation("Scroll To Part");
      var pause = ScrollToPartPause;
      if (pause > 0) { // expand all necessary collapsed ancestors
        // The stack holds the target at the bottom and, above it, the collapsed tree parents and
        // groups that hide it, outermost on top. This is because FollowCollapsedPart pushes each
        // ancestor before recursing further up. Example: target T in collapsed node A in collapsed
        // node R gives, from the top, R, A, T.
        var show = new Stack<Part>();
        show.Push(part);
        FollowCollapsedPart(part, show);

        // Each run pops the outermost entry that still needs expanding, skipping expanded nodes
        // and expanded groups. This also absorbs duplicates pushed through more than one path.
        // While entries remain, it scrolls to that ancestor and expands it, and the next run is
        // scheduled only from the LayoutCompleted handler. Once the stack is empty, the last
        // popped part is the target itself. It is centered and the handler is detached, so later
        // layouts don't restart the sequence.
        void ExpandNextAncestor() {
          diagram.StartTransaction("");
          var p = show.Pop();
          while (show.Count > 0) {
            if (!(p is Node pn && pn.IsTreeExpanded)) break;
            if (p is Group pg && !pg.IsSubGraphExpanded) break;
            p = show.Pop();
          }
          if (show.Count > 0) {
            if (p != null) diagram.ScrollToRect(p.ActualBounds);
            if (p is Node n && !n.IsTreeExpanded) n.IsTreeExpanded = true;
            if (p is Group g && !g.IsSubGraphExpanded) g.IsSubGraphExpanded = true;
          } else {
            if (p != null) diagram.CenterRect(p.ActualBounds);
            diagram.LayoutCompleted -= OnLayoutCompleted;
          }
          diagram.CommitTransaction("Scroll To Part");
        }

        void OnLayoutCompleted(object? sender, DiagramEvent e) {
          // The wait covers the expand animation plus the pause. With animation enabled, a 600 ms
          // duration and the default pause of 200, the next step runs 800 ms after the layout;
          // with animation disabled it runs after 200 ms.
          Util.SetTimeout(ExpandNextAncestor, (int)((AM.IsEnabled ? AM.Duration.TotalMilliseconds : 0) + pause), diagram);
        }

        // A count of 1 means only the target itself was pushed, so nothing hides it. It is
        // centered at once, without subscribing to LayoutCompleted.
        if (show.Count == 1) {
          diagram.StartTransaction("");  // program-scrolling shouldn't show up in the undo manager as transactions
          diagram.CenterRect(part.ActualBounds);
          diagram.CommitTransaction("Scroll To Part");
          return;
        } else {
          // The handler is attached before the first step so that the layout caused by the first
          // expansion is seen.
          diagram.LayoutCompleted += OnLayoutCompleted;
          ExpandNextAncestor();
        }
      } else {
        // Without a positive pause, collapsed ancestors are not expanded and the part is only
        // centered. If centering left the position unchanged, the prepared animation is stopped.
        var oldPosition = diagram.Position;
        diagram.CenterRect(part.ActualBounds);
        if (oldPosition.EqualsApprox(diagram.Position)) AM.StopAnimation(false);
      }
    }
  }

  /// <summary>
  /// Push onto the stack the collapsed tree parents and groups that keep the given part from being visible.
  /// </summary>
  private Stack<Part> FollowCollapsedPart(Part part, Stack<Part> found) {
    // Recursion stops at the first visible part; its ancestors are not examined.
    if (part.IsVisible()) {
      return found;
    } else if (part is Adornment ad) {
      FollowCollapsedPart(ad.AdornedPart, found);
    } else if (part is Link link) {
      var from = link.FromNode;
      if (from != null) FollowCollapsedPart(from, found);
      var to = link.ToNode;
      if (to != null) FollowCollapsedPart(to, found);
    } else {
      if (part is Node node) {
        // first follow a labeled link, to get to the first collapsed tree node or group
        var lab = node.LabeledLink;
        if (lab != null) FollowCollapsedPart(lab, found);
        // follow the tree up to the root node
        var tree = node.FindTreeParentNode();
        if (tree != null) {
          // Only a tree parent that is collapsed and does not have WasTreeExpanded set gets its
          // own expand step. Either way the search continues upward.
          if (!tree.IsTreeExpanded && !tree.WasTreeExpanded) found.Push(tree);
          FollowCollapsedPart(tree, found);
        }
      }
      var group = part.ContainingGroup;
      if (group != null) {
        // The same rule applies to containing groups, checked for every non-link part, nodes
        // included.
        if (!group.IsSubGraphExpanded && !group.WasSubGraphExpanded) found.Push(group);
        FollowCollapsedPart(group, found);
      }
    }
    return found;
  }

  /// <summary>
  /// Check that <see cref="Diagram.AllowHorizontalScroll"/> and <see cref="Diagram.AllowVerticalScroll"/> are true and that
  /// there is a <see cref="Part"/> in the <see cref="Diagram.Selection"/> or <see cref="Diagram.Highlighteds"/> collection.
  /// </summary>
  public virtual bool CanScrollToPart(Part? part = null) {
    if (part != null && part == null) return false;
    Diagram diagram = Diagram;
    if (diagram.Selection.Count == 0 && diagram.Highlighteds.Count == 0) return false;
    // Both scroll directions must be allowed.
    return diagram.AllowHorizontalScroll && diagram.AllowVerticalScroll;
  }

  /// <summary>
  /// Collapse the <see cref="Node.IsTreeExpanded"/> of the given node.
  /// If the <paramref name="node"/> argument is null, this will collapse
  /// all expanded nodes in the <see cref="Diagram.Selection"/>.
  /// </summary>
  /// <remarks>
  /// This raises the TreeCollapsed event with the nodes that were collapsed.
  /// </remarks>
  public virtual void CollapseTree(Node? node = null) {
    Diagram diagram = Diagram;
    var name = "Collapse Tree";
    try {
      diagram.StartTransaction(name);
      diagram.AnimationManager.PrepareAutomaticAnimation(name);
      var coll = new List<Node>();
      // A given node that is already collapsed does nothing and does not fall back to the
      // selection. TreeCollapsed is still raised, with an empty list, and the transaction is
      // committed.
      if (node != null && node.IsTreeExpanded) {
        node.CollapseTree(1);
        coll.Add(node);
      } else if (node == null) {
        foreach (var obj in diagram.Selection) {
          if (obj is Node n && n.IsTreeExpanded) {
            n.CollapseTree(1);
            coll.Add(n);
          }
        }
      }
      diagram.RaiseTreeCollapsed(coll);
    } finally {
      diagram.CommitTransaction(name);
    }
  }

  /// <summary>
  /// Check that <see cref="Diagram.IsReadOnly"/> is false and that the given <paramref name="node"/>,
  /// or if it is null some node in the selection,
  /// is <see cref="Node.IsTreeExpanded"/> and has at least one <see cref="Node.FindTreeChildrenLinks()"/>.
  /// </summary>
  /// <seealso cref="CollapseTree"/>
  public virtual bool CanCollapseTree(Node? node = null) {
    Diagram diagram = Diagram;
    // Only IsReadOnly is tested here, not IsModelReadOnly. A node without tree child links is not
    // reported as collapsible.
    if (diagram.IsReadOnly) return false;
    if (node != null) {
      if (node == null) return false;
      if (!node.IsTreeExpanded) return false;
      if (node.FindTreeChildrenLinks().Count() > 0) return true;
    } else {
      foreach (var obj in diagram.Selection) {
        if (obj is Node n && n.IsTreeExpanded && n.FindTreeChildrenLinks().Count() > 0) return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Expand the <see cref="Node.IsTreeExpanded"/> of the given node. If <paramref name="node"/> is null,
  /// this will expand all collapsed nodes in the <see cref="Diagram.Selection"/>.
  /// </summary>
  /// <remarks>
  /// This raises the TreeExpanded event with the nodes that were expanded.
  /// </remarks>
  public virtual void ExpandTree(Node? node = null) {
    Diagram diagram = Diagram;
    var name = "Expand Tree";
    try {
      diagram.StartTransaction(name);
      diagram.AnimationManager.PrepareAutomaticAnimation(name);
      var coll = new List<Node>();
      // A given node that is already expanded does nothing and does not fall back to the
      // selection. TreeExpanded is still raised, with an empty list.
      if (node != null && !node.IsTreeExpanded) {
        node.ExpandTree(2);
        coll.Add(node);
      } else if (node == null) {
        foreach (var obj in diagram.Selection) {
          if (obj is Node n && !n.IsTreeExpanded) {
            n.ExpandTree(2);
            coll.Add(n);
          }
        }
      }
      diagram.RaiseTreeExpanded(coll);
    } finally {
      diagram.CommitTransaction(name);
    }
  }

  /// <summary>
  /// Check that <see cref="Diagram.IsReadOnly"/> is false and that the given <paramref name="node"/>,
  /// or if it is null some node in the selection,
  /// is not <see cref="Node.IsTreeExpanded"/> and has at least one <see cref="Node.FindTreeChildrenLinks()"/>.
  /// </summary>
  /// <seealso cref="ExpandTree"/>
  public virtual bool CanExpandTree(Node? node = null) {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly) return false;
    if (node != null) {
      if (node == null) return false;
      if (node.IsTreeExpanded) return false;
      if (node.FindTreeChildrenLinks().Count() > 0) return true;
    } else {
      foreach (var obj in diagram.Selection) {
        if (obj is Node n && !n.IsTreeExpanded && n.FindTreeChildrenLinks().Count() > 0) return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Create and add a <see cref="Group"/> that is a copy of the current
  /// <see cref="CommandHandler.ArchetypeGroupData">ArchetypeGroupData</see>,
  /// and make the selected nodes members of it.
  /// </summary>
  /// <remarks>
  /// If the <see cref="CommandHandler.ArchetypeGroupData">ArchetypeGroupData</see> is a <see cref="Group"/>,
  /// this copies it and adds it to the Diagram.
  /// Otherwise it copies the data object with <see cref="Models.IModel.CopyNodeData(object?)"/> and adds it to the model.
  /// </remarks>
  public virtual void GroupSelection() {
    Diagram diagram = Diagram;
    if (!(diagram.Model is IGroupModel group)) return;
    var data = ArchetypeGroupData;
    if (data == null) return;
    // This check happens before any transaction or selection event, so a rejected archetype leaves
    // no trace.
    if (!(data is Group) && !group.IsGroupForData(data)) {
      Trace.Error($"CommandHandler.ArchetypeGroupData must be either a Group or a data object for which GraphLinksModel.IsGroupForNodeData is true: {data}");
      return;
    }
    Group? grp = null;
    try {
      diagram.CurrentCursor = "wait";
      diagram.RaiseChangingSelection(diagram.Selection);
      diagram.StartTransaction("Group");
      var sel = new List<Part>();
      foreach (var p in diagram.Selection) {
        if (p.IsNodeLike() && p.CanGroup()) sel.Add(p);
      }
      // collect the selected parts that are not members of other selected parts
      var outside = new List<Part>();
      // Nested selected parts are left out because they come into the new group along with the
      // outer selected part that contains them.
      foreach (var p in sel) {
        bool fail = false;
        foreach (var x in sel) {
          if (p.IsMemberOf(x)) { fail = true; break; }
        }
        if (!fail) outside.Add(p);
      }
      if (outside.Count > 0) {
        // The new group goes into the innermost group that contains every outside part, found by
        // climbing from the first part's containing group. Example: A in G1 in G0 and B directly
        // in G0; G1 fails for B, so G0 is used. If the first part is top-level, or no group
        // contains them all, the new group stays top-level.
        var oldgroup = outside.First().ContainingGroup;
        if (oldgroup != null) {  // not top-level
          while (oldgroup != null) {
            bool fail = false;
            foreach (var p in outside) {
              if (!p.IsMemberOf(oldgroup)) { fail = true; break; }
            }
            if (!fail) break;
            oldgroup = oldgroup.ContainingGroup;
          }
        }
        // A Group archetype is copied as a part and added to the diagram. A data archetype is
        // copied through the model, and the group is then looked up by the new data. If neither
        // yields a Group, membership and selection are left untouched, but SelectionGrouped is
        // still raised, with null.
        if (data is Group g2) {
          g2.FreezeBindings();
          grp = (Group?)g2.Copy();
          if (grp != null) diagram.Add(grp);
        } else if (group.IsGroupForData(data)) {
          var newdata = diagram.Model.CopyNodeData(data);
          if (newdata != null) {
            diagram.Model.AddNodeData(newdata);
            grp = diagram.FindNodeForData(newdata) as Group;
          }
        }
        if (grp != null) {
          // Each placement is checked with IsValidMember. A part that fails stays in its previous
          // group, and a new group that fails stays top-level.
          if (oldgroup != null && IsValidMember(oldgroup, grp)) grp.ContainingGroup = oldgroup;
          foreach (var p in outside) {
            if (IsValidMember(grp, p)) p.ContainingGroup = grp;
          }
          // After grouping, the new group is the only selected part.
          diagram.ClearSelection(true);
          grp.IsSelected = true;
        }
      }
      diagram.RaiseSelectionGrouped(grp);
    } finally {
      diagram.CommitTransaction("Group");
      diagram.RaiseChangedSelection(diagram.Selection);
      diagram.CurrentCursor = "";
    }
  }

  /// <summary>
  /// Check not <see cref="Diagram.IsReadOnly"/>, <see cref="Diagram.AllowInsert"/> is true, <see cref="Diagram.AllowGroup"/> is true,
  /// <see cref="ArchetypeGroupData"/> is not null, the <see cref="Diagram.Model"/> is <see cref="Models.IGroupModel"/> and that
  /// there is at least one groupable node in the Selection.
  /// </summary>
  public virtual bool CanGroupSelection() {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowInsert || !diagram.AllowGroup) return false;
    if (!(diagram.Model is IGroupModel)) return false;
    if (ArchetypeGroupData == null) return false;
    foreach (var p in diagram.Selection) {
      if (p.IsNodeLike() && p.CanGroup()) return true;
    }
    return false;
  }

  /// <summary>
  /// This predicate determines whether a given <see cref="Part"/> may become a member of a given
  /// <see cref="Group"/>.
  /// </summary>
  /// <param name="group">The containing group into which the part may be placed.</param>
  /// <param name="part">The part to be a member of <paramref name="group"/>.</param>
  /// <returns>
  /// True if the <paramref name="part"/> may be placed within <paramref name="group"/>.
  /// </returns>
  /// <remarks>
  /// This predicate returns false if <paramref name="part"/> is null or a <see cref="Link"/>,
  /// if <paramref name="part"/> and <paramref name="group"/>
  /// are the same object, if <paramref name="group"/> already <see cref="Part.IsMemberOf(Group?)"/>
  /// <paramref name="part"/>, if the group's <see cref="Group.MemberValidation"/> rejects it,
  /// or if only one of them has data.
  /// Otherwise it returns the result of <see cref="MemberValidation"/>, or true if that is null.
  /// </remarks>
  public virtual bool IsValidMember(Group? group, Part part) {
    // A null group means becoming top-level; then only the handler-wide MemberValidation applies.
    if (part == null) return false;
    if (group == part) return false;
    if (part is Link) return false;
    if (group != null) {
      // A group that is itself a member of the part would form a cycle, so that is refused.
      if (group == part || group.IsMemberOf(part)) return false;
      var cb = group.MemberValidation;
      if (cb != null && !cb(group, part)) return false;
      // Data-bound and unbound parts can't be mixed, in either direction.
      if (group.Data == null && part.Data != null) return false;
      if (group.Data != null && part.Data == null) return false;
    }
    // The group's own MemberValidation runs first, and both must accept. This callback is also
    // called with a null group for top-level placement, despite its non-nullable parameter, so it
    // has to handle null.
    var handlerValidation = MemberValidation;
    return handlerValidation != null ? handlerValidation(group!, part) : true;
  }

  /// <summary>
  /// Remove the given <see cref="Group"/>, or if it is null, the selected groups that <see cref="Group.CanUngroup()"/>,
  /// after expanding them, and make their members belong to the containing group of the removed group.
  /// </summary>
  /// <param name="group"></param>
  /// <remarks>
  /// <para>
  /// The former members are selected.
  /// This raises the SelectionUngrouped event.
  /// </para>
  /// <para>
  /// This method changes the selection, by first raising the
  /// <b>ChangingSelection</b> event, changing members of the <see cref="Diagram.Selection"/>
  /// collection, and then raising the <b>ChangedSelection</b> event.
  /// </para>
  /// </remarks>
  public virtual void UngroupSelection(Group? group = null) {
    Diagram diagram = Diagram;
    var model = diagram.Model;
    if (!(model is IGroupModel m)) return;
    try {
      diagram.CurrentCursor = "wait";
      diagram.RaiseChangingSelection(diagram.Selection);
      diagram.StartTransaction("Ungroup");
      var groups = new List<Group>();
      // A group passed in is ungrouped without the CanUngroup test that selected groups must pass.
      if (group != null) {
        groups.Add(group);
      } else {
        foreach (var p in diagram.Selection) {
          if (p is Group g && g.CanUngroup()) groups.Add(g);
        }
      }
      var selection = new List<Part>();
      if (groups.Count > 0) {
        // The selection is cleared only when there is something to ungroup, so a no-op keeps it.
        diagram.ClearSelection(true);  // ungrouped members will be selected
        foreach (var g in groups) {
          g.ExpandSubGraph();
          var containinggroup = g.ContainingGroup;
          // Members get the key of the removed group's containing group. The key is null when that
          // group is top-level or has no data, in which case data-bound members become top-level.
          object? partkey = (containinggroup != null && containinggroup.Data != null) ? model.GetKeyForNodeData(containinggroup.Data) : null;
          // Copied first because moving members out changes MemberParts, which would otherwise be
          // enumerated while it changes.
          var members = new List<Part>(g.MemberParts);
          selection.AddRange(members);
          foreach (var p in members) {
            p.IsSelected = true;
            // Links are selected, but their membership is not reassigned here.
            if (!(p is Link)) {
              var data = p.Data;
              // Data-bound members are moved through the model's group key; parts without data get
              // ContainingGroup set directly.
              if (data != null) {
                m.SetGroupKeyForData(data, partkey);  // the key may be null
              } else {
                p.ContainingGroup = containinggroup;
              }
            }
          }
          // The group is removed only after all of its members have been moved out.
          diagram.Remove(g);
        }
      }
      diagram.RaiseSelectionUngrouped(groups, selection);
    } finally {
      diagram.CommitTransaction("Ungroup");
      diagram.RaiseChangedSelection(diagram.Selection);
      diagram.CurrentCursor = "";
    }
  }

  /// <summary>
  /// Checks that the diagram and model are not read-only, <see cref="Diagram.AllowDelete"/> is true, <see cref="Diagram.AllowUngroup"/> is true,
  /// <see cref="Diagram.Model"/> is a <see cref="IGroupModel"/>, and the given <paramref name="group"/>,
  /// or if it is null some group in the <see cref="Diagram.Selection"/>, can be ungrouped.
  /// </summary>
  public virtual bool CanUngroupSelection(Group? group = null) {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowDelete || !diagram.AllowUngroup) return false;
    if (!(diagram.Model is IGroupModel)) return false;
    if (group != null) {
      if (group == null) return false;
      if (group.CanUngroup()) return true;
    } else {
      foreach (var p in diagram.Selection) {
        if (p is Group g && g.CanUngroup()) return true;
      }
    }
    return false;
  }

  /// <summary>
  /// Make the given collection of parts top-level parts, setting <see cref="Part.ContainingGroup"/> to null.
  /// </summary>
  /// <param name="coll">The parts to be removed from any group they might be contained within</param>
  /// <param name="check">Whether to check each part with <see cref="IsValidMember(Group?, Part)"/>.</param>
  /// <returns>true if they were all permitted.</returns>
  public virtual bool AddTopLevelParts(IEnumerable<Part> coll, bool check = false) {
    // Only the outermost given parts are detached; nested ones keep their groups. This is not
    // all-or-nothing: permitted parts are detached even when another is refused and false is
    // returned.
    var tops = Part.FindUnnestedNodes(coll);
    bool good = true;
    foreach (var part in tops) {
      if (part.ContainingGroup != null) {
        // With check on, IsValidMember gets a null group, so only the handler-wide
        // MemberValidation decides.
        if (!check || IsValidMember(null, part)) {
          part.ContainingGroup = null;
        } else {
          good = false;
        }
      }
    }
    return good;
  }

  /// <summary>
  /// Collapse the <see cref="Group.IsSubGraphExpanded"/> status of the given group.
  /// If the <paramref name="group"/> argument is null, this will collapse
  /// all expanded groups in the <see cref="Diagram.Selection"/>.
  /// </summary>
  /// <remarks>
  /// This raises the SubGraphCollapsed event with the groups that were collapsed.
  /// </remarks>
  public virtual void CollapseSubGraph(Group? group = null) {
    Diagram diagram = Diagram;
    var name = "Collapse SubGraph";
    try {
      diagram.StartTransaction(name);
      diagram.AnimationManager.PrepareAutomaticAnimation(name);
      var coll = new List<Group>();
      // A given group that is already collapsed does nothing; SubGraphCollapsed is still raised,
      // with an empty list.
      if (group != null && group.IsSubGraphExpanded) {
        group.CollapseSubGraph();
        coll.Add(group);
      } else if (group == null) {
        foreach (var obj in diagram.Selection) {
          if (obj is Group g && g.IsSubGraphExpanded) {
            g.CollapseSubGraph();
            coll.Add(g);
          }
        }
      }
      diagram.RaiseSubGraphCollapsed(coll);
    } finally {
      diagram.CommitTransaction(name);
    }
  }

  /// <summary>
  /// Check that the diagram is not read-only and that the given <paramref name="group"/>,
  /// or if it is null some group in the selection, is <see cref="Group.IsSubGraphExpanded"/>.
  /// </summary>
  /// <param name="group"></param>
  /// <seealso cref="CollapseSubGraph"/>
  public virtual bool CanCollapseSubGraph(Group? group = null) {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly) return false;
    if (group != null) {
      if (group == null) return false;
      if (!group.IsSubGraphExpanded) return false;
      return true;
    }
    foreach (var obj in diagram.Selection) {
      if (obj is Group g && g.IsSubGraphExpanded) return true;
    }
    return false;
  }

  /// <summary>
  /// Expand the <see cref="Group.IsSubGraphExpanded"/> status of the given group.
  /// If the <paramref name="group"/> argument is null, this will expand
  /// all collapsed groups in the <see cref="Diagram.Selection"/>.
  /// </summary>
  /// <remarks>
  /// This raises the SubGraphExpanded event with the groups that were expanded.
  /// </remarks>
  public virtual void ExpandSubGraph(Group? group = null) {
    Diagram diagram = Diagram;
    var name = "Expand SubGraph";
    var am = diagram.AnimationManager;
    var coll = new List<Group>();
    // The deferral flag is saved and restored in finally, so a value set by a caller survives even
    // if expanding throws.
    bool savedDefersExpandAnimation = am._DefersExpandAnimation;
    try {
      diagram.StartTransaction(name);
      am.PrepareAutomaticAnimation(name);
      am._DefersExpandAnimation = true;
      if (group != null && !group.IsSubGraphExpanded) {
        group.ExpandSubGraph();
        coll.Add(group);
      } else if (group == null) {
        foreach (var obj in diagram.Selection) {
          if (obj is Group g && !g.IsSubGraphExpanded) {
            g.ExpandSubGraph();
            coll.Add(g);
          }
        }
      }
      diagram.RaiseSubGraphExpanded(coll);
    } finally {
      am._DefersExpandAnimation = savedDefersExpandAnimation;
      // Still inside the transaction, and even when the body threw part way, the member nodes of
      // every group expanded here are registered with AddExpandedNode.
      foreach (Group g in coll) {
        foreach (var member in g.MemberParts) {
          if (member is Node n) diagram.AddExpandedNode(n, g);
        }
      }
      diagram.CommitTransaction(name);
    }
  }

  /// <summary>
  /// Check that the diagram is not read-only and that the given <paramref name="group"/>,
  /// or if it is null some group in the selection, is <b>not</b> <see cref="Group.IsSubGraphExpanded"/>.
  /// </summary>
  /// <param name="group"></param>
  /// <seealso cref="ExpandSubGraph"/>
  public virtual bool CanExpandSubGraph(Group? group = null) {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly) return false;
    if (group != null) {
      if (group == null) return false;
      if (group.IsSubGraphExpanded) return false;
      return true;
    }
    foreach (var obj in diagram.Selection) {
      if (obj is Group g && !g.IsSubGraphExpanded) return true;
    }
    return false;
  }

  /// <summary>
  /// Enter in-place edit mode for the given TextBlock, or if no TextBlock specified,
  /// the first editable one found in the first editable selected part.
  /// </summary>
  /// <param name="textblock"></param>
  /// <remarks>
  /// <para>
  /// This uses the <see cref="TextEditingTool"/> and does nothing if such a tool could not be found.
  /// </para>
  /// <para>
  /// If no specific <see cref="TextBlock"/> is supplied as the argument, this method finds the first <see cref="Part.CanEdit()"/>
  /// part in the <see cref="Diagram.Selection"/> and looks for the first <see cref="TextBlock.Editable"/> text block
  /// among the <see cref="Part.FindInVisualTree(Predicate{GraphObject}?)">visual elements of that part</see>.
  /// </para>
  /// </remarks>
  /// <seealso cref="CanEditTextBlock"/>
  public virtual void EditTextBlock(TextBlock? textblock = null) {
    Diagram diagram = Diagram;
    var tool = diagram.ToolManager.FindTool("TextEditing") as TextEditingTool;
    if (tool == null) return;
    if (textblock == null) {
      Part? first = null;
      foreach (var p in diagram.Selection) {
        if (p.CanEdit()) { first = p; break; }
      }
      if (first == null) return;
      // Only the first CanEdit part is searched; if it has no editable TextBlock, nothing is
      // edited.
      textblock = first.FindInVisualTree(x => x is TextBlock t && t.Editable) as TextBlock;
    }
    if (textblock != null) {
      // The current tool is cleared before TextBlock is set and the tool made current again, so
      // the TextBlock is in place when the tool becomes current.
      diagram.CurrentTool = null;
      tool.TextBlock = textblock;
      diagram.CurrentTool = tool;
    }
  }

  /// <summary>
  /// Check <see cref="Diagram.IsReadOnly"/> is false, <see cref="Diagram.AllowTextEdit"/> is true,
  /// and <see cref="Diagram.ToolManager"/> contains a <see cref="TextEditingTool"/>.
  /// You may also supply a specific <see cref="TextBlock"/> as <paramref name="textblock"/> to check.
  /// </summary>
  /// <seealso cref="EditTextBlock"/>
  public virtual bool CanEditTextBlock(TextBlock? textblock = null) {
    Diagram diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowTextEdit) return false;
    if (diagram.ToolManager.FindTool("TextEditing") == null) return false;
    if (textblock != null) {
      if (textblock == null) return false;
      var p = textblock.Part;
      if (p != null && p.CanEdit()) return true;
    } else {
      foreach (var p in diagram.Selection) {
        if (p.CanEdit()) {
          textblock = p.FindInVisualTree(x => x is TextBlock t && t.Editable) as TextBlock;
          if (textblock != null) return true;
        }
      }
    }
    return false;
  }

  /// <summary>
  /// Show the context menu of an object by invoking the
  /// tool's <see cref="ContextMenuTool.OpenMenu(bool, IHasContextMenu?)"/> method.
  /// </summary>
  /// <param name="obj">An object that implements <see cref="IHasContextMenu"/>;
  /// if null, the first selected part or else the diagram is used.</param>
  /// <remarks>
  /// This method does nothing if there is no <see cref="ContextMenuTool"/>
  /// or if no element with a context menu is found for the given <paramref name="obj"/>.
  /// </remarks>
  public virtual void ShowContextMenu(IHasContextMenu? obj = null) {
    Diagram diagram = Diagram;
    var tool = diagram.ToolManager.FindTool("ContextMenu") as ContextMenuTool;
    if (tool == null) return;
    // The target defaults to the first selected part, otherwise the diagram; CanShowContextMenu
    // chooses the same way.
    if (obj == null) {
      if (diagram.Selection.Count > 0) {
        obj = diagram.Selection.First();
      } else {
        obj = diagram;
      }
    }
    var obj2 = tool.FindElementWithContextMenu(obj);
    if (obj2 != null) {
      var e = diagram.LastInput;
      Point? p = null;
      // A GraphObject's menu is placed at its center. Otherwise the last input point is kept
      // unless it lies outside the viewport, in which case the viewport center is used. Example: a
      // viewport at (0, 0) sized 800 by 600 gives (400, 300).
      if (obj2 is GraphObject g)
        p = g.GetDocumentPoint(Spot.Center);
      else if (!diagram.ViewportBounds.Contains(e.DocumentPoint))
        p = new Point(diagram.ViewportBounds.X + diagram.ViewportBounds.Width / 2, diagram.ViewportBounds.Y + diagram.ViewportBounds.Height / 2);
      // LastInput is replaced by a button 2 release at that point before the tool opens the menu.
      if (p != null)
        diagram.LastInput = new InputEvent { Diagram = diagram, ViewPoint = diagram.TransformDocToView((Point)p), DocumentPoint = (Point)p, Button = 2, Up = true };
      diagram.CurrentTool = tool;
      tool.OpenMenu(false, obj2);
    }
  }

  /// <summary>
  /// Check that there is a <see cref="ContextMenuTool"/> and that it finds an element with a context menu
  /// for the given object, or if it is null, for the first selected part or else the diagram.
  /// </summary>
  /// <param name="obj">An object that implements <see cref="IHasContextMenu"/>.</param>
  /// <seealso cref="ShowContextMenu"/>
  public virtual bool CanShowContextMenu(IHasContextMenu? obj = null) {
    Diagram diagram = Diagram;
    var tool = diagram.ToolManager.FindTool("ContextMenu") as ContextMenuTool;
    if (tool == null) return false;
    if (obj == null) {
      if (diagram.Selection.Count > 0) {
        obj = diagram.Selection.First();
      } else {
        obj = diagram;
      }
    }
    if (tool.FindElementWithContextMenu(obj) == null) return false;
    return true;
  }

  #region Properties

  internal bool CopiesClipboardData { get { return _CopiesClipboardData; } set { _CopiesClipboardData = value; } }
  /// <summary>
  /// When copying, gets or sets whether links connected with copied nodes should be copied as well.
  /// </summary>
  /// <value>
  /// The default value is true.
  /// </value>
  /// <seealso cref="CopySelection"/>
  public bool CopiesConnectedLinks { get { return _CopiesConnectedLinks; } set { _CopiesConnectedLinks = value; } }
  /// <summary>
  /// When deleting, gets or sets whether links connected with deleted nodes should be deleted as well.
  /// </summary>
  /// <value>
  /// The default value is true.
  /// </value>
  /// <seealso cref="DeleteSelection"/>
  public bool DeletesConnectedLinks { get { return _DeletesConnectedLinks; } set { _DeletesConnectedLinks = value; } }
  /// <summary>
  /// When copying, gets or sets whether the complete trees of the selected nodes should be copied as well.
  /// </summary>
  /// <value>
  /// The default value is false.
  /// </value>
  public bool CopiesTree { get { return _CopiesTree; } set { _CopiesTree = value; } }
  /// <summary>
  /// When deleting, gets or sets whether the complete trees of the selected nodes should be deleted as well.
  /// </summary>
  /// <value>
  /// The default value is false.
  /// </value>
  public bool DeletesTree { get { return _DeletesTree; } set { _DeletesTree = value; } }
  /// <summary>
  /// When copying, gets or sets whether the tree parent key should be kept for copies whose tree parent was not copied.
  /// </summary>
  /// <value>
  /// The default value is false.
  /// </value>
  public bool CopiesParentKey { get { return _CopiesParentKey; } set { _CopiesParentKey = value; } }
  /// <summary>
  /// When copying, gets or sets whether the group key should be kept for copies whose group was not copied.
  /// </summary>
  /// <value>
  /// The default value is false.
  /// </value>
  public bool CopiesGroupKey { get { return _CopiesGroupKey; } set { _CopiesGroupKey = value; } }

  /// <summary>
  /// This property is used by <see cref="GroupSelection"/> and <see cref="CanGroupSelection"/>.
  /// </summary>
  /// <value>
  /// <para>
  /// The default value is null.
  /// </para>
  /// <para>
  /// This value can either be a node data object
  /// or a <see cref="Group"/> instance, which gets copied when grouping.
  /// </para>
  /// </value>
  /// <seealso cref="GroupSelection"/>
  /// <seealso cref="CanGroupSelection"/>
  public object? ArchetypeGroupData { get { return _ArchetypeGroupData; } set { _ArchetypeGroupData = value; } }

  /// <summary>
  /// This predicate determines whether a given <see cref="Part"/> may become a member of a given
  /// <see cref="Group"/>.
  /// This property provides a function that is called by <see cref="IsValidMember(Group?, Part)"/>.
  /// </summary>
  /// <value>
  /// This value must be null or a function that returns true when the given <see cref="Part"/> may become a member of the given <see cref="Group"/>.
  /// The default value is null.
  /// </value>
  /// <remarks>
  /// For restrictions that apply to a particular group, use <see cref="Group.MemberValidation"/>.
  /// </remarks>
  public Func<Group, Part, bool>? MemberValidation { get { return _MemberValidation; } set { _MemberValidation = value; } }
  /// <summary>
  /// This factor multiplies the <see cref="Diagram.Scale"/> when calling <see cref="IncreaseZoom(double)"/>,
  /// and divides it when calling <see cref="DecreaseZoom(double)"/>.
  /// </summary>
  /// <value>
  /// The default value is 1.05. The value must be greater than 1.
  /// </value>
  public double ZoomFactor {
    get { return _ZoomFactor; }
    set {
      if (!Util.IsFinite(value)) Trace.NumberError(value, nameof(ZoomFactor));
      // !(value > 1) also rejects NaN, which a value <= 1 test would let through.
      if (!(value > 1)) Trace.ArgumentRangeError(nameof(value), $"ZoomFactor must be larger than 1.0, not: {value}");
      _ZoomFactor = value;
    }
  }
  /// <summary>
  /// This property specifies how long a pause to insert between expanding each collapsed tree parent or group
  /// when scrolling to a part that is hidden inside them.
  /// </summary>
  /// <value>
  /// The default is 200 msec.
  /// </value>
  internal double ScrollToPartPause {
    get { return _ScrollToPartPause; }
    set {
      // A pause of zero or less makes ScrollToPart skip expanding collapsed ancestors and only
      // center the part.
      if (!Util.IsFinite(value)) Trace.NumberError(value, nameof(ScrollToPartPause));
      _ScrollToPartPause = value;
    }
  }

  #endregion Properties

  #region Support methods

  /// <summary>
  /// This determines the effective collection of parts given a collection of parts to be
  /// moved, taking into consideration group memberships and link connectivity.
  /// </summary>
  /// <param name="parts"></param>
  /// <param name="options">DraggingOptions that were to be applied to the collection.</param>
  /// <returns>Collection of parts related to the given collection of parts</returns>
  /// <remarks>
  /// If no options are given, this uses the options of the DraggingTool when it is running,
  /// or else the diagram's default dragging options.
  /// </remarks>
  public virtual IDictionary<Part, DraggingInfo> ComputeEffectiveCollection(IEnumerable<Part>? parts, DraggingOptions? options = null) {
    Diagram diagram = Diagram;
    var tool = diagram.ToolManager.FindTool("Dragging") as DraggingTool;
    var dragging = diagram.CurrentTool == tool;
    // Without options, the DraggingTool's options are used while it is the current tool, otherwise
    // the diagram defaults.
    if (options == null) options = dragging ? tool?.DragOptions : diagram._DefaultDragOptions;
    var result = new Dictionary<Part, DraggingInfo>();
    if (parts == null) return result;
    foreach (var p in parts) {
      diagram.GatherMembers(result, p, dragging, options, false);
    }
    // don't treat the specifically dragged link specially
    if (diagram.DraggedLink != null && options!.DragsLink) return result;
    // remove links that are not connected with any of the remaining nodes
    foreach (var p in parts) {
      // A link whose connected end node is not in the result is dropped, so it isn't moved apart
      // from that node; a link with no node at an end is kept. Example: a link from A to B with
      // only A gathered is removed.
      if (p is Link l) {
        var fromnode = l.FromNode;
        if (fromnode != null && !result.ContainsKey(fromnode)) {
          result.Remove(p);
          continue;
        }
        var tonode = l.ToNode;
        if (tonode != null && !result.ContainsKey(tonode)) {
          result.Remove(p);
        }
      }
    }
    return result;
  }
  #endregion Support methods
}

}
