using Northwoods.Go;
using Northwoods.Go.Models;
using Northwoods.Go.PanelLayouts;

namespace MinimalDiagram;

/// <summary>
/// The model of this example: nodes with a key, a text, a color and a location; links from one key to another.
/// </summary>
public class ExampleModel : GraphLinksModel<NodeData, string, object, LinkData, string, string> { }

/// <summary>
/// A node's data; Key, Text and Location come from the model's node data class.
/// </summary>
public class NodeData : ExampleModel.NodeData {
  public string Color { get; set; } = "lightblue";
}

/// <summary>
/// A link's data; Key, From and To come from the model's link data class.
/// </summary>
public class LinkData : ExampleModel.LinkData { }

/// <summary>
/// The templates and the data of the diagram and of the palette.
/// </summary>
public static class Templates {
  /// <summary>
  /// A node: a rounded rectangle filled with the data's Color, holding the data's Text, which the
  /// user can edit (the binding is two-way, so the edited text goes back into the data). The shape is
  /// the node's port: a drag that starts anywhere on the shape outside the text draws a new link; one that starts
  /// on the text moves the node.
  /// </summary>
  public static Node MakeNodeTemplate() {
    var node = new Node { Type = PanelLayoutAuto.Instance, LocationSpot = Spot.Center };
    node.Bind(new Binding("Location", "Location").MakeTwoWay());
    node.Add(
      new Shape("RoundedRectangle") { StrokeWidth = 1, Stroke = "gray", PortId = "", Cursor = "pointer" }
        .Bind(new Binding("Fill", "Color")),
      new TextBlock { Margin = 8, Editable = true }
        .BindTwoWay("Text")
    );
    return node;
  }

  /// <summary>
  /// A link: a line with an arrowhead at its "to" end.
  /// </summary>
  public static Link MakeLinkTemplate() {
    var link = new Link();
    link.Add(
      new Shape { StrokeWidth = 1.5, Stroke = "dimgray" },
      new Shape { ToArrow = "Standard", Fill = "dimgray", Stroke = null }
    );
    return link;
  }

  /// <summary>
  /// The diagram: the templates, a few nodes and links, and undo and redo.
  /// </summary>
  public static void SetUpDiagram(Diagram diagram) {
    diagram.NodeTemplate = MakeNodeTemplate();
    diagram.LinkTemplate = MakeLinkTemplate();
    var model = new ExampleModel();
    model.AddNodeData(new[] {
      new NodeData { Key = "Alpha", Text = "Alpha", Color = "lightblue", Location = new Point(0, 0) },
      new NodeData { Key = "Beta", Text = "Beta", Color = "orange", Location = new Point(200, 0) },
      new NodeData { Key = "Gamma", Text = "Gamma", Color = "lightgreen", Location = new Point(0, 150) },
      new NodeData { Key = "Delta", Text = "Delta", Color = "pink", Location = new Point(200, 150) }
    });
    model.AddLinkData(new[] {
      new LinkData { From = "Alpha", To = "Beta" },
      new LinkData { From = "Alpha", To = "Gamma" },
      new LinkData { From = "Beta", To = "Delta" },
      new LinkData { From = "Gamma", To = "Delta" }
    });
    diagram.Model = model;
    diagram.UndoManager.IsEnabled = true;
  }

  /// <summary>
  /// The palette: the same node template, with a few nodes to drag into the diagram.
  /// </summary>
  public static void SetUpPalette(Diagram palette) {
    palette.NodeTemplate = MakeNodeTemplate();
    var model = new ExampleModel();
    model.AddNodeData(new[] {
      new NodeData { Key = "Blue", Text = "Blue", Color = "lightblue", Location = new Point(0, 0) },
      new NodeData { Key = "Orange", Text = "Orange", Color = "orange", Location = new Point(0, 60) },
      new NodeData { Key = "Green", Text = "Green", Color = "lightgreen", Location = new Point(0, 120) }
    });
    palette.Model = model;
  }
}
