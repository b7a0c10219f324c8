using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

public class TextEditingTool : Tool {
  public TextBlock TextBlock { get; set; }
  public IHostInfo DefaultTextEditor { get; set; }
  public double MinimumEditorScale { get; set; }
  public bool SelectsTextOnActivate { get; set; }
  public TextEditingState State { get; set; }
  public virtual void AcceptText(TextEditingAccept reason) { throw new NotImplementedException(); }
}

public enum TextEditingState {
  None = 0,
  Active = 1,
  Editing = 2,
  Validating = 3,
  Invalid = 4,
  Validated = 5,
}
