// Stand-in for OpenTK.Wpf.GLWpfControl (package OpenTK.GLWpfControl, which no registry here serves).
// It hosts no OpenGL context: Start always fails, so DiagramControl falls back to software rendering.
namespace OpenTK.Wpf;

/// <summary>
/// A WPF element that would draw through OpenGL; this stand-in never gets a context.
/// </summary>
public class GLWpfControl : System.Windows.FrameworkElement {
  /// <summary>
  /// Raised for each frame that OpenGL draws; never raised here, since no context starts.
  /// </summary>
  public event Action<TimeSpan> Render;

  /// <summary>
  /// Whether the control hooks the rendering events itself.
  /// </summary>
  public bool RegisterToEventsDirectly { get; set; }

  /// <summary>
  /// Starts OpenGL with the given settings: always throws, because no OpenGL context can be had.
  /// </summary>
  public void Start(GLWpfControlSettings settings) {
    throw new PlatformNotSupportedException($"No OpenGL {settings.MajorVersion}.{settings.MinorVersion} context is available.");
  }
}
