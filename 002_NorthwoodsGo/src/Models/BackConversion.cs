namespace Northwoods.Go.Models;

public delegate object BackConversion(object val, object source, IModel model);
