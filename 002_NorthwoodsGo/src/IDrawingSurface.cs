namespace Northwoods.Go;

public interface IDrawingSurface {

}
