using System.Collections;
using Northwoods.Go.Models;

namespace Northwoods.Go;

/// <summary>
/// The PartManager keeps the <see cref="Part"/>s of a <see cref="Diagram"/> in step with its model:
/// it makes a Part for each node data and link data from the diagram's templates, follows every
/// model change, and finds the Part for a key or a data object.
/// </summary>
public class PartManager {
  private readonly HashSet<Node> _Nodes = new HashSet<Node>();
  private readonly HashSet<Link> _Links = new HashSet<Link>();
  // data are matched by identity: data classes may define Equals by value
  private readonly Dictionary<object, Part> _NodeParts = new Dictionary<object, Part>(ReferenceEqualityComparer.Instance);
  private readonly Dictionary<object, Link> _LinkParts = new Dictionary<object, Link>(ReferenceEqualityComparer.Instance);
  private readonly Dictionary<IList, List<Panel>> _ItemListPanels = new Dictionary<IList, List<Panel>>(ReferenceEqualityComparer.Instance);
  // true while parts are made or removed to follow the model, so that they do not change the model back
  private bool _Following;

  /// <summary>
  /// Gets or sets the <see cref="Diagram"/> whose parts this manager keeps; the Diagram sets it.
  /// </summary>
  public Diagram Diagram { get; set; }

  /// <summary>
  /// Gets the Parts of the diagram that are neither <see cref="Node"/>s nor <see cref="Link"/>s (nor Adornments).
  /// </summary>
  public HashSet<Part> Parts { get; } = new HashSet<Part>();

  /// <summary>
  /// Gets the <see cref="Node"/>s (and Groups) of the diagram.
  /// </summary>
  public IReadOnlyCollection<Node> Nodes { get { return _Nodes; } }

  /// <summary>
  /// Gets the <see cref="Link"/>s of the diagram.
  /// </summary>
  public IReadOnlyCollection<Link> Links { get { return _Links; } }

  /// <summary>
  /// Forgets every part and item-list panel; the Diagram calls this after emptying its layers.
  /// </summary>
  public virtual void Clear() {
    Parts.Clear();
    _Nodes.Clear();
    _Links.Clear();
    _NodeParts.Clear();
    _LinkParts.Clear();
    _ItemListPanels.Clear();
  }

  /// <summary>
  /// Makes and adds a Node, Group or Part for each node data that has none yet, then sets the group
  /// memberships and, for an <see cref="ITreeModel"/>, the links to the parents.
  /// </summary>
  public virtual void AddModeledParts(IEnumerable<object> nodedatasource) {
    AddModeled(nodedatasource, false);
  }

  /// <summary>
  /// Makes and adds a Link for each link data that has none yet and connects it to its nodes and label nodes.
  /// </summary>
  public virtual void AddModeledLinks(IEnumerable<object> linkdatasource) {
    AddModeled(linkdatasource, true);
  }

  // Makes the parts of the node data (or link data) that have none yet; once all are made, relates each to its data.
  private void AddModeled(IEnumerable<object> datasource, bool link) {
    if (datasource == null) return;
    Following(() => {
      var made = new List<Part>();
      foreach (var d in datasource.ToList()) {
        var p = Ensure(d, link, false, out _);
        if (p != null) made.Add(p);
      }
      foreach (var p in made) Relate(p);
    });
  }

  /// <summary>
  /// Copies parts. When <paramref name="diagram"/> is given, the data of modeled parts are copied and
  /// added to its model (which makes the keys unique and the new parts), and unmodeled parts are copied
  /// and added to it; when it is null the copies (with copied data) belong to no diagram, as for the clipboard.
  /// Links are connected to the copied nodes, members to the copied groups, label nodes to the copied links.
  /// </summary>
  /// <param name="coll">the parts to copy</param>
  /// <param name="diagram">the diagram that gets the copies, or null</param>
  /// <param name="check">whether to skip parts whose <see cref="Part.CanCopy"/> is false</param>
  /// <returns>a map from each copied part to its copy</returns>
  public virtual IDictionary<Part, Part> CopyParts(IEnumerable<Part> coll, Diagram diagram, bool check = false) {
    var map = new Dictionary<Part, Part>();
    var datamap = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
    var model = diagram?.Model ?? Diagram.Model;
    var parts = coll.Distinct().Where(p => !(p is Adornment) && (!check || p.CanCopy())).ToList();
    bool Modeled(Part p) => diagram != null && p.Data != null;
    Part End(Node n) => n == null ? null : map.TryGetValue(n, out var c) ? c : n.Diagram == diagram ? n : null;
    object KeyOf(Part p) => p?.Data == null ? null : model.GetKeyForNodeData(p.Data);
    Part CopyPart(Part p, object data) {
      var c = (Part)p.Copy();
      c.Data = data;
      diagram?.Add(c);
      return c;
    }
    // nodes, groups and simple parts first, so that links can refer to their copies
    foreach (var p in parts) {
      if (p is Link) continue;
      var nd = p.Data == null ? null : model.CopyNodeData(p.Data);
      if (p.Data != null) {
        if (nd == null) continue;
        datamap[p.Data] = nd;
      }
      if (Modeled(p)) model.AddNodeData(nd);
      var copy = Modeled(p) ? diagram.FindPartForData(nd) : CopyPart(p, nd);
      if (copy != null) map[p] = copy;
    }
    foreach (var pair in map.ToList()) {
      var g = pair.Key.ContainingGroup;
      if (g == null || !map.TryGetValue(g, out var gc)) continue;
      if (Modeled(pair.Key) && model is IGroupModel gm) gm.SetGroupKeyForData(pair.Value.Data, KeyOf(gc));
      else pair.Value.ContainingGroup = gc as Group;
    }
    foreach (var l in parts.OfType<Link>()) {
      Part from = End(l.FromNode), to = End(l.ToNode), copy;
      if (Modeled(l) && model is ILinkDataModel ldm) {
        var ld = ldm.CopyLinkData(l.Data);
        if (ld == null) continue;
        datamap[l.Data] = ld;
        ldm.SetNodeKeyForLinkData(ld, KeyOf(from), true);
        ldm.SetNodeKeyForLinkData(ld, KeyOf(to), false);
        if (model is ILinkLabelsModel lm) {
          foreach (var n in l.LabelNodes) if (map.TryGetValue(n, out var nc)) lm.AddLabelKeyForLinkData(ld, KeyOf(nc));
        }
        ldm.AddLinkData(ld);
        copy = diagram.FindLinkForData(ld);
        // the copy keeps the route of its original, which is all a link with an end left out has
        if (copy is Link cl) cl.Points = l.Points;
      } else if (Modeled(l) && model is ITreeModel tm) {
        // a tree link is the parent key of its child: it can only be copied with both of its nodes
        if (from == null || from == l.FromNode || to == null || to == l.ToNode) continue;
        tm.SetParentKeyForNodeData(to.Data, KeyOf(from));
        copy = diagram.PartManager.FindLinkForData(to.Data, model);
      } else {
        // a tree link has the data of its child
        var ld = l.Data == null ? null : model is ILinkDataModel m2 ? m2.CopyLinkData(l.Data) : datamap.GetValueOrDefault(l.Data);
        if (ld != null && model is ILinkDataModel) datamap[l.Data] = ld;
        var lc = (Link)CopyPart(l, ld);
        lc.FromNode = from as Node;
        lc.ToNode = to as Node;
        foreach (var n in l.LabelNodes) if (map.TryGetValue(n, out var nc)) ((Node)nc).LabeledLink = lc;
        copy = lc;
      }
      if (copy != null) map[l] = copy;
    }
    model.AfterCopyFunction?.Invoke(datamap, Diagram.Model, model);
    return map;
  }

  /// <summary>
  /// Follows a change of the diagram's model: node and link data added, removed or replaced, keys,
  /// categories, group keys, parent keys, link ends, port ids and label keys, data properties and item
  /// lists; then lets the Diagram handle transaction states.
  /// </summary>
  internal void DoModelChanged(ChangedEvent e) {
    var diagram = Diagram;
    if (diagram == null) return;
    if (e.Model == diagram.Model) Following(() => Follow(e));
    diagram.DoModelChanged(e);
  }

  /// <summary>
  /// Updates the target bindings of the parts whose data changed; the Diagram calls this while it
  /// builds the parts of a new model.
  /// </summary>
  internal void DoModelDataChanged(ChangedEvent e) {
    if (e.Change == ChangeType.Property || e.ModelChange == ModelChangeType.SourceChanged) UpdateDataTargets(e.Object, e.PropertyName);
  }

  /// <summary>
  /// Returns the Part (Node, Group or simple Part) for the node data with the given key, or null.
  /// </summary>
  public Part FindPartForKey(object key) {
    return key == null ? null : FindPartForData(Diagram.Model.FindNodeDataForKey(key));
  }

  /// <summary>
  /// Returns the Node for the node data with the given key, or null.
  /// </summary>
  public Node FindNodeForKey(object key) {
    return FindPartForKey(key) as Node;
  }

  /// <summary>
  /// Returns the Link for the link data with the given key of a link data model, or null.
  /// </summary>
  public Link FindLinkForKey(object key) {
    return key != null && Diagram.Model is ILinkDataModel ldm ? FindLinkForData(ldm.FindLinkDataForKey(key), Diagram.Model) : null;
  }

  /// <summary>
  /// Returns the Part for a node data, or else the Link for a link data, or null.
  /// </summary>
  public Part FindPartForData(object data) {
    if (data == null) return null;
    return _NodeParts.TryGetValue(data, out var p) ? p : FindLinkForData(data, null);
  }

  /// <summary>
  /// Returns the Node for a node data, or null.
  /// </summary>
  public Node FindNodeForData(object nodedata) {
    return nodedata != null && _NodeParts.TryGetValue(nodedata, out var p) ? p as Node : null;
  }

  /// <summary>
  /// Returns the Link for a link data (for a tree model, the child's node data), or null.
  /// </summary>
  public Link FindLinkForData(object linkdata, IModel model) {
    return linkdata != null && _LinkParts.TryGetValue(linkdata, out var l) ? l : null;
  }

  /// <summary>
  /// Called by the Diagram when a part joins it: remembers it, and adds its data to the model when
  /// the model does not hold it yet.
  /// </summary>
  internal void InternalAdd(Part part) {
    if (part is Adornment) return;
    if (part is Node n) _Nodes.Add(n);
    else if (part is Link l) _Links.Add(l);
    else Parts.Add(part);
    var data = part.Data;
    if (data == null) return;
    var model = Diagram.Model;
    if (part is Link link) {
      _LinkParts[data] = link;
      if (!IsQuiet() && model is ILinkDataModel ldm && !ldm.ContainsLinkData(data)) ldm.AddLinkData(data);
    } else {
      _NodeParts[data] = part;
      if (!IsQuiet() && !model.ContainsNodeData(data)) model.AddNodeData(data);
    }
  }

  /// <summary>
  /// Called by the Diagram when a part leaves it: forgets it, and removes its data from the model
  /// (for a tree link, the child's parent key) unless the removal follows the model.
  /// </summary>
  internal void InternalRemove(Part part) {
    if (part is Node n) _Nodes.Remove(n);
    else if (part is Link l) _Links.Remove(l);
    else Parts.Remove(part);
    var data = part.Data;
    if (data == null || part is Adornment) return;
    var model = Diagram.Model;
    if (part is Link link) {
      if (!_LinkParts.TryGetValue(data, out var x) || x != link) return;
      _LinkParts.Remove(data);
      if (IsQuiet()) return;
      if (model is ILinkDataModel ldm) {
        if (ldm.ContainsLinkData(data)) ldm.RemoveLinkData(data);
      } else if (model is ITreeModel tm && model.ContainsNodeData(data)) {
        tm.SetParentKeyForNodeData(data, null);
      }
    } else {
      if (!_NodeParts.TryGetValue(data, out var x) || x != part) return;
      _NodeParts.Remove(data);
      if (IsQuiet() || !model.ContainsNodeData(data)) return;
      model.RemoveNodeData(data);
    }
  }

  /// <summary>
  /// Removes all modeled parts and makes them again from the model and the current templates.
  /// </summary>
  public virtual void RebuildParts() {
    var diagram = Diagram;
    Following(() => {
      foreach (var p in _NodeParts.Values.Concat(_LinkParts.Values).Distinct().ToList()) diagram.DoRemove(p, false);
      AddModeledParts(diagram.Model.NodeDataSource);
      if (diagram.Model is ILinkDataModel ldm) AddModeledLinks(ldm.LinkDataSource);
    });
  }

  /// <summary>
  /// Sets the group memberships, link ends, port ids, label nodes and tree links of all modeled parts from their data.
  /// </summary>
  public void UpdateAllRelationshipsFromData() {
    Following(() => {
      foreach (var p in AllParts()) Relate(p);
    });
  }

  /// <summary>
  /// Sets the group membership, link ends, port ids, label nodes or tree parent link of one part from its data.
  /// </summary>
  internal void UpdateRelationshipsFromData(Part part) {
    Following(() => Relate(part));
  }

  /// <summary>
  /// Evaluates again the target bindings of all parts, and of the panels with data inside them,
  /// limited to those of source property <paramref name="srcprop"/> when it is not empty.
  /// </summary>
  public void UpdateAllTargetBindings(string srcprop = "") {
    foreach (var p in AllParts()) {
      p.UpdateTargetBindings(null, srcprop);
      p.WalkPanels(pn => {
        if (pn != p && pn.Data != null) pn.UpdateTargetBindings(null, srcprop);
      });
    }
  }

  /// <summary>
  /// Remembers a panel that shows an item list, so that changes of that list reach it.
  /// </summary>
  internal void RememberItemListPanel(Panel p, Diagram diagram) {
    var list = p.ItemList;
    if (list == null) return;
    if (!_ItemListPanels.TryGetValue(list, out var ps)) _ItemListPanels[list] = ps = new List<Panel>();
    if (!ps.Contains(p)) ps.Add(p);
  }

  /// <summary>
  /// Forgets a panel that showed an item list.
  /// </summary>
  internal void ForgetItemListPanel(Panel p, Diagram diagram) {
    var list = p.ItemList;
    if (list == null || !_ItemListPanels.TryGetValue(list, out var ps)) return;
    ps.Remove(p);
    if (ps.Count == 0) _ItemListPanels.Remove(list);
  }

  private bool IsQuiet() {
    var diagram = Diagram;
    return _Following || diagram.SkipsUndoManager || diagram.UndoManager.IsUndoingRedoing;
  }

  private void Following(Action action) {
    var was = _Following;
    _Following = true;
    try {
      action();
    } finally {
      _Following = was;
    }
  }

  private List<Part> AllParts() {
    return Parts.Concat(_Nodes).Concat(_Links).ToList();
  }

  private void Follow(ChangedEvent e) {
    var m = e.ModelChange;
    if (m == ModelChangeType.SourceChanged || m == ModelChangeType.None && e.Change == ChangeType.Property) {
      UpdateDataTargets(e.Object, e.PropertyName);
    } else if (m == ModelChangeType.None) {
      if (e.Change == ChangeType.Insert || e.Change == ChangeType.Remove) ItemListChanged(e);
      // an undo or redo changes the item lists back without raising events: their panels follow once it is done
      else if (e.Object is Transaction t && (e.PropertyName == "FinishedUndo" || e.PropertyName == "FinishedRedo")) {
        foreach (var c in t.Changes) if (c.Model == e.Model && c.ModelChange == ModelChangeType.None && (c.Change == ChangeType.Insert || c.Change == ChangeType.Remove)) ItemListChanged(c);
      }
    } else if ((m == ModelChangeType.NodeDataSource || m == ModelChangeType.LinkDataSource) && e.Change == ChangeType.Property) {
      RebuildParts();  // the whole source was replaced
    } else {
      var data = m == ModelChangeType.NodeDataSource || m == ModelChangeType.LinkDataSource
        ? (e.Change == ChangeType.Insert ? e.NewValue : e.OldValue) : e.Object;
      var recat = m == ModelChangeType.NodeCategory || m == ModelChangeType.LinkCategory;
      var p = Ensure(data, m >= ModelChangeType.LinkDataSource, recat, out var replaced);
      // a replacing part takes over the links, members and label of the old one
      if (replaced) {
        foreach (var q in AllParts()) Relate(q);
      } else if (p != null) {
        Relate(p);
        // node data added (again) after link data that name its key: those links connect to its node
        if (m == ModelChangeType.NodeDataSource && Diagram.Model is ILinkDataModel ldm) {
          var key = Diagram.Model.GetKeyForNodeData(data);
          foreach (var (ld, l) in _LinkParts.ToList()) {
            if (ldm.ContainsLinkData(ld) && (Equals(ldm.GetNodeKeyForLinkData(ld, true), key) || Equals(ldm.GetNodeKeyForLinkData(ld, false), key))) Relate(l);
          }
        }
      }
    }
  }

  // Makes the part of a data exist when the model holds the data, or removes it when the model no
  // longer holds the data. With recat, a part whose category (or group-ness) differs from the data's
  // is replaced by one from the template of the data's category.
  private Part Ensure(object data, bool link, bool recat, out bool replaced) {
    replaced = false;
    if (data == null) return null;
    var diagram = Diagram;
    var model = diagram.Model;
    Part p = link ? FindLinkForData(data, model) : (_NodeParts.TryGetValue(data, out var np) ? np : null);
    if (!(link ? model is ILinkDataModel ldm && ldm.ContainsLinkData(data) : model.ContainsNodeData(data))) {
      if (p != null) diagram.Remove(p);
      // a tree link has its child's data: it goes with its child, and the removed node's children lose theirs
      if (!link && model is ITreeModel tm) {
        if (FindLinkForData(data, model) is Link tl) diagram.DoRemove(tl, false);
        var key = model.GetKeyForNodeData(data);
        foreach (var c in _NodeParts.Values.ToList()) if (Equals(tm.GetParentKeyForNodeData(c.Data), key)) Relate(c);
      }
      return null;
    }
    var cat = (link ? (model as ILinkModel)?.GetLinkCategoryForData(data) : model.GetCategoryForNodeData(data)) ?? "";
    var group = !link && model is IGroupModel gm && gm.IsGroupForData(data);
    if (p != null && (!recat || p.Category == cat && (link || (p is Group) == group))) return p;
    var n = Make(data, link, group, cat);
    if (p != null && n != null) {
      if (!n.Location.IsReal()) n.Location = p.Location;
      var sel = p.IsSelected;
      diagram.DoRemove(p, false);
      n.IsSelected = sel;
      replaced = true;
    }
    return n;
  }

  // Copies the template of the category from the diagram's template maps (or the "" one, or the
  // default one), gives it its data (which evaluates the bindings) and adds it to the diagram.
  private Part Make(object data, bool link, bool group, string cat) {
    var d = Diagram;
    var t = link ? Pick(d.LinkTemplateMap, cat) ?? d._DefaultLinkTemplate
      : group ? Pick(d.GroupTemplateMap, cat) ?? d._DefaultGroupTemplate
      : Pick(d.NodeTemplateMap, cat) ?? d._DefaultNodeTemplate;
    if (t == null) return null;
    t.FreezeBindings();
    var p = (Part)t.Copy();
    p.Category = cat;
    p.Data = data;
    d.Add(p);
    return p;
  }

  private static Part Pick<T>(IDictionary<string, T> map, string cat) where T : Part {
    if (map == null) return null;
    return map.TryGetValue(cat, out var t) || map.TryGetValue("", out t) ? t : null;
  }

  // Sets the relationships of a modeled part from its data.
  private void Relate(Part p) {
    var model = Diagram.Model;
    var data = p.Data;
    if (data == null) return;
    if (p is Link l) {
      if (!(model is ILinkDataModel ldm) || !ldm.ContainsLinkData(data)) return;
      // the ends are read first and the port ids set before the nodes: setting an end writes the
      // link's port id and node key into its data
      var from = FindNodeForKey(ldm.GetNodeKeyForLinkData(data, true));
      var to = FindNodeForKey(ldm.GetNodeKeyForLinkData(data, false));
      if (model is ILinkPortsModel pm) {
        l.FromPortId = pm.GetPortIdForLinkData(data, true)?.ToString() ?? "";
        l.ToPortId = pm.GetPortIdForLinkData(data, false)?.ToString() ?? "";
      }
      l.FromNode = from;
      l.ToNode = to;
      if (model is ILinkLabelsModel lm) {
        var labels = new HashSet<Node>();
        var keys = lm.GetLabelKeysForLinkData(data);
        if (keys != null) foreach (var k in keys) if (FindNodeForKey(k) is Node n) labels.Add(n);
        foreach (var n in l.LabelNodes.ToList()) if (n.Data != null && !labels.Contains(n)) n.LabeledLink = null;
        foreach (var n in labels) n.LabeledLink = l;
      }
      return;
    }
    if (!model.ContainsNodeData(data)) return;
    if (model is IGroupModel gm) p.ContainingGroup = FindNodeForKey(gm.GetGroupKeyForData(data)) as Group;
    if (model is ITreeModel tm && p is Node child) {
      // the link to the parent has the child's data and the parent link category
      var parent = FindNodeForKey(tm.GetParentKeyForNodeData(data));
      var cat = tm.GetLinkCategoryForData(data) ?? "";
      var link = FindLinkForData(data, model);
      if (link != null && (parent == null || link.Category != cat)) {
        Diagram.DoRemove(link, false);
        link = null;
      }
      if (parent == null) return;
      link ??= (Link)Make(data, true, false, cat);
      if (link == null) return;
      link.FromNode = parent;
      link.ToNode = child;
    }
  }

  // Updates the target bindings of the parts (or item panels) showing a data object; for the
  // model's shared data, the bindings of all parts.
  private void UpdateDataTargets(object data, string srcprop) {
    if (data == null) return;
    if (data == Diagram.Model.SharedData) {
      UpdateAllTargetBindings(srcprop);
      return;
    }
    var found = false;
    if (_NodeParts.TryGetValue(data, out var p)) { p.UpdateTargetBindings(null, srcprop); found = true; }
    if (_LinkParts.TryGetValue(data, out var l)) { l.UpdateTargetBindings(null, srcprop); found = true; }
    if (found) return;
    foreach (var ps in _ItemListPanels.Values) {
      foreach (var ip in ps) {
        foreach (var e in ip._Elements) if (e is Panel ep && ep.Data == data) ep.UpdateTargetBindings(null, srcprop);
      }
    }
  }

  // An item list changed through Model.InsertListItem or RemoveListItem (or their undo): the panels
  // showing it make their item elements again.
  private void ItemListChanged(ChangedEvent e) {
    var list = e.Object as IList ?? (string.IsNullOrEmpty(e.PropertyName) ? null : ModelHelper.SafePropertyValue(e.Object, e.PropertyName) as IList);
    if (list == null || !_ItemListPanels.TryGetValue(list, out var ps)) return;
    foreach (var p in ps.ToList()) {
      p.RebuildItemElements();
      var bp = p.FindBindingPanel();
      if (bp != null) bp.UpdateTargetBindings(p, "");
      p.InvalidateMeasure();
    }
  }
}
