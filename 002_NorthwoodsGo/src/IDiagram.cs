namespace Northwoods.Go;

public interface IDiagram {

}
