using System.Collections;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;


namespace Northwoods.Go.Models
{

	/// <summary>
	/// Some static helper functions for Model and related classes.
	/// </summary>
	internal static class ModelHelper
	{
		/// <summary>
		/// Make a deep copy of an object by serializing and then deserializing it.
		/// </summary>
		public static T? CopyByJsonSerialization<T>(T x, JsonSerializerOptions options) {
			// A null input returns default without serializing. Only members that the options
			// serialize survive the round trip, and the copy is built from T's contract, so a
			// subclass's extra members are dropped unless T is polymorphic.
			if (x == null) return default;
			byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(x, options);
			return JsonSerializer.Deserialize<T>(bytes, options);
		}

		// For finding property accessors

		/// <summary>
		/// Safely get the value of an object's property, given a <see cref="PropertyInfo"/>.
		/// </summary>
		/// <remarks>
		/// <para>
		/// Catches exceptions and returns null if there was no property information.
		/// This does not report null property values.
		/// </para>
		/// </remarks>
		/// <param name="obj">the object whose property to get</param>
		/// <param name="pi">the object's property</param>
		/// <param name="mode">governs error behavior</param>
		/// <returns>the property value</returns>
		public static object? SafePropertyValue(object obj, PropertyInfo pi, ErrorMode mode = ErrorMode.Throw) {
			// A null result means either a null property value or a failed read; callers can't
			// tell which.
			if (obj == null || pi == null) Trace.Error("property get error: invalid arguments");
			object? val = null;
			if (pi.CanRead) {
				try {
					val = pi.GetValue(obj, null);
        } catch (Exception ex) {
          // Off is silent. Any other mode logs the exception, and Throw or Debug also report the
          // failure through Trace.Error.
          if (mode != ErrorMode.Off) Trace.Debug("property get error: " + ex.ToString());
          if (mode == ErrorMode.Throw || mode == ErrorMode.Debug) Trace.Error("property get error: failed to get property \"" + pi.Name + "\"");
				}
			} else if (mode != ErrorMode.Off) {
				Trace.Debug("property get error: can't read property " + pi.Name);
			}
			return val;
		}

    /// <summary>
    /// Safely get the value of an object's property, given its property name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Catches exceptions and returns null if there was no property information.
    /// When given a <see cref="GraphObject"/>, this will use <see cref="GraphObject"/>'s indexers directly if there is no such public property.
    /// This does not report null property values.
    /// </para>
    /// </remarks>
    /// <param name="obj">the object whose property to get</param>
    /// <param name="prop">the name of the property</param>
    /// <param name="mode">governs error behavior</param>
    /// <returns>the property's value</returns>
    /// <exception cref="Exception">when unable to get the property's value</exception>
    public static object? SafePropertyValue(object obj, string prop, ErrorMode mode = ErrorMode.Throw) {
      if (obj == null || prop == null || prop.Length == 0) Trace.Error("property get error: invalid arguments");
      // Lookup order is: public instance property, then the GraphObject indexer for names starting
      // with "_", then a string-keyed dictionary entry. A public property therefore shadows an
      // entry of the same name: "Count" on a Dictionary<string, object> gives the entry count, not
      // the entry.
      PropertyInfo? pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
      if (pi != null) {
        return SafePropertyValue(obj, pi, mode);
      }
      if (obj is GraphObject && prop.StartsWith("_", StringComparison.OrdinalIgnoreCase)) {  // starts with underscore, then this explicitly asked for a private property
        return ((GraphObject)obj)[prop];
      }
      if (obj is IDictionary d && d.GetType().GetGenericArguments()[0] == typeof(string)) {
        // A missing key gives null, as the non-generic IDictionary indexer does.
        return d[prop];
      }
      // Any other object without the property gives null with no report, whatever the mode.
      return null;
    }

		/// <summary>
		/// Safely get the value of an object's property, given a <see cref="PropertyInfo"/> and a fallback property name string.
		/// </summary>
		public static object? SafePropertyValue(object obj, string prop, PropertyInfo? pi, ErrorMode mode = ErrorMode.Throw) {
			// When a PropertyInfo is given, it wins and prop is not looked at.
			if (pi != null) {
				return SafePropertyValue(obj, pi, mode);
			}
      return SafePropertyValue(obj, prop, mode);
    }

    /// <summary>
    /// Tries to turn val into type, such as a string into a Brush or a number into a uniform
    /// Margin. Returns true with result unchanged when val is null or already assignable, so null
    /// passes for every target type.
    /// </summary>
    internal static bool TryConvert(object? val, Type type, out object? result) {
			result = val;
			if (type == typeof(Brush)) {
				if (val == null || val is string) {
					result = new Brush((string?)val);
					return true;
				}
			}
			// For a nullable Brush only a string is converted; a null falls through below and
			// stays null.
			if (type == typeof(Brush?)) {
				if (val is string vs) {
					result = new Brush(vs);
					return true;
				}
			}
			if (type == typeof(Margin)) {
				if (val is double vald) {
					result = new Margin(vald);
					return true;
				} else if (val is int vali) {
					result = new Margin(vali);
					return true;
				}
			}

			// assume it already has the right type
			if (val == null || type.IsAssignableFrom(val.GetType())) {
				return true;
			}
			// otherwise, some types require a conversion
			Type bt = Nullable.GetUnderlyingType(type) ?? type;
			try {
				if (bt.IsEnum && val is string s) {
					// Enum names match case-insensitively. An unknown name throws
					// ArgumentException, which yields false.
					result = Enum.Parse(bt, s, true);
				} else {
					// Uses the invariant culture, so "1.5" parses as 1.5 whatever the current
					// culture. A double converted to int rounds half to even, so 2.5 becomes 2.
					result = Convert.ChangeType(val, bt, CultureInfo.InvariantCulture);
				}
				return true;
			} catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException || ex is ArgumentException) {
				return false;
			}
		}

    /// <summary>
    /// Set the value of a given object's property, given its <see cref="PropertyInfo"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Catches exceptions thrown by the property setter.
    /// </para>
    /// <para>
    /// When the value can't be converted to the property's type, this logs a <see cref="Trace.Warn"/> and
    /// leaves the property untouched, returning <see langword="false"/>.
    /// </para>
    /// </remarks>
    /// <param name="obj">the object whose property to set</param>
    /// <param name="pi">the object's property</param>
    /// <param name="val">the new value</param>
    /// <returns><see langword="true"/> if the value was converted to the property's type and the property was set</returns>
    public static bool PropertySet(object obj, PropertyInfo pi, object? val) {
			if (obj == null || pi == null) Trace.Error("property set error: invalid arguments");
			if (pi.CanWrite) {
				// When conversion fails, the setter is never called and the property keeps its
				// value.
				if (!TryConvert(val, pi.PropertyType, out object? converted)) {
					// val can't be null here, because TryConvert accepts null for every type.
					Trace.Warn($"property set warning: can't convert {val} ({val!.GetType().Name}) to {pi.PropertyType.Name} for property \"{pi.Name}\" on {obj.GetType().Name}; the property was not set (from a Binding or Model.Set)");
					return false;
				}
				try {
				  // The converted value is stored, not val.
				  pi.SetValue(obj, converted, null);
				} catch {
				  Trace.Error($"property set error: failed to set property \"{pi.Name}\" to value {converted} (from a Binding or Model.Set)");
				}
				return true;
			} else {
				// A read-only property is only warned about, and false is returned.
				Trace.Warn("property set error: can't write property");
			}
			return false;
		}

		/// <summary>
		/// Set an object's property given its property name, and an optional error-handling mode.
		/// </summary>
		/// <remarks>
		/// <para>
		/// When given a <see cref="GraphObject"/>, this will use <see cref="GraphObject"/>'s indexers directly if there is no such public property.
		/// </para>
		/// <para>
		/// When the value can't be converted to the property's type, this logs a <see cref="Trace.Warn"/> and
		/// leaves the property untouched, returning <see langword="false"/>.
		/// </para>
		/// </remarks>
		/// <param name="obj">the object whose property to set</param>
		/// <param name="prop">the property's name</param>
		/// <param name="val">the new value</param>
		/// <param name="safe">whether a missing property is only logged instead of reported as an error</param>
		/// <returns><see langword="true"/> if the value was converted to the property's type and the property was set</returns>
		/// <exception cref="Exception">when given invalid arguments (either null or an empty string)</exception>
		public static bool PropertySet(object obj, string prop, object? val, bool safe = false) {
			if (obj == null || prop == null || prop.Length == 0) Trace.Error("property set error: invalid arguments");
      // The lookup order matches SafePropertyValue: public property, then the "_" indexer on
      // GraphObject, then a string-keyed dictionary.
      PropertyInfo? pi = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance);
      if (pi != null) {
        return PropertySet(obj, pi, val);
      }
      if (obj is GraphObject && prop.StartsWith("_", StringComparison.OrdinalIgnoreCase)) {  // starts with underscore, then this explicitly asked for a private property
        ((GraphObject)obj)[prop] = val;
        // Indexer writes skip TryConvert, so val is stored without conversion.
        return true;
      }
      if (obj is IDictionary d && d.GetType().GetGenericArguments()[0] == typeof(string)) {
        // The dictionary path also stores val without conversion. It returns true once the write
        // has been attempted through a writable indexer.
        pi = d.GetType().GetProperty("Item");
        if (pi != null) {
					if (pi.CanWrite) {
						try {
              d[prop] = val!;
						} catch {
						  Trace.Error($"property set error: failed to set Dictionary entry \"{prop}\" to value {val} (from a Binding or Model.Set)");
						}
            return true;
					} else {
            Trace.Warn("property set error: can't write property");
					}
        }
        return false;
      }
      // safe only turns a missing property into a debug message; both paths return false.
      if (safe) {
        Trace.Debug("property set error: property \"" + prop + "\" doesn't exist on " + obj.GetType().Name);
      } else {
        Trace.Error("property set error: property \"" + prop + "\" doesn't exist " + obj.GetType().Name);
			}
      return false;
    }

		/// <summary>
		/// Set the value of a given object's property, given its <see cref="PropertyInfo"/>.
		/// </summary>
		/// <param name="obj">the object whose property to set</param>
		/// <param name="pi">the object's property</param>
		/// <param name="val">the new value</param>
		/// <returns><see langword="true"/> if the value was converted to the property's type and the property was set</returns>
		public static bool SafePropertySet(object obj, PropertyInfo pi, object? val) {
			return PropertySet(obj, pi, val);
		}

    /// <summary>
    /// Safely set the value of an object's property, given its property name.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A missing property is only logged.
    /// </para>
    /// <para>
    /// This doesn't generate a <see cref="ChangedEvent"/>.
    /// When given a <see cref="GraphObject"/>, this will use <see cref="GraphObject"/>'s indexers directly if there is no such public property.
    /// </para>
    /// </remarks>
    /// <param name="obj">the object whose property to set</param>
    /// <param name="prop">the property's name</param>
    /// <param name="val">the new value</param>
    public static bool SafePropertySet(object obj, string prop, object? val) {
			// Missing properties are only logged here.
			return PropertySet(obj, prop, val, true);
		}

    /// <summary>
    /// Safely set the value of an object's property, given its property name or its <see cref="PropertyInfo"/>.
    /// </summary>
    /// <remarks>
    /// <para>
    /// This doesn't generate a <see cref="ChangedEvent"/>.
    /// When given a <see cref="GraphObject"/>, this will use <see cref="GraphObject"/>'s indexers directly if there is no such public property.
    /// </para>
    /// </remarks>
    public static bool SafePropertySet(object obj, string prop, PropertyInfo? pi, object? val) {
			// When a PropertyInfo is given, it wins over prop.
			if (pi != null) {
				return PropertySet(obj, pi, val);
			}
      return SafePropertySet(obj, prop, val);
    }

    #region Helper functions

    /// <summary>
    /// Set an object property's value, given its property name, to a unique key value.
    /// </summary>
    /// <remarks>
    /// <para>
    /// When the given key is null, the type's default value is used as the starting point.
    /// Then it finds a new key value:
    /// a string value is appended with the next available integer,
    /// an integer value keeps decrementing so that it would not collide with any auto-assigned non-negative integer keys,
    /// a Guid is replaced by a newly allocated Guid.
    /// </para>
    /// </remarks>
    /// <param name="key">the given key value</param>
    /// <param name="keypath">the name of the node data's object's property to get and set</param>
    /// <param name="data">the object whose property to set</param>
    /// <param name="dictionary">the table of key values</param>
    /// <typeparam name="T">the type of the key value</typeparam>
    /// <typeparam name="D">the type of the table values</typeparam>
    public static bool MakeKeyUnique<T,D>(object key, string keypath, object data, Dictionary<T,D> dictionary, int start) {
      // Only string, int and Guid keys are handled; other key types return false without setting
      // anything. A null key takes its kind from T: a T that accepts a string, including object,
      // starts from "", then int from 0, then Guid.
      Type t = typeof(T);
      if (key == null) {
        if (t.IsAssignableFrom(typeof(string))) key = "";
        else if (t.IsAssignableFrom(typeof(int))) key = 0;
        else if (t.IsAssignableFrom(typeof(Guid))) key = Guid.Empty;
        else return false;
      }
      // The counter is appended to the key, starting at start and counting up. With key "A", start
      // 2, and "A2" and "A3" taken, the data gets "A4".
      if (key is string) {
        var basekey = (string)key;
        int i = start;
        while (dictionary.ContainsKey((T)(object)(basekey + i.ToString()))) i++;
        // The set goes through SafePropertySet, so a missing keypath property is only logged, yet
        // true is still returned.
        SafePropertySet(data, keypath, basekey + i.ToString());
        return true;
      } else if (key is int) {
        // Integer keys ignore both the given value and start. With 3 keys this tries -4, then -5,
        // and so on, staying below the non-negative range.
        int i = -dictionary.Keys.Count - 1;
        while (dictionary.ContainsKey((T)(object)i)) i--;
        SafePropertySet(data, keypath, i);
        return true;
      } else if (key is Guid) {
        // The dictionary is not consulted for Guids.
        var k = Guid.NewGuid();
        SafePropertySet(data, keypath, k);
        return true;
      }
      return false;
    }

    #endregion Helper functions

    /// <summary>
    /// Converts a value into a string.
    /// If it isn't a string and the value does not have a Text or Name or Key or Id string property,
    /// just returns its <see cref="object.ToString()"/>.
    /// </summary>
    /// <param name="val">the given value</param>
    /// <returns>this returns a string</returns>
    internal static string ToString(Object? val) {
			object? x = val;
			// A non-simple value is described by its first non-null Text, Name, Key, Id or ID
			// property, in that order, and these lookups stay silent on failure. Both Id and ID
			// are tried because lookup by name is case-sensitive.
			if (!Util.IsSimpleType(val)) {
				x = SafePropertyValue(val!, "Text", ErrorMode.Off);
				if (x == null) x = SafePropertyValue(val!, "Name", ErrorMode.Off);
				if (x == null) x = SafePropertyValue(val!, "Key", ErrorMode.Off);
				if (x == null) x = SafePropertyValue(val!, "Id", ErrorMode.Off);
				if (x == null) x = SafePropertyValue(val!, "ID", ErrorMode.Off);
			}
			// When none of these properties has a value, the result is the object's own ToString,
			// or the text "null" for a null value.
			if (x == null) return val?.ToString() ?? "null";
			return x.ToString()!;
		}
  }


	/// <summary>
	/// Helpers for hand-written readers and writers. Doubles are written so that NaN and the
	/// infinities survive a round trip.
	/// </summary>
	internal static class JsonHelper
	{
		/// <summary>
		/// The callback gets the lowercased name with the reader on the value's first token.
		/// Returning true means it consumed the value and left the reader on its last token;
		/// returning false makes ReadObject skip the value.
		/// </summary>
		public delegate bool PropertyReader(string name, ref Utf8JsonReader reader);

		public static void ReadObject(ref Utf8JsonReader reader, PropertyReader readProperty) {
			if (reader.TokenType != JsonTokenType.StartObject) throw new JsonException("Expected a JSON object, not " + reader.TokenType);
			while (reader.Read()) {
				if (reader.TokenType == JsonTokenType.EndObject) return;

				// Lowercasing makes names case-insensitive, so callbacks must compare against
				// lowercase names.
				var name = reader.GetString()!.ToLowerInvariant();
				reader.Read();
				if (!readProperty(name, ref reader)) {
					// skips both tokens in an object, and the value in a PropertyName
					reader.Skip();
				}
			}
			// The input ended before the closing brace.
			throw new JsonException("Unterminated JSON object");
		}

		public static double ReadDouble(ref Utf8JsonReader reader) {
			// Accepts the strings written by WriteDouble, such as "NaN" or "-Infinity", as well as
			// numbers sent as text.
			if (reader.TokenType == JsonTokenType.String) {
				return double.Parse(reader.GetString()!, NumberStyles.Float, CultureInfo.InvariantCulture);
			}
			return reader.GetDouble();
		}

    /// <summary>
    /// Utf8JsonWriter.WriteNumber throws for NaN and the infinities, which JSON numbers can't
    /// represent. They are written as strings instead, which ReadDouble parses back.
    /// </summary>
    public static void WriteDouble(Utf8JsonWriter writer, string name, double value) {
      if (double.IsNaN(value)) {
        writer.WriteString(name, "NaN");
      } else if (double.IsPositiveInfinity(value)) {
        writer.WriteString(name, "Infinity");
      } else if (double.IsNegativeInfinity(value)) {
        writer.WriteString(name, "-Infinity");
      } else {
        writer.WriteNumber(name, value);
      }
    }
  }
}
