namespace Northwoods.Go;

/// <summary>
/// Implemented by <see cref="Diagram"/>; it declares no members.
/// </summary>
public interface IDiagram {

}
