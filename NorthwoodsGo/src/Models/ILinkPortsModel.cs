namespace Northwoods.Go.Models;

/// <summary>
/// A model whose link data can name the port they connect to at each end.
/// </summary>
public interface ILinkPortsModel {
  /// <summary>
  /// Returns the port id at the from end (isfrom true) or the to end of the link data; "" means the default
  /// port.
  /// </summary>
  object GetPortIdForLinkData(object linkdata, bool isfrom);
  /// <summary>
  /// Sets the port id at the from end (isfrom true) or the to end of the link data.
  /// </summary>
  void SetPortIdForLinkData(object linkdata, object portid, bool isfrom);
}
