namespace Northwoods.Go.Models;

public interface ITreeModel : ILinkModel {
  object GetParentKeyForNodeData(object nodedata);
  void SetParentKeyForNodeData(object nodedata, object key);
  string GetParentLinkCategoryForNodeData(object childdata);
  void SetParentLinkCategoryForNodeData(object childdata, string cat);
}
