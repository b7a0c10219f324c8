namespace Northwoods.Go.Tools {

  /// <summary>
  /// This tool lets the user create a node when the user clicks in an empty space.
  /// </summary>
  /// <remarks>
  ///
  /// <para>
  /// The node is created from <see cref="ArchetypeNodeData" />, which must be set for this tool to start.
  /// By default the user must double-click; see <see cref="IsDoubleClick" />.
  /// </para>
  /// <para>
  /// You can override <see cref="CanStart" /> and <see cref="InsertPart" />
  /// to provide additional conditions and actions.
  /// </para>
  /// </remarks>
  public class ClickCreatingTool : Tool {

    private bool _IsGridSnapEnabled;
    private Point _FirstPoint;

    /// <summary>
    /// Constructor for this tool that sets its name to be "ClickCreating".
    /// </summary>
    public ClickCreatingTool() {
      this.Name = "ClickCreating";
      this.ArchetypeNodeData = null;
      IsDoubleClick = true;
      this._IsGridSnapEnabled = false;
      this._FirstPoint = new Point(0, 0);
    }

    /// <summary>
    /// This tool will not start if there is already a part at the mouse point,
    /// if <see cref="ArchetypeNodeData" /> is null, if the left button was not used,
    /// or if the mouse moved beyond the drag size.
    /// This tool also won't start if the diagram <see cref="Diagram.IsReadOnly">IsReadOnly</see> is true
    /// or does not allow inserting.
    /// </summary>
    public override bool CanStart() {
      if (!IsEnabled) return false;
      if (this.ArchetypeNodeData == null) return false;

      Diagram diagram = this.Diagram;

      if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
      if (!diagram.AllowInsert) return false;

      InputEvent evt = diagram.LastInput;
      if (!evt.Left) return false;

      if (IsBeyondDragSize()) return false;

      if (IsDoubleClick) {
        // The first click's view point is kept so the second click can be tested against it.
        if (diagram.LastInput.ClickCount == 1) {
          _FirstPoint = diagram.LastInput.ViewPoint;
        }

        // Only the second click of a double click starts the tool; higher click counts do not.
        if (diagram.LastInput.ClickCount != 2) return false;
        if (IsBeyondDragSize(_FirstPoint)) return false;  // can't drag to start double-click
      } else {
        // In single-click mode a double click creates only one node, on its first click.
        if (diagram.LastInput.ClickCount != 1) return false;
      }

      if (diagram.CurrentTool != this && diagram.FindPartAt(diagram.LastInput.DocumentPoint, true) != null) {
        // if not already inserting a node, check to see if there's a part already
        return false;
      }

      return true;
    }

    /// <summary>
    /// This calls <see cref="InsertPart" /> at the mouse-up point.
    /// </summary>
    public override void DoMouseUp() {
      Diagram diagram = this.Diagram;
      if (IsActive) {
        InsertPart(diagram.LastInput.DocumentPoint);
      }
      this.StopTool();
    }

    /// <summary>
    /// Create a new <see cref="Part" /> as a copy of <see cref="ArchetypeNodeData" />.
    /// </summary>
    /// <remarks>
    /// If the archetype is a node-like <see cref="Part" />, a copy is added to the diagram;
    /// otherwise it is treated as node data, copied and added to the model.
    /// The new part is placed at the given location, snapped to the grid if
    /// <see cref="IsGridSnapEnabled" /> is true.
    /// If <see cref="Diagram.AllowSelect" /> is true, the selection is cleared and the new part is selected.
    /// This fires a <see cref="Diagram.PartCreated" /> event via <see cref="Diagram.RaisePartCreated" />
    /// within a transaction.
    /// </remarks>
    public virtual Part InsertPart(Point loc) {
      Diagram diagram = this.Diagram;

      var archetype = ArchetypeNodeData;
      if (archetype == null) return null;

      Part newPart = null;
      try {
        // ChangingSelection is raised before the transaction and ChangedSelection in the finally
        // block, so the two stay paired even if insertion throws.
        diagram.RaiseChangingSelection(diagram.Selection, null);
        this.StartTransaction(this.Name);
        // A Part archetype that is not node-like creates nothing; newPart stays null and placement
        // and selection are skipped.
        if (archetype is Part p1) {
          if (p1.IsNodeLike()) {
            p1.FreezeBindings();
            newPart = (Part)p1.Copy();
            if (newPart != null) diagram.Add(newPart);
          }
        } else if (archetype != null) {
          // archetype must be node data
          var d2 = diagram.Model.CopyNodeData(archetype);
          diagram.Model.AddNodeData(d2);
          // The part is found through the new data after adding it; if none was made it is null,
          // with the same effect.
          newPart = diagram.FindPartForData(d2);
        }

        if (newPart != null) {
          Point loc2 = new Point(loc.X, loc.Y);
          // Snapping starts from the requested point; without it the new part goes exactly at loc.
          if (IsGridSnapEnabled) loc2 = this.Diagram.SnapTo(newPart, loc, null);
          newPart.Location = loc2;
          if (diagram.AllowSelect) {
            diagram.ClearSelection(true);
            newPart.IsSelected = true;
          }
        }

        diagram.InvalidateDocumentBounds();
        // Set only after every earlier step succeeded; an exception leaves it unset when
        // StopTransaction runs in the finally block.
        this.TransactionResult = this.Name;
        diagram.RaisePartCreated(newPart, null);

      } finally {
        this.StopTransaction();
        diagram.RaiseChangedSelection(diagram.Selection, null);
      }

      return newPart;
    }

    #region properties

    /// <summary>
    /// Gets or sets the node data object to be copied.
    /// </summary>
    /// <value>This should be non-null; otherwise the tool cannot start.</value>
    public object ArchetypeNodeData { get; set; }

    /// <summary>
    /// Gets or sets whether to create a new node only when the user double-clicks (just like desktop icons).
    /// By default this is true.
    /// Otherwise a single-click will add a new node (just like menu items).
    /// </summary>
    public bool IsDoubleClick { get; set; }

    /// <summary>
    /// Gets or sets whether the new node should snap its location to the grid.
    /// </summary>
    /// <value>
    /// Default is false.
    /// </value>
    public bool IsGridSnapEnabled {
      get {
        return this._IsGridSnapEnabled;
      }
      set {
        this._IsGridSnapEnabled = value;
      }
    }
    #endregion
  }

}
