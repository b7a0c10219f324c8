using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Text.Json;
using System.Text.Json.Serialization;

using Northwoods.Go.Layouts;

namespace Northwoods.Go.Models
{
    /// <summary>
    /// This concrete model holds trees where child data refer to their parent data.
    /// Use this class when there is only one level of links: every link is between
    /// a child/target node and its parent/source node.
    /// </summary>
    /// <typeparam name="TNodeData">The type of Node data objects.</typeparam>
    /// <typeparam name="TNodeKey">The type of the value of node key properties.</typeparam>
    /// <typeparam name="TSharedData">The type of the model's shared data object.</typeparam>
    /// <category>Model</category>
    public class TreeModel<TNodeData, TNodeKey, TSharedData> : Model<TNodeData, TNodeKey, TSharedData>, ITreeModel
        where TNodeData : class, new()
        where TNodeKey : IEquatable<TNodeKey>
    {
        /// <summary>
        /// The base class for node data instances that are stored in (i.e. added/copied to/from) a <see cref="TreeModel{TNodeData,TNodeKey,TSharedData}"/> (TNodeData).
        /// </summary>
        public class NodeData : Model<TNodeData, TNodeKey, TSharedData>.NodeData
        {
            /// <summary>
            /// Gets or sets the value of the property named by <see cref="NodeParentKeyProperty">TreeModel.NodeParentKeyProperty.</see> (usually "Parent")
            /// </summary>
            /// <returns>The key of the parent node data.</returns>
            /// <remarks>
            /// Usually you won't refer to this property directly, but rather use the model methods: 
            /// <see cref="TreeModel{TNodeData,TNodeKey,TSharedData}.GetParentKeyForNodeData">GetParentKeyForNodeData</see> and 
            /// <see cref="TreeModel{TNodeData,TNodeKey,TSharedData}.SetParentKeyForNodeData">SetParentKeyForNodeData</see>.
            /// </remarks>
            /// <category>Property</category>
            public virtual TNodeKey Parent { get; set; }
        }

        private string _NodeParentKeyProperty = "Parent";

        /// <summary>
        /// Gets or sets the name of the property that is either bound directly to a node's parent key, or to a <b>NodeData</b> that inherits from <see cref="NodeData"/>.
        /// </summary>
        /// <value>The default value is <c>"Parent"</c>, meaning that Node data objects may have a property by that name holding the <see cref="TNodeKey"/> value,
        /// or a <c>NodeData</c> may provide that property.</value>
        /// <remarks>
        /// An empty string means that no parent key is read or written.
        /// </remarks>
        /// <category>Property</category>
        public string NodeParentKeyProperty
        {
            get { return _NodeParentKeyProperty; }
            set
            {
                var old = _NodeParentKeyProperty;
                // The event is raised only on an actual change and passes the old name along with
                // the new one.
                if (old != value)
                {
                    _NodeParentKeyProperty = value;
                    RaiseChanged("NodeParentKeyProperty", old, value);
                }
            }
        }

        private string _ParentLinkCategoryProperty = "ParentLinkCategory";

        /// <summary>
        /// Gets or sets the name of the property that is either bound directly to a node's parent link category, or to a <b>NodeData</b> that inherits from <see cref="NodeData"/>.
        /// </summary>
        /// <value>The default value is <c>"ParentLinkCategory"</c>.</value>
        /// <remarks>
        /// An empty string means that every link has the same (default) category.
        /// </remarks>
        /// <category>Property</category>
        public string ParentLinkCategoryProperty
        {
            get { return _ParentLinkCategoryProperty; }
            set
            {
                var old = _ParentLinkCategoryProperty;
                if (old != value)
                {
                    _ParentLinkCategoryProperty = value;
                    RaiseChanged("ParentLinkCategoryProperty", old, value);
                }
            }
        }


        /// <summary>
        /// ILinkModel's single link category maps to the parent-link category, since every tree
        /// link runs from a child to its parent.
        /// </summary>
        string ILinkModel.LinkCategoryProperty
        {
            get { return ParentLinkCategoryProperty; }
            set { ParentLinkCategoryProperty = value; }
        }


        /// <summary>
        /// Construct a TreeModel, optionally initializing it to hold an IEnumerable collection of node data objects as its node data source.
        /// </summary>
        /// <param name="nodedatasource">The primary source of Node data objects.</param>
        /// <seealso cref="Model{TNodeData,TNodeKey,TSharedData}.NodeDataSource"/>
        public TreeModel(System.Collections.Generic.IEnumerable<TNodeData> nodedatasource = null) : base(nodedatasource) { }


        /// <summary>
        /// This copy constructor also copies the parent key and parent link category property names of the given TreeModel.
        /// </summary>
        /// <param name="model">The TreeModel to copy.</param>
        protected TreeModel(TreeModel<TNodeData, TNodeKey, TSharedData> model) : base(model)
        {
            if (model != null)
            {
                // Fields are assigned directly rather than through the setters, so copying raises
                // no change events.
                _NodeParentKeyProperty = model._NodeParentKeyProperty;
                _ParentLinkCategoryProperty = model._ParentLinkCategoryProperty;
            }
        }


        internal override string ToString(int details = 0)
        {
            // A details value of 2 or more returns the full JSON, 1 adds each node as "key:data",
            // and 0 gives only the name and type.
            if (details >= 2)
            {
                return ToJson();
            }
            var s = (Name != "" ? Name : "") + " TreeModel";
            if (details > 0)
            {
                s += "\n node data:";
                var c = NodeDataSource;
                var n = c.Count();
                for (var i = 0; i < n; i++)
                {
                    var d = c.ElementAt(i);
                    s += " " + GetKeyForNodeData(d)?.ToString() + ":" + ModelHelper.ToString(d);
                }
            }
            return s;
        }


        /// <summary>
        /// Returns the given key unchanged.
        /// </summary>
        private protected TNodeKey MaybeEnsureLinkReference(TNodeKey key)
        {
            // Identity: both callers pass keys through it unchanged.
            return key;
        }


        /// <summary>
        /// Gets the value of the property named by <see cref="NodeParentKeyProperty">NodeParentKeyProperty.</see>.
        /// </summary>
        /// <param name="nodedata">Node data in the model's node data source.</param>
        /// <returns>The <see cref="TNodeKey"/> held by that property of the argument.</returns>
        /// <exception cref="ArgumentException">Inheriting model classes may assert if they don't find a <see cref="TNodeKey"/>.</exception>
        /// <seealso cref="SetParentKeyForNodeData"/>
        public TNodeKey GetParentKeyForNodeData(TNodeData nodedata)
        {
            if (nodedata == null) return default(TNodeKey);
            var propname = _NodeParentKeyProperty;
            // An empty NodeParentKeyProperty turns parent keys off: this returns the default key
            // and SetParentKeyForNodeData does nothing.
            if (propname == "") return default(TNodeKey);
            var val = ModelHelper.SafePropertyValue(nodedata, propname);
            if (val == null) return default(TNodeKey);
            return (TNodeKey)val;
        }


        object ITreeModel.GetParentKeyForNodeData(object nodedata) => GetParentKeyForNodeData((TNodeData)nodedata);


        /// <summary>
        /// Sets the value of the property named by <see cref="NodeParentKeyProperty">NodeParentKeyProperty.</see> to a 
        /// <see cref="TNodeKey"/> for a node data in the model's node data source.
        /// </summary>
        /// <param name="nodedata">Node data in the model's node data source. We ignore null.</param>
        /// <param name="key">The key value which the named property should be set to.</param>
        /// <exception cref="ArgumentException">Inheriting model classes may assert if they don't find the property.</exception>
        /// <seealso cref="GetParentKeyForNodeData"/>
        public void SetParentKeyForNodeData(TNodeData nodedata, TNodeKey key)
        {
            if (nodedata == null) return;
            var propname = _NodeParentKeyProperty;
            if (propname == "") return;
            key = MaybeEnsureLinkReference(key);
            // Data not yet in the model gets the value written directly, with no change event and
            // no delayed-reference bookkeeping. ResolveReferencesInNodeData registers a missing
            // parent once the data is added.
            if (!ContainsNodeData(nodedata))
            {  // not added to model yet, so don't raise any changed events
                ModelHelper.SafePropertySet(nodedata, propname, key);
                return;
            }
            var oldval = GetParentKeyForNodeData(nodedata);
            if (!EqualityComparer<TNodeKey>.Default.Equals(oldval, key))
            {
                // The child is unregistered from its old parent key first. Otherwise it would
                // still be waiting under that key and be notified when a node with the old key
                // appears later.
                ForgetDelayedReference(oldval, nodedata);
                ModelHelper.SafePropertySet(nodedata, propname, key);
                // When no node has the new key yet, the child waits under that key until
                // ResolveReferencesToNodeData sees a node with it added.
                if (FindNodeDataForKey(key) == null)
                {
                    DelayReference(key, nodedata);
                }
                // The event carries both the old and the new key.
                RaiseModelChangedEvent(ModelChangeType.NodeParentKey, ChangeType.Property, propname, nodedata, oldval, key);
                if (propname != null) UpdateTargetBindings(nodedata, propname);
            }
        }


        void ITreeModel.SetParentKeyForNodeData(object nodedata, object key)
        {
            // A null key is never unboxed; it becomes the default key.
            if (key is null) SetParentKeyForNodeData((TNodeData)nodedata, default);
            else SetParentKeyForNodeData((TNodeData)nodedata, (TNodeKey)key);
        }


        string ILinkModel.GetLinkCategoryForData(object data) => GetParentLinkCategoryForNodeData((TNodeData)data);


        /// <summary>
        /// Gets the value of the property named by the string value of the <see cref="ParentLinkCategoryProperty">ParentLinkCategoryProperty.</see>
        /// </summary>
        /// <param name="childdata">node data in the model's node data source.</param>
        /// <returns>The <c>string</c> value of that property in the argument object, or <c>""</c> if not found or when ParentLinkCategoryProperty is empty.</returns>
        /// <remarks>
        /// The <see cref="ParentLinkCategoryProperty"/> is independent of the <see cref="Model{TNodeData,TNodeKey,TSharedData}.NodeCategoryProperty"/>,
        /// so that links can have categories independent of their nodes.
        /// </remarks>
        /// <exception cref="ArgumentException">Inheriting model classes may assert if they don't find a <c>string</c> property value.</exception>
        /// <seealso cref="SetParentLinkCategoryForNodeData"/>
        public string GetParentLinkCategoryForNodeData(TNodeData childdata)
        {
            if (childdata == null) return "";
            var propname = _ParentLinkCategoryProperty;
            if (propname == "") return "";
            var val = ModelHelper.SafePropertyValue(childdata, propname);
            if (val == null) return "";
            var s = val as string;
            if (s != null) return s;
            // A non-string value is reported and treated as the default category "".
            Trace.Error("getParentLinkCategoryForNodeData found a non-string category for " + childdata?.ToString() + ": " + val);
            return "";
        }


        string ITreeModel.GetParentLinkCategoryForNodeData(object childdata) => GetParentLinkCategoryForNodeData((TNodeData)childdata);


        void ILinkModel.SetLinkCategoryForData(object data, string cat) => SetParentLinkCategoryForNodeData((TNodeData)data, cat);


        /// <summary>
        /// Sets the value of the property named by the string value of the <see cref="ParentLinkCategoryProperty">ParentLinkCategoryProperty.</see>
        /// </summary>
        /// <param name="childdata">node data in the model's node data source.</param>
        /// <param name="cat">The string value to which the property will be set.</param>
        /// <remarks>
        /// If the node data has not been added to the model yet, the property is set without raising any changed events.
        /// </remarks>
        /// <exception cref="ArgumentException">Inheriting model classes may assert if they don't find a <c>string</c> property value.</exception>
        /// <seealso cref="GetParentLinkCategoryForNodeData"/>
        public void SetParentLinkCategoryForNodeData(TNodeData childdata, string cat)
        {
            if (childdata == null) return;
            var propname = _ParentLinkCategoryProperty;
            if (propname == "") return;
            if (!ContainsNodeData(childdata))
            {  // not added to model yet, allow setting directly and don't raise any changed events
                ModelHelper.SafePropertySet(childdata, propname, cat);
                return;
            }
            // A missing or non-string stored value counts as "", so setting "" on such data raises
            // no event.
            var oldval = ModelHelper.SafePropertyValue(childdata, propname) as string;
            if (oldval == null) oldval = "";
            if (oldval != cat)
            {
                ModelHelper.SafePropertySet(childdata, propname, cat);
                RaiseModelChangedEvent(ModelChangeType.ParentLinkCategory, ChangeType.Property, propname, childdata, oldval, cat);
                if (propname != null) UpdateTargetBindings(childdata, propname);
            }
        }


        void ITreeModel.SetParentLinkCategoryForNodeData(object childdata, string cat) => SetParentLinkCategoryForNodeData((TNodeData)childdata, cat);


        /// <inheritdoc/>
        public override TNodeData CopyNodeData(TNodeData nodedata)
        {
            // default copier in a TreeModel must get rid of any reference to the parent
            // unless ... NodeParentKeyProperty is ""
            if (nodedata == null) return default(TNodeData);
            var copy = base.CopyNodeData(nodedata);
            // The copy would otherwise keep the original's parent key, so the key is cleared and a
            // copied node starts without a parent. Nothing happens when parent keys are off (empty
            // property name) or the value is already null.
            if (_NodeParentKeyProperty != "" && ModelHelper.SafePropertyValue(copy, _NodeParentKeyProperty) != null)
            {
                ModelHelper.SafePropertySet(copy, _NodeParentKeyProperty, null);
            }
            return copy;
        }


        /// <inheritdoc />
        public override void Set(object data, string propname, object val)
        {
            // An empty property name is reported only when Diagram.Debug is on.
            if (Diagram.Debug && propname == "") Trace.ArgumentError("propname", "TreeModel.Set: property name must not be an empty string when setting " + data + " to " + val);
            var nodedata = data as TNodeData;
            // handle special pre-defined properties ...
            if (nodedata != null && ContainsNodeData(nodedata))
            {
                // Only data already in the model has these four names routed through their
                // setters, which raise change events and keep parent references current. Anything
                // else falls through to SetDataProperty. The checks run in this order, so if two
                // of the names are equal, the earlier one wins.
                if (propname == NodeKeyProperty)
                {
                    // Unboxing null into a value-type key would throw, so null maps to the default
                    // key.
                    if (val == null) SetKeyForNodeData(nodedata, default);
                    else SetKeyForNodeData(nodedata, (TNodeKey)val);
                    return;
                }
                else if (propname == NodeCategoryProperty)
                {
                    SetCategoryForNodeData(nodedata, (string)val);
                    return;
                }
                else if (propname == NodeParentKeyProperty)
                {
                    // Same null rule as the key: a null parent is stored as the default key.
                    if (val == null) SetParentKeyForNodeData(nodedata, default);
                    else SetParentKeyForNodeData(nodedata, (TNodeKey)val);
                    return;
                }
                else if (propname == ParentLinkCategoryProperty)
                {
                    SetParentLinkCategoryForNodeData(nodedata, (string)val);
                    return;
                }
            }  // changes not to known node data use default behavior
            else if (_WarnedAboutModifyingGraphObject == false && data is GraphObject)
            {
                // The warning is given at most once per model instance.
                _WarnedAboutModifyingGraphObject = true;
                Trace.Debug("TreeModel.Set is modifying a GraphObject, \"" + data + "\"");
                Trace.Debug("  Is that really your intent?");
            }
            SetDataProperty(data, propname, val);
        }


        private protected override void ReplaceAllKeyReferences(TNodeKey oldkey, TNodeKey newkey)
        {
            // not optimized, but this private method is only to support undo/redo of key changes
            base.ReplaceAllKeyReferences(oldkey, newkey);
            // Every node data is visited, so one key change costs time linear in the model size.
            foreach (var nodedata in _MapKeyNodeData.Values)
            {
                ReplaceKeyReferencesInNodeData(nodedata, oldkey, newkey);
            }
        }


        private protected void ReplaceKeyReferencesInNodeData(TNodeData d, TNodeKey oldkey = default, TNodeKey newkey = default)
        {  // not optimized, but this private method is only to support undo/redo of key changes
            TNodeKey val = GetParentKeyForNodeData(d);
            // Only children whose parent key equals oldkey are rewritten. The value is set
            // directly rather than through SetParentKeyForNodeData, so no delayed-reference
            // bookkeeping runs, but the change event is still raised.
            if (EqualityComparer<TNodeKey>.Default.Equals(val, oldkey))
            {
                var propname = _NodeParentKeyProperty;
                ModelHelper.SafePropertySet(d, propname, newkey);
                RaiseModelChangedEvent(ModelChangeType.NodeParentKey, ChangeType.Property, propname, d, oldkey, newkey);
                if (propname != null) UpdateTargetBindings(d, propname);
            }
        }


        // perform extra actions when the node is connected to the rest of the model
        private protected override void ResolveReferencesToNodeData(TNodeData nodedata)
        {
            base.ResolveReferencesToNodeData(nodedata);
            TNodeKey key = GetKeyForNodeData(nodedata);
            var m = FindDelayedReferences(key);
            if (m != null)
            {
                var rs = new System.Collections.Generic.List<object>();
                foreach (var d in m)
                {
                    TNodeData dd = d as TNodeData;
                    // Registered data that is no longer in the model is skipped.
                    if (dd != null && ContainsNodeData(dd))
                    {
                        // The parent key is read again because a child registered under this key
                        // may have been given another parent since.
                        TNodeKey val = GetParentKeyForNodeData(dd);
                        if (EqualityComparer<TNodeKey>.Default.Equals(val, key))
                        {  // it refers to this node, so notify about the parent key
                            var propname = _NodeParentKeyProperty;
                            // Old and new values are both the parent's key. Nothing changed in the
                            // child; the event only announces that its parent now exists so the
                            // link can be formed.
                            RaiseModelChangedEvent(ModelChangeType.NodeParentKey, ChangeType.Property, propname, d, key, key);
                            if (propname != null) UpdateTargetBindings(d, propname);
                            rs.Add(d);
                        }
                    }
                }
                // Forgetting happens after the loop, so the sequence being enumerated is not
                // changed while it is walked.
                for (var i = 0; i < rs.Count; i++) ForgetDelayedReference(key, rs[i]);
            }
        }


        private protected override void ResolveReferencesInNodeData(TNodeData nodedata)
        {
            base.ResolveReferencesInNodeData(nodedata);
            // Runs when data is added. A parent key with no matching node leaves the child waiting
            // under that key.
            TNodeKey key = GetParentKeyForNodeData(nodedata);
            key = MaybeEnsureLinkReference(key);
            if (FindNodeDataForKey(key) == null)  // don't notice when parent becomes not referenced
            {
                DelayReference(key, nodedata);
            }
        }


        private protected override void UnresolveReferencesInNodeData(TNodeData nodedata)
        {
            base.UnresolveReferencesInNodeData(nodedata);
            TNodeKey key = GetParentKeyForNodeData(nodedata);
            // Removing the data cancels its wait for the parent, so it is not notified if that
            // parent is added later.
            ForgetDelayedReference(key, nodedata);
        }


        /// <inheritdoc />
        private protected override void SetKnownNodeDataProperties(TNodeData obj, TNodeData ndata)
        {
            base.SetKnownNodeDataProperties(obj, ndata);
            // The category is copied before the parent key. When SetParentKeyForNodeData raises
            // its NodeParentKey event for ndata, the link category already holds the copied value.
            SetParentLinkCategoryForNodeData(ndata, GetParentLinkCategoryForNodeData(obj));
            SetParentKeyForNodeData(ndata, GetParentKeyForNodeData(obj));
        }
    }
}
