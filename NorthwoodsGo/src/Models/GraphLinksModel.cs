using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;

namespace Northwoods.Go.Models
{
  /// <summary>
  /// This model has a collection of data items for nodes and a collection of data for links.
  /// </summary>
  public class GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort> :
    Model<TNodeData, TNodeKey, TSharedData>,
    IGraphLinksModel, ILinkPortsModel, ILinkDataModel, ILinkModel, IModel, ILinkLabelsModel, IGroupModel, IInternalLinkDataModel
    where TNodeData : class, new()
    where TNodeKey : IEquatable<TNodeKey>
    where TLinkData : class, new()
    where TLinkKey : IEquatable<TLinkKey>
    where TPort : IEquatable<TPort>
  {
    private IEnumerable<TLinkData> _LinkDataSource = new List<TLinkData>();

    /// <summary>
    /// Membership is decided by this set, not by the source collection; ContainsLinkData reads only
    /// the set.
    /// </summary>
    private HashSet<TLinkData> _LinkDataSet = new HashSet<TLinkData>();
    /// <summary>
    /// Only non-default keys are ever mapped.
    /// </summary>
    private Dictionary<TLinkKey, TLinkData> _MapKeyLinkData = new Dictionary<TLinkKey, TLinkData>();

    // conceptually, this is GraphLinks.linkKeyProperty
    private string _LinkKeyProperty = "Key";
    /// <summary>
    /// GetProperty gives null when TLinkData has no such property. Each name setter refreshes its
    /// cached PropertyInfo the same way.
    /// </summary>
    private PropertyInfo _LinkKeyPropertyInfo = typeof (TLinkData).GetProperty("Key");

    // functions

    private Func<GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData, TLinkKey> _MakeUniqueLinkKeyFunction;
    private Func<TLinkData, GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData> _CopyLinkDataFunction;

    // archetypes
    private TNodeData _ArchetypeNodeData;

    // merging
    private HashSet<TLinkKey> _OldMergeKeys = new HashSet<TLinkKey>();
    private HashSet<TLinkKey> _NewMergeKeys = new HashSet<TLinkKey>();

    /// <summary>
    /// Construct a new instance using a specified collection of nodes and a collection of links.
    /// </summary>
    public GraphLinksModel(IEnumerable<TNodeData> nodedatasource = null, IEnumerable<TLinkData> linkdatasource = null)
      : base(nodedatasource)
    {
      if (linkdatasource != null) LinkDataSource = linkdatasource;
    }

    /// <summary>
    /// Construct a copy of a GraphLinksModel, without copying the data.
    /// </summary>
    protected GraphLinksModel(GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort> model) : base(model)
    {
      // Copies the property names, cached PropertyInfo and functions; neither the data nor
      // ArchetypeNodeData is copied.
      if (model != null)
      {
        _LinkKeyProperty = model._LinkKeyProperty;
        _LinkKeyPropertyInfo = model._LinkKeyPropertyInfo;
        _MakeUniqueLinkKeyFunction = model._MakeUniqueLinkKeyFunction;
        _CopyLinkDataFunction = model._CopyLinkDataFunction;
        _LinkFromKeyProperty = model._LinkFromKeyProperty;
        _LinkFromKeyPropertyInfo = model._LinkFromKeyPropertyInfo;
        _LinkToKeyProperty = model._LinkToKeyProperty;
        _LinkToKeyPropertyInfo = model._LinkToKeyPropertyInfo;
        _LinkFromPortIdProperty = model._LinkFromPortIdProperty;
        _LinkToPortIdProperty = model._LinkToPortIdProperty;
        _LinkCategoryProperty = model._LinkCategoryProperty;
        _LinkCategoryPropertyInfo = model._LinkCategoryPropertyInfo;
        _LinkLabelKeysProperty = model._LinkLabelKeysProperty;

        _NodeIsGroupProperty = model._NodeIsGroupProperty;
        _NodeIsGroupPropertyInfo = model._NodeIsGroupPropertyInfo;
        _NodeGroupKeyProperty = model._NodeGroupKeyProperty;
        _NodeGroupKeyPropertyInfo = model._NodeGroupKeyPropertyInfo;
      }
    }

    [Undocumented]
    public override void Clear()
    {
      base.Clear();
      // The caller's collection is replaced, not emptied, so a list passed in earlier keeps its
      // links.
      this._LinkDataSource = new List<TLinkData>();
      this._MapKeyLinkData.Clear();
      this._LinkDataSet.Clear();
    }

    internal override string ToString(int details = 0)
    {
      // Two or more gives the full JSON; one adds each node and link; zero gives only the name.
      if (details >= 2) return ToJson();

      var str = (Name != "" ? Name : "") + " GraphLinksModel";
      if (details > 0)
      {
        str += "\n node data:";
        var nda = this.NodeDataSource;
        foreach (TNodeData nd in nda)
        {
          str += " " + GetKeyForNodeData(nd) + ":" + ModelHelper.ToString(nd);
        }
        str += "\n link data:";
        var lda = this.LinkDataSource;
        foreach (TLinkData ld in lda)
        {
          str += " " + GetNodeKeyForLinkData(ld, true) + "-->" + GetNodeKeyForLinkData(ld, false);
        }
      }
      return str;
    }

    /// <summary>
    /// Carries link changes alongside the node changes of the base class; a null collection means
    /// no change of that kind.
    /// </summary>
    internal class IncrementalGLData : IncrementalData
    {
      public ICollection<TLinkKey> InsertedLinkKeys { get; set; }
      public ICollection<TLinkData> ModifiedLinkData { get; set; }
      public ICollection<TLinkKey> RemovedLinkKeys { get; set; }
      public IncrementalGLData ()
      {
        InsertedLinkKeys = null;
        ModifiedLinkData = null;
        RemovedLinkKeys = null;
      }
    }

    /// <summary>
    /// Every link is visited, and the result holds the links RecurseData collects for data.
    /// </summary>
    private HashSet<TLinkData> FindDataInLinkData(object data)
    {
      var alllinks = new HashSet<TLinkData>();
      IEnumerable<TLinkData> lda = this.LinkDataSource;
      for (int i = 0; i < lda.Count(); i++)
      {
        TLinkData ld = lda.ElementAt(i);
        RecurseData(data, ld, ld, alllinks);
      }
      return alllinks;
    }

    private protected override IncrementalData CreateIncrementalData() { return new IncrementalGLData(); }
    /// <summary>
    /// Builds the link part of an incremental change set from one transaction. Inserted and removed
    /// links are reported by key. Links whose own properties, or objects nested in them, changed
    /// are reported as full data. When undo is true the roles swap: keys the transaction inserted
    /// are reported as removed, and removed keys as inserted.
    /// </summary>
    private protected override IncrementalData WriteIncrementalModelData(Transaction txn, bool undo)
    {
      if (LinkKeyProperty == "") Trace.Error("GraphLinksModel.LinkKeyProperty must not be an empty string for .ToIncrementalJson() to succeed.");
      // LinkDataSource does not need to be = LinkDataSourceRecovery, because by definition there was no incremental change to it

      var obj = (IncrementalGLData)base.WriteIncrementalModelData(txn, undo);

      var model = this; // for lexical reference

      var insdata = new HashSet<TLinkData>();
      var allchanged = new HashSet<TLinkData>();
      var remdata = new HashSet<TLinkData>();

      // This map leads from an object nested inside data to the data objects that contain it.
      var map = _NestedDataPartDataMap;

      foreach (var e in txn.Changes)
      {
        if (e.Model == model)
        {
          if (e.ModelChange == ModelChangeType.LinkDataSource)
          {
            if (e.Change == ChangeType.Insert)
            {
              insdata.Add((TLinkData)e.NewValue!);
            }
            else if (e.Change == ChangeType.Remove)
            {
              remdata.Add((TLinkData)e.OldValue!);
            }
          } else if (model.ContainsLinkData(e.Object as  TLinkData)) {
            allchanged.Add((TLinkData)e.Object!);
          }
          else if (e.Object != null)
          {
            // see if e.Object is boxed in a containing data or shared data, or part of a data inside a link data
            if (map != null && map.TryGetValue(e.Object, out var containers))
            { // found some data wrapping this modified object
              foreach (var inner in containers)
              {
                if (model.ContainsLinkData(inner as TLinkData)) allchanged.Add((TLinkData)inner!);
              }
            }
            else if (!(e.Object is IModel) && !model.ContainsNodeData(e.Object as TNodeData))
            {
              // search all links for this data "inside"
              foreach (TLinkData nd in model.FindDataInLinkData(e.Object)) allchanged.Add(nd);
            }
          }
        }
      }

      // _NewMergeKeys and _OldMergeKeys are scratch sets shared with MergeLinkData. Each use
      // clears them before and after, so they hold nothing between calls.
      var insMergeKeys = _NewMergeKeys; insMergeKeys.Clear();
      foreach (var data in insdata)
      {
        insMergeKeys.Add(model.GetKeyForLinkData(data));
        // On redo a newly inserted link is also sent in full, so the receiver can fill the
        // placeholder it creates for the key. On undo the same holds for removed links, which come
        // back as inserts.
        if (!undo) allchanged.Add(data);
      }
      var remMergeKeys = _OldMergeKeys; remMergeKeys.Clear();
      foreach (var data in remdata)
      {
        remMergeKeys.Add(model.GetKeyForLinkData(data));
        if (undo) allchanged.Add(data);
      }

      var modifieddata = new HashSet<TLinkData>(allchanged);

      if (insMergeKeys.Count > 0)
      {
        if (obj == null) obj = new IncrementalGLData();
        if (undo)
          obj.RemovedLinkKeys = new List<TLinkKey>(insMergeKeys);
        else
          obj.InsertedLinkKeys = new List<TLinkKey>(insMergeKeys);
      }
      if (modifieddata.Count > 0)
      {
        if (obj == null) obj = new IncrementalGLData();
        obj.ModifiedLinkData = new List<TLinkData>(modifieddata);
      }
      if (remMergeKeys.Count > 0)
      {
        if (obj == null) obj = new IncrementalGLData();
        if (undo)
          obj.InsertedLinkKeys = new List<TLinkKey>(remMergeKeys);
        else
          obj.RemovedLinkKeys = new List<TLinkKey>(remMergeKeys);
      }
      remMergeKeys.Clear();
      insMergeKeys.Clear();
      return obj;
    }

    /// <summary>
    /// Order matters. Inserted keys first get bare placeholder links that carry only the key. The
    /// modified list then fills in every property, including ends and ports. Removals run last, so
    /// a link replacing a removed one is already present.
    /// </summary>
    private protected void ReadIncrementalData(IncrementalGLData obj)
    {
      base.ReadIncrementalData(obj);

      // any deleted link keys should have their data already deleted
      var ins = obj.InsertedLinkKeys;
      if (ins != null)
      {
        foreach (var key in ins)
        {
          var data = FindLinkDataForKey(key);
          if (data == null)
          {
            data = new TLinkData();
            SetKeyForLinkData(data, key);
            AddLinkData(data); // note: this blindly adds the links; might be in a group
          }
          // the ModifiedLinkData loop below will fix up Links that are bound to other things.
          // those links might have to be moved if their endpoints are different now.
        }
      }
      var mod = obj.ModifiedLinkData;
      if (mod != null)
      {
        foreach (var data in mod)
        {
          var existing = FindLinkDataForKey(GetKeyForLinkData(data));
          if (existing != null)
          {
            // Every public property except the key goes through Set, so known properties reach the
            // model setters. Those setters keep the key map and delayed references current and
            // raise change events.
            foreach (var prop in data.GetType().GetProperties())
            {
              if (prop.Name == LinkKeyProperty) continue;
              Set(existing, prop.Name, prop.GetValue(data, null));
            }

            // Known link properties are applied again from the incoming data through their typed
            // setters, each of which raises an event only when the value differs.
            SetKnownLinkDataProperties(data, existing!);
          }
        }
      }

      var del = obj.RemovedLinkKeys;
      if (del != null)
      {
        foreach (var key in del)
        {
          var data = FindLinkDataForKey(key);
          if (data != null)
          {
            RemoveLinkData(data);  // other link may be replacing this node data
            // can't remove the reference bindings yet; the replacing data may have been deserialized already
          }
        }
      }
      // others will be fixed up by Part.ReadIncremental methods
    }

    // sets any modified data instances.  does not remove data that is not present in input JSON
    /// <summary>
    /// Modify this model by reading and applying the JSON-coded string that was created by <see cref="Model.ToIncrementalJson"/>.
    /// </summary>
    /// <param name="s"></param>
    public override void ApplyIncrementalJson(string s)
    {
      // Reading runs inside one transaction, so the whole batch becomes a single undo step.
      var obj = DeserializeIncrementalJson<IncrementalGLData>(s);
      StartTransaction("applyIncrementalJson");
      ReadIncrementalData(obj);
      CommitTransaction("applyIncrementalJson");
    }

    // Can be overriden by subclasses.
    internal override void ChangeState(ChangedEvent e, bool undo)
    {
      if (e == null || e.Model != this) return;

      // record information as Diagram-level undo/redo and clipboard and replay
      if (e.Change == ChangeType.Property)
      {
        object obj = e.Object;
        string prop = e.PropertyName;
        if (obj is TLinkData ld && prop == LinkKeyProperty && ContainsLinkData(ld))
        { // maintain the _MapLinkKeyData Hashtable
          // GetValue(undo) is the value being restored: the old value on undo, the new one on
          // redo. The map entry for the other value is dropped before the restored key is mapped
          // to this link.
          var nval = (TLinkKey)e.GetValue(undo);
          var oval = (TLinkKey)e.GetValue(!undo);

          if (oval != null) _MapKeyLinkData.Remove(oval);
          if (nval != null) _MapKeyLinkData[nval] = ld;

          // Returning here keeps base.ChangeState from applying the same property a second time.
          ModelHelper.SafePropertySet(obj, prop, nval);
          return;
        }
      }
      // array insertion or removal
      else if (e.Change == ChangeType.Insert)
      {
        // An index that is not an int becomes int.MinValue, the same marker DoAddLinkData and
        // DoRemoveLinkData raise when the source collection was left unchanged. Such events are
        // skipped here, so undo and redo touch the collection only when the original change did.
        int index = e.NewParam is int i ? i : int.MinValue;
        if (e.ModelChange == ModelChangeType.LinkDataSource)
        {
          var newData = (TLinkData)e.NewValue!;
          if (index != int.MinValue)
          {
            var key = GetKeyForLinkData(newData);
            if (undo)
            {
              // remove the linkdata
              _LinkDataSet.Remove(newData);

              // On replay only a writable collection can be changed; the set and map are updated
              // either way.
              if (LinkDataSource.Contains(newData) && _LinkDataSource is ICollection<TLinkData> c && !c.IsReadOnly) c.Remove(newData);
              else Trace.Warn("Link data could not be removed from LinkDataSource collection.");
              if (!key.IsDefault()) _MapKeyLinkData.Remove(key);
            }
            else
            {
              // add the linkdata back
              _LinkDataSet.Add(newData);

              if (!LinkDataSource.Contains(newData) && _LinkDataSource is ICollection<TLinkData> c && !c.IsReadOnly) c.Add(newData);
              else Trace.Warn("Link data could not be added to LinkDataSource collection.");
              if (!key.IsDefault())
                _MapKeyLinkData[key] = newData;
            }
          }
          return;  // bypass everything else
        }
        else if (e.ModelChange == ModelChangeType.LinkLabelKeys)
        {
          // Label key replay: undo of an insert removes the key, and redo puts it back at the
          // recorded index.
          var arr = GetLabelKeysForLinkData((TLinkData)e.Object!);
          TNodeKey nodekey = (TNodeKey)e.NewValue!;
          if (arr != null && index != int.MinValue)
          { // can only handle if it's an IList
            if (undo)
            {
              if (arr.Contains(nodekey)) arr.Remove(nodekey);
            }
            else
            {
              if (!arr.Contains(nodekey)) _InsertLabelKeyAt(arr, index, nodekey);
            }
          }
          return;  // bypass everything else
        }
      }
      else if (e.Change == ChangeType.Remove)
      {
        int index = e.OldParam is int i ? i : int.MinValue;
        if (e.ModelChange == ModelChangeType.LinkDataSource)
        {
          var oldData = (TLinkData)e.OldValue!;
          if (index != int.MinValue)
          {
            var key = GetKeyForLinkData(oldData);
            if (undo)
            {
              // add the linkdata back
              _LinkDataSet.Add(oldData);

              if (!LinkDataSource.Contains(oldData) && _LinkDataSource is ICollection<TLinkData> c && !c.IsReadOnly) c.Add(oldData);
              else Trace.Warn("Link data could not be added to LinkDataSource collection.");
              if (!key.IsDefault())
                _MapKeyLinkData[key] = oldData;
            }
            else
            {
              // remove the linkdata
              _LinkDataSet.Remove(oldData);

              if (LinkDataSource.Contains(oldData) && _LinkDataSource is ICollection<TLinkData> c && !c.IsReadOnly) c.Remove(oldData);
              else Trace.Warn("Link data could not be removed from LinkDataSource collection.");
              if (!key.IsDefault()) _MapKeyLinkData.Remove(key);
            }
          }
          return;  // bypass everything else
        }
        else if (e.ModelChange == ModelChangeType.LinkLabelKeys)
        {
          // Undo of a removal puts the key back at its old index.
          var arr = GetLabelKeysForLinkData((TLinkData)e.Object!);
          TNodeKey nodekey = (TNodeKey)e.OldValue!;
          if (arr != null && index != int.MinValue)
          { // can only handle if it's an IList
            if (undo)
            {
              if (!arr.Contains(nodekey)) _InsertLabelKeyAt(arr, index, nodekey);
            }
            else
            {
              if (arr.Contains(nodekey)) arr.Remove(nodekey);
            }
          }
          return;  // bypass everything else
        }
      }

      base.ChangeState(e, undo);
    }


    /// <summary>
    /// This is an archetype data description for what new (not bound) node data should look like.
    /// </summary>
    public TNodeData ArchetypeNodeData {
      get { return _ArchetypeNodeData; }
      set {
        var old = _ArchetypeNodeData;
        if (old != value) {
          _ArchetypeNodeData = value;
          RaiseChanged("ArchetypeNodeData", old, value);
        }
      }
    }

    object? ILinkDataModel.ArchetypeNodeData { get => _ArchetypeNodeData; set => _ArchetypeNodeData = (TNodeData)value; }

    // links to/from nodes:  these are similar, but independent, from node groups.
    // In fact, these may point to group keys.

    // - LinkReferences

    private protected TNodeKey MaybeEnsureLinkReference(TNodeKey key)
    {
      // When ArchetypeNodeData is set, a key with no node data gets one, made by copying the
      // archetype and giving the copy that key, so the reference is bound at once. Without an
      // archetype the key comes back unchanged and may stay unbound.
      if (key == null) return default(TNodeKey)!;
      TNodeData? ndarch = _ArchetypeNodeData;
      if (ndarch != null) {
        TNodeData? d = FindNodeDataForKey(key);
        if (d == null) {
          d = CopyNodeData(ndarch);
          ModelHelper.SafePropertySet(d, NodeKeyProperty, key);
          AddNodeData(d);
        }
      }
      return key;
    }

    // - LinkFromKey

    private string _LinkFromKeyProperty = "From";
    private PropertyInfo _LinkFromKeyPropertyInfo = typeof(TLinkData).GetProperty("From");

    /// <summary>
    /// Gets or sets the name of the property from which the connected node's identifier is accessed.
    /// </summary>
    /// <remarks>
    /// The default value is "From".
    /// </remarks>
    public string LinkFromKeyProperty {
      get { return this._LinkFromKeyProperty; }
      set {
        var old = this._LinkFromKeyProperty;
        if (old != value) {
          this._LinkFromKeyProperty = value;
          this._LinkFromKeyPropertyInfo = typeof(TLinkData).GetProperty(value);
          RaiseChanged("LinkFromKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns the "from" node key value for a given link data.
    /// </summary>
    public TNodeKey GetFromKeyForLinkData(TLinkData linkdata) {
      return GetNodeKeyForLinkData(linkdata, true);
    }

    /// <summary>
    /// This action sets the "from" node key value for a link data.
    /// </summary>
    public void SetFromKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      SetNodeKeyForLinkData(linkdata, key, true);
    }

    // - LinkToKey

    private string _LinkToKeyProperty = "To";
    private PropertyInfo _LinkToKeyPropertyInfo = typeof(TLinkData).GetProperty("To");

    /// <summary>
    /// Gets or sets the name of the property from which the connected node's identifier is accessed.
    /// </summary>
    /// <remarks>
    /// The default value is "To".
    /// </remarks>
    public string LinkToKeyProperty {
      get { return this._LinkToKeyProperty; }
      set {
        var old = this._LinkToKeyProperty;
        if (old != value) {
          this._LinkToKeyProperty = value;
          this._LinkToKeyPropertyInfo = typeof(TLinkData).GetProperty(value);
          RaiseChanged("LinkToKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns the "to" node key value for a given link data.
    /// </summary>
    public TNodeKey GetToKeyForLinkData(TLinkData linkdata) {
      return GetNodeKeyForLinkData(linkdata, false);
    }

    /// <summary>
    /// This action sets the "to" node key value for a link data.
    /// </summary>
    public void SetToKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      SetNodeKeyForLinkData(linkdata, key, false);
    }

    internal TNodeKey GetNodeKeyForLinkData(TLinkData linkdata, bool isfrom)
    {
      if (linkdata == null) return default(TNodeKey)!;
      string prop = ((isfrom) ? _LinkFromKeyProperty : _LinkToKeyProperty);
      if (prop == "") return default(TNodeKey)!;  // this is null if this feature has been declared as unimplemented
      var info = ((isfrom) ? _LinkFromKeyPropertyInfo : _LinkToKeyPropertyInfo);
      var val = ModelHelper.SafePropertyValue(linkdata, prop, info, ErrorMode.Throw);
      if (val == null) return default(TNodeKey)!;
      return (TNodeKey)val;
    }
    object? ILinkDataModel.GetNodeKeyForLinkData(object? linkdata, bool isfrom) => this.GetNodeKeyForLinkData((TLinkData)linkdata!, isfrom);
    internal void SetNodeKeyForLinkData(TLinkData linkdata, TNodeKey key, bool isfrom)
    {
      if (linkdata == null) return;
      string prop = ((isfrom) ? _LinkFromKeyProperty : _LinkToKeyProperty);
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented
      var info = ((isfrom) ? _LinkFromKeyPropertyInfo : _LinkToKeyPropertyInfo);
      // This runs before the containment test, so setting an end on a link not yet in the model
      // can still add archetype node data for the key.
      key = MaybeEnsureLinkReference(key);
      // A link outside the model just gets the property written: no delayed reference, no change
      // event, no binding update.
      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, prop, info, key);
        return;
      }
      TNodeKey oldkey = (TNodeKey)(ModelHelper.SafePropertyValue(linkdata, prop, info, ErrorMode.Throw)!);
      if (!EqualityComparer<TNodeKey>.Default.Equals(oldkey, key)) {
        // The old key stops tracking this link before the new key is written, so node data added
        // later for the old key raises nothing for this link.
        ForgetDelayedReference(oldkey, linkdata);
        ModelHelper.SafePropertySet(linkdata, prop, info, key);

        // new target is unbound
        if (FindNodeDataForKey(key) == null) {
          DelayReference(key, linkdata);  // will need to update when the target is bound
        }

        // The event carries both the old and the new key, which undo uses to restore the previous
        // end.
        RaiseModelChangedEvent(isfrom ? ModelChangeType.LinkFromKey : ModelChangeType.LinkToKey, ChangeType.Property, prop, linkdata, oldkey, key);
        if (prop is not null) UpdateTargetBindings(linkdata, prop);
      }
    }
    void ILinkDataModel.SetNodeKeyForLinkData(object? linkdata, object? key, bool isfrom)
    {
      if (key == null) this.SetNodeKeyForLinkData((TLinkData)linkdata!, default(TNodeKey)!, isfrom);
      else this.SetNodeKeyForLinkData((TLinkData)linkdata!, (TNodeKey)key, isfrom);
    }

    // - LinkFromPort Id

    private string _LinkFromPortIdProperty = "";

    /// <summary>
    /// Gets or sets the name of the property from which the connected port's identifier is accessed.
    /// </summary>
    /// <remarks>
    /// The default value is an empty string -- this model does not support routing links to the user-settable links on nodes.
    /// </remarks>
    public string LinkFromPortIdProperty {
      get { return this._LinkFromPortIdProperty; }
      set {
        var old = this._LinkFromPortIdProperty;
        if (old != value) {
          if ((Diagram.Debug && value == LinkFromKeyProperty) || value == LinkToKeyProperty) Trace.ArgumentError("value", "LinkFromPortIdProperty name must not be the same as the GraphLinksModel.LinkFromKeyProperty or LinkToKeyProperty: " + value);
          this._LinkFromPortIdProperty = value;
          RaiseChanged("LinkFromPortIdProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns a "from" port id string for a given link data.
    /// </summary>
    public TPort GetFromPortIdForLinkData(TLinkData linkdata) {
      return GetPortIdForLinkData(linkdata, true);
    }

    /// <summary>
    /// This action sets the "from" port id string for a link data.
    /// </summary>
    public void SetFromPortIdForLinkData(TLinkData linkdata, TPort portid) {
      SetPortIdForLinkData(linkdata, portid, true);
    }

    // - LinkToPort Id

    private string _LinkToPortIdProperty = "";

    /// <summary>
    /// Gets or sets the name of the property from which the connected port's identifier is accessed.
    /// </summary>
    /// <remarks>
    /// The default value is an empty string -- this model does not support routing links to the user-settable links on nodes.
    /// </remarks>
    public string LinkToPortIdProperty {
      get { return this._LinkToPortIdProperty; }
      set {
        var old = this._LinkToPortIdProperty;
        if (old != value) {
          if ((Diagram.Debug && value == LinkFromKeyProperty) || value == LinkToKeyProperty) Trace.ArgumentError("value", "LinkToPortIdProperty name must not be the same as the GraphLinksModel.LinkFromKeyProperty or LinkToKeyProperty: " + value);
          this._LinkToPortIdProperty = value;
          RaiseChanged("LinkToPortIdProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns the "to" port id string for a given link data.
    /// </summary>
    public TPort GetToPortIdForLinkData(TLinkData linkdata) {
      return GetPortIdForLinkData(linkdata, false);
    }

    /// <summary>
    /// This action sets the "to" port id string for a link data.
    /// </summary>
    public void SetToPortIdForLinkData(TLinkData linkdata, TPort portid) {
      SetPortIdForLinkData(linkdata, portid, false);
    }

    internal TPort GetPortIdForLinkData(TLinkData linkdata, bool isfrom)
    {
      if (linkdata == null) return default(TPort)!;
      string prop = ((isfrom) ? _LinkFromPortIdProperty : _LinkToPortIdProperty);
      if (prop == "") return default(TPort)!;  // this is null if this feature has been declared as unimplemented
      var val = (TPort)(ModelHelper.SafePropertyValue(linkdata, prop, ErrorMode.Throw)!);
      if (val == null) return default(TPort)!;
      return val;
    }
    object? ILinkPortsModel.GetPortIdForLinkData(object? linkdata, bool isfrom)
    {
      var id = this.GetPortIdForLinkData((TLinkData)linkdata!, isfrom);
      // Through the untyped interface the port id is handed out as a string, and a default port id
      // comes back as "".
      if (!EqualityComparer<TPort>.Default.Equals(id, default)) return id!.ToString()!;
      return "";
    }
    internal void SetPortIdForLinkData(TLinkData linkdata, TPort portid, bool isfrom)
    {
      if (linkdata == null) return;
      string prop = ((isfrom) ? _LinkFromPortIdProperty : _LinkToPortIdProperty);
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, prop, portid);
        return;
      }

      var oldportid = (TPort)(ModelHelper.SafePropertyValue(linkdata, prop, ErrorMode.Throw)!);
      if (oldportid == null) oldportid = default(TPort)!;
      if (!EqualityComparer<TPort>.Default.Equals(oldportid, portid)) {
        ModelHelper.SafePropertySet(linkdata, prop, portid);

        RaiseModelChangedEvent(isfrom ? ModelChangeType.LinkFromPortId : ModelChangeType.LinkToPortId, ChangeType.Property, prop, linkdata, oldportid, portid);
        if (prop is not null) UpdateTargetBindings(linkdata, prop);
      }
    }
    void ILinkPortsModel.SetPortIdForLinkData(object? linkdata, object? portid, bool isfrom)
    {
      if (portid == null) this.SetPortIdForLinkData((TLinkData)linkdata!, default(TPort)!, isfrom);
      else this.SetPortIdForLinkData((TLinkData)linkdata!, (TPort)portid, isfrom);
    }

    // - LinkLabelKeys

    private string _LinkLabelKeysProperty = "";

    /// <summary>
    /// Gets or sets the name of the property holding a list of identifiers with which to find label nodes.
    /// </summary>
    /// <remarks>
    /// The default value is an empty string -- this model does not support the use of any label nodes on links.
    /// </remarks>
    public string LinkLabelKeysProperty {
      get { return this._LinkLabelKeysProperty; }
      set {
        var old = this._LinkLabelKeysProperty;
        if (old != value) {
          this._LinkLabelKeysProperty = value;
          RaiseChanged("LinkLabelKeysProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns a list of node keys representing label nodes for a link data.
    /// </summary>
    public ICollection<TNodeKey> GetLabelKeysForLinkData(TLinkData linkdata) {
      if (linkdata == null) return Array.Empty<TNodeKey>();
      string prop = this._LinkLabelKeysProperty;
      if (prop == "") return Array.Empty<TNodeKey>(); // this is null if this feature has been declared as unimplemented
      var keys = ModelHelper.SafePropertyValue(linkdata, prop, ErrorMode.Throw) as ICollection<TNodeKey>;
      if (keys == null) return Array.Empty<TNodeKey>();
      return keys;
    }
    ICollection? ILinkLabelsModel.GetLabelKeysForLinkData(object? linkdata) => (ICollection)this.GetLabelKeysForLinkData((TLinkData)linkdata!);

    /// <summary>
    /// This function sets a list of node keys representing label nodes for a link data.
    /// </summary>
    public void SetLabelKeysForLinkData(TLinkData linkdata, ICollection<TNodeKey> arr) {
      if (linkdata == null) return;
      string prop = this._LinkLabelKeysProperty;
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, prop, arr);
        return;
      }

      ICollection<TNodeKey>? currkeys = ModelHelper.SafePropertyValue(linkdata, prop, ErrorMode.Throw) as ICollection<TNodeKey>;
      if (currkeys == null) currkeys = Array.Empty<TNodeKey>();
      // Only a different collection instance counts as a change. Passing the same instance after
      // editing its contents raises no event and leaves delayed references as they were.
      if (currkeys != arr) {
        // All delayed references from the old label keys are dropped; then each new label key
        // without node data is delayed again.
        foreach (TNodeKey nk in currkeys) ForgetDelayedReference(nk, linkdata!);
        ModelHelper.SafePropertySet(linkdata, prop, arr);
        if (arr != null) foreach (TNodeKey nk in arr) {
          // new label node is unbound
          if (FindNodeDataForKey(nk) == null) {
            DelayReference(nk, linkdata);  // will need to update when the target is bound
          }
        }

        RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Property, prop, linkdata, currkeys, arr);
        if (prop is not null) UpdateTargetBindings(linkdata, prop);
      }
    }

    /// <summary>
    /// This action adds the key of a node data to the list of label nodes on a link data.
    /// </summary>
    /// <remarks>
    /// Most of the time you should call <see cref="AddNodeDataCollection"/> to make sure that the model
    /// contains the node data for the link label key.
    /// </remarks>
    public void AddLabelKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      if (key.IsDefault()) return;
      if (linkdata == null) return;
      string prop = this._LinkLabelKeysProperty;
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      var arr = ModelHelper.SafePropertyValue(linkdata, prop, ErrorMode.Throw) as ICollection<TNodeKey>;
      // When the link has no label collection yet, a new list holding just this key is set through
      // SetLabelKeysForLinkData, which raises a property change rather than an insert.
      if (arr == null) {
        var narr = new List<TNodeKey>();
        narr.Add(key);
        this.SetLabelKeysForLinkData(linkdata, narr);
      }
      else {
        // A key already in the collection is ignored, so this path never adds duplicates.
        if (arr.Contains(key)) return;
        // append to array
        int i = arr.Count;
        // i was taken before the append, so it is the position the new key lands on in a list: 2
        // for a list that held two keys. The insert event records it so undo and redo can put the
        // key back in place.
        arr.Add(key);

        // For a link outside the model the key is appended with no event and no delayed reference.
        if (ContainsLinkData(linkdata)) {
          if (FindNodeDataForKey(key) == null) {
            DelayReference(key, linkdata);  // will need to update when the target is bound
          }
          RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Insert, prop, linkdata, null, key, null, i);
        }
      }
    }

    // used by several functions below
    private static int _IndexOfLabelKey(ICollection<TNodeKey> keys, TNodeKey key)
    {
      int idx = 0;
      foreach (TNodeKey nk in keys) {
        if (EqualityComparer<TNodeKey>.Default.Equals(nk, key)) return idx;
        idx++;
      }
      return -1;
    }
    private static void _InsertLabelKeyAt(ICollection<TNodeKey> keys, int idx, TNodeKey key)
    {
      // Only an IList can place a key at a position. Other collections, or an index outside 0
      // through Count, just append.
      if (keys is IList<TNodeKey> i && idx >= 0 && idx <= i.Count) i.Insert(idx, key);
      else keys.Add(key);
    }
    /// <summary>
    /// Replaces oldkey with newkey and returns where newkey now sits. A list is updated in place.
    /// Any other collection loses oldkey and gains newkey at the end, so with three keys the
    /// returned position is 2 whatever idx was.
    /// </summary>
    private static int _SetLabelKeyAt(ICollection<TNodeKey> keys, int idx, TNodeKey oldkey, TNodeKey newkey)
    {
      if (keys is IList<TNodeKey> list && idx >= 0 && idx < list.Count) {
        list[idx] = newkey;
        return idx;
      }
      keys.Remove(oldkey);
      keys.Add(newkey);
      return keys.Count - 1;
    }

    void ILinkLabelsModel.AddLabelKeyForLinkData(object? linkdata, object? key) { if (key == null) return; this.AddLabelKeyForLinkData((TLinkData)linkdata!, (TNodeKey)key); }

    /// <summary>
    /// This action removes the key of a label node data from the list of label node keys on a link data.
    /// </summary>
    /// <remarks>
    /// This does not do anything about looking for link label nodes in the model: use <see cref="RemoveNodeData"/>.
    /// </remarks>
    public void RemoveLabelKeyForLinkData(TLinkData linkdata, TNodeKey key) {
      if (key.IsDefault()) return;
      if (linkdata == null) return;
      string prop = this._LinkLabelKeysProperty;
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      var arr = ModelHelper.SafePropertyValue(linkdata, prop, ErrorMode.Throw) as ICollection<TNodeKey>;
      if (arr != null) {
        // The position is taken before removal, so the remove event lets undo reinsert the key
        // where it was.
        int i = _IndexOfLabelKey(arr, key);
        if (i < 0) return;
        arr.Remove(key);
        // register remove change event
        if (ContainsLinkData(linkdata)) {
          ForgetDelayedReference(key, linkdata);  // ignore link label node as unbound
          RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Remove, prop, linkdata, key, null, i);
        }
      }
    }
    void ILinkLabelsModel.RemoveLabelKeyForLinkData(object? linkdata, object? key) { if (key == null) return; this.RemoveLabelKeyForLinkData((TLinkData)linkdata!, (TNodeKey)key); }

    // LinkData

    /// <summary>
    /// Gets or sets an <see cref="IEnumerable"/> or of link data objects holding the links and information.
    /// </summary>
    public IEnumerable<TLinkData> LinkDataSource {
      get { return this._LinkDataSource; }
      // Replacing the source rebuilds the key map. The first link with a given key keeps it; links
      // with no key or a later duplicate are rekeyed afterwards. For keys 1, 1 and none, the first
      // link stays 1 and the other two get new keys. References are resolved only after the change
      // event, so listeners see the new source first.
      set {
        var old = this._LinkDataSource;
        if (old != value) {
          this._MapKeyLinkData.Clear();
          int count = value.Count();
          this._LinkDataSource = value;
          var dupidlinkdata = new List<TLinkData>();
          for (int i = 0; i < count; i++) {
            TLinkData link = value.ElementAt(i);
            var key = this.GetKeyForLinkData(link);
            if (key.IsDefault()) dupidlinkdata.Add(link);  // note if there is no key
            else {
              TLinkData? curr;
              this._MapKeyLinkData.TryGetValue(key, out curr);
              // An earlier link already holds this key, so this one is rekeyed below.
              if (curr != null) dupidlinkdata.Add(link);  // note a duplicate
              else this._MapKeyLinkData[key] = link;
            }
          }
          // assign unique ids to data with no id or a duplicate id
          foreach (TLinkData ld in dupidlinkdata) {
            this.MakeLinkDataKeyUnique(ld);
            TLinkKey id = GetKeyForLinkData(ld);
            if (!id.IsDefault()) this._MapKeyLinkData[id] = ld;
          }

          // set of link data is set afterwards,
          // because value could still contain data even though there is no id or a duplicate id
          var linkSet = new HashSet<TLinkData>();
          for (int i = 0; i < count; i++) {
            TLinkData link = value.ElementAt(i);
            linkSet.Add(link);
          }
          this._LinkDataSet = linkSet;

          RaiseModelChangedEvent(ModelChangeType.LinkDataSource, ChangeType.Property, "LinkDataSource", this, old, value);

          for (int i = 0; i < count; i++) {
            TLinkData link = value.ElementAt(i);
            ResolveReferencesInLinkData(link);
          }
        }
      }
    }
    /// <summary>
    /// The untyped setter needs a List&lt;TLinkData&gt;; any other enumerable fails the cast.
    /// </summary>
    IEnumerable<object>? ILinkDataModel.LinkDataSource { get => this.LinkDataSource; set => this.LinkDataSource = (List<TLinkData>)value!; }

    // - LinkKey Property

    /// <summary>
    /// Gets or sets the name of the property to access to obtain keys.
    /// </summary>
    /// <remarks>
    /// The default value is "Key".
    /// </remarks>
    public string LinkKeyProperty {
      get { return this._LinkKeyProperty; }
      set {
        var old = this._LinkKeyProperty;
        if (old != value) {
          this._LinkKeyProperty = value;
          this._LinkKeyPropertyInfo = typeof(TLinkData).GetProperty(value);
          // environment changed -- need to re-evaluate data keys
          this._MapKeyLinkData.Clear();
          int count = LinkDataSource.Count();
          for (int i = 0; i < count; i++) {
            TLinkData ld = LinkDataSource.ElementAt(i);
            TLinkKey id = GetKeyForLinkData(ld);
            // Keys are read again under the new property name, and links whose key is then default
            // get a generated one before being mapped.
            if (id.IsDefault()) {
              MakeLinkDataKeyUnique(ld);
              id = GetKeyForLinkData(ld);
            }
            if (!id.IsDefault()) {
              _MapKeyLinkData[id] = ld;
            }
          }

          RaiseChanged("LinkKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns the link key value for a given link data.
    /// </summary>
    public TLinkKey GetKeyForLinkData(TLinkData linkdata) {
      if (linkdata == null) return default(TLinkKey)!;
      string keyprop = this._LinkKeyProperty;
      if (keyprop == "") return default(TLinkKey)!;  // this is null if this feature has been declared as unimplemented
      var val = ModelHelper.SafePropertyValue(linkdata, keyprop, this._LinkKeyPropertyInfo!, ErrorMode.Throw);
      if (val == null) return default(TLinkKey)!;
      return (TLinkKey)val;
    }
    object? ILinkDataModel.GetKeyForLinkData(object? linkdata) => this.GetKeyForLinkData((TLinkData)linkdata!);

    /// <summary>
    /// This action sets the link key value for a link data.
    /// </summary>
    public void SetKeyForLinkData(TLinkData linkdata, TLinkKey key) {
      if (key.IsDefault()) Trace.ArgumentError("key", "GraphLinksModel.SetKeyForLinkData: key must not be the default value");
      if (linkdata == null) return;
      string prop = this._LinkKeyProperty;
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, prop, this._LinkKeyPropertyInfo, key);
        return;
      }

      var oldkey = (TLinkKey)(ModelHelper.SafePropertyValue(linkdata, prop, this._LinkKeyPropertyInfo, ErrorMode.Throw)!);
      // A new key already used by another link is refused silently, leaving the old key in place.
      if (!EqualityComparer<TLinkKey>.Default.Equals(oldkey, key)) {
        // don't allow changing to an existing key
        if (FindLinkDataForKey(key) != null) return;
        ModelHelper.SafePropertySet(linkdata, prop, this._LinkKeyPropertyInfo, key);
        // The default key is never a map entry, so there is nothing to remove for it.
        if (!oldkey.IsDefault()) _MapKeyLinkData.Remove(oldkey);  // the map may not be initialized
        _MapKeyLinkData[key] = linkdata;

        RaiseModelChangedEvent(ModelChangeType.LinkKey, ChangeType.Property, prop, linkdata, oldkey, key);
        if (prop is not null) UpdateTargetBindings(linkdata, prop);
      }
    }

    /// <summary>
    /// This read-write property is a function to call to create a unique key value for a link data.
    /// </summary>
    /// <value>
    /// It has one argument, a link data object, and it should return a new unique link identifier value or the default value (null).
    /// </value>
    /// <remarks>
    /// The resulting value should be a number or a string, and it should not conflict with any
    /// existing link key values in a model.  If no function is supplied, or if it returns a non-unique value, this
    /// Model will just try to increment the largest numeric suffix found on existing link keys, with string keys as a backup plan.
    /// This function is called by <see cref="AddLinkData"/> and <see cref="LinkDataSource"/>.
    /// </remarks>
    public Func<GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData, TLinkKey> MakeUniqueLinkKeyFunction {
      get { return this._MakeUniqueLinkKeyFunction; }
      set {
        var old = this._MakeUniqueLinkKeyFunction;
        if (old != value) {
          this._MakeUniqueLinkKeyFunction = value;
          RaiseChanged("MakeUniqueLinkKeyFunction", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns the link data object corresponding to a given key.
    /// </summary>
    /// <remarks>
    /// If the key is null or not found, this returns null.
    /// </remarks>
    public TLinkData FindLinkDataForKey(TLinkKey key) {
      // The default key never maps to a link.
      if (key.IsDefault()) return default(TLinkData)!;
      _MapKeyLinkData.TryGetValue(key, out var val);
      return val;
    }
    object? ILinkDataModel.FindLinkDataForKey(object? key) {
      if (key == null) Trace.ArgumentNullError("key", "ILinkDataModel.FindLinkDataForKey:key must not be null");
      return this.FindLinkDataForKey((TLinkKey)key);
    }

    /// <summary>
    /// This action modifies the key of a link data so that it is unique, if such a change would not disturb any existing references.
    /// </summary>
    public void MakeLinkDataKeyUnique(TLinkData linkdata) {
      if (linkdata == null) return;
      string prop = this._LinkKeyProperty;
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      var key = GetKeyForLinkData(linkdata);
      if (!key.IsDefault()) {
        // A non-default key counts as unique when no link in the map holds it.
        if (!_MapKeyLinkData.ContainsKey(key)) return;  // unique already
      }

      var f = MakeUniqueLinkKeyFunction;
      if (f != null) {
        // A custom function is tried first. Its result is used only if it is non-default and not
        // already mapped; otherwise ModelHelper.MakeKeyUnique runs on the key the function
        // returned.
        key = f(this, linkdata);
        if (!key.IsDefault()) {
          // check for uniqueness
          if (!_MapKeyLinkData.ContainsKey(key)) {
            ModelHelper.SafePropertySet(linkdata, prop, this._LinkKeyPropertyInfo, key!);
            return;
          }
        }
      }
      // otherwise fall through to built-in scheme

      if (!ModelHelper.MakeKeyUnique(key, prop, linkdata, _MapKeyLinkData, 2))
        Trace.Error("Model.MakeLinkDataKeyUnique could not automatically generate a key: " + key + ". Automatic generation works for strings, ints, and Guids.");
    }

    /// <summary>
    /// Determine whether this model holds a given link data.
    /// </summary>
    public bool ContainsLinkData(TLinkData linkdata)
    {
      if (linkdata == null) return false;
      return _LinkDataSet.Contains(linkdata);
    }

    /// <summary>
    /// Anything that is not a TLinkData counts as not contained.
    /// </summary>
    bool ILinkDataModel.ContainsLinkData(object? linkdata) => this.ContainsLinkData(linkdata as TLinkData);

    /// <summary>
    /// This action appends a link data object to the end of the <see cref="LinkDataSource"/> array.
    /// </summary>
    /// <remarks>
    /// Results may be unpredictable if the link key is the same as an existing link data object.
    /// </remarks>
    public void AddLinkData(TLinkData linkdata)
    {
      if (linkdata == null) return;
      if (!ContainsLinkData(linkdata))
      {
        DoAddLinkData(linkdata, true);
      }
    }
    void ILinkDataModel.AddLinkData(object? linkdata) => this.AddLinkData((TLinkData)linkdata!);

    /// <summary>
    /// This action adds multiple link data objects to the <see cref="LinkDataSource"/> array.
    /// </summary>
    public void AddLinkData(IEnumerable<TLinkData> coll)
    {
      foreach (TLinkData linkdata in coll)
      {
        AddLinkData(linkdata);
      }
    }

    /// <summary>
    /// Adds a link to the set and key map and, when addtoarray is true, to the source collection.
    /// The same instance already mapped under its key is left alone. A different link holding that
    /// key, or a link with no key, is rekeyed first.
    /// </summary>
    internal void DoAddLinkData(TLinkData linkdata, bool addtoarray)
    {
      var key = GetKeyForLinkData(linkdata);
      if (key.IsDefault())
      {
        MakeLinkDataKeyUnique(linkdata);
        key = GetKeyForLinkData(linkdata);
      } else {
        if (this._MapKeyLinkData.TryGetValue(key, out var llinkdata)) {
          if (llinkdata == linkdata) return;  // already exists
          MakeLinkDataKeyUnique(linkdata);
          key = GetKeyForLinkData(linkdata);
        }
      }
      // A link that still has no key after rekeying is not added at all.
      if (key.IsDefault())
      {
        Trace.Error("GraphLinksModel.MakeLinkDataKeyUnique failed on " + linkdata + ". Data not added to model.");
        return;
      }
      this._MapKeyLinkData[key] = linkdata;

      _LinkDataSet.Add(linkdata);

      int linkidx = int.MinValue;
      if (addtoarray)  // always need to do this in LinkDataSource setter...
      {
        // If the source is not a writable collection, the link stays out of the collection but
        // still joins the set and map. The insert event then carries int.MinValue, which
        // ChangeState skips.
        if (_LinkDataSource is ICollection<TLinkData> c && !c.IsReadOnly) {
          c.Add(linkdata);
          // This value only marks that the collection was changed; it is not the link's position.
          // ChangeState compares the index only against int.MinValue.
          linkidx = 1;
        }
        else
        {
          Trace.Warn("Link data could not be added to NodeDataSource collection.");
        }
      }
      RaiseModelChangedEvent(ModelChangeType.LinkDataSource, ChangeType.Insert, "LinkDataSource", this, null, linkdata, null, linkidx);

      ResolveReferencesInLinkData(linkdata);
    }
    void IInternalLinkDataModel.DoAddLinkData(object? linkdata, bool addtoarray) => this.DoAddLinkData((TLinkData)linkdata!, addtoarray);

    /// <summary>
    /// This action removes a given link data from the <see cref="LinkDataSource"/> array.
    /// </summary>
    public void RemoveLinkData(TLinkData linkdata)
    {
      if (linkdata == null) return;
      DoRemoveLinkData(linkdata, true);
    }
    void ILinkDataModel.RemoveLinkData(object? linkdata) => this.RemoveLinkData((TLinkData)linkdata!);

    /// <summary>
    /// This action removes multiple link data objects from a collection holding the data.
    /// </summary>
    public void RemoveLinkData(IEnumerable<TLinkData> coll)
    {
      foreach (TLinkData linkdata in coll)
      {
        RemoveLinkData(linkdata);
      }
    }

    /// <summary>
    /// The link leaves the set and map before the source collection is checked. With a writable
    /// collection that does not hold the link, no event is raised and its references are not
    /// forgotten. With a read-only collection that holds it, a warning is logged and the remove
    /// event is still raised.
    /// </summary>
    internal void DoRemoveLinkData(TLinkData linkdata, bool removefromarray)
    {
      _LinkDataSet.Remove(linkdata);

      var key = GetKeyForLinkData(linkdata);
      if (!key.IsDefault()) _MapKeyLinkData.Remove(key);

      int linkidx = int.MinValue;
      if (removefromarray)  // always need to do this in LinkDataSource setter...
      {
        if (_LinkDataSource is ICollection<TLinkData> c && !c.IsReadOnly) {
          if (!c.Remove(linkdata)) return;
          linkidx = 1;
        }
        else
        {
          if (!LinkDataSource.Contains(linkdata)) return;
          Trace.Warn("Link data could not be removed from NodeDataSource collection.");
        }
      }
      RaiseModelChangedEvent(ModelChangeType.LinkDataSource, ChangeType.Remove, "LinkDataSource", this, linkdata, null, linkidx, null);

      UnresolveReferencesInLinkData(linkdata);
    }
    void IInternalLinkDataModel.DoRemoveLinkData(object? linkdata, bool removefromarray) => this.DoRemoveLinkData((TLinkData)linkdata!, removefromarray);

    /// <summary>
    /// Create a new link data object.
    /// </summary>
    [Undocumented]
    public TLinkData CreateLinkData() {
      return new TLinkData();
    }
    object? ILinkDataModel.CreateLinkData() => this.CreateLinkData();

    /// <summary>
    /// This action modifies the state of this model so that it contains link data objects
    /// corresponding to the input collection and their link keys.
    /// </summary>
    public void MergeLinkData(IEnumerable<TLinkData> coll)
    {
      // Brings the links in line with coll by key. A link whose key already exists has coll's
      // values copied into the existing instance, so it keeps its identity. A new key or a missing
      // key adds a clone. Links whose keys are absent from coll are removed. TLinkData must
      // implement ICloneable for anything to be added.
      if (LinkKeyProperty == "") Trace.Error("GraphLinksModel.LinkKeyProperty must not be an empty string for .MergeLinkData() to succeed.");

      var oldset = _OldMergeKeys;
      var newset = _NewMergeKeys;
      // Passing the current source itself does nothing; the check is by reference.
      if (coll == LinkDataSource) return;  // nothing needs to be done

      if (coll != null)
      {
        var size = coll.Count();

        oldset.Clear();
        oldset.UnionWith(this._MapKeyLinkData.Keys);
        newset.Clear();

        // copy over or create new linkses
        for (int i = 0; i < size; i++)
        {
          TLinkData? data = coll.ElementAt(i);
          var key = GetKeyForLinkData(data);
          if (!key.IsDefault())
          {
            newset.Add(key);
            TLinkData? copy = FindLinkDataForKey(key);
            // The very same instance already in the model needs no update.
            if (copy != data)
            {
              if (copy != null)
              {
                // update the copy from the data
                AssignAllDataProperties(copy, data);
                // AssignAllDataProperties skips the link key; ends, ports, labels and category are
                // then applied again through their setters.
                SetKnownLinkDataProperties(data, copy);
              }
              else
              {
                // A key not yet present is added as a clone carrying that key, so coll's own
                // objects are never placed in the model.
                if (data is ICloneable c)  // use ICloneable/clone to create a copy to add
                {  // normal case
                  var clone = (TLinkData)c.Clone();
                  SetKeyForLinkData(clone, key);
                  AddLinkData(clone);
                }
                else
                {
                  Trace.Error("Cannot merge new key when TLinkData is not ICloneable.");
                }
              }
            }  // else handled above
          }
          else
          {
            // A link with no key is cloned and added, and AddLinkData gives the clone a generated
            // key.
            if (data is ICloneable c)  // use ICloneable/clone to create a copy to add
            {  // normal case
              var clone = (TLinkData)c.Clone();
              AddLinkData(clone);
              newset.Add(GetKeyForLinkData(data));
            }
            else
            {
              Trace.Error("Cannot merge new key when TLinkData is not ICloneable.");
            }
          }
        }

        // remove no-longer-present data
        foreach (var key in oldset)
        {
          if (!newset.Contains(key))
          {
            TLinkData? oldd = FindLinkDataForKey(key);
            if (oldd != null) RemoveLinkData(oldd);
          }
        }

        // Cleared after use so the scratch sets hold no keys between calls.
        oldset.Clear();
        newset.Clear();
      }
    }


    /// <summary>
    /// Each end key and label key without node data is recorded as a delayed reference, so adding
    /// that node later raises change events for this link. With ArchetypeNodeData set, the ends get
    /// node data created instead; label keys never do.
    /// </summary>
    private protected void ResolveReferencesInLinkData(TLinkData data)
    {
      // create references from the data to a previously deleted node in model
      TNodeKey key = GetNodeKeyForLinkData(data, true);
      key = MaybeEnsureLinkReference(key);
      if (FindNodeDataForKey(key) == null) {
        DelayReference(key, data);  // will need to update when the target is bound
      }

      key = GetNodeKeyForLinkData(data, false);
      key = MaybeEnsureLinkReference(key);
      if (FindNodeDataForKey(key) == null) {
        DelayReference(key, data);  // will need to update when the target is bound
      }

      // create bindings to these keys
      var keys = GetLabelKeysForLinkData(data);
      if (keys != null) {
        foreach (var nk in keys) {
          // new label node unbound
          if (FindNodeDataForKey(nk) == null) {
            DelayReference(nk, data);  // will need to update when the target is bound
          }
        }
      }
    }


    private protected void UnresolveReferencesInLinkData(TLinkData data)
    {
      TNodeKey key = GetNodeKeyForLinkData(data, true);
      ForgetDelayedReference(key, data);

      key = GetNodeKeyForLinkData(data, false);
      ForgetDelayedReference(key, data);

      var keys = GetLabelKeysForLinkData(data);
      if (keys != null) {
        foreach (var nk in keys) {
          ForgetDelayedReference(nk, data);
        }
      }
    }

    // copying link data

    // - CopyLinkData Function

    /// <summary>
    /// This read-write property is a function to call to produce (copy) a link data for a model.
    /// </summary>
    /// <value>
    /// This function takes two arguments, the source (fromData) link data object to be copied, and this model
    /// to which the new result link data object will be added.
    /// </value>
    public Func<TLinkData, GraphLinksModel<TNodeData, TNodeKey, TSharedData, TLinkData, TLinkKey, TPort>, TLinkData> CopyLinkDataFunction {
      get { return this._CopyLinkDataFunction; }
      set {
        var old = this._CopyLinkDataFunction;
        if (old != value) {
          this._CopyLinkDataFunction = value;
          RaiseChanged("CopyLinkDataFunction", old, value);
        }
      }
    }

    /// <summary>
    /// Copy a given link data into a result object.
    /// </summary>
    public TLinkData CopyLinkData(TLinkData linkdata) {
      if (linkdata == null) return default(TLinkData)!;
      var result = default(TLinkData)!;

      var f = CopyLinkDataFunction;
      if (f != null) {
        result = f(linkdata!, this);
      }
      else {
        result = InternalCopyData(linkdata, true);
        if (result != null) {
          // Unless CopiesKey is set, the copy's key is cleared without touching the key map, and
          // adding the copy then generates a fresh key.
          if (!CopiesKey && _LinkKeyProperty != "")
            ModelHelper.SafePropertySet(result, _LinkKeyProperty, _LinkKeyPropertyInfo!, default(TLinkKey));  // but don't update registration in this model
        }
      }
      // This applies to results of CopyLinkDataFunction too: every copy comes back with no ends
      // and an empty label list.
      if (result != null) {
        // don't permanently connect this copy -- this should not be a reflexive operation
        if (_LinkFromKeyProperty != "")
          ModelHelper.SafePropertySet(result, _LinkFromKeyProperty, _LinkFromKeyPropertyInfo!, null);
        if (_LinkToKeyProperty != "")
          ModelHelper.SafePropertySet(result, _LinkToKeyProperty, _LinkToKeyPropertyInfo!, null);
        if (_LinkLabelKeysProperty != "")
          ModelHelper.SafePropertySet(result, _LinkLabelKeysProperty, new List<TNodeKey>());
      }
      return result;
    }
    object? ILinkDataModel.CopyLinkData(object? linkdata) => this.CopyLinkData((TLinkData)linkdata!);

    // Grouping

    // - NodeIsGroup Property

    private string _NodeIsGroupProperty = "IsGroup";
    private PropertyInfo _NodeIsGroupPropertyInfo = typeof(TNodeData).GetProperty("IsGroup");

    /// <summary>
    /// Gets or sets the name of the property on node data objects that indicates whether they are "groups" of members.
    /// </summary>
    /// <remarks>
    /// The default value is "IsGroup".
    /// </remarks>
    public string NodeIsGroupProperty {
      get { return this._NodeIsGroupProperty; }
      set {
        var old = this._NodeIsGroupProperty;
        if (old != value) {
          this._NodeIsGroupProperty = value;
          this._NodeIsGroupPropertyInfo = typeof(TNodeData).GetProperty(value);
          RaiseChanged("NodeIsGroupProperty", old, value);
        }
      }
    }

    /// <summary>
    /// Return true if a node data object has been marked as a "group".
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns></returns>
    public bool IsGroupForNodeData(TNodeData nodedata) {
      if (nodedata == null) return false;
      string prop = this._NodeIsGroupProperty;
      if (prop == "") return false;  // null means not implemented
      var isgroup = ModelHelper.SafePropertyValue(nodedata, prop, this._NodeIsGroupPropertyInfo, ErrorMode.Throw);
      if (isgroup == null) return false;
      // The property must hold a bool; any other non-null value makes this cast throw.
      return (bool)isgroup;
    }
    bool IGroupModel.IsGroupForData(object data) => this.IsGroupForNodeData((TNodeData)data);

    // - NodeGroupKey Property

    private string _NodeGroupKeyProperty = "Group";
    private PropertyInfo _NodeGroupKeyPropertyInfo = typeof(TNodeData).GetProperty("Group");

    /// <summary>
    /// Gets or sets the name of the property on node data objects that refers to the <see cref="Node.Group"/> key.
    /// </summary>
    /// <remarks>
    /// The default value is "Group".
    /// </remarks>
    public string NodeGroupKeyProperty {
      get { return this._NodeGroupKeyProperty; }
      set {
        var old = this._NodeGroupKeyProperty;
        if (old != value) {
          this._NodeGroupKeyProperty = value;
          this._NodeGroupKeyPropertyInfo = typeof(TNodeData).GetProperty(value);
          RaiseChanged("NodeGroupKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// Return the key corresponding to a group that is the immediate container of the argument node data object.
    /// </summary>
    /// <remarks>
    /// If you want the node data object corresponding to the key, you can call:
    /// <code>
    ///   var group = model.FindNodeDataForKey(model.GetGroupKeyForNodeData(member));
    /// </code>
    /// </remarks>
    /// <param name="nodedata"></param>
    public TNodeKey GetGroupKeyForNodeData(TNodeData nodedata) {
      if (nodedata == null) return default(TNodeKey)!;
      string prop = this._NodeGroupKeyProperty;
      if (prop == "") return default(TNodeKey)!;  // null means not implemented
      var group = ModelHelper.SafePropertyValue(nodedata, prop, this._NodeGroupKeyPropertyInfo, ErrorMode.Throw);
      if (group == null) return default(TNodeKey)!;
      return (TNodeKey)group;
    }
    object? IGroupModel.GetGroupKeyForData(object? data) => this.GetGroupKeyForNodeData((TNodeData)data!);

    /// <summary>
    /// This action sets the container node data key for a node data argument.
    /// </summary>
    public void SetGroupKeyForNodeData(TNodeData nodedata, TNodeKey key) {
      if (nodedata == null) return;
      string prop = this._NodeGroupKeyProperty;
      if (prop == "") return;  // null means not implemented

      if (!ContainsNodeData(nodedata)) {
        ModelHelper.SafePropertySet(nodedata, prop, this._NodeGroupKeyPropertyInfo, key);
        return;
      }

      var oldkey = (TNodeKey)(ModelHelper.SafePropertyValue(nodedata, prop, this._NodeGroupKeyPropertyInfo, ErrorMode.Throw)!);
      if (!EqualityComparer<TNodeKey>.Default.Equals(oldkey, key)) {
        ForgetDelayedReference(oldkey, nodedata);  // no longer has a reference
        ModelHelper.SafePropertySet(nodedata, prop, this._NodeGroupKeyPropertyInfo, key);

        // new target unbound
        if (FindNodeDataForKey(key) == null) {
          DelayReference(key, nodedata);  // will need to update when the target is bound
        }

        RaiseModelChangedEvent(ModelChangeType.NodeGroupKey, ChangeType.Property, prop, nodedata, oldkey, key);
        if (prop is not null) UpdateTargetBindings(nodedata, prop);
      }
    }
    void IGroupModel.SetGroupKeyForData(object? data, object? pkey)
    {
      if (pkey == null) this.SetGroupKeyForNodeData((TNodeData)data!, default(TNodeKey)!);
      else this.SetGroupKeyForNodeData((TNodeData)data!, (TNodeKey)pkey);
    }

    /// <summary>
    /// Copy a node data object as for <see cref="Model.CopyNodeData"/> but do not include any <see cref="Node.Group"/> key reference.
    /// </summary>
    public override TNodeData CopyNodeData(TNodeData nodedata) {
      if (nodedata == null) return default(TNodeData)!;
      var result = base.CopyNodeData(nodedata);
      // Copies of node data never carry a group key.
      if (this._NodeGroupKeyProperty != "" && ModelHelper.SafePropertyValue(result!, this._NodeGroupKeyProperty, this._NodeGroupKeyPropertyInfo, ErrorMode.Throw) != null) {
        ModelHelper.SafePropertySet(result, this._NodeGroupKeyProperty, this._NodeGroupKeyPropertyInfo, null);
      }
      return result!;
    }

    /// <summary>
    /// This override sets the value of a property on a node or link data object in this model.
    /// </summary>
    /// <remarks>
    /// This updates a few internal data structures if the property name is that of
    /// <see cref="NodeKeyProperty"/> or <see cref="NodeIsGroupProperty"/> or <see cref="NodeGroupKeyProperty"/>
    /// or <see cref="LinkKeyProperty"/> or <see cref="LinkFromKeyProperty"/> or <see cref="LinkToKeyProperty"/> or <see cref="LinkLabelKeysProperty"/>.
    /// </remarks>
    public override void Set(object? data, string propname, object? val) {
      // Properties the model tracks go through their typed setters, which keep the key maps and
      // delayed references current and raise change events. Any other name, and any data not in
      // the model, goes to SetDataProperty.
      if (Diagram.Debug && propname == "") Trace.ArgumentError("propname", "GraphLinksModel.Set: property name must not be an empty string when setting " + data + " to " + val);
      var nd = data as TNodeData;
      if (nd != null && ContainsNodeData(nd)) {
        if (propname == NodeKeyProperty) {
          if (val == null) SetKeyForNodeData(nd, default(TNodeKey)!);
          else SetKeyForNodeData(nd, (TNodeKey)val);
          return;
        } else if (propname == NodeCategoryProperty) {
          SetCategoryForNodeData(nd, (string)val!);
          return;
        } else if (propname == NodeGroupKeyProperty) {
          if (val == null) SetGroupKeyForNodeData(nd, default(TNodeKey)!);
          else SetGroupKeyForNodeData(nd, (TNodeKey)val);
          return;
        } else if (Diagram.Debug && propname == NodeIsGroupProperty) {
          Trace.ArgumentError("propname", "GraphLinksModel.Set: property name must not be the NodeIsGroupProperty: " + propname);
        }
      }
      else {
        var ld = data as TLinkData;
        if (ld != null && ContainsLinkData(ld)) {
          if (propname == LinkFromKeyProperty) {
            if (val == null) SetNodeKeyForLinkData(ld, default(TNodeKey)!, true);
            else SetNodeKeyForLinkData(ld, (TNodeKey)val, true);
            return;
          } else if (propname == LinkToKeyProperty) {
            if (val == null) SetNodeKeyForLinkData(ld, default(TNodeKey)!, false);
            else SetNodeKeyForLinkData(ld, (TNodeKey)val, false);
            return;
          } else if (propname == LinkFromPortIdProperty) {
            if (val == null) SetPortIdForLinkData(ld, default(TPort)!, true);
            else SetPortIdForLinkData(ld, (TPort)val, true);
            return;
          } else if (propname == LinkToPortIdProperty) {
            if (val == null) SetPortIdForLinkData(ld, default(TPort)!, false);
            else SetPortIdForLinkData(ld, (TPort)val, false);
            return;
          } else if (propname == LinkKeyProperty) {
            if (val == null) SetKeyForLinkData(ld, default(TLinkKey)!);
            else SetKeyForLinkData(ld, (TLinkKey)val);
            return;
          } else if (propname == LinkCategoryProperty) {
            SetCategoryForLinkData(ld, (string)val!);
            return;
          } else if (propname == LinkLabelKeysProperty) {
            // The value for the label keys property must be a List<TNodeKey>.
            SetLabelKeysForLinkData(ld, (List<TNodeKey>)val!);
            return;
          }
        }
        else if (!_WarnedAboutModifyingGraphObject && data is GraphObject) {
          // Once set, this flag suppresses the warning on later calls.
          _WarnedAboutModifyingGraphObject = true;
          Trace.Debug("GraphLinksModel.Set is modifying a GraphObject, \"" + data + "\"");
          Trace.Debug("  Is that really your intent?");
        }
      }
      SetDataProperty(data, propname, val);
    }

    // to help Parts and graph modelrs determine whether surrounding data just changed or got replaced entirely.
    [Undocumented]
    public override void AssignAllDataProperties(object data, object props) {
      // Copies every public property of props onto data through Set. Key properties are skipped
      // because the maps and references depend on them.
      if (props == null) return;
      bool isnode;
      var ndata = data as TNodeData;
      isnode = ndata != null && ContainsNodeData(ndata);

      bool islink;
      var ldata = data as TLinkData;
      islink = ldata != null && ContainsLinkData(ldata);

      foreach (var p in props.GetType().GetProperties()) {
        if (isnode && p.Name == NodeKeyProperty) continue;  // volatile; not copyable
        if (isnode && p.Name == NodeIsGroupProperty && ModelHelper.SafePropertyValue(data, p.Name, ErrorMode.Throw) != p.GetValue(props)) continue;  // not copyable through all operations
        if (islink && p.Name == LinkKeyProperty) continue;
        Set(data, p.Name, p.GetValue(props));
      }
    }

    /// <summary>
    /// When a node key changes, every group reference in node data, and every link end and label
    /// key equal to the old key, is rewritten with its own change event.
    /// </summary>
    private protected override void ReplaceAllKeyReferences(TNodeKey oldkey, TNodeKey newkey) {
      base.ReplaceAllKeyReferences(oldkey, newkey);

      foreach (TNodeData nd in this._MapKeyNodeData.Values) {
        ReplaceKeyReferencesInNodeData(nd, oldkey, newkey);
      }

      foreach (TLinkData ld in this._LinkDataSet) {
        ReplaceKeyReferencesInLinkData(ld, oldkey, newkey);
      }
    }

    private protected void ReplaceKeyReferencesInNodeData(TNodeData d, TNodeKey oldkey = default, TNodeKey newkey = default) {
      // NodeData.Group
      TNodeKey group = GetGroupKeyForNodeData(d);
      if (EqualityComparer<TNodeKey>.Default.Equals(group, oldkey)) {
        var prop = this._NodeGroupKeyProperty;
        ModelHelper.SafePropertySet(d, prop, this._NodeGroupKeyPropertyInfo, newkey!);
        RaiseModelChangedEvent(ModelChangeType.NodeGroupKey, ChangeType.Property, prop, d, oldkey, newkey);
        if (prop is not null) UpdateTargetBindings(d, prop);
      }
    }

    private protected void ReplaceKeyReferencesInLinkData(TLinkData d, TNodeKey oldkey = default, TNodeKey newkey = default) {
      TNodeKey from = GetNodeKeyForLinkData(d, true);
      if (EqualityComparer<TNodeKey>.Default.Equals(from, oldkey)) {
        var prop = this._LinkFromKeyProperty;
        ModelHelper.SafePropertySet(d, prop, this._LinkFromKeyPropertyInfo, newkey!);
        RaiseModelChangedEvent(ModelChangeType.LinkFromKey, ChangeType.Property, prop, d, oldkey, newkey);
        if (prop is not null) UpdateTargetBindings(d, prop);
      }
      TNodeKey to = GetNodeKeyForLinkData(d, false);
      if (EqualityComparer<TNodeKey>.Default.Equals(to, oldkey)) {
        var prop = this._LinkToKeyProperty;
        ModelHelper.SafePropertySet(d, prop, this._LinkToKeyPropertyInfo, newkey!);
        RaiseModelChangedEvent(ModelChangeType.LinkToKey, ChangeType.Property, prop, d, oldkey, newkey);
        if (prop is not null) UpdateTargetBindings(d, prop);
      }
      ICollection<TNodeKey>? arr = GetLabelKeysForLinkData(d);
      if (arr != null) {
        var prop = this._LinkLabelKeysProperty;
        int i = 0;
        // The loop walks a copy because _SetLabelKeyAt can remove and append on collections that
        // are not lists.
        foreach (var nk in arr.ToList()) {  // copy keys because loop may modify arr
          if (EqualityComparer<TNodeKey>.Default.Equals(nk, oldkey)) {
            int loc = _SetLabelKeyAt(arr, i, oldkey, newkey);
            // Reported as an insert carrying both the old and the new key at the position where
            // the new key now sits.
            RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Insert, prop, d, oldkey, newkey, loc, loc);
          }
          i++;
        }
      }
    }

    /// <summary>
    /// Registers delayed references again for every link whose ends or label keys have no node
    /// data.
    /// </summary>
    private protected override void UnresolveAllReferencesToNodeData() {
      base.UnresolveAllReferencesToNodeData();
      IEnumerable<TLinkData> links = this.LinkDataSource;
      int size = links.Count();
      for (int i = 0; i < size; i++) {
        TLinkData d = links.ElementAt(i);
        ResolveReferencesInLinkData(d);
      }
    }

    /// <summary>
    /// Once node data with this key exists, every node and link waiting on the key raises a change
    /// event with the key as both old and new value, so bindings refresh.
    /// </summary>
    private protected override void ResolveReferencesToNodeData(TNodeData nodedata) {
      base.ResolveReferencesToNodeData(nodedata);
      TNodeKey key = GetKeyForNodeData(nodedata);
      HashSet<object>? set = FindDelayedReferences(key);
      if (set != null) {
        // Waiting objects are gathered here and forgotten only after the loop, because the delayed
        // set is still being enumerated.
        var found = new List<object>();
        foreach (object o in set) {
          var d = o as TNodeData;
          // Objects no longer in the model are neither notified nor forgotten here.
          if (d != null && ContainsNodeData(d)) {
            TNodeKey group = GetGroupKeyForNodeData(d);
            if (EqualityComparer<TNodeKey>.Default.Equals(group, key)) {
              var prop = this._NodeGroupKeyProperty;
              RaiseModelChangedEvent(ModelChangeType.NodeGroupKey, ChangeType.Property, prop, o, key, key);
              if (prop is not null) UpdateTargetBindings(o, prop);
              found.Add(o);
            }
          }
          else {
            var ld = o as TLinkData;
            if (ld != null && ContainsLinkData(ld)) {
              TNodeKey from = GetNodeKeyForLinkData(ld, true);
              if (EqualityComparer<TNodeKey>.Default.Equals(from, key)) {
                var prop = this._LinkFromKeyProperty;
                RaiseModelChangedEvent(ModelChangeType.LinkFromKey, ChangeType.Property, prop, o, key, key);
                if (prop is not null) UpdateTargetBindings(o, prop);
                found.Add(o);
              }
              TNodeKey to = GetNodeKeyForLinkData(ld, false);
              if (EqualityComparer<TNodeKey>.Default.Equals(to, key)) {
                var prop = this._LinkToKeyProperty;
                RaiseModelChangedEvent(ModelChangeType.LinkToKey, ChangeType.Property, prop, o, key, key);
                if (prop is not null) UpdateTargetBindings(o, prop);
                found.Add(o);
              }
              ICollection<TNodeKey>? arr = GetLabelKeysForLinkData(ld);
              if (arr != null) {
                var prop = this._LinkLabelKeysProperty;
                int i = 0;
                foreach (var nk in arr) {
                  if (EqualityComparer<TNodeKey>.Default.Equals(nk, key)) {
                    RaiseModelChangedEvent(ModelChangeType.LinkLabelKeys, ChangeType.Insert, prop, o, key, key, i, i);
                    found.Add(o);
                  }
                  i++;
                }
              }
            }
          }
        }
        // remove those references now
        for (int i = 0; i < found.Count; i++) {
          ForgetDelayedReference(key, found[i]);
        }
      }
    }

    private protected override void ResolveReferencesInNodeData(TNodeData nodedata) {
      base.ResolveReferencesInNodeData(nodedata);
      TNodeKey group = GetGroupKeyForNodeData(nodedata);
      // A node whose group key has no node data waits on that key, the same way a link end does.
      if (FindNodeDataForKey(group) == null) {
        DelayReference(group, nodedata);
      }
    }

    private protected override void UnresolveReferencesInNodeData(TNodeData nodedata) {
      base.UnresolveReferencesInNodeData(nodedata);
      TNodeKey group = GetGroupKeyForNodeData(nodedata);
      ForgetDelayedReference(group, nodedata);
    }

    // ... LinkData

    // - LinkCategory Property

    private string _LinkCategoryProperty = "Category";
    private PropertyInfo _LinkCategoryPropertyInfo = typeof(TLinkData).GetProperty("Category");

    /// <summary>
    /// Gets or sets the name of the property on link data objects that provides the category name.
    /// </summary>
    /// <remarks>
    /// The default value is "Category".
    /// </remarks>
    public string LinkCategoryProperty {
      get { return this._LinkCategoryProperty; }
      set {
        var old = this._LinkCategoryProperty;
        if (old != value) {
          this._LinkCategoryProperty = value;
          this._LinkCategoryPropertyInfo = typeof(TLinkData).GetProperty(value);
          RaiseChanged("LinkCategoryProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This function returns the link category for given link data.
    /// </summary>
    /// <remarks>
    /// This function will either return "", if <see cref="LinkCategoryProperty"/> is "",
    /// or it will return the string found on the property of the link data object.
    /// </remarks>
    public string GetCategoryForLinkData(TLinkData linkdata) {
      if (linkdata == null) return "";
      string prop = this._LinkCategoryProperty;
      if (prop == "") return "";  // null means not implemented
      var cat = ModelHelper.SafePropertyValue(linkdata, prop, this._LinkCategoryPropertyInfo, ErrorMode.Throw);
      if (cat == null) return "";
      string str = cat as string;
      if (str != null) return str;
      Trace.Error("getCategoryForLinkData found a non-string category for " + linkdata + ": " + cat);
      return "";
    }
    string? ILinkModel.GetLinkCategoryForData(object? data) => this.GetCategoryForLinkData((TLinkData)data!);

    /// <summary>
    /// This action sets the category string for a given link data.
    /// </summary>
    /// <remarks>
    /// This action will have no effect if <see cref="LinkCategoryProperty"/> is "" or the value is already the same,
    /// otherwise it will set the property value on the link data object to the given string.
    /// </remarks>
    public void SetCategoryForLinkData(TLinkData linkdata, string cat) {
      if (linkdata == null) return;
      string prop = this._LinkCategoryProperty;
      if (prop == "") return;  // this is null if this feature has been declared as unimplemented

      if (!ContainsLinkData(linkdata)) {
        ModelHelper.SafePropertySet(linkdata, prop, this._LinkCategoryPropertyInfo, cat!);
        return;
      }

      string? oldcat = ModelHelper.SafePropertyValue(linkdata, prop, this._LinkCategoryPropertyInfo, ErrorMode.Throw) as string;
      if (oldcat == null) oldcat = "";
      if (oldcat != cat) {
        ModelHelper.SafePropertySet(linkdata, prop, this._LinkCategoryPropertyInfo, cat!);

        RaiseModelChangedEvent(ModelChangeType.LinkCategory, ChangeType.Property, prop, linkdata, oldcat, cat);
        if (prop is not null) UpdateTargetBindings(linkdata, prop);
      }
    }
    void ILinkModel.SetLinkCategoryForData(object? data, string cat) => this.SetCategoryForLinkData((TLinkData)data!, cat);

    // copying helpers
    // to be overridden by subclasses
    private protected override void SetKnownNodeDataProperties(TNodeData obj, TNodeData ndata) {
      base.SetKnownNodeDataProperties(obj, ndata);
      // NodeData
      SetGroupKeyForNodeData(ndata, GetGroupKeyForNodeData(obj));
    }

    /// <summary>
    /// obj is the source and ldata the target. Each value goes through its setter, so when ldata is
    /// in the model, events are raised only for values that differ.
    /// </summary>
    private protected void SetKnownLinkDataProperties(TLinkData obj, TLinkData ldata) {
      // LinkData
      SetCategoryForLinkData(ldata, GetCategoryForLinkData(obj));
      SetFromKeyForLinkData(ldata, GetFromKeyForLinkData(obj));
      SetToKeyForLinkData(ldata, GetToKeyForLinkData(obj));
      SetLabelKeysForLinkData(ldata, GetLabelKeysForLinkData(obj));
      SetFromPortIdForLinkData(ldata, GetFromPortIdForLinkData(obj));
      SetToPortIdForLinkData(ldata, GetToPortIdForLinkData(obj));
    }

    /// <summary>
    /// This derived class holds extra properties: <see cref="Group"/>,
    /// <see cref="IsGroup"/>, <see cref="WasSubGraphExpanded"/>, and <see cref="IsSubGraphExpanded"/>.
    /// </summary>
    public class NodeData : Model<TNodeData, TNodeKey, TSharedData>.NodeData
    {
      public NodeData()
      {
      }

      /// <summary>
      /// Gets or sets the key of the group that this member part is a member of.
      /// </summary>
      public virtual TNodeKey Group { get; set; }

      /// <summary>
      /// Gets or sets whether this is a group of member nodes of various kinds.
      /// </summary>
      public virtual bool IsGroup { get; set; }

      /// <summary>
      /// Gets or sets whether a group is expanded or not.
      /// </summary>
      public virtual bool WasSubGraphExpanded { get; set; }

      /// <summary>
      /// Gets or sets whether a group is expanded to show its members or collapsed to hide its members.
      /// </summary>
      public virtual bool IsSubGraphExpanded { get; set; } = true;
    }

    /// <summary>
    /// A class of objects that provides the "from" and "to" node key references.
    /// </summary>
    /// <remarks>
    /// This derived class holds extra properties: <see cref="From"/>, <see cref="FromPort"/>,
    /// <see cref="To"/>, and <see cref="ToPort"/>.
    /// </remarks>
    public class LinkData : ICloneable
    {

      public LinkData() { }

      /// <summary>
      /// Gets or sets an identifier for this link.
      /// </summary>
      /// <remarks>
      /// This may be required to be unique.
      /// </remarks>
      public virtual TLinkKey Key { get; set; }

      /// <summary>
      /// Gets or sets the origin node's identifier.
      /// </summary>
      public virtual TNodeKey From { get; set; }

      /// <summary>
      /// Gets or sets the origin node's port identifier.
      /// </summary>
      public virtual TPort FromPort { get; set; }

      /// <summary>
      /// Gets or sets the destination node's identifier.
      /// </summary>
      public virtual TNodeKey To { get; set; }

      /// <summary>
      /// Gets or sets the destination node's port identifier.
      /// </summary>
      public virtual TPort ToPort { get; set; }

      public virtual string Text { get; set; }

      /// <summary>
      /// Gets or sets a string that determines the template that is used for copies or re-created links.
      /// </summary>
      public virtual string Category { get; set; } = "";

      /// <summary>
      /// MemberwiseClone is shallow, so reference-typed properties are shared with the original.
      /// </summary>
      public virtual object Clone() { return MemberwiseClone(); }
    }
  }
}
