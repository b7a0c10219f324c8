namespace Northwoods.Go.Tools;

/// <summary>
/// This tool lets the user edit the text of a <see cref="TextBlock"/> in place.
/// </summary>
/// <remarks>
/// It starts on a mouse-up over an <see cref="TextBlock.Editable"/> text block of a part that was already
/// selected, or from <see cref="CommandHandler.EditTextBlock"/>. It shows the text block's own
/// <see cref="TextBlock.TextEditor"/> or else the <see cref="DefaultTextEditor"/>; <see cref="AcceptText"/>
/// validates the new text, sets it in a transaction and raises <b>TextEdited</b>; Escape cancels.
/// </remarks>
public class TextEditingTool : Tool {
  private IHostInfo _Editor;

  /// <summary>
  /// The constructor sets the <see cref="Tool.Name"/> to "TextEditing".
  /// </summary>
  public TextEditingTool() {
    Name = "TextEditing";
  }

  /// <summary>Gets or sets the text block being edited.</summary>
  public TextBlock TextBlock { get; set; }
  /// <summary>Gets or sets the editor used when the text block has no <see cref="TextBlock.TextEditor"/> of its own.</summary>
  public IHostInfo DefaultTextEditor { get; set; }
  /// <summary>Gets or sets the smallest scale at which the editor shows text. The default is 1.</summary>
  public double MinimumEditorScale { get; set; } = 1;
  /// <summary>Gets or sets whether all the text is selected when the editor is shown. The default is true.</summary>
  public bool SelectsTextOnActivate { get; set; } = true;
  /// <summary>Gets or sets the state of the editing.</summary>
  public TextEditingState State { get; set; }

  /// <summary>
  /// This tool can start on a left-button mouse-up that did not drag, over an editable text block
  /// of a part that is selected and may be edited, when the diagram allows editing text.
  /// </summary>
  public override bool CanStart() {
    if (!IsEnabled) return false;
    var diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly || !diagram.AllowTextEdit) return false;
    if (!diagram.LastInput.Left || IsBeyondDragSize()) return false;
    return FindTextBlock() != null;
  }

  private TextBlock FindTextBlock() {
    var tb = Diagram.FindElementAtNoTemp<GraphObject>(Diagram.LastInput.DocumentPoint) as TextBlock;
    if (tb == null || !tb.Editable) return null;
    var part = tb.Part;
    return part != null && part.IsSelected && part.CanEdit() ? tb : null;
  }

  /// <summary>
  /// When made current with a <see cref="TextBlock"/> already set, as <see cref="CommandHandler.EditTextBlock"/>
  /// does, start editing it at once.
  /// </summary>
  public override void DoStart() {
    if (!IsActive && TextBlock != null) DoActivate();
  }

  /// <summary>
  /// Show the editor for the <see cref="TextBlock"/>, or for the one at the mouse point.
  /// </summary>
  public override void DoActivate() {
    if (IsActive) return;
    TextBlock ??= FindTextBlock();
    var tb = TextBlock;
    if (tb == null) return;
    IsActive = true;
    State = TextEditingState.Active;
    _Editor = tb.TextEditor ?? DefaultTextEditor;
    (_Editor as IShowHidable)?.Show(tb, Diagram, this);
    State = TextEditingState.Editing;
  }

  /// <summary>
  /// Hide the editor.
  /// </summary>
  public override void DoDeactivate() {
    (_Editor as IShowHidable)?.Hide(Diagram, this);
    _Editor = null;
    IsActive = false;
  }

  /// <summary>
  /// Forget the text block.
  /// </summary>
  public override void DoStop() {
    TextBlock = null;
    State = TextEditingState.None;
  }

  /// <summary>
  /// A mouse-down outside the editor while editing accepts the text, as losing the focus does;
  /// if that ends the editing, the mouse-down goes on to the tool that is then current.
  /// </summary>
  public override void DoMouseDown() {
    if (!IsActive) return;
    AcceptText(TextEditingAccept.LostFocus);
    var diagram = Diagram;
    if (diagram.CurrentTool != this) diagram.CurrentTool.DoMouseDown();
  }

  /// <summary>
  /// Accept the text in the editor: if the text block's <see cref="TextBlock.TextValidation"/> rejects it,
  /// the state becomes <see cref="TextEditingState.Invalid"/>, the <see cref="TextBlock.ErrorFunction"/> is
  /// called and the editor is shown again; otherwise a changed text is set in a transaction, the
  /// <see cref="TextBlock.TextEdited"/> function is called and <b>TextEdited</b> is raised, and the tool stops.
  /// </summary>
  /// <param name="reason">what accepted the text: Enter, Tab, or the editor losing the focus</param>
  public virtual void AcceptText(TextEditingAccept reason) {
    var tb = TextBlock;
    if (!IsActive || tb == null) return;
    var diagram = Diagram;
    var oldtext = tb.Text;
    var newtext = _Editor?.Value() ?? oldtext;
    State = TextEditingState.Validating;
    if (tb.TextValidation != null && !tb.TextValidation(tb, oldtext, newtext)) {
      State = TextEditingState.Invalid;
      tb.ErrorFunction?.Invoke(this, oldtext, newtext);
      (_Editor as IShowHidable)?.Show(tb, diagram, this);
      return;
    }
    State = TextEditingState.Validated;
    if (newtext != oldtext) {
      StartTransaction(Name);
      try {
        tb.Text = newtext;
        tb.TextEdited?.Invoke(tb, oldtext, newtext);
        TransactionResult = Name;
        diagram.RaiseTextEdited(tb, oldtext);
      } finally {
        StopTransaction();
      }
    }
    StopTool();
  }
}

public enum TextEditingState {
  None = 0,
  Active = 1,
  Editing = 2,
  Validating = 3,
  Invalid = 4,
  Validated = 5,
}
