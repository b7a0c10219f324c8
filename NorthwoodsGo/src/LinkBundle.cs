namespace Northwoods.Go;

/// <summary>
/// The links that connect the same two ports, in either direction. Each is routed apart from the
/// others by its place in <see cref="Links"/>.
/// </summary>
public class LinkBundle {
  internal GraphObject Port1;
  internal GraphObject Port2;
  internal List<Link> Links = new();

  // whether a link between these two ports belongs here
  internal bool Holds(GraphObject a, GraphObject b) {
    return (a == Port1 && b == Port2) || (a == Port2 && b == Port1);
  }

  // drops the links that no longer connect the two ports and reroutes the rest in their new places
  internal void Validate() {
    for (int i = Links.Count - 1; i >= 0; i--) {
      var l = Links[i];
      if (l._Bundle != this || !Holds(l.FromPort, l.ToPort)) {
        Links.RemoveAt(i);
        if (l._Bundle == this) l._Bundle = null;
      }
    }
    foreach (var l in Links) l.InvalidateRoute();
  }
}
