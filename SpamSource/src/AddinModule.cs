/*
 * Adds an Outlook add-in that reports spam and non-spam through command bars and a ribbon tab. It
 * hands the chosen messages to a SpamSourceClass instance, which processes, repairs and sends the
 * reports, and then acknowledges, deletes or moves them as the loaded Settings say.
 * AddinInitialize must run before any handler: it sets up logging, creates _spamsource, loads
 * Settings from a per-user or shared user.config (or from old registry values), resolves the move
 * folder into _destFldr and sets which controls are visible. Ribbon clicks are routed by their
 * context to the explorer handlers, which work on the selection, or to the inspector handlers,
 * which work on the open item. Holding Ctrl copies the first message's data to the clipboard
 * instead of sending; for spam reports the _clipboard flag does the same.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Dynamic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using AddinExpress.Outlook;
using AddinExpress.MSO;
using Microsoft.Office;
using LogThis;
using System.Xml.Serialization;
using Outlook = Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;

namespace SpamSource
{
  /// <summary>
  ///   Add-in Express Outlook Add-in Module
  /// </summary>
  [ProgId("SpamSource.AddinModule")]
  [Guid("561CB876-71C2-42CC-A72C-1F6C56335565")]
  public class AddinModule : AddinExpress.MSO.ADXAddinModule
  {
		private AddinExpress.MSO.ADXCommandBarButton _adxCommandBarButton3;
		private AddinExpress.MSO.ADXCommandBarButton _adxCommandBarButton4;
    /// <summary>
    /// Folder that reported spam is moved to when post-processing is MOVE; SetMoveFolder resets it
    /// to null and fills it only when stored store and entry IDs resolve to a folder.
    /// </summary>
    private Outlook.MAPIFolder _destFldr;
		private AddinExpress.MSO.ADXRibbonTab _adxRibbonTab1;
		private AddinExpress.MSO.ADXRibbonGroup _adxRibbonGroup1;
		private AddinExpress.MSO.ADXRibbonSplitButton _adxRibbonSplitButton1;
		private AddinExpress.MSO.ADXRibbonMenu _adxRibbonMenu1;
		private AddinExpress.MSO.ADXRibbonButton _adxRibbonButton1;
		private AddinExpress.MSO.ADXRibbonButton _adxRibbonButton2;
		private System.Windows.Forms.ImageList _imageList1;
		/// <summary>
		/// Does the processing, repair, sending and post-processing of reports; created in
		/// AddinInitialize, and every report handler and SetMoveFolder use it without a null check.
		/// </summary>
		private SpamSourceClass _spamsource;
    private AddinExpress.MSO.ADXOlExplorerCommandBar adxOlExplorerCommandBar1;
    private AddinExpress.MSO.ADXOlInspectorCommandBar adxOlInspectorCommandBar1;
		private AddinExpress.MSO.ADXRibbonButton adxRibbonButton1;
		private ImageList imageList2;
    /// <summary>
    /// Loaded or default settings; null until AddinInitialize assigns them, and read by every
    /// handler and by the inspector activate event.
    /// </summary>
    private Settings _appSettings;
		/// <summary>
		/// When true, the spam handlers copy to the clipboard instead of sending; only
		/// OnRibbonClipboardClick raises it, and only for the length of one handler call.
		/// </summary>
		private bool _clipboard;
		private AddinExpress.MSO.ADXCommandBarButton _adxCommandBarButton1;
    private AddinExpress.MSO.ADXCommandBarButton _adxCommandBarButton2;
    /// <summary>
    /// Full path of the log file, built in AddinInitialize and also passed to the SpamSourceClass
    /// constructor.
    /// </summary>
    private  string _logpath = string.Empty;
		/// <summary>
		/// Temp path passed to ProcessSelectedMessages by the explorer spam handler; the explorer
		/// non-spam handler reads the TEMP environment variable instead.
		/// </summary>
		private  string _tempdir = string.Empty;

    private AddinExpress.MSO.ADXOutlookAppEvents _outlookEvents;
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// Classification used by the inspector activate event to choose which inspector controls to
    /// show; MtUnknown covers non-mail items and failures.
    /// </summary>
    private enum MailType { MtRecieved, MtOutgoing, MtUnknown };

    /// <summary>
    /// Returns the loaded settings object itself, so callers share and can change the instance the
    /// handlers read.
    /// </summary>
    public Settings appsettings
    { 
      get {  return _appSettings; }
    }

    public AddinModule()
    {
      InitializeComponent();
        }

    /// <summary>
    /// Builds the command bars, ribbon tab, group, split button, menu and image lists, and sets
    /// their captions, tags and item types. It wires each Click or OnClick to a handler below: both
    /// Report Spam command buttons, the split button and the Send by Email menu item lead to the
    /// spam handlers, and the Report Non-Spam controls lead to the non-spam handlers. Visibility
    /// set here is only the starting state, because AddinInitialize changes it from the settings.
    /// </summary>
    private void InitializeComponent()
    {
      this.components = new System.ComponentModel.Container();
      System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AddinModule));
      this.adxOlExplorerCommandBar1 = new AddinExpress.MSO.ADXOlExplorerCommandBar(this.components);
      this._adxCommandBarButton1 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
      this._adxCommandBarButton3 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
      this.adxOlInspectorCommandBar1 = new AddinExpress.MSO.ADXOlInspectorCommandBar(this.components);
      this._adxCommandBarButton2 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
      this._adxCommandBarButton4 = new AddinExpress.MSO.ADXCommandBarButton(this.components);
      this._outlookEvents = new AddinExpress.MSO.ADXOutlookAppEvents(this.components);
      this._adxRibbonTab1 = new AddinExpress.MSO.ADXRibbonTab(this.components);
      this._adxRibbonGroup1 = new AddinExpress.MSO.ADXRibbonGroup(this.components);
      this._adxRibbonSplitButton1 = new AddinExpress.MSO.ADXRibbonSplitButton(this.components);
      this._adxRibbonMenu1 = new AddinExpress.MSO.ADXRibbonMenu(this.components);
      this._adxRibbonButton1 = new AddinExpress.MSO.ADXRibbonButton(this.components);
      this.adxRibbonButton1 = new AddinExpress.MSO.ADXRibbonButton(this.components);
      this._adxRibbonButton2 = new AddinExpress.MSO.ADXRibbonButton(this.components);
      this._imageList1 = new System.Windows.Forms.ImageList(this.components);
      this.imageList2 = new System.Windows.Forms.ImageList(this.components);
      // 
      // adxOlExplorerCommandBar1
      // 
      this.adxOlExplorerCommandBar1.CommandBarName = "SpamSource";
      this.adxOlExplorerCommandBar1.CommandBarTag = "86bfda1e-1388-448c-af1d-98d093eda287";
      this.adxOlExplorerCommandBar1.Controls.Add(this._adxCommandBarButton1);
      this.adxOlExplorerCommandBar1.Controls.Add(this._adxCommandBarButton3);
      this.adxOlExplorerCommandBar1.ItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olMailItem | AddinExpress.MSO.ADXOlExplorerItemTypes.olPostItem;
      this.adxOlExplorerCommandBar1.Temporary = true;
      this.adxOlExplorerCommandBar1.UpdateCounter = 19;
      // 
      // _adxCommandBarButton1
      // 
      this._adxCommandBarButton1.Caption = "Report Spam";
      this._adxCommandBarButton1.ControlTag = "5457fa9f-3154-4d3a-a593-375238657323";
      this._adxCommandBarButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxCommandBarButton1.OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olMailItem | AddinExpress.MSO.ADXOlExplorerItemTypes.olPostItem;
      this._adxCommandBarButton1.OlInspectorItemTypes = (AddinExpress.MSO.ADXOlInspectorItemTypes)132608;
      this._adxCommandBarButton1.Temporary = true;
      this._adxCommandBarButton1.UpdateCounter = 6;
      this._adxCommandBarButton1.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnClickButton1);
      // 
      // _adxCommandBarButton3
      // 
      this._adxCommandBarButton3.Caption = "Report Non-Spam";
      this._adxCommandBarButton3.ControlTag = "e2c82676-15dd-42ce-8c50-e593ff368ada";
      this._adxCommandBarButton3.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxCommandBarButton3.Temporary = true;
      this._adxCommandBarButton3.UpdateCounter = 4;
      this._adxCommandBarButton3.Visible = false;
      this._adxCommandBarButton3.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnClickButton3);
      // 
      // adxOlInspectorCommandBar1
      // 
      this.adxOlInspectorCommandBar1.CommandBarName = "SpamSource";
      this.adxOlInspectorCommandBar1.CommandBarTag = "b92e3a1b-d742-4323-b7c3-d85750e6e2bc";
      this.adxOlInspectorCommandBar1.Controls.Add(this._adxCommandBarButton2);
      this.adxOlInspectorCommandBar1.Controls.Add(this._adxCommandBarButton4);
      this.adxOlInspectorCommandBar1.ItemTypes = (AddinExpress.MSO.ADXOlInspectorItemTypes)132608;
      this.adxOlInspectorCommandBar1.Temporary = true;
      this.adxOlInspectorCommandBar1.UpdateCounter = 22;
      this.adxOlInspectorCommandBar1.Visible = false;
      // 
      // _adxCommandBarButton2
      // 
      this._adxCommandBarButton2.Caption = "Report Spam";
      this._adxCommandBarButton2.ControlTag = "32dbbcb2-c43d-487f-8703-519d441f7531";
      this._adxCommandBarButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxCommandBarButton2.OlExplorerItemTypes = AddinExpress.MSO.ADXOlExplorerItemTypes.olMailItem | AddinExpress.MSO.ADXOlExplorerItemTypes.olPostItem;
      this._adxCommandBarButton2.OlInspectorItemTypes = (AddinExpress.MSO.ADXOlInspectorItemTypes)132608;
      this._adxCommandBarButton2.Temporary = true;
      this._adxCommandBarButton2.UpdateCounter = 6;
      this._adxCommandBarButton2.Visible = false;
      this._adxCommandBarButton2.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnClickButton2);
      // 
      // _adxCommandBarButton4
      // 
      this._adxCommandBarButton4.Caption = "Report Non-Spam";
      this._adxCommandBarButton4.ControlTag = "fcc887d4-fa43-407f-8f63-ae136b890697";
      this._adxCommandBarButton4.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxCommandBarButton4.Temporary = true;
      this._adxCommandBarButton4.UpdateCounter = 2;
      this._adxCommandBarButton4.Visible = false;
      this._adxCommandBarButton4.Click += new AddinExpress.MSO.ADXClick_EventHandler(this.OnClickButton4);
      // 
      // _outlookEvents
      // 
      this._outlookEvents.InspectorActivate += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorActivate);
      this._outlookEvents.InspectorClose += new AddinExpress.MSO.ADXOlInspector_EventHandler(this.adxOutlookEvents_InspectorClose);
      // 
      // _adxRibbonTab1
      // 
      this._adxRibbonTab1.Caption = "SpamSource";
      this._adxRibbonTab1.Controls.Add(this._adxRibbonGroup1);
      this._adxRibbonTab1.Id = "adxRibbonTab_bb69008732324f77b49f0e288da7e884";
      this._adxRibbonTab1.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      // 
      // _adxRibbonGroup1
      // 
      this._adxRibbonGroup1.Caption = "Controls";
      this._adxRibbonGroup1.Controls.Add(this._adxRibbonSplitButton1);
      this._adxRibbonGroup1.Id = "adxRibbonGroup_0ee445263dfe434f9c00f227fc09df92";
      this._adxRibbonGroup1.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxRibbonGroup1.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      // 
      // _adxRibbonSplitButton1
      // 
      this._adxRibbonSplitButton1.Caption = "Report Spam";
      this._adxRibbonSplitButton1.Controls.Add(this._adxRibbonMenu1);
      this._adxRibbonSplitButton1.Id = "adxRibbonSplitButton_775284dd5f1542c099beb5e3f95d12ac";
      this._adxRibbonSplitButton1.Image = 0;
      this._adxRibbonSplitButton1.ImageList = this.imageList2;
      this._adxRibbonSplitButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxRibbonSplitButton1.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      this._adxRibbonSplitButton1.Size = AddinExpress.MSO.ADXRibbonXControlSize.Large;
      this._adxRibbonSplitButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonSplitButton1_OnClick);
      // 
      // _adxRibbonMenu1
      // 
      this._adxRibbonMenu1.Caption = "SpamSource Menu";
      this._adxRibbonMenu1.Controls.Add(this._adxRibbonButton1);
      this._adxRibbonMenu1.Controls.Add(this.adxRibbonButton1);
      this._adxRibbonMenu1.Controls.Add(this._adxRibbonButton2);
      this._adxRibbonMenu1.Id = "adxRibbonMenu_9f6c86ac29eb44ac99967b83e5266037";
      this._adxRibbonMenu1.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxRibbonMenu1.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      // 
      // _adxRibbonButton1
      // 
      this._adxRibbonButton1.Caption = "Send by Email";
      this._adxRibbonButton1.Id = "adxRibbonButton_d133d151c7ec4ccf84f09ef99be30105";
      this._adxRibbonButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxRibbonButton1.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      this._adxRibbonButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonSplitButton1_OnClick);
      // 
      // adxRibbonButton1
      // 
      this.adxRibbonButton1.Caption = "Report Non-Spam";
      this.adxRibbonButton1.Id = "adxRibbonButton_21d4da434a204c3ab90916ddf593b8a6";
      this.adxRibbonButton1.ImageTransparentColor = System.Drawing.Color.Transparent;
      this.adxRibbonButton1.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      this.adxRibbonButton1.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.adxRibbonButton1_OnClick_1);
      // 
      // _adxRibbonButton2
      // 
      this._adxRibbonButton2.Caption = "Copy to Clipboard";
      this._adxRibbonButton2.Id = "adxRibbonButton_7c4d75e26cf54b19ad1aa2a76f440a18";
      this._adxRibbonButton2.ImageTransparentColor = System.Drawing.Color.Transparent;
      this._adxRibbonButton2.Ribbons = (AddinExpress.MSO.ADXRibbons)16810497L;
      this._adxRibbonButton2.OnClick += new AddinExpress.MSO.ADXRibbonOnAction_EventHandler(this.OnRibbonClipboardClick);
      // 
      // _imageList1
      // 
      this._imageList1.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("_imageList1.ImageStream");
      this._imageList1.TransparentColor = System.Drawing.Color.Transparent;
      this._imageList1.Images.SetKeyName(0, "icon.png");
      // 
      // imageList2
      // 
      this.imageList2.ImageStream = (System.Windows.Forms.ImageListStreamer)resources.GetObject("imageList2.ImageStream");
      this.imageList2.TransparentColor = System.Drawing.Color.Transparent;
      this.imageList2.Images.SetKeyName(0, "icon2.png");
      // 
      // AddinModule
      // 
      this.AddinName = "SpamSource";
      this.PageTitle = "SpamSource";
      this.PageType = "SpamSource.SpamSourcePropertyPage";
      this.RegisterForAllUsers = true;
      this.SupportedApps = AddinExpress.MSO.ADXOfficeHostApp.ohaOutlook;
      this.AddinInitialize += new AddinExpress.MSO.ADXEvents_EventHandler(this.AddinModule_AddinInitialize);
    }

        /// <summary>
        /// Runs once when the add-in loads, and the order of its steps matters: logging first, then
        /// _spamsource, then settings, then SetMoveFolder, which needs both of the latter, then
        /// control visibility and placement from the settings.
        /// </summary>
        private void AddinModule_AddinInitialize(object sender, EventArgs e)
        {
            try
            {
                Log.UseSensibleDefaults();
                // Per-user settings folder; only this one is created, and SaveSettings writes
                // there, so it must exist before any save.
                String path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SpamSource\\";
                // Shared machine-wide folder, read only as a fallback source of user.config.
                String cpath = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\SpamSource\\";

                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }
                this._logpath = path + "\\SpamSource.log";
                // Second setup call raises the log level to elevatedebug before the log path is
                // set.
                Log.UseSensibleDefaults(eloglevel.elevatedebug);
                Log.LogPath = this._logpath;
                Log.LogHeader(Log.LogName + ": Starting up", elogheaderlevel.version);
                Log.LogHeader(" Outlook Version " + this.OutlookApp.Version.ToString(), elogheaderlevel.version);
                this._tempdir = System.IO.Path.GetTempPath();
                if (this._tempdir != string.Empty && this._tempdir != null)
                {
                    Log.LogHeader(Log.LogName + " Temp Path found: " + this._tempdir, elogheaderlevel.version);
                }
                else
                {
                    Log.LogHeader(Log.LogName + " Unable to find temp folder", elogheaderlevel.version);
                }


                Log.LogThis("Creating setting", eloglevel.info);
                this._spamsource = new SpamSourceClass(this._logpath, "766x389", "{AF9D754C-151B-4F3B-84DF-6D6956AA2011}");

                this._tempdir = System.IO.Path.GetTempPath();

                // The per-user file wins over the shared one. Only when neither exists are
                // defaults built and old registry values migrated, so once a per-user file exists
                // the registry is not read again.
                if (File.Exists(path + "user.config"))
                {
                    XmlSerializer settingsserializer = new XmlSerializer(typeof(Settings));
                    using (TextReader textReader = new StreamReader(path + "user.config"))
                    {
                        this._appSettings = (Settings)settingsserializer.Deserialize(textReader);
                    }
                }
                else if (File.Exists(cpath + "user.config"))
                {
                    XmlSerializer settingsserializer = new XmlSerializer(typeof(Settings));
                    using (TextReader textReader = new StreamReader(cpath + "user.config"))
                    {
                        this._appSettings = (Settings)settingsserializer.Deserialize(textReader);
                    }
                }
                else
                {
                    // Fresh settings get a ".txt" file extension. ConvertOldSettings then
                    // overwrites fields from the registry when the old key exists and saves them
                    // to the per-user file, so the next start takes the first branch.
                    this._appSettings = new Settings();

                    this._appSettings.file_ext = ".txt";
                    this.ConvertOldSettings();
                }
                Log.LogThis("Setting up Move Folder", eloglevel.info);
                // Needs _spamsource and _appSettings, both assigned above; its result is ignored
                // here because it logs and clears the IDs on failure itself.
                this.SetMoveFolder();
                // The inspector bar and both inspector buttons follow inspector_enabled; the ham
                // list check below can turn the non-spam inspector button back on.
                if (this._appSettings.inspector_enabled)
                {
                    this.adxOlInspectorCommandBar1.Visible = true;
                    this._adxCommandBarButton2.Visible = true;
                    this._adxCommandBarButton4.Visible = true;
                }
                else
                {
                    this.adxOlInspectorCommandBar1.Visible = false;
                    this._adxCommandBarButton2.Visible = false;
                    this._adxCommandBarButton4.Visible = false;
                }
                // Location 1 puts the controls into the built-in Standard command bar and the
                // TabMail ribbon tab instead of their own bar and tab. InspectorActivate later
                // tests for this "Standard" name to decide whether to toggle buttons or the whole
                // bar.
                if (this._appSettings.location == 1)
                {
                    this.adxOlExplorerCommandBar1.CommandBarName = "Standard";
                    this.adxOlInspectorCommandBar1.CommandBarName = "Standard";
                    this._adxRibbonTab1.IdMso = "TabMail";
                    this._adxRibbonGroup1.Caption = "SpamSource";
                }
                // The non-spam buttons appear only with a non-empty ham list, and a null list
                // keeps their designer state (hidden). For example, inspector_enabled false with
                // ham list "a@b" ends with _adxCommandBarButton4 visible, because this runs after
                // the block above.
                if (this._appSettings.ham_address_list != null)
                {
                    if (this._appSettings.ham_address_list.Length > 0)
                    {
                        this._adxCommandBarButton3.Visible = true;
                        this._adxCommandBarButton4.Visible = true;
                    }
                    else
                    {
                        this._adxCommandBarButton3.Visible = false;
                        this._adxCommandBarButton4.Visible = false;
                    }
                }
                if (this.HostMajorVersion == 14)
                {
                    // On hosts whose major version is 14, the explorer command bar is not used for
                    // the ribbon.
                    adxOlExplorerCommandBar1.UseForRibbon = false;
                }
                Log.LogThis("Addin Initialization Complete.", eloglevel.info);
            }
            catch (Exception err)
            {
                // Any failure is logged and swallowed, so fields not yet assigned keep their
                // earlier values. The line number comes from frame 0 and is 0 when no debug
                // symbols are available.
                StackTrace st = new StackTrace(err, true);
                Log.LogHeader(Log.LogName + " Exception: " + err.Message, elogheaderlevel.version);
                Log.LogHeader(Log.LogName + " Line: " + st.GetFrame(0).GetFileLineNumber(), elogheaderlevel.version);

            }

        }


    /// <summary>
    /// Returns false only when an exception occurs. A missing ID pair or a folder that cannot be
    /// found still returns true, with _destFldr null, so callers must check _destFldr rather than
    /// the result.
    /// </summary>
    public bool SetMoveFolder()
    {
      this._spamsource.SetAppName("SpamSource");
      // Cleared first so a failed or skipped lookup never leaves a previously found folder in
      // place.
      this._destFldr = null;
      try
      {
        if (!string.IsNullOrEmpty(this._appSettings.entryid) && !string.IsNullOrEmpty(this._appSettings.storeid))
        {
          Log.LogThis("Locating Move Folder.", eloglevel.info);
          // FindFolder fills _destFldr through the ref argument and reports whether it found the
          // folder.
          bool found = this._spamsource.FindFolder(this.OutlookApp, this._appSettings.storeid, this._appSettings.entryid, ref _destFldr);
          if (found)
          {
            string foldername = _destFldr.Name;
          }
          else
          {
            Log.LogThis("Unable to find Move Folder", eloglevel.warn);
          }

        }
        else
        {
          Log.LogThis("Move Folder not set.", eloglevel.info);
        }
      }
      catch (Exception err)
      {
        Log.LogThis(err.Message, eloglevel.warn);
        

        // The error box appears only when post-processing is MOVE, because otherwise the folder is
        // never used.
        if (this._appSettings.post_process == (int)SpamSourceClass.post_process_types.MOVE)
          System.Windows.Forms.MessageBox.Show("Error setting Move folder: " + err.Message, "SpamSource");
        // The IDs are cleared only in memory; nothing is saved here, so the stored file keeps
        // them.
        this._appSettings.entryid = string.Empty;
        this._appSettings.storeid = string.Empty;
        return false;
          
      }
      return true;
    }

    /// <summary>
    /// Creates the container on demand so the base class always receives a non-null container.
    /// </summary>
    public override IContainer GetContainer()
    {
      if ((this.components == null))
      {
        this.components = new Container();
      }
      return this.components;
    }

    /// <summary>
    /// COM registration entry points; both delegate to the Add-in Express static helpers for the
    /// given type.
    /// </summary>
    [ComRegisterFunction()]
    public static void AddinRegister(Type t)
    {
      AddinExpress.MSO.ADXAddinModule.ADXRegister(t);
    }

    [ComUnregisterFunction()]
    public static void AddinUnregister(Type t)
    {
      AddinExpress.MSO.ADXAddinModule.ADXUnregister(t);
    }

    /// <summary>
    ///   Performs additional actions before the uninstallation of all add-in script fixups
    /// </summary>

    public override void UninstallControls()
    {
      base.UninstallControls();
    }

    /// <summary>
    /// The cast uses "as", so this is null when the host is not Outlook.
    /// </summary>
    public Outlook._Application OutlookApp
    {
      get
      {
        return this.HostApplication as Outlook._Application;
      }
    }

    /*
     * Report Spam Button from Inspector
     */
    private void OnClickButton2(object sender) {

      // Outlook object model warnings are switched off just before processing and switched back on
      // at the end of this method.
      AddinExpress.Outlook.SecurityManager vSecure = new AddinExpress.Outlook.SecurityManager();
      Outlook._Inspector vInspector = this.OutlookApp.ActiveInspector();
      Outlook._MailItem mailItem = null;
      Outlook._PostItem postItem = null;
      Outlook._ReportItem reportItem = null;
      // Typed references are kept so post-processing can call Delete or Move. Items of other types
      // are still processed and reported, but none of the three references is set, so nothing is
      // deleted or moved for them.
      if (vInspector.CurrentItem is Outlook.MailItem)
      {
        mailItem = ((Outlook._MailItem)(vInspector.CurrentItem));

      }
      else if (vInspector.CurrentItem is Outlook.PostItem)
      {
        postItem = ((Outlook._PostItem)(vInspector.CurrentItem));
      }
      else if (vInspector.CurrentItem is Outlook.ReportItem)
      {
        reportItem = ((Outlook._ReportItem)(vInspector.CurrentItem));
      }
      vSecure.DisableOOMWarnings = true;
      // Returns a list of MESSAGE_DATA entries; when it is empty, nothing is sent or copied.
      ArrayList data = this._spamsource.ProcessSingleMessage(vInspector.CurrentItem, this._appSettings);
      if (data.Count > 0)
      {
        // Messages are repaired before either sending or copying, so both paths see the repaired
        // data.
        this._spamsource.RepairMessages(data, this.OutlookApp, this._appSettings);

        // Sending happens only when Ctrl is not held and the clipboard flag is down; otherwise the
        // else branch copies.
        if ((Control.ModifierKeys != Keys.Control) && this._clipboard == false)
        {
          bool success = false;

          // Bulk sends one report carrying all entries, otherwise one report per entry. The final
          // false marks these as spam reports, and the non-spam handlers pass true with the ham
          // list.
          if (this._appSettings.bulk)
          {

             success = this._spamsource.SendSingleReport(data, this.OutlookApp, this._appSettings, this._appSettings.address_list, false);
          }
          else
          {
            // send one message at a time
             success = this._spamsource.SendMultipleReports(data, this.OutlookApp, this._appSettings, this._appSettings.address_list, false);
          }

          if (success)
          {
            //message successfully sent
            if (this._appSettings.acknowledge)
            {
              MessageBox.Show("Message successfully reported", "SpamSource");
            }
            // Post-processing runs only after a successful send; with post_process neither DELETE
            // nor MOVE, the item stays where it is.
            if (this._appSettings.post_process == (int)SpamSourceClass.post_process_types.DELETE)
            {

              if (mailItem != null) mailItem.Delete();
              else if (postItem != null) postItem.Delete();
              else if (reportItem != null) reportItem.Delete();
              Log.LogThis("Single Message Deleted", eloglevel.info);

            }
            else if (this._appSettings.post_process == (int)SpamSourceClass.post_process_types.MOVE)
            {
              // A null folder means SetMoveFolder found nothing, so the user is told and the item
              // stays.
              if (this._destFldr != null)
              {
                if (mailItem != null) mailItem.Move(this._destFldr);
                else if (postItem != null) postItem.Move(this._destFldr);
                else if (reportItem != null) reportItem.Move(this._destFldr);

                Log.LogThis("Single Message Moved", eloglevel.info);
              }
              else
              {
                MessageBox.Show("Message was not moved because destination folder can not be found.");
              }
            }
          }
        }
        else
        {
          string datastring = "";
          // Only the first entry is copied. MIME data is preferred; when it is non-null but empty,
          // the result stays empty and header and body are not tried. For example, mimedata ""
          // with header "H" and body "B" copies "".
          SpamSourceClass.MESSAGE_DATA tmpsmd = (SpamSourceClass.MESSAGE_DATA)data[0];
          if (tmpsmd.mimedata != null)
          {
            if (tmpsmd.mimedata.Length > 0)
              datastring = tmpsmd.mimedata;

          }
          else if((tmpsmd.header != null) && (tmpsmd.body != null))
          {
            datastring = tmpsmd.header + "\r\n" + tmpsmd.body;
          }
          DataObject dataObj = new DataObject();
          // With autoConvert true the text is offered in compatible formats, and SetDataObject
          // with true leaves the data on the clipboard after the application exits.
          dataObj.SetData(DataFormats.Text, true, datastring);
          Clipboard.SetDataObject(dataObj, true);
        }
      }
      // Warnings are turned back on, then the inspector and, for mail items, the item reference
      // are released.
      vSecure.DisableOOMWarnings = false;
      if (vInspector != null)
        Marshal.ReleaseComObject(vInspector);
      if (mailItem != null)
        Marshal.ReleaseComObject(mailItem);

    }




		// Report Spam for ribbon control from inspector or explorer
	  private void adxRibbonSplitButton1_OnClick(object sender, IRibbonControl control, bool pressed)
	  {
			// The context tells which window the ribbon was clicked in: explorers act on the
			// selection, inspectors on the open item. The Send by Email menu item shares this
			// handler.
			var context = control.Context;
			if (context is Outlook.Explorer) 
			{
				OnClickButton1(sender);
			}
			if (context is Outlook.Inspector) 
			{
				OnClickButton2(sender);
			}
			// Released after routing, because the handlers fetch their own explorer or inspector
			// from OutlookApp.
			Marshal.ReleaseComObject(context);
	  }

  
    private void OnClickButton1(object sender) 
    {
      
      AddinExpress.Outlook.SecurityManager vSecure = new AddinExpress.Outlook.SecurityManager();
      Outlook._Explorer vExplorer = this.OutlookApp.ActiveExplorer();
      Outlook.Selection vSelected = vExplorer.Selection;
      
      // An empty selection is rejected before warnings are disabled, so only the two COM
      // references need releasing.
      if ( vSelected.Count == 0)
      {
        MessageBox.Show("No Messages Selected", "SpamSource Error");
        Marshal.ReleaseComObject(vSelected); Marshal.ReleaseComObject(vExplorer);
        return;
      }
      vSecure.DisableOOMWarnings = true;
      // A null result means nothing could be processed; warnings are restored before the early
      // return, since the normal exit path is skipped.
      ArrayList data = this._spamsource.ProcessSelectedMessages(vSelected, this._appSettings, this._tempdir);
      if(data == null)
      {
        Log.LogThis("Messages selected, however no messages processed.", eloglevel.warn);
        vSecure.DisableOOMWarnings = false;
        Marshal.ReleaseComObject(vSelected); Marshal.ReleaseComObject(vExplorer);
        return;
      }
      if (data.Count > 0)
      {
        this._spamsource.RepairMessages(data, this.OutlookApp, this._appSettings);
        if ((Control.ModifierKeys != Keys.Control) && this._clipboard == false)
        {
          bool success = false;
          
          if (this._appSettings.bulk)
          {
            
            success = this._spamsource.SendSingleReport(data, this.OutlookApp, this._appSettings, this._appSettings.address_list, false);
          }
          else
          {
            // send one message at a time
            success = this._spamsource.SendMultipleReports(data, this.OutlookApp, this._appSettings, this._appSettings.address_list, false);
          }
          
          if (success)
          {
            //message successfully sent
            if (this._appSettings.acknowledge)
            {
              string message = "";
              // The count is of processed entries; for example, three entries give "3 message(s)
              // successfully reported".
              message = string.Format(@"{0} message(s) successfully reported", data.Count);
              MessageBox.Show(message, "SpamSource");
            }
            // Deleting or moving the selection is left to SpamSourceClass, which gets the move
            // folder even when it is null.
            this._spamsource.PostProcessMessages(vSelected, this._destFldr, this._appSettings);
          }
        }
        else
        {
          string datastring = "";
          // Order of preference: non-empty MIME data, then header, a blank line ("\r\n\r\n") and
          // body when both are non-empty, else the text "Data missing". So header "H" and body "B"
          // give "H\r\n\r\nB".
          SpamSourceClass.MESSAGE_DATA tmpsmd = (SpamSourceClass.MESSAGE_DATA)data[0];
          if ( tmpsmd.mimedata != null && tmpsmd.mimedata != string.Empty )
            datastring = tmpsmd.mimedata;
          else if( (tmpsmd.header != null && tmpsmd.header != string.Empty) && (tmpsmd.body != null && tmpsmd.body != string.Empty) )
            datastring = tmpsmd.header + "\r\n\r\n" + tmpsmd.body;
          else
          {
            Log.LogThis("Unable to copy data to clipboard.  No data available", eloglevel.info);
            datastring = "Data missing";
          }
          DataObject dataObj = new DataObject();
          dataObj.SetData(DataFormats.Text, true, datastring);
          Clipboard.SetDataObject(dataObj, true);
          Log.LogThis("Attached Data to Clipboard - Length: " + datastring.Length.ToString(), eloglevel.info);
        }
      }
      vSecure.DisableOOMWarnings = false;
      if (vExplorer != null) 
        Marshal.ReleaseComObject(vExplorer);
      if (vSelected != null) 
        Marshal.ReleaseComObject(vSelected);

    }

    private void OnClickButton3(object sender)
    {

      AddinExpress.Outlook.SecurityManager vSecure = new AddinExpress.Outlook.SecurityManager();
      Outlook._Explorer vExplorer = this.OutlookApp.ActiveExplorer();
      // The temp path is read from the TEMP environment variable, which is null when the variable
      // is not set, and passed on in place of _tempdir.
      string temp = Environment.GetEnvironmentVariable("TEMP");
      Outlook.Selection vSelected = vExplorer.Selection;
      if (vSelected.Count == 0)
      {
        MessageBox.Show("No Messages Selected", "SpamSource Error");
        Marshal.ReleaseComObject(vSelected); Marshal.ReleaseComObject(vExplorer);
        return;
      }
      vSecure.DisableOOMWarnings = true;
      ArrayList data = this._spamsource.ProcessSelectedMessages(vSelected, this._appSettings, temp);
      if (data == null)
      {
        Log.LogThis("Messages selected, however no messages processed.", eloglevel.warn);
        vSecure.DisableOOMWarnings = false;
        Marshal.ReleaseComObject(vSelected); Marshal.ReleaseComObject(vExplorer);
        return;
      }
      if (data.Count > 0)
      {
        this._spamsource.RepairMessages(data, this.OutlookApp, this._appSettings);

        // Only Ctrl switches this handler to clipboard copying; the _clipboard flag is not checked
        // here.
        if ((Control.ModifierKeys != Keys.Control))
        {
          bool success = false;

          if (this._appSettings.bulk)
          {

            // Reports go to ham_address_list, and true marks them as non-spam.
            success = this._spamsource.SendSingleReport(data, this.OutlookApp, this._appSettings, this._appSettings.ham_address_list, true);
          }
          else
          {
            // send one message at a time
            success = this._spamsource.SendMultipleReports(data, this.OutlookApp, this._appSettings, this._appSettings.ham_address_list, true);
          }

          // Non-spam reports get only the acknowledgement; the selection is not deleted or moved.
          if (success)
          {
            //message successfully sent
            if (this._appSettings.acknowledge)
            {
              string message = "";
              message = string.Format(@"{0} message(s) successfully reported", data.Count);
              MessageBox.Show(message, "SpamSource");
            }
          }
        }
        else
        {
          string datastring = "";
          SpamSourceClass.MESSAGE_DATA tmpsmd = (SpamSourceClass.MESSAGE_DATA)data[0];
          if (tmpsmd.mimedata != null && tmpsmd.mimedata != string.Empty)
            datastring = tmpsmd.mimedata;
          else if ((tmpsmd.header != null && tmpsmd.header != string.Empty) && (tmpsmd.body != null && tmpsmd.body != string.Empty))
          {
            // Only a single line break separates header and body here, and with no usable data the
            // empty string is copied.
            datastring = tmpsmd.header + "\r\n" + tmpsmd.body;
          }
          DataObject dataObj = new DataObject();
          dataObj.SetData(DataFormats.Text, true, datastring);
          Clipboard.SetDataObject(dataObj, true);
          Log.LogThis("Attached Data to Clipboard - Length: " + datastring.Length.ToString(), eloglevel.info);
        }
      }
      vSecure.DisableOOMWarnings = false;
      if (vExplorer != null)
        Marshal.ReleaseComObject(vExplorer);
      if (vSelected != null)
        Marshal.ReleaseComObject(vSelected);

    }
    
    /*
     * Report Non-Spam Button 
     */
    private void OnClickButton4(object sender) 
    {

      // Inspector version of the non-spam report: the open item is processed with no type checks
      // and is never deleted or moved afterwards.
      AddinExpress.Outlook.SecurityManager vSecure = new AddinExpress.Outlook.SecurityManager();
      Outlook._Inspector vInspector = this.OutlookApp.ActiveInspector();
      // The item is kept in one reference so the same object is processed and released at the end.
      object currentItem = vInspector.CurrentItem;
      vSecure.DisableOOMWarnings = true;
      ArrayList data = this._spamsource.ProcessSingleMessage(currentItem, this._appSettings);
      if (data.Count > 0)
      {
        this._spamsource.RepairMessages(data, this.OutlookApp, this._appSettings);

        if ((Control.ModifierKeys != Keys.Control))
        {
          bool success = false;
          
          if (this._appSettings.bulk)
          {
            
             success = this._spamsource.SendSingleReport(data, this.OutlookApp, this._appSettings, this._appSettings.ham_address_list, true);
          }
          else
          {
            // send one message at a time
             success = this._spamsource.SendMultipleReports(data, this.OutlookApp, this._appSettings, this._appSettings.ham_address_list, true);
          }
          
          //message successfully sent
          if (success && this._appSettings.acknowledge)
          {
            string message = "";
            message = @"Message successfully reported";
            MessageBox.Show(message, "SpamSource");
          }
        }
        else
        {
          string datastring = "";
          SpamSourceClass.MESSAGE_DATA tmpsmd = (SpamSourceClass.MESSAGE_DATA)data[0];
          // Same clipboard rules as the inspector spam handler: non-null but empty MIME data
          // yields an empty string, without falling back to header and body.
          if (tmpsmd.mimedata != null)
          {
            if (tmpsmd.mimedata.Length > 0)
              datastring = tmpsmd.mimedata;

          }
          else if ((tmpsmd.header != null) && (tmpsmd.body != null))
          {
            datastring = tmpsmd.header + "\r\n" + tmpsmd.body;
          }
          DataObject dataObj = new DataObject();
          dataObj.SetData(DataFormats.Text, true, datastring);
          Clipboard.SetDataObject(dataObj, true);
        }
      }
      vSecure.DisableOOMWarnings = false;
      if (vInspector != null)
        Marshal.ReleaseComObject(vInspector);
      // The current item is released here too, unlike the spam inspector handler, which releases
      // only mail items.
      if (currentItem != null)
        Marshal.ReleaseComObject(currentItem);

    }


    /// <summary>
    /// Migrates settings from an old registry key under the current user. It returns true only when
    /// the key exists and the settings were saved; a missing key or any exception returns false and
    /// leaves the defaults in memory, unsaved.
    /// </summary>
    private bool ConvertOldSettings()
    {
      try
      {
        RegistryKey rk = Registry.CurrentUser;
        rk = rk.OpenSubKey(@"SOFTWARE\Evlalin\SpamSource");
        if (rk != null)
        {
          Log.LogThis("Loading Registry information", eloglevel.info);
          string tmpstr = (string)rk.GetValue("AddressList");
          if (tmpstr != null)
            this._appSettings.address_list = tmpstr;
          // Convert.ToBoolean returns false for a missing (null) value, so absent flags become
          // false.
          this._appSettings.inspector_enabled = Convert.ToBoolean(rk.GetValue("Inspectors"));
          // A direct unboxing cast, so a missing PostProcess value throws; the catch then logs it,
          // the later values are not read and nothing is saved.
          this._appSettings.post_process = (int)rk.GetValue("PostProcess");
          this._appSettings.sent_items = Convert.ToBoolean(rk.GetValue("SentItems"));
          tmpstr = (string)rk.GetValue("StoreID");
          if (tmpstr != null)
            this._appSettings.storeid = tmpstr;
          tmpstr = (string)rk.GetValue("EntryID");
          if (tmpstr != null)
            this._appSettings.entryid = tmpstr;
          this._appSettings.mark_read = Convert.ToBoolean(rk.GetValue("MarkRead"));
          this._appSettings.bulk = Convert.ToBoolean(rk.GetValue("Bulk"));
          this._appSettings.sent_items = Convert.ToBoolean(rk.GetValue("SentItems"));
          this._appSettings.headers_only = Convert.ToBoolean(rk.GetValue("HeadersOnly"));
          tmpstr = (string)rk.GetValue("Subject");
          if (tmpstr != null)
            this._appSettings.subject = tmpstr;
          tmpstr = (string)rk.GetValue("HamAddressList");
          if (tmpstr != null)
            this._appSettings.ham_address_list = tmpstr;
          // Saved to the per-user file so the next start loads it and does not read the registry
          // again.
          SaveSettings(this._appSettings);
          rk.Close();
          return true;
        }
      }
      catch (Exception err)
      {
        Log.LogThis(err.Message, eloglevel.error);
      }
      return false;
    }

    /// <summary>
    /// Writes the settings as XML to user.config in the per-user folder, replacing any existing
    /// file. It relies on the folder that AddinInitialize creates, and exceptions reach the caller
    /// because it has no handler.
    /// </summary>
    internal static bool SaveSettings(Settings pSettings)
    {
      
      String path = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\SpamSource\\";
      
      Log.LogThis("Saving new settings", eloglevel.info);
      XmlSerializer settingsserializer = new XmlSerializer(typeof(Settings));
      TextWriter textWriter = new StreamWriter(path + "user.config");
      settingsserializer.Serialize(textWriter, pSettings);
      textWriter.Close();
      return true;
    }


    /// <summary>
    /// Classifies the activated item as outgoing (empty SenderName), received (any sender name) or
    /// unknown (not a mail item or an error), then shows or hides the inspector report controls to
    /// match.
    /// </summary>
    private void adxOutlookEvents_InspectorActivate(object sender, object inspector, string folderName)
    {
      //We cast the inspector variable to an Outlook._Inspector type. 
      Outlook._Inspector objInspector;
      object objItem = null;
      Outlook.MailItem mailItem = null;

      MailType mailType = MailType.MtUnknown;
      try
      {

        objInspector = inspector as Outlook._Inspector;
        //Check whether the cast was a success
        if (objInspector != null)
        {
          //We active inspector's item via the inspector.CurrentItem property.	
          try
          {
            // The item is released in finally, so it is freed whether the checks succeed or throw.
            objItem = objInspector.CurrentItem;
            if (objItem is Outlook.MailItem)
            {
              mailItem = objItem as Outlook.MailItem;

              if (string.IsNullOrEmpty(mailItem.SenderName))
              {
                // appears to be an outgoing message
                mailType = MailType.MtOutgoing;
              }
              else
              {
                // Not completely sure if it is a recieved message
                mailType = MailType.MtRecieved;
              }
            }
          }
          finally
          {
            // mailItem refers to the same object as objItem, so this single release covers both.
            if (objItem != null)
              Marshal.ReleaseComObject(objItem);
          }
        }
      }
      catch (Exception err)
      {
        Log.LogThis("Inspector Activate: " + err.Message, eloglevel.error);
      }
      // With controls on the shared Standard bar only the report buttons are toggled, because
      // hiding that bar would hide built-in commands; otherwise the add-in's own bar is toggled.
      switch (mailType)
      {
        case MailType.MtOutgoing:
          // Case-insensitive match against the name set when location is 1.
          if (string.Compare(this.adxOlInspectorCommandBar1.CommandBarName, "Standard", true) == 0)
          {
            this._adxCommandBarButton2.Visible = false;
            this._adxCommandBarButton2.Enabled = false;
            this._adxCommandBarButton4.Visible = false;
            this._adxCommandBarButton4.Enabled = false;
          }
          else
          {
            this.adxOlInspectorCommandBar1.Enabled = false;
            this.adxOlInspectorCommandBar1.Visible = false;
          }
          break;
        case MailType.MtRecieved:
          if (string.Compare(this.adxOlInspectorCommandBar1.CommandBarName, "Standard", true) == 0)
          {
            this._adxCommandBarButton2.Visible = this._appSettings.inspector_enabled;
            this._adxCommandBarButton2.Enabled = true;
            // The non-spam button is shown only when the inspector buttons are on and a ham
            // address list is configured; otherwise it keeps its earlier state.
            if (this._appSettings.inspector_enabled && (this._appSettings.ham_address_list != null) && (this._appSettings.ham_address_list.Length > 0))
            {
              this._adxCommandBarButton4.Visible = true;
              this._adxCommandBarButton4.Enabled = true;
            }
          }
          else
          {
            this.adxOlInspectorCommandBar1.Enabled = true;
            this.adxOlInspectorCommandBar1.Visible = this._appSettings.inspector_enabled;
          }
          break;
        // Unknown items only re-enable the bar and keep whatever visibility the last activation
        // left.
        default:
            this.adxOlInspectorCommandBar1.Enabled = true;
            break;

      }
    }

    /// <summary>
    /// Forces a full collection and waits for pending finalizers so COM wrappers no longer
    /// referenced are finalized when an inspector closes.
    /// </summary>
    private void adxOutlookEvents_InspectorClose(object sender, object inspector, string folderName)
		{
      GC.Collect();
      GC.WaitForPendingFinalizers();
		}

		/// <summary>
		/// Ribbon Copy to Clipboard command: routes by context to the explorer or inspector spam
		/// handler with the clipboard flag raised.
		/// </summary>
		private void OnRibbonClipboardClick(object sender, IRibbonControl control, bool pressed)
		{
			var context = control.Context;
			if (context is Outlook.Explorer) 
			{
				// The flag is raised only around this call; OnClickButton1 reads it to copy the
				// first processed message to the clipboard instead of sending, and lowering it
				// afterwards, even when the call throws, keeps later clicks sending.
				this._clipboard = true;
				try { OnClickButton1(sender); } finally { this._clipboard = false; }
			}
			if (context is Outlook.Inspector) 
			{
				this._clipboard = true;
				try { OnClickButton2(sender); } finally { this._clipboard = false; }
			}
			// The context is released here after routing, as in the other ribbon handlers.
			Marshal.ReleaseComObject(context);
		}
		/// <summary>
		/// Ribbon Report Non-Spam command: routes by context to the explorer or inspector non-spam
		/// handler.
		/// </summary>
		private void adxRibbonButton1_OnClick_1(object sender, IRibbonControl control, bool pressed)
		{
			var context = control.Context;
			if (context is Outlook.Explorer) 
			{
				OnClickButton3(sender);
			}
			if (context is Outlook.Inspector) 
			{
				OnClickButton4(sender);
			}
			Marshal.ReleaseComObject(context);
		}
  }
}
