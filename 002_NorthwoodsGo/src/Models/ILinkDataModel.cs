namespace Northwoods.Go.Models;

public interface ILinkDataModel {
  string LinkKeyProperty { get; set; }
  object ArchetypeNodeData { get; set; }
  object GetNodeKeyForLinkData(object linkdata, bool isfrom);
  void SetNodeKeyForLinkData(object linkdata, object key, bool isfrom);
  IEnumerable<object> LinkDataSource { get; set; }
  object GetKeyForLinkData(object linkdata);
  object FindLinkDataForKey(object key);
  bool ContainsLinkData(object linkdata);
  void AddLinkData(object linkdata);
  void RemoveLinkData(object linkdata);
  object CreateLinkData();
  object CopyLinkData(object linkdata);
}
