namespace Northwoods.Go.Tools;

public interface IHasContextMenu {
  IShowHidable ContextMenu { get; set; }
}
