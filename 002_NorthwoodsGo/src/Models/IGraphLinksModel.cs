namespace Northwoods.Go.Models;

public interface IGraphLinksModel {

}
