using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go.Models
{

  /// <summary>
  /// The JSON-capable data model whose changes are recorded by the <see cref="UndoManager"/>.
  /// It holds a collection of node data, each with a unique key and an optional category.
  /// </summary>
  /// <remarks>
  /// The model can be written as JSON with <see cref="ToJson()"/> and read with <see cref="FromJson{T}(string)"/>;
  /// the changes of a single transaction can be written with <see cref="ToIncrementalJson"/>
  /// and applied with <see cref="ApplyIncrementalJson"/>.
  /// </remarks>
  public class Model<TNodeData, TNodeKey, TSharedData> : IInternalModel, IModel
    where TNodeData : class, new()
    where TNodeKey : IEquatable<TNodeKey>
  {
    /// <summary>
    /// Create an empty Model manager with no node data.
    /// </summary>
    public Model()
    {
      // Assigning through the property registers this model with the new manager.
      UndoManager = new UndoManager();
    }

    public Model(IEnumerable<TNodeData> nodedatasource) : this()
    {
      // A null source leaves the initial empty list.
      if (nodedatasource != null) NodeDataSource = nodedatasource;
    }

    /// <summary>
    /// Only settings are copied. Node data, shared data and undo history are not, and the fields
    /// are written directly so no ChangedEvents are raised.
    /// </summary>
    protected Model(Model<TNodeData, TNodeKey, TSharedData> model) : this()
    {
      if (model != null)
      {
        _Name = model._Name;
        _DataFormat = model._DataFormat;
        _IsReadOnly = model._IsReadOnly;
        _CopiesKey = model._CopiesKey;
        _NodeKeyProperty = model._NodeKeyProperty;
        _NodeKeyPropertyInfo = model._NodeKeyPropertyInfo;
        _MakeUniqueKeyFunction = model._MakeUniqueKeyFunction;
        _CopyNodeDataFunction = model._CopyNodeDataFunction;
        _AfterCopyFunction = model._AfterCopyFunction;
        _NodeCategoryProperty = model._NodeCategoryProperty;
        _NodeCategoryPropertyInfo = model._NodeCategoryPropertyInfo;
      }
    }

    /// <summary>
    /// This clears every property associated with the model, including removing all node data.
    /// It clears the <see cref="UndoManager"/>, too.
    /// </summary>
    public virtual void Clear()
    {
      // The fields are replaced directly. The old collection object is not modified and no
      // ChangedEvent is raised.
      _NodeDataSource = new List<TNodeData>();
      _MapKeyNodeData.Clear();
      _DelayedNodeReferences.Clear();
      UndoManager.Clear();
    }

    /// <summary>
    /// This is intended just for debugging.
    /// </summary>
    /// <param name="details"></param>
    internal virtual string ToString(int details = 0)
    {
      // A value above 1 returns the full JSON, 1 adds each key and data, and 0 gives only the
      // name.
      if (details > 1) return ToJson();

      string s = (Name != "" ? Name : "") + " Model";
      if (details > 0)
      {
        s += "\n node data:";
        var coll = NodeDataSource;
        for (int i = 0; i < coll.Count(); i++)
        {
          var nd = coll.ElementAt(i);
          s = s + " " + GetKeyForNodeData(nd) + ":" + ModelHelper.ToString(nd);
        }
      }
      return s;
    }

    /// <summary>
    /// This class is used to write or read just incremental changes to the state of the model.
    /// </summary>
    /// <remarks>
    /// It is used by <see cref="ToIncrementalJson"/> and <see cref="ApplyIncrementalJson"/>.
    /// </remarks>
    internal class IncrementalData
    {
      public IncrementalData()
      {
        SharedData = default(TSharedData);
        InsertedNodeKeys = null;
        ModifiedNodeData = null;
        RemovedNodeKeys = null;
      }

      public TSharedData SharedData { get; set; }
      public ICollection<TNodeKey>? InsertedNodeKeys { get; set; }  // requires node data to have a nonnull key
      public ICollection<TNodeData>? ModifiedNodeData { get; set; }
      public ICollection<TNodeKey>? RemovedNodeKeys { get; set; }  // requires node data to have a nonnull key
    }

    /// <summary>
    /// Create an object representing incremental changes to the data.
    /// </summary>
    /// <param name="e">a Transaction ChangedEvent</param>
    /// <returns>null if the transaction is not finished or there are no changes</returns>
    internal IncrementalData? ToIncrementalData(ChangedEvent e)
    {
      if (e.Change != ChangeType.Transaction) Trace.ArgumentError("e", "Model.ToIncrementalData argument is not a Transaction ChangedEvent:" + e.ToString());
      var val = e.Object;
      if (!e.IsTransactionFinished || !(val is Transaction txn)) return null;
      MapDataToPartData(txn);
      // The undo flag comes from the event name: "FinishedUndo" means the transaction was undone,
      // so inserts and removes are written in reverse.
      var result = WriteIncrementalModelData(txn, e.PropertyName == "FinishedUndo");
      // MapDataToPartData builds the map only when this field is null. It must be reset after each
      // transaction, or the next one would reuse a stale mapping.
      _NestedDataPartDataMap = null;
      return result;
    }

    private protected virtual IncrementalData CreateIncrementalData()
    {
      return new IncrementalData();
    }

    private protected virtual IncrementalData? WriteIncrementalModelData(Transaction txn, bool undo)
    {
      var model = this;
      bool any = false;
      var inserteddata = new HashSet<TNodeData>();
      var modifieddata = new HashSet<TNodeData>();
      var removeddata = new HashSet<TNodeData>();
      var map = _NestedDataPartDataMap;
      foreach (var e in txn.Changes)
      {
        // A transaction can hold changes from several models sharing one UndoManager; only this
        // model's changes are written.
        if (e.Model != model) continue;
        if (e.ModelChange == ModelChangeType.NodeDataSource)
        {
          if (e.Change == ChangeType.Insert)
          {
            inserteddata.Add((TNodeData)e.NewValue!);
          }
          else if (e.Change == ChangeType.Remove)
          {
            removeddata.Add((TNodeData)e.OldValue!);
          }
        }
        else if (model.ContainsNodeData(e.Object as TNodeData))
        {
          modifieddata.Add((TNodeData)e.Object!);
        }
        else  // change for other object in Model -- shared data or nested data within node data
        {
          // && binds tighter than ||. Any event named "SharedData" counts; an event with another
          // name counts only if it is a Property change on the current SharedData object.
          if (e.Change == ChangeType.Property && (e.Object != null && e.Object == (object?)SharedData || e.PropertyName == "SharedData"))
          {
            any = true;
          }
          else if (e.Object != null)
          {
            if (map != null &&
                map.TryGetValue(e.Object, out var mapModelData))
            {
              foreach (var data in mapModelData)
              {
                if (model.ContainsNodeData(data as TNodeData))
                {
                  modifieddata.Add((TNodeData)data);
                }
              }
            }
            else if (!(e.Object is IModel))  // some object whose value changed, but we don't know which model data refers to it
            {
              // As a last resort, every node data is searched by reflection for an object holding
              // the changed value. Link data of this model are excluded so their changes are not
              // attributed to node data.
              var lmodel = (model as ILinkDataModel);
              if (lmodel == null || !lmodel.ContainsLinkData(e.Object))
              {
                foreach (var data in model.FindDataInNodeData(e.Object))
                {
                  modifieddata.Add(data);
                }
              }
            }
          }
        }
      }

      // These key sets are fields shared with MergeNodeData and reused between calls. They are
      // cleared before and after use, and the result gets its own List copies, so clearing does
      // not empty it.
      var insertednodekeys = _NewMergeKeys;
      insertednodekeys.Clear();
      foreach (var nd in inserteddata)
      {
        var nkey = model.GetKeyForNodeData(nd);
        insertednodekeys.Add(nkey);
        // A forward insert also sends the full new data as modified data, so a receiver can build
        // the node from it. ReadIncrementalData adds that very object under the inserted key.
        if (!undo) modifieddata.Add(nd);
      }
      var removednodekeys = _OldMergeKeys;
      removednodekeys.Clear();
      foreach (var nd in removeddata)
      {
        var nkey = model.GetKeyForNodeData(nd);
        removednodekeys.Add(nkey);
        // Undoing a removal puts the data back, so its full state is sent the same way.
        if (undo) modifieddata.Add(nd);
      }
      var modifiedcopy = new HashSet<TNodeData>(modifieddata);

      IncrementalData? result = null;
      if (any)
      {
        if (result == null) result = CreateIncrementalData();
        result.SharedData = SharedData;
      }

      if (insertednodekeys.Count > 0)
      {
        if (result == null) result = CreateIncrementalData();
        // Undo reverses the meaning. Keys this transaction inserted are reported as removed, and
        // keys it removed (below) are reported as inserted.
        if (undo)
          result.RemovedNodeKeys = new List<TNodeKey>(insertednodekeys);
        else
          result.InsertedNodeKeys = new List<TNodeKey>(insertednodekeys);
      }
      if (modifiedcopy.Count > 0)
      {
        if (result == null) result = CreateIncrementalData();
        result.ModifiedNodeData = new List<TNodeData>(modifiedcopy);
      }
      if (removednodekeys.Count > 0)
      {
        if (result == null) result = CreateIncrementalData();
        if (undo)
          result.InsertedNodeKeys = new List<TNodeKey>(removednodekeys);
        else
          result.RemovedNodeKeys = new List<TNodeKey>(removednodekeys);
      }

      removednodekeys.Clear();
      insertednodekeys.Clear();
      return result;
    }

    private void ReadSharedModelData(IncrementalData obj)
    {
      // A null SharedData in the incoming data is ignored, so incremental JSON cannot clear the
      // shared data.
      if (obj.SharedData != null) this.SharedData = obj.SharedData;
    }

    private protected void MapDataToPartData(Transaction txn)
    {
      var map = this._NestedDataPartDataMap;
      void AddToMap(object data, Panel panel)
      {
        Part? part = panel.Part;
        if (part == null) return;
        object partdata = part.Data!;
        // A change to the part's own data is handled as top-level node data, so only nested data
        // such as item arrays and sub-objects is mapped.
        if (data == partdata) return;
        // mapping from any part or panel data to all the parts that it appears on
        map!.TryGetValue(data, out var modeldata);
        if (modeldata == null)
        {
          modeldata = new HashSet<object>();
          modeldata.Add(partdata);
          map[data] = modeldata;
        }
        else
        {
          modeldata.Add(partdata);  // might already be there
        }
      }
      // An existing map is reused as is. ToIncrementalData sets the field back to null after
      // writing.
      if (map == null)
      {
        map = new Dictionary<object, HashSet<object>>();
        foreach (var e in txn.Changes)
        {
          if (e.Diagram == null) continue;
          var chty = e.Change;
          if (chty == ChangeType.Property)
          {
            var obj = e.Object;
            if (obj is GraphObject go)
            {
              var panel = go.Panel;
              if (panel != null)
              {
                var data = panel.Data;
                if (data != null)
                {
                  AddToMap(data, panel);
                }
              }
            }
          }
          else if (chty == ChangeType.Insert || ChangeType.Remove == chty)
          {
            var obj = e.Object;
            if (obj is Panel panel)
            {
              var lst = panel.ItemList;
              if (lst != null)
              {
                // For Insert and Remove the panel's ItemList is the key, so a change to an item
                // array is traced back to the data of the part showing it.
                AddToMap(lst, panel);
              }
            }
          }
        }
        this._NestedDataPartDataMap = map;
      }
    }

    private HashSet<TNodeData> FindDataInNodeData(object? data)
    {
      var set = new HashSet<TNodeData>();
      for (int i = 0; i < NodeDataSource.Count(); i++)
      {
        var nodedata = NodeDataSource.ElementAt(i);
        RecurseData(data, nodedata, nodedata, set);
      }
      return set;
    }

    private protected bool RecurseData<T>(object? data, object? parent, T toplevel, HashSet<T> set)
    {
      // Strings are IEnumerable of char, so they are excluded first and treated as leaf values
      // rather than walked.
      if (parent == null || parent is string) return false;  // primitive type
      if (parent is IEnumerable ie)  // covers arrays as well as other IEnumerable objects
      {
        foreach (var item in ie)
        {
          // Returning true on the first hit stops the walk. Each top-level data is added to the
          // set at most once per call, and the rest of it is not searched.
          if (item == data) { set.Add(toplevel); return true; }
          if (RecurseData(data, item, toplevel, set)) return true;
        }
      }
      else if (parent is IEnumerator ue)  // searching consumes the enumerator
      {
        ue.Reset();
        while (ue.MoveNext())
        {
          var item = ue.Current;
          if (item == data) { set.Add(toplevel); return true; }
          if (RecurseData(data, item, toplevel, set)) return true;
        }
      }
      else if (!Util.IsSimpleType(parent))
      {
        // arbitrary .NET objects
        foreach (var prop in parent.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
          if (prop.CanRead)
          {
            var val = prop.GetValue(parent);
            // Matching uses object reference equality, so an equal but distinct value does not
            // count, and a boxed value type never matches.
            if (val == data) { set.Add(toplevel); return true; }
            if (RecurseData(data, val, toplevel, set)) return true;
          }
        }
      }
      return false;
    }

    private protected virtual void ReadIncrementalData(IncrementalData obj)
    {
      // The order is shared data, inserts, property updates, then removals. Inserts come first so
      // that modified data for newly inserted keys finds its target in the loop below.
      ReadSharedModelData(obj);

      var ikeycoll = obj.InsertedNodeKeys;
      var mdatacoll = obj.ModifiedNodeData;
      var mdatakeys = new Dictionary<TNodeKey, TNodeData>();

      // find or create modified data
      if (mdatacoll != null)
      {
        foreach (var ndata in mdatacoll)
        {
          var key = GetKeyForNodeData(ndata);
          mdatakeys[key] = ndata;
        }
      }

      if (ikeycoll != null)
      {
        foreach (var ikey in ikeycoll)
        {
          var idata = FindNodeDataForKey(ikey);
          if (idata == null)
          {
            if (mdatakeys.TryGetValue(ikey, out var mdata))
            {
              // The deserialized modified data itself becomes the model's instance. In the loop
              // below it then equals ndata, so copying its properties onto itself changes nothing
              // and raises no events.
              idata = mdata;
            }
            else
            {
              // An inserted key with no accompanying data gets an empty TNodeData carrying only
              // that key; this is why TNodeData needs new().
              idata = new TNodeData();
            }
            // The key is set before adding, so AddNodeData registers the data under the sent key
            // instead of generating a new one.
            SetKeyForNodeData(idata, ikey);
            AddNodeData(idata);
          }
        }
      }

      if (mdatacoll != null)
      {
        foreach (var mdata in mdatacoll)
        {
          var mkey = GetKeyForNodeData(mdata);
          var ndata = FindNodeDataForKey(mkey);
          if (ndata != null)
          {
            var props = mdata.GetType().GetProperties();
            for (int i = 0; i < props.Length; i++)
            {
              PropertyInfo prop = props[i];
              // The key is used only to match the data and is never copied. The property named by
              // NodeIsGroupProperty is never copied either.
              if (!(prop.Name == this.NodeKeyProperty))
              {
                if (!(this is IGroupModel && prop.Name == ((IGroupModel)this).NodeIsGroupProperty))
                {
                  // Set routes each value through the model, so changes are recorded for undo and
                  // raise ChangedEvents. The category property goes through SetCategoryForNodeData
                  // there.
                  Set(ndata, prop.Name, prop.GetValue(mdata, null));
                }
              }
            }
            // This is an overridable hook, so derived models can copy further known properties
            // after the plain ones.
            SetKnownNodeDataProperties(mdata, ndata);
          }
        }
      }

      // Removals run last. When called from ApplyIncrementalJson they are in the same transaction
      // as the rest.
      ICollection<TNodeKey>? rkeycoll = obj.RemovedNodeKeys;
      if (rkeycoll != null)
      {
        foreach (var rkey in rkeycoll)
        {
          var ndata = FindNodeDataForKey(rkey);
          if (ndata != null)
          {
            RemoveNodeData(ndata);
          }
        }
      }
    }

    /// <summary>
    /// This produces a JSON string representing data that has changed within a transaction.
    /// </summary>
    /// <returns>a JSON string, or null if the ChangedEvent is not a finished transaction</returns>
    public string? ToIncrementalJson(ChangedEvent e)
    {
      if (e.Change != ChangeType.Transaction) Trace.ArgumentError("e", "Model.ToIncrementalJson argument is not a Transaction ChangedEvent:" + e.ToString());
      var val = e.Object;
      if (!e.IsTransactionFinished || !(val is Transaction)) return null;
      // A transaction with no changes still yields a serialized object with null members, rather
      // than the JSON literal null.
      IncrementalData obj = this.ToIncrementalData(e) ?? CreateIncrementalData();
      var opts = _JsonSerializerOptions;
      // The runtime type is used, so a derived IncrementalData returned by an overridden
      // CreateIncrementalData writes its extra members too.
      return JsonSerializer.Serialize(obj, obj.GetType(), opts);
    }

    /// <summary>
    /// This produces a string with a JSON-format representation of this model.
    /// </summary>
    /// <returns>a string in JSON format</returns>
    public string ToJson()
    {
      var opts = _ModelJsonSerializerOptions;
      return JsonSerializer.Serialize(this, GetType(), opts);
    }

    /// <summary>
    /// This modifies the state of this model by incorporating the changes described by a string with a JSON-format representation
    /// like that created by <see cref="ToIncrementalJson"/>;
    /// this does it within a single "applyIncrementalJson" transaction.
    /// </summary>
    /// <param name="s"></param>
    public virtual void ApplyIncrementalJson(string s)
    {
      var idata = DeserializeIncrementalJson<IncrementalData>(s);
      // All changes go into one transaction, so a single undo reverts the whole application.
      StartTransaction("applyIncrementalJson");
      ReadIncrementalData(idata);
      CommitTransaction("applyIncrementalJson");
    }

    private protected T DeserializeIncrementalJson<T>(string s) where T : IncrementalData
    {
      var opts = _JsonSerializerOptions;
      return JsonSerializer.Deserialize<T>(s, opts)!;
    }

    /// <summary>
    /// Return a new model from a JSON-format string
    /// such as that generated by <see cref="ToJson()"/>.
    /// </summary>
    /// <param name="s"></param>
    /// <returns></returns>
    public static T FromJson<T>(string s) where T : Model<TNodeData, TNodeKey, TSharedData>, new()
    {
      // Whole models use the options with the model converters. Incremental JSON and data copies
      // use the base options without them.
      var opts = Model<TNodeData, TNodeKey, TSharedData>._ModelJsonSerializerOptions;
      return JsonSerializer.Deserialize<T>(s, opts)!;
    }

    /// <summary>
    /// Optional JSON-settable property for specifying a name for this model.
    /// </summary>
    /// <value>A string defaulting to the empty string, "".</value>
    /// <remarks>
    /// This is mostly just for debugging.
    /// </remarks>
    public string Name
    {
      get { return _Name; }
      set
      {
        var old = _Name;
        // A null value is ignored, so Name is never null.
        if (old != value && value != null)
        {
          _Name = value;
          RaiseChanged("Name", old, value);
        }
      }
    }

    /// <summary>
    /// JSON-settable property for showing the format of the data of this model.
    /// </summary>
    /// <value>A string defaulting to the empty string, "".</value>
    public string DataFormat
    {
      get { return _DataFormat; }
      set
      {
        var old = _DataFormat;
        if (old != value && value != null)
        {
          _DataFormat = value;
          RaiseChanged("DataFormat", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether this model is read-only.
    /// It is set to true automatically when the node data collection is not a modifiable collection.
    /// </summary>
    public bool IsReadOnly
    {
      get { return _IsReadOnly; }
      set
      {
        var old = _IsReadOnly;
        if (old != value)
        {
          _IsReadOnly = value;
          RaiseChanged("IsReadOnly", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets whether <see cref="CopyNodeData"/> keeps the key of the copied node data.
    /// </summary>
    /// <value>
    /// When this is false (which is the default), the key of a copy made without a <see cref="CopyNodeDataFunction"/>
    /// is reset to the default value, so that a unique key is assigned when the copy is added to a model.
    /// </value>
    public bool CopiesKey
    {
      get { return _CopiesKey; }
      set
      {
        var old = _CopiesKey;
        if (old != value)
        {
          _CopiesKey = value;
          RaiseChanged("CopiesKey", old, value);
        }
      }
    }

    /// <summary>
    /// Gets or sets an object holding data that applies to the model as a whole.
    /// Setting it also updates the bindings that depend on it.
    /// </summary>
    public TSharedData SharedData
    {
      get { return _SharedData; }
      set
      {
        var old = _SharedData;
        _SharedData = value;
        RaiseChanged("SharedData", old, value);

        // Unlike the other setters, this one raises an event and refreshes bindings on every set,
        // even when the value is unchanged.
        UpdateTargetBindings(value);  // bindings to the shared data need to be re-evaluated
      }
    }
    object? IModel.SharedData
    {
      get { return SharedData; }
      set { SharedData = (TSharedData)value!; }
    }

    private bool _IsReadOnly = false;
    private bool _CopiesKey = false;
    private string _Name = "";
    private string _DataFormat = ""; // no particular data format

    /// <summary>
    /// Holds <see cref="SharedData"/>.
    /// </summary>
    private TSharedData _SharedData;

    private EventHandler<ChangedEvent>? _ChangedEvent;

    /// <summary>
    /// Add a listener for ChangedEvents that modify this Model and the data that it holds.
    /// </summary>
    public event EventHandler<ChangedEvent>? Changed
    {
      add => _ChangedEvent += value;
      remove => _ChangedEvent -= value;
    }

    internal void CallChangedListeners(ChangedEvent e)
    {
      // The UndoManager records the event before outside listeners see it. With SkipsUndoManager
      // set, listeners still get the event but nothing is recorded.
      if (!SkipsUndoManager)
      {
        UndoManager.HandleChanged(e);
      }
      _ChangedEvent?.Invoke(this, e);
    }
    void IInternalModel.CallChangedListeners(ChangedEvent e)
    {
      CallChangedListeners(e);
    }

    /// <summary>
    /// Raise a ChangedEvent about some property of our Model.
    /// Some other object, presumably a Diagram, will listen for these events, record them in an UndoManager, and call <see cref="ChangeState"/>
    /// </summary>
    /// <param name="change">must be a kind of ChangedEvent, such as <see cref="ChangeType.Property"/>, <see cref="ChangeType.Insert"/>, or <see cref="ChangeType.Remove"/></param>
    /// <param name="propertyname"></param>
    /// <param name="obj"></param>
    /// <param name="oldval"></param>
    /// <param name="newval"></param>
    /// <param name="oldparam">used for Insert and Remove with <paramref name="obj"/> an IList, this is the index</param>
    /// <param name="newparam">used for Insert and Remove with <paramref name="obj"/> an IList, this is the index</param>
    public void RaiseChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval,
        object? oldparam = null, object? newparam = null)
    {
      RaiseModelChangedEvent(ModelChangeType.None, change, propertyname, obj, oldval, newval, oldparam, newparam);
    }

    /// <summary>
    /// Raise a "Property" ChangedEvent for our Model.
    /// </summary>
    /// <param name="propertyname"></param>
    /// <param name="oldval"></param>
    /// <param name="newval"></param>
    /// <param name="oldparam"></param>
    /// <param name="newparam"></param>
    private protected void RaiseChanged(string propertyname, object oldval, object newval, object? oldparam = null,
        object? newparam = null)
    {
      RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Property, propertyname, this, oldval, newval, oldparam, newparam);
    }

    /// <summary>
    /// Raise a ChangedEvent about some property of some node data in our Model.
    /// Some other object, presumably a Diagram, will listen for these events, record them in an UndoManager, and call <see cref="ChangeState"/>
    /// </summary>
    /// <param name="data">must be a TNodeData within this model</param>
    /// <param name="propertyname"></param>
    /// <param name="oldval"></param>
    /// <param name="newval"></param>
    /// <param name="oldparam"></param>
    /// <param name="newparam"></param>
    public void RaiseDataChanged(object data, string propertyname, object oldval, object newval,
        object? oldparam = null, object? newparam = null)
    {
      RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Property, propertyname, data, oldval, newval, oldparam, newparam);
    }

    // modelchangetype should be None for most property changes,
    // or NodeKey or NodeDataSource etc for major changes
    private protected void RaiseModelChangedEvent(ModelChangeType modelchange,
          ChangeType change, string propertyname,
          object obj, object? oldval, object? newval,
          object? oldparam = null, object? newparam = null)
    {
      var e = new ChangedEvent()
      {
        Model = this,
        Change = change,
        ModelChange = modelchange,
        PropertyName = propertyname,
        Object = obj,
        OldValue = oldval,
        OldParam = oldparam,
        NewValue = newval,
        NewParam = newparam
      };
      CallChangedListeners(e);
    }

    private bool _SkipsUndoManager = false;

    /// <summary>
    /// Gets or sets the UndoManager that manages changes to this data model.
    /// </summary>
    /// <value>By default the UndoManager is an instance of <see cref="UndoManager"/>.</value>
    [JsonIgnore]
    public UndoManager UndoManager
    {
      get
      {
        return _UndoManager;
      }
      set
      {
        var old = _UndoManager;
        if (old != value)
        {
          // This unregisters from the old manager and registers with the new one. The field starts
          // null, so the constructor's first assignment only registers.
          old?.RemoveModel(this);
          _UndoManager = value;
          value?.AddModel(this);
        }
      }
    }
    private UndoManager _UndoManager;

    [JsonIgnore]
    public bool SkipsUndoManager { get { return _SkipsUndoManager; } set { _SkipsUndoManager = value; } }

    /// <summary>
    /// This is called by <see cref="UndoManager"/> and/or <see cref="Diagram"/> objects when
    /// performing ChangedEvent objects and undoing them, too.
    /// </summary>
    /// <param name="e"></param>
    /// <param name="undo"></param>
    internal virtual void ChangeState(ChangedEvent e, bool undo)
    {
      if (e == null) return;  // shouldn't happen
      if (e.Model != this)
      {
        // not a change to this model
        return;
      }

      if (e.Change == ChangeType.Property)
      {
        var obj = e.Object;
        var name = e.PropertyName!;
        var val = e.GetValue(undo);

        // The key map is updated before the property is set. ContainsNodeData still finds the data
        // under its current key at this point, and would not once the new key was assigned. Undo
        // and redo both pass through here, so the old key is whichever value is not being applied.
        var data = obj as TNodeData;  // special handling updates _MapKeyNodeData
        if (data != null && name == NodeKeyProperty && ContainsNodeData(data))
        {
          var tkey = (TNodeKey)val!;
          var oldkey = (TNodeKey)e.GetValue(!undo)!;
          if (oldkey != null) _MapKeyNodeData.Remove(oldkey);
          if (tkey != null) _MapKeyNodeData[tkey] = data;
        }

        ModelHelper.SafePropertySet(obj!, name, val);  // modify the state of the model
      }
      else if (e.Change == ChangeType.Insert)
      {
        var idx = (int)e.NewParam!;
        if (e.ModelChange == ModelChangeType.NodeDataSource)
        {
          var nodedata = (TNodeData)e.NewValue!;
          // int.MinValue marks an event whose data never entered the collection, because it was
          // read-only or addtoarray was false. Undo and redo then touch neither the collection nor
          // the key map.
          if (idx != int.MinValue)  // means a request to add nodedata to array
          {
            var dkey = GetKeyForNodeData(nodedata);
            if (undo)
            {
              if (_NodeDataSource.Contains(nodedata) &&
                      _NodeDataSource is ICollection<TNodeData> nx && !nx.IsReadOnly)
              {
                nx.Remove(nodedata);
              }
              else
              {
                Trace.Warn("Node data could not be removed from NodeDataSource collection.");
              }
              if (!dkey.IsDefault())
              {
                _MapKeyNodeData.Remove(dkey);
              }
            }
            else
            {
              if (!_NodeDataSource.Contains(nodedata) &&
                      _NodeDataSource is ICollection<TNodeData> nx && !nx.IsReadOnly)
              {
                nx.Add(nodedata);
              }
              else
              {
                Trace.Warn("Node data could not be added to NodeDataSource collection.");
              }
              if (!dkey.IsDefault())
              {
                _MapKeyNodeData[dkey] = nodedata;
              }
            }
          }
        }
        else if (e.ModelChange == ModelChangeType.None)
        {
          var obj = e.Object;
          // Otherwise PropertyName names a property of Object that holds the list.
          if (obj != null && !(obj is IList) && e.PropertyName != null)
          {
            obj = ModelHelper.SafePropertyValue(e.Object!, e.PropertyName);
          }
          if (obj is IList list)
          {
            if (undo)
            {
              // Undo relies on the list being back in its post-insert state, which holds when
              // events are undone in reverse order.
              list.RemoveAt(idx);
            }
            else
            {
              list.Insert(idx, e.NewValue);
            }
          }
        }
        else
        {
          Trace.Error("unknown ChangeType.Insert modelChange: " + e.ToString());
        }
      }
      else if (e.Change == ChangeType.Remove)
      {
        var idx = (int)e.OldParam!;
        if (e.ModelChange == ModelChangeType.NodeDataSource)
        {
          var nodedata = (TNodeData)e.OldValue!;
          if (idx != int.MinValue)  // means a request to remove nodedata from array
          {
            var dkey = GetKeyForNodeData(nodedata);
            if (undo)
            {
              if (!_NodeDataSource.Contains(nodedata) &&
                      _NodeDataSource is ICollection<TNodeData> nx && !nx.IsReadOnly)
              {
                nx.Add(nodedata);
              }
              else
              {
                Trace.Warn("Node data could not be added to NodeDataSource collection.");
              }
              if (!dkey.IsDefault())
              {
                _MapKeyNodeData[dkey] = nodedata;
              }
            }
            else
            {
              if (_NodeDataSource.Contains(nodedata) &&
                      _NodeDataSource is ICollection<TNodeData> nx && !nx.IsReadOnly)
              {
                nx.Remove(nodedata);
              }
              else
              {
                Trace.Warn("Node data could not be removed from NodeDataSource collection.");
              }
              if (!dkey.IsDefault())
              {
                _MapKeyNodeData.Remove(dkey);
              }
            }
          }
        }
        else if (e.ModelChange == ModelChangeType.None)
        {
          var obj = e.Object;
          if (obj != null && !(obj is IList) && e.PropertyName != null)
          {
            obj = ModelHelper.SafePropertyValue(e.Object!, e.PropertyName);
          }
          if (obj is IList list)
          {
            if (undo)
            {
              list.Insert(idx, e.OldValue);
            }
            else
            {
              list.RemoveAt(idx);
            }
          }
        }
        else
        {
          Trace.Error("unknown ChangeType.Remove modelChange: " + e.ToString());
        }
      }
      else if (e.Change != ChangeType.Transaction)
      {
        Trace.Error("unknown ChangedEvent: " + e.ToString());
      }
    }
    void IInternalModel.ChangeState(ChangedEvent e, bool undo) { ChangeState(e, undo); }

    /// <summary>
    /// This goes through <see cref="UndoManager"/> <see cref="UndoManager.StartTransaction"/>.
    /// Be sure to call either <see cref="CommitTransaction"/> or <see cref="RollbackTransaction"/> after calling this.
    /// </summary>
    /// <param name="tname">a simple name describing the transaction, perhaps displayed to the user in a localized language</param>
    /// <returns></returns>
    public bool StartTransaction(string? tname = null)
    {
      return this.UndoManager.StartTransaction(tname);
    }
    /// <summary>
    /// This goes through <see cref="UndoManager"/> <see cref="UndoManager.CommitTransaction"/>.
    /// </summary>
    /// <param name="tname">a simple name describing the transaction, perhaps displayed to the user in a localized language</param>
    /// <returns></returns>
    public bool CommitTransaction(string? tname = null)
    {
      return this.UndoManager.CommitTransaction(tname);
    }
    /// <summary>
    /// This goes through <see cref="UndoManager"/> <see cref="UndoManager.RollbackTransaction"/>.
    /// </summary>
    /// <returns></returns>
    public bool RollbackTransaction()
    {
      return this.UndoManager.RollbackTransaction();
    }

    /// <summary>
    /// Make one or more related changes to the model in a transaction.
    /// The transaction is rolled back if the function throws.
    /// </summary>
    /// <param name="func">the function to be executed, after a call to <see cref="StartTransaction(string)"/></param>
    /// <param name="tname">an optional name for the transaction; defaults to the empty string, "";
    /// when null, the changes are not recorded by the <see cref="UndoManager"/></param>
    public void Commit(Action<Model<TNodeData, TNodeKey, TSharedData>> func, string? tname = "")
    {
      string? name = tname;
      bool old = SkipsUndoManager;
      // A null name turns off undo recording for the duration of func. The previous flag is
      // restored in finally, even when func throws.
      if (name == null) { SkipsUndoManager = true; name = ""; }
      this.UndoManager.StartTransaction(name);
      bool success = false;
      try
      {
        func(this);
        success = true;
      }
      finally
      {
        if (success)
        {
          this.UndoManager.CommitTransaction(name);
        }
        else
        {
          // On an exception the transaction is rolled back and the exception still propagates to
          // the caller.
          this.UndoManager.RollbackTransaction();
        }
        SkipsUndoManager = old;
      }
    }

    /// <summary>
    /// Action is contravariant, so an Action&lt;IModel&gt; is accepted where an Action of this
    /// Model type is expected.
    /// </summary>
    void IModel.Commit(Action<IModel> func, string? tname) { Commit(func, tname); }

    /// <summary>
    /// For internal use only:
    /// This sets up a notification to tell target binding expressions that their source data has changed,
    /// so that the bindings in the Diagram will compute new values for properties of parts and links and the Diagram itself.
    /// </summary>
    /// <param name="data">the data object that changed</param>
    /// <param name="srcpropname">the property name of the data object that changed;
    /// if not supplied, the binding will assume that the whole data has been updated</param>
    public void UpdateTargetBindings(object? data, string? srcpropname = "")
    {
      // SourceChanged is raised with ChangeType.Transaction, so ChangeState ignores it; it only
      // notifies listeners.
      RaiseModelChangedEvent(ModelChangeType.SourceChanged, ChangeType.Transaction, srcpropname!, data!, null, null, null, null);
    }

    // NodeData accessors --------------------------------------------------

    /// <summary>
    /// This holds the string name of the property whose value should be used as the unique key for the node data.
    /// </summary>
    /// <value>A string defaulting to "Key".</value>
    /// <remarks>
    /// This should only be set when the model holds no node data.
    /// </remarks>
    public string NodeKeyProperty
    {
      get { return _NodeKeyProperty; }
      set
      {
        var old = _NodeKeyProperty;
        if (old != value)
        {
          if (value == "")
          {
            Trace.ArgumentError("value", "Model.NodeKeyProperty may not be the empty string");
          }
          // Keys of existing data were read through the old property, so changing it now would
          // leave the key map out of step with the data.
          if (_MapKeyNodeData.Count > 0)
          {
            Trace.Error("Cannot set Model.NodeKeyProperty when there is existing node data");
          }
          _NodeKeyProperty = value;
          // This is null when TNodeData has no public property of that name.
          _NodeKeyPropertyInfo = typeof(TNodeData).GetProperty(value);
          RaiseChanged("NodeKeyProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This method takes a node data and finds the key that corresponds to it.
    /// </summary>
    /// <param name="nodedata">a node data object</param>
    /// <returns>the value that it finds for the <see cref="NodeKeyProperty"/> property for the data, or the default value</returns>
    public TNodeKey? GetKeyForNodeData(TNodeData nodedata)
    {
      if (nodedata == null) return default;
      var prop = _NodeKeyProperty;
      if (prop == "") return default;
      return (TNodeKey)ModelHelper.SafePropertyValue(nodedata, prop, _NodeKeyPropertyInfo)!;
    }
    object? IModel.GetKeyForNodeData(object? nodedata) { return GetKeyForNodeData((TNodeData)nodedata!); }

    /// <summary>
    /// This method takes a node data and a key value and sets the property whose name is in <see cref="NodeKeyProperty"/>
    /// to be the given key value.
    /// When the node data is in this model, the key is only changed if no other node data has the new key,
    /// and the lookup from key to node data is updated.
    /// </summary>
    /// <param name="nodedata">a node data object</param>
    /// <param name="key">the <see cref="NodeKeyProperty"/> value to be set on the node data object, typically from a saved model</param>
    public void SetKeyForNodeData(TNodeData nodedata, TNodeKey key)
    {
      if (key.IsDefault()) Trace.ArgumentError("key", "Model.SetKeyForNodeData: key must not be the default value");
      if (nodedata is null) return;
      var prop = _NodeKeyProperty;
      if (prop == "") return;
      // Data not in this model just gets the value: no key-map update, no event and no undo
      // record.
      if (!ContainsNodeData(nodedata))
      {
        ModelHelper.SafePropertySet(nodedata, prop, _NodeKeyPropertyInfo, key);
      }
      else
      {
        var oldkey = (TNodeKey?)ModelHelper.SafePropertyValue(nodedata, prop, _NodeKeyPropertyInfo)!;
        if (!EqualityComparer<TNodeKey>.Default.Equals(oldkey, key))
        {
          // If another node data already has the key, nothing changes and no error is reported.
          if (FindNodeDataForKey(key) != null) return;
          ModelHelper.SafePropertySet(nodedata, prop, _NodeKeyPropertyInfo, key);
          // The order is: set the value, move the map entry, raise the NodeKey event with old and
          // new key so undo can restore it, refresh bindings, and finally carry delayed references
          // over to the new key.
          if (oldkey != null) _MapKeyNodeData.Remove(oldkey);
          _MapKeyNodeData[key] = nodedata;
          RaiseModelChangedEvent(ModelChangeType.NodeKey, ChangeType.Property, prop, nodedata, oldkey, key);
          if (prop != null)
          {
            UpdateTargetBindings(nodedata, prop);
          }

          ReplaceAllKeyReferences(oldkey!, key);
        }
      }
    }
    void IModel.SetKeyForNodeData(object? nodedata, object key) { SetKeyForNodeData((TNodeData)nodedata!, (TNodeKey)key); }

    /// <summary>
    /// This gets called by <see cref="MakeNodeDataKeyUnique"/> when the current key value is missing or
    /// used by another node data of the same Model.
    /// </summary>
    private Func<Model<TNodeData, TNodeKey, TSharedData>, TNodeData, TNodeKey>? _MakeUniqueKeyFunction = null;

    [JsonIgnore]
    public Func<Model<TNodeData, TNodeKey, TSharedData>, TNodeData, TNodeKey>? MakeUniqueKeyFunction
    {
      get { return _MakeUniqueKeyFunction; }
      set
      {
        var old = _MakeUniqueKeyFunction;
        if (old != value)
        {
          _MakeUniqueKeyFunction = value;
          RaiseChanged("MakeUniqueKeyFunction", old, value);
        }
      }
    }

    /// <summary>
    /// This determines whether a given node data object is in the collection of node data objects called
    /// <see cref="NodeDataSource"/>.
    /// </summary>
    /// <param name="nodedata">an instance of TNodeData</param>
    /// <returns>true when it is in the model as node data</returns>
    /// <remarks>
    /// This depends upon the value of the property whose name is <see cref="NodeKeyProperty"/>,
    /// by looking up the key value found for the given node data.
    /// </remarks>
    public bool ContainsNodeData(TNodeData nodedata)
    {
      if (nodedata == null) return false;
      var key = GetKeyForNodeData(nodedata);
      if (key == null) return false;
      _MapKeyNodeData.TryGetValue(key, out var found);
      // This tests identity, not key equality: another object with the same key value is not
      // contained.
      return found == nodedata;
    }
    bool IModel.ContainsNodeData(object? nodedata) { return ContainsNodeData(nodedata as TNodeData); }

    /// <summary>
    /// This returns the node data associated with the given key.
    /// </summary>
    /// <param name="key">the value type depends on TNodeKey, intended to correspond to the property whose name is <see cref="NodeKeyProperty"/></param>
    /// <returns>the node data in the model that has that key value, or null if no data has that key</returns>
    public TNodeData? FindNodeDataForKey(TNodeKey key)
    {
      // Default keys are never entered in the map, so they always miss.
      if (key.IsDefault()) return null;
      _MapKeyNodeData.TryGetValue(key, out var found);
      return found;
    }

    object? IModel.FindNodeDataForKey(object? key)
    {
      if (key == null) return null;
      return FindNodeDataForKey((TNodeKey)key);
    }

    /// <summary>
    /// Gets or sets the collection of node data for this model.
    /// </summary>
    /// <value>This should be an <see cref="IList"/> and could be an <see cref="System.Collections.ObjectModel.ObservableCollection{T}"/>.</value>
    public IEnumerable<TNodeData> NodeDataSource
    {
      get { return _NodeDataSource; }
      set
      {
        // A null value or the same instance is ignored. Reassigning a collection after editing it
        // in place does not rebuild the key map.
        var old = _NodeDataSource;
        // don't do anything if the value is null, or if the NodeDataSource is being set as the same data.
        if (old != value && value != null)
        {
          // make sure all node data have unique keys;
          // so first clear our mapping from keys to node data
          _MapKeyNodeData.Clear();

          // also reset any forward references that might have existed in node data or link data
          UnresolveAllReferencesToNodeData();

          int ncount = value.Count();

          _NodeDataSource = value;

          // force key uniqueness
          // and establish the mapping from key to node data
          var moved = new List<TNodeData>();
          // In the first pass, the first data with a given key keeps it. Later duplicates and data
          // with a default key are set aside. For example, with keys 1, 1 and default, the first
          // is mapped and the other two get new keys in the second pass.
          for (int i = 0; i < ncount; i++)
          {
            var nd = value.ElementAt(i);
            TNodeKey key = GetKeyForNodeData(nd)!;
            if (key.IsDefault())
            {
              moved.Add(nd);
            }
            else
            {
              _MapKeyNodeData.TryGetValue(key, out var v);
              if (v != null)
              {
                moved.Add(nd);
              }
              else
              {
                // don't need to call AddNodeData or DoAddNodeData if we are explicitly setting the NodeDataSource with unique keys
                _MapKeyNodeData[key] = nd;
              }
            }
          }
          // The second pass runs after all kept keys are mapped, so generated keys cannot collide
          // with any of them.
          foreach (TNodeData nd in moved)
          {
            MakeNodeDataKeyUnique(nd);
            TNodeKey key = GetKeyForNodeData(nd)!;
            if (!key.IsDefault())
            {
              _MapKeyNodeData[key] = nd;
            }
          }

          RaiseModelChangedEvent(ModelChangeType.NodeDataSource, ChangeType.Property, "NodeDataSource", this, old, value);

          // resolve forward references among node data
          for (int i = 0; i < ncount; i++)
          {
            // References are resolved only after every key is unique and mapped, so forward
            // references among the new data can be found.
            var nd = value.ElementAt(i);
            ResolveReferencesToNodeData(nd);
            ResolveReferencesInNodeData(nd);
          }

          // check that we can modify the node data; if not, the model is readonly
          var ilist = value as ICollection<TNodeData>;
          // This setter only ever sets IsReadOnly to true, never back to false.
          if (ilist == null || ilist.IsReadOnly)
          {
            IsReadOnly = true;
          }
        }
      }
    }
    IEnumerable<object> IModel.NodeDataSource
    {
      get { return NodeDataSource; }
      set { NodeDataSource = (IEnumerable<TNodeData>)value; }
    }

    /// <summary>
    /// This is normally called by the model itself when new node data is added, but predefined data may need
    /// to call it.
    /// It makes sure that the key of the node data is unique among the node data of this model,
    /// using <see cref="MakeUniqueKeyFunction"/> if it is set.
    /// </summary>
    /// <param name="nodedata">a node data object</param>
    public void MakeNodeDataKeyUnique(TNodeData nodedata)
    {
      if (nodedata == null) return;
      var prop = _NodeKeyProperty;
      if (prop == "") return;
      var key = GetKeyForNodeData(nodedata);
      if (!key.IsDefault() && !_MapKeyNodeData.ContainsKey(key))
      {
        // current key is fine
        return;
      }
      var fn = _MakeUniqueKeyFunction;
      if (fn != null)
      {
        key = fn(this, nodedata);  // find a new key, any way that is desired
        // The function's result is taken only if it is non-default and unused. Otherwise the
        // built-in generator starts from that result.
        if (!key.IsDefault() && !_MapKeyNodeData.ContainsKey(key))
        {
          ModelHelper.SafePropertySet(nodedata, prop, _NodeKeyPropertyInfo, key);  // set the attribute with this new key
          return;
        }
      }
      if (!ModelHelper.MakeKeyUnique(key!, prop, nodedata, _MapKeyNodeData, 2))
      {
        Trace.Error("Model.MakeNodeDataKeyUnique could not automatically generate a key: " + key);
      }
    }

    /// <summary>
    /// This adds a node data to this model, unless it is already in this model.
    /// </summary>
    /// <param name="nodedata">a not-null node data object</param>
    public void AddNodeData(TNodeData nodedata)
    {
      if (nodedata is null) return;
      if (!ContainsNodeData(nodedata))
      {
        DoAddNodeData(nodedata, true);
      }
    }
    void IModel.AddNodeData(object nodedata) { AddNodeData((TNodeData)nodedata); }

    /// <summary>
    /// This adds a collection of node data to this model.
    /// </summary>
    /// <param name="coll"></param>
    public void AddNodeData(IEnumerable<TNodeData> coll)
    {
      foreach (var d in coll)
      {
        AddNodeData(d);
      }
    }

    /// <summary>
    /// This adds the node data with a unique key, raises a ChangedEvent to signify the node data was added,
    /// and resolves references to and in the node data.
    /// It should not normally be called by application code.
    /// This is called by the <see cref="AddNodeData(TNodeData)"/> method.
    /// </summary>
    /// <param name="nodedata">a not-null node data object</param>
    /// <param name="addtoarray">whether to add to the underlying array or not</param>
    internal void DoAddNodeData(TNodeData nodedata, bool addtoarray)
    {
      var key = GetKeyForNodeData(nodedata);
      if (key.IsDefault())
      {
        // make sure there is a unique key
        MakeNodeDataKeyUnique(nodedata);
        key = GetKeyForNodeData(nodedata)!;
      }
      else
      {
        // there is a key -- but is the node data already registered with that key?
        TNodeData? ndata;
        if (_MapKeyNodeData.TryGetValue(key, out ndata))
        {
          // If this same object is already registered under its key, the call does nothing: no
          // event and no collection change.
          if (ndata == nodedata)
            return;  // that prevents the same node data by the same key from being added twice

          // something else is already using that key, so generate a new, unique one
          MakeNodeDataKeyUnique(nodedata);
          key = GetKeyForNodeData(nodedata)!;
        }
      }
      if (key.IsDefault())
      {
        // no unique key was available, so give up on adding the new data
        Trace.Error("Model.MakeNodeDataKeyUnique failed on " + nodedata + ".  Data not added to Model.");
        return;
      }
      // The key is registered even if the collection cannot take the data; the event then carries
      // int.MinValue.
      _MapKeyNodeData[key] = nodedata;

      int newidx = int.MinValue;
      if (addtoarray)
      {
        if (_NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly)
        {
          coll.Add(nodedata);
          // This is only a marker that the data went into the collection. ChangeState compares it
          // with int.MinValue and never uses it as a position.
          newidx = 1;
        }
        else
        {
          Trace.Warn("Node data could not be added to NodeDataSource collection.");
        }
      }

      // The event follows the map and collection update. References are resolved only after
      // listeners have seen the insert.
      RaiseModelChangedEvent(ModelChangeType.NodeDataSource, ChangeType.Insert, "NodeDataSource", this, null, nodedata, null, newidx);

      ResolveReferencesToNodeData(nodedata);
      ResolveReferencesInNodeData(nodedata);
    }
    void IInternalModel.DoAddNodeData(object nodedata, bool addtoarray) { DoAddNodeData((TNodeData)nodedata, addtoarray); }

    /// <summary>
    /// This removes a node data from the model's collection of data.
    /// </summary>
    /// <remarks>
    /// Note that this does not remove any links to this node data.
    /// </remarks>
    /// <param name="nodedata">a not-null node data object</param>
    public void RemoveNodeData(TNodeData nodedata)
    {
      if (nodedata is null) return;
      DoRemoveNodeData(nodedata, true);
    }
    void IModel.RemoveNodeData(object nodedata) { RemoveNodeData((TNodeData)nodedata); }

    /// <summary>
    /// This removes every node data in a collection of node data from the model.
    /// </summary>
    /// <param name="coll">a non-null collection/enumeration of node data objects that are to be removed from the model.</param>
    public void RemoveNodeData(IEnumerable<TNodeData> coll)
    {
      foreach (var d in coll)
      {
        RemoveNodeData(d);
      }
    }

    /// <summary>
    /// This removes the node data, raises a ChangedEvent to signify the node data was removed,
    /// and unresolves references in the node data.
    /// It should not normally be called by application code.
    /// This is called by the <see cref="RemoveNodeData(TNodeData)"/> method.
    /// </summary>
    /// <param name="nodedata">a not-null node data object</param>
    /// <param name="removefromarray">whether to remove from the underlying array or not</param>
    internal void DoRemoveNodeData(TNodeData nodedata, bool removefromarray)
    {
      var key = GetKeyForNodeData(nodedata);
      if (!key.IsDefault())
      {
        _MapKeyNodeData.Remove(key);
      }

      int newidx = int.MinValue;
      if (removefromarray)
      {
        if (_NodeDataSource is ICollection<TNodeData> coll && !coll.IsReadOnly)
        {
          if (!coll.Remove(nodedata))
          {
            return;  // wasn't there to be removed
          }
          // As in DoAddNodeData, 1 only marks that the collection changed; it is not the removed
          // position.
          newidx = 1;
        }
        else
        {
          // For a read-only collection that holds the data, the removal is still announced with
          // int.MinValue and references are unresolved, though the collection keeps the object.
          if (!_NodeDataSource.Contains(nodedata)) return;
          Trace.Warn("Node data could not be removed from NodeDataSource collection.");
        }
      }

      RaiseModelChangedEvent(ModelChangeType.NodeDataSource, ChangeType.Remove, "NodeDataSource", this, nodedata, null, newidx, null);

      UnresolveReferencesInNodeData(nodedata);
    }
    void IInternalModel.DoRemoveNodeData(object nodedata, bool removefromarray) { DoRemoveNodeData((TNodeData)nodedata, removefromarray); }

    /// <summary>
    /// This modifies the current model to look like the given collection of node data.
    /// </summary>
    /// <remarks>
    /// Node data are matched by key: existing node data get the property values of the new data,
    /// new keys cause clones of the new data to be added, and node data whose keys are no longer present are removed.
    /// Adding new data requires that TNodeData implements <see cref="System.ICloneable"/>.
    /// </remarks>
    /// <param name="coll"></param>
    public void MergeNodeData(IEnumerable<TNodeData> coll)
    {
      if (coll == NodeDataSource) return;
      if (coll != null)
      {
        // remember the current keys ready for later
        var oldkeycoll = _OldMergeKeys;
        oldkeycoll.Clear();  // for reuse
        // The keys are snapshotted before any change, because the adds below put new keys into the
        // map.
        oldkeycoll.UnionWith(_MapKeyNodeData.Keys);
        var updatedkeycoll = _NewMergeKeys;
        updatedkeycoll.Clear();  // for reuse
        foreach (TNodeData nd in coll)
        {
          var key = GetKeyForNodeData(nd);
          if (!key.IsDefault())
          {
            updatedkeycoll.Add(key);
            var og = FindNodeDataForKey(key);
            // When the incoming object is already the model's instance, there is nothing to copy.
            if (og != nd)
            {
              if (og != null)
              {
                // AssignAllDataProperties skips the key here because og is in the model. The
                // category is then set through the model, so a NodeCategory event is raised.
                AssignAllDataProperties(og, nd);
                SetKnownNodeDataProperties(nd, og);
              }
              else
              {
                // add a clone of nd to the model as a node data
                if (nd is System.ICloneable cloner)
                {
                  var ogdata = (TNodeData)cloner.Clone();
                  // The clone keeps nd's key. Setting it again on data not yet in the model just
                  // assigns it, so AddNodeData tries that key first.
                  SetKeyForNodeData(ogdata, key);
                  AddNodeData(ogdata);
                }
                else
                {
                  Trace.Error("Cannot merge new key when TNodeData is not ICloneable.");
                }
              }
            }
          }
          else
          {
            // the added node data gets a unique key
            if (nd is System.ICloneable cloner)
            {
              var ogdata = (TNodeData)cloner.Clone();
              AddNodeData(ogdata);
              // The generated key is recorded so the removal pass below does not drop this new
              // data.
              updatedkeycoll.Add(GetKeyForNodeData(ogdata)!);
            }
            else
            {
              Trace.Error("Cannot merge new key when TNodeData is not ICloneable.");
            }
          }
        }
        // anything remaining in the old key collection needs to be removed
        foreach (var key in oldkeycoll)
        {
          if (!updatedkeycoll.Contains(key))
          {
            var nd = FindNodeDataForKey(key);
            if (nd != null)
            {
              RemoveNodeData(nd);
            }
          }
        }
        oldkeycoll.Clear();  // release references to the keys
        updatedkeycoll.Clear();  // release references to the keys
      }
    }

    /// <summary>
    /// This is called when the key of a node data changes, so that delayed references to the old key
    /// are also found under the new key.
    /// </summary>
    /// <param name="oldkey"></param>
    /// <param name="newkey"></param>
    private protected virtual void ReplaceAllKeyReferences(TNodeKey oldkey, TNodeKey newkey)
    {
      if (newkey.IsDefault()) return;  // assume there are no references to null
      var coll = FindDelayedReferences(oldkey);
      if (coll != null)
      {
        // The same set instance is stored under the new key, not a copy.
        _DelayedNodeReferences[newkey] = coll;
      }
    }

    private HashSet<TNodeKey> _OldMergeKeys = new HashSet<TNodeKey>();
    private HashSet<TNodeKey> _NewMergeKeys = new HashSet<TNodeKey>();
    internal Dictionary<object, HashSet<object>>? _NestedDataPartDataMap;
    internal Dictionary<TNodeKey, TNodeData> _MapKeyNodeData = new Dictionary<TNodeKey, TNodeData>();
    internal string _NodeKeyProperty = "Key";
    private PropertyInfo? _NodeKeyPropertyInfo = typeof(TNodeData).GetProperty("Key");
    private string _NodeCategoryProperty = "Category";  // default
    private PropertyInfo? _NodeCategoryPropertyInfo = typeof(TNodeData).GetProperty("Category");
    private IEnumerable<TNodeData> _NodeDataSource = new List<TNodeData>();

    // Simple forward reference management:

    // The node data keys of any unresolved forward references.
    // The value is a set of node data objects or link data objects
    // that refer to a key for which no node data has been found yet.
    private Dictionary<TNodeKey, HashSet<Object>> _DelayedNodeReferences = new Dictionary<TNodeKey, HashSet<Object>>();

    /// <summary>
    /// This is called when node data is added to this model and when <see cref="NodeDataSource"/> is set.
    /// Derived classes may override this function to resolve references to the node data.
    /// </summary>
    /// <param name="nodedata">the node data that was added</param>
    private protected virtual void ResolveReferencesToNodeData(TNodeData nodedata)
    {
    }

    /// <summary>
    /// This is called when node data is added to this model and when <see cref="NodeDataSource"/> is set.
    /// Derived classes may override this function to resolve references held in the node data.
    /// </summary>
    /// <param name="nodedata">the node data that was added</param>
    private protected virtual void ResolveReferencesInNodeData(TNodeData nodedata)
    {
    }

    /// <summary>
    /// This is called when node data is removed from this model.
    /// Derived classes may override this function to turn references held in the node data into delayed references,
    /// so that they can be resolved again if the node data is added back.
    /// </summary>
    /// <param name="nodedata"></param>
    private protected virtual void UnresolveReferencesInNodeData(TNodeData nodedata)
    {
    }

    /// <summary>
    /// This remembers that the given data refers to a key for which no node data has been found yet.
    /// </summary>
    /// <param name="key"></param>
    /// <param name="data"></param>
    internal void DelayReference(TNodeKey key, object data)
    {
      // Default keys are never recorded, matching FindDelayedReferences, which never finds them.
      if (key.IsDefault()) return;
      if (_DelayedNodeReferences.TryGetValue(key, out var coll))
      {
        if (!coll.Contains(data))
        {
          coll.Add(data);
        }
      }
      else
      {
        _DelayedNodeReferences[key] = new HashSet<object>() { data };
      }
      return;
    }
    void IInternalModel.DelayReference(object key, object data)
    {
      if (key == null) return;
      DelayReference((TNodeKey)key, data);
    }

    internal void ForgetDelayedReference(TNodeKey key, object? data = null)
    {
      if (key.IsDefault()) return;
      if (_DelayedNodeReferences.TryGetValue(key, out var coll))
      {
        // Without data, every reference for the key is forgotten. An emptied set is dropped so the
        // key no longer counts as unresolved.
        if (data == null)
        {
          _DelayedNodeReferences.Remove(key);
        }
        else
        {
          coll.Remove(data);
          if (coll.Count == 0) _DelayedNodeReferences.Remove(key);
        }
      }
    }
    void IInternalModel.ForgetDelayedReference(object key, object? data)
    {
      if (key == null) return;
      ForgetDelayedReference((TNodeKey)key, data);
    }

    internal HashSet<Object>? FindDelayedReferences(TNodeKey key)
    {
      if (key.IsDefault()) return null;
      if (_DelayedNodeReferences.TryGetValue(key, out var coll))
      {
        return coll;
      }
      return null;
    }
    HashSet<Object>? IInternalModel.FindDelayedReferences(object key)
    {
      if (key == null) return null;
      return FindDelayedReferences((TNodeKey)key);
    }

    /// <summary>
    /// This forgets the delayed references for the given key, or all delayed references when no key is given.
    /// </summary>
    /// <param name="key"></param>
    internal void ClearUnresolvedReferences(TNodeKey? key = default)
    {
      // For a value-type key the default, such as 0 for int, also means clear everything.
      if (key == null || key.IsDefault())
      {
        _DelayedNodeReferences.Clear();
        return;
      }
      _DelayedNodeReferences.Remove(key);
    }

    private protected virtual void UnresolveAllReferencesToNodeData()
    {
    }

    /// <summary>
    /// Gets or sets a function to produce deep copies of data objects.
    /// </summary>
    /// <value>
    /// The function must accept two arguments, the object to copy and the <see cref="Model"/> in which it is supposed to live,
    /// and produce a new instance of the same type with the same property values.
    /// The default value is null.
    /// </value>
    [JsonIgnore]
    public Func<TNodeData, Model<TNodeData, TNodeKey, TSharedData>, TNodeData>? CopyNodeDataFunction
    {
      get { return _CopyNodeDataFunction; }
      set
      {
        var old = _CopyNodeDataFunction;
        if (old != value)
        {
          _CopyNodeDataFunction = value;
          RaiseChanged("CopyNodeDataFunction", old, value);
        }
      }
    }
    private Func<TNodeData, Model<TNodeData, TNodeKey, TSharedData>, TNodeData>? _CopyNodeDataFunction = null;

    /// <summary>
    /// Make a copy of a node data.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns></returns>
    /// <remarks>
    /// This copy function uses, in decreasing order of preference,
    /// this class's <see cref="CopyNodeDataFunction"/>,
    /// the TNodeData's <see cref="System.ICloneable.Clone()"/> method,
    /// or finally copying by JSON serialization.
    /// The latter usually works, but can fail when there are properties with circular links or
    /// references to Diagram parts or their property objects.
    /// Unless <see cref="CopiesKey"/> is true, the key of a copy made without the function is reset to the default value.
    /// </remarks>
    public virtual TNodeData? CopyNodeData(TNodeData nodedata)
    {
      if (nodedata is null) return null;
      TNodeData result;
      result = default;
      var fn = _CopyNodeDataFunction;
      if (fn != null)
      {
        result = fn(nodedata, this);
      }
      else
      {
        // this also checks whether TNodeData is ICloneable before using the JSON technique
        result = InternalCopyData<TNodeData>(nodedata, true)!;
        // Only copies made without CopyNodeDataFunction get their key reset; a function's result
        // is used as returned. A null result from a failed JSON copy is passed on untouched.
        if (result != null && !_CopiesKey && _NodeKeyProperty != "")
        {
          // With a default key, AddNodeData later assigns a unique key instead of colliding with
          // the original.
          ModelHelper.SafePropertySet(result, _NodeKeyProperty, _NodeKeyPropertyInfo, default(TNodeKey));
        }
      }
      return result;
    }
    object? IModel.CopyNodeData(object? nodedata) { return CopyNodeData((TNodeData)nodedata!); }

    private protected T? InternalCopyData<T>(T? val, bool top)
    {
      if (val == null)
      {
        return default(T);
      }
      // A value-type value is already a copy, so it is returned as is.
      if (typeof(ValueType).IsAssignableFrom(typeof(T)))
      {
        return val;
      }
      if (val is System.ICloneable cloner)
      {
        // ICloneable is preferred over JSON, so copies of NodeData below are shallow.
        return (T)cloner.Clone();
      }
      try
      {
        var opts = _JsonSerializerOptions;
        return ModelHelper.CopyByJsonSerialization(val, opts);  // do the best we can
      }
      catch (Exception ex)
      {
        Trace.Error("Model data could not be copied through JSON: have the data class implement ICloneable, "
          + "or set CopyNodeDataFunction or CopyLinkDataFunction. "
          + val.ToString() + "\n" + ex.ToString());
      }
      // A failed JSON copy is logged and yields default, which is null for reference types.
      return default(T);
    }

    private Action<IDictionary<TNodeData, TNodeData>, Model<TNodeData, TNodeKey, TSharedData>, Model<TNodeData, TNodeKey, TSharedData>>? _AfterCopyFunction = null;

    /// <summary>
    /// Gets or sets an optional function to be called after node data has been copied from one model to another.
    /// </summary>
    /// <value>
    /// This function accepts three arguments: a dictionary mapping original data objects to their copies,
    /// the original data model, and the new data model; the function returns nothing.
    /// The value may be null.
    /// </value>
    [JsonIgnore]
    [Undocumented]
    public Action<IDictionary<TNodeData, TNodeData>, Model<TNodeData, TNodeKey, TSharedData>, Model<TNodeData, TNodeKey, TSharedData>>? AfterCopyFunction
    {
      get { return _AfterCopyFunction; }
      set
      {
        var old = _AfterCopyFunction;
        if (old != value)
        {
          _AfterCopyFunction = value;
          RaiseChanged("AfterCopyFunction", old, value);
        }
      }
    }
    Action<IDictionary<object, object>, IModel, IModel>? IModel.AfterCopyFunction
    {
      get {
        var f = AfterCopyFunction;
        if (f == null) return null;
        return (map, from, to) => f(map.ToDictionary(kv => (TNodeData)kv.Key, kv => (TNodeData)kv.Value),
          (Model<TNodeData, TNodeKey, TSharedData>)from, (Model<TNodeData, TNodeKey, TSharedData>)to);
      }
      set { AfterCopyFunction = (Action<IDictionary<TNodeData, TNodeData>, Model<TNodeData, TNodeKey, TSharedData>, Model<TNodeData, TNodeKey, TSharedData>>?)(object?)value; }
    }

    /// <summary>
    /// This returns true for values a copy must not carry: diagram objects, warned about unless the
    /// property name starts with '_', and model infrastructure.
    /// </summary>
    private protected bool CheckDataReference(object data, string prop, object? val)
    {
      string typeName = val!.GetType().Name;
      if (typeName == "GraphObject" || typeName == "Diagram" || typeName == "Layer" ||
          typeName == "RowDefinition" || typeName == "ColumnDefinition" ||
          typeName == "AnimationManager" || typeName == "Tool" ||
          typeName == "CommandHandler" || typeName == "Layout" ||
          typeName == "InputEvent" || typeName == "DiagramEvent")
      {
        if (prop[0] != '_')
        {
          Trace.Debug("Warning: found GraphObject or Diagram reference when copying model data on property \"" + prop +
              "\" of data object: " + data.ToString() +
              "  \nModel data should not have any references to a Diagram or any part of a diagram, such as: " + val.ToString());
        }
        return true;
      }
      else if (val is Model<TNodeData, TNodeKey, TSharedData> || val is UndoManager || val is Transaction
          || val is ChangedEvent)
      {
        // don't copy
        return true;
      }

      return false;
    }

    /// <summary>
    /// If you call this function with <paramref name="data"/> being a node data of this model and with <paramref name="propname"/> being the property name
    /// whose value is returned by <see cref="NodeKeyProperty"/>, it will call <see cref="SetKeyForNodeData"/>.
    /// Otherwise, if you are changing any property of a node data object in a diagram Model, rather than just assigning a new value
    /// to that property directly, you should be calling this method so that the <see cref="UndoManager"/> will track the changes, in addition
    /// to raising the ChangedEvent.
    /// </summary>
    /// <remarks>
    /// When the property name is the one returned by <see cref="NodeCategoryProperty"/>,
    /// <see cref="SetCategoryForNodeData"/> is called.
    /// Otherwise this calls <see cref="ModelHelper.SafePropertySet"/> to do the setting of the property value and may
    /// raise a <see cref="ChangeType.Property"/> ChangedEvent.
    /// </remarks>
    /// <param name="data"></param>
    /// <param name="propname"></param>
    /// <param name="val"></param>
    public virtual void Set(object data, string propname, object? val)
    {
      if (Diagram.Debug && propname == "") Trace.ArgumentError("propname", "Model.Set: property name must not be an empty string when setting " + data + " to " + val);
      var nodedata = data as TNodeData;
      if (nodedata != null && ContainsNodeData(nodedata))
      {
        // The key and category of contained data go through their own methods, so the key map
        // stays correct and NodeKey or NodeCategory events are raised. For other data those names
        // are plain properties.
        if (propname == NodeKeyProperty)
        {
          if (val == null)
          {
            SetKeyForNodeData(nodedata, default(TNodeKey)!);
          }
          else
          {
            SetKeyForNodeData(nodedata, (TNodeKey)val);
          }
          return;
        }
        else if (propname == NodeCategoryProperty)
        {
          SetCategoryForNodeData(nodedata, (string)val!);
          return;
        }
      }
      else if (!_WarnedAboutModifyingGraphObject && data is GraphObject)
      {
        _WarnedAboutModifyingGraphObject = true;
        Northwoods.Go.Trace.Debug("Model.Set is modifying a GraphObject, \"" + data + "\"");
        Northwoods.Go.Trace.Debug("  Is that really your intent?");
      }
      SetDataProperty(data, propname, val);
    }

    private protected void SetDataProperty(object data, string propname, object? val)
    {
      var oldval = ModelHelper.SafePropertyValue(data, propname);

      // Object.Equals handles nulls. Equal values cause no set and no event.
      if (Object.Equals(oldval, val))
      {
        return;  // no need to do anything
      }

      if (!ModelHelper.SafePropertySet(data, propname, val)) return;  // no change, not an error
      // The value is read back because a setter may adjust or refuse it, and the event carries
      // what was stored. For example, a setter clamping 150 to 100 when the old value is already
      // 100 raises nothing.
      var newval = ModelHelper.SafePropertyValue(data, propname);
      if (!Object.Equals(oldval, newval))
      {
        RaiseDataChanged(data, propname, oldval!, newval!);
      }
    }

    /// <summary>
    /// This copies all of the properties of <paramref name="props"/> into <paramref name="data"/>.
    /// </summary>
    /// <param name="data"></param>
    /// <param name="props"></param>
    /// <remarks>
    /// This method calls <see cref="Set"/> on each property name and corresponding value,
    /// skipping the key property when <paramref name="data"/> is node data of this model.
    /// </remarks>
    public virtual void AssignAllDataProperties(object data, object? props)
    {
      if (props == null) return;
      var nodedata = data as TNodeData;
      bool haveNodeDataPresent = nodedata != null && ContainsNodeData(nodedata);
      foreach (var prop in props.GetType().GetProperties())
      {
        // Properties come from props' own type, so props can be any object, such as an anonymous
        // one. The key is skipped only when data is in this model.
        if (!haveNodeDataPresent || prop.Name != NodeKeyProperty)
        {
          Set(data, prop.Name, prop.GetValue(props, null));
        }
      }
    }

    /// <summary>
    /// This adds an item to the end of the list.
    /// </summary>
    /// <param name="coll"></param>
    /// <param name="val"></param>
    public void AddListItem(IList coll, object? val)
    {
      InsertListItem(coll, -1, val);
    }

    /// <summary>
    /// This inserts an item at the index position.
    /// </summary>
    /// <param name="list">the not-null list</param>
    /// <param name="idx">
    /// a position from 0 to the list length where the element is to be inserted;
    /// when it is negative, the <paramref name="val"/> is appended to the end of the list
    /// </param>
    /// <param name="val">
    /// a new element of a type appropriate for the list
    /// </param>
    /// <remarks>
    /// For lists of node data or other objects in the model, you should call this method rather than just modifying the list.
    /// This will raise ChangedEvents which the UndoManager will record.
    /// </remarks>
    public void InsertListItem(IList? list, int idx, object? val)
    {
      if (list == null) return;
      // This guard runs only in debug mode.
      if (Diagram.Debug && list == _NodeDataSource) Trace.ArgumentError("list", "Model.InsertListItem or Model.AddListItem should not be called on the Model.NodeDataSource");
      // The resolved index is what gets recorded, so undo removes the right slot. On a 3-item
      // list, -1 inserts at index 3 and records 3.
      if (idx < 0) idx = list.Count;
      list.Insert(idx, val);
      // The list itself is the event object, with an empty property name, so ChangeState applies
      // undo and redo to it directly.
      RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Insert, "", list, null, val, null, idx);
    }

    /// <summary>
    /// This removes the element at the index.
    /// </summary>
    /// <param name="list">the not-null list</param>
    /// <param name="idx">the position from 0 to (list.Count-1) where an element is to be removed; -1 means the last element</param>
    /// <remarks>
    /// For lists of node data or other objects in the model, you should call this method rather than just modifying the list.
    /// This will raise ChangedEvents which the UndoManager will record.
    /// </remarks>
    public void RemoveListItem(IList? list, int idx = -1)
    {
      if (list == null) return;
      if (Diagram.Debug && list == _NodeDataSource) Trace.ArgumentError("list", "Model.RemoveListItem should not be called on the Model.NodeDataSource");
      // Only -1 means the last element. The old value is read before removal so undo can reinsert
      // it at idx.
      if (idx == -1) idx = list.Count - 1;
      var old = list[idx];
      list.RemoveAt(idx);
      RaiseModelChangedEvent(ModelChangeType.None, ChangeType.Remove, "", list, old, null, idx, null);
    }

    /// <summary>
    /// JSON-settable property that holds the property name of the node data that is the category of that node data.
    /// </summary>
    /// <value>A string defaulting to "Category".</value>
    public string NodeCategoryProperty
    {
      get { return _NodeCategoryProperty; }
      set
      {
        var old = _NodeCategoryProperty;
        if (old != value)
        {
          _NodeCategoryProperty = value;
          _NodeCategoryPropertyInfo = typeof(TNodeData).GetProperty(value);
          RaiseChanged("NodeCategoryProperty", old, value);
        }
      }
    }

    /// <summary>
    /// This returns the category for a given data.
    /// </summary>
    /// <param name="nodedata"></param>
    /// <returns>the empty string if the data is null or the property value is not a string</returns>
    public string GetCategoryForNodeData(TNodeData nodedata)
    {
      if (nodedata == null) return "";
      var cat = _NodeCategoryProperty;
      if (cat == "") return "";
      object? obj = ModelHelper.SafePropertyValue(nodedata, cat, _NodeCategoryPropertyInfo);
      if (obj == null) return "";
      if (obj is string s) return s;
      Trace.Error("GetCategoryForNodeData found a non-string category for " + nodedata + ": " + obj);
      return "";
    }
    string IModel.GetCategoryForNodeData(object nodedata) { return GetCategoryForNodeData((TNodeData)nodedata); }

    /// <summary>
    /// This method takes a node data and sets the property whose name is held in <see cref="NodeCategoryProperty"/>
    /// to be the given category.
    /// </summary>
    /// <param name="nodedata">a node data object</param>
    /// <param name="cat">the category of the node, typically from a saved model</param>
    public void SetCategoryForNodeData(TNodeData nodedata, string cat)
    {
      if (nodedata == null) return;
      var categoryprop = _NodeCategoryProperty;
      if (categoryprop == "") return;
      if (!ContainsNodeData(nodedata))
      {
        ModelHelper.SafePropertySet(nodedata, categoryprop, _NodeCategoryPropertyInfo, cat);
      }
      else
      {
        var oldcat = ModelHelper.SafePropertyValue(nodedata, categoryprop, _NodeCategoryPropertyInfo) as string;
        // A missing category counts as "". Setting "" on such data raises no event and leaves the
        // property null.
        if (oldcat == null)
        {
          oldcat = "";
        }
        if (oldcat != cat)
        {
          ModelHelper.SafePropertySet(nodedata, categoryprop, _NodeCategoryPropertyInfo, cat);
          RaiseModelChangedEvent(ModelChangeType.NodeCategory, ChangeType.Property, categoryprop,
                nodedata, oldcat, cat);
        }
      }
    }
    void IModel.SetCategoryForNodeData(object nodedata, string cat) { SetCategoryForNodeData((TNodeData)nodedata, cat); }

    /// <summary>
    /// This copies known properties, such as the category, from one node data to another
    /// when merging or applying incremental changes.
    /// </summary>
    /// <param name="obj"></param>
    /// <param name="ndata"></param>
    /// <remarks>
    /// The default implementation calls <see cref="SetCategoryForNodeData"/> to copy the result of calling <see cref="GetCategoryForNodeData"/> on
    /// the source data.
    /// </remarks>
    private protected virtual void SetKnownNodeDataProperties(TNodeData obj, TNodeData ndata)
    {
      SetCategoryForNodeData(ndata, GetCategoryForNodeData(obj));
    }

    /// <summary>
    /// Web defaults give camelCase names, case-insensitive reading and numbers read from strings.
    /// Named literals let NaN and infinities be written and read as strings; without them,
    /// serializing a NaN double throws. Like every static here, there is one instance per
    /// constructed Model type.
    /// </summary>
    private protected static JsonSerializerOptions _JsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web)
    {
      NumberHandling = JsonNumberHandling.AllowReadingFromString | JsonNumberHandling.AllowNamedFloatingPointLiterals,
      WriteIndented = true,
      Converters = { new JsonStringEnumConverter() },
    };
    private static ModelJsonConverter _ModelJsonConverter = new ModelJsonConverter();
    private static GLModelJsonConverter _GLModelJsonConverter = new GLModelJsonConverter();
    private static TModelJsonConverter _TModelJsonConverter = new TModelJsonConverter();
    /// <summary>
    /// This copies the base settings, including the enum converter, and adds the whole-model
    /// converters.
    /// </summary>
    private static JsonSerializerOptions _ModelJsonSerializerOptions = new JsonSerializerOptions(_JsonSerializerOptions)
    {
      Converters = { _ModelJsonConverter, _GLModelJsonConverter, _TModelJsonConverter }
    };
    internal static bool _WarnedAboutModifyingGraphObject = false;

    /// <summary>
    /// This class is a standardized object to serve as model data with a key, a category, a location and a text.
    /// </summary>
    public class NodeData : System.ICloneable
    {
      /// <summary>
      /// For a reference-type key the default is null. The model treats that as no key and assigns
      /// a unique one when the data is added.
      /// </summary>
      public virtual TNodeKey Key { get; set; }

      /// <summary>
      /// MemberwiseClone is shallow: lists and other reference-typed values are shared between the
      /// original and the copy.
      /// </summary>
      public virtual object Clone() { return MemberwiseClone(); }

      public virtual string Category { get; set; } = "";

      public virtual Point Location { get; set; } = new Point(double.NaN, double.NaN);

      public virtual string Text { get; set; }
    }
  }
}
