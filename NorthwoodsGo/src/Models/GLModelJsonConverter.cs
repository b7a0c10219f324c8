/*
 * Converts GraphLinksModel instances to and from JSON by extending the generic ModelJsonConverter
 * with link and group settings. The outer converter supplies open generic definitions for the
 * model and for its inner converter. The inner class takes the model type plus the model's node,
 * link and port type arguments. On read, it handles link and group property names and the link
 * data array, and hands every other name to the base. On write, it lets the base write first, then
 * appends its own properties and the link data array.
 */
#nullable enable

using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;

namespace Northwoods.Go.Models;

/// <summary>
/// Internal converter used by <see cref="ModelJsonConverter"/> implemented as inner class in <see cref="GLModelConverterInner{TModel, TNData, TNKey, TMData, TLData, TLKey, TPortId}"/>.
/// </summary>
internal class GLModelJsonConverter : ModelJsonConverter {
  /// <summary>
  /// Six-parameter open definition matching GraphLinksModel's node data, node key, model data, link
  /// data, link key and port id arguments.
  /// </summary>
  protected override Type ModelDefinition => typeof(GraphLinksModel<,,,,,>);
  /// <summary>
  /// Seven-parameter open definition: the model type followed by the same six arguments in the
  /// order the inner class's constraint uses.
  /// </summary>
  protected override Type ConverterDefinition => typeof(GLModelConverterInner<,,,,,,>);

  public GLModelJsonConverter() : base() { }

  /// <summary>
  /// Converter implementation
  /// </summary>
  /// <typeparam name="TModel">the type of GraphLinksModel being converted</typeparam>
  protected class GLModelConverterInner<TModel, TNData, TNKey, TMData, TLData, TLKey, TPortId> : ModelConverterInner<TModel, TNData, TNKey, TMData>
    where TModel : GraphLinksModel<TNData, TNKey, TMData, TLData, TLKey, TPortId>
    where TNData : class, new()
    where TNKey : IEquatable<TNKey>
    where TLData : class, new()
    where TLKey : IEquatable<TLKey>
    where TPortId : IEquatable<TPortId> {
    /// <summary>
    /// Element converter passed to the array helpers when reading and writing link data.
    /// </summary>
    private readonly JsonConverter<TLData> _LdConverter;
    public GLModelConverterInner(JsonSerializerOptions options) : base(options) { }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    override protected void ReadJsonProp(ref Utf8JsonReader reader, JsonSerializerOptions options, TModel m, string propertyName) {
      // Case labels are lowercase while WriteJsonProps emits camelCase names such as
      // linkCategoryProperty. Each string case calls Read to step from the name token to its value
      // before GetString.
      switch (propertyName) {
        case "linkcategoryproperty":
          reader.Read(); m.LinkCategoryProperty = reader.GetString();
          break;
        case "linkkeyproperty":
          reader.Read(); m.LinkKeyProperty = reader.GetString();
          break;
        case "linkfromkeyproperty":
          reader.Read(); m.LinkFromKeyProperty = reader.GetString();
          break;
        case "linktokeyproperty":
          reader.Read(); m.LinkToKeyProperty = reader.GetString();
          break;
        case "linkfromportidproperty":
          reader.Read(); m.LinkFromPortIdProperty = reader.GetString();
          break;
        case "linktoportidproperty":
          reader.Read(); m.LinkToPortIdProperty = reader.GetString();
          break;
        case "linklabelkeysproperty":
          reader.Read(); m.LinkLabelKeysProperty = reader.GetString();
          break;
        case "nodeisgroupproperty":
          reader.Read(); m.NodeIsGroupProperty = reader.GetString();
          break;
        case "nodegroupkeyproperty":
          reader.Read(); m.NodeGroupKeyProperty = reader.GetString();
          break;
        // The whole array replaces LinkDataSource rather than being merged into existing link
        // data.
        case "linkdatasource":
          m.LinkDataSource = ReadJsonArray<TLData>(ref reader, options, _LdConverter);
          break;
        // Unmatched names, including node-level settings, go to the base reader.
        default:
          base.ReadJsonProp(ref reader, options, m, propertyName);
          break;
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    override protected void WriteJsonProps(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options) {
      // Base properties come first, so the link and group settings follow them in the same object.
      base.WriteJsonProps(writer, m, options);
      // model props
      writer.WriteString("linkCategoryProperty", m.LinkCategoryProperty);
      writer.WriteString("linkKeyProperty", m.LinkKeyProperty);
      writer.WriteString("linkFromKeyProperty", m.LinkFromKeyProperty);
      writer.WriteString("linkToKeyProperty", m.LinkToKeyProperty);
      writer.WriteString("linkFromPortIdProperty", m.LinkFromPortIdProperty);
      writer.WriteString("linkToPortIdProperty", m.LinkToPortIdProperty);
      writer.WriteString("linkLabelKeysProperty", m.LinkLabelKeysProperty);
      writer.WriteString("nodeIsGroupProperty", m.NodeIsGroupProperty);
      writer.WriteString("nodeGroupKeyProperty", m.NodeGroupKeyProperty);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    override protected void WriteJsonData(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options) {
      // Base data is written before linkDataSource, so link data is last in the output.
      base.WriteJsonData(writer, m, options);
      // Names the property whose value WriteJsonArray then writes from LinkDataSource.
      writer.WritePropertyName("linkDataSource");
      WriteJsonArray<TLData>(writer, options, m.LinkDataSource, _LdConverter);
    }
  }
}
