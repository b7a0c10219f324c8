using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

public interface IHasContextMenu {
  IShowHidable ContextMenu { get; set; }
}
