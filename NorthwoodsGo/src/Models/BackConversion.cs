namespace Northwoods.Go.Models;

/// <summary>
/// Converts a target value back to a source value for a two-way Binding, given the source data and the
/// model (null when there is none).
/// </summary>
public delegate object BackConversion(object val, object source, IModel model);
