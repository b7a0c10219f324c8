using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

namespace Northwoods.Go.Models {
  /// <summary>
  /// A <see cref="Binding"/> represents a relationship between a property of a target element
  /// and a property of a source data object, element, or <see cref="IModel"/>.
  /// </summary>
  public class Binding {

    /// <summary>
    /// Constructs a binding from a target property to a source property
    /// with optional conversion functions.
    /// </summary>
    /// <param name="targetprop">The target property on the target object.</param>
    /// <param name="sourceprop">The source property accessible from the source object.</param>
    /// <param name="conv">A conversion function called when updating the target.</param>
    /// <param name="backconv">A conversion function called when updating the source; if given, the binding is two-way.</param>
    /// <remarks>
    /// <para>
    /// Use the empty string on the source to say that the source is the data object itself.
    /// Use the empty string on the target to call the conversion function only for its effects on the target element.
    /// </para>
    /// </remarks>
    public Binding(string targetprop, string sourceprop, TargetConversion? conv = null, BackConversion? backconv = null) : base() {
      // Without a back converter the Mode stays OneWay; passing one makes the binding TwoWay.
      this._TargetProperty = targetprop;
      this._SourceProperty = sourceprop;
      this._Converter = conv;
      this._BackConverter = backconv;
      if (backconv != null) this._Mode = BindingMode.TwoWay;
    }

    /// <summary>
    /// Constructs a two-way binding from a target property to a source property
    /// with conversion functions.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Use the empty string on the source to say that the source is the data object itself.
    /// Use the empty string on the target to call the conversion function only for its effects on the target element.
    /// </para>
    /// <para>
    /// The back conversion function receives only the target value.
    /// </para>
    /// </remarks>
    public Binding(string targetprop, string sourceprop, TargetConversion conv, SimpleConversion backconv)
    : this(targetprop, sourceprop, conv, (target, src, model) => backconv(target)) { }

    /// <summary>
    /// Constructs a binding from a target property to a source property
    /// with conversion functions.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Use the empty string on the source to say that the source is the data object itself.
    /// Use the empty string on the target to call the conversion function only for its effects on the target element.
    /// </para>
    /// <para>
    /// The conversion function receives only the source value.
    /// If a back conversion function is given, the binding is two-way.
    /// </para>
    /// </remarks>
    public Binding(string targetprop, string sourceprop, SimpleConversion conv, BackConversion? backconv = null)
    : this(targetprop, sourceprop, (src, target) => conv(src), backconv) { }

    /// <summary>
    /// Constructs a two-way binding from a target property to a source property
    /// with conversion functions.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Use the empty string on the source to say that the source is the data object itself.
    /// Use the empty string on the target to call the conversion function only for its effects on the target element.
    /// </para>
    /// <para>
    /// The conversion function receives only the source value,
    /// and the back conversion function receives only the target value.
    /// </para>
    /// </remarks>
    public Binding(string targetprop, string sourceprop, SimpleConversion conv, SimpleConversion backconv)
    : this(targetprop, sourceprop, (src, target) => conv(src), (target, src, model) => backconv(target)) { }

    /// <summary>
    /// Constructs a one-way binding from the same source property to the same target property.
    /// </summary>
    /// <param name="prop">
    /// The source and target property.
    /// </param>
    public Binding(string prop) {
      // The same name is used on both sides, with no converter, so the binding is one-way.
      this._TargetProperty = prop;
      this._SourceProperty = prop;
    }

    /// <summary>
    /// Constructs a clone of a Binding.
    /// </summary>
    public Binding(Binding bind) {
      // A null argument leaves every default. The clone never copies TargetId, TargetPropertyInfo,
      // the cached source reflection, _TargetElement or the frozen state, so it starts unfrozen
      // with TargetId -1.
      if (bind != null) {
        this._TargetProperty = bind._TargetProperty;
        this._TargetKind = bind._TargetKind;
        this._TargetArg = bind._TargetArg;
        this._SourceName = bind._SourceName;
        this._IsToModel = bind._IsToModel;
        this._SourceProperty = bind._SourceProperty;
        this._Converter = bind._Converter;
        this._Mode = bind._Mode;
        this._BackConverter = bind._BackConverter;
      }
    }

    /// <summary>
    /// Returns a string presentation of the <see cref="Binding"/>.
    /// </summary>
    /// <returns>The <see cref="string"/> containing the target and source properties.</returns>
    [Undocumented]
    public override string ToString() {
      // The target id appears only once one has been assigned.
      return "Binding(" + this.TargetProperty + ":" + this.SourceProperty + (this.TargetId != -1 ? " " + this.TargetId.ToString() : "") + " " + this.Mode.ToString() + ")";
    }

    internal Binding Freeze() {
      // While frozen, every setter below reports Trace.FrozenError.
      this._IsFrozen = true;
      return this;  // for convenient chaining
    }

    internal Binding Thaw() {
      this._IsFrozen = false;
      return this;  // for convenient chaining
    }

    /// <summary>
    /// <c>Internal property.</c>
    /// ID number of the target, or -1.
    /// </summary>
    internal int TargetId {
      get => this._TargetId;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._TargetId = value;
      }
    }
    private int _TargetId = -1;

    /// <summary>
    /// The name of the property on the target element to set using this binding.
    /// If the target property is the empty string, and a conversion exists,
    /// the binding will always call the <see cref="TargetConversion"/> function with
    /// the source value and the target element.
    /// </summary>
    public string TargetProperty {
      get => this._TargetProperty;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._TargetProperty = value;
      }
    }
    private string _TargetProperty = "";

    /// <summary>
    /// <c>Internal property.</c>
    /// Use a <see cref="System.Reflection.PropertyInfo"/> to replace <c>TargetProperty</c> in <see cref="UpdateTarget"/>.
    /// </summary>
    internal PropertyInfo? TargetPropertyInfo {
      get => this._TargetPropertyInfo;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._TargetPropertyInfo = value;
      }
    }

    /// <summary>
    /// The name of the element to get the source value from.
    /// Null or the empty string means the binding panel, "/" the part, "." the element itself,
    /// and ".." its containing panel.
    /// </summary>
    public string? SourceName {
      get => this._SourceName;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._SourceName = value;
        // A non-null element source name turns off IsToModel. A null name leaves IsToModel as it
        // was.
        if (value != null) this._IsToModel = false;
      }
    }

    /// <summary>
    /// Whether the source is the <see cref="IModel"/>
    /// rather than some element or data object.
    /// When true, the source of this binding is the model.
    /// </summary>
    /// <remarks>
    /// Normally the value is false, which makes the source
    /// of this binding be the data of the containing <see cref="Panel"/>.
    /// </remarks>
    public bool IsToModel {
      get => this._IsToModel;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._IsToModel = value;
      }
    }

    /// <summary>
    /// The name of the property from the source to read from.  
    /// If the source property is not the empty string,
    /// and a conversion does not exist,
    /// the binding will simply set the target property to the source property value.
    /// </summary>
    public string SourceProperty {
      get => this._SourceProperty;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._SourceProperty = value;
      }
    }

    /// <summary>
    /// A function to convert the source value and to use as the target value.
    /// The function gets the source value as its first argument,
    /// and it gets the target element as its second argument.
    /// </summary>
    /// <remarks>
    /// The function result value gets passed to the binding's target property value.
    /// </remarks>
    public TargetConversion? Converter {
      get => this._Converter;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._Converter = value;
      }
    }

    /// <summary>
    /// A function to convert the target value to use as the source value.
    /// This is used if you are using this data binding in a two-way manner.
    /// The function gets the target value as its first argument,
    /// the source data as its second, and the <see cref="IModel"/> as its third.
    /// </summary>
    public BackConversion? BackConverter {
      get => this._BackConverter;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._BackConverter = value;
      }
    }
    /// <summary>
    /// A <see cref="BindingMode"/> indicating whether the target property or the source property will get set by this binding.
    /// </summary>
    /// <value>
    /// The default value is <see cref="BindingMode.OneWay"/> for typical data binding which only gets the source and sets the target using the optional <see cref="Converter"/>.
    /// </value>
    public BindingMode Mode {
      get => this._Mode;
      set {
        if (this._IsFrozen) Trace.FrozenError(this);
        this._Mode = value;
      }
    }

    /// <summary>
    /// A convenience function that also sets the <see cref="Mode"/> appropriately.
    /// </summary>
    /// <returns>The receiver, for convenient further modifications.</returns>
    public Binding MakeTwoWay(BackConversion? backconv = null) {
      this.Mode = BindingMode.TwoWay;
      if (backconv != null) this.BackConverter = backconv;
      return this;
    }


    /// <summary>
    /// A convenience function that also sets the <see cref="Mode"/> appropriately.
    /// </summary>
    /// <returns>The receiver, for convenient further modifications.</returns>
    public Binding MakeTwoWay(SimpleConversion backconv) {
      this.Mode = BindingMode.TwoWay;
      if (backconv != null) this.BackConverter = (target, src, model) => backconv(target);
      return this;
    }

    /// <summary>
    /// A convenience function that sets the <see cref="Binding.SourceName"/> to the specified value.
    /// </summary>
    /// <param name="srcname">Name of the binding object, or the empty string or <c>null</c>.</param>
    /// <returns>The receiver, for convenient further modifications.</returns>
    /// <remarks>
    /// The empty string means this is a binding to the binding panel.
    /// </remarks>
    public Binding OfElement(string? srcname = "") {
      this.SourceName = srcname;
      this.IsToModel = false;
      return this;
    }

    /// <summary>
    /// A convenience function that makes this binding be a binding to
    /// the diagram's model.
    /// </summary>
    /// <returns>The receiver, for convenient further modifications.</returns>
    public Binding OfModel() {
      // SourceName is cleared before IsToModel is set, because a non-null SourceName would clear
      // IsToModel again.
      this.SourceName = null;
      this.IsToModel = true;
      return this;
    }

    internal GraphObject? FindSourceGraphObject(Panel binder, GraphObject obj) {
      string? srcname = this.SourceName;
      GraphObject? src = null;
      // Null and the empty string both mean the binding panel itself.
      if (srcname == null || srcname == "") {
        src = binder;
      } else if (srcname == "/") {
        src = obj.Part;
      } else if (srcname == ".") {
        src = obj;
      } else if (srcname == "..") {
        src = obj.Panel;
      } else {
        // Any other name is looked up inside the binding panel; the result is null if no element
        // has that name.
        src = binder.FindElement(srcname);
      }
      return src;
    }

    internal void UpdateTarget(object elt, object? data, string? srcprop = "") {
      string srcprop_here = this._SourceProperty;
      // An empty srcprop updates every binding. A named srcprop updates only bindings on that
      // property and bindings whose own source property is empty. Example: a change to "color"
      // skips a binding on "size".
      if (srcprop != "" && srcprop_here != "" && srcprop_here != srcprop)
        return;

      // use local variables in case the values are modified while we are calling Update
      string targprop = this._TargetProperty;
      TargetConversion? conv = this._Converter;  // target setting, from source data to target data
      // With no converter, an empty target property leaves nothing to set.
      if (conv == null && targprop == "") {
        Trace.Error("Binding error: target property is the empty string: " + this.ToString());
        return;
      }

      if (Diagram.Debug) {

        // Target property names starting with '_' are exempt from the undefined-property warning.
        if (targprop.Length > 0 && targprop[0] != '_' && this.TargetPropertyInfo == null) {
          Trace.Warn("Binding error: undefined target property: " + targprop + " on " + elt.ToString());
        }
        else if (targprop == "Name" && elt is GraphObject) {
          Trace.Warn("Binding error: cannot modify GraphObject.Name on " + elt.ToString());
        }
      }
      object? val = data;
      if (srcprop_here != "") {
        // A non-empty source property requires non-null data.
        Type? datatype = data!.GetType();
        // The PropertyInfo is cached per data type. It is looked up again whenever the data type
        // differs from the last call, or when the property was not found.
        if (this._SourcePropertyInfo == null || this._SourceDataType != datatype) {
          this._SourceDataType = datatype;
          this._SourcePropertyInfo = datatype.GetProperty(srcprop_here);
        }
        val = ModelHelper.SafePropertyValue(data, srcprop_here, this._SourcePropertyInfo, ErrorMode.Throw);
      }
      // A null source value leaves the target unchanged and never reaches the converter.
      if (val == null) return;  // caller should decide what to do when val==null
      if (conv == null) {  // no conversion function specified
        if (targprop != "") {
          // Outside the try below, so a failing set without a converter is not caught here.
          ModelHelper.SafePropertySet(elt, targprop, this.TargetPropertyInfo, val);  // set the target property from source data's value
        }
      } else {  // use a conversion function specified by the user
        // Exceptions from the converter or from the set are logged and swallowed, so one bad
        // binding does not stop other bindings from updating.
        try {
          if (targprop != "") {
            object result = conv(val, elt);
            if (Diagram.Debug && result == null) {
              Trace.Warn("Binding warning: conversion function returned null when setting target property " + targprop + " on " + elt.ToString() + ", function is: " + conv?.ToString());
            }
            ModelHelper.SafePropertySet(elt, targprop, this.TargetPropertyInfo, result);  // set the target property from source data's value
          } else {
            // With an empty target property, the converter is called only for its effect on the
            // element.
            conv(val, elt);  // ignore any return value, setting target
          }
        } catch (Exception ex) {
          Trace.Warn("Binding error: " + ex.ToString() + " setting target property \"" + targprop + "\" on " + elt.ToString() + " with conversion function: " + conv?.ToString());
        }
      }
    }

    internal void UpdateSource(object elt, object data, string? trgtprop, Panel binder) {
      if (this._Mode != BindingMode.TwoWay) return;
      string targprop = this._TargetProperty;
      // A null trgtprop updates all two-way bindings; a named one updates only bindings with that
      // target property.
      if (trgtprop != null && targprop != trgtprop) return;
      // use local variables in case the values are modified while we are calling Update
      string srcprop = this._SourceProperty;
      BackConversion? conv = this._BackConverter;  // two-way setting, from target data to source data

      // With an empty target property, the element itself is the value written back.
      object? val = elt;
      if (targprop != "") {  // get the value of the binding's target property
        val = ModelHelper.SafePropertyValue(elt, targprop, ErrorMode.Throw);
      }
      // A null target value is never written back.
      if (val == null) return;

      // Per-element reentrancy guard: writing the source can lead back to this binding for the
      // same element. The guard makes that nested call return instead of recursing.
      if (this._ElementsBeingEvaluated.Contains(elt)) return;
      try {
        this._ElementsBeingEvaluated.Add(elt);
        // With no diagram or model, values are written to the data object directly by reflection.
        IModel? model = binder?.Diagram?.Model;
        if (conv == null) {
          if (srcprop != "") {  // no conversion function specified, don't let IModel throw because of wrong Model type
            if (model != null) {
              if (Diagram.Debug) {
                // Debug mode only reports a two-way binding on a key property; the write still
                // happens.
                if (model.NodeKeyProperty == srcprop && model.ContainsNodeData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on node data key property: " + ToString());
                if (model is ILinkDataModel md && md.LinkKeyProperty == srcprop && md.ContainsLinkData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on link data key property: " + ToString());
              }
              model.Set(data, srcprop, val);  // set the source model data from target element's value
            } else {
              ModelHelper.SafePropertySet(data, srcprop, val);
            }
          } else if (model != null && binder != null && binder.ItemIndex >= 0 && binder.Panel != null && binder.Panel.ItemList != null) {
            // but if the source property is "", set the ItemArray value, if binder is a repeated item Panel
            int idx = binder.ItemIndex;
            IList lst = binder.Panel.ItemList;
            model.RemoveListItem(lst, idx);
            model.InsertListItem(lst, idx, val);
          }
        } else {  // use a conversion function specified by the user
          // The key-property checks also apply with a back converter, but only for a named source
          // property.
          if (srcprop != "" && model != null && Diagram.Debug) {
            if (model.NodeKeyProperty == srcprop && model.ContainsNodeData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on node data key property: " + ToString());
            if (model is ILinkDataModel md && md.LinkKeyProperty == srcprop && md.ContainsLinkData(data)) Trace.Error("Binding error: cannot have TwoWay Binding on link data key property: " + ToString());
          }
          try {
            if (srcprop != "") {
              object? result = conv(val, data!, model);
              if (model != null) {
                if (Diagram.Debug && result == null) {
                  Trace.Warn("Binding warning: conversion function returned null when setting source property " + srcprop + " on " + data!.ToString() + ", function is: " + conv?.ToString());
                }
                // A null converter result is still written, with only a debug warning. This
                // differs from the item-list case below.
                model.Set(data, srcprop, result);  // set the source model data from target element's value
              } else {
                ModelHelper.SafePropertySet(data, srcprop, result);  // set the source data property from target element's value
              }
            } else {
              object? result = conv(val, data!, model);
              // A null result from the converter leaves the item list unchanged.
              if (result != null && model != null && binder != null && binder.ItemIndex >= 0 && binder.Panel != null && binder.Panel.ItemList != null) {
                // but if the source property is "", try to set the ItemArray value, if binder is a repeated item Panel
                int idx = binder.ItemIndex;
                IList lst = binder.Panel.ItemList;
                model.RemoveListItem(lst, idx);
                model.InsertListItem(lst, idx, result);
              }
            }
          } catch (Exception ex) {
            Trace.Warn("Binding error: " + ex.ToString() + " setting source property \"" + srcprop + "\" on " + data!.ToString() + " with conversion function: " + conv?.ToString());
          }
        }
      } finally {
        // Removed in finally, so an exception cannot leave the element permanently blocked from
        // updating its source.
        this._ElementsBeingEvaluated.Remove(elt);
      }
    }

    PropertyInfo? _TargetPropertyInfo = null;

    string? _SourceName = null;
    bool _IsToModel = false;
    string _SourceProperty = "";
    PropertyInfo? _SourcePropertyInfo = null;
    Type? _SourceDataType = null;
    TargetConversion? _Converter = null;
    BindingMode _Mode = BindingMode.OneWay;
    BackConversion? _BackConverter = null;
    internal object? _TargetElement = null;
    internal int _TargetKind = 0;
    internal int _TargetArg = 0;

    bool _IsFrozen = false;

    /// <summary>
    /// Elements whose two-way update is in progress on this binding. Membership uses the elements'
    /// own equality.
    /// </summary>
    HashSet<object> _ElementsBeingEvaluated = new HashSet<object>();
  }
}
