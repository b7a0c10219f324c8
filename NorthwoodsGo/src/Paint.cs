using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Northwoods.Go.Models;

namespace Northwoods.Go
{
    /// <summary>
    /// This abstract base class for a <see cref="Paint"/> exists just for branding.
    /// </summary>
    /// <remarks>
    /// All of the paints that derive from this class are intended to be immutable.
    /// The color stops given to a gradient paint's constructor are copied into sorted storage,
    /// so the structure you pass in is never modified, and later changes to it do not affect the paint.
    /// </remarks>
    [JsonConverter(typeof(PaintJsonConverter))]
    public abstract class Paint : ICloneable
    {
        #region Constructors

        /// <summary>
        /// This abstract base class exists for branding only.
        /// </summary>
        protected Paint()
        {

        }
        #endregion // Constructors

        #region Methods

        /// <summary>
        /// Construct a new Paint with a lighter interpolation of the color(s) in this one by
        /// an amount from 0 to 1. The default is <c>.2</c>.
        /// </summary>
        /// <param name="fraction">from zero (no change) to one (solid white), default is .2.</param>
        /// <param name="mode">
        /// One of the color spaces to perform the interpolation in.
        /// </param>
        /// <returns>a brand new ordinary Paint, possibly of another type.</returns>
        public abstract Paint Lighten(double fraction, ColorSpace mode);

        /// <summary>
        /// Construct a new Paint with a darker interpolation of the color(s) in this one by
        /// an amount from 0 to 1. The default is <c>.2</c>.
        /// </summary>
        /// <param name="fraction">from zero (no change) to one (solid black), default is .2.</param>
        /// <param name="mode">
        /// One of the color spaces to perform the interpolation in.
        /// </param>
        /// <returns>a brand new ordinary Paint, possibly of another type.</returns>
        public abstract Paint Darken(double fraction, ColorSpace mode);

        /// <summary>
        /// Clone as <c>Object</c> in order to match <see cref="ICloneable"/> declaration.
        /// <see cref="CloneProtected(Paint)"/> is the functional internal member needed for implementations
        /// to not violate the <see cref="ICloneable"/> requirement.
        /// </summary>
        /// <returns>a brand new ordinary Paint, possibly of another type.</returns>
        public virtual object Clone()
        {
            // MemberwiseClone is shallow: the copy shares ColorStops and every other reference
            // field with the original.
            Paint copy = (Paint)this.MemberwiseClone();
            // Subclasses override CloneProtected to adjust the shallow copy before it is returned.
            CloneProtected(copy);
            return copy;
        }

        /// <summary>
        /// This method is for clone procedures implemented only for subclasses.
        /// </summary>
        /// <param name="copy">Get your clone from the <see cref="MemberwiseClone()"/> method.</param>
        protected virtual void CloneProtected(Paint copy)
        {

        }

        /// <inheritdoc />
        public override string ToString()
        {
            return "Paint";
        }
        #endregion // Methods
    }
    #region SolidPaint

    /// <summary>
    /// A <see cref="SolidPaint"/> which is what results from the string constructor on <see cref="Brush"/>.
    /// </summary>
    public sealed class SolidPaint : Paint
    {
        #region Constructors
        /// <summary>
        /// The constructor is private so that Create is the only way in, which keeps Color non-null
        /// on every SolidPaint.
        /// </summary>
        private SolidPaint(string color)
        {
            Color = color;
        }

        internal static SolidPaint Create(string color)
        {
            // A null color yields no paint at all, which is how Brush represents having no paint.
            if (color == null) return null;
            return new SolidPaint(color);
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets the text for a valid HTML color according to
        /// <see href="https://developer.mozilla.org/en-US/docs/Web/CSS/css_colors/color_value">CSS Color Value</see>.
        /// </summary>
        public string Color { get; }
        #endregion

        #region Methods

        /// <inheritdoc />
        public override Paint Lighten(double fraction, ColorSpace mode)
        {
            // Whatever Colors.Lighten returns passes through Create, so a null result becomes a
            // null Paint.
            return Create(Colors.Lighten(Color, fraction, mode));
        }
        /// <inheritdoc />
        public override Paint Darken(double fraction, ColorSpace mode)
        {
            return Create(Colors.Darken(Color, fraction, mode));
        }

        /// <inheritdoc />
        protected override void CloneProtected(Paint copy)
        {
            base.CloneProtected(copy);
        }
        #endregion

        #region Object/Equality methods
        /// <inheritdoc />
        public override string ToString()
        {
            return "SolidPaint(" + Color + ")";
        }
        /// <inheritdoc />
        public override bool Equals(object obj)
        {
            var paint = obj as SolidPaint;
            // This is an ordinal, case-sensitive text comparison: "red", "Red" and "#FF0000" are
            // three unequal paints.
            return paint != null && Color == paint.Color;
        }
        /// <inheritdoc />
        public override int GetHashCode()
        {
            // Hashes the same text that Equals compares, so equal paints hash alike.
            return -1200350280 + EqualityComparer<string>.Default.GetHashCode(Color);
        }
        #endregion
    }
    #endregion

    #region GradientPaint

    /// <summary>
    /// This abstract class is for a <c>LinearGradientPaint</c> or a <c>RadialGradientPaint</c>.
    /// </summary>
    /// <remarks>
    /// The color stops are an offset (or location) from 0 to 1.0 of the colors to create a smooth transition between.
    /// If you need the same effect as a CSS repeating linear or radial gradient, which ends at whatever its last offset
    /// is set to you can use the same color at each end (0 and 1.0) to get the same result in SVG or JSON.
    /// </remarks>
    public abstract class GradientPaint : Paint
    {
        internal bool Constructed;

        #region Constructors

        /// <summary>
        /// Create a <see cref="GradientPaint"/> from a dictionary. The stop can be 0 to 1.
        /// </summary>
        /// <param name="stops"></param>
        public GradientPaint(IDictionary<float, string> stops)
            : this(stops, Spot.Top, Spot.Bottom)
        {
        }
        /// <summary>
        /// Create a <see cref="GradientPaint"/> from a dictionary, specifying the direction of the gradient between given starting and ending spots.
        /// </summary>
        public GradientPaint(IDictionary<float, string> stops, Spot start, Spot end)
        {
            // stops must not be null, because the foreach throws on null.
            foreach (var kvp in stops)
            {
                float loc = kvp.Key;
                string color = kvp.Value;
                // Offset checks run in every build, and NaN and infinities fail IsFinite. The
                // color checks below are debug-only and let null colors through.
                if (!Util.IsFinite(loc) || loc > 1 || loc < 0)
                {
                    Trace.RangeError(loc, "0 <= loc <= 1", "GradientPaint.ColorStops:stops");
                }
                if (Diagram.Debug)
                {
                    if (color != null && !Brush.IsValidColor(color))
                    {
                        Trace.ArgumentError("stops", "Color \"" + color + "\" is not a valid color string for GradientPaint.ColorStops");
                    }
                }
            }
            Start = start;
            End = end;
            // Copying into a SortedDictionary makes ColorStops enumerate by ascending offset, and
            // later changes to the caller's dictionary do not show. The read-only wrapper keeps
            // ColorStops from being modified through this property.
            ColorStops = new ReadOnlyDictionary<float, string>(new SortedDictionary<float, string>(stops));
        }


        /// <summary>
        /// Create a gradient paint from various structured tuple pairs. Each stop can be from 0 to 1.
        /// </summary>
        /// <param name="stops">an array of ([0..1] float offset, <see cref="string"/> color)</param>
        public GradientPaint((float, string)[] stops)
            : this(stops, Spot.Top, Spot.Bottom)
        {
        }

        /// <summary>
        /// Create a gradient paint from a structured tuple, specifying the direction of the spot.
        /// </summary>
        public GradientPaint((float, string)[] stops, Spot start, Spot end)
        {
            // Unlike the dictionary form, the array may repeat an offset, and the later pair wins.
            // So [(0,"red"), (0,"blue")] keeps only blue at 0.
            var sortedStops = new SortedDictionary<float, string>();
            foreach (var kvp in stops)
            {
                float loc = kvp.Item1;
                string color = kvp.Item2;
                if (!Util.IsFinite(loc) || loc > 1 || loc < 0)
                {
                    Trace.RangeError(loc, "0 <= loc <= 1", "GradientPaint.ColorStops:stops");
                }
                if (Diagram.Debug)
                {
                    if (color != null && !Brush.IsValidColor(color))
                    {
                        Trace.ArgumentError("stops", "Color \"" + color + "\" is not a valid color string for GradientPaint.ColorStops");
                    }
                }
                sortedStops[loc] = color;
            }
            Start = start;
            End = end;
            ColorStops = new ReadOnlyDictionary<float, string>(sortedStops);
        }

        /// <summary>
        /// Create a copy of a GradientPaint.
        /// </summary>
        public GradientPaint(GradientPaint p)
        {
            // Shares the source's read-only ColorStops instance instead of copying it.
            Start = p.Start;
            End = p.End;
            ColorStops = p.ColorStops;
        }
        #endregion Constructors

        #region Properties
        /// <summary>
        /// Gets where the gradient should originate.
        /// </summary>
        public Spot Start { get; }

        /// <summary>
        /// Gets where the gradient should end.
        /// </summary>
        public Spot End { get; }

        /// <summary>
        /// Gets the mapping of float position to HTML color.
        /// </summary>
        public IReadOnlyDictionary<float, string> ColorStops { get; }
        #endregion
        #region Methods
        // produce the same color stops, but with the colors lightened
        private protected IDictionary<float, string> LightenedStops(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            // Offsets are kept and each color is lightened on its own. The result is copied again
            // by the constructor that receives it.
            var dict = new SortedDictionary<float, string>();
            foreach (var item in ColorStops)
            {
                dict[item.Key] = Colors.Lighten(item.Value, fraction, mode);
            }
            return dict;
        }
        // produce the same color stops, but with the colors darkened
        private protected IDictionary<float, string> DarkenedStops(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            var dict = new SortedDictionary<float, string>();
            foreach (var item in ColorStops)
            {
                dict[item.Key] = Colors.Darken(item.Value, fraction, mode);
            }
            return dict;
        }
        #endregion Methods
    }
    #endregion GradientPaint

    #region LinearGradientPaint

    /// <summary>
    /// This subclass of <see cref="GradientPaint"/> is a gradient that draws the gradient in a straight line from the <see cref="GradientPaint.Start"/>
    /// spot to the <see cref="GradientPaint.End"/> spot.
    /// </summary>
    /// <remarks>
    /// Normally the gradient is applied uniformly over the area within the <c>Figure</c> in question.
    /// </remarks>
    public sealed class LinearGradientPaint : GradientPaint
    {
        #region Constructors
        /// <summary>
        /// Construct a <see cref="LinearGradientPaint"/> from a provided <see cref="IDictionary{TKey, TValue}"/>.
        /// </summary>
        public LinearGradientPaint(IDictionary<float, string> stops)
            : base(stops)
        {
        }

        /// <summary>
        /// Construct a <see cref="LinearGradientPaint"/> from a provided <see cref="IDictionary{TKey, TValue}"/>, from start spot to end spot.
        /// </summary>
        public LinearGradientPaint(IDictionary<float, string> stops, Spot start, Spot end)
           : base(stops, start, end)
        {
        }

        /// <summary>
        /// Construct a <see cref="LinearGradientPaint"/> from a provided <see cref="ValueTuple{T1, T2}"/> of offset/color pairs (<see cref="float"/>, <see cref="string"/>).
        /// </summary>
        public LinearGradientPaint((float, string)[] stops)
            : base(stops)
        {
        }

        /// <summary>
        /// Construct a <see cref="LinearGradientPaint"/> from a provided <see cref="ValueTuple{T1, T2}"/> of offset/color pairs (<see cref="float"/>, <see cref="string"/>), from start spot to end spot.
        /// </summary>
        public LinearGradientPaint((float, string)[] stops, Spot start, Spot end)
            : base(stops, start, end)
        {
        }

        /// <summary>
        /// Construct a <see cref="LinearGradientPaint"/> from an existing <see cref="LinearGradientPaint"/>.
        /// </summary>
        public LinearGradientPaint(LinearGradientPaint p) : base(p)
        {
        }
        #endregion Constructors

        #region Methods
        /// <inheritdoc/>
        public override Paint Lighten(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            // Start and End carry over unchanged; only the stop colors change.
            return new LinearGradientPaint(LightenedStops(fraction, mode), Start, End);
        }
        /// <inheritdoc/>
        public override Paint Darken(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            return new LinearGradientPaint(DarkenedStops(fraction, mode), Start, End);
        }
        #endregion

        #region Object/Equality methods
        /// <inheritdoc />
        public override string ToString()
        {
            var str = "LinearGradientPaint(";
            str += "Start: " + Start.ToString() + ", End: " + End.ToString();
            if (ColorStops != null)
            {
                str += ", ColorStops: [";
                foreach (var kvp in ColorStops)
                {
                    // Offsets use current-culture float formatting, so they may print with a comma
                    // decimal separator.
                    str += " " + kvp.Key.ToString() + ":" + kvp.Value;
                }
                str += " ]";
            }
            str += ")";
            return str;
        }
        #endregion
    }
    #endregion LinearGradientPaint

    #region RadialGradientPaint
    /// <summary>
    /// This <see cref="GradientPaint"/> draws a radial gradient from the <see cref="GradientPaint.Start"/> spot
    /// and outward to the <see cref="GradientPaint.End"/> spot.
    /// </summary>
    /// <remarks>
    /// Each of the <see cref="GradientPaint.ColorStops"/>
    /// specifies a color offset between 0 and 1 and the color to be drawn there.
    /// Normally the gradient is applied uniformly over the area within the <c>Figure</c> in question.
    /// <para>
    /// By default the center of the
    /// gradient circle is the <see cref="Go.Spot.Center"/>
    /// of the object and the outer edge of the gradient is large enough so that
    /// all parts of the <c>Shape</c> have the same gradient effects; however the starting circle does not have to be so centered.
    /// You can specify <see cref="GradientPaint.Start"/> and <see cref="GradientPaint.End"/>
    /// values less than 0 or more than 1 to specify the center (<see cref="GradientPaint.Start"/>) and the edge (<see cref="GradientPaint.End"/>). 
    /// <c>StartRadius</c> will be by default <c>0</c>.
    /// This means that the result may not be "circular" as measured in the device space.
    /// </para>
    /// </remarks>
    public class RadialGradientPaint : GradientPaint
    {
        #region Constructors, common
        /// <summary>
        /// Defaults <see cref="Spot"/>s for Start and End to center, <c>double.NaN</c> for EndRadius and zero for StartRadius.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops)
            : this(stops, Spot.Center, Spot.Center)
        {
        }

        /// <summary>
        /// Defaults to center for End, <c>double.NaN</c> for EndRadius and zero for StartRadius.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops, Spot start)
             : this(stops, start, Spot.Center)
        {
        }

        /// <summary>
        /// Defaults  <c>double.NaN</c> for EndRadius and zero for StartRadius.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops, Spot start, Spot end)
            : base(stops, start, end)
        {
            // These are set directly without range checks; the values are ones the validated
            // constructor accepts.
            StartRadius = 0;
            EndRadius = double.NaN;
        }

        /// <summary>
        /// Defaults to center for both Start and End,
        /// and <c>double.NaN</c> for EndRadius.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops, double startRadius)
            : this(stops, Spot.Center, Spot.Center, startRadius, double.NaN)
        {
        }

        /// <summary>
        /// Defaults to center for both Start and End.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops, double startRadius, double endRadius)
            : this(stops, Spot.Center, Spot.Center, startRadius, endRadius)
        {
        }

        /// <summary>
        /// Defaults to <c>double.NaN</c> for EndRadius.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops, Spot start, double startRadius)
            : this(stops, start, Spot.Center, startRadius, double.NaN)
        {
        }

        /// <summary>
        /// Constructs <see cref="RadialGradientPaint"/> from an <c>IDictionary</c> of <c>string</c> color stops.
        /// </summary>
        public RadialGradientPaint(IDictionary<float, string> stops, Spot start, Spot end, double startRadius, double endRadius)
            : base(stops, start, end)
        {
            // startRadius must be finite and non-negative.
            if (!Util.IsFinite(startRadius) || startRadius < 0)
            {
                Trace.RangeError(startRadius, ">= zero", "RadialGradientPaint.StartRadius:startRadius");
            }
            // NaN passes both tests, being neither infinite nor below zero, which is how the
            // default unset end radius gets through. Infinite or negative values are reported.
            if (double.IsInfinity(endRadius) || endRadius < 0)
            {
                Trace.RangeError(endRadius, ">= zero", "RadialGradientPaint.EndRadius:endRadius");
            }
            StartRadius = startRadius;
            EndRadius = endRadius;
        }

        /// <summary>
        /// Template color stops from a structure sent to this paint's constructor.
        /// Defaults to centered Start/End and <c>double.NaN</c> for EndRadius and zero for StartRadius.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops)
            : this(stops, Spot.Center, Spot.Center)
        {
        }

        /// <summary>
        /// Defaults to centered End and <c>double.NaN</c> for EndRadius and zero for StartRadius.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops, Spot start)
            : this(stops, start, Spot.Center)
        {
        }

        /// <summary>
        /// Defaults <c>double.NaN</c> for EndRadius and zero for StartRadius.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops, Spot start, Spot end)
            : base(stops, start, end)
        {
            StartRadius = 0;
            EndRadius = double.NaN;
        }

        /// <summary>
        /// Create a gradient paint from a structured tuple. Defaults to centered Start/End and <c>double.NaN</c> for EndRadius.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops, double startRadius)
            : this(stops, Spot.Center, Spot.Center, startRadius, double.NaN)
        {
        }

        /// <summary>
        /// Create a gradient paint from a structured tuple, specifying start/end radius. Defaults to centered Start/End.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops, double startRadius, double endRadius)
            : this(stops, Spot.Center, Spot.Center, startRadius, endRadius)
        {
        }

        /// <summary>
        /// Create a gradient paint from a structured tuple, specifying start spot and radius. Defaults to centered End and <c>double.NaN</c> for EndRadius.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops, Spot start, double startRadius)
            : this(stops, start, Spot.Center, startRadius, double.NaN)
        {
        }

        /// <summary>
        /// Create a gradient paint from a structured tuple, specifying start and end spots and start and end radius.
        /// </summary>
        public RadialGradientPaint((float, string)[] stops, Spot start, Spot end, double startRadius, double endRadius)
            : base(stops, start, end)
        {
            if (!Util.IsFinite(startRadius) || startRadius < 0)
            {
                Trace.RangeError(startRadius, ">= zero", "RadialGradientPaint.StartRadius:startRadius");
            }
            if (double.IsInfinity(endRadius) || endRadius < 0)
            {
                Trace.RangeError(endRadius, ">= zero", "RadialGradientPaint.EndRadius:endRadius");
            }
            StartRadius = startRadius;
            EndRadius = endRadius;
        }

        /// <summary>
        /// Construct a new <see cref="RadialGradientPaint"/> from an existing <see cref="RadialGradientPaint"/>, making a copy.
        /// </summary>
        public RadialGradientPaint(RadialGradientPaint p) : base(p)
        {
            // ColorStops is shared through the base copy constructor; only the radii are copied
            // here.
            StartRadius = p.StartRadius;
            EndRadius = p.EndRadius;
        }
        #endregion Constructors
        #region Properties
        /// <summary>
        /// Gets the starting radius in user space, defaulting to zero.
        /// </summary>
        public double StartRadius { get; }

        /// <summary>
        /// Gets the ending radius in user space, defaulting to <see cref="double.NaN"/>.
        /// </summary>
        public double EndRadius { get; }
        #endregion Properties
        #region Methods

        /// <inheritdoc />
        /// <remarks>
        /// This returns a new instance and leaves
        /// this object unmodified.
        /// </remarks>
        public override Paint Lighten(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            // Spots and radii carry over, and the radii go through the same range checks again.
            return new RadialGradientPaint(LightenedStops(fraction, mode), Start, End, StartRadius, EndRadius);
        }
        /// <inheritdoc />
        /// <remarks>
        /// This returns a new instance and leaves
        /// this object unmodified.
        /// </remarks>
        public override Paint Darken(double fraction = 0.2, ColorSpace mode = ColorSpace.Oklch)
        {
            return new RadialGradientPaint(DarkenedStops(fraction, mode), Start, End, StartRadius, EndRadius);
        }
        #endregion Methods

        #region Object/Equality methods
        /// <inheritdoc />
        public override string ToString()
        {
            var str = "RadialGradientPaint(";
            str += "Start: " + Start.ToString() + ", End: " + End.ToString() + ", StartRadius: " + StartRadius.ToString() + ", EndRadius: " + EndRadius.ToString();
            if (ColorStops != null)
            {
                str += ", ColorStops: [";
                foreach (var kvp in ColorStops)
                {
                    str += " " + kvp.Key.ToString() + ":" + kvp.Value;
                }
                str += " ]";
            }
            str += ")";
            return str;
        }
        #endregion Object/Equality methods
    }
    #endregion // RadialGradientPaint
}
