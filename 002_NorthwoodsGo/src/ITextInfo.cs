namespace Northwoods.Go;

public interface ITextInfo {
  Size MeasureText(string str);
  void SetFont(Font font);
}
