/*
 * Shows a topmost alert asking whether to allow or block a program, and returns the choice to a
 * native caller. Exports.ShowLaunchForm passes the strings to one shared FormManager. The manager
 * builds a LaunchForm, gives it the lowest free stack slot, places it in columns stacked up from
 * the bottom-right of the primary screen, and shows it modally. When a form closes, the manager
 * re-packs the others, unless the close was automatic and the user is working in another alert.
 * ManagerClose and ManagerMove may arrive before the window handle exists; in that case they only
 * record the request, and the Shown handler carries it out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Reflection;
using System.IO;
using Telerik.WinControls;
using Telerik.WinControls.Themes;
using Telerik.WinControls.UI;

namespace SharpForms {
  /// <summary>
  /// One alert window. Its outcome is DialogResult, ClickedButtonText and the two IsApply
  /// properties, and the IsApply properties are filled only when the form closes.
  /// </summary>
  public class LaunchForm : RadForm {
    private Timer timer1;
    private System.ComponentModel.IContainer components;
    private TelerikMetroTheme telerikMetroTheme1;
    private RadGroupBox grpProgramDetail;
    private RadGroupBox grpApplyTo;
    private RadRadioButton optCompany;
    private RadRadioButton optApplication;
    private RadButton cmdAllow;
    private RadButton cmdDeny;
    private RadLabel lblDescription;
    private RadCheckBox chkAlways;
    private RadLabel lblApplicationTitle;
    private RadLabel lblLocationTitle;
    private RadLabel lblCompanyTitle;
    private RadLabel lblApplication;
    private RadLabel lblLocation;
    private RadLabel lblCompany;
    private readonly RadButton defaultButton;
    /// <summary>
    /// Countdown in seconds. Each timer tick decrements it, and the form auto-closes when it
    /// reaches zero.
    /// </summary>
    private int autoCloseSeconds;
    /// <summary>
    /// Requests stored by ManagerClose and ManagerMove before the handle exists. They are guarded
    /// by managerLock and acted on in LaunchForm_Shown.
    /// </summary>
    private bool preventShow;
    private Point? moveTo;
    /// <summary>
    /// Volatile because FormManager reads IsUserInput while handling another form's close, which
    /// can run on a thread other than this form's.
    /// </summary>
    private volatile bool isUserInput = false;
    private String l_programName;
    private String l_digitalSignature;
    /// <summary>
    /// Builds the controls. Sizes, positions and default texts come from the form's resources
    /// through ApplyResources, and the constructor then replaces the texts. ControlBox is off, so
    /// the title bar has no close button.
    /// </summary>
    private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(LaunchForm));
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.telerikMetroTheme1 = new Telerik.WinControls.Themes.TelerikMetroTheme();
            this.grpProgramDetail = new Telerik.WinControls.UI.RadGroupBox();
            this.lblCompany = new Telerik.WinControls.UI.RadLabel();
            this.lblApplicationTitle = new Telerik.WinControls.UI.RadLabel();
            this.lblLocation = new Telerik.WinControls.UI.RadLabel();
            this.lblApplication = new Telerik.WinControls.UI.RadLabel();
            this.lblCompanyTitle = new Telerik.WinControls.UI.RadLabel();
            this.lblLocationTitle = new Telerik.WinControls.UI.RadLabel();
            this.grpApplyTo = new Telerik.WinControls.UI.RadGroupBox();
            this.optCompany = new Telerik.WinControls.UI.RadRadioButton();
            this.optApplication = new Telerik.WinControls.UI.RadRadioButton();
            this.cmdAllow = new Telerik.WinControls.UI.RadButton();
            this.cmdDeny = new Telerik.WinControls.UI.RadButton();
            this.lblDescription = new Telerik.WinControls.UI.RadLabel();
            this.chkAlways = new Telerik.WinControls.UI.RadCheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.grpProgramDetail)).BeginInit();
            this.grpProgramDetail.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.lblCompany)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblApplicationTitle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblLocation)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblApplication)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblCompanyTitle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblLocationTitle)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpApplyTo)).BeginInit();
            this.grpApplyTo.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.optCompany)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.optApplication)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmdAllow)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmdDeny)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblDescription)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAlways)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this)).BeginInit();
            this.SuspendLayout();
            // 
            // timer1
            // 
            this.timer1.Interval = 1000;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            // 
            // grpProgramDetail
            // 
            this.grpProgramDetail.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.grpProgramDetail.Controls.Add(this.lblCompany);
            this.grpProgramDetail.Controls.Add(this.lblApplicationTitle);
            this.grpProgramDetail.Controls.Add(this.lblLocation);
            this.grpProgramDetail.Controls.Add(this.lblApplication);
            this.grpProgramDetail.Controls.Add(this.lblCompanyTitle);
            this.grpProgramDetail.Controls.Add(this.lblLocationTitle);
            resources.ApplyResources(this.grpProgramDetail, "grpProgramDetail");
            this.grpProgramDetail.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.grpProgramDetail.Name = "grpProgramDetail";
            this.grpProgramDetail.ThemeName = "TelerikMetro";
            // 
            // lblCompany
            // 
            resources.ApplyResources(this.lblCompany, "lblCompany");
            this.lblCompany.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblCompany.Name = "lblCompany";
            this.lblCompany.ThemeName = "ControlDefault";
            // 
            // lblApplicationTitle
            // 
            resources.ApplyResources(this.lblApplicationTitle, "lblApplicationTitle");
            this.lblApplicationTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblApplicationTitle.Name = "lblApplicationTitle";
            this.lblApplicationTitle.ThemeName = "ControlDefault";
            // 
            // lblLocation
            // 
            resources.ApplyResources(this.lblLocation, "lblLocation");
            this.lblLocation.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblLocation.Name = "lblLocation";
            this.lblLocation.ThemeName = "ControlDefault";
            // 
            // lblApplication
            // 
            resources.ApplyResources(this.lblApplication, "lblApplication");
            this.lblApplication.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblApplication.Name = "lblApplication";
            this.lblApplication.ThemeName = "ControlDefault";
            // 
            // lblCompanyTitle
            // 
            resources.ApplyResources(this.lblCompanyTitle, "lblCompanyTitle");
            this.lblCompanyTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblCompanyTitle.Name = "lblCompanyTitle";
            this.lblCompanyTitle.ThemeName = "ControlDefault";
            // 
            // lblLocationTitle
            // 
            resources.ApplyResources(this.lblLocationTitle, "lblLocationTitle");
            this.lblLocationTitle.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblLocationTitle.Name = "lblLocationTitle";
            this.lblLocationTitle.ThemeName = "ControlDefault";
            // 
            // grpApplyTo
            // 
            this.grpApplyTo.AccessibleRole = System.Windows.Forms.AccessibleRole.Grouping;
            this.grpApplyTo.Controls.Add(this.optCompany);
            this.grpApplyTo.Controls.Add(this.optApplication);
            resources.ApplyResources(this.grpApplyTo, "grpApplyTo");
            this.grpApplyTo.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.grpApplyTo.Name = "grpApplyTo";
            this.grpApplyTo.ThemeName = "TelerikMetro";
            // 
            // optCompany
            // 
            resources.ApplyResources(this.optCompany, "optCompany");
            this.optCompany.Name = "optCompany";
            this.optCompany.TabStop = false;
            this.optCompany.ThemeName = "TelerikMetro";
            // 
            // optApplication
            // 
            resources.ApplyResources(this.optApplication, "optApplication");
            this.optApplication.CheckState = System.Windows.Forms.CheckState.Checked;
            this.optApplication.Name = "optApplication";
            this.optApplication.ThemeName = "TelerikMetro";
            this.optApplication.ToggleState = Telerik.WinControls.Enumerations.ToggleState.On;
            // 
            // cmdAllow
            // 
            this.cmdAllow.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            resources.ApplyResources(this.cmdAllow, "cmdAllow");
            this.cmdAllow.Name = "cmdAllow";
            this.cmdAllow.ThemeName = "TelerikMetro";
            this.cmdAllow.Click += new System.EventHandler(this.cmdAllow_Click);
            // 
            // cmdDeny
            // 
            this.cmdDeny.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cmdDeny.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            resources.ApplyResources(this.cmdDeny, "cmdDeny");
            this.cmdDeny.Name = "cmdDeny";
            this.cmdDeny.ThemeName = "TelerikMetro";
            this.cmdDeny.Click += new System.EventHandler(this.cmdDeny_Click);
            // 
            // lblDescription
            // 
            resources.ApplyResources(this.lblDescription, "lblDescription");
            this.lblDescription.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.lblDescription.Name = "lblDescription";
            this.lblDescription.ThemeName = "ControlDefault";
            // 
            // chkAlways
            // 
            resources.ApplyResources(this.chkAlways, "chkAlways");
            this.chkAlways.CheckState = System.Windows.Forms.CheckState.Checked;
            this.chkAlways.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(64)))), ((int)(((byte)(64)))), ((int)(((byte)(64)))));
            this.chkAlways.Name = "chkAlways";
            this.chkAlways.RootElement.StringAlignment = System.Drawing.StringAlignment.Near;
            this.chkAlways.TextWrap = true;
            this.chkAlways.ThemeName = "TelerikMetro";
            this.chkAlways.ToggleState = Telerik.WinControls.Enumerations.ToggleState.On;
            // 
            // LaunchForm
            // 
            this.CancelButton = this.cmdDeny;
            resources.ApplyResources(this, "$this");
            this.ControlBox = false;
            this.Controls.Add(this.chkAlways);
            this.Controls.Add(this.lblDescription);
            this.Controls.Add(this.cmdDeny);
            this.Controls.Add(this.cmdAllow);
            this.Controls.Add(this.grpApplyTo);
            this.Controls.Add(this.grpProgramDetail);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "LaunchForm";
            this.RootElement.ApplyShapeToControl = true;
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.ThemeName = "TelerikMetro";
            this.TopMost = true;
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.LaunchForm_FormClosed);
            this.Load += new System.EventHandler(this.LaunchForm_Load);
            this.Shown += new System.EventHandler(this.LaunchForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.grpProgramDetail)).EndInit();
            this.grpProgramDetail.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.lblCompany)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblApplicationTitle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblLocation)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblApplication)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblCompanyTitle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblLocationTitle)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.grpApplyTo)).EndInit();
            this.grpApplyTo.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.optCompany)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.optApplication)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmdAllow)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.cmdDeny)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.lblDescription)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.chkAlways)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this)).EndInit();
            this.ResumeLayout(false);

        }
    protected override void Dispose(bool disposing) {
      if (disposing && components != null) {
        components.Dispose();
      }
      base.Dispose(disposing);
    }
    /// <summary>
    /// Text of the button that closed the form. It stays null when the form closed by timeout or
    /// through ManagerClose.
    /// </summary>
    public String ClickedButtonText { get; private set; }
    /// <summary>
    /// Copied from the controls in LaunchForm_FormClosed, so these stay readable after the form has
    /// closed.
    /// </summary>
    public bool IsApplySignature { get; private set; }
    public bool IsApplyAlways { get; private set; }
    /// <summary>
    /// Slot in the stack. FormManager sets it under its lock, and calcStackLocation turns it into a
    /// screen position.
    /// </summary>
    public int StackIndex { get; set; }
    public bool IsUserInput { get { return isUserInput; } }
    private bool ignoreFirstMouseMove = true;
    private readonly Object managerLock = new Object();
    /// <summary>
    /// An autoCloseSeconds of zero or less disables the countdown. programName is split into a file
    /// name and a directory, and the directory is shortened to fit its label.
    /// </summary>
    public LaunchForm(int autoCloseSeconds,
                      String programName,
                      String digitalSignature,
                      String szAlertTitle,
                      String szProgramDetail,
                      String szNotifyMessage,
                      String szApplication,
                      String szSignature,
                      String szLocation,
                      String szApplyTo,
                      String szAboutApplication,
                      String szAboutCompany,
                      String szTackAction,
                      String szAlways,
                      String szUntilReboot,
                      String szAllowButton,
                      String szBlockButton) {
        String dir = "";

      InitializeComponent();
      // Moves over child controls count as user input too, so the handler is attached to the form
      // and to every descendant that FindAll returns.
      MouseMove += LaunchForm_MouseMove;
      foreach (Control c in this.FindAll()) {
        c.MouseMove += LaunchForm_MouseMove;
      }
      defaultButton = cmdDeny;
      defaultButton.Select();
      
      // With 5 seconds the counter becomes 6 and the immediate tick brings it to 5. Five timer
      // ticks later it reaches 0 and the form auto-closes; the extra second keeps the early tick
      // from using one up.
      if (autoCloseSeconds > 0) {
        this.autoCloseSeconds = autoCloseSeconds + 1; // add 1 to fix timer logic
        timer1.Enabled = true;
        timer1_Tick(null, null); // tick once to update seconds before timer
      }
      Text = szAlertTitle;
      grpProgramDetail.Text = szProgramDetail;
      lblApplicationTitle.Text = szApplication;
      lblCompanyTitle.Text = szSignature;
      lblLocationTitle.Text = szLocation;
      lblApplication.Text = Path.GetFileName(programName);
      dir = Path.GetDirectoryName(programName);
      // Measured against the label's width and font as set by InitializeComponent.
      lblLocation.Text = strCenterEllipsis(dir, lblLocation.Width, lblLocation.Font);
      lblCompany.Text = digitalSignature;
      lblDescription.Text = szNotifyMessage;
      grpApplyTo.Text = szApplyTo;
      optApplication.Text = szAboutApplication;
      optCompany.Text = szAboutCompany;
      chkAlways.Text = szAlways;
      cmdAllow.Text = szAllowButton;
      cmdDeny.Text = szBlockButton;
      l_programName = programName;
      l_digitalSignature = digitalSignature;
      // With an empty or whitespace-only signature, the scope is fixed to the application option
      // and both options are locked. Otherwise the company option is preselected.
      if (digitalSignature.Trim().Length == 0) {
        optApplication.Enabled = false;
        optCompany.Enabled = false;
        optApplication.IsChecked = true;
      }else {
        optCompany.IsChecked = true;
      }
    }
    private void LaunchForm_Load(object sender, EventArgs e) {
      TopMost = true;
    }
    private void LaunchForm_Shown(object sender, EventArgs e) {
      // Shares managerLock with ManagerClose and ManagerMove, so a request stored before the
      // handle existed is picked up here.
      lock (managerLock) {
        if (preventShow) {
          autoClose();
        }else if (moveTo.HasValue) {
          Location = moveTo.Value;
        }
      }
    }
    /// <summary>
    /// The first move after the form was placed or moved is the form arriving under a still cursor;
    /// any later move over the form or its controls is the user's.
    /// </summary>
    private void LaunchForm_MouseMove(object sender, MouseEventArgs e) {
      if (ignoreFirstMouseMove) {
        ignoreFirstMouseMove = false;
      }else {
        isUserInput = true;
      }
    }
    /// <summary>
    /// This can run on another thread. Once the handle exists, the close is marshalled to the
    /// form's UI thread. Before that, a flag is set, and the form closes itself when it is shown.
    /// </summary>
    internal void ManagerClose() {
      lock (managerLock) {
        if (IsHandleCreated) {
          BeginInvoke(new MethodInvoker(() => { autoClose(); }));
        }else { // preempted
          preventShow = true;
        }
      }
    }
    /// <summary>
    /// Like ManagerClose, the move is marshalled once the handle exists; otherwise the target point
    /// is stored and becomes the form's Location when it is shown.
    /// </summary>
    internal void ManagerMove(Point point) {
      lock (managerLock) {
        if (IsHandleCreated) {
          BeginInvoke(new MethodInvoker(() => {
            Location = point;
            ignoreFirstMouseMove = true;
          }));
        }else { // preempted
          moveTo = point;
        }
      }
    }
    /// <summary>
    /// DialogResult is set to Ignore before Close, so that FormClosed handlers see it too (Mono
    /// raises FormClosed inside Close) and callers map the result to AutoClosed.
    /// </summary>
    private void autoClose() {
      DialogResult = DialogResult.Ignore;
      Close();
    }
    private void timer1_Tick(object sender, EventArgs e) {
      // Pre-decrement: the close happens on the tick that brings the count to zero or below.
      if (--autoCloseSeconds <= 0) {
        autoClose();
      }
    }
    /// <summary>
    /// Runs while the controls still hold the user's choices, before Exports reads the properties
    /// and disposes the form.
    /// </summary>
    private void LaunchForm_FormClosed(object sender, FormClosedEventArgs e) {
      IsApplySignature = optCompany.IsChecked;
      IsApplyAlways = chkAlways.Checked;
    }
    /// <summary>
    /// Yes maps to Allow in Exports. Setting DialogResult and closing ends ShowDialog.
    /// </summary>
    private void cmdAllow_Click(object sender, EventArgs e) {
      ClickedButtonText = ((RadButton)sender).Text;
      DialogResult = DialogResult.Yes;
      Close();
    }
    /// <summary>
    /// No maps to Deny. cmdDeny is the CancelButton, so pressing Escape also runs this handler.
    /// </summary>
    private void cmdDeny_Click(object sender, EventArgs e) {
      ClickedButtonText = ((RadButton)sender).Text;
      DialogResult = DialogResult.No;
      Close();
    }

    /// <summary>
    /// Replaces the middle of a path with an ellipsis so it fits dwWidth pixels in curFont. On any
    /// exception the input is returned unchanged.
    /// </summary>
    private string strCenterEllipsis(string inString, int dwWidth, System.Drawing.Font curFont) {
      try {
         string pszPath;
         System.Drawing.Size fmtSize;

         // ModifyString makes MeasureText write the shortened text into the string it receives, so
         // it is given a copy to leave inString untouched.
         pszPath = string.Copy(inString);
         fmtSize = new System.Drawing.Size(dwWidth, 0);
        System.Windows.Forms.TextRenderer.MeasureText(pszPath, curFont, fmtSize, TextFormatFlags.ModifyString | TextFormatFlags.PathEllipsis);

        if (pszPath.Length > 0) {
           // The shortened text ends with a null inside a buffer of the original length, so
           // everything from the first null on is cut. A path that needed no shortening has no
           // null and is returned whole.
           int pos = pszPath.IndexOf('\0');
          if (pos > 0) {
            pszPath = pszPath.Substring(0, pos);
          }
        }
        return pszPath;
      } catch (Exception) {
        return inString;
      }
    }
  }

  /// <summary>
  /// Tracks the open alerts, gives each a stack slot and repositions the rest when one closes.
  /// formsLock guards the list, and CloseAll swaps in a new list instead of editing the old one.
  /// </summary>
  public sealed class FormManager {
    private readonly Object formsLock = new Object();
    private List<LaunchForm> forms = new List<LaunchForm>();
    public LaunchForm ShowLaunchForm(bool stack,
                                     int autoCloseSeconds,
                                     String programName,
                                     String digitalSignature,
                                     String szAlertTitle,
                                     String szProgramDetail,
                                     String szNotifyMessage,
                                     String szApplication,
                                     String szSignature,
                                     String szLocation,
                                     String szApplyTo,
                                     String szAboutApplication,
                                     String szAboutCompany,
                                     String szTackAction,
                                     String szAlways,
                                     String szUntilReboot,
                                     String szAllowButton,
                                     String szBlockButton) {
      // Without stacking, the open alerts are closed first and the list is emptied, so the new
      // form takes slot 0.
      if (!stack) {
        CloseAll();
      }
      LaunchForm form = new LaunchForm(autoCloseSeconds,
                                       programName,
                                       digitalSignature,
                                       szAlertTitle,
                                       szProgramDetail,
                                       szNotifyMessage,
                                       szApplication,
                                       szSignature,
                                       szLocation,
                                       szApplyTo,
                                       szAboutApplication,
                                       szAboutCompany,
                                       szTackAction,
                                       szAlways,
                                       szUntilReboot,
                                       szAllowButton,
                                       szBlockButton);
      form.FormClosed += form_FormClosed;
      lock (formsLock) {
        // Finds the lowest slot no open form holds. With slots 0 and 2 in use, used has length 2
        // and slot 2 is ignored. That leaves used as [true, false], so i becomes 1. If slots 0 to
        // Count-1 are all taken, i ends at Count.
        int i = 0;
        if (forms.Count > 0) {
          bool[] used = new bool[forms.Count];
          foreach (LaunchForm f in forms) {
            if (f.StackIndex < used.Length) {
              used[f.StackIndex] = true;
            }
          }
          while (i < used.Length && used[i]) {
            ++i;
          }
        }
        form.StackIndex = i;
        forms.Add(form);
      }
      form.Location = calcStackLocation(form.StackIndex, form.Size);
      // ShowDialog blocks this thread until the form closes, so the form returned here has already
      // closed.
      form.ShowDialog();
      return form;
    }
    private void form_FormClosed(object sender, FormClosedEventArgs e) {
      LaunchForm form = (LaunchForm)sender;
      lock (formsLock) {
        // Only a form still in the list triggers re-stacking.
        if (forms.Remove(form)) {
          if (forms.Count > 0) {
            bool needMove = true;
            // An auto-closed alert does not shift the others while the user is moving the mouse
            // over any of them. An alert closed by a button always re-packs the rest.
            if (form.DialogResult == DialogResult.Ignore) {
              foreach (LaunchForm f in forms) {
                if (f.IsUserInput) {
                  needMove = false; // must not move if user is actively inputing in any other open alert
                  break;
                }
              }
            }
            if (needMove) {
              // Remaining forms get slots 0, 1, 2… in list order, which closes the gap. They are
              // moved through ManagerMove because they may run on other threads.
              int i = 0;
              foreach (LaunchForm f in forms) {
                f.StackIndex = i;
                f.ManagerMove(calcStackLocation(f.StackIndex, f.Size));
                ++i;
              }
            }
          }
        }
      }
    }
    /// <summary>
    /// Slot 0 sits at the bottom-right, and slots fill upward, then leftward by column. With a
    /// working-area height of 1000 and a form height of 300, n is 3. Slot 4 then gives x=2 and y=2,
    /// so the form sits two widths left of Right and 600 above Bottom. Only the left edge is
    /// clamped.
    /// </summary>
    private static Point calcStackLocation(int formIndex, Size formSize) {
      Rectangle area = Screen.PrimaryScreen.WorkingArea;
      int n = area.Height / formSize.Height;
      if (n == 0) {
        n = 1;
      }
      int x = formIndex / n + 1;
      int y = formIndex % n + 1;
      int fx = area.Right - x * formSize.Width;
      int fy = area.Bottom - y * formSize.Height;
      return new Point(fx >= area.Left ? fx : area.Left, fy);
    }
    public void CloseAll() {
      // Swaps the list under the lock and closes the forms outside it. Unsubscribing first keeps
      // these closes from re-stacking the forms or touching the new list.
      List<LaunchForm> toClose = null;
      lock (formsLock) {
        toClose = forms;
        forms = new List<LaunchForm>();
      }
      foreach (LaunchForm f in toClose) {
        f.FormClosed -= form_FormClosed;
        f.ManagerClose();
      }
    }
  }

  public static class ControlExtensions {
    /// <summary>
    /// Returns every descendant: direct children first, then each child's subtree. The sequence is
    /// lazy, so it reflects the controls present when it is enumerated.
    /// </summary>
    public static IEnumerable<Control> FindAll(this Control root) {
      IEnumerable<Control> baseEnum = root.Controls.Cast<Control>();
      return baseEnum
        .Concat(baseEnum.SelectMany(c => c.FindAll()));
    }
  }

  /// <summary>
  /// Result block for the native caller. The enum is a 4-byte integer, the strings are BSTRs and
  /// the flags are 4-byte BOOLs. ExceptionMessage is written only when the call fails.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  public struct LaunchFormOutput {
    [MarshalAs(UnmanagedType.I4)]
    public LaunchFormResult DialogResult;
    [MarshalAs(UnmanagedType.BStr)]
    public String ClickedButtonText;
    [MarshalAs(UnmanagedType.Bool)]
    public bool IsApplySignature;
    [MarshalAs(UnmanagedType.Bool)]
    public bool IsApplyAlways;
    [MarshalAs(UnmanagedType.BStr)]
    public String ExceptionMessage;
  }

  /// <summary>
  /// AutoClosed covers timeouts and closes requested by the manager. UserClosed covers any other
  /// result besides Allow and Deny.
  /// </summary>
  public enum LaunchFormResult {
    AutoClosed = -1,
    UserClosed = 0,
    Allow = 1,
    Deny = 2
  }

  public static class Exports {
    /// <summary>
    /// Created on first use under _formManagerLock, so all callers share one manager and one stack
    /// of alerts.
    /// </summary>
    private static FormManager _backingFormManager;
    private static FormManager formManager {
      get {
        lock (_formManagerLock) {
          if (_backingFormManager == null) {
            _backingFormManager = new FormManager();
          }
          return _backingFormManager;
        }
      }
    }
    private static Object _formManagerLock = new Object();
    /// <summary>
    /// Blocks until the alert closes. It returns 1 after filling output, or 0 if anything threw,
    /// with only ExceptionMessage set.
    /// </summary>
    public static int ShowLaunchForm(ref LaunchFormOutput output,
                                     bool stack,
                                     int autoCloseSeconds,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String programName,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String digitalSignature,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szAlertTitle,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szProgramDetail,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szNotifyMessage,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szApplication,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szSignature,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szLocation,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szApplyTo,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szAboutApplication,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szAboutCompany,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szTackAction,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szAlways,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szUntilReboot,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szAllowButton,
                                     [MarshalAs(UnmanagedType.LPWStr)]
                                     String szBlockButton) {
      int retVal = 0;
      try {
        LaunchForm form = formManager.ShowLaunchForm(stack, autoCloseSeconds,
                                                    programName,
                                                    digitalSignature,
                                                    szAlertTitle,
                                                    szProgramDetail,
                                                    szNotifyMessage,
                                                    szApplication,
                                                    szSignature,
                                                    szLocation,
                                                    szApplyTo,
                                                    szAboutApplication,
                                                    szAboutCompany,
                                                    szTackAction,
                                                    szAlways,
                                                    szUntilReboot,
                                                    szAllowButton,
                                                    szBlockButton);
        // Yes maps to Allow, No to Deny and Ignore to AutoClosed. Any other result, such as
        // Cancel, becomes UserClosed.
        DialogResult dr = form.DialogResult;
        if (dr == DialogResult.Yes) {
          output.DialogResult = LaunchFormResult.Allow;
        }else if (dr == DialogResult.No) {
          output.DialogResult = LaunchFormResult.Deny;
        }else if (dr == DialogResult.Ignore) {
          output.DialogResult = LaunchFormResult.AutoClosed;
        }else {
          output.DialogResult = LaunchFormResult.UserClosed;
        }
        output.ClickedButtonText = form.ClickedButtonText;
        output.IsApplySignature = form.IsApplySignature;
        output.IsApplyAlways = form.IsApplyAlways;
        // Disposed after its values are copied, so the caller keeps only the struct.
        form.Dispose();
        retVal = 1;
      } catch (Exception e) {
        output.ExceptionMessage = e.Message;
      }
      return retVal;
    }
  }
}
