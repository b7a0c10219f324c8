/*
 * Renders drawing to SVG text: BeginDraw opens an SVG canvas that writes into a new memory stream
 * and fills the background, and EndDraw finishes the SVG and parses it into an XDocument.
 */
using SkiaSharp;
using System;
using System.IO;
using System.Windows.Media;
using System.Xml.Linq;

namespace Northwoods.Go.Wpf {
  internal class ContextSkiaSharpSvg : ContextSkiaSharpBase {
    internal Stream? _Stream = null;
    internal XDocument? _XDocument = null;

    public ContextSkiaSharpSvg(System.Windows.Media.Brush bgColor) {
      _BackColor = SKColors.White;
      var scb = bgColor as SolidColorBrush;
      if (scb != null) {
        _BackColor = scb.Color.ToSKColor();
      }
    }

    public override void BeginDraw() {
      _Stream = new MemoryStream();
      Canvas = SKSvgCanvas.Create(new SKRect(0, 0, (float)Width, (float)Height), _Stream);
      Canvas.Clear(_BackColor);
    }

    public override void EndDraw() {
      // Disposing the canvas writes the remaining SVG output into the stream, so it must come
      // before reading.
      Canvas.Dispose();
      // Rewinds so the reader starts at the beginning of the SVG.
      _Stream!.Position = 0;
      // StreamReader will also dispose the stream
      using (var sr = new StreamReader(_Stream)) {
        var text = sr.ReadToEnd();
        // Every weight-600 font attribute becomes 700, so semi-bold text is written as bold.
        text = text.Replace("font-weight=\"600\"", "font-weight=\"700\"");
        _XDocument = XDocument.Parse(text);
      }
    }
  }
}
