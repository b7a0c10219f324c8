using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Northwoods.Go.Models;

namespace Northwoods.Go
{
    #region Brush

    /// <summary>
    /// This struct represents an immutable paint for some drawing,
    /// referring to an instance of <see cref="SolidPaint"/> or <see cref="GradientPaint"/>.
    /// </summary>
    /// <remarks>
    /// For compatibility this has the same API as the &lt;V7 <c>Brush</c> class.
    /// <para>
    /// This struct only has predefined properties and constructors for specifying solid brushes
    /// or uniform linear or radial gradients.
    /// Although this provides the same paints as the old Brush class did,
    /// you can construct combinations of <see cref="Brush"/>s with
    /// the <see cref="Paint"/> constructor.
    /// </para>
    /// </remarks>
    [TypeConverter(typeof(BrushTypeConverter))]
    [JsonConverter(typeof(BrushJsonConverter))]
    public struct Brush
    {
        #region Constructors

        /// <summary>
        /// Construct a solid paint given a string of the color.
        /// </summary>
        /// <param name="color">Black</param>
        /// <param name="color">"rgba(255,192,203,0.8)"</param>
        /// <param name="color">"#FF0000"</param>
        public Brush(string color)
        {
            // Validation runs only in debug builds of the diagram. A null color is exempt because
            // it deliberately produces a Brush with no paint.
            if (Diagram.Debug && color != null && !IsValidColor(color))
            {
                Trace.ArgumentError(nameof(color), "Color \"" + color + "\" is not a valid color string for Brush constructor");
            }
            // SolidPaint.Create returns null for a null color, so new Brush((string)null) has a
            // null Paint and compares equal to default(Brush).
            Paint = SolidPaint.Create(color);
        }

        /// <summary>
        /// Construct a <see cref="Brush"/> from an existing immutable <see cref="Paint"/>.
        /// </summary>
        /// <param name="paint">An immutable <see cref="Go.Paint"/>; may be <c>null</c>.
        /// </param>
        public Brush(Paint paint)
        {
            // SolidPaint.Create(null) is null, so a null paint leaves Paint null rather than
            // substituting a color. Such a Brush equals default(Brush).
            Paint = paint ?? SolidPaint.Create(null);
        }

        /// <summary>
        /// This convenience constructor gets its type of <see cref="GradientPaint"/> and
        /// its color stops from a particularly structured tuple.
        /// </summary>
        /// <remarks>
        /// Previously it was possible to
        /// provide additional arguments for specifying Start and End, StartRadius and EndRadius, as well.
        /// That is no longer possible as of version 9.0.
        /// However because this is a convenience constructor for constants, these parameters will default to
        /// <see cref="Spot.Top"/> to <see cref="Spot.Bottom"/> for linear and
        /// <see cref="Spot.Center"/> to <see cref="Spot.Center"/> for radial gradient paints.
        /// </remarks>
        /// <param name="painttype">A string with either "linear" or "radial" for determining the type of <see cref="GradientPaint"/> to create.</param>
        /// <param name="stops">A structured <see cref="ValueTuple{T1, T2}"/> of [<c><see cref="float"/></c> loc/offset, <see cref="string"/> color] pairs.</param>
        /// <exception cref="ArgumentException">thrown if <paramref name="painttype"/> specifies other than linear or radial.</exception>
        public Brush(string painttype, (float, string)[] stops)
        {
            // Matching ignores case, so "Linear" and "RADIAL" both work. A null painttype throws
            // before any matching. Start and end come from the gradient constructors' defaults:
            // Top to Bottom for linear, Center to Center for radial.
            switch (painttype.ToLowerInvariant())
            {
                case "linear":
                    Paint = new LinearGradientPaint(stops);
                    break;
                case "radial":
                    Paint = new RadialGradientPaint(stops);
                    break;
                default:
                    // Any other name, such as "conic", ends in an ArgumentException, so Paint is
                    // never left unassigned.
                    throw Trace.Error(new ArgumentException("invalid Paint type for this shorthand gradient constructor", nameof(painttype)));
            }
        }
        #endregion

        /// <summary>
        /// Gets the immutable <see cref="Paint"/> that this <see cref="Brush"/> represents.
        /// </summary>
        public Paint Paint { get; }

        #region Object/Equality methods

        /// <summary>
        /// Returns a dubious string used for roughly identifying this <see cref="Brush"/>.
        /// </summary>
        /// <returns>a <see cref="string"/>.</returns>
        public override string ToString()
        {
            // This is debug text only; no converter in this file reads it back.
            var str = "Brush(";
            if (Paint is SolidPaint spaint)
            {
                str += spaint.Color;
            }
            else if (Paint is GradientPaint gpaint)
            {
                if (Paint is LinearGradientPaint)
                {
                    str += "Linear ";
                }
                else if (Paint is RadialGradientPaint)
                {
                    str += "Radial ";
                }
                else
                {
                    str += "(unknown) ";
                }
                str += gpaint.Start.ToString() + " " + gpaint.End.ToString();
                if (gpaint.ColorStops != null)
                {
                    foreach (var kvp in gpaint.ColorStops)
                    {
                        // Offsets go through float.ToString() with the current culture, so 0.5 may
                        // print as "0,5".
                        str += " " + kvp.Key.ToString() + ":" + kvp.Value;
                    }
                }
            }
            str += ")";
            return str;
        }
        #endregion

        #region Random

        /// <summary>
        /// Returns a random color drawn from those predefined by default for HTML. 
        /// This will not return "aqua", which is equivalent to "cyan." This will not return
        /// "transparent". Optional parameters give a minimum and maximum value for the
        /// red, green and blue components of the color. If only one argument is given to this
        /// static function, it is taken as the min value. These arguments must be 0 - 255 with
        /// min less than max.
        /// </summary>
        public static string RandomColor(int min = 128, int max = 255)
        {
            // The range checks are debug-only; in other builds min and max reach
            // Colors.RandomColor unchecked. min equal to max passes the checks.
            if (Diagram.Debug)
            {
                if (min < 0 || min > 255) Trace.RangeError(min, "0 <= min <= 255", "Brush.RandomColor:min");
                if (max < min || max > 255) Trace.RangeError(max, "min <= max <= 255", "Brush.RandomColor:max");
            }
            return Colors.RandomColor(min, max);
        }
        #endregion Random

        #region Colors

        /// <summary>
        /// Returns whether the color that this Brush uses
        /// is valid as an HTML color, i.e. a standard HTML color name,
        /// "rgb(0, 0, 20)", "rgba(255, 0, 20, 0.0)", "#00FFFF", or "#0F2".
        /// </summary>
        /// <param name="color">a valid HTML color</param>
        /// <returns><c>true</c> if # is followed by 3, 6 or 8 hexadecimal digits and "rgb" is followed by format.
        /// If your string is not true for this method then this Brush will be non-functional.</returns>
        public static bool IsValidColor(string color)
        {
            return Colors.IsValidColor(color);
        }
        #endregion

        #region Lighten/Darken

        /// <summary>
        /// Utility function for lightening a color.
        /// </summary>
        /// <param name="color"></param>
        /// <returns><see cref="object"/> because of attempted conversion back into color of unknown form.</returns>
        /// <remarks>
        /// This uses the Oklch color space, which is pretty but not fast. This has been
        /// modified to return a string not a <see cref="Brush"/>.
        /// </remarks>
        public static object Lighten(object color)
        {
            // The cast accepts a string or null; any other object throws InvalidCastException.
            // Fraction and color space are fixed at 0.2 and Oklch.
            return Colors.Lighten((string)color, 0.2, ColorSpace.Oklch);
        }

        /// <summary>
        /// Return a lighter HTML color "#RRGGBBAA".
        /// </summary>
        /// <param name="color">a valid HTML color</param>
        /// <param name="fraction">how much lighter to make the color, defaults to 0.2</param>
        /// <param name="mode">the color space in which to conduct this science stuff</param>
        /// <returns>a string "#RRGGBBAA"</returns>
        public static string Lighten(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            return Colors.Lighten(color, fraction, mode);
        }

        /// <summary>
        /// Return a brush for a lighter color.
        /// </summary>
        /// <param name="fraction">how much lighter to make the color, defaults to 0.2</param>
        /// <param name="mode">the color space in which to conduct this science stuff</param>
        /// <returns>a new Brush colored with this one lightened</returns>
        public Brush Lighten(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            // This needs a non-null Paint. Calling it on default(Brush), or on a Brush built from
            // null, throws NullReferenceException.
            return new Brush(Paint.Lighten(fraction, mode));
        }

        /// <summary>
        /// Utility function for darkening a color.
        /// </summary>
        /// <param name="color">an HTML color</param>
        /// <returns>a string with a darker color</returns>
        /// <remarks>
        /// This uses the Oklch color space, which is pretty but not fast. This has been
        /// modified to return a string not a <see cref="Brush"/>.
        /// </remarks>
        public static object Darken(object color)
        {
            return Colors.Darken((string)color, 0.2, ColorSpace.Oklch);
        }

        /// <summary>
        /// Return a darker HTML color.
        /// </summary>
        /// <param name="color">a valid HTML color</param>
        /// <param name="fraction">how much darker to make the color, defaults to 0.2</param>
        /// <param name="mode">the color space in which to conduct this science stuff</param>
        /// <returns>A string of the darkened color.</returns>
        public static string Darken(string color, double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            return Colors.Darken(color, fraction, mode);
        }

        /// <summary>
        /// Return a brush for a darker color.
        /// </summary>
        /// <param name="fraction">how much darker to make the color, defaults to 0.2</param>
        /// <param name="mode">the color space in which to conduct this science stuff</param>
        /// <returns>a new Brush colored with this one darkened</returns>
        public Brush Darken(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            // Same precondition as Lighten: a null Paint throws here.
            return new Brush(Paint.Darken(fraction, mode));
        }
        #endregion

        #region Mix

        /// <summary>
        /// Mix one HTML color with another.
        /// </summary>
        /// <param name="color1">A valid HTML color</param>
        /// <param name="color2">A valid HTML color</param>
        /// <param name="fraction">value from 0.0 to 1.0</param>
        /// <returns>a string, the result of <paramref name="color1"/> mixed to be <paramref name="fraction"/> determined by <paramref name="color2"/>.</returns>
        public static string Mix(string color1, string color2, double fraction = 0.5)
        {
            return Colors.Mix(color1, color2, fraction);
        }
        #endregion

        #region Darkness

        /// <summary>
        /// Evaluates whether the color or colors of this Brush are dark.
        /// </summary>
        /// <returns><c>true</c> if the results of applying <see cref="Color32.GetLuminance">Color32.GetLuminance</see>
        /// to this color is less than 111 (65% of 172); otherwise, <c>false</c>.</returns>
        public bool IsDark()
        {
            // The heuristic is tried in order: solid color, then the innermost radial stop, then
            // an exact 0.5 stop, then a two-stop midpoint blend, then interpolation between the
            // two stops nearest 0.5.
            if (Paint is SolidPaint sp)
            {
                return Colors.IsDark(sp.Color);
            }

            if (Paint is GradientPaint gp)
            {
                if (gp.ColorStops != null)
                {
                    // 1. Middle stop (allows 2 or 3 stops).
                    // 2. Color at 50% if any specified.
                    // 3. Both gradient colors blended together at an offset equal to the stop positions of the colors used.

                    var stops = gp.ColorStops;

                    if (gp is RadialGradientPaint)
                    {
                        // Use closest stop to center of radial gradient, not 50% stop, for mix value in heuristic.
                        var kvp = stops.OrderBy(kvp => kvp.Key).First();
                        // The lowest offset is the stop nearest the gradient's center. An empty
                        // stop set makes First() throw InvalidOperationException here.
                        return Colors.IsDark(kvp.Value);
                    }
                    else if (stops.ContainsKey(0.5f))
                    {
                        // 0.5f is exactly representable, so a stop given as 0.5 matches this key
                        // exactly.
                        return Colors.IsDark(stops[0.5f]);
                    }
                    else if (stops.Count == 2)
                    {
                        // If two stops, blend them to the offset 50%.
                        var stop_colors = stops.ToArray();
                        // The constructors store stops sorted, so index 0 is the lower offset. The
                        // blend is always half and half wherever the stops sit: stops at 0 and 0.2
                        // still mix 50/50.
                        return Colors.IsDark(Colors.Mix(stop_colors[0].Value, stop_colors[1].Value, 0.5));
                    }
                    else
                    {
                        // If more than two stops, find the pair of stops closest to 50% and blend based on the distance.

                        float lower_idx = -1;
                        // -1 marks an empty slot, since valid offsets are never negative.
                        float upper_idx = -1;

                        // The starting distance of 1 exceeds any distance from 0.5 to an offset in
                        // [0, 1], which is at most 0.5. So the first two stops always fill both
                        // slots.
                        float closest_lower_dist = 1;
                        float closest_upper_dist = 1;

                        // Each stop competes only with whichever slot is currently farther from
                        // 0.5 (upper on ties), and replaces it if closer. The result is the two
                        // stops nearest 0.5 by distance, which may lie on the same side of it.
                        // Example: stops 0, 0.4, 0.7, 1 end with 0.4 and 0.7.
                        foreach (var kvp in stops)
                        {
                            float idx = kvp.Key;
                            float dist = Math.Abs(0.5f - idx);

                            if (closest_lower_dist > closest_upper_dist && dist < closest_lower_dist)
                            {
                                lower_idx = idx;
                                closest_lower_dist = dist;
                            }
                            else if (closest_upper_dist <= closest_lower_dist && dist < closest_upper_dist)
                            {
                                upper_idx = idx;
                                closest_upper_dist = dist;
                            }
                        }

                        // No slot filled means there were no stops, which counts as not dark.
                        if (upper_idx < 0) return false;
                        // Only the upper slot filled means exactly one stop, and its color
                        // decides.
                        if (lower_idx < 0) return Colors.IsDark(stops[upper_idx]);

                        // The slots hold the two stops in arbitrary order. Swap them, with their
                        // distances, so lower_idx is the smaller offset and Mix runs from lower to
                        // upper.
                        if (lower_idx > upper_idx)
                        {
                            float tmp = lower_idx;
                            lower_idx = upper_idx;
                            upper_idx = tmp;

                            float tmp_dist = closest_lower_dist;
                            closest_lower_dist = closest_upper_dist;
                            closest_upper_dist = tmp_dist;
                        }

                        // Dictionary keys are distinct, so total_dist is positive. Example: 0.4
                        // and 0.7 give a total of 0.3 and a fraction of 1 - 0.2/0.3 = 1/3. That is
                        // one third of the way toward the 0.7 color, which is where 0.5 sits
                        // between them.
                        float total_dist = upper_idx - lower_idx;
                        return Colors.IsDark(Colors.Mix(stops[lower_idx], stops[upper_idx], 1f - (closest_upper_dist / total_dist)));
                    }
                }
            }

            // Reached for a null Paint, a gradient with null ColorStops, or any other Paint
            // subclass.
            return false;
        }

        /// <summary>
        /// Evaluates whether a color is dark.
        /// </summary>
        /// <param name="color"></param>
        /// <returns><c>true</c> if the results of applying <see cref="Color32.GetLuminance">Color32.GetLuminance()</see> of
        /// the parsed color if less than 111 (65% of 172); otherwise, <c>false</c>.</returns>
        public static bool IsDark(string color)
        {
            return Colors.IsDark(color);
        }
        #endregion

        #region Conversion

        /// <summary>
        /// Implicit cast from a valid HTML <see cref="string"/> becomes a Brush.
        /// </summary>
        /// <param name="c">A valid HTML color string or <c>null</c>.</param>
        /// <returns>a new <see cref="Brush"/> or if <paramref name="c"/> is <c>null</c>, the <c>static readonly Brush _Null</c>.</returns>
        public static implicit operator Brush(string c)
        {
            // Null maps to the shared _Null rather than going through the constructor.
            if (c != null)
            {
                return new Brush(c);
            }
            else
            {
                return _Null;
            }
        }
        #endregion

        /// <summary>
        /// Applying the implicit operator to null inside this field's own initializer returns _Null
        /// while it still holds its default value. So _Null is default(Brush) with a null Paint.
        /// </summary>
        private static readonly Brush _Null = (string)null;

        #region Equality
        /// <summary>
        /// Allow Brush values in an expression to compare by value, not by
        /// reference. This is especially important for testing default arguments that
        /// are compared against the default.
        /// </summary>
        public static bool operator ==(Brush left, Brush right)
        {
            // Two null Paints are equal; a null and a non-null pair are not. Otherwise
            // Paint.Equals decides. SolidPaint matches by exact color text. The gradient classes
            // shown do not override Equals, so gradient Brushes are equal only when they share the
            // same Paint instance.
            return left.Paint == null ? right.Paint == null : left.Paint.Equals(right.Paint);
        }
        /// <summary>
        /// Allow Brush values in an expression to compare by value, not by
        /// reference. This is especially important for testing default arguments that
        /// are compared against the default.
        /// </summary>
        public static bool operator !=(Brush left, Brush right)
        {
            return !(left == right);
        }
        /// <summary>
        /// Allow Brush values in an expression to compare by value, not by
        /// reference. This is especially important for testing default arguments that
        /// are compared against the default.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Brush)
            {
                var other = (Brush)obj;
                return this == other;
            }
            return false;
        }
        /// <summary>
        /// Allow Brush values in an expression to compare by value, not by
        /// reference. This is especially important for testing default arguments that
        /// are compared against the default.
        /// </summary>
        public override int GetHashCode()
        {
            // EqualityComparer accepts a null Paint, so default(Brush) hashes without throwing.
            // Equal Paints give equal hashes, which keeps this consistent with ==.
            return unchecked(-1799645504 * -1521134295) + System.Collections.Generic.EqualityComparer<Paint>.Default.GetHashCode(Paint);
        }
        #endregion Equality
    }

    #endregion // Brush

    #region BrushTypeConverter

    /// <summary>
    /// Lets WPF and other TypeDescriptor users turn attribute or property-grid strings into Brush
    /// values.
    /// </summary>
    internal class BrushTypeConverter : TypeConverter
    {
        /// <inheritdoc />
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            if (sourceType == typeof(string))
            {
                return true;
            }
            return false;
        }
        /// <inheritdoc />
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // For null or a non-string value, "value as string" is null, which yields a Brush with
            // a null Paint.
            if (!(value is string) && value != null)
            {
                Trace.Error("Can't convert to Brush");
            }
            return new Brush(value as string);
        }
    }
    #endregion // BrushTypeConverter

    #region BrushJsonConverter

    /// <summary>
    /// Writes a Brush as a typed JSON object or as null. Reads back either that form or a bare
    /// color string.
    /// </summary>
    internal class BrushJsonConverter : JsonConverter<Brush>
    {
        #region Json
        // "SolidPaint" {"type": "SolidPaint", "color": "#F0F8FF"}
        // "LinearGradientPaint" {"type": "LinearGradientPaint", "start": "TopLeft", "end": "BottomRight", "colorStops": {"0.0": "lightgray", "0.5": "#FEEDED", "1.0": "lightgray"}}
        // "RadialGradientPaint" {"type": "RadialGradientPaint", "startRadius": 0.0, "endRadius": "NaN", "start": "TopLeft", "end": "BottomRight", "colorStops": {"0.0": "lightgray", "0.5": "#FEEDED", "1.0": "lightgray"}}

        // Note that most Brush values are given a string, which Brush automatically converts to SolidPaint.
        // That will be the most common case by far.

        /// <inheritdoc />
        public override Brush Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // JSON null maps to default(Brush), mirroring Write, which emits null for a null
            // Paint. A bare string is the solid-color shorthand.
            if (reader.TokenType == JsonTokenType.Null) return default;
            else if (reader.TokenType == JsonTokenType.String) return new Brush(reader.GetString());

            // Spot values are read through whatever Spot converter the options supply, the same
            // one Write uses.
            var spotConverter = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));

            string type = null;
            // A SolidPaint object without "color" comes out black.
            string color = "black";
            // Spot.None marks "not given" and is replaced by a per-type default once the whole
            // object has been read.
            var start = Spot.None;
            var end = Spot.None;
            double startRadius = 0;
            // Matches the radial constructors' default end radius.
            double endRadius = double.NaN;
            Dictionary<float, string> colorStops = null;

            JsonHelper.ReadObject(ref reader, (name, ref r) =>
            {
                // These labels are lowercase, while Write emits "startRadius", "endRadius" and
                // "colorStops". Round-tripping depends on JsonHelper.ReadObject passing names in a
                // form these labels match.
                switch (name)
                {
                    // Both spellings are accepted; Write emits "$type".
                    case "$type":
                    case "type":
                        type = r.GetString();
                        return true;
                    case "color": color = r.GetString(); return true;
                    case "start": start = spotConverter.Read(ref r, typeof(Spot), options); return true;
                    case "end": end = spotConverter.Read(ref r, typeof(Spot), options); return true;
                    case "startradius": startRadius = JsonHelper.ReadDouble(ref r); return true;
                    case "endradius": endRadius = JsonHelper.ReadDouble(ref r); return true;
                    case "colorstops":
                        // A null colorStops value leaves colorStops null.
                        if (r.TokenType == JsonTokenType.Null) return true;

                        var stops = new Dictionary<float, string>();
                        JsonHelper.ReadObject(ref r, (key, ref v) =>
                        {
                            // Keys are parsed with the invariant culture, so "0.5" reads the same
                            // in every locale. Keys that parse to the same float, like "0.5" and
                            // "0.50", keep the later color.
                            stops[float.Parse(key, NumberStyles.Float, CultureInfo.InvariantCulture)] = v.GetString();
                            return true;
                        });
                        colorStops = stops;

                        return true;
                    // Unrecognized property names are handed back to JsonHelper.ReadObject by
                    // returning false.
                    default: return false;
                }
            });

            // An object with no type property reads as default(Brush), the same as JSON null.
            if (type == null) return default;

            switch (type)
            {
                case "SolidPaint": return new Brush(color);
                // Because None means "absent", an explicit None in JSON also gets the default: Top
                // to Bottom here and Center to Center for radial, matching the constructors that
                // take no spots. Type names match case-sensitively.
                case "LinearGradientPaint": return new Brush(new LinearGradientPaint(colorStops, start == Spot.None ? Spot.Top : start, end == Spot.None ? Spot.Bottom : end));
                case "RadialGradientPaint": return new Brush(new RadialGradientPaint(colorStops, start == Spot.None ? Spot.Center : start, end == Spot.None ? Spot.Center : end, startRadius, endRadius));
            }
            // Any other type name throws, so a misspelled type fails instead of becoming a default
            // Brush.
            throw Trace.Error(new JsonException("Unknown Brush type in JSON: " + type));
        }

        /// <inheritdoc />
        public override void Write(Utf8JsonWriter writer, Brush value, JsonSerializerOptions options)
        {
            var paint = value.Paint;
            if (paint == null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            if (paint is SolidPaint sp)
            {
                writer.WriteString("$type", "SolidPaint");
                writer.WriteString("color", sp.Color);
            }
            else if (paint is GradientPaint gp)
            {
                // A RadialGradientPaint or any subclass of it is labeled radial; every other
                // GradientPaint is labeled linear.
                var rp = paint as RadialGradientPaint;
                bool isRadial = rp != null;
                writer.WriteString("$type", isRadial ? "RadialGradientPaint" : "LinearGradientPaint");

                var spotConverter = (JsonConverter<Spot>)options.GetConverter(typeof(Spot));

                // Start and end are always written, so Read never needs its fallbacks for data
                // written here.
                writer.WritePropertyName("start");
                spotConverter.Write(writer, gp.Start, options);
                writer.WritePropertyName("end");
                spotConverter.Write(writer, gp.End, options);

                // Radii are written only for radial paints; for linear ones Read keeps 0 and NaN.
                if (isRadial)
                {
                    JsonHelper.WriteDouble(writer, "startRadius", rp.StartRadius);
                    JsonHelper.WriteDouble(writer, "endRadius", rp.EndRadius);
                }

                writer.WritePropertyName("colorStops");
                if (gp.ColorStops == null)
                {
                    writer.WriteNullValue();
                }
                else
                {
                    writer.WriteStartObject();
                    // Ordering by offset keeps the output stable even for a ColorStops dictionary
                    // that is not sorted.
                    foreach (var kvp in gp.ColorStops.OrderBy(kvp => kvp.Key))
                    {
                        // "R" with the invariant culture writes text that float.Parse in Read
                        // turns back into the same float.
                        writer.WriteString(kvp.Key.ToString("R", CultureInfo.InvariantCulture), kvp.Value);
                    }
                    writer.WriteEndObject();
                }
            }
            // A Paint that is neither solid nor gradient is written as an empty object, which Read
            // turns into default(Brush).
            writer.WriteEndObject();
        }
        #endregion // Json
    }
    #endregion // BrushJsonConverter
}
