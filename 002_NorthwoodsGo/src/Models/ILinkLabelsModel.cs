using System.Collections;

namespace Northwoods.Go.Models;

public interface ILinkLabelsModel {
  ICollection GetLabelKeysForLinkData(object linkdata);
  void AddLabelKeyForLinkData(object linkdata, object key);
  void RemoveLabelKeyForLinkData(object linkdata, object key);
}
