using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

using Northwoods.Go.Tools;

namespace Northwoods.Go.Wpf;

/// <summary>
/// The TextEditor class that is used by <see cref="TextEditingTool"/>.
/// </summary>
/// <remarks>
/// Gets the value from the <see cref="TextBlock"/> and sets the <see cref="System.Windows.Controls.TextBox.Text"/>.
/// </remarks>

internal sealed class TextEditor : IHostInfo, IShowHidable {
  private TextBlock? _TextBlock;
  private Diagram? _Diagram;
  private TextEditingTool? _Tool;
  /// <summary>
  /// Background shown while the tool's state is Invalid.
  /// </summary>
  private static readonly SolidColorBrush _InvalidBrush = Brushes.LightCoral;
  /// <summary>
  /// Static scratch copy of the edited TextBlock, remeasured on each text change to size the box.
  /// Hide clears it.
  /// </summary>
  private static TextBlock? _TempText;
  private readonly TextBox _TextBox;

  /// <summary>
  /// Binds the editor to a given <see cref="TextBox"/>.
  /// </summary>
  /// <param name="textBox"></param>
  public TextEditor(TextBox textBox) {
    _TextBox = textBox;
    textBox.KeyDown += OnKeyDown;
    textBox.TextChanged += OnTextChanged;
  }

  /// <summary>
  /// Shows the TextBox under a specified <see cref="GraphObject"/>'s position and settings.
  /// </summary>
  /// <param name="g"></param>
  /// <param name="d"></param>
  /// <param name="t"></param>
  /// <remarks>
  /// If the Tool is <see cref="TextEditingState.Invalid"/>, set the Background of the TextBox to the invalid color.
  /// Else, give properties to the TextEditor based off of those of the TextBlock.
  /// </remarks>
  public void Show(GraphObject g, Diagram d, Tool t) {
    _TextBlock = g as TextBlock;
    _Diagram = d;
    _Tool = t as TextEditingTool;
    // If any piece is missing, the box is left hidden and unchanged.
    if (_TextBlock == null || _Diagram == null || _Tool == null || _Tool.TextBlock is null || _TextBox == null) {
      return;
    }

    var tb = _TextBlock;
    var box = _TextBox;
    _TempText = (TextBlock)tb.Copy();
    // In the Invalid state, text, font and position stay as they were, so the user keeps editing
    // the rejected value.
    if (_Tool.State == TextEditingState.Invalid) {
      box.Background = _InvalidBrush;
      box.Focus();
      return;
    }
    // Any other state shows the box's own background again.
    box.ClearValue(Control.BackgroundProperty);
    box.Text = tb.Text;
    // Font size is the TextBlock's Skia size times the combined text scale, e.g. 12 at scale 1.5
    // gives 18.
    var font = tb.Font.SysFont;
    float scale = _GetTextScale();
    box.FontFamily = font.FontFamily;
    box.FontSize = tb.Font.SkFont.Size * scale;
    box.FontStyle = font.Style;
    box.FontWeight = font.Weight;
    switch (tb.TextAlign) {
      case TextAlign.Center:
        box.TextAlignment = TextAlignment.Center;
        break;
      case TextAlign.Right:
      case TextAlign.End:
        box.TextAlignment = TextAlignment.Right;
        break;
      case TextAlign.Start:
      case TextAlign.Left:
        box.TextAlignment = TextAlignment.Left;
        break;
    }
    switch (tb.Wrap) {
      case TextWrap.None:
        box.TextWrapping = TextWrapping.NoWrap;
        break;
      case TextWrap.Fit:
        box.TextWrapping = TextWrapping.Wrap;
        break;
      case TextWrap.DesiredSize:
        box.TextWrapping = TextWrapping.WrapWithOverflow;
        break;
      // BreakAll has no separate WPF mode and wraps like Fit.
      case TextWrap.BreakAll:
        box.TextWrapping = TextWrapping.Wrap;
        break;
    }
    box.AcceptsReturn = tb.IsMultiline;

    // Set the position of the Text Box.
    box.Dispatcher.InvokeAsync(() => {
      // Deferred to Background priority so pending layout and render work runs first.
      var r = _GetInitialBounds();
      box.Width = r.Width;
      box.Height = r.Height;
      // The box's Canvas scrolls, and the drawing canvas sits in it at the scroll offset, so
      // adding that offset places the box over the TextBlock's view point.
      var sv = d.Control._ScrollViewer;
      Canvas.SetLeft(box, r.Left + sv.HorizontalOffset);
      Canvas.SetTop(box, r.Top + sv.VerticalOffset);
      box.Visibility = Visibility.Visible;
      box.Focus();
      if (_Tool.SelectsTextOnActivate) {
        box.SelectAll();
      }
    }, DispatcherPriority.Background);
  }

  /// <summary>
  /// Hides the TextEditor.
  /// </summary>
  /// <param name="d"></param>
  /// <param name="t"></param>
  public void Hide(Diagram d, Tool t) {
    _TextBox.Visibility = Visibility.Hidden;
    // Assumes a prior Show set the diagram. Focus goes back to the diagram so its tools get
    // keyboard input again.
    _Diagram!.Focus();
    _TextBlock = null;
    _Diagram = null;
    _Tool = null;
    _TempText = null;
  }

  /// <summary>
  /// Get the current value in text of the TextEditor.
  /// </summary>
  /// <returns></returns>
  public string Value() {
    return _TextBox.Text;
  }

  private void OnKeyDown(object sender, KeyEventArgs e) {
    if (HandleKey(e.Key)) {
      e.Handled = true;
    }
  }

  private void OnTextChanged(object sender, TextChangedEventArgs e) {
    if (_TextBox == null || _TempText is null) return;
    // The box is resized to fit the current text, measured with the TextBlock's own font and no
    // width limit.
    _TempText.Text = _TextBox.Text;
    _TempText.Measure(double.PositiveInfinity, double.PositiveInfinity);
    var size = _GetSize(_TempText);
    _TextBox.Width = size.Width;
    _TextBox.Height = size.Height;
  }

  private bool HandleKey(Key key) {
    // Handled keys are marked handled so the TextBox does not also act on them.
    if (key == Key.Escape) {
      _Tool?.DoCancel();
      _Diagram?.DoFocus();
      return true;
    }
    if (key == Key.Enter) {
      var tb = _Tool!.TextBlock;
      // In a multiline block, Enter is left unhandled so the TextBox inserts a newline.
      if (tb!.IsMultiline) return false;
      AcceptText(TextEditingAccept.Enter);
      return true;
    }
    if (key == Key.Tab) {
      AcceptText(TextEditingAccept.Tab);
      return true;
    }
    return false;
  }

  private bool AcceptText(TextEditingAccept reason, bool force = false) {
    if (_Tool != null) {
      _Tool.AcceptText(reason);
      return true;
    }
    return false;
  }

  private Rect _GetInitialBounds() {
    if (_Diagram is null || _Tool is null || _Tool.TextBlock is null) {
      return new Rect(0, 0, 100, 100);
    }
    var tb = _Tool.TextBlock;
    var size = _GetSize(tb);
    var pad = _TextBox.Padding;
    var pt = _Diagram.TransformDocToView(tb.GetDocumentPoint(Spot.TopLeft));
    // Offset by the padding so the text inside the box lines up with the TextBlock's top-left.
    return new Rect(pt.X - pad.Left, pt.Y - pad.Top, size.Width, size.Height);
  }

  private Size _GetSize(TextBlock tb) {
    var mb = tb.MeasuredBounds;
    var pad = _TextBox.Padding;
    var padw = pad.Left + pad.Right;
    var padh = pad.Top + pad.Bottom;
    float scale = _GetTextScale();
    // Each side is at least 20 units, with 10 wide and 3 high of slack, then scaled and padded.
    // E.g. 50x14 at scale 2 with padding 2 per side gives 124x44.
    return new Size(
      Math.Max(mb.Width + 10, 20) * scale + padw,
      Math.Max(mb.Height + 3, 20) * scale + padh);
  }

  /// <summary>
  /// Gets the overall scale of the Text.
  /// </summary>
  /// <returns></returns>
  /// <remarks>
  /// The text's size is affected by the diagram's pixel ratio and scale as well as the scale of the text block itself.
  /// </remarks>
  private float _GetTextScale() {
    var dscale = _Diagram!.Scale * _Diagram._PixelRatio;
    var tscale = _TextBlock!.GetDocumentScale() * dscale;
    // The result never drops below the tool's MinimumEditorScale, however far the diagram is
    // zoomed out.
    if (tscale < _Tool!.MinimumEditorScale) {
      tscale = _Tool!.MinimumEditorScale;
    }
    return (float)tscale;
  }
}
