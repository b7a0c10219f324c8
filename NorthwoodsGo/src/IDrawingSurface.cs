namespace Northwoods.Go;

/// <summary>
/// A surface that a <see cref="Diagram"/> can render to, kept by name among its renderers; it declares no members.
/// </summary>
public interface IDrawingSurface {

}
