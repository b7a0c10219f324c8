namespace Northwoods.Go.Models;

internal interface IInternalLinkDataModel {
  void DoAddLinkData(object linkdata, bool addtoarray);
  void DoRemoveLinkData(object linkdata, bool removefromarray);
}
