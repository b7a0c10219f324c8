namespace Northwoods.Go.Models;

public interface ILinkPortsModel {
  object GetPortIdForLinkData(object linkdata, bool isfrom);
  void SetPortIdForLinkData(object linkdata, object portid, bool isfrom);
}
