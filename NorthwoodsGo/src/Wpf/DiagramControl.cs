using System.ComponentModel;
using SkiaSharp;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System;
using System.Collections.Concurrent;
using static Northwoods.Go.Tools.DraggingTool;

namespace Northwoods.Go.Wpf {
  /// <summary>
  /// Renders an interactive <see cref="Diagram"/>.
  /// </summary>
  /// <remarks>
  /// <para>
  /// Software rendering is used by default. When hardware rendering is
  /// requested but unavailable, software rendering is used instead.
  /// </para>
  /// <para>
  /// A hardware rendering failure is shared process-wide: once it occurs,
  /// hardware rendering is unavailable for every diagram in the application,
  /// and diagrams that use hardware rendering switch to software rendering.
  /// </para>
  /// </remarks>
  [DesignTimeVisible(true)]
  [ToolboxItem(true)]
  public class DiagramControl : Control, IDisposable {
    internal ContextSkiaSharp _Context;

    /// <summary>
    /// Gets the <see cref="Diagram"/> displayed by this control.
    /// </summary>
    [Browsable(false)]
    [EditorBrowsable(EditorBrowsableState.Never)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Diagram Diagram { get; internal set; }

    /// <summary>
    /// Gets or sets whether everything is drawn by software into main memory,
    /// or by hardware, with OpenGL and the GPU.
    /// </summary>
    /// <value>
    /// Defaults to <see cref="RenderMode.Software"/>.
    /// </value>
    public RenderMode RenderMode {
      get => (RenderMode)GetValue(RenderModeProperty);
      set => SetValue(RenderModeProperty, value);
    }

    /// <summary>
    /// Gets whether the control currently renders with hardware OpenGL.
    /// </summary>
    /// <value>
    /// This can be <see cref="RenderMode.Software"/> when hardware rendering
    /// fails or is unavailable.
    /// </value>
    public RenderMode ActualRenderMode { get; private set; }

    /// <summary>
    /// Gets or sets the default rendering mode for new controls.
    /// </summary>
    public static RenderMode DefaultRenderMode { get; set; } = RenderMode.Software;

    #pragma warning disable 1591
    public static readonly DependencyProperty RenderModeProperty =
        DependencyProperty.Register("RenderMode", typeof(RenderMode), typeof(DiagramControl),
          new PropertyMetadata(RenderMode.Software, (d, e) => ((DiagramControl)d).UpdateCanvasMode()));
    #pragma warning restore 1591

    private bool _Disposed;

    internal readonly Border _Border;
    internal readonly ScrollViewer _ScrollViewer;
    internal readonly Canvas _WrapperCanvas;
    internal readonly TextBox _TextEditingTB;
    internal FrameworkElement _Canvas;

    /// <summary>
    /// Static, so one failure turns off hardware for every DiagramControl in the process; nothing
    /// shown ever resets it to false.
    /// </summary>
    private static bool _HardwareUnavailable;

    private sealed class HardwareCanvas : SkiaGLElement {
      private readonly DiagramControl _Owner;
      private bool _Failed;

      public HardwareCanvas(DiagramControl owner) => _Owner = owner;

      protected override void OnPaint(TimeSpan e) {
        if (_Failed) return;
        try { base.OnPaint(e); }
        catch (Exception ex) when (GRContext == null) {
          // Only an exception thrown while GRContext is null counts as a hardware failure; any
          // other exception propagates. _Failed is set first so the paints that arrive before the
          // switch to software return at once instead of failing again.
          _Failed = true;
          _Owner.HardwareFailed(ex);
        }
      }
    }

    /// <summary>
    /// Constructs a Diagram control and its native Diagram
    /// </summary>
    public DiagramControl() {
      // Set before InitDiagram, which reads Background. The change handler for Background returns
      // early because _Context is still null.
      Background = Brushes.White;
      Focusable = true;
      // ConstructDiagram must run first, since InitDiagram uses Diagram. A derived override runs
      // before the derived constructor body.
      ConstructDiagram();
      InitDiagram();

      // Must exist before CreateCanvas inserts the canvas into it.
      _WrapperCanvas = new Canvas();

      // Uses the default rendering mode, falling back to software when hardware is unavailable
      SetCurrentValue(RenderModeProperty, DefaultRenderMode);
      // SetCurrentValue leaves styles and bindings free to change RenderMode later, and each
      // change rebuilds the canvas.
      CreateCanvas(RenderMode);

      // TextEditor
      var textBox = new TextBox();
      textBox.Visibility = Visibility.Hidden;
      textBox.MinWidth = 20.0;
      textBox.MinHeight = 20.0;
      textBox.Padding = new Thickness(6);
      _TextEditingTB = textBox;
      // If no TextEditingTool is registered under that name, no text editor is attached.
      var tool = Diagram.ToolManager.FindTool("TextEditing") as Northwoods.Go.Tools.TextEditingTool;
      if (tool != null) {
        tool.DefaultTextEditor = new TextEditor(_TextEditingTB);
      }
      _WrapperCanvas.Children.Add(_TextEditingTB);

      _ScrollViewer = new ScrollViewer() {
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = _WrapperCanvas,
        Background = Brushes.Transparent
      };

      _Border = new Border { Child = _ScrollViewer };
      // The control draws nothing itself; its border, background and padding properties reach the
      // screen only through these bindings.
      _Border.SetBinding(Border.BackgroundProperty, new Binding(nameof(Background)) { Source = this });
      _Border.SetBinding(Border.BorderBrushProperty, new Binding(nameof(BorderBrush)) { Source = this });
      _Border.SetBinding(Border.BorderThicknessProperty, new Binding(nameof(BorderThickness)) { Source = this });
      _Border.SetBinding(Border.CornerRadiusProperty, new Binding(nameof(CornerRadius)) { Source = this });
      _Border.SetBinding(Border.PaddingProperty, new Binding(nameof(Padding)) { Source = this });
      // Needed because the control supplies its own single visual child, returned by
      // GetVisualChild.
      AddLogicalChild(_Border);
      AddVisualChild(_Border);

      _ScrollViewer.SizeChanged += _OnSizeChanged;
      _ScrollViewer.ScrollChanged += _OnScrollChanged;

      // Before the first layout all these sizes are zero, so both flags start false.
      Diagram._HasVScroll = _ScrollViewer.ExtentHeight > _ScrollViewer.ActualHeight;
      Diagram._HasHScroll = _ScrollViewer.ExtentWidth > _ScrollViewer.ActualWidth;
      Diagram._InvalidScrollBars = false;
    }

    /// <summary>
    /// Derived controls override this to turn off drops on the canvas.
    /// </summary>
    private protected virtual bool AllowCanvasDrop => true;

    private void CreateCanvas(RenderMode mode) {
      if (mode == RenderMode.Hardware && !_HardwareUnavailable) {
        try {
          var hardware = new HardwareCanvas(this) { Focusable = true, FocusVisualStyle = null };
          hardware.PaintSurface += OnPaintGLSurface;
          _Canvas = hardware;
        } catch (Exception ex) {
          HardwareFailed(ex);
        }
      }

      // Reached with a null _Canvas when hardware is not requested, is unavailable, or its
      // construction threw. Callers must clear _Canvas first, or the old element is reused.
      if (_Canvas == null) {
        var software = new SkiaElement() { Focusable = true, FocusVisualStyle = null };
        software.PaintSurface += OnPaintSurface;
        _Canvas = software;
      }

      // Derived from the element actually built, so it reads Software after a fallback even when
      // RenderMode is Hardware.
      ActualRenderMode = _Canvas is SkiaGLElement ? RenderMode.Hardware : RenderMode.Software;

      // Index 0 keeps the drawing surface beneath the text editor, which is added later and must
      // stay on top after a rebuild.
      _WrapperCanvas.Children.Insert(0, _Canvas);

      _Canvas.MouseDown += Canvas_MouseDown;
      _Canvas.MouseUp += Canvas_MouseUp;
      _Canvas.MouseMove += Canvas_MouseMove;
      _Canvas.PreviewMouseWheel += Canvas_MouseWheel;
      _Canvas.KeyDown += Canvas_KeyDown;
      _Canvas.KeyUp += Canvas_KeyUp;

      _Canvas.AllowDrop = AllowCanvasDrop;
      _Canvas.DragEnter += Canvas_DragEnter;
      _Canvas.DragOver += Canvas_DragOver;
      _Canvas.DragLeave += Canvas_DragLeave;
      _Canvas.Drop += Canvas_Drop;
    }

    private void DestroyCanvas() {
      if (_Canvas == null) return;

      switch (_Canvas) {
        case SkiaGLElement hardware: hardware.PaintSurface -= OnPaintGLSurface; break;
        case SkiaElement software: software.PaintSurface -= OnPaintSurface; break;
      }
      _Canvas.MouseDown -= Canvas_MouseDown;
      _Canvas.MouseUp -= Canvas_MouseUp;
      _Canvas.MouseMove -= Canvas_MouseMove;
      _Canvas.PreviewMouseWheel -= Canvas_MouseWheel;
      _Canvas.KeyDown -= Canvas_KeyDown;
      _Canvas.KeyUp -= Canvas_KeyUp;
      _Canvas.DragEnter -= Canvas_DragEnter;
      _Canvas.DragOver -= Canvas_DragOver;
      _Canvas.DragLeave -= Canvas_DragLeave;
      _Canvas.Drop -= Canvas_Drop;
      // The canvas is detached and removed before it is disposed.
      _WrapperCanvas.Children.Remove(_Canvas);

      (_Canvas as IDisposable)?.Dispose();
      _Canvas = null;
    }

    /// <summary>
    /// Re-creates the canvas so that changes in <see cref="RenderMode"/>
    /// and in process-wide hardware fallback take effect.
    /// </summary>
    private void UpdateCanvasMode() {
      // During construction the RenderMode callback fires before any canvas exists; the null check
      // lets CreateCanvas in the constructor build the only canvas.
      if (_Canvas == null || _Disposed) return;

      var mode = RenderMode;
      if (mode == RenderMode.Hardware && _HardwareUnavailable) mode = RenderMode.Software;
      // Compared with ActualRenderMode, not the requested mode, so asking for Hardware after the
      // fallback does not rebuild the software canvas.
      if (mode == ActualRenderMode) return;

      // Read before DestroyCanvas, since removing the element from the tree takes keyboard focus
      // away.
      bool hadFocus = _Canvas.IsKeyboardFocused;
      DestroyCanvas();
      CreateCanvas(mode);
      // A new canvas has no size or position until the next size or scroll event, so it is placed
      // here.
      _UpdateSKElementViewport();
      if (hadFocus) Keyboard.Focus(_Canvas);
      _Canvas.InvalidateVisual();
    }

    /// <summary>
    /// Records an OpenGL failure. Hardware rendering becomes
    /// unavailable for the application instance, and this control falls back
    /// to software rendering.
    /// </summary>
    private void HardwareFailed(Exception ex) {
      _HardwareUnavailable = true;
      Trace.Warn("Hardware rendering is unavailable, so software rendering is used instead: " + ex.Message);
      if (_Canvas is SkiaGLElement) {  // This control still renders with hardware; switch to software.
        // Deferred because this can run inside OnPaint of the very canvas that UpdateCanvasMode
        // would destroy. When called from CreateCanvas, _Canvas is still null, so no switch is
        // queued.
        Dispatcher.BeginInvoke(new Action(UpdateCanvasMode));
      }
    }

    /// <summary>
    /// Disposes resources used by the <see cref="DiagramControl"/>.
    /// </summary>
    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// When overridden in a derived class, disposes of resources used by the <see cref="DiagramControl"/>.
    /// </summary>
    /// <param name="disposing">If true, disposes resources.</param>
    protected virtual void Dispose(bool disposing) {
      if (_Disposed) return;
      _Disposed = true;
      // With disposing false only the flag is set, and managed objects are left alone.
      if (!disposing) return;

      DestroyCanvas();
      _ScrollViewer.SizeChanged -= _OnSizeChanged;
      _ScrollViewer.ScrollChanged -= _OnScrollChanged;
      Diagram?.Cleanup();
    }

    private protected virtual void ConstructDiagram() {
      Diagram = new Diagram {
        Control = this
      };
    }

    private protected void InitDiagram() {
      _Context = new ContextSkiaSharp(Background);
      Diagram.SetContext(_Context);
    }

    private void UpdateDiagramBackground() {
      if (_Context == null || _Disposed) return;
      var backColor = SKColors.White;
      // Brushes that are not solid colors fall back to white.
      if (this.Background is SolidColorBrush brush) {
        backColor = brush.Color.ToSKColor();
      }
      _Context._BackColor = backColor;
      Diagram?.InvalidateDraw();
      Diagram?.DoUpdate();
    }

    #region layout and paint methods

    /// <summary>
    /// Invoked whenever the value of a dependency property on this control changes.
    /// </summary>
    /// <param name="e"></param>
    [Undocumented]
    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e) {
      base.OnPropertyChanged(e);
      if (e.Property == BackgroundProperty) {
        UpdateDiagramBackground();
      }
    }

    #region render methods

    /// <summary>
    /// When overridden in a derived class, is invoked when the dpi setting changes.
    /// </summary>
    /// <param name="oldDpi">The previous DPI scale.</param>
    /// <param name="newDpi">The new DPI scale.</param>
    [Undocumented]
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi) {
      base.OnDpiChanged(oldDpi, newDpi);
      if (Diagram == null || _Disposed) return;
      double oldDeviceScale = Diagram._DeviceScale;
      Diagram._DeviceScale = Diagram.ComputeDeviceScale();
      // Redraws only when the computed scale actually changes.
      if (Diagram._DeviceScale != oldDeviceScale) {
        Diagram.InvalidateDraw();
        Diagram.RequestUpdate();
      }
    }

    /// <summary>
    /// Gets the number of sub-elements composing this <see cref="DiagramControl"/>.
    /// </summary>
    [Undocumented]
    protected override int VisualChildrenCount {
      get => 1;
    }

    /// <summary>
    /// Gets a <see cref="Visual"/> child given its index.
    /// </summary>
    /// <param name="index">The index of the requested element.</param>
    /// <returns>A <see cref="Visual"/>.</returns>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="index"/> is out of range.</exception>
    [Undocumented]
    protected override Visual GetVisualChild(int index) {
      if (index != 0) throw new ArgumentOutOfRangeException(nameof(index));
      return _Border;
    }

    /// <summary>
    /// When overridden in a derived class, measures the size in layout required for child elements
    /// and determines a size for the <see cref="FrameworkElement"/>-derived class.
    /// </summary>
    /// <param name="availableSize">
    /// The available size that parent elements can give to child elements.
    /// </param>
    /// <returns>The desired size of this element in layout.</returns>
    [Undocumented]
    protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize) {
      _Border.Measure(availableSize);
      return base.MeasureOverride(availableSize);
    }

    /// <summary>
    /// Arranges the content of the element.
    /// </summary>
    /// <param name="arrangeBounds">The size that this element should use to arrange itself and its children.</param>
    /// <returns>Returns the size that represents the arranged size of this element and its children.</returns>
    [Undocumented]
    protected override System.Windows.Size ArrangeOverride(System.Windows.Size arrangeBounds) {
      _Border.Arrange(new System.Windows.Rect(arrangeBounds));
      return base.ArrangeOverride(arrangeBounds);
    }

    /// <summary>
    /// Invoked when an unhandled <see cref="Keyboard.GotKeyboardFocus"/> attached event reaches an element in its route that is derived from this class.
    /// </summary>
    /// <remarks>
    /// Forward the keyboard events to the canvas, which is the rendering child.
    /// </remarks>
    /// <param name="e"></param>
    [Undocumented]
    protected override void OnGotKeyboardFocus(KeyboardFocusChangedEventArgs e) {
      base.OnGotKeyboardFocus(e);
      if (e.NewFocus == this) {
        // Key handlers are attached to the canvas, so focus landing on the control itself is
        // passed on to it.
        Keyboard.Focus(_Canvas);
        e.Handled = true;
      }
    }
    #endregion
    #endregion

    #region scrollbars
    /// <summary>
    /// Handles the <see cref="FrameworkElement.SizeChanged"/> event of the scroll viewer.
    /// </summary>
    /// <param name="sender"></param>
    /// <param name="e"></param>
    private void _OnSizeChanged(object sender, SizeChangedEventArgs e) {
      if (Diagram == null) return;
      if (Diagram.IsInitialLayoutCompleted) {  // If we've already been through a layout cycle...
        Diagram.ResizeLater();  // later perform a full ResizeContent
      } else {
        Diagram.ImmediateResize();  // just make sure the content size remains the same -- viewportbounds will change
      }
      _UpdateSKElementViewport();
    }

    /// <summary>
    /// Handles the <see cref="ScrollViewer.ScrollChanged"/> event.
    /// </summary>
    /// <param name="sender">The source of the event.</param>
    /// <param name="e">A <see cref="ScrollChangedEventArgs"/> that contains the event data.</param>
    private void _OnScrollChanged(object sender, ScrollChangedEventArgs e) {
      _UpdateSKElementViewport();
      Diagram?.HandleScroll(sender, e);
    }

    // Keep the rendering element's viewport in step with the scrolled area
    internal void _UpdateSKElementViewport() {
      // A zero viewport happens before the first layout; sizing the canvas to zero is skipped. The
      // canvas is only viewport-sized and follows the scroll offset, so it always covers the
      // visible area.
      if (_Canvas == null || _ScrollViewer.ViewportWidth == 0 || _ScrollViewer.ViewportHeight == 0) return;
      // Stretch the inner canvas to fill the Viewport.
      _Canvas.Width = _ScrollViewer.ViewportWidth;
      _Canvas.Height = _ScrollViewer.ViewportHeight;
      Canvas.SetLeft(_Canvas, _ScrollViewer.HorizontalOffset);
      Canvas.SetTop(_Canvas, _ScrollViewer.VerticalOffset);
    }
    #endregion

    internal void Refresh() {
      // Callable from any thread; the invalidation is marshalled to the UI thread.
      if (!CheckAccess()) {
        Dispatcher.BeginInvoke(new Action(Refresh));
      } else {
        _Canvas?.InvalidateVisual();
      }
    }

    private void OnPaintSurface(SKCanvas canvas, SKSizeI pixelSize, SKSize logicalSize) {
      var picture = _Context?._Picture;
      if (picture != null) {
        // The software path draws the picture unscaled at the origin.
        canvas.DrawPicture(picture, new SKPoint(0, 0), null);
      }
    }

    private void OnPaintGLSurface(SKCanvas canvas, SKSizeI pixelSize, SKSize logicalSize) {
      if (_Context != null) {
        // The GL surface is cleared to the diagram background every frame, before the picture is
        // drawn.
        canvas.Clear(_Context._BackColor);
      }
      if (_Context?._Picture is not SKPicture picture) return;

      if (logicalSize.Width > 0 && logicalSize.Height > 0) {
        // Maps logical units to device pixels; a 1000x600 logical area drawn into 1500x900 pixels
        // gives a scale of 1.5. It is skipped when either logical size is zero.
        canvas.Scale(pixelSize.Width / logicalSize.Width, pixelSize.Height / logicalSize.Height);
      }
      canvas.DrawPicture(picture, new SKPoint(0, 0), null);
    }

    #region control event handlers

    /// <summary>
    /// global methods useful for all the event handlers
    /// </summary>
    /// <param name="e"></param>
    /// <param name="eventType"></param>
    /// <returns></returns>
    private InputEvent CommonEvent(RoutedEventArgs e, InputEventType eventType) {
      // reuse the InputEvent objects, to avoid allocations
      InputEvent oldinput = Diagram.PreviousInput;
      Diagram.PreviousInput = Diagram.LastInput;
      Diagram.LastInput = oldinput;

      oldinput.Diagram = Diagram;
      oldinput.Event = e;
      oldinput.EventType = eventType;
      // Key and other non-pointer events inherit the last pointer position.
      oldinput.ViewPoint = Diagram.PreviousInput.ViewPoint;
      oldinput.DocumentPoint = Diagram.PreviousInput.DocumentPoint;

      var mods = 0;
      if (e is MouseEventArgs gme) {
        oldinput.DocumentPoint = Diagram.TransformMousePoint(new Point(gme.GetPosition(_Canvas).X, gme.GetPosition(_Canvas).Y));
        oldinput.ViewPoint = Diagram.TransformDocToView(oldinput.DocumentPoint);
        // Modifier bits are Ctrl 1, Alt 2, Shift 4; Ctrl+Shift gives 5.
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mods += 1;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) mods += 2;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) mods += 4;
        var button = 0;
        // Numbered as InputEvent reads them: left 0, middle 1, right 2. Later checks win, so with
        // left and right both held Button is 2. A button event gives the button that went down or
        // up, since on a mouse-up that button is no longer held.
        if (gme.LeftButton == MouseButtonState.Pressed) button = 0;
        if (gme.MiddleButton == MouseButtonState.Pressed) button = 1;
        if (gme.RightButton == MouseButtonState.Pressed) button = 2;
        if (gme is MouseButtonEventArgs mbe) button = mbe.ChangedButton == MouseButton.Right ? 2 : mbe.ChangedButton == MouseButton.Middle ? 1 : 0;
        oldinput.Button = button;
        var buttons = 0;
        // Buttons is a bitmask, so left plus middle gives 5.
        if (gme.LeftButton == MouseButtonState.Pressed) buttons += 1;
        if (gme.RightButton == MouseButtonState.Pressed) buttons += 2;
        if (gme.MiddleButton == MouseButtonState.Pressed) buttons += 4;
        oldinput.Buttons = buttons;
      } else if (e is KeyEventArgs) {
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mods += 1;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) mods += 2;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) mods += 4;
      } else if (e is DragEventArgs dea) {
        var pt = dea.GetPosition(_Canvas);
        oldinput.DocumentPoint = Diagram.TransformMousePoint(new Point(pt.X, pt.Y));
        oldinput.ViewPoint = Diagram.TransformDocToView(oldinput.DocumentPoint);
        if ((Keyboard.Modifiers & ModifierKeys.Control) != 0) mods += 1;
        if ((Keyboard.Modifiers & ModifierKeys.Alt) != 0) mods += 2;
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0) mods += 4;
        oldinput.Button = 0;
        var buttons = 0;
        if ((dea.KeyStates & DragDropKeyStates.LeftMouseButton) != 0) buttons += 1;
        if ((dea.KeyStates & DragDropKeyStates.RightMouseButton) != 0) buttons += 2;
        if ((dea.KeyStates & DragDropKeyStates.MiddleMouseButton) != 0) buttons += 4;
        oldinput.Buttons = buttons;
      }
      oldinput.Modifiers = mods;

      oldinput.Down = false;
      oldinput.Up = false;
      // Default for moves and keys; the button handlers overwrite it with the real count.
      oldinput.ClickCount = 1;
      oldinput.Delta = 0;
      oldinput.Handled = false;
      oldinput.Bubbles = false;
      oldinput.Timestamp = DateTime.Now;

      oldinput.IsMultiTouch = false;

      oldinput.TargetDiagram = Diagram;  // default value
      oldinput.TargetElement = null;
      return oldinput;
    }

    // handle PointerDown
    private void Canvas_MouseDown(object sender, MouseButtonEventArgs e) {
      // Focus and capture are taken even when the diagram is disabled. Capture makes MouseUp
      // arrive when the button is released outside the canvas.
      Keyboard.Focus(_Canvas);
      (sender as UIElement)?.CaptureMouse();
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      Diagram.IsMouseOverDiagram = true;
      if (Diagram._IsTouchOngoing) return;  // ignore "mouse" events when touch events are in progress
      var inp = CommonEvent(e, InputEventType.PointerDown);
      inp.Down = true;
      inp.ClickCount = e.ClickCount;

      // remember where a mouse button went down
      inp.Clone(Diagram.FirstInput);
      Diagram.CurrentTool.DoMouseDown();
      e.Handled = true;
    }

    private void Canvas_MouseUp(object sender, MouseButtonEventArgs e) {
      (sender as UIElement)?.ReleaseMouseCapture();
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      if (Diagram.TapHeld) return;
      Diagram.IsMouseOverDiagram = true;
      var inp = CommonEvent(e, InputEventType.PointerUp);
      inp.Up = true;
      inp.ClickCount = e.ClickCount;
      inp.TargetDiagram = Diagram;
      Diagram.CurrentTool.DoMouseUp();
      Diagram.StopAutoScroll();
      e.Handled = true;
    }

    private void Canvas_MouseMove(object sender, MouseEventArgs e) {
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      Diagram.IsMouseOverDiagram = true;
      CommonEvent(e, InputEventType.PointerMove);
      Diagram.CurrentTool.DoMouseMove();
      // Once the pointer moves past the drag size, clearing the count cancels a pending tap or
      // click.
      if (Diagram.CurrentTool.IsBeyondDragSize()) Diagram.LastTouchCount = 0;  // cancel tap/click
      e.Handled = true;
    }

    private void Canvas_MouseWheel(object sender, MouseWheelEventArgs e) {
      if (!Diagram.IsEnabled) return;  // ignore input when disabled
      var inp = CommonEvent(e, InputEventType.PointerWheel);
      inp.Bubbles = true;
      // Only the direction is kept: a delta of 120 or 360 becomes 1, and -240 becomes -1.
      inp.Delta = (e.Delta > 0 ? 1 : -1);
      inp.DeltaMode = 0;  // ignored DeltaMode values for mouse in Chrome, Firefox, and Safari
      Diagram.DoMouseWheel();
      // The wheel handler is attached to PreviewMouseWheel and marks it handled, which stops the
      // normal MouseWheel. It is re-raised on the parent so enclosing scrollable elements can
      // still scroll unless a tool cleared Bubbles.
      if (inp.Bubbles) {  // bubble intentionally, not canceled by any tool
        var newevent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta) {
          RoutedEvent = UIElement.MouseWheelEvent,
          Source = this
        };
        if (Parent is UIElement uie) uie.RaiseEvent(newevent);
      }
      e.Handled = true;
    }

    private void Canvas_KeyDown(object sender, KeyEventArgs e) {
      if (!Diagram.IsEnabled) return;  // ignore input when disabled
      var inp = CommonEvent(e, InputEventType.KeyDown);
      // Alt combinations arrive as Key.System, with the real key in SystemKey.
      inp.Key = CanonicalizeKey(e.Key == Key.System ? e.SystemKey : e.Key);
      inp.Down = true;
      Diagram.DoKeyDown();
      // Only a key that no command took (Bubbles) routes on to ancestors; the enclosing
      // ScrollViewer would otherwise scroll again for the arrow, page, Home and End keys.
      e.Handled = !inp.Bubbles;
    }

    private void Canvas_KeyUp(object sender, KeyEventArgs e) {
      if (!Diagram.IsEnabled) return;  // ignore input when disabled
      var inp = CommonEvent(e, InputEventType.KeyUp);
      inp.Key = CanonicalizeKey(e.Key == Key.System ? e.SystemKey : e.Key);  // change "System" to appropriate value
      inp.Up = true;
      Diagram.DoKeyUp();
      e.Handled = true;
    }

    /// <summary>
    /// Unlisted keys use their enum name in upper case; Key.Delete gives "DELETE" and Key.Home
    /// gives "HOME".
    /// </summary>
    private string CanonicalizeKey(Key key) {
      return key switch {
        Key.Back => "BACKSPACE",
        Key.Up => "ARROWUP",
        Key.Down => "ARROWDOWN",
        Key.Left => "ARROWLEFT",
        Key.Right => "ARROWRIGHT",
        Key.PageUp => "PAGEUP",
        Key.PageDown => "PAGEDOWN",
        Key.Space => " ",
        Key.Subtract or Key.OemMinus => "-",
        Key.Add or Key.OemPlus => "+",
        Key.NumPad0 or Key.D0 => "0",
        Key.OemPipe => "BACKSLASH",
        _ => key.ToString().ToUpperInvariant()
      };
    }

    private void Canvas_Drop(object sender, DragEventArgs e) {
      // drop onto the source Diagram
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      // _CurrentDiagram and _Source are the static DraggingTool drag state. Drags that were not
      // started by a DraggingTool are ignored, and events go to the source diagram's current tool.
      if (_CurrentDiagram == null) return;
      Diagram? diagram = _Source?.Diagram;
      if (diagram != null) {
        diagram.IsMouseOverDiagram = true;
        var inp = CommonEvent(e, InputEventType.Drop);
        inp.Up = true;
        inp.Bubbles = true;  // go ahead and bubble drag and drop events
        diagram.CurrentTool.DoMouseUp();
        diagram.StopAutoScroll();
      }
      e.Handled = true;
    }

    private void Canvas_DragOver(object sender, DragEventArgs e) {
      // drop onto the source Diagram
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      if (_CurrentDiagram == null) return;
      Diagram? diagram = _Source.Diagram;
      if (diagram != null) {
        diagram.IsMouseOverDiagram = true;
        CommonEvent(e, InputEventType.DragOver);
        diagram.CurrentTool.DoMouseMove();
        if (diagram.CurrentTool.IsBeyondDragSize()) diagram.LastTouchCount = 0;  // cancel click
      }
      e.Effects = ComputeDragEffects();
      e.Handled = true;
    }

    private void Canvas_DragEnter(object sender, DragEventArgs e) {
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      if (_CurrentDiagram == null) return;
      // is over the target Diagram
      var inp = CommonEvent(e, InputEventType.DragEnter);
      inp.TargetDiagram = Diagram;
      // The input object of this control's Diagram becomes the dragging diagram's LastInput, so
      // both diagrams share one InputEvent.
      _CurrentDiagram.LastInput = inp;
      _CurrentDiagram.DoMouseMove();
      e.Effects = ComputeDragEffects();
    }

    // similar to DraggingTool.ComputeEffect but with WPF types
    private DragDropEffects ComputeDragEffects() {
      // Any result other than Copy or Move refuses the drop.
      return ComputeDropEffect(Diagram) switch {
        DropEffect.Copy => DragDropEffects.Copy,
        DropEffect.Move => DragDropEffects.Move,
        _ => DragDropEffects.None,
      };
    }

    private void Canvas_DragLeave(object sender, DragEventArgs e) {
      // is leaving the target Diagram
      if (!Diagram.IsEnabled) return;  // match Typescript GoJS: ignore input when disabled
      // Only _Source is checked here, so DragLeave is processed even when _CurrentDiagram is null.
      if (_Source == null) return;
      Diagram? diagram = _Source?.Diagram;
      if (diagram != null) {
        diagram.IsMouseOverDiagram = false;
        CommonEvent(e, InputEventType.DragLeave);
        diagram.CurrentTool.DoMouseMove();
      }
    }
    #endregion

    #region dependency properties

    /// <summary>
    /// Gets or sets the corner radius of the border of the control.
    /// </summary>
    public CornerRadius CornerRadius {
      get => (CornerRadius)GetValue(CornerRadiusProperty);
      set => SetValue(CornerRadiusProperty, value);
    }

    #pragma warning disable 1591

    /// <summary>
    /// Defaults to zero radius and reaches the screen through the Border binding.
    /// </summary>
    public static readonly DependencyProperty CornerRadiusProperty =
        DependencyProperty.Register("CornerRadius", typeof(CornerRadius), typeof(DiagramControl),
          new PropertyMetadata(new CornerRadius()));

    #endregion
  }
}
