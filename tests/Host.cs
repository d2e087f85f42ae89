using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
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

    public static bool WaitFor(Func<bool> condition, double seconds = 10) {
      Stopwatch watch = Stopwatch.StartNew();
      while (watch.Elapsed.TotalSeconds < seconds) {
        try {
          if (condition()) {
            return true;
          }
        } catch (InvalidOperationException) { // OpenForms changed under the enumeration
        }
        Thread.Sleep(50);
      }
      return false;
    }

    // Raises a protected event method of a control, such as OnClick or ProcessDialogKey, on the
    // control's own thread. Mono disables every alert but the newest, so an older one is clicked
    // this way rather than through PerformClick.
    public static object Raise(Control control, Type owner, string method, params object[] args) {
      MethodInfo info = owner.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance);
      return Run(control, () => info.Invoke(control, args));
    }

    // Runs an action on the control's thread, with a bound: under Mono a thread was seen to stop
    // taking its messages.
    public static object Run(Control control, Func<object> action) {
      if (!control.InvokeRequired) {
        return action();
      }
      IAsyncResult result = control.BeginInvoke(action);
      Assert.True(result.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)), "the alert's thread did not answer");
      return control.EndInvoke(result);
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

  // One alert that a host thread keeps open, reached from the test's thread.
  sealed class Alert {
    public int Ret = -99;
    public LaunchFormOutput Output;
    public LaunchForm Form;
    private Thread thread;

    public static Alert Open(string programName, int autoCloseSeconds = 0, bool stack = true) {
      var alert = new Alert();
      alert.thread = Host.Start((r, o) => { alert.Ret = r; alert.Output = o; }, programName, "Acme Corp",
                                autoCloseSeconds, null, stack);
      Assert.True(Host.WaitFor(() => (alert.Form = Host.Find(programName)) != null && alert.Form.Visible),
                  programName + " was not shown");
      // libgdiplus crashed when two threads drew text at once, so the next alert waits until this
      // one has drawn itself.
      Host.Run(alert.Form, () => {
        foreach (Control c in alert.Form.FindAll().Prepend(alert.Form)) {
          c.Update();
        }
        return null;
      });
      return alert;
    }

    public void Click(string button) {
      Host.Raise(Host.Get<Button>(Form, button), typeof(Control), "OnClick", EventArgs.Empty);
    }

    public void Join() {
      Assert.True(thread.Join(TimeSpan.FromSeconds(20)), "the alert did not close");
    }

    // Closes whatever a test left open, newest first, so that the next test starts with no alert.
    // Mono ignores Close() on a disabled form, so the result is set instead, as a button's would be.
    public static void CloseAll(params Alert[] alerts) {
      foreach (Alert alert in alerts.Reverse().Where(a => a != null && a.thread.IsAlive)) {
        alert.Form.BeginInvoke(new Action(() => alert.Form.DialogResult = DialogResult.Cancel));
        alert.thread.Join(TimeSpan.FromSeconds(5));
      }
    }
  }
}
