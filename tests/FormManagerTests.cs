/*
 * Tests where open alerts sit on screen and how they rearrange: stacked in columns from the
 * bottom-right corner of the working area, moved down when one closes, held in place while the
 * mouse moves over one, and dismissed by a newer alert when stacking is off. Alert.Open runs each
 * alert on its own host thread and returns once it is shown and drawn; the test thread then clicks
 * or waits, and the finally blocks call Alert.CloseAll so that no alert is left open for the next
 * test.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using SharpForms;
using Xunit;

namespace SharpForms.Tests {
  // The slots assume the README's 1024x600 screen: two alerts fit in a column.
  public class FormManagerTests {
    /// <summary>
    /// Counts slots from the bottom-right corner, so row 1 of column 1 is the corner slot. With a
    /// working area ending at (1024, 600) and a 300x250 alert, slot (1, 1) is (724, 350), (1, 2) is
    /// (724, 100) and (2, 1) is (424, 350).
    /// </summary>
    static Point Slot(Alert alert, int column, int row) {
      Rectangle area = Screen.PrimaryScreen.WorkingArea;
      Size size = alert.Form.Size;
      return new Point(area.Right - column * size.Width, area.Bottom - row * size.Height);
    }

    [Fact]
    public void AlertsStackAndTheSurvivorsMoveDownWhenOneIsAnswered() {
      Alert one = null, two = null, three = null;
      try {
        one = Alert.Open("/a/one.exe");
        two = Alert.Open("/b/two.exe");
        three = Alert.Open("/c/three.exe");
        Assert.Equal(Slot(one, 1, 1), one.Form.Location);
        Assert.Equal(Slot(two, 1, 2), two.Form.Location);
        // Column 1 is full with two alerts, so the third starts column 2 at its bottom.
        Assert.Equal(Slot(three, 2, 1), three.Form.Location);

        one.Click("cmdAllow");
        one.Join();
        Assert.Equal(LaunchFormResult.Allow, one.Output.DialogResult);
        // The survivors move on their own threads after one closes, so the test polls for the new
        // slots rather than asserting at once.
        Host.WaitFor(() => two.Form.Location == Slot(two, 1, 1) && three.Form.Location == Slot(three, 1, 2));
        Assert.Equal(Slot(two, 1, 1), two.Form.Location);
        Assert.Equal(Slot(three, 1, 2), three.Form.Location);
      } finally {
        Alert.CloseAll(one, two, three);
      }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnAutoCloseMovesNoAlertWhileTheMouseMovesOverOne(bool mouseMoves) {
      Alert one = null, two = null, three = null;
      try {
        // Only this alert closes itself, after 4 seconds, so its closing is the move the test
        // watches for.
        one = Alert.Open("/a/one.exe", autoCloseSeconds: 4);
        two = Alert.Open("/b/two.exe");
        three = Alert.Open("/c/three.exe");
        if (mouseMoves) {
          Point center = three.Form.Location + new Size(three.Form.Width / 2, three.Form.Height / 2);
          // Two moves are made because the first mouse move after an alert is placed is not taken
          // as user input.
          Cursor.Position = center;
          Thread.Sleep(200);
          Cursor.Position = center + new Size(5, 5);
          Assert.True(Host.WaitFor(() => three.Form.IsUserInput), "the mouse moves were not seen");
        }
        one.Join();
        Assert.Equal(LaunchFormResult.AutoClosed, one.Output.DialogResult);
        // The wait is cut to 2 seconds: with the mouse over an alert it is expected to time out
        // and return false.
        bool moved = Host.WaitFor(() => two.Form.Location == Slot(two, 1, 1) && three.Form.Location == Slot(three, 1, 2), 2);
        Assert.Equal(!mouseMoves, moved);
        if (mouseMoves) {
          Assert.Equal(Slot(two, 1, 2), two.Form.Location);
          Assert.Equal(Slot(three, 2, 1), three.Form.Location);
        }
      } finally {
        // Moving the cursor away keeps it from sitting over an alert in the next test.
        Cursor.Position = Point.Empty;
        Alert.CloseAll(one, two, three);
      }
    }

    [Fact]
    public void WithoutStackingANewAlertDismissesTheOpenOnes() {
      Alert one = null, two = null, three = null;
      try {
        one = Alert.Open("/a/one.exe", stack: false);
        two = Alert.Open("/b/two.exe", stack: false);
        // Opening two dismisses one, so one's thread ends without a click.
        one.Join();
        three = Alert.Open("/c/three.exe", stack: false);
        two.Join();
        Assert.Equal(LaunchFormResult.AutoClosed, one.Output.DialogResult);
        Assert.Equal(LaunchFormResult.AutoClosed, two.Output.DialogResult);
        // After three opens, both older alerts are gone and it is the only LaunchForm left open.
        Assert.Same(three.Form, Application.OpenForms.OfType<LaunchForm>().Single());
        three.Click("cmdDeny");
        three.Join();
        Assert.Equal(LaunchFormResult.Deny, three.Output.DialogResult);
      } finally {
        Alert.CloseAll(one, two, three);
      }
    }

    // A close or a move that reaches an alert before it is shown takes effect when it is shown.
    [Fact]
    public void APreemptedCloseOrMoveAppliesWhenTheAlertIsShown() {
      DialogResult closed = DialogResult.None;
      Point shownAt = Point.Empty;
      var thread = new Thread(() => {
        LaunchForm form = NewForm();
        // The close arrives before ShowDialog, so the form closes as soon as it is shown, with
        // Ignore as its result.
        form.ManagerClose();
        closed = form.ShowDialog();
        form = NewForm();
        form.ManagerMove(new Point(40, 30));
        form.Shown += (s, e) => { shownAt = form.Location; form.Close(); };
        form.ShowDialog();
      });
      // A background thread cannot keep the test process alive if the form never closes.
      thread.IsBackground = true;
      thread.Start();
      Assert.True(thread.Join(TimeSpan.FromSeconds(20)), "a preempted alert stayed open");
      Assert.Equal(DialogResult.Ignore, closed);
      Assert.Equal(new Point(40, 30), shownAt);
    }

    // The first mouse move after the alert is placed is ignored; a later one over any control in
    // it, here a label inside a group, is the user's.
    [Fact]
    public void TheFirstMouseMoveIsNotUserInput() {
      Alert alert = null;
      try {
        alert = Alert.Open("/a/one.exe");
        Label label = Host.Get<Label>(alert.Form, "lblApplication");
        var move = new MouseEventArgs(MouseButtons.None, 0, 5, 5, 0);
        // Raise runs OnMouseMove on the label's own thread; a label inside a group checks that
        // moves over nested controls count.
        Host.Raise(label, typeof(Control), "OnMouseMove", move);
        Assert.False(alert.Form.IsUserInput);
        Host.Raise(label, typeof(Control), "OnMouseMove", move);
        Assert.True(alert.Form.IsUserInput);
      } finally {
        Alert.CloseAll(alert);
      }
    }

    /// <summary>
    /// Builds the form directly rather than through Exports.ShowLaunchForm, with only the program,
    /// signer, title and button texts filled in.
    /// </summary>
    static LaunchForm NewForm() {
      return new LaunchForm(0, "/a/one.exe", "Acme Corp", Host.Title, "", "", "", "", "", "", "", "",
                            "", "", "", "Allow", "Block");
    }
  }
}
