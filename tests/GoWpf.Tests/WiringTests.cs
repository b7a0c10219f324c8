/*
 * Checks predefined elements built by name with Builder.Make. The checks cover the CheckBox's
 * inner button and click wiring, and the PanelExpanderButton's icon tracking the visibility of the
 * element it names. They also check that bindings inside an adornment read the adorned part's
 * data.
 */
using Northwoods.Go;
using Xunit;
using System.Collections.Generic;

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
    // The toggle is set as Click while the extra-action slot _DoClick stays empty.
    Assert.Null(cb["_DoClick"]);
  }

  [Fact]
  public void PanelExpanderButtonIconFollowsTheElementItCollapses() {
    var btn = Builder.Make<Panel>("PanelExpanderButton", "LIST");
    var list = new Shape { Name = "LIST" };
    var n = new Node();
    n.Add(list, btn);
    n.Data = new object();
    var icon = (Shape)btn.FindElement("ButtonIcon");
    var open = icon.GeometryString;
    list.Visible = false;
    Assert.NotEqual(open, icon.GeometryString);
    list.Visible = true;
    Assert.Equal(open, icon.GeometryString);
  }

  [Fact]
  public void AnAdornmentReadsTheDataOfThePartItAdorns() {
    var n = new Node();
    n.Add(new Shape());
    n.Data = new Dictionary<string, object> { ["key"] = "Alpha" };
    var text = new TextBlock();
    text.Bind(new Northwoods.Go.Models.Binding("Text", "key"));
    var ad = new Adornment();
    ad.Add(text);
    // No data is set on the adornment; the text is filled from the node's dictionary once
    // AdornedElement is set.
    ad.AdornedElement = n;
    Assert.Equal("Alpha", text.Text);
  }
}
