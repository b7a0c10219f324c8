using Northwoods.Go.Models;

namespace Northwoods.Go.Tools;

/// <summary>
/// This tool lets the user draw a new link by dragging from a port to another port.
/// </summary>
/// <remarks>
/// A port is an element with a non-null <see cref="GraphObject.PortId"/>. While dragging, a temporary
/// link follows the mouse and snaps to the nearest valid port (see <see cref="LinkingBaseTool.FindTargetPort"/>);
/// on mouse-up the link data is added to the model in one transaction, the new link is selected and
/// the <b>LinkDrawn</b> event is raised.
/// </remarks>
public class LinkingTool : LinkingBaseTool {
  /// <summary>
  /// The constructor sets the <see cref="Tool.Name"/> to "Linking".
  /// </summary>
  public LinkingTool() {
    Name = "Linking";
  }

  /// <summary>
  /// This tool can start when the diagram and its model may be changed and allow linking, the left
  /// button is held, the mouse has moved beyond the drag size, and the mouse-down point is on a port.
  /// </summary>
  public override bool CanStart() {
    if (!IsEnabled) return false;
    var diagram = Diagram;
    if (diagram.IsReadOnly || diagram.IsModelReadOnly) return false;
    if (!diagram.AllowLink) return false;
    if (diagram.Model is not ILinkModel) return false;
    if (!diagram.LastInput.Left) return false;
    if (diagram.CurrentTool != this && !IsBeyondDragSize()) return false;
    return FindLinkablePort() != null;
  }

  /// <summary>
  /// The port at the mouse-down point whose part is a node, outside the temporary layers, that may
  /// have another link going out of it.
  /// </summary>
  private GraphObject FindLinkablePort() {
    var diagram = Diagram;
    var elt = diagram.FindElementAt(diagram.FirstInput.DocumentPoint, null, x => x.Layer != null && !x.Layer.IsTemporary);
    var port = FindPort(elt);
    return port != null && port.Part is Node node && CountFromLinks(node, port) < port.FromMaxLinks ? port : null;
  }

  /// <summary>
  /// Start drawing from the port at the mouse-down point: remember it as the
  /// <see cref="LinkingBaseTool.OriginalFromPort"/>, start a transaction, capture the mouse, and show
  /// the temporary link from a copy of that port to the mouse point.
  /// </summary>
  public override void DoActivate() {
    var diagram = Diagram;
    var port = FindLinkablePort();
    if (port == null) return;
    IsForwards = true;
    OriginalLink = null;
    OriginalFromPort = port;
    OriginalFromNode = port.Part as Node;
    OriginalToPort = null;
    OriginalToNode = null;
    StartTransaction(Name);
    diagram.IsMouseCaptured = true;
    diagram.CurrentCursor = LinkingCursor;
    CopyPortProperties(OriginalFromNode, OriginalFromPort, TemporaryFromNode, TemporaryFromPort, false);
    TemporaryToPort.DesiredSize = Size.ZeroSize;
    TemporaryToNode.Location = diagram.LastInput.DocumentPoint;
    diagram.Add(TemporaryFromNode);
    diagram.Add(TemporaryToNode);
    TemporaryLink.FromNode = TemporaryFromNode;
    TemporaryLink.ToNode = TemporaryToNode;
    TemporaryLink.InvalidateRoute();
    diagram.Add(TemporaryLink);
    IsActive = true;
  }

  /// <summary>
  /// On mouse-up over a valid target port, insert the new link, select it and raise <b>LinkDrawn</b>;
  /// then stop the tool.
  /// </summary>
  public override void DoMouseUp() {
    if (IsActive) {
      var diagram = Diagram;
      TransactionResult = null;
      TargetPort = FindTargetPort(IsForwards);
      if (TargetPort != null && TargetPort.Part is Node tonode) {
        var link = InsertLink(OriginalFromNode, OriginalFromPort, tonode, TargetPort);
        if (link != null) {
          if (diagram.AllowSelect) diagram.Select(link);
          TransactionResult = Name;
          diagram.RaiseLinkDrawn(link);
        }
      }
    }
    StopTool();
  }

  /// <summary>
  /// Add to the model the data for a link from <paramref name="fromport"/> to <paramref name="toport"/>:
  /// new link data with the node keys and port ids in a links model, or the parent key of the
  /// child node's data in a tree model.
  /// </summary>
  /// <returns>the new link, or null if none was made</returns>
  public virtual Link InsertLink(Node fromnode, GraphObject fromport, Node tonode, GraphObject toport) {
    var diagram = Diagram;
    var model = diagram.Model;
    if (fromnode?.Data == null || tonode?.Data == null) return null;
    var fromkey = model.GetKeyForNodeData(fromnode.Data);
    if (model is ILinkDataModel lmodel) {
      var data = lmodel.CreateLinkData();
      lmodel.SetNodeKeyForLinkData(data, fromkey, true);
      lmodel.SetNodeKeyForLinkData(data, model.GetKeyForNodeData(tonode.Data), false);
      if (model is ILinkPortsModel pmodel) {
        pmodel.SetPortIdForLinkData(data, fromport?.PortId ?? "", true);
        pmodel.SetPortIdForLinkData(data, toport?.PortId ?? "", false);
      }
      lmodel.AddLinkData(data);
      return diagram.FindLinkForData(data);
    }
    if (model is ITreeModel tmodel) {
      tmodel.SetParentKeyForNodeData(tonode.Data, fromkey);
      return tonode.FindTreeParentLink();
    }
    return null;
  }
}
