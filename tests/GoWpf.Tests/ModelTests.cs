/*
 * Exercises the graph-links and tree models on small hand-built data: key assignment on add,
 * lookup and removal of nodes and links, parent and label key accessors, undo and redo of a
 * transaction, and JSON output. The data classes declared here pick the key types. The derived
 * node data classes use string keys. The plain BossData, IdData and FreeLink classes use int keys
 * and get no base class from the model. Most graph tests start from MakeModel, so changing its
 * nodes or links changes what those tests assert.
 */
using System.Collections.Generic;
using System.Linq;
using Northwoods.Go.Models;
using Xunit;

namespace GoWpf.Tests;

public class MyModel : GraphLinksModel<NodeData, string, object, LinkData, string, string> { }
public class NodeData : MyModel.NodeData { }
public class LinkData : MyModel.LinkData { }

public class MyTreeModel : TreeModel<TreeData, string, object> { }
public class TreeData : MyTreeModel.NodeData { }

public class BossData { public int Key { get; set; } public int? Boss { get; set; } }
public class BossModel : TreeModel<BossData, int, object> { }
public class IdData { public int Key { get; set; } }
/// <summary>
/// From, To and Labels are nullable, so a link can exist with a missing end or with no label list
/// at all.
/// </summary>
public class FreeLink { public int Key { get; set; } public int? From { get; set; } public int? To { get; set; } public List<int> Labels { get; set; } }
public class FreeLinkModel : GraphLinksModel<IdData, int, object, FreeLink, int, string> { }

public class ModelTests {
  /// <summary>
  /// Three nodes A, B and C, only A with text "a", joined by L1 from A to B and L2 from B to C; the
  /// tests below count on exactly this shape.
  /// </summary>
  private static MyModel MakeModel() {
    var model = new MyModel();
    model.AddNodeData(new[] { new NodeData { Key = "A", Text = "a" }, new NodeData { Key = "B" }, new NodeData { Key = "C" } });
    model.AddLinkData(new[] { new LinkData { Key = "L1", From = "A", To = "B" }, new LinkData { Key = "L2", From = "B", To = "C" } });
    return model;
  }

  [Fact]
  public void AddedNodeDataGetsAUniqueKey() {
    var model = new MyModel();
    model.AddNodeData(new NodeData { Key = "A" });
    var second = new NodeData { Key = "A" };
    // The second add reuses key "A", so the model must give it another key, write that key back
    // into the data object and index it under it.
    model.AddNodeData(second);
    Assert.NotEqual("A", second.Key);
    Assert.Same(second, model.FindNodeDataForKey(second.Key));
  }

  [Fact]
  public void AddedLinkDataGetsAUniqueKey() {
    var model = MakeModel();
    var dup = new LinkData { Key = "L1", From = "C", To = "A" };
    model.AddLinkData(dup);
    Assert.NotEqual("L1", dup.Key);
    Assert.Same(dup, model.FindLinkDataForKey(dup.Key));
    // The existing L1 is untouched by the clash: it keeps its key and still starts at A.
    Assert.Equal("A", model.FindLinkDataForKey("L1").From);
  }

  [Fact]
  public void LinksAreFoundByNodeKeyAndRemoved() {
    var model = MakeModel();
    // Only L1 ends at B, so the filter yields one link, whose from-key resolves to node A.
    var intoB = model.LinkDataSource.Where(l => model.GetToKeyForLinkData(l) == "B").ToList();
    Assert.Single(intoB);
    Assert.Same(model.FindNodeDataForKey("A"), model.FindNodeDataForKey(model.GetFromKeyForLinkData(intoB[0])));
    model.RemoveLinkData(intoB[0]);
    Assert.Null(model.FindLinkDataForKey("L1"));
    Assert.False(model.ContainsLinkData(intoB[0]));
    model.RemoveNodeData(model.FindNodeDataForKey("C"));
    Assert.Null(model.FindNodeDataForKey("C"));
    Assert.Equal(2, model.NodeDataSource.Count());
  }

  [Fact]
  public void TreeModelKeepsParentKeys() {
    var model = new MyTreeModel();
    var root = new TreeData { Key = "R" };
    var child = new TreeData { Key = "K", Parent = "R" };
    model.AddNodeData(new[] { root, child });
    Assert.Equal("R", model.GetParentKeyForNodeData(child));
    model.SetParentKeyForNodeData(child, null);
    Assert.Null(child.Parent);
  }

  [Fact]
  public void MissingValueTypeParentKeyIsTheDefaultKey() {
    var model = new BossModel { NodeParentKeyProperty = "Boss" };
    var root = new BossData { Key = 1 };
    var worker = new BossData { Key = 2 };
    model.AddNodeData(new[] { root, worker });
    // Root's Boss is null; with int keys the model reports default(int), 0, rather than null.
    Assert.Equal(0, model.GetParentKeyForNodeData(root));
    model.SetParentKeyForNodeData(worker, 1);
    Assert.Equal(1, worker.Boss);
  }

  [Fact]
  public void LinkWithoutEndsOrLabelKeysStaysInTheModel() {
    var model = new FreeLinkModel { LinkLabelKeysProperty = "Labels" };
    model.AddNodeData(new IdData { Key = 1 });
    var link = new FreeLink { Key = 1, From = 1, Labels = new List<int> { 1 } };
    model.AddLinkData(link);
    // To is null, so the int to-key reads back as 0.
    Assert.Equal(0, model.GetToKeyForLinkData(link));
    model.SetLabelKeysForLinkData(link, null);
    Assert.Null(link.Labels);
    // A null label list reads back as an empty key collection, not as null.
    Assert.Empty(model.GetLabelKeysForLinkData(link));
  }

  [Fact]
  public void TransactionIsUndoneAndRedone() {
    var model = MakeModel();
    model.UndoManager.IsEnabled = true;
    var a = model.FindNodeDataForKey("A");
    model.StartTransaction("change");
    // The property change and the node add share one transaction, so the single Undo below reverts
    // both and the single Redo restores both.
    model.Set(a, "Text", "changed");
    model.AddNodeData(new NodeData { Key = "D" });
    model.CommitTransaction("change");
    Assert.True(model.UndoManager.CanUndo());

    model.UndoManager.Undo();
    Assert.Equal("a", a.Text);
    Assert.Null(model.FindNodeDataForKey("D"));

    model.UndoManager.Redo();
    Assert.Equal("changed", a.Text);
    Assert.NotNull(model.FindNodeDataForKey("D"));
  }

  [Fact]
  public void CommittedTransactionGivesIncrementalJson() {
    var model = MakeModel();
    model.UndoManager.IsEnabled = true;
    string json = null;
    // Changed is raised for each change; only the event that finishes the transaction is turned
    // into incremental JSON, which then carries the new text.
    model.Changed += (s, e) => { if (e.IsTransactionFinished) json = model.ToIncrementalJson(e); };
    model.StartTransaction("change");
    model.Set(model.FindNodeDataForKey("B"), "Text", "bee");
    model.CommitTransaction("change");
    Assert.Contains("bee", json);
  }

  [Fact]
  public void ModelRoundTripsThroughJson() {
    var model = MakeModel();
    var copy = MyModel.FromJson<MyModel>(model.ToJson());
    // Node order survives the round trip, as do keys, text and link ends.
    Assert.Equal(new[] { "A", "B", "C" }, copy.NodeDataSource.Select(n => n.Key));
    Assert.Equal("a", copy.FindNodeDataForKey("A").Text);
    var l2 = copy.FindLinkDataForKey("L2");
    Assert.Equal(("B", "C"), (l2.From, l2.To));
  }
}
