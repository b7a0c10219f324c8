/*
 * Converts Geometry values to and from JSON objects with System.Text.Json. Read gathers the
 * properties it recognizes into locals, then builds either a parsed path geometry or a typed
 * geometry from its coordinates, and sets the spots last. Write emits the type name, then either
 * the stringified path or the four coordinates, then both spots through the Spot converter
 * registered in the options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

using Northwoods.Go.Models;

namespace Northwoods.Go;

internal class GeometryJsonConverter : JsonConverter<Geometry> {
    public override Geometry Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
        var type = GeometryType.Path;
        string? path = null;
        double startX = 0;
        double startY = 0;
        double endX = 0;
        double endY = 0;
        Spot? spot1 = null;
        Spot? spot2 = null;
        var spotConverter = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));
        JsonHelper.ReadObject(ref reader, (name, ref r) => {
            switch (name) {
                case "type":
                    // The type may be given as its numeric enum value or as a name matched without
                    // regard to case; an unrecognized name throws.
                    if (r.TokenType == JsonTokenType.Number) {
                        type = (GeometryType)r.GetInt32();
                    } else if (!Enum.TryParse<GeometryType>(r.GetString(), true, out type)) {
                        throw Trace.Error(new JsonException("Unknown Geometry type in JSON: " + r.GetString()));
                    }
                    return true;
                case "path":
                    path = r.GetString();
                    return true;
                case "startx": startX = JsonHelper.ReadDouble(ref r); return true;
                case "starty": startY = JsonHelper.ReadDouble(ref r); return true;
                case "endx": endX = JsonHelper.ReadDouble(ref r); return true;
                case "endy": endY = JsonHelper.ReadDouble(ref r); return true;
                case "spot1": spot1 = spotConverter.Read(ref r, typeof(Spot), options); return true;
                case "spot2": spot2 = spotConverter.Read(ref r, typeof(Spot), options); return true;
                // Returning false reports the property as not handled by this converter.
                default: return false;
            }
        });
        // A present "path" wins: type and coordinates are then ignored, so
        // {"type":"Line","path":"M0 0 L10 10"} yields the parsed path.
        var geo = path != null
            ? Geometry.Parse(path, false)
            : new Geometry(type) {
                StartX = startX, StartY = startY, EndX = endX, EndY = endY
            };
        // Spots are assigned only when the JSON supplied them, so absent spots keep the geometry's
        // own values.
        if (spot1.HasValue) geo.Spot1 = spot1.Value;
        if (spot2.HasValue) geo.Spot2 = spot2.Value;
        return geo;
    }

    public override void Write(Utf8JsonWriter writer, Geometry value, JsonSerializerOptions options) {
        var spotConverter = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));
        writer.WriteStartObject();
        writer.WriteString("type", value.Type.ToString());
        // Path geometries write only their path string; every other type writes coordinates
        // instead.
        if (value.Type == GeometryType.Path) {
            writer.WriteString("path", Geometry.Stringify(value));
        } else {
            JsonHelper.WriteDouble(writer, "startX", value.StartX);
            JsonHelper.WriteDouble(writer, "startY", value.StartY);
            JsonHelper.WriteDouble(writer, "endX", value.EndX);
            JsonHelper.WriteDouble(writer, "endY", value.EndY);
        }
        writer.WritePropertyName("spot1"); spotConverter.Write(writer, value.Spot1, options);
        writer.WritePropertyName("spot2"); spotConverter.Write(writer, value.Spot2, options);
        writer.WriteEndObject();
    }
}
