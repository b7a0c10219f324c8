using System.Collections;
using Northwoods.Go.Models;
using Northwoods.Go.Tools;
using Northwoods.Go.PanelLayouts;
using Northwoods.Go.Layouts;

namespace Northwoods.Go;

public class PaintJsonConverter : System.Text.Json.Serialization.JsonConverter<Paint> {
  public override Paint Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) { throw new NotImplementedException(); }
  public override void Write(System.Text.Json.Utf8JsonWriter writer, Paint value, System.Text.Json.JsonSerializerOptions options) { throw new NotImplementedException(); }
}
