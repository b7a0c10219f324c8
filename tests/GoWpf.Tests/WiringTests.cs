using Northwoods.Go;
using Xunit;

namespace GoWpf.Tests;

public class WiringTests {
  [Fact]
  public void CheckBoxIsMadeWithItsInnerButtonAndDoesNotClickItself() {
    var cb = Builder.Make<Panel>("CheckBox", "checked");
    var inner = cb.FindElement("Button");
    Assert.NotNull(inner);
    Assert.False(inner.IsActionable);
    Assert.True(cb.IsActionable);
    // the toggle would call itself again if it were also the user's extra action
    Assert.NotNull(cb.Click);
    Assert.Null(cb["_DoClick"]);
  }
}
