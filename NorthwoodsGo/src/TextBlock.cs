using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Northwoods.Go {

  /// <summary>
  /// A TextBlock displays editable text label in a variety of ways.
  /// </summary>
  public class TextBlock : GraphObject, PanelLayouts.IGraduatedObject {

    public TextBlock() {
      _Init();
    }

    public TextBlock(string txt) : this() {
      _Init();
      this.Text = txt;
    }

    // constructor helper
    private void _Init() {
      this._Flags |= F_ISMULTILINE;
    }

    private string _Text = "";
    private TextAlign _TextAlign = TextAlign.Default;
    private Flip _Flip;
    private Brush? _Stroke = "black";
    private Font _Font = new Font();
    private Spot _VerticalAlignment = Spot.Top;
    private TextOverflow _Overflow;
    private TextWrap _Wrap = TextWrap.DesiredSize;
    internal double _MaxLineWidth = 0;
    internal double _MaxPosition = 0;
    private int _MaxLines = int.MaxValue;

    private IHostInfo? _TextEditor = null;
    private Func<TextBlock, string, string, bool>? _TextValidation = null;
    private Action<TextBlock, string, string>? _TextEdited = null;
    private List<string>? _Choices = null;
    private Action<Tools.TextEditingTool, string, string>? _ErrorFunction = null;

    [Undocumented]
    protected override void CloneProtected(GraphObject c) {
      base.CloneProtected(c);
      TextBlock cc = (TextBlock)c;
      // The clone gets a Copy() of the settings object instead of sharing the same reference.
      if (this._GradElementSettings is not null) {
        cc._GradElementSettings = this._GradElementSettings.Copy();
      }
    }

    internal bool _IsNotGreekable {
      get {
        return (this._Flags & F_NOTGREEKABLE) != 0;
      }
      set {
        if (value) this._Flags |= F_NOTGREEKABLE;
        else this._Flags &= ~F_NOTGREEKABLE;
      }
    }

    internal void CopyGraduatedLabelPropertiesFrom(TextBlock elt) {
      // The label copy is always enabled and visible, whatever the source's flags are.
      this._Flags = elt._Flags | F_ENABLED
                               | F_VISIBLE;
      this._Opacity = elt.Opacity;
      this._Background = elt.Background;
      this._DesiredSize = elt.DesiredSize;
      this._MinSize = elt.MinSize;
      this._MaxSize = elt.MaxSize;
      if (elt._LocalTransform is not null)
        this._LocalTransform = elt._LocalTransform.Copy();
      else
        this._LocalTransform = null;
      this._Scale = elt.Scale;
      this._Angle = elt.Angle;
      this._Stretch = elt.Stretch;
      this._Margin = elt.Margin;
      this._Alignment = elt.Alignment;
      this._AlignmentFocus = elt.AlignmentFocus;
      this.SegmentFraction = elt.SegmentFraction;
      this.SegmentOffset = elt.SegmentOffset;
      this.SegmentOrientation = elt.SegmentOrientation;
      // A null source clip leaves this label's current clip in place.
      if (elt._ClipRect != null)
        this._ClipRect = elt._ClipRect;
      this._ShadowVisible = elt.ShadowVisible;

      this._Text = elt._Text;
      this._Stroke = elt._Stroke;
      this._Font = elt._Font;
      this._TextAlign = elt._TextAlign;
      this._Flip = elt._Flip;
      this._VerticalAlignment = elt._VerticalAlignment;
      this._Overflow = elt._Overflow;
      this._Wrap = elt._Wrap;
      // Cleared so the line height is looked up again for this instance.
      this._FontHeight = null;
      this._SpacingAbove = elt._SpacingAbove;
      this._SpacingBelow = elt._SpacingBelow;
      this._Formatting = elt._Formatting;
      this._MaxLines = elt._MaxLines;
      this._LastAvailableWidth = elt._LastAvailableWidth;
      this.Interval = elt.Interval;
      this.GraduatedFunction = elt.GraduatedFunction;
      this.GraduatedSkip = elt.GraduatedSkip;
    }

    /// <summary>
    /// Puts back the text, angle and line layout from a saved mark without measuring. Arrange runs
    /// only when the mark has actual bounds.
    /// </summary>
    internal void RestoreMeasurements(PanelLayouts.GraduatedMark labinfo) {
      this._Text = labinfo.Text;
      // A missing angle or line count becomes 0.
      this._Angle = labinfo.LabelAngle.HasValue ? (double)labinfo.LabelAngle : 0;
      this.LineCount = labinfo.LineCount.HasValue ? (int)labinfo.LineCount : 0;
      this.SetMetrics(labinfo.Lines);
      {
        var nb = labinfo.NaturalBounds;
        if (nb.HasValue) {
          this._NaturalBounds = (Rect)labinfo.NaturalBounds;
        }
        var ab = labinfo.ActualBounds;
        if (ab.HasValue) {
          var rect = (Rect)labinfo.ActualBounds;
          this.Arrange(rect.X, rect.Y, rect.Width, rect.Height, null);
        }
      }
    }

    /// <returns>A string that describes this TextBlock.</returns>
    [Undocumented]
    public override string ToString() {
      // Texts of up to 22 characters are shown whole. Longer ones are cut to 20 characters plus
      // "...".
      if (this._Text.Length > 22)
        return "TextBlock(\"" + this._Text.Substring(0, 20) + "\"...)";
      else
        return "TextBlock(\"" + this._Text + "\")";
    }

    /// <summary>
    /// While these are null, DrawPart uses 0.75 and 0.8 of the line height.
    /// </summary>
    internal static Func<TextBlock, double, double>? BaselineComputation = null;
    internal static Func<TextBlock, double, double>? UnderlineComputation = null;

    internal static Regex _WhitespaceRegex = new Regex("[\u0020\u200B\u00AD]"); // space, \u200B zero-width space, \u00AD soft (discretionary) hyphen can cause a word wrap

    internal static Dictionary<Font, double> _FontHeightMap = new Dictionary<Font, double>();
    internal static int _FontHeightMapCount = 0;

    internal static Dictionary<Font, double> _FontEllipsisWidth = new Dictionary<Font, double>();
    internal static int _FontEllipsisWidthCount = 0;

    internal static string _EllipsisCharacter = "...";

    /// <summary>
    /// This static function returns the ellipsis string
    /// drawn for <see cref="Overflow" /> when set to TextOverflow.Ellipsis,
    /// and when there are too many characters to be displayed.
    /// </summary>
    [Undocumented]
    public static string GetEllipsis() {
      return _EllipsisCharacter;
    }

    [Undocumented]
    public static void SetEllipsis(string val) {
      _EllipsisCharacter = val;
      // The cached widths were measured for the old string, so they are dropped with it.
      _FontEllipsisWidth = new Dictionary<Font, double>();
      _FontEllipsisWidthCount = 0;
    }

    /// <summary>
    /// Gets or sets the function for computing the baseline of the text, given the height of a line of text.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is 0.75.
    /// You may set this property to null to return it to its initial state.
    /// </para>
    /// </remarks>
    public static Func<TextBlock, double, double>? GetBaseline() {
      return BaselineComputation;
    }
    public static void SetBaseline(Func<TextBlock, double, double>? value) {
      BaselineComputation = value;
    }

    /// <summary>
    /// This static function is used to specify the fraction value applied to text height used when drawing the underline decoration.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The default value is 0.8.
    /// You may set this property to null to return it to its initial state.
    /// </para>
    /// </remarks>
    public static Func<TextBlock, double, double>? GetUnderline() {
      return UnderlineComputation;
    }
    public static void SetUnderline(Func<TextBlock, double, double>? value) {
      UnderlineComputation = value;
    }

    /// <summary>
    /// Gets or sets the font used to draw the text.
    /// </summary>
    public Font Font {
      get {
        return this._Font;
      }
      set {
        var old = this._Font;
        if (old != value) {
          this._Font = value;
          // The cached line height belongs to the old font.
          this._FontHeight = null;
          this.InvalidateMeasure();
          this.RaiseChanged("Font", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the text that is being shown by this TextBlock.
    /// </summary>
    public string Text {
      get {
        return this._Text;
      }
      set {
        var old = this._Text;
        if (old != value) {
          this._Text = value;
          this.InvalidateMeasure();
          this.RaiseChanged("Text", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the horizontal alignment of the text in the bounds of the containing panel.
    /// </summary>
    /// <remarks>
    /// The default value is TextAlign.Default.
    /// </remarks>
    public TextAlign TextAlign {
      get {
        return this._TextAlign;
      }
      set {
        var old = this._TextAlign;
        if (old != value) {
          this._TextAlign = value;
          // Alignment does not change the size, so a redraw is enough.
          this.InvalidateDraw();
          this.RaiseChanged("TextAlign", old, value);
        }
      }
    }

    public Flip Flip {
      get {
        return this._Flip;
      }
      set {
        var old = this._Flip;
        if (old != value) {
          this._Flip = value;
          this.InvalidateDraw();
          this.RaiseChanged("Flip", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the vertical placement of the text inside in the bounds of the containing panel.
    /// The default is Spot.Top.
    /// </summary>
    /// <remarks>
    /// This is different from the <see cref="Alignment" /> property, which affects how this TextBlock is positioned.
    /// <para>
    /// Equivalent to the HTML <c>vertical-align</c> CSS style property.
    /// </para>
    /// </remarks>
    public Spot VerticalAlignment {
      get {
        return this._VerticalAlignment;
      }
      set {
        var old = this._VerticalAlignment;
        if (old != value) {
          if (Diagram.Debug && value.IsNoSpot()) Trace.ArgumentError("value", "TextBlock.VerticalAlignment for " + this + " must be a real Spot, not:" + value.ToString());
          this._VerticalAlignment = value;
          // Vertical placement only moves the text within its bounds, so rearranging is enough.
          this.InvalidateArrange();
          this.RaiseChanged("VerticalAlignment", old, value);
        }
      }
    }

    /// <summary>
    /// Gets the natural bounds of this object, measuring the text if needed.
    /// </summary>
    [Undocumented]
    public override Rect NaturalBounds {
      get {
        if (!this._NaturalBounds.IsReal()) {
          var textInfo = Diagram._TextInfo;
          // A huge width, so the text is measured without wrapping.
          var s = this.MeasureString(this._Text, 999999, textInfo);
          var w = s.Width;
          var h = this.ComputeHeight(w, textInfo);
          var ds = this.DesiredSize;
          // An explicit DesiredSize overrides the measured size in each dimension separately.
          if (!double.IsNaN(ds.Width)) w = ds.Width;
          if (!double.IsNaN(ds.Height)) h = ds.Height;
          this._NaturalBounds.Width = w;
          this._NaturalBounds.Height = h;
        }
        return this._NaturalBounds;
      }
    }

    /// <summary>
    /// Gets or sets whether this text block can display on multiple lines.
    /// If it is multiline, it will interpret \r\n and \r as new-line characters,
    /// because \n may not be typable by users.
    /// The default value is true.
    /// </summary>
    public bool IsMultiline {
      get {
        return (this._Flags & F_ISMULTILINE) != 0;
      }
      set {
        var old = (this._Flags & F_ISMULTILINE) != 0;
        if (old != value) {
          // XOR is correct here because it runs only when the value really changes.
          this._Flags ^= F_ISMULTILINE;
          this.InvalidateMeasure();
          this.RaiseChanged("IsMultiline", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether there should be an underline decoration for this text.
    /// The default value is false.
    /// </summary>
    public bool IsUnderline {
      get {
        return (this._Flags & F_UNDERLINE) != 0;
      }
      set {
        var old = (this._Flags & F_UNDERLINE) != 0;
        if (old != value) {
          this._Flags ^= F_UNDERLINE;
          this.InvalidateDraw();
          this.RaiseChanged("IsUnderline", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether there should be a strikethrough decoration for this text.
    /// The default value is false.
    /// </summary>
    public bool IsStrikethrough {
      get {
        return (this._Flags & F_STRIKETHROUGH) != 0;
      }
      set {
        var old = (this._Flags & F_STRIKETHROUGH) != 0;
        if (old != value) {
          this._Flags ^= F_STRIKETHROUGH;
          this.InvalidateDraw();
          this.RaiseChanged("IsStrikethrough", old, value);
        }
      }
    }

    public TextWrap Wrap {
      get {
        return this._Wrap;
      }
      set {
        var old = this._Wrap;
        if (old != value) {
          this._Wrap = value;
          this.InvalidateMeasure();
          this.RaiseChanged("Wrap", old, value);
        }
      }
    }

    public TextOverflow Overflow {
      get {
        return this._Overflow;
      }
      set {
        var old = this._Overflow;
        if (old != value) {
          this._Overflow = value;
          this.InvalidateMeasure();
          this.RaiseChanged("Overflow", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the brush used to draw the text.
    /// </summary>
    public Brush? Stroke {
      get {
        return this._Stroke;
      }
      set {
        var old = this._Stroke;
        if (old != value) {
          this._Stroke = value;
          this.InvalidateDraw();
          this.RaiseChanged("Stroke", old, value);
        }
      }
    }

    /// <summary>
    /// Gets the number of lines of text being shown.
    /// </summary>
    public int LineCount { get; private set; }

    /// <summary>
    /// Gets the height of a single line of text in the current font.
    /// </summary>
    public double LineHeight {
      get {
        return this.GetStringHeight(Diagram._TextInfo);
      }
    }

    /// <summary>
    /// Gets or sets whether the user may edit this text in place.
    /// </summary>
    public bool Editable {
      get {
        return (this._Flags & F_EDITABLE) != 0;
      }
      set {
        var old = (this._Flags & F_EDITABLE) != 0;
        if (old != value) {
          this._Flags ^= F_EDITABLE;
          this.RaiseChanged("Editable", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets the object that provides the text editor controls that will be shown when a user is editing this text.
    /// </summary>
    public IHostInfo? TextEditor {
      get {
        return this._TextEditor;
      }
      set {
        var old = this._TextEditor;
        if (old != value) {
          this._TextEditor = value;
          this.RaiseChanged("TextEditor", old, value);
        }
      }
    }

    public Action<Tools.TextEditingTool, string, string>? ErrorFunction {
      get {
        return this._ErrorFunction;
      }
      set {
        var old = this._ErrorFunction;
        if (old != value) {
          this._ErrorFunction = value;
          this.RaiseChanged("ErrorFunction", old, value);
        }
      }
    }

    /// <summary>
    /// This function draws this TextBlock, as positioned by its containing panel.
    /// </summary>
    internal override void DrawProtected(IDrawingContext context, Diagram diagram) {
      // Nothing at all is drawn when there is no brush or the text is empty, so the decoration
      // lines are skipped as well.
      if (this._Stroke is null || this._Text.Length == 0) return;
      var textInfo = Diagram._TextInfo;
      var b = this.NaturalBounds;
      var ab = this.ActualBounds;
      var w = b.Width;
      var h = b.Height;
      var stringheight = this.GetStringHeight(textInfo);

      context.Font = this._Font;
      var align = context.TextAlign = this._TextAlign;
      var isRTL = diagram._IsRTL;
      // Default means the start of the reading direction and End means its end. In left-to-right
      // diagrams these are Left and Right; in right-to-left diagrams they are swapped.
      if (align == TextAlign.Default) {
        align = isRTL ? TextAlign.Right : TextAlign.Left;
      } else if (align == TextAlign.End) {
        align = isRTL ? TextAlign.Left : TextAlign.Right;
      }

      var isUnderline = this.IsUnderline;
      var isStrikethrough = this.IsStrikethrough;

      this.SetBrush(context, this._Stroke, true, b, ab);
      // The second brush call is made only when an underline or strikethrough will be stroked in
      // DrawPart.
      if (isUnderline || isStrikethrough) {
        this.SetBrush(context, this._Stroke, false, b, ab);
      }

      double rx = 0, ry = 0;
      double rw = w;

      // hardcoded threshold for text greeking, should really be exposed as property
      var simple = false;
      // Greeking applies only when drawing into the diagram's own context and only when the
      // rendering hint is true.
      if (diagram._Ctx == context && !this._IsNotGreekable) {
        var greek = diagram.GetRenderingHint("textGreeking");
        if (greek is bool && (bool)greek) {
          // For example, 12-high text at document scale 1 and diagram scale 0.2 is 2.4 pixels, so
          // a bar is drawn.
          if (stringheight * this.GetDocumentScale() * diagram.Scale < 3) simple = true;  // if less than three vertical pixels of text, just draw a line rather than real letters
        }
      }

      double spaceabove = this._SpacingAbove;
      double spacebelow = this._SpacingBelow;

      // Translating and then scaling mirrors the drawing within its own w by h box, so the flipped
      // text stays in place.
      switch (this.Flip) {
      case Flip.Horizontal: context.Translate(w, 0); context.Scale(-1, 1); break;
      case Flip.Vertical: context.Translate(0, h); context.Scale(1, -1); break;
      case Flip.Both: context.Translate(w, h); context.Scale(-1, -1); break;
      }
      context.CommitTransform();

      var numlines = this.LineCount;
      var linesheight = (spaceabove + stringheight + spacebelow) * numlines;
      // Vertical alignment applies only when there is spare height; otherwise lines start at the
      // top and overflow below. ry = Y * (h - linesheight) + OffsetY, so h 100, lines totalling 40
      // and Spot.Center give 30.
      if (h > linesheight) {
        var spot = this._VerticalAlignment;
        ry = (((spot.Y) * h) - ((spot.Y) * linesheight) + (spot.OffsetY));
      }

      // A single line lives in _FirstLine. The lists exist only once AddLine has seen a second
      // line.
      if (numlines == 1 && this._FirstLine is not null) {
        var stringwidth = this._MaxLineWidth;
        // Clamped so that alignment and decorations never reach past the available width.
        if (stringwidth > rw) stringwidth = rw;
        ry += spaceabove;
        this.DrawPart(this._FirstLine, context, rx, ry, rw, stringheight, stringwidth, simple, align, isUnderline, isStrikethrough);
      } else if (this._ArrSize is not null && this._ArrText is not null) {
        for (var i = 0; i < numlines; i++) {
          var stringwidth = this._ArrSize[i];
          if (stringwidth > rw) stringwidth = rw;
          ry += spaceabove;
          this.DrawPart(this._ArrText[i], context, rx, ry, rw, stringheight, stringwidth, simple, align, isUnderline, isStrikethrough);
          ry += stringheight + spacebelow;
        }
      }

      // Undoes the flip in reverse order, so the context transform is left as it was before.
      switch (this.Flip) {
      case Flip.Horizontal: context.Scale(-1, 1); context.Translate(-w, 0); break;
      case Flip.Vertical: context.Scale(1, -1); context.Translate(0, -h); break;
      case Flip.Both: context.Scale(-1, -1); context.Translate(-w, -h); break;
      }
    }

    // line is the text of the line to be drawn.
    // context is the drawing context.
    // rx and ry are the coordinates of the top-left corner of the line.
    // rw is the available width, rh is the height of a single line of text.
    // stringwidth is the measured width of the line.
    // simple draws a faded bar instead of the letters.
    // isUnderline is a boolean for whether or not the text is to be underlined or not.
    // isStrikethrough is a boolean for whether or not the text is to be struck through with a line.
    private void DrawPart(string line, IDrawingContext context,
                         double rx, double ry, double rw, double rh, double stringwidth,
                         bool simple, TextAlign align, bool isUnderline, bool isStrikethrough) {
      double x = 0;
      // In greek mode, x is the bar's left edge. The bar is drawn at half opacity, half a line
      // high and centred in the line.
      if (simple) {
        if (align == TextAlign.Left) {
          x = 0;
        } else if (align == TextAlign.Right) {
          x = rw - stringwidth;
        } else if (align == TextAlign.Center) {
          x = (rw - stringwidth) / 2;
        }
        var oldalpha = context.GlobalAlpha;
        context.GlobalAlpha = oldalpha / 2;
        context.FillRect(rx + x, ry + (rh / 4), stringwidth, rh / 2);
        context.GlobalAlpha = oldalpha;
      } else {
        // For real text, x is the alignment anchor: the left edge, the right edge or the middle.
        if (align == TextAlign.Left) {
          x = 0;
        } else if (align == TextAlign.Right) {
          x = rw;
        } else if (align == TextAlign.Center) {
          x = (rw / 2);
        }
        // The default baseline is three quarters of the line height, 12 for a 16-high line.
        var baseln = BaselineComputation is not null ? BaselineComputation(this, rh) : rh * 0.75;
        context.FillText(line, rx + x, ry, baseln);

        // Decoration thickness is one twentieth of the line height, at least 1. A 16-high line
        // gives 1 and a 45-high line gives 2.
        var uh = Math.Floor(rh / 20);
        if (uh == 0) uh = 1;
        // Turns the anchor back into the left edge, so decorations start where the text starts.
        if (align == TextAlign.Right) {
          x -= stringwidth;
        } else if (align == TextAlign.Center) {
          x -= (stringwidth / 2);
        }

        if (isUnderline) {
          // The default underline sits at 0.8 of the line height, 12.8 for a 16-high line.
          var uy = UnderlineComputation is not null ? UnderlineComputation(this, rh) : rh * 0.8;
          context.BeginPath();
          context.LineWidth = uh;
          context.MoveTo(rx + x, ry + uy);
          context.LineTo(rx + x + stringwidth, ry + uy);
          context.Stroke();
        }
        if (isStrikethrough) {
          context.BeginPath();
          context.LineWidth = uh;
          // Places the strikethrough about 55% of the way down the line, floored to a whole pixel.
          // A 22-high line puts it 12 below ry.
          double scy = Math.Floor(ry + rh - (rh / 2.2));
          if (uh % 2 != 0) scy += 0.5;  // odd width centers line underneath the text
          context.MoveTo(rx + x, scy);
          context.LineTo(rx + x + stringwidth, scy);
          context.Stroke();
        }
      }
    }

    internal double _LastAvailableWidth = 0;

    // reset all of the Metrics to their default values
    private protected void ResetMeasurements() {
      this._NumLines = 0;
      this._MaxLineWidth = 0;
      this._FontHeight = null;
      this._ArrSize = null;
      this._ArrText = null;
      this._FirstLine = null;
    }

    internal double? _FontHeight = null;
    internal int _NumLines = 0;
    internal List<double>? _ArrSize = null;
    internal List<string>? _ArrText = null;
    internal string? _FirstLine = null;

    // for efficiency, sometimes we can reuse previously set Font to TextInfo
    internal static Font? _SharedTempFont = null;

    /// <summary>
    /// Lays the text out for the available width and height, and fills the line data DrawProtected
    /// reads. The natural bounds are never smaller than minw and minh.
    /// </summary>
    private protected override void MeasureProtected(double width, double height, double minw, double minh) {
      this._LastAvailableWidth = width;
      var font = this._Font;
      var textInfo = Diagram._TextInfo;
      // _SharedTempFont is static and records the last font set on the shared TextInfo by any
      // TextBlock. SetFont is skipped when that font is unchanged.
      if (textInfo is not null && _SharedTempFont != font) {
        textInfo.SetFont(font);  // otherwise measure methods without a Font argument would use wrong font
        _SharedTempFont = font;
      }

      // This must come before any measuring, because AddLine appends to whatever lines are left
      // from the previous pass.
      this.ResetMeasurements();

      double w = 0;
      double h = 0;

      if (!double.IsNaN(this.DesiredSize.Width)) {
        w = this.DesiredSize.Width;
      } else {
        w = this.ComputeWidth(textInfo);  // sets MaxLineWidth
        // The available width is in the parent's units and the text is in local units. At Scale 2,
        // an available width of 100 allows 50.
        w = Math.Min(w, width / this.Scale);   // adjust in case of Ellipsis
      }


      if (this.Panel is not null) {
        // if Width exceeds Max Width limits, width should be re-calculated
        w = Math.Min(w, this.Panel.MaxSize.Width);
      }

      // Height depends on wrapping at the final width, so it is computed only after w is settled.
      h = this.ComputeHeight(w, textInfo);

      // Identify the correct height
      if (!double.IsNaN(this.DesiredSize.Height)) {
        h = this.DesiredSize.Height;
      } else {
        h = Math.Min(h, height / this.Scale);  // adjust in case of Ellipsis
      }

      // This must follow ComputeHeight, which fills the line lists and settles h.
      this.MultiLineEllipsis(width, h, textInfo);  // changes _MaxLineWidth, _NumLines, and _ArrText!

      // Let the hight/width fit... TextBlock Width > TextBlock.Text length
      if (this._Wrap == TextWrap.Fit || double.IsNaN(this.DesiredSize.Width)) {
        // Width shrinks to the widest laid-out line, including any ellipsis, but never grows past
        // the available width. A NaN available width means there is no limit.
        w = double.IsNaN(width) ? this._MaxLineWidth : Math.Min(width, this._MaxLineWidth);
      }

      // Let Minw / MinHeight take effect if needed
      w = Math.Max(minw, w);
      h = Math.Max(minh, h);
      this._NaturalBounds.Width = w;
      this._NaturalBounds.Height = h;
      this._MeasureRect(0, 0, w, h);
    }

    private protected override void ArrangeProtected(double fx, double fy, double fw, double fh) {
      this.CommonArrange(fx, fy, fw, fh);
    }

    // records a line of text and its width
    private void AddLine(string text, double size) {
      // The first line is kept without lists. The second line creates both lists and moves the
      // first line into them, so the lists, when present, hold every line.
      if (this._FirstLine is null) {
        this._FirstLine = text;
        this._MaxLineWidth = size;
        return;
      }
      if (this._ArrText is null || this._ArrSize is null) {
        this._ArrText = new List<string>();
        this._ArrSize = new List<double>();
        this._ArrText.Add(this._FirstLine);  // capture previous line
        this._ArrSize.Add(this._MaxLineWidth);
      }
      this._ArrText.Add(text);
      this._ArrSize.Add(size);
    }

    // returns Size with sum of sentence widths, sets LineCount if ww > 0
    private Size MeasureString(string str, double ww, ITextInfo textInfo) {
      var trim = this._Formatting == TextFormat.Trim;
      // Consider the case where we want to break at a space. We discard any spaces at the beginning of the text.
      if (trim) str = str.Trim();
      var line = "";
      var lineWidth = 0.0;
      var maxWidth = 0.0;
      var prevWidth = 0.0;

      var wrap = this._Wrap;
      var font = this._Font;
      var spacing = this._SpacingAbove + this._SpacingBelow;
      var stringheight = Math.Max(0, this.GetStringHeight(textInfo) + spacing); // height of single line

      var ellipsisSize = this._Overflow == TextOverflow.Ellipsis ? this.GetEllipsisSize(font, textInfo) : 0;
      // Once MaxLines is reached, no line is added, but the caller still gets one line's height.
      if (this.LineCount >= this._MaxLines) return new Size(0, stringheight);

      var temp_str = str;  // copy of str, which we will clip off as we process it
      if (wrap == TextWrap.None) {
        this._NumLines = 1;
        lineWidth = this.GetStringWidth(str, textInfo);
        // Without Ellipsis overflow the line is never clipped here, even when it is wider than ww.
        if (ellipsisSize == 0 || lineWidth <= ww) {
          this._MaxLineWidth = Math.Max(this._MaxLineWidth, lineWidth);
          this.AddLine(str, this._MaxLineWidth);
          return new Size(lineWidth, stringheight);
        }
        // slow case -- add ellipsis to end
        line = GetNextWord(temp_str);  // since we only have one line, the line width is maximum, so we must clip the string
        temp_str = temp_str.Substring(line.Length);
        var nextWord = GetNextWord(temp_str);
        lineWidth = GetStringWidth(line + nextWord, textInfo);
        prevWidth = 0;
        while (nextWord.Length > 0 && lineWidth <= ww) {  // CLIP_OKAY
          line += nextWord;
          temp_str = temp_str.Substring(nextWord.Length);
          nextWord = GetNextWord(temp_str);
          prevWidth = lineWidth;
          var x = line + nextWord;
          if (trim) x = x.Trim();
          lineWidth = GetStringWidth(x, textInfo);
        }
        if (trim) nextWord = nextWord.Trim();
        line += nextWord;
        // Reserves room for the ellipsis. The floor of 1 keeps ww positive when the space is
        // narrower than the ellipsis itself.
        ww = Math.Max(1, ww - ellipsisSize);
        while (GetStringWidth(line, textInfo) > ww && line.Length > 1) {
          line = line.Substring(0, (line.Length - 1));
        }
        line += _EllipsisCharacter;
        lineWidth = GetStringWidth(line, textInfo);
        this._MaxLineWidth = lineWidth;
        this.AddLine(line, lineWidth);
        return new Size(lineWidth, stringheight);
      }
      var linesAdded = 0;

      // Empty text, including text emptied by trimming, still yields one empty line, so it counts
      // toward height and LineCount.
      if (str.Length == 0) {
        linesAdded = 1;
        this.AddLine(str, 0);
      }
      while (str.Length > 0) {  // CLIP_OKAY
        var nextWord = GetNextWord(str);
        str = str.Substring(nextWord.Length);

        // If the next Word is wider than the width, chop the word..
        while (this.GetStringWidth(nextWord, textInfo) > ww) {
          var j = 1;
          lineWidth = this.GetStringWidth(nextWord.Substring(0, j), textInfo);

          prevWidth = 0;
          while (lineWidth <= ww) {
            j++;
            prevWidth = lineWidth;
            lineWidth = this.GetStringWidth(nextWord.Substring(0, j), textInfo);
          }
          double width = 0;
          // j == 1 means not even one character fits. That character is emitted anyway, at its own
          // width, so every pass removes at least one character and the loop ends.
          if (j == 1) {
            width = lineWidth;
            maxWidth = Math.Max(maxWidth, lineWidth);
          } else {
            width = prevWidth;
            maxWidth = Math.Max(maxWidth, prevWidth);
          }

          // After the search, j counts the first character that overflowed, so stepping back gives
          // the longest prefix that fits. For example, if "abcd" overflows at four characters, the
          // line becomes "abc".
          j--;
          if (j < 1) j = 1;
          var subWord = nextWord.Substring(0, j);

          this.AddLine(subWord, width);
          linesAdded++;
          nextWord = nextWord.Substring(j); // chop the word
          // A chopped word can use up the remaining allowance by itself, so stop before adding
          // lines past MaxLines.
          if (this.LineCount + linesAdded > this._MaxLines) break;
        }

        // Build the rest of the line with whole words
        line = nextWord;
        var nextWord2 = GetNextWord(str);
        lineWidth = this.GetStringWidth(line + nextWord2, textInfo);
        prevWidth = 0;
        while (nextWord2.Length > 0 && lineWidth <= ww) {  // CLIP_OKAY
          line += nextWord2;
          str = str.Substring(nextWord2.Length);
          nextWord2 = GetNextWord(str);
          prevWidth = lineWidth;
          var x = line + nextWord2;
          if (trim) x = x.Trim();
          lineWidth = this.GetStringWidth(x, textInfo);
        }
        if (trim) line = line.Trim();
        if (line != "") {
          // A line broken at a soft hyphen ends in that invisible character, so it is swapped for
          // a visible hyphen.
          if (line[line.Length - 1] == '\u00AD') line = line.Substring(0, (line.Length - 1)) + "‐";
          double width;
          // An empty nextWord2 means the segment ended, so lineWidth already covers the finished
          // line. Otherwise lineWidth includes the word that did not fit, and the line has to be
          // measured again.
          if (nextWord2.Length == 0) {
            width = lineWidth;
            maxWidth = Math.Max(maxWidth, lineWidth);
          } else {
            prevWidth = this.GetStringWidth(line, textInfo);
            width = prevWidth;
            maxWidth = Math.Max(maxWidth, prevWidth);
          }
          this.AddLine(line, width);
          linesAdded++;
          if (this.LineCount + linesAdded > this._MaxLines) break;
        }
      }

      // Caps the lines from this segment at what MaxLines still allows. For example, MaxLines 5
      // with 3 lines already counted and 4 produced here gives 2.
      this._NumLines = Math.Min((this._MaxLines - this.LineCount), linesAdded);
      this._MaxLineWidth = Math.Max(this._MaxLineWidth, maxWidth);
      return new Size(this._MaxLineWidth, stringheight * this._NumLines);
    }

    private void MultiLineEllipsis(double w, double h, ITextInfo textInfo) {
      // Runs only for Ellipsis overflow, and only once wrapping has produced two or more lines.
      // Clipping a single line happens in MeasureString.
      if (this._MaxLineWidth == 0 || this._ArrSize is null || this._ArrText is null || this._Overflow != TextOverflow.Ellipsis) return;
      var font = this._Font;
      var ellipsisSize = this._Overflow == TextOverflow.Ellipsis ? this.GetEllipsisSize(font, textInfo) : 0;

      var spacing = this._SpacingAbove + this._SpacingBelow;
      var stringheight = Math.Max(0, this.GetStringHeight(textInfo) + spacing); // height of single line
      // This is the index of the last kept line, the one that gets the ellipsis: the number of
      // lines that fit in h, minus one, capped at MaxLines - 1. The 0.010 absorbs rounding so an
      // exact fit still counts. For example h = 48 with a line height of 16 gives floor(3.01) - 1
      // = 2, which keeps three lines.
      var lastKeptLine = (int)Math.Min((this.MaxLines - 1), Math.Max(Math.Floor(h / stringheight + 0.010) - 1, 0));
      // Nothing is cut when every measured line already fits.
      if (lastKeptLine + 1 >= this._ArrText.Count) {
        return;
      }
      var line = this._ArrText[lastKeptLine];
      w = Math.Max(1, w - ellipsisSize);
      // Characters come off the end until the line plus the ellipsis fits. At least one character
      // always stays.
      while (this.GetStringWidth(line, textInfo) > w && line.Length > 1) {
        line = line.Substring(0, (line.Length - 1));
      }
      line += _EllipsisCharacter;
      var lineWidth = this.GetStringWidth(line, textInfo);
      this._ArrText[lastKeptLine] = line;
      // The lists are cut back only after the last kept line has been replaced, so both lists and
      // LineCount agree in length.
      this._ArrText = this._ArrText.GetRange(0, lastKeptLine + 1);
      this._ArrSize[lastKeptLine] = lineWidth;
      this._ArrSize = this._ArrSize.GetRange(0, lastKeptLine + 1);
      this._NumLines = this._ArrText.Count;
      this._MaxLineWidth = Math.Max(this._MaxLineWidth, lineWidth);
      this.LineCount = this._NumLines;
      // A single remaining line is drawn from _FirstLine rather than from the lists, so _FirstLine
      // must be refreshed here too.
      if (this.LineCount == 1) this._FirstLine = this._ArrText[0];
    }

    // Gets the next word of 'str'.
    // If the word does not have any spaces, but wraps, it will mimic CSS normal for spacing and whitespace
    private string GetNextWord(string str) {
      // BreakAll treats every character as a word, so wrapping may break anywhere.
      if (this._Wrap == TextWrap.BreakAll) return str.Length > 0 ? str.Substring(0, 1) : str;
      var length = str.Length;
      // grab whatever precedes a space or the end of the string..
      var i = 0;
      var w = _WhitespaceRegex;
      while (i < length && !w.IsMatch(str[i].ToString())) i++;
      if (this._Formatting == TextFormat.None) {  // if TextFormat.None, the preceding "white-space" of each segment will take effect as CSS "normal", meaning that it should collapse into a single space when presented
        // With TextFormat.None a word takes at most one trailing whitespace character, and each
        // further one comes back alone as a one-character word. For example "ab   cd" yields "ab
        // ", " ", " ", "cd".
        length = Math.Min(length, (i + 1));
      }
      while (i < length && w.IsMatch(str[i].ToString())) i++;  // skip all consecutive whitespace or ZERO WIDTH SPACEs
      // With no whitespace left, the rest of the string is the final word.
      if (i >= str.Length) return str;  // no more spaces in str
      return str.Substring(0, i);
    }

    private double GetStringWidth(string str, ITextInfo textInfo) {
      // Without text measurement, each character counts as 8 wide, so "abc" measures 24.
      if (textInfo is null) return str.Length * 8; // just a simple wag
      return textInfo.MeasureText(str).Width;
    }

    private double GetStringHeight(ITextInfo textInfo) {
      // This per-instance cache is cleared by the Font setter and by ResetMeasurements.
      if (this._FontHeight != null) return (double)this._FontHeight;
      var font = this._Font;
      double h = 0;
      // Without text measurement, a line is assumed to be 16 high.
      if (textInfo is null) {  // just a wag
        h = 16;
        this._FontHeight = h;
        return h;
      }
      // Line height is the measured height of "M", cached per Font. After 5000 entries the map is
      // no longer read: every call measures again and overwrites its entry.
      if (_FontHeightMap.ContainsKey(font) && _FontHeightMapCount < 5000) {
        h = _FontHeightMap[font];
      } else {
        h = textInfo.MeasureText("M").Height;
        _FontHeightMap[font] = h;
        _FontHeightMapCount++;
      }
      this._FontHeight = h;
      return h;
    }

    private double GetEllipsisSize(Font font, ITextInfo textInfo) {
      if (this.Diagram is null || textInfo is null) {  // just a wag
        // A fixed fallback width is used when there is no diagram or no text measurement.
        return 6;
      }
      double w = 0;
      // Uses the same scheme as the font height map: keyed by Font and bypassed after 5000
      // entries.
      if (_FontEllipsisWidth.ContainsKey(font) && _FontEllipsisWidthCount < 5000) {
        w = _FontEllipsisWidth[font];
      } else {
        w = textInfo.MeasureText(_EllipsisCharacter).Width;
        _FontEllipsisWidth[font] = w;
        _FontEllipsisWidthCount++;
      }
      return w;
    }

    // finds next newline character
    // returns -1 if none is found.
    private int FindNextLineBreak(string str, int start) {
      // Only \n is searched, because \r\n and \r are turned into \n before this is called.
      return str.IndexOf("\n", start);
    }

    // currently assumes that the height of each line is always the height of the font
    private double ComputeHeight(double maxw, ITextInfo textInfo) {
      // \r\n is replaced before \r; otherwise each \r\n would become two line breaks.
      var txt = Regex.Replace(Regex.Replace(this._Text, "\\r\\n", "\n"), "\\r", "\n");
      var spacing = this._SpacingAbove + this._SpacingBelow;
      var stringheight = Math.Max(0, this.GetStringHeight(textInfo) + spacing);

      // Empty text still takes one line's height.
      if (txt.Length == 0) {
        this._MaxLineWidth = 0;
        this.LineCount = 1;
        return stringheight;
      }

      if (!this.IsMultiline) {
        var i = this.FindNextLineBreak(txt, 0);
        // A single-line block shows only the text before the first line break.
        if (i >= 0) txt = txt.Substring(0, i);
      }
      double h = 0;
      // LineCount is rebuilt from zero on every call, and MeasureString reads it to enforce
      // MaxLines.
      this.LineCount = 0;
      var start = 0;
      var idx = -1;
      var done = false;
      while (!done) { // for each 'special char' in the text, we want to break at that point.
        idx = this.FindNextLineBreak(txt, start);
        if (idx == -1) {
          idx = txt.Length;
          done = true;
        }
        if (start <= idx) {
          var segment = (txt.Substring(start, (idx - start)));

          // With wrapping, each segment may produce several lines. Without it, each segment counts
          // as exactly one line.
          if (this._Wrap != TextWrap.None) {
            this._NumLines = 0;
            Size size = this.MeasureString(segment, maxw, textInfo);
            h += size.Height;  // height of TextBlock must be equal to cumulative height of individual string heights
            this.LineCount += this._NumLines;

          } else {
            this.MeasureString(segment, maxw, textInfo);
            h += stringheight;
            this.LineCount++;
          }

          // segments past _MaxLines do not contribute to LineCount
          if (this.LineCount == this._MaxLines) done = true;
        }

        start = idx + 1;
      }
      this._MaxPosition = h;
      return h;
    }

    private double ComputeWidth(ITextInfo textInfo) {
      var txt = Regex.Replace(Regex.Replace(this._Text, "\\r\\n", "\n"), "\\r", "\n");
      if (txt.Length == 0) {
        // Empty text reserves a fixed width of 8.
        return 8;
      }

      if (this.IsMultiline) {
        double maxWidth = 0;
        var start = 0;
        var idx = -1;
        var done = false;
        while (!done) {  // for each 'special char' in the text, we want to break at that point.
          idx = this.FindNextLineBreak(txt, start);
          if (idx == -1) {
            idx = txt.Length;
            done = true;
          }
          var segment = txt.Substring(start, (idx - start));
          if (this._Formatting == TextFormat.Trim) segment = segment.Trim();  // If it is trimmed, multi-line text with trailing spaces should not contribute to the width
          maxWidth = Math.Max(maxWidth, this.GetStringWidth(segment, textInfo));
          start = idx + 1;
        }
        return maxWidth;
      } else {
        var idx = this.FindNextLineBreak(txt, 0);
        if (idx >= 0) txt = txt.Substring(0, idx);
        return this.GetStringWidth(txt, textInfo);
      }
    }

    // TEXT EDITING AND VALIDATION PROPERTIES

    /// <summary>
    /// If non-null, this function is called each time the user changes the text via in-place editing.
    /// If this validation function returns false, the change is considered invalid and is not accepted.
    /// The second argument is the old string value, the third argument is the new string value.
    /// Signature: bool ValidationFunction(TextBlock tb, string oldstr, string newstr);
    /// </summary>
    /// <remarks>
    /// You can use <see cref="ErrorFunction" /> to show an error explaining why the text change was invalid.
    /// </remarks>
    public Func<TextBlock, string, string, bool>? TextValidation {
      get {
        return this._TextValidation;
      }
      set {
        var old = this._TextValidation;
        if (old != value) {
          this._TextValidation = value;
          this.RaiseChanged("TextValidation", old, value);
        }
      }
    }

    /// <summary>
    /// If non-null, this function is called each time the user changes the text via in-place editing.
    /// Signature: TextChangedFunction(TextBlock tb, string oldstr, string newstr);
    /// </summary>
    public Action<TextBlock, string, string>? TextEdited {
      get {
        return this._TextEdited;
      }
      set {
        var old = this._TextEdited;
        if (old != value) {
          this._TextEdited = value;
          this.RaiseChanged("TextEdited", old, value);
        }
      }
    }

    [Undocumented]
    public double SpacingAbove {
      get {
        return this._SpacingAbove;
      }
      set {
        var old = this._SpacingAbove;
        if (old != value) {
          this._SpacingAbove = value;
          this.InvalidateMeasure();
          this.RaiseChanged("SpacingAbove", old, value);
        }
      }
    }

    [Undocumented]
    public double SpacingBelow {
      get {
        return this._SpacingBelow;
      }
      set {
        var old = this._SpacingBelow;
        if (old != value) {
          this._SpacingBelow = value;
          this.InvalidateMeasure();
          this.RaiseChanged("SpacingBelow", old, value);
        }
      }
    }

    private double _SpacingAbove;
    private double _SpacingBelow;
    private TextFormat _Formatting;

    public TextFormat Formatting {
      get {
        return this._Formatting;
      }
      set {
        var old = this._Formatting;
        if (old != value) {
          this._Formatting = value;
          this.InvalidateMeasure();
          this.RaiseChanged("Formatting", old, value);
        }
      }
    }

    public int MaxLines {
      get {
        return this._MaxLines;
      }
      set {
        var old = this._MaxLines;
        if (old != value) {
          // The value must be greater than zero.
          if (value <= 0) Trace.RangeError(value, "> 0", typeof(TextBlock), "MaxLines");
          this._MaxLines = value;
          this.InvalidateMeasure();
          this.RaiseChanged("MaxLines", old, value);
        }
      }
    }
    internal GraduatedMetrics GetMetrics() {
      return new GraduatedMetrics() {
        MaxLineWidth = this._MaxLineWidth,
        LastAvailableWidth = this._LastAvailableWidth,
        FontHeight = this._FontHeight,
        NumLines = this._NumLines,
        ArrSize = this._ArrSize,
        ArrText = this._ArrText,
        FirstLine = this._FirstLine
      };
    }
    /// <summary>
    /// Null leaves the current measurements unchanged. The lists are taken by reference, just as
    /// GetMetrics hands them out, so both sides share them.
    /// </summary>
    internal void SetMetrics(GraduatedMetrics? lines) {
      if (lines is null) return;
      GraduatedMetrics metrics = (GraduatedMetrics)lines;
      this._MaxLineWidth = metrics.MaxLineWidth;
      this._LastAvailableWidth = metrics.LastAvailableWidth;
      this._FontHeight = metrics.FontHeight;
      this._NumLines = metrics.NumLines;
      this._ArrSize = metrics.ArrSize;
      this._ArrText = metrics.ArrText;
      this._FirstLine = metrics.FirstLine;
    }
    public IList<string>? Choices {
      get {
        return this._Choices;
      }
      set {
        var old = this._Choices;
        if (old != value) {
          // The value must be null or a List<string>; other IList implementations fail this cast.
          this._Choices = (List<string>?)value;
          this.RaiseChanged("Choices", old, value);
        }
      }
    }

    #region IGraduatedObject
    private PanelLayouts.GradElementSettings? _GradElementSettings = null;

    public int Interval {
      get {
        if (this._GradElementSettings is null) return 1;
        return this._GradElementSettings._Interval;
      }
      set {
        var old = this.Interval;
        // Zero is ignored. The getter reports 1 while nothing has been set.
        if (old != value && value != 0) {
          // The settings object is created on the first setter call; until then the getters report
          // defaults.
          if (this._GradElementSettings is null) this._GradElementSettings = new PanelLayouts.GradElementSettings();
          this._GradElementSettings._Interval = value;
          this.InvalidateMeasure();
          var panel = this.Panel;
          // Drops the panel's cached intervals so they are not reused with the old value.
          if (panel is not null) panel.GraduatedIntervals = null;
          this.RaiseChanged("Interval", old, value);
        }
      }
    }

    public Func<double, TextBlock, string>? GraduatedFunction {
      get {
        return this._GradElementSettings?._GraduatedFunction;
      }
      set {
        var old = this.GraduatedFunction;
        if (old != value) {
          if (this._GradElementSettings is null) this._GradElementSettings = new PanelLayouts.GradElementSettings();
          this._GradElementSettings._GraduatedFunction = value;
          this.InvalidateMeasure();
          this.RaiseChanged("GraduatedFunction", old, value);
        }
      }
    }

    public Func<double, GraphObject, bool>? GraduatedSkip {
      get {
        return this._GradElementSettings?._GraduatedSkip;
      }
      set {
        var old = this.GraduatedSkip;
        if (old != value) {
          if (this._GradElementSettings is null) this._GradElementSettings = new PanelLayouts.GradElementSettings();
          this._GradElementSettings._GraduatedSkip = value;
          this.InvalidateMeasure();
          this.RaiseChanged("GraduatedSkip", old, value);
        }
      }
    }
    #endregion

    #region BINDING


    // for API methods returning an object, set the return type
    // parameters are Binding[], or IEnumerable<Binding>, "propertyname", TargetConversion, BackConversion
    // or Binding[], or IEnumerable<Binding>, "target", "source", TargetConversion, BackConversion

    [Undocumented]
    public new TextBlock Bind(params Models.Binding[] bindings)
      => this._Bind<TextBlock>(bindings);
    [Undocumented]
    public new TextBlock Bind(IEnumerable<Models.Binding> bindings)
      => this._Bind<TextBlock>(bindings);
    /// <summary>
    /// Each overload forwards to the generic helper with TextBlock, so chained calls keep this
    /// type. The one-name forms use that name as both target and source property.
    /// </summary>
    [Undocumented]
    public new TextBlock Bind(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
      => this._Bind<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock Bind(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
      => this._Bind<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock Bind(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null)
      => this._Bind<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock Bind(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
      => this._Bind<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
      => this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
      => this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null)
      => this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
      => this._BindTwoWay<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
      => this._BindModel<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv)
      => this._BindModel<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null)
      => this._BindModel<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
      => this._BindModel<TextBlock>(prop, prop, conv, backconv);
    [Undocumented]
    public new TextBlock BindElement(string prop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null, string elementSrcName = "")
      => this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    [Undocumented]
    public new TextBlock BindElement(string prop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
      => this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    [Undocumented]
    public new TextBlock BindElement(string prop, Models.SimpleConversion conv, Models.BackConversion? backconv = null, string elementSrcName = "")
      => this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);
    [Undocumented]
    public new TextBlock BindElement(string prop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
      => this._BindElement<TextBlock>(prop, prop, conv, backconv, elementSrcName);


    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
      => this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
      => this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null)
      => this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock Bind(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
      => this._Bind<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
      => this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
      => this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null)
      => this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindTwoWay(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
      => this._BindTwoWay<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null)
      => this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv)
      => this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null)
      => this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindModel(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv)
      => this._BindModel<TextBlock>(targetprop, sourceprop, conv, backconv);
    [Undocumented]
    public new TextBlock BindElement(string targetprop, string sourceprop, Models.TargetConversion? conv = null, Models.BackConversion? backconv = null, string elementSrcName = "")
      => this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    [Undocumented]
    public new TextBlock BindElement(string targetprop, string sourceprop, Models.TargetConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
      => this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    [Undocumented]
    public new TextBlock BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.BackConversion? backconv = null, string elementSrcName = "")
      => this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);
    [Undocumented]
    public new TextBlock BindElement(string targetprop, string sourceprop, Models.SimpleConversion conv, Models.SimpleConversion backconv, string elementSrcName = "")
      => this._BindElement<TextBlock>(targetprop, sourceprop, conv, backconv, elementSrcName);


    #region Set Methods
    // following methods can be used for fluent style

    // parameters are "propertyname", value, or objectliteral or TextBlock
    [Undocumented]
    public new TextBlock Set(string propertyname, object value)
      => this._Set<TextBlock>(propertyname, value);
    [Undocumented]
    public new TextBlock Set(TextBlock obj)
      => this._Set<TextBlock>(obj);
    [Undocumented]
    public new TextBlock Set(object props)
      => this._Set<TextBlock>(props);
    #endregion


    #region Apply/Trigger Methods
    [Undocumented]
    public new TextBlock Apply(Action<TextBlock> func)
      => this._Apply<TextBlock>(func);

    // parameters are AnimationTrigger[] or IEnumerable<AnimationTrigger> or "propertyname", AnimationSettings, TriggerStart
    [Undocumented]
    public new TextBlock Trigger(params Go.AnimationTrigger[] triggers)
      => this._Trigger<TextBlock>(triggers);
    [Undocumented]
    public new TextBlock Trigger(IEnumerable<Go.AnimationTrigger> triggers)
      => this._Trigger<TextBlock>(triggers);
    [Undocumented]
    public new TextBlock Trigger(string propertyName, Go.AnimationSettings? animationSettings = null, TriggerStart? startCondition = null)
      => this._Trigger<TextBlock>(propertyName, animationSettings, startCondition);
    #endregion

    #endregion
  }
}
