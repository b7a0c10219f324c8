namespace Northwoods.Go.Models;

public delegate object SimpleConversion(object val);
