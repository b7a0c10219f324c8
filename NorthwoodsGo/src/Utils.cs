using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

#nullable disable

namespace Northwoods.Go
{
  /// <summary>
  /// An attribute used throughout GoDiagram to mark things that are not yet documented.
  /// </summary>
  [Undocumented]
  [AttributeUsage(AttributeTargets.All)]
  public sealed class UndocumentedAttribute : Attribute
  {
    /// <summary>
    /// The attribute marks itself, so the marker type is covered by its own rule.
    /// </summary>
    [Undocumented]
    public UndocumentedAttribute() { }
  }

  /// <summary>
  /// Some extension methods for use within the library.
  /// </summary>
  internal static class ExtensionMethods
  {
    /// <summary>
    /// Determines whether the value is equal to the default value for its type.
    /// </summary>
    /// <typeparam name="T">The type of the value.</typeparam>
    /// <param name="value">The value to check.</param>
    /// <returns><c>true</c> if the value is default(T); otherwise, <c>false</c>.</returns>
    public static bool IsDefault<T>(this T value) => EqualityComparer<T>.Default.Equals(value, default);

    /// <summary>
    /// Removes a range of items from the list.
    /// </summary>
    /// <typeparam name="T">The type of the elements in the list.</typeparam>
    /// <param name="list">The list to remove items from.</param>
    /// <param name="index">The zero-based starting index of the range of elements to remove.</param>
    /// <param name="count">The number of elements to remove.</param>
    public static void RemoveRange<T>(this IList<T> list, int index, int count)
    {
      // List<T> removes the whole range with a single shift; any other IList falls back to
      // removing one item at a time.
      if (list is List<T> concreteList)
      {
        // We know that List<T> implements RemoveRange, so casting allows us to use that method.
        concreteList.RemoveRange(index, count);
      }
      else
      {
        for (int i = 0; i < count; i++)
        {
          // Each removal shifts the following items down, so the same index is removed count
          // times; a count of 0 removes nothing.
          list.RemoveAt(index);
        }
      }
    }

    /// <summary>
    /// A method for determining if a string contains a substring. (This overload is missing from .NET Core)
    /// </summary>
    /// <param name="source">a string</param>
    /// <param name="value">a string</param>
    /// <param name="comparison">a <see cref="System.StringComparison"/> value</param>
    /// <returns>true if <paramref name="value"/> is within <paramref name="source"/></returns>
    public static bool Contains(this string source, string value, StringComparison comparison)
      => source?.IndexOf(value, comparison) >= 0;
  }

  /// <summary>
  /// A reference to a gradient, to avoid value lookup
  /// </summary>
  internal readonly struct GradientRef
  {
      public GradientRef(int uid, double width, double height) => (UID, Width, Height) = (uid, width, height);

      public int UID { get; }

      public double Width { get; }

      public double Height { get; }

      public override string ToString() => $"GradientRef({UID})";
  }

  #region Structures
  /// <summary>
  /// A scroll information structure
  /// </summary>
  internal readonly struct ScrollInfo
  {
    /// <summary>
    /// The total width of the scrolling viewport
    /// </summary>
    public double Width { get; init; }
    /// <summary>
    /// The total height of the scrolling viewport
    /// </summary>
    public double Height { get; init; }
    /// <summary>
    /// The width of the scrolling viewport visible to the user
    /// </summary>
    public double ClientWidth { get; init; }
    /// <summary>
    /// The height of the scrolling viewport visible to the user
    /// </summary>
    public double ClientHeight { get; init; }
    /// <summary>
    /// The offset from the edge of the scrolling viewport
    /// </summary>
    public double Left { get; init; }
    /// <summary>
    /// The offset from the top of the scrolling viewport
    /// </summary>
    public double Top { get; init; }
    /// <summary>
    /// Usually 0
    /// </summary>
    public double CanvasLeft { get; init; }
  }
  #endregion

  #region Navigation

  /// <summary>
  /// A trace utility functions, it unifies all messages.
  /// </summary>
  internal static class Trace
  {
    /// <summary>
    /// This will write a message to the trace output when <see cref="Diagram.Debug" /> is true.
    /// </summary>
    /// <param name="msg">The message to trace.</param>
    public static void Debug(string msg)
    {
      // System.Diagnostics.Trace must be fully qualified because this class is also named Trace,
      // so an unqualified Trace would bind to this class.
      if (Diagram.Debug) System.Diagnostics.Trace.WriteLine(msg);
    }

    /// <summary>
    /// This will send a message to the currently registered trace delegate.
    /// </summary>
    /// <param name="msg">The message to trace.</param>
    public static void Info(string msg)
    {
      // Info and Warn always emit; only Debug checks Diagram.Debug.
      System.Diagnostics.Trace.TraceInformation(msg);
    }

    /// <summary>
    /// This will send a warning message to the currently registered trace delegate.
    /// </summary>
    /// <param name="msg">The message to trace.</param>
    public static void Warn(string msg)
    {
      System.Diagnostics.Trace.TraceWarning(msg);
    }

    /// <summary>
    /// This will send a message to the currently registered trace delegate, and it will throw a <c>InvalidOperationException</c>.
    /// </summary>
    /// <param name="msg">The message to trace.</param>
    public static void Error(string msg)
    {
      System.Diagnostics.Trace.TraceError(msg);
      // This always throws after tracing, so callers never continue past a call to Error(string).
      throw new InvalidOperationException(msg);
    }

    /// <summary>
    /// This will simply return the <c>Exception</c> passed in, but it will also send its message to the currently registered trace delegate.
    /// Use this for cases where an exception must be thrown in a single expression, for instance inside the getter or setter of a property.
    /// </summary>
    /// <param name="ex">The exception to return.</param>
    /// <returns>The exception passed in.</returns>
    public static Exception Error(Exception ex)
    {
      // This does not throw, so callers write "throw Trace.Error(new ...)" to keep the throw in
      // one expression. ex must not be null, because its Message is read.
      System.Diagnostics.Trace.TraceError(ex.Message);
      return ex;
    }

    /// <summary>
    /// This will send a message to the currently registered trace delegate, and it will throw a <c>ArgumentException</c>.
    /// </summary>
    /// <param name="paramName">The name of the argument that caused the exception</param>
    /// <param name="msg">The message to trace.</param>
    public static void ArgumentError(string paramName, string msg)
    {
      System.Diagnostics.Trace.TraceError(msg);
      throw new ArgumentException(msg, paramName);
    }

    /// <summary>
    /// This will send a message to the currently registered trace delegate, and it will throw a <c>ArgumentNullException</c>.
    /// </summary>
    /// <param name="paramName">The name of the argument that cannot be null.</param>
    /// <param name="msg">The message to trace.</param>
    public static void ArgumentNullError(string paramName, string msg)
    {
      System.Diagnostics.Trace.TraceError(msg);
      throw new ArgumentNullException(paramName, msg);
    }

    /// <summary>
    /// This will send a message to the currently registered trace delegate, and it will throw a <c>ArgumentOutOfRangeException</c>.
    /// </summary>
    /// <param name="paramName">The name of the argument that caused the exception.</param>
    /// <param name="msg">The message to trace.</param>
    public static void ArgumentRangeError(string paramName, string msg)
    {
      System.Diagnostics.Trace.TraceError(msg);
      throw new ArgumentOutOfRangeException(paramName, msg);
    }

    /// <summary>
    /// Extract the parameter name from a string such as "value: value.Something";
    /// returns "value" when there is no colon.
    /// </summary>
    /// <param name="name"></param>
    /// <returns></returns>
    private static string ParamName(string name)
    {
        // Examples: "value: value.Something" gives "value", "a: b" gives "b", and a plain member
        // name with no colon gives "value", the implicit parameter of a property setter.
        int colonIndex = name.IndexOf(':');
        if (colonIndex < 0)
            return "value";

        string rest = name.Substring(colonIndex + 1).Trim();
        int dotIndex = rest.IndexOf('.');
        return dotIndex >= 0 ? rest.Substring(0, dotIndex) : rest;
    }

    private static void OutOfRange(string name, object val, string msg)
    {
        // A null val adds nothing after the colon.
        System.Diagnostics.Trace.TraceError(msg + ": " + val?.ToString());
        // val is passed on as the exception's ActualValue, and the parameter name comes from
        // ParamName.
        throw new ArgumentOutOfRangeException(ParamName(name), val, msg);
    }

    /// <summary>
    /// Reports a parameter or setter value that fell outside the allowed
    /// range. Captures the name of the calling property or method, and
    /// requires that you provide the range as a string.
    /// </summary>
    /// <param name="val"></param>
    /// <param name="range"></param>
    /// <param name="name"></param>
    public static void RangeError(object val, string range, [CallerMemberName] string name = "")
    {
        // With CallerMemberName inside a setter, name is the property name. For example,
        // RangeError(-1, "[0, 1]") from a Scale setter traces "Scale is not in the range [0, 1]:
        // -1" and reports the parameter "value".
        OutOfRange(name, val, name + " is not in the range " + range);
    }

    /// <summary>
    /// Reports a range violation by naming the enclosing class explicitly.
    /// </summary>
    /// <param name="val"></param>
    /// <param name="range"></param>
    /// <param name="classtype"></param>
    /// <param name="member"></param>
    public static void RangeError(object val, string range, Type classtype, [CallerMemberName] string member = "")
    {
        // This is the same as above but prefixes the class name without its namespace, as in
        // "Diagram.Scale is not in the range ...".
        OutOfRange(member, val, $"{classtype.Name}.{member} is not in the range {range}");
    }

    /// <summary>
    /// Reports an attempt to assign NaN or an unrepresentable number.
    /// </summary>
    /// <param name="val"></param>
    /// <param name="name"></param>
    public static void NumberError(object val, [CallerMemberName] string name = "")
    {
        OutOfRange(name, val, name + " must not be NaN or Infinity");
    }

    /// <summary>
    /// Reports an attempt to assign NaN by specifying the enclosing class.
    /// </summary>
    /// <param name="val"></param>
    /// <param name="classtype"></param>
    /// <param name="member"></param>
    public static void NumberError(object val, Type classtype, [CallerMemberName] string member = "")
    {
        OutOfRange(member, val, classtype.Name + "." + member + " must not be NaN or Infinity");
    }

    /// <summary>
    /// Traces a <see cref="System.InvalidOperationException" /> and throws the exception,
    /// used when a property of a frozen object is being set.
    /// </summary>
    /// <param name="obj">The object that is being attempted to change.</param>
    /// <param name="val">The value that the user is attempting to set.</param>
    public static void FrozenError(object obj, object val = null)
    {
      // obj must not be null, because its ToString is called before anything is traced.
      string msg = "The object is frozen, so its properties cannot be set: " + obj.ToString();
      if (val != null) msg += " to value: " + val.ToString();
      // Error always throws, so FrozenError never returns normally.
      Error(msg);
    }
  }
  #endregion

  #region Utilities

  /// <summary>
  /// Miscellaneous utility functions.
  /// </summary>
  internal static class Util
  {
    /// <summary>
    /// The key is the delegate paired with its diagram, so the same action debounces separately for
    /// each diagram. Delegates compare by target and method, so lambdas over different closures get
    /// separate entries.
    /// </summary>
    private static ConcurrentDictionary<(Action, Diagram?), CancellationTokenSource> _DebounceTokens = new();

    /// <summary>
    /// A replacement to setTimeout
    /// </summary>
    /// <param name="action">An action to execute</param>
    /// <param name="delay">Delay</param>
    /// <param name="srcDiagram"></param>
    /// <returns>A cancellation token that can be used with <see cref="ClearTimeout"/></returns>
    /// <remarks>
    /// The action is only performed when <paramref name="srcDiagram"/> is not null.
    /// Because the <paramref name="action"/> may be called after the <paramref name="delay"/>, it
    /// will dispatch the action to the UI thread of the <paramref name="srcDiagram"/> control.
    /// Dispatching is asynchronous, so the action may still be performed after the diagram object is disposed.
    /// </remarks>
    public static CancellationTokenSource SetTimeout(Action action, TimeSpan delay, Diagram? srcDiagram = null) =>
      SetTimeout(action, (int)Math.Min(Math.Max(delay.TotalMilliseconds, 0), int.MaxValue), srcDiagram);

    /// <inheritdoc cref="SetTimeout(Action, TimeSpan, Diagram?)"/>
    /// <param name="delay">Delay in milliseconds</param>
    public static CancellationTokenSource SetTimeout(Action action, int delay, Diagram? srcDiagram = null)
    {
      // This source is returned so ClearTimeout can cancel the delay before it elapses.
      var cts = new CancellationTokenSource();

      // Task.Delay treats -1 as an infinite wait and throws for anything lower. The TimeSpan
      // overload clamps to the range 0 to int.MaxValue, so -5 ms becomes 0.
      Task.Delay(delay, cts.Token).ContinueWith(t =>
      {
        // The continuation also runs when the delay is canceled, so the action is triggered only
        // when the delay runs to completion.
        if (t.IsCompleted && !t.IsCanceled && !t.IsFaulted)
        {
          // Without a diagram the action is never run, but the token is still returned.
          if (srcDiagram == null)
            return;

          // The continuation may run off the UI thread, so the action is queued on the control's
          // dispatcher. It runs inline when the diagram has no control or when this is already the
          // control's thread.
          if (srcDiagram.Control is { } ui && !ui.CheckAccess())
            ui.Dispatcher.InvokeAsync(action);
          else
            action();
        }
      });

      return cts;
    }

    /// <summary>
    /// A convenience method to cancel a delayed action created with <see cref="SetTimeout(Action, int, Diagram?)" />
    /// </summary>
    /// <param name="cts">The <see cref="CancellationTokenSource"/> returned by SetTimeout</param>
    public static void ClearTimeout(CancellationTokenSource cts)
    {
      // This has no effect once the delay has completed; an action already queued on the
      // dispatcher still runs.
      cts.Cancel();
    }

    /// <summary>
    /// Runs action once, wait ms after the last call for the same action and diagram. With wait
    /// 300, calls at 0, 100 and 200 ms each cancel the earlier delay, so the action runs once at
    /// about 500 ms.
    /// </summary>
    public static void Debounce(Action action, int wait = 300, Diagram? srcDiagram = null)
    {
      var newToken = _DebounceTokens.AddOrUpdate((action, srcDiagram),
        addValueFactory: _ => new CancellationTokenSource(),
        updateValueFactory: (_, last) =>
        {
          // Canceling the previous source ends its pending delay, so only the newest call can
          // fire.
          last.Cancel();
          return new CancellationTokenSource();
        });

      Task.Delay(wait, newToken.Token).ContinueWith(t =>
      {
        if (t.IsCompleted && !t.IsCanceled && !t.IsFaulted)
        {
          // The entry is removed before running, so the next call for this pair starts a fresh
          // delay through the add path.
          _DebounceTokens.TryRemove((action, srcDiagram), out _);

          // As in SetTimeout, a null diagram means the action is never run.
          if (srcDiagram == null)
            return;

          if (srcDiagram.Control is { } ui && !ui.CheckAccess())
            ui.Dispatcher.InvokeAsync(action);
          else
            action();
        }
      });
    }

    /// <summary>
    /// checks if the value is equal to positive (or negative) infinity, or NaN
    /// </summary>
    /// <param name="d"></param>
    /// <returns><c>false</c> if the value is Infinity or NaN</returns>
    public static bool IsFinite(double d) => double.IsFinite(d);

    /// <summary>
    /// Null, primitives, enums, strings and the listed value types count as simple; arrays and any
    /// other class or struct do not.
    /// </summary>
    public static bool IsSimpleType(object? o)
    {
      if (o == null)
        return true;

      var type = o.GetType();
      return type.IsPrimitive
        || type.IsEnum
        || type == typeof(decimal)
        || type == typeof(string)
        || type == typeof(DateTime)
        || type == typeof(DateTimeOffset)
        || type == typeof(TimeSpan)
        || type == typeof(Guid)
        || type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>)
          && IsSimpleType(type.GetGenericArguments()[0]);
    }
  }
  #endregion
}
