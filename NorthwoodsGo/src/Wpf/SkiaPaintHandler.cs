namespace Northwoods.Go.Wpf;

/// <summary>
/// Paints a Skia surface onto canvas; pixelSize is its size in device pixels and logicalSize in layout
/// units.
/// </summary>
public delegate void SkiaPaintHandler(SkiaSharp.SKCanvas canvas, SkiaSharp.SKSizeI pixelSize, SkiaSharp.SKSize logicalSize);
