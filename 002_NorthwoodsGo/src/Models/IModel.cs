using System.Collections;

namespace Northwoods.Go.Models;

public interface IModel {
  event EventHandler<ChangedEvent> Changed;
  string Name { get; set; }
  bool IsReadOnly { get; set; }
  UndoManager UndoManager { get; set; }
  bool SkipsUndoManager { get; set; }
  string NodeKeyProperty { get; set; }
  string DataFormat { get; set; }
  void Clear();
  void Set(object data, string propname, object val);
  void InsertListItem(IList list, int idx, object val);
  void RemoveListItem(IList list, int idx = -1);
  object SharedData { get; set; }
  IEnumerable<object> NodeDataSource { get; set; }
  Action<IDictionary<object, object>, IModel, IModel> AfterCopyFunction { get; set; }
  void Commit(Action<IModel> func, string tname = null);
  object GetKeyForNodeData(object nodedata);
  void SetKeyForNodeData(object nodedata, object key);
  bool ContainsNodeData(object nodedata);
  object FindNodeDataForKey(object key);
  void AddNodeData(object nodedata);
  void RemoveNodeData(object nodedata);
  object CopyNodeData(object nodedata);
  string GetCategoryForNodeData(object nodedata);
  void SetCategoryForNodeData(object nodedata, string cat);
}
