using System.Collections;

namespace Northwoods.Go.Models;

public interface IGraphLinksModel {

}
