namespace Northwoods.Go.Models;

internal interface IInternalModel : IModel {
  void CallChangedListeners(ChangedEvent e);
  void ChangeState(ChangedEvent e, bool undo);
  void DoAddNodeData(object nodedata, bool addtoarray);
  void DoRemoveNodeData(object nodedata, bool removefromarray);
  void DelayReference(object key, object data);
  void ForgetDelayedReference(object key, object data = null);
  HashSet<object> FindDelayedReferences(object key);
}
