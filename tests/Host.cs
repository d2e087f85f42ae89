using System;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SharpForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SharpForms.Tests {
  // Calls Exports.ShowLaunchForm as a host's thread does, and drives the alert it opens from a
  // WinForms Timer on that thread, once the alert is shown.
  static class Host {
    public const string Title = "Program launch";

    public static T Get<T>(Form form, string name) where T : Control {
      return (T)form.Controls.Find(name, true).Single();
    }

    public static LaunchForm Find(string programName) {
      return Application.OpenForms.OfType<LaunchForm>().SingleOrDefault(
        f => Get<Label>(f, "lblApplication").Text == System.IO.Path.GetFileName(programName));
    }

    public static Thread Start(Action<int, LaunchFormOutput> done, string programName, string signature,
                               int autoCloseSeconds = 0, Action<LaunchForm> drive = null, bool stack = true) {
      var thread = new Thread(() => {
        var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (s, e) => {
          LaunchForm form = Find(programName);
          if (drive != null && form != null && form.Visible && form.Enabled) {
            timer.Stop();
            drive(form);
          }
        };
        timer.Start();
        var output = new LaunchFormOutput();
        int ret = Exports.ShowLaunchForm(ref output, stack, autoCloseSeconds, programName, signature,
            Title, "Program details", "A program wants to start.", "Application:", "Signed by:",
            "Folder:", "Apply to", "This application", "This company", "Take action", "Always",
            "Until reboot", "Allow", "Block");
        timer.Dispose();
        done(ret, output);
      });
      thread.IsBackground = true;
      thread.SetApartmentState(ApartmentState.STA);
      thread.Start();
      return thread;
    }

    public static int Show(out LaunchFormOutput output, string programName, string signature,
                           int autoCloseSeconds = 0, Action<LaunchForm> drive = null) {
      int ret = -99;
      var result = new LaunchFormOutput();
      Thread thread = Start((r, o) => { ret = r; result = o; }, programName, signature, autoCloseSeconds, drive);
      Assert.True(thread.Join(TimeSpan.FromSeconds(20)), "the alert did not close");
      output = result;
      return ret;
    }
  }
}
