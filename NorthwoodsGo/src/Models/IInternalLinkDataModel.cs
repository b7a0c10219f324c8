namespace Northwoods.Go.Models;

/// <summary>
/// The link data bookkeeping behind AddLinkData and RemoveLinkData.
/// </summary>
internal interface IInternalLinkDataModel {
  /// <summary>
  /// Adds the link data with a unique key, and to LinkDataSource when addtoarray is true, raising an insert
  /// event.
  /// </summary>
  void DoAddLinkData(object linkdata, bool addtoarray);
  /// <summary>
  /// Removes the link data, and from LinkDataSource when removefromarray is true, raising a remove event.
  /// </summary>
  void DoRemoveLinkData(object linkdata, bool removefromarray);
}
