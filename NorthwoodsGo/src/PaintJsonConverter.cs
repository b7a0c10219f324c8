using System.Text.Json;
using System.Text.Json.Serialization;

namespace Northwoods.Go;

/// <summary>
/// Reads and writes a Paint in the same JSON forms as a Brush holding it: a typed object, a bare
/// color string (read as a SolidPaint), or null.
/// </summary>
public class PaintJsonConverter : JsonConverter<Paint> {
  private static readonly BrushJsonConverter _BrushConverter = new BrushJsonConverter();

  /// <inheritdoc />
  public override Paint Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) {
    return _BrushConverter.Read(ref reader, typeof(Brush), options).Paint;
  }

  /// <inheritdoc />
  public override void Write(Utf8JsonWriter writer, Paint value, JsonSerializerOptions options) {
    _BrushConverter.Write(writer, new Brush(value), options);
  }
}
