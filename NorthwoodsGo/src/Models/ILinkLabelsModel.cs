using System.Collections;

namespace Northwoods.Go.Models;

/// <summary>
/// A model whose link data can list the keys of label nodes placed on the link.
/// </summary>
public interface ILinkLabelsModel {
  /// <summary>
  /// Returns the keys of the label nodes of the link data, or an empty collection.
  /// </summary>
  ICollection GetLabelKeysForLinkData(object linkdata);
  /// <summary>
  /// Adds a label node key to the link data, unless it is there already.
  /// </summary>
  void AddLabelKeyForLinkData(object linkdata, object key);
  /// <summary>
  /// Removes a label node key from the link data.
  /// </summary>
  void RemoveLabelKeyForLinkData(object linkdata, object key);
}
