/*
 * Builds the add-in's options page by reflection over Settings' public fields, and writes the
 * edited values back the same way. The constructor makes one control per field (CheckBox for bool,
 * NumericUpDown for int, TextBox otherwise), named after the field, so Apply can find each control
 * again with Controls[field.Name]. entryid and storeid get no control. They are held in _entryid
 * and _storeid, changed only by the folder picker, and copied into the settings by Apply before
 * the settings are saved and SetMoveFolder runs.
 */
using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace SpamSource
{
  /// <summary>
  ///   The add-in's page in Outlook's Options dialog: one labelled control for each setting, named
  ///   after its field, and the move folder chosen with Outlook's folder picker.
  /// </summary>
  public class SpamSourcePropertyPage : AddinExpress.MSO.ADXOlPropertyPage
  {
    private AddinModule _module;
    private TableLayoutPanel _table;
    private Label _folderLabel;
    private string _entryid;
    private string _storeid;

    public SpamSourcePropertyPage()
    {
      // The module comes from ADXAddinModule.CurrentInstance, so the page can only be built after
      // a module has been connected.
      this._module = (AddinModule)AddinExpress.MSO.ADXAddinModule.CurrentInstance;
      Settings settings = this._module.appsettings;
      this._entryid = settings.entryid;
      this._storeid = settings.storeid;
      this._table = new TableLayoutPanel { ColumnCount = 2, Dock = DockStyle.Fill, AutoScroll = true };
      foreach (FieldInfo field in typeof(Settings).GetFields())
      {
        Control control;
        if (field.Name == "entryid" || field.Name == "storeid")
        {
          continue;
        }
        if (field.FieldType == typeof(bool))
        {
          control = new CheckBox { Checked = (bool)field.GetValue(settings) };
        }
        else if (field.FieldType == typeof(int))
        {
          // Maximum is set before Value because the initializer assigns in order, and Value must
          // already lie between Minimum (default 0) and Maximum.
          control = new NumericUpDown { Maximum = 100000, Value = (int)field.GetValue(settings) };
        }
        else
        {
          control = new TextBox { Text = (string)field.GetValue(settings), Width = 240 };
        }
        control.Name = field.Name;
        this.AddRow(field.Name, control);
      }
      Button folderButton = new Button { Name = "move_folder", Text = "Choose...", AutoSize = true };
      folderButton.Click += new EventHandler(this.OnChooseFolder);
      // Only the IDs are stored, so until a folder is picked the label can only say whether one is
      // set.
      this._folderLabel = new Label { AutoSize = true, Text = string.IsNullOrEmpty(this._entryid) ? "(none)" : "(set)" };
      this.AddRow("move folder", folderButton);
      this.AddRow("", this._folderLabel);
      this.Controls.Add(this._table);
      this.Size = new Size(460, 640);
    }

    private void AddRow(string caption, Control control)
    {
      this._table.Controls.Add(new Label { Text = caption, AutoSize = true, Anchor = AnchorStyles.Left });
      this._table.Controls.Add(control);
    }

    private void OnChooseFolder(object sender, EventArgs e)
    {
      // PickFolder gives null when the user cancels, and the earlier IDs are then kept.
      Outlook.MAPIFolder folder = this._module.OutlookApp.GetNamespace("MAPI").PickFolder();
      if (folder != null)
      {
        this._entryid = folder.EntryID;
        this._storeid = folder.StoreID;
        this._folderLabel.Text = folder.Name;
      }
    }

    /// <summary>
    ///   Writes the controls' values into the settings, saves user.config and locates the move folder.
    /// </summary>
    public override void Apply()
    {
      Settings settings = this._module.appsettings;
      foreach (FieldInfo field in typeof(Settings).GetFields())
      {
        // entryid and storeid have no control, so this lookup gives null for them and they fall
        // through every branch untouched.
        Control control = this._table.Controls[field.Name];
        if (control is CheckBox)
        {
          field.SetValue(settings, ((CheckBox)control).Checked);
        }
        else if (control is NumericUpDown)
        {
          field.SetValue(settings, (int)((NumericUpDown)control).Value);
        }
        else if (control != null)
        {
          field.SetValue(settings, control.Text);
        }
      }
      settings.entryid = this._entryid;
      settings.storeid = this._storeid;
      AddinModule.SaveSettings(settings);
      this._module.SetMoveFolder();
    }
  }
}
