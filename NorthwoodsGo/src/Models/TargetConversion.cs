namespace Northwoods.Go.Models;

/// <summary>
/// Converts a source value to the value a Binding sets on its target, given the target element.
/// </summary>
public delegate object TargetConversion(object val, object target);
