/*
 * Builds JSON converters for model types and reads or writes a model as one JSON object.
 * FindModelBase walks a type's base chain to the nearest generic Model, GraphLinksModel or
 * TreeModel definition. The factory claims a type only when that definition equals
 * ModelDefinition, then closes ConverterDefinition over the concrete type plus that base's generic
 * arguments. The inner converter's Read dispatches each lowercased property name to the virtual
 * ReadJsonProp. Write emits the model settings and then the shared and node data, so a derived
 * converter can extend both sides.
 */
using System.Collections;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;


namespace Northwoods.Go.Models
{
	/// <summary>
	/// Serializes and deserializes a <see cref="Model"/>, or any of its subclasses with a type for the
	/// model data. This works with <c>TModel</c> = <c>Model&lt;TNData, TNKey, TSData&gt;</c>,
	/// <c>GraphLinksModel&lt;TNData, TNKey, TLData, TLKey, TGroup, TGraph&gt;</c> or
	/// <c>TreeModel&lt;TNData, TNKey, TTKey&gt;</c>.
	/// </summary>
	class ModelJsonConverter : JsonConverterFactory
	{
    /// <summary>
    /// CanConvert compares against this and CreateConverter closes ConverterDefinition, so a
    /// derived factory overrides both together. ConverterDefinition needs one more type parameter
    /// than the model definition has.
    /// </summary>
    protected virtual Type ModelDefinition { get { return typeof(Model<,,>); } }
    protected virtual Type ConverterDefinition { get { return typeof(ModelConverterInner<,,,>); } }

    /// <summary>
    /// The first generic match going up the chain wins, so a type whose nearest such base is
    /// GraphLinksModel is not claimed by a factory whose ModelDefinition is Model&lt;,,&gt;.
    /// Returns null when no base matches.
    /// </summary>
    internal static Type? FindModelBase(Type type)
    {
      Type? t = type;
      while (t != null) {
        if (t.IsGenericType) {
          Type def = t.GetGenericTypeDefinition();
          if (def == typeof(Model<,,>) || def == typeof(GraphLinksModel<,,,,,>) || def == typeof(TreeModel<,,>)) return t;
        }
        t = t.BaseType;
      }
      return null;
    }

    public override bool CanConvert(Type typeToConvert) {
      var model = FindModelBase(typeToConvert);
      return model != null && model.GetGenericTypeDefinition() == ModelDefinition;
    }

    /// <summary>
    /// For MyModel : Model&lt;MyNode, string, object&gt; the list becomes [MyModel, MyNode, string,
    /// object], which fills the four parameters of ModelConverterInner. The null-forgiving call
    /// relies on CanConvert having accepted the type first.
    /// </summary>
    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options) {
      var args = new List<Type>() { typeToConvert };
      // always include the data classes that can be statically determined
      args.AddRange(FindModelBase(typeToConvert)!.GetGenericArguments());
      return (JsonConverter?)Activator.CreateInstance(ConverterDefinition.MakeGenericType(args.ToArray()), new object?[] { options });
    }

    protected class ModelConverterInner<TModel, TNData, TNKey, TSData> : JsonConverter<TModel>
      where TModel : Model<TNData, TNKey, TSData>
      where TNData : class, new()
      where TNKey : IEquatable<TNKey>
    {
      /// <summary>
      /// When a converter field is null, shared and node data are read and written through
      /// JsonSerializer with the same options instead.
      /// </summary>
      protected readonly JsonConverter<TNData>? _NdConverter;
      protected readonly JsonConverter<TSData>? _SdConverter;
      protected Type _SdType;

      public ModelConverterInner(JsonSerializerOptions options) {
        _SdType = typeof(TSData);
      }

      /// <summary>
      /// TModel needs a public parameterless constructor for Activator. Property names are
      /// lowercased, so "NodeKeyProperty" and "nodekeyproperty" both match. Input that ends before
      /// the closing brace throws.
      /// </summary>
      public override TModel Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        if (reader.TokenType != JsonTokenType.StartObject) throw Trace.Error(new JsonException());
        TModel m = (TModel?)Activator.CreateInstance(typeof(TModel))!;
        while (reader.Read()) {
          if (reader.TokenType == JsonTokenType.EndObject) return m;
          if (reader.TokenType != JsonTokenType.PropertyName) throw Trace.Error(new JsonException());

          ReadJsonProp(ref reader, options, m, reader.GetString()!.ToLowerInvariant());
        }
        throw Trace.Error(new JsonException());
      }

      /// <summary>
      /// On entry the reader sits on the PropertyName token, and each case must leave it on the
      /// last token of that property's value so the caller's next Read reaches the following name.
      /// A JSON null for a string property gives null from GetString.
      /// </summary>
      protected virtual void ReadJsonProp(ref Utf8JsonReader reader, JsonSerializerOptions options, TModel m, string propertyName) {
        switch(propertyName) {
          case "name": {
            reader.Read();
            m.Name = reader.GetString();
            break;
          }
          case "dataformat": {
            reader.Read();
            m.DataFormat = reader.GetString();
            break;
          }
          case "isreadonly": {
            reader.Read();
            m.IsReadOnly = reader.GetBoolean();
            break;
          }
          case "copieskey": {
            reader.Read();
            m.CopiesKey = reader.GetBoolean();
            break;
          }
          case "nodekeyproperty": {
            reader.Read();
            m.NodeKeyProperty = reader.GetString();
            break;
          }
          case "nodecategoryproperty": {
            reader.Read();
            m.NodeCategoryProperty = reader.GetString();
            break;
          }
          case "shareddata": {
            TSData sd;
            if (_SdConverter != null) {
              reader.Read();
              sd = _SdConverter.Read(ref reader, _SdType, options)!;
            } else {
              // Deserialize started on a PropertyName token advances to the value and consumes it
              // itself, so no Read comes first here.
              sd = JsonSerializer.Deserialize<TSData>(ref reader, options)!;
            }
            m.SharedData = sd;
            break;
          }
          case "nodedatasource": {
            // Shares the same ordering rule: ReadJsonArray does its own first Read onto the array.
            m.NodeDataSource = ReadJsonArray(ref reader, options, _NdConverter);
            break;
          }
          default: {
            Trace.Debug("Model.FromJson: skipping unknown model property: " + propertyName);
            reader.Read();
            reader.Skip();
            break;
          }
        }
      }

      /// <summary>
      /// The first Read moves from the property name onto StartArray, and anything else throws. An
      /// empty array [] yields an empty list, and an array cut off before its closing bracket
      /// throws.
      /// </summary>
      protected List<TData> ReadJsonArray<TData>(ref Utf8JsonReader reader, JsonSerializerOptions options, JsonConverter<TData>? converter) {
        reader.Read();
        if (reader.TokenType != JsonTokenType.StartArray) throw Trace.Error(new JsonException());
        var list = new List<TData>();
        while (reader.Read()) {
          if (reader.TokenType == JsonTokenType.EndArray) return list;

          TData v;
          if (converter != null) {
            reader.Read();
            v = converter.Read(ref reader, typeof(TData), options)!;
          } else {
            v = JsonSerializer.Deserialize<TData>(ref reader, options)!;
          }
          list.Add(v);
        }
        throw Trace.Error(new JsonException());
      }

      /// <summary>
      /// Writes the settings first and the data second, with camel-case names that Read accepts
      /// after lowercasing them.
      /// </summary>
      public override void Write(Utf8JsonWriter writer, TModel value, JsonSerializerOptions options) {
        writer.WriteStartObject();
        WriteJsonProps(writer, value, options);
        WriteJsonData(writer, value, options);
        writer.WriteEndObject();
      }

      protected virtual void WriteJsonProps(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options) {
        writer.WriteString("name", m.Name);
        writer.WriteString("dataFormat", m.DataFormat);
        writer.WriteBoolean("isReadOnly", m.IsReadOnly);
        writer.WriteBoolean("copiesKey", m.CopiesKey);
        writer.WriteString("nodeKeyProperty", m.NodeKeyProperty);
        writer.WriteString("nodeCategoryProperty", m.NodeCategoryProperty);
      }

      /// <summary>
      /// A null SharedData is still written as an explicit JSON null, so the property is always
      /// present.
      /// </summary>
      protected virtual void WriteJsonData(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options) {
        writer.WritePropertyName("sharedData");
        if (m.SharedData == null) {
          writer.WriteNullValue();
        } else if (_SdConverter != null) {
          _SdConverter.Write(writer, m.SharedData, options);
        } else {
          JsonSerializer.Serialize(writer, m.SharedData, options);
        }
        writer.WritePropertyName("nodeDataSource");
        WriteJsonArray<TNData>(writer, options, m.NodeDataSource, _NdConverter);
      }

      protected void WriteJsonArray<TData>(Utf8JsonWriter writer, JsonSerializerOptions options, IEnumerable<TData> arr, JsonConverter<TData>? converter) {
        // Count() walks the sequence once before the loop walks it again.
        if (arr.Count() <= 0) {
          writer.WriteStartArray();
          writer.WriteEndArray();
          return;
        }
        writer.WriteStartArray();
        foreach (TData v in arr) {
          if (converter != null) {
            converter.Write(writer, v, options);
          } else {
            if (Diagram.Debug) WarnIfSubclassNotPolymorphic(v, options);
            JsonSerializer.Serialize(writer, v, options);
          }
        }
        writer.WriteEndArray();
      }

      /// <summary>
      /// A static field in a generic class exists once for each constructed converter type, so each
      /// gets its own set. The lock guards the set when several threads write at once.
      /// </summary>
      static readonly HashSet<Type> _WarnedSubclassTypes = new HashSet<Type>();

      /// <summary>
      /// Skips null items, items of exactly TData, and element types that have polymorphism options
      /// configured. Any other subclass is reported only the first time it is seen.
      /// </summary>
      static void WarnIfSubclassNotPolymorphic<TData>(TData? v, JsonSerializerOptions options) {
        if (v == null) return;
        Type vtype = v.GetType();
        if (vtype == typeof(TData)) return;
        if (options.GetTypeInfo(typeof(TData)).PolymorphismOptions != null) return;
        lock (_WarnedSubclassTypes) {
          if (!_WarnedSubclassTypes.Add(vtype)) return;
        }
        Trace.Warn("Model.ToJson: " + vtype.Name + " is written as " + typeof(TData).Name + ", so its own properties are not saved. Add [JsonDerivedType(typeof(" + vtype.Name + "), \"...\")] to " + typeof(TData).Name + " to save and load it.");
      }
    }
	}
}
