// Stand-in for Telerik UI for WinForms, which no registry here serves. It holds only what
// src/SharpForms.cs calls: each control is a thin subclass of the matching Windows Forms control,
// so it draws, takes clicks and keeps its state; themes are names and nothing more.
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Telerik.WinControls.Enumerations;

namespace Telerik.WinControls {
  public class RootElement {
    /// <summary>
    /// ApplyShapeToControl and StringAlignment are only stored here. In Telerik,
    /// ApplyShapeToControl sets the control's region to the element's shape; no code here clips the
    /// form.
    /// </summary>
    public bool ApplyShapeToControl { get; set; }
    public StringAlignment StringAlignment { get; set; }
  }
}

namespace Telerik.WinControls.Enumerations {
  // Same values as System.Windows.Forms.CheckState.
  public enum ToggleState { Off, On, Indeterminate }
}

namespace Telerik.WinControls.Themes {
  public class TelerikMetroTheme : Component {
  }
}

namespace Telerik.WinControls.UI {
  public class RadForm : Form, ISupportInitialize {
    public string ThemeName { get; set; }
    public RootElement RootElement { get; } = new RootElement();
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }

  public class RadGroupBox : GroupBox, ISupportInitialize {
    public string ThemeName { get; set; }
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }

  public class RadLabel : Label, ISupportInitialize {
    public string ThemeName { get; set; }
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }

  public class RadButton : Button, ISupportInitialize {
    public string ThemeName { get; set; }
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }

  public class RadRadioButton : RadioButton, ISupportInitialize {
    public string ThemeName { get; set; }
    public bool IsChecked { get { return Checked; } set { Checked = value; } }
    public CheckState CheckState {
      get { return Checked ? CheckState.Checked : CheckState.Unchecked; }
      set { Checked = value == CheckState.Checked; }
    }
    public ToggleState ToggleState {
      get { return (ToggleState)CheckState; }
      set { CheckState = (CheckState)value; }
    }
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }

  public class RadCheckBox : CheckBox, ISupportInitialize {
    public string ThemeName { get; set; }
    /// <summary>
    /// TextWrap is only stored. In Telerik it wraps the check box's text onto more lines; this one
    /// draws its text as a plain CheckBox does.
    /// </summary>
    public bool TextWrap { get; set; }
    public RootElement RootElement { get; } = new RootElement();
    public ToggleState ToggleState {
      get { return (ToggleState)CheckState; }
      set { CheckState = (CheckState)value; }
    }
    void ISupportInitialize.BeginInit() { }
    void ISupportInitialize.EndInit() { }
  }
}
