/*
 * Drives TextEditingTool against a hidden editor object to check that text failing validation is
 * not set: the tool moves to the Invalid state, passes old and new text to the error function and
 * stays active.
 */
using Northwoods.Go;
using Northwoods.Go.Tools;
using Xunit;

namespace GoWpf.Tests;

public class ToolsTests {
  // an editor that is not shown, whose text the tool reads through its Value() method
  class FakeEditor : IHostInfo {
    public string Text = "";
    public string Value() { return Text; }
  }

  [Fact]
  public void RejectedTextIsNotSetAndReportsTheError() {
    var editor = new FakeEditor();
    var tb = new TextBlock("old") { Editable = true, TextEditor = editor };
    tb.TextValidation = (t, oldtext, newtext) => newtext != "bad";
    string reported = null;
    tb.ErrorFunction = (tool, oldtext, newtext) => reported = oldtext + ">" + newtext;
    var tet = new TextEditingTool { TextBlock = tb };
    tet.DoActivate();
    Assert.Equal(TextEditingState.Editing, tet.State);
    editor.Text = "bad";
    tet.AcceptText(TextEditingAccept.Enter);
    Assert.Equal(TextEditingState.Invalid, tet.State);
    Assert.Equal("old>bad", reported);
    Assert.Equal("old", tb.Text);
    Assert.True(tet.IsActive);
  }
}
