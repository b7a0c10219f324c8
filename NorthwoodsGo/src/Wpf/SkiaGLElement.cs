/*
 * OpenGL-backed WPF control that paints with Skia on the GPU and raises a PaintSurface event of
 * the same delegate type as SkiaElement. The constructor starts an OpenGL 2.1 context that renders
 * only on demand. Each Render callback lazily creates the GRContext and clears the framebuffer. It
 * rebuilds the backend render target and surface when the pixel size changes or the target is
 * invalid, and then lets subscribers paint. Unloading releases the GPU objects, which the next
 * paint recreates, while Dispose releases them and stops all further painting.
 */
using System.ComponentModel;
using System.Windows;

using OpenTK.Graphics.OpenGL;

using SkiaSharp;

using WpfMediaColor = System.Windows.Media.Color;

namespace Northwoods.Go.Wpf;

/// <summary>
/// Hardware-accelerated Skia surface backed by an <see cref="OpenTK.Wpf.GLWpfControl"/>.
/// </summary>
/// <remarks>
/// Renders via OpenGL into a Skia <see cref="GRContext"/>. <see cref="PaintSurface"/> mirrors
/// <see cref="SkiaElement.PaintSurface"/> so GoDiagram's
/// <c>DiagramControl</c> can swap between the two transparently.
/// </remarks>
internal class SkiaGLElement : OpenTK.Wpf.GLWpfControl, IDisposable {
  private const SKColorType ColorType = SKColorType.Rgba8888;
  private const GRSurfaceOrigin SurfaceOrigin = GRSurfaceOrigin.BottomLeft;
  /// <summary>
  /// This is the OpenGL internal-format value for 8-bit RGBA, which pairs with ColorType when
  /// describing the framebuffer.
  /// </summary>
  private const uint GL_RGBA8 = 0x8058;

  private readonly bool _DesignMode;
  private GRContext? _GRContext;
  private GRBackendRenderTarget? _RenderTarget;
  private SKSurface? _Surface;
  private SKSizeI _LastSize;
  private bool _Disposed;

  public event SkiaPaintHandler? PaintSurface;

  /// <summary>
  /// The Skia GPU context associated with this element's GL surface, or <c>null</c> until the
  /// first paint pass has run.
  /// </summary>
  public GRContext? GRContext => _GRContext;

  public SkiaGLElement() {
    _DesignMode = DesignerProperties.GetIsInDesignMode(this);
    Render += OnPaint;
    Loaded += (s, e) => InvalidateVisual();
    Unloaded += (s, e) => Release();
    RegisterToEventsDirectly = false;
    Start(new OpenTK.Wpf.GLWpfControlSettings {
      MajorVersion = 2,
      MinorVersion = 1,
      RenderContinuously = false,
    });
  }

  private SKSizeI GetPixelSize() {
    var width = Math.Max(0d, ActualWidth);
    var height = Math.Max(0d, ActualHeight);
    var source = PresentationSource.FromVisual(this);
    var dpiX = 1d;
    var dpiY = 1d;
    if (source is not null) {
      dpiX = source.CompositionTarget.TransformToDevice.M11;
      dpiY = source.CompositionTarget.TransformToDevice.M22;
    }
    // Without a presentation source the scale stays 1, so 150.7 by 80 logical units gives 150 by
    // 80 pixels.
    return new SKSizeI((int)(width * dpiX), (int)(height * dpiY));
  }

  protected override void OnRender(System.Windows.Media.DrawingContext drawingContext) {
    // OpenGL state may change between frames, so Skia's cached state is reset.
    _GRContext?.ResetContext();
    base.OnRender(drawingContext);
  }

  protected virtual void OnPaint(TimeSpan delta) {
    if (_Disposed || _DesignMode) {
      return;
    }

    if (_GRContext is null) {
      _GRContext = GRContext.CreateGl(GRGlInterface.Create());
    }

    var pixelSize = GetPixelSize();

    GL.ClearColor(0, 0, 0, 0);
    GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.StencilBufferBit | ClearBufferMask.DepthBufferBit);

    // The target is rebuilt from whatever framebuffer GL has bound at this moment. Its stencil
    // bits and sample count follow that framebuffer, with samples capped at the maximum Skia
    // supports for ColorType.
    if (_RenderTarget is null || _LastSize != pixelSize || !_RenderTarget.IsValid) {
      _LastSize = pixelSize;
      GL.GetInteger(GetPName.FramebufferBinding, out int framebuffer);
      GL.GetInteger(GetPName.StencilBits, out int stencil);
      GL.GetInteger(GetPName.Samples, out int samples);

      var maxSamples = _GRContext.GetMaxSurfaceSampleCount(ColorType);
      samples = Math.Min(samples, maxSamples);

      // The old surface wraps the old render target, so it is disposed and nulled first; the ??=
      // below then builds a new one on the new target.
      _Surface?.Dispose();
      _Surface = null;
      _RenderTarget?.Dispose();
      _RenderTarget = new GRBackendRenderTarget(
          pixelSize.Width,
          pixelSize.Height,
          samples,
          stencil,
          new GRGlFramebufferInfo((uint)framebuffer, GL_RGBA8));
    }

    _Surface ??= SKSurface.Create(
        _GRContext,
        _RenderTarget,
        SurfaceOrigin,
        ColorType);

    var canvas = _Surface.Canvas;

    // The surface is reused across frames, so restoring the canvas afterwards stops one paint's
    // transforms and clips from carrying into the next.
    using (new SKAutoCanvasRestore(canvas, true)) {
      PaintSurface?.Invoke(
          canvas,
          pixelSize,
          new SKSize((float)ActualWidth, (float)ActualHeight));
    }

    canvas.Flush();
  }

  /// <summary>
  /// Each field is nulled so that OnPaint recreates the context, target and surface if the control
  /// is loaded again.
  /// </summary>
  private void Release() {
    _Surface?.Dispose();
    _Surface = null;
    _RenderTarget?.Dispose();
    _RenderTarget = null;
    _GRContext?.Dispose();
    _GRContext = null;
  }

  /// <summary>
  /// Calling Dispose again does nothing; once _Disposed is set, OnPaint returns at once.
  /// </summary>
  public void Dispose() {
    if (_Disposed) {
      return;
    }
    Release();
    _Disposed = true;
  }
}
