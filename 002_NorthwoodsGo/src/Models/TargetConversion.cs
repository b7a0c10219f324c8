namespace Northwoods.Go.Models;

public delegate object TargetConversion(object val, object target);
