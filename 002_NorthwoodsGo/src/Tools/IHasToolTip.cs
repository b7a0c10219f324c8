namespace Northwoods.Go.Tools;

public interface IHasToolTip {
  IShowHidable ToolTip { get; set; }
}
