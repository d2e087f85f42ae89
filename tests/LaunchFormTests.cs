/*
 * Tests one alert's answers end to end through Host.Show, which calls Exports.ShowLaunchForm on
 * its own STA thread and runs the drive callback once the form is visible and enabled. The
 * callback reads or clicks the Telerik controls on the form's thread; after the thread ends, the
 * test checks the return value and the fields of LaunchFormOutput. The cases cover Allow with its
 * scope choices, the caption, Block and Esc, closing unanswered, an unsigned program and a null
 * signature.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using SharpForms;
using Telerik.WinControls.UI;
using Xunit;

namespace SharpForms.Tests {
  public class LaunchFormTests {
    [Fact]
    public void AllowReturnsTheChoicesAndShowsTheProgram() {
      string application = null, folder = null, signer = null;
      LaunchFormOutput output;
      // Nothing but Allow is touched here, so the flags asserted below are the form's defaults.
      int ret = Host.Show(out output, "/opt/acme/bin/tool.exe", "Acme Corp", drive: form => {
        application = Host.Get<RadLabel>(form, "lblApplication").Text;
        folder = Host.Get<RadLabel>(form, "lblLocation").Text;
        signer = Host.Get<RadLabel>(form, "lblCompany").Text;
        Host.Get<RadButton>(form, "cmdAllow").PerformClick();
      });
      // 1 is returned when the alert was shown and answered, whichever button ended it.
      Assert.Equal(1, ret);
      Assert.Equal(LaunchFormResult.Allow, output.DialogResult);
      Assert.Equal("Allow", output.ClickedButtonText);
      Assert.True(output.IsApplySignature);
      Assert.True(output.IsApplyAlways);
      // The program path is split: the file name shows as the application and its directory as the
      // folder.
      Assert.Equal(new[] { "tool.exe", "/opt/acme/bin", "Acme Corp" }, new[] { application, folder, signer });

      // Choosing the application and clearing Always turns both apply flags off.
      ret = Host.Show(out output, "/opt/acme/bin/tool.exe", "Acme Corp", drive: form => {
        Host.Get<RadRadioButton>(form, "optApplication").PerformClick();
        Host.Get<RadCheckBox>(form, "chkAlways").Checked = false;
        Host.Get<RadButton>(form, "cmdAllow").PerformClick();
      });
      Assert.Equal(LaunchFormResult.Allow, output.DialogResult);
      Assert.False(output.IsApplySignature);
      Assert.False(output.IsApplyAlways);
    }

    [Fact]
    public void TheCaptionIsTheAlertTitle() {
      string caption = null;
      LaunchFormOutput output;
      Host.Show(out output, "/opt/acme/bin/tool.exe", "Acme Corp", drive: form => {
        caption = form.Text;
        Host.Get<RadButton>(form, "cmdDeny").PerformClick();
      });
      Assert.Equal(Host.Title, caption);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void BlockAndEscDeny(bool escape) {
      LaunchFormOutput output;
      int ret = Host.Show(out output, "/opt/acme/bin/tool.exe", "Acme Corp", drive: form => {
        if (escape) {
          // Esc goes through the form's key handling and is reported the same as the Block button,
          // with its text.
          Host.Raise(form, typeof(Form), "ProcessDialogKey", Keys.Escape);
        } else {
          Host.Get<RadButton>(form, "cmdDeny").PerformClick();
        }
      });
      Assert.Equal(1, ret);
      Assert.Equal(LaunchFormResult.Deny, output.DialogResult);
      Assert.Equal("Block", output.ClickedButtonText);
    }

    // FormManager reads the result in its FormClosed handler, so it must be set by then. Once
    // closed, the alert is disposed, and its auto-close timer stops with it.
    [Fact]
    public void AnUnansweredAlertClosesItself() {
      DialogResult atClose = DialogResult.None;
      LaunchForm shown = null;
      LaunchFormOutput output;
      Stopwatch watch = Stopwatch.StartNew();
      // The drive callback only hooks FormClosed, so no button is clicked and the handler sees the
      // result the form holds when it closes.
      int ret = Host.Show(out output, "/opt/acme/bin/tool.exe", "Acme Corp", autoCloseSeconds: 2,
                          drive: form => form.FormClosed += (s, e) => { shown = form; atClose = form.DialogResult; });
      Assert.Equal(1, ret);
      Assert.Equal(LaunchFormResult.AutoClosed, output.DialogResult);
      Assert.Equal(DialogResult.Ignore, atClose);
      // No button ended the alert, so no button text is reported.
      Assert.Null(output.ClickedButtonText);
      // The lower bound checks the 2-second wait was kept; the upper bound allows for the thread
      // and form starting.
      Assert.InRange(watch.Elapsed.TotalSeconds, 1.5, 8);
      Assert.True(shown.IsDisposed);
      // The private timer1 field is read through reflection from the disposed form to check that
      // it stopped.
      var timer = (Timer)typeof(LaunchForm).GetField("timer1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(shown);
      Assert.False(timer.Enabled);
    }

    [Fact]
    public void AnUnsignedProgramCanOnlyBeRuledByApplication() {
      bool applicationEnabled = true, companyEnabled = true, applicationChosen = false;
      LaunchFormOutput output;
      // A signature of only spaces counts as unsigned: both scope choices are disabled and the
      // application scope is forced.
      int ret = Host.Show(out output, "/tmp/unsigned.exe", "  ", drive: form => {
        var optApplication = Host.Get<RadRadioButton>(form, "optApplication");
        applicationEnabled = optApplication.Enabled;
        companyEnabled = Host.Get<RadRadioButton>(form, "optCompany").Enabled;
        applicationChosen = optApplication.IsChecked;
        Host.Get<RadButton>(form, "cmdAllow").PerformClick();
      });
      Assert.Equal(1, ret);
      Assert.False(applicationEnabled);
      Assert.False(companyEnabled);
      Assert.True(applicationChosen);
      Assert.False(output.IsApplySignature);
    }

    [Fact]
    public void ANullSignatureReturnsZeroWithTheMessage() {
      // DialogResult is preset so that the test can show a failed call leaves it unchanged.
      var output = new LaunchFormOutput { DialogResult = LaunchFormResult.Deny };
      int ret = Exports.ShowLaunchForm(ref output, true, 0, "/tmp/tool.exe", null, Host.Title,
          "", "", "", "", "", "", "", "", "", "", "", "Allow", "Block");
      // 0 marks a failed call, with the reason in ExceptionMessage.
      Assert.Equal(0, ret);
      Assert.False(string.IsNullOrEmpty(output.ExceptionMessage));
      Assert.Equal(LaunchFormResult.Deny, output.DialogResult);
    }
  }
}
