namespace Northwoods.Go.Models;

public interface ILinkModel {
  string LinkCategoryProperty { get; set; }
  string GetLinkCategoryForData(object data);
  void SetLinkCategoryForData(object data, string cat);
}
