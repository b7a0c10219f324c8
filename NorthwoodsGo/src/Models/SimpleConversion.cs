namespace Northwoods.Go.Models;

/// <summary>
/// Converts a Binding value from one side to the other, given only that value.
/// </summary>
public delegate object SimpleConversion(object val);
