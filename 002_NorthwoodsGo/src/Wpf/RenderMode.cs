namespace Northwoods.Go.Wpf;

public enum RenderMode {
  Software = 0,
  Hardware = 1,
}
