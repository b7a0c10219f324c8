using System.Collections.Generic;
using Northwoods.Go.Tools;

namespace Northwoods.Go
{
    using System;
    using Northwoods.Go.Models;

    /// <summary>
    /// An <see cref="Adornment"/> is used normally in the "Tool" layer to help indicate the state or mode of some tool.
    /// Adornments associated with <see cref="Part"/>s in the diagram model are normally rendered in the "Adornment" layer.
    /// </summary>
    public class Adornment : Part, IShowHidable
    {
        private GraphObject _AdornedElement;
        private Placeholder _Placeholder;

        internal double _OldPointsCount = -1;
        internal bool _WasResegmentable = false;

        internal List<Rect> _ChildrenBounds = null;
        /// <summary>
        /// All constructors run this after the base constructor, so these values override the Part
        /// defaults. By default an adornment cannot be selected and lives in the "Adornment" layer.
        /// Show later moves it to the "Tool" layer.
        /// </summary>
        private void Init()
        {
            this._PartFlags &= ~PartFlags.Selectable;
            this._LayerName = "Adornment";
            // This starts with no cached child bounds.
            this._ChildrenBounds = null;
        }

        /// <summary>
        /// Construct an <see cref="Adornment"/> that is a graphical element typically in the "Tool" layer.
        /// </summary>
        public Adornment()
        {
            Init();
        }

        /// <summary>
        /// Construct an <see cref="Adornment"/> with a given panel layout.
        /// </summary>
        /// <param name="type">the panel layout that defines how the Adornment positions its elements</param>
        public Adornment(PanelLayouts.PanelLayout type) : base(type)
        {
            Init();
        }

        /// <summary>
        /// Construct an <see cref="Adornment"/> with a given panel layout type.
        /// </summary>
        /// <param name="type">the name of a particular kind of layout that is to be used, for example, "Graduated" (for a <see cref="Northwoods.Go.PanelLayouts.PanelLayoutGraduated"/>) ("auto" produces a <see cref="Northwoods.Go.PanelLayouts.PanelLayoutAuto"/>)</param>
        public Adornment(string type) : base(type)
        {
            Init();
        }

        /// <summary>
        /// Make a copy of this <see cref="Adornment"/>, replacing intial visual elements with copies made to the specified depth.
        /// </summary>
        /// <param name="c">the <see cref="GraphObject"/> being cloned</param>
        /// <remarks>
        /// This does not copy any binding information nor attempt to otherwise initialize the new copy.
        /// </remarks>
        [Undocumented]
        protected override void CloneProtected(GraphObject c)
        {
            base.CloneProtected(c);
            var cc = (Adornment) c;
            // A copy does not adorn anything. It tracks the placeholder copied into its own
            // visual tree, not the original's, since the copied elements raised no Insert events.
            cc._AdornedElement = null;
            cc._Placeholder = cc.FindInVisualTree((g) => g is Placeholder) as Placeholder;
        }

        /// <summary>
        /// Return a simple debugging string that begins with the category and then the data.
        /// </summary>
        [Undocumented]
        public override string ToString()
        {
            var part = this.AdornedPart;
            // For example, this gives "Adornment(Selection)" followed by the adorned part's own
            // string. Nothing is appended when nothing is adorned.
            return "Adornment(" + this.Category + ")" + (part != null ? part.ToString() : "");
        }

        /// <summary>
        /// This override does nothing for an <see cref="Adornment"/>.
        /// </summary>
        [Undocumented]
        public override void UpdateRelationshipsFromData()
        {
        }

        /// <summary>
        /// This only acts when the adorned element is a Shape belonging to a Link. AdornedElement
        /// must be set before calling, since its Part is read first.
        /// </summary>
        internal void MakeShapeGeometry(bool force)
        {
            var part = AdornedElement.Part;
            GraphObject obj = AdornedElement;
            if (!(part is Link link)) return;
            if (!(obj is Shape)) return;
            // The path shape is captured before the link rebuilds its geometry. Its Geometry is
            // read only afterwards, so geo is the rebuilt one.
            Shape pathShape = link.Path;
            link.MakeShapeGeometry(force);
            Geometry geo = pathShape.Geometry;

            List<GraphObject> coll = this._Elements;
            for (int i = 0, len = coll.Count; i < len; i++)
            {
                GraphObject elt = coll[i];
                if (elt.IsPanelMain)
                {
                    if (elt is Shape s)
                    {
                        // The main shapes of this adornment receive the very same Geometry
                        // instance as the link's path, so they trace the link's current route. It
                        // is assigned to the backing field, not through the property.
                        s._Geometry = geo;
                    }
                }
            }
        }

        /// <summary>
        /// Return the placeholder in this adornment, or null if there is none.
        /// </summary>
        public Placeholder Placeholder
        {
            get { return _Placeholder; }
        }

        /// <summary>
        /// Determines whether there is a visible <see cref="Northwoods.Go.Placeholder"/> in this adornment
        /// that tracks the bounds and transform of the part being adorned.
        /// </summary>
        /// <remarks>
        /// This is maintained when children of the Adornment are added or removed.
        /// </remarks>
        [Undocumented]
        public override bool HasPlaceholder()
        {
            // A placeholder that exists but is not visible counts as no placeholder. In that case
            // Show does not rescale it.
            return this._Placeholder != null && this._Placeholder.IsVisibleElement();
        }

        /// <summary>
        /// Get or set the <see cref="GraphObject"/> that is adorned by this <see cref="Northwoods.Go.Adornment"/>.
        /// </summary>
        /// <remarks>
        /// Setting this property will remove this <see cref="Northwoods.Go.Adornment"/> from the adornments in the original <see cref="Part"/>.
        /// <para>
        /// Do not try to add or remove an <see cref="Northwoods.Go.Adornment"/> part directly to/from a <see cref="Northwoods.Go.Part"/>
        /// adornments collection with the <see cref="Category" />.
        /// Use the AdornedElement property instead to set and get the containing <see cref="Northwoods.Go.Part"/> of this <see cref="Northwoods.Go.Adornment"/>.
        /// </para>
        /// </remarks>
        public GraphObject AdornedElement
        {
            get { return this._AdornedElement; }
            set
            {
                // The old part is read before the field changes, because AdornedPart is computed
                // from _AdornedElement.
                var oldpart = this.AdornedPart;
                Part newpart = null;
                if (value != null)
                {
                    newpart = value.Part;
                }

                if (oldpart != null)
                {
                    // The old registration is dropped only when the adornment is being detached or
                    // moved to a different part. Pointing at another element of the same part
                    // keeps it. Removal goes by Category, so whatever is registered under that
                    // category on the old part is removed.
                    if (value == null || !ReferenceEquals(oldpart, newpart))
                    {
                        oldpart.RemoveAdornment(this.Category);
                    }
                }

                this._AdornedElement = value;

                if (newpart != null)
                {
                    // This registers with the new part under the current Category. Changing
                    // Category later does not re-register.
                    newpart.AddAdornment(this.Category, this);
                }
            }
        }

        /// <summary>
        /// Get the part that actually owns or contains the element being adorned by this Adornment.
        /// </summary>
        public Part AdornedPart
        {
            get
            {
                var obj = this._AdornedElement;
                return obj != null ? obj.Part : null;
            }
        }

        internal override bool IsReadyToMeasureArrange()
        {
            // An adornment with no adorned element, or whose element is not in a part, can always
            // be measured. Otherwise it waits until the adorned part no longer needs arranging,
            // because its layout follows that part.
            var obj = this.AdornedElement;
            if (obj == null) return true;
            var part = obj.Part;
            return part == null || !part.InvalidArrange;
        }

        internal override bool IsNodeLike()
        {
            // An adornment is never treated like a node.
            return false;
        }

        /// <summary>
        /// This property is overridden to always return null.
        /// </summary>
        [Undocumented]
        public override Group ContainingGroup
        {
            // Adornments never belong to a group, whatever the base class tracks.
            get { return null; }
        }

        // overridden to know when a Placeholder has been added/removed
        internal override void RaisePartChangedEvent(ChangeType change, string propertyname, object obj, object oldval, object newval, object oldparam = null, object newparam = null)
        {
            // _Placeholder tracks the single placeholder anywhere in this adornment's visual tree.
            // It is updated before the event reaches the base implementation.
            if (change == ChangeType.Insert && propertyname == "Elements")
            {
                if (newval is Placeholder ph)
                {
                    // The first placeholder inserted wins. A different second one is left
                    // untracked, and it is reported only when Diagram.Debug is on.
                    if (this._Placeholder == null)
                    {
                        this._Placeholder = ph;
                    }
                    else if (Northwoods.Go.Diagram.Debug && !ReferenceEquals(this._Placeholder, ph))
                    {
                        Trace.Error(
                            "Cannot insert a second Placeholder into the visual tree of an Adornment.");
                    }
                }
                else if (newval is Panel panel)
                {
                    // An inserted panel may hold the placeholder deeper in its tree, so the whole
                    // subtree is searched. Only the first match found is considered.
                    var placeholder = panel.FindInVisualTree((g) => g is Placeholder) as Placeholder;
                    if (placeholder != null)
                    {
                        if (this._Placeholder == null)
                        {
                            this._Placeholder = placeholder;
                        }
                        else if (Northwoods.Go.Diagram.Debug && !ReferenceEquals(this._Placeholder, placeholder))
                        {
                            Trace.Error(
                                "Cannot insert a second Placeholder into the visual tree of an Adornment.");
                        }
                    }
                }
            }
            else if (change == ChangeType.Remove && propertyname == "Elements")
            {
                // Removing an element clears the tracked placeholder only if that element is the
                // placeholder itself or a panel containing it. Other removals leave it set.
                if (this._Placeholder != null)
                {
                    if (ReferenceEquals(oldval, this._Placeholder))
                    {
                        this._Placeholder = null;
                    }
                    else if (oldval is Panel panel)
                    {
                        if (this._Placeholder.IsContainedBy(panel))
                        {
                            this._Placeholder = null;
                        }
                    }
                }
            }
            base.RaisePartChangedEvent(change, propertyname, obj, oldval, newval, oldparam, newparam);
        }

        /// <summary>
        /// This override does nothing for an <see cref="Adornment"/>.
        /// </summary>
        [Undocumented]
        public override void UpdateAdornments()
        {
        }

        /// <summary>
        /// Deleting an adornment never deletes anything else along with it.
        /// </summary>
        internal override void DeleteCascade()
        {
        }

        /// <summary>
        /// Set up this adornment to be shown on the given graphobject of the given diagram and using the given tool.
        /// </summary>
        /// <param name="g">the <see cref="GraphObject"/> to be adorned by this <see cref="Adornment"/></param>
        /// <param name="d">the <see cref="Diagram"/>, which should be <see cref="GraphObject.Diagram"/></param>
        /// <param name="t">the <see cref="Tool" /> that is showing this adornment, which sets <see cref="Adornment.Category"/></param>
        public void Show(GraphObject g, Diagram d, Tool t)
        {
            this.LayerName = "Tool";
            this.Selectable = false;
            // The adornment is scaled by the inverse of the diagram's zoom so it keeps the same
            // on-screen size. At a diagram scale of 2 the adornment scale becomes 0.5.
            this.Scale = 1 / d.Scale;
            // Category is the key under which the adorned part registers this adornment. It must
            // be set before AdornedElement is assigned below, because that setter calls
            // AddAdornment with the current Category. A ToolManager shows tooltips, so it uses
            // "ToolTip" rather than its own name.
            this.Category = t is ToolManager ? "ToolTip" : t.Name;
            if (this.HasPlaceholder())
            {
                // This cancels the inverse scale for the placeholder, so it still matches the
                // adorned element in document units. At a diagram scale of 2 it gets 0.5 × 2 = 1.
                this.Placeholder.Scale = d.Scale;
            }
            // An adornment can belong to only one diagram. It is detached from a different
            // previous diagram before being added to this one. Showing it again in the same
            // diagram just calls Add again.
            var oldDiagram = this.Diagram;
            if (oldDiagram != null && !ReferenceEquals(oldDiagram, d))
            {
                oldDiagram.Remove(this);
            }

            d.Add(this);
            if (g != null)
            {
                this.AdornedElement = g;
            }
            else
            {
                // With nothing to adorn, the adornment takes the diagram's model as its Data
                // instead.
                this.Data = d.Model;
            }

            // Bounds are computed last, after the adornment is in the diagram and attached to its
            // element. IsReadyToMeasureArrange depends on the adorned part.
            this.EnsureBounds();
        }

        /// <summary>
        /// Make this adornment hidden, if shown by this tool.
        /// </summary>
        /// <param name="d">the <see cref="Diagram"/></param>
        /// <param name="t">the <see cref="Tool" /> that was showing the adornment</param>
        public void Hide(Diagram d, Tool t)
        {
            d.Remove(this);
            if (this.AdornedPart != null)
            {
                // This must run before AdornedElement is cleared below, because AdornedPart is
                // derived from it. Category still selects which of the part's adornments is
                // removed.
                this.AdornedPart.RemoveAdornment(this.Category);
            }

            this.Data = null;
            this.AdornedElement = null;
        }

        // this next section just gets rid of the base return type

        [Undocumented]
        public new Adornment Add(params GraphObject[] elements)
        {
            // Each helper forwards to the generic base implementation typed as Adornment. It
            // returns this same adornment, so calls can be chained.
            return _Add<Adornment>(elements);
        }

        [Undocumented]
        public new Adornment Add(IEnumerable<GraphObject> elements)
        {
            return _Add<Adornment>(elements);
        }

        [Undocumented]
        public new Adornment Add(params RowDefinition[] rows)
        {
            return _Add<Adornment>(rows);
        }

        [Undocumented]
        public new Adornment Add(params ColumnDefinition[] cols)
        {
            return _Add<Adornment>(cols);
        }

        [Undocumented]
        public new Adornment InsertAt(int index, GraphObject element)
        {
            return _InsertAt<Adornment>(index, element);
        }

        [Undocumented]
        public new Adornment Remove(GraphObject element)
        {
            return _Remove<Adornment>(element);
        }

        [Undocumented]
        public new Adornment RemoveAt(int idx)
        {
            return _RemoveAt<Adornment>(idx);
        }

        [Undocumented]
        public new Adornment Bind(params Binding[] bindings)
        {
            return _Bind<Adornment>(bindings);
        }

        [Undocumented]
        public new Adornment Bind(IEnumerable<Binding> bindings)
        {
            return _Bind<Adornment>(bindings);
        }

        [Undocumented]
        public new Adornment Bind(string prop, TargetConversion conv = null, BackConversion backconv = null)
        {
            // The single-name overloads use the same name for both the target property and the
            // data source property.
            return this._Bind<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment Bind(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment Bind(string prop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._Bind<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment Bind(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string prop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string prop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string prop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindModel<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string prop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string prop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindModel<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string prop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Adornment>(prop, prop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindElement(string prop, TargetConversion conv = null, BackConversion backconv = null,
            string elementSrcName = "")
        {
            // The single-name overloads use the same name for both the target property and the
            // source property. elementSrcName selects the named element that supplies the value.
            return this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment BindElement(string prop, TargetConversion conv, SimpleConversion backconv, string elementSrcName = "")
        {
            return this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment BindElement(string prop, SimpleConversion conv, BackConversion backconv = null,
            string elementSrcName = "")
        {
            return this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment BindElement(string prop, SimpleConversion conv, SimpleConversion backconv,
            string elementSrcName = "")
        {
            return this._BindElement<Adornment>(prop, prop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment Bind(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment Bind(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment Bind(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment Bind(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._Bind<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindTwoWay(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindTwoWay<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null)
        {
            return this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null)
        {
            return this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindModel(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
        {
            return this._BindModel<Adornment>(targetprop, sourceprop, conv, backconv);
        }

        [Undocumented]
        public new Adornment BindElement(string targetprop, string sourceprop, TargetConversion conv = null, BackConversion backconv = null,
            string elementSrcName = "")
        {
            return this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment BindElement(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv,
            string elementSrcName = "")
        {
            return this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment BindElement(string targetprop, string sourceprop, SimpleConversion conv, BackConversion backconv = null,
            string elementSrcName = "")
        {
            return this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment BindElement(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv,
            string elementSrcName = "")
        {
            return this._BindElement<Adornment>(targetprop, sourceprop, conv, backconv, elementSrcName);
        }

        [Undocumented]
        public new Adornment Set(string propertyname, object value)
        {
            return _Set<Adornment>(propertyname, value);
        }

        [Undocumented]
        public new Adornment Set(Adornment obj)
        {
            return _Set<Adornment>(obj);
        }

        [Undocumented]
        public new Adornment Set(object props)
        {
            return _Set<Adornment>(props);
        }

        [Undocumented]
        public new Adornment Apply(Action<Adornment> func)
        {
            // The action receives this adornment typed as Adornment. The adornment itself is
            // returned for chaining.
            return _Apply<Adornment>(func);
        }

        [Undocumented]
        public new Adornment Trigger(params AnimationTrigger[] triggers)
        {
            return _Trigger<Adornment>(triggers);
        }

        [Undocumented]
        public new Adornment Trigger(IEnumerable<AnimationTrigger> triggers)
        {
            return _Trigger<Adornment>(triggers);
        }

        [Undocumented]
        public new Adornment Trigger(string propertyName, AnimationSettings animationSettings = null,
            TriggerStart? startCondition = null)
        {
            // This is the same as the other Trigger overloads, but it builds the trigger from a
            // property name and optional settings and start condition.
            return _Trigger<Adornment>(propertyName, animationSettings, startCondition);
        }
    }
}
