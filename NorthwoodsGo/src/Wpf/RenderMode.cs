namespace Northwoods.Go.Wpf;

/// <summary>
/// How a DiagramControl draws: by software, or by hardware with OpenGL.
/// </summary>
public enum RenderMode {
  /// <summary>
  /// Drawn by software into main memory, then shown by WPF.
  /// </summary>
  Software = 0,
  /// <summary>
  /// Drawn by the GPU through OpenGL.
  /// </summary>
  Hardware = 1,
}
