// Stand-in for Add-in Express: the add-in module, its command bars, ribbon controls, Outlook
// events, security manager and options-page base, with the members that the project calls. The
// host's side is kept small: Connect hands the module its host application and raises
// AddinInitialize, and Press is how a click on a button or ribbon control reaches its handler.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using Ol = Microsoft.Office.Interop.Outlook;

namespace AddinExpress.MSO
{
    public delegate void ADXEvents_EventHandler(object sender, EventArgs e);
    public delegate void ADXClick_EventHandler(object sender);
    public delegate void ADXRibbonOnAction_EventHandler(object sender, IRibbonControl control, bool pressed);
    public delegate void ADXOlInspector_EventHandler(object sender, object inspector, string folderName);

    [Flags]
    public enum ADXOlExplorerItemTypes { olMailItem = 1, olPostItem = 64 }

    [Flags]
    public enum ADXOlInspectorItemTypes { olMailItem = 1 }

    [Flags]
    public enum ADXRibbons { msrOutlookExplorer = 1 }

    public enum ADXRibbonXControlSize { Regular, Large }

    public enum ADXOfficeHostApp { ohaOutlook }

    public interface IRibbonControl
    {
        object Context { get; }
        string Id { get; }
    }

    public class ADXAddinModule : Component
    {
        const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins\";

        /// <summary>The module that the host has connected.</summary>
        public static ADXAddinModule CurrentInstance;

        public event ADXEvents_EventHandler AddinInitialize;
        public string AddinName;
        public string PageTitle;
        public string PageType;
        public bool RegisterForAllUsers;
        public ADXOfficeHostApp SupportedApps;

        public object HostApplication { get; private set; }

        public int HostMajorVersion => int.Parse(((Ol._Application)HostApplication).Version.Split('.')[0]);

        public virtual IContainer GetContainer() => null;

        public virtual void UninstallControls() { }

        /// <summary>The host connects the add-in: events are hooked up and AddinInitialize raised.</summary>
        public void Connect(object application)
        {
            HostApplication = application;
            CurrentInstance = this;
            foreach (IComponent component in GetContainer().Components)
            {
                (component as ADXOutlookAppEvents)?.Attach((Ol.OutlookApplication)application);
            }
            AddinInitialize?.Invoke(this, EventArgs.Empty);
        }

        static RegistryKey Hive(ADXAddinModule module) => module.RegisterForAllUsers ? Registry.LocalMachine : Registry.CurrentUser;

        /// <summary>Writes the key under which Outlook finds the add-in and loads it at its start.</summary>
        public static void ADXRegister(Type t)
        {
            ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(t);
            using (RegistryKey key = Hive(module).CreateSubKey(AddinsKey + ProgId(t)))
            {
                key.SetValue("FriendlyName", module.AddinName);
                key.SetValue("Description", module.AddinName);
                key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
            }
        }

        public static void ADXUnregister(Type t)
        {
            ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(t);
            Hive(module).DeleteSubKeyTree(AddinsKey + ProgId(t), false);
        }

        static string ProgId(Type t) => ((ProgIdAttribute)Attribute.GetCustomAttribute(t, typeof(ProgIdAttribute))).Value;
    }

    public class ADXCommandBarButton : Component
    {
        public ADXCommandBarButton(IContainer container) { container.Add(this); }

        public event ADXClick_EventHandler Click;
        public string Caption;
        public string ControlTag;
        public Color ImageTransparentColor;
        public ADXOlExplorerItemTypes OlExplorerItemTypes;
        public ADXOlInspectorItemTypes OlInspectorItemTypes;
        public bool Temporary;
        public int UpdateCounter;
        public bool Visible = true;
        public bool Enabled = true;

        /// <summary>A click on the button.</summary>
        public void Press() => Click?.Invoke(this);
    }

    public abstract class ADXCommandBar : Component
    {
        protected ADXCommandBar(IContainer container) { container.Add(this); }

        public string CommandBarName;
        public string CommandBarTag;
        public readonly List<ADXCommandBarButton> Controls = new List<ADXCommandBarButton>();
        public bool Temporary;
        public int UpdateCounter;
        public bool Visible = true;
        public bool Enabled = true;
        public bool UseForRibbon = true;
    }

    public class ADXOlExplorerCommandBar : ADXCommandBar
    {
        public ADXOlExplorerCommandBar(IContainer container) : base(container) { }

        public ADXOlExplorerItemTypes ItemTypes;
    }

    public class ADXOlInspectorCommandBar : ADXCommandBar
    {
        public ADXOlInspectorCommandBar(IContainer container) : base(container) { }

        public ADXOlInspectorItemTypes ItemTypes;
    }

    public class ADXRibbonControl : Component
    {
        public ADXRibbonControl(IContainer container) { container.Add(this); }

        public event ADXRibbonOnAction_EventHandler OnClick;
        public string Caption;
        public string Id;
        public string IdMso;
        public ADXRibbons Ribbons;
        public Color ImageTransparentColor;
        public readonly List<ADXRibbonControl> Controls = new List<ADXRibbonControl>();

        /// <summary>A click on the control in the window whose Explorer or Inspector is context.</summary>
        public void Press(object context) => OnClick?.Invoke(this, new RibbonControl(context, Id), false);
    }

    public class ADXRibbonTab : ADXRibbonControl
    {
        public ADXRibbonTab(IContainer container) : base(container) { }
    }

    public class ADXRibbonGroup : ADXRibbonControl
    {
        public ADXRibbonGroup(IContainer container) : base(container) { }
    }

    public class ADXRibbonMenu : ADXRibbonControl
    {
        public ADXRibbonMenu(IContainer container) : base(container) { }
    }

    public class ADXRibbonButton : ADXRibbonControl
    {
        public ADXRibbonButton(IContainer container) : base(container) { }
    }

    public class ADXRibbonSplitButton : ADXRibbonControl
    {
        public ADXRibbonSplitButton(IContainer container) : base(container) { }

        public int Image;
        public ImageList ImageList;
        public ADXRibbonXControlSize Size;
    }

    class RibbonControl : IRibbonControl
    {
        public RibbonControl(object context, string id)
        {
            Context = context;
            Id = id;
        }

        public object Context { get; }

        public string Id { get; }
    }

    /// <summary>Hands Outlook's inspector events to the module's handlers.</summary>
    public class ADXOutlookAppEvents : Component
    {
        public ADXOutlookAppEvents(IContainer container) { container.Add(this); }

        public event ADXOlInspector_EventHandler InspectorActivate;
        public event ADXOlInspector_EventHandler InspectorClose;

        internal void Attach(Ol.OutlookApplication app)
        {
            app.InspectorActivated += inspector => InspectorActivate?.Invoke(this, inspector, FolderName(inspector));
            app.InspectorClosed += inspector => InspectorClose?.Invoke(this, inspector, FolderName(inspector));
        }

        static string FolderName(Ol.Inspector inspector)
        {
            string path = ((Ol.OutlookItem)inspector.CurrentItem).FilePath;
            return path == null ? "" : System.IO.Path.GetFileName(System.IO.Path.GetDirectoryName(path));
        }
    }

    /// <summary>The base of a page that Outlook shows in its Options dialog.</summary>
    public class ADXOlPropertyPage : UserControl
    {
        /// <summary>Outlook calls this when the user applies the Options dialog.</summary>
        public virtual void Apply() { }
    }
}

namespace AddinExpress.Outlook
{
    /// <summary>Switches off Outlook's object-model security prompts (there are none here).</summary>
    public class SecurityManager
    {
        /// <summary>
        /// In this stub the value is only stored and nothing else happens, whereas in Add-in
        /// Express setting it to true switches off Outlook's security prompts for object-model
        /// calls.
        /// </summary>
        public bool DisableOOMWarnings { get; set; }
    }
}
