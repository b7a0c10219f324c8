using System;
using System.Text.Json;
using System.Text.Json.Serialization;

using Northwoods.Go.Tools;
using Northwoods.Go.Layouts;

namespace Northwoods.Go.Models
{
    /// <summary>
    /// This subclasses the <see cref="ModelJsonConverter"/> to handle output and parsing for the <see cref="TreeModel"/> class.
    /// </summary>
    internal class TModelJsonConverter : ModelJsonConverter
    {
        /// <summary>
        /// Always returns typeof(TreeModel&lt;&gt;).
        /// </summary>
        /// <value>A <see cref="Model"/> definition object that matches this converter.</value>
        protected override System.Type ModelDefinition { get { return typeof(TreeModel<,,>); } }

        /// <summary>
        /// Always returns typeof(TModelJsonConverter.TModelConverterInner&lt;,,,&gt;).
        /// </summary>
        /// <value>An uninstantiated JSON converter definition that serializes the <see cref="ModelDefinition"/>.</value>
        protected override System.Type ConverterDefinition { get { return typeof(TModelConverterInner<,,,>); } }


        /// <summary>
        /// This converter class can be specialized to handle subclasses of <see cref="TreeModel{TNodeData,TNodeKey,TSharedData}"/>.
        /// </summary>
        /// <typeparam name="TModel">The model class handled by this converter (JSON serializer/deserializer class).</typeparam>
        /// <typeparam name="TNData">System.Type: The node data type known to the model.</typeparam>
        /// <typeparam name="TNKey">System.Type: The known node data key type.</typeparam>
        /// <typeparam name="TMData">System.Type: The model shared data type known to the model.</typeparam>
        protected class TModelConverterInner<TModel, TNData, TNKey, TMData> : ModelConverterInner<TModel, TNData, TNKey, TMData>
          where TModel : TreeModel<TNData, TNKey, TMData>
          where TNData : class, new()
          where TNKey : IEquatable<TNKey>
        {
            /// <summary>
            /// Creates the converter with the given serializer options.
            /// </summary>
            /// <param name="options"></param>
            public TModelConverterInner(JsonSerializerOptions options) : base(options) { }


            /// <summary>
            /// Reads the TreeModel-specific properties; all other properties are read by the base class.
            /// </summary>
            /// <param name="reader"></param>
            /// <param name="options"></param>
            /// <param name="m"></param>
            /// <param name="propertyName"></param>
            protected override void ReadJsonProp(ref Utf8JsonReader reader, JsonSerializerOptions options, TModel m, string propertyName)
            {
                // Cases match only the lower-case names, while WriteJsonProps writes camelCase
                // names. A round trip therefore depends on propertyName arriving here already
                // lower-cased.
                switch (propertyName)
                {
                    case "nodeparentkeyproperty":
                        // The reader sits on the property name, and Read moves it to the value.
                        // GetString throws InvalidOperationException unless the value is a JSON
                        // string or null; null gives a null name.
                        reader.Read();
                        m.NodeParentKeyProperty = reader.GetString();
                        return;
                    case "parentlinkcategoryproperty":
                        reader.Read();
                        m.ParentLinkCategoryProperty = reader.GetString();
                        return;
                    default:
                        // Every other name goes to the base reader. Each case here must consume
                        // exactly one value so the reader stays aligned for the next property.
                        base.ReadJsonProp(ref reader, options, m, propertyName);
                        return;
                }
            }


            /// <inheritdoc />
            protected override void WriteJsonProps(Utf8JsonWriter writer, TModel m, JsonSerializerOptions options)
            {
                // Base model properties are written first, and these two follow them in the same
                // object.
                base.WriteJsonProps(writer, m, options);
                writer.WriteString("nodeParentKeyProperty", m.NodeParentKeyProperty);
                writer.WriteString("parentLinkCategoryProperty", m.ParentLinkCategoryProperty);
            }
        }
    }
}
