using Northwoods.Go.Models;
using Xunit;

namespace GoWpf.Tests;

public class MyModel : GraphLinksModel<NodeData, string, object, LinkData, string, string> { }
public class NodeData : MyModel.NodeData { }
public class LinkData : MyModel.LinkData { }

public class ModelTests {
  [Fact]
  public void AddedNodeDataGetsAUniqueKey() {
    var model = new MyModel();
    model.AddNodeData(new NodeData { Key = "A" });
    var second = new NodeData { Key = "A" };
    model.AddNodeData(second);
    Assert.NotEqual("A", second.Key);
    Assert.Same(second, model.FindNodeDataForKey(second.Key));
  }
}
