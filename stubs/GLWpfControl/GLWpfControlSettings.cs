// Stand-in for OpenTK.Wpf.GLWpfControlSettings (package OpenTK.GLWpfControl, which no registry here serves).
namespace OpenTK.Wpf;

/// <summary>
/// The OpenGL version asked for and whether frames are drawn continuously.
/// </summary>
public class GLWpfControlSettings {
  public int MajorVersion { get; set; }
  public int MinorVersion { get; set; }
  public bool RenderContinuously { get; set; }
}
