namespace Northwoods.Go.Models;

public interface IGroupModel {
  string NodeIsGroupProperty { get; set; }
  bool IsGroupForData(object data);
  object GetGroupKeyForData(object data);
  void SetGroupKeyForData(object data, object pkey);
}
