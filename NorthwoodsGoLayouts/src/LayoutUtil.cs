/*
 * Exposes an internal helper that forwards finiteness checks to double.IsFinite.
 */
namespace Northwoods.Go.Layouts;

internal static class LayoutUtil
{
    /// <summary>
    /// Returns false for NaN and both infinities, otherwise true.
    /// </summary>
    internal static bool IsFinite(double d) => double.IsFinite(d);
}
