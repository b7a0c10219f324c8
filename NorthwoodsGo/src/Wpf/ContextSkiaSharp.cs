/*
 * Records drawing commands into an SKPicture covering Width by Height, over a background taken
 * from a solid WPF brush or white otherwise; EndDraw keeps the finished picture.
 */
using SkiaSharp;
using System.Windows.Media;

namespace Northwoods.Go.Wpf {
  internal class ContextSkiaSharp : ContextSkiaSharpBase {
    internal SKPicture? _Picture = null;
    internal SKPictureRecorder _Recorder = new SKPictureRecorder();

    public ContextSkiaSharp(System.Windows.Media.Brush bgColor) {
      _BackColor = SKColors.White;
      // Any brush that is not a SolidColorBrush, such as a gradient, leaves the background white.
      var scb = bgColor as SolidColorBrush;
      if (scb != null) {
        _BackColor = scb.Color.ToSKColor();
      }
    }

    public override void BeginDraw() {
      Canvas = _Recorder.BeginRecording(new SKRect(0, 0, (float)Width, (float)Height));
      Canvas.Clear(_BackColor);
    }

    /// <summary>
    /// Works like BeginDraw but leaves the background unpainted.
    /// </summary>
    public void BeginDrawNoClear() {
      Canvas = _Recorder.BeginRecording(new SKRect(0, 0, (float)Width, (float)Height));
    }

    public override void EndDraw() {
      _Picture = _Recorder.EndRecording();
    }
  }
}
