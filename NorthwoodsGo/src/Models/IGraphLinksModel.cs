namespace Northwoods.Go.Models;

/// <summary>
/// Implemented by GraphLinksModel, whose links are link data apart from the node data; it declares no
/// members.
/// </summary>
public interface IGraphLinksModel {

}
