namespace Northwoods.Go;

/// <summary>
/// Extension methods on double (ExtensionMethods in Utils.cs is not partial).
/// </summary>
internal static class DoubleExtensions {
  /// <summary>
  /// True when the number is NaN.
  /// </summary>
  public static bool IsNaN(this double d) { return double.IsNaN(d); }
}
