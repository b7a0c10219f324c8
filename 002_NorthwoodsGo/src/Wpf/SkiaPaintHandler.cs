namespace Northwoods.Go.Wpf;

public delegate void SkiaPaintHandler(SkiaSharp.SKCanvas canvas, SkiaSharp.SKSizeI pixelSize, SkiaSharp.SKSize logicalSize);
