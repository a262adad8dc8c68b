// The example host: plays Outlook's part on this machine and no more. It opens a mailbox folder
// with the Outlook stand-in, loads the add-ins registered as Outlook finds them, connects them,
// then carries out the user's actions given on its command line and prints what a user would see.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using MimeKit;

/// <summary>
/// Main builds one Session, which creates and connects the registered add-ins. It then runs the
/// command-line actions through Session.Do and prints the folders after each one, so every action's
/// effect on the mailbox shows.
/// </summary>
public static class OutlookHost
{
    const string AddinsKey = @"Software\Microsoft\Office\Outlook\Addins";
    /// <summary>
    /// Register writes Class and CodeBase under this key plus the ProgId, and LoadAddins reads them
    /// back to create the add-in. Both use HKEY_CURRENT_USER only.
    /// </summary>
    const string ClassesKey = @"Software\Classes\";
    /// <summary>
    /// Main splits the command line with this list. Each argument equal to one of these names
    /// starts a new action, and the arguments after it, up to the next such name, are its words. A
    /// caption or option word spelled like an action name therefore starts a new action.
    /// </summary>
    static readonly string[] Actions = { "select", "open", "close", "click", "ctrl-click", "options", "send-receive" };

    [STAThread]
    public static int Main(string[] args)
    {
        // Register mode prints the verb with "ed" appended, so "register" prints "registered".
        if (args.Length == 2 && (args[0] == "register" || args[0] == "unregister"))
        {
            Register(args[1], args[0] == "register");
            Console.WriteLine(args[0] + "ed " + args[1]);
            return 0;
        }
        if (args.Length == 0)
        {
            Console.WriteLine("usage: Host.exe register|unregister ADDIN.dll");
            Console.WriteLine("       Host.exe MAILBOX [--version N] [--no-raw-mime] [--pick FOLDER] [ACTION ...]");
            Console.WriteLine("ACTION: select FOLDER N,N|all | open FOLDER N | close | click bar|ribbon CAPTION");
            Console.WriteLine("        ctrl-click bar|ribbon CAPTION | options FIELD=VALUE ... | send-receive");
            return 2;
        }
        string version = "16.0";
        bool rawMime = true;
        string pick = null;
        // args[0] is the mailbox. Options are read only while arguments start with "--"; --version
        // and --pick consume the argument after them, and unknown options are skipped.
        int i = 1;
        for (; i < args.Length && args[i].StartsWith("--"); i++)
        {
            if (args[i] == "--version") version = args[++i];
            else if (args[i] == "--no-raw-mime") rawMime = false;
            else if (args[i] == "--pick") pick = args[++i];
        }
        OutlookApplication app = new OutlookApplication(args[0], rawMime, version) { PickedFolder = pick };
        Session session = new Session(app);
        Console.WriteLine("Outlook " + version + " on " + app.Root + ": " + session.Modules.Count + " add-in(s) loaded");
        Console.Write(session.Buttons());
        // For example, MAILBOX select Inbox 1,3 click bar Report gives the action select with
        // words [Inbox, 1,3] and then click with [bar, Report].
        while (i < args.Length)
        {
            string action = args[i++];
            List<string> words = new List<string>();
            while (i < args.Length && !Actions.Contains(args[i]))
            {
                words.Add(args[i++]);
            }
            Console.WriteLine("> " + action + " " + string.Join(" ", words));
            Console.Write(session.Do(action, words));
            Console.Write(Folders(app));
        }
        return 0;
    }

    /// <summary>Registers the add-in as regasm does: its class by ProgId, then its register function.</summary>
    public static void Register(string path, bool register)
    {
        // Loading by full path makes assembly.Location absolute, so the CodeBase written below
        // still finds the file from another working directory.
        Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(path));
        foreach (Type type in assembly.GetTypes().Where(t => t.IsDefined(typeof(ProgIdAttribute), false)))
        {
            string progId = type.GetCustomAttribute<ProgIdAttribute>().Value;
            Type attribute = register ? typeof(ComRegisterFunctionAttribute) : typeof(ComUnregisterFunctionAttribute);
            if (register)
            {
                // The class key is written before the register functions run, and it is deleted
                // only after the unregister functions have run.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(ClassesKey + progId))
                {
                    key.SetValue("Class", type.FullName);
                    key.SetValue("CodeBase", assembly.Location);
                }
            }
            foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static).Where(m => m.IsDefined(attribute, false)))
            {
                // Each static method marked with the chosen attribute is called with the type as
                // its one argument, as regasm calls COM register functions.
                method.Invoke(null, new object[] { type });
            }
            if (!register)
            {
                // throwOnMissingSubKey is false, so unregistering an add-in that has no class key
                // does not throw.
                Registry.CurrentUser.DeleteSubKeyTree(ClassesKey + progId, false);
            }
        }
    }

    /// <summary>Creates and connects each add-in that Outlook's Addins keys load at start.</summary>
    public static List<ADXAddinModule> LoadAddins(OutlookApplication app)
    {
        List<ADXAddinModule> modules = new List<ADXAddinModule>();
        // HKEY_CURRENT_USER is read before HKEY_LOCAL_MACHINE. That sets the order of Modules, and
        // so the order in which Buttons lists them and Click searches them.
        foreach (RegistryKey hive in new[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using (RegistryKey addins = hive.OpenSubKey(AddinsKey))
            {
                // A hive without the Addins key gives an empty list of names instead of a null
                // dereference.
                foreach (string progId in addins?.GetSubKeyNames() ?? new string[0])
                {
                    using (RegistryKey addin = addins.OpenSubKey(progId))
                    using (RegistryKey cls = Registry.CurrentUser.OpenSubKey(ClassesKey + progId))
                    {
                        // Only add-ins that have a class key and LoadBehavior 3 (Outlook's value
                        // for loaded at startup) are created. A missing LoadBehavior counts as 0
                        // and is skipped.
                        if (cls == null || Convert.ToInt32(addin.GetValue("LoadBehavior", 0)) != 3)
                        {
                            continue;
                        }
                        // GetType is asked to throw on a wrong class name, so such an entry stops
                        // LoadAddins and with it the Session constructor.
                        Type type = Assembly.LoadFrom((string)cls.GetValue("CodeBase")).GetType((string)cls.GetValue("Class"), true);
                        ADXAddinModule module = (ADXAddinModule)Activator.CreateInstance(type);
                        // Connect sets ADXAddinModule.CurrentInstance, so after this loop that
                        // field refers to the last module connected.
                        module.Connect(app);
                        modules.Add(module);
                    }
                }
            }
        }
        return modules;
    }

    /// <summary>Each folder with its items; reports show recipients, subject, body and attachments.</summary>
    public static string Folders(OutlookApplication app)
    {
        StringBuilder text = new StringBuilder();
        foreach (FolderStandIn folder in app.Folders)
        {
            List<OutlookItem> items = folder.Items;
            text.AppendLine("[" + folder.Name + "] " + items.Count + " item(s)");
            int n = 1;
            foreach (OutlookItem item in items)
            {
                MimeMessage m = item.Message;
                text.AppendLine("  " + n++ + ". " + item.GetType().Name.Replace("StandIn", "") + (item.UnRead ? " unread" : " read")
                    + " | From: " + m.From + " | To: " + m.To + " | Subject: " + m.Subject);
                // Bodies and attachments are printed only for these two folders, where outgoing
                // messages appear; other folders list just the header line.
                if (folder.Name == "Outbox" || folder.Name == "Sent Items")
                {
                    text.AppendLine(Indent("Body: " + (m.TextBody ?? "")));
                    // OfType<MimePart> leaves out attached messages (MimeKit's MessagePart), so
                    // only ordinary parts are printed.
                    foreach (MimePart part in m.Attachments.OfType<MimePart>())
                    {
                        MemoryStream data = new MemoryStream();
                        // DecodeTo undoes the transfer encoding, such as base64. The bytes are
                        // then read as UTF-8 whatever charset the part declares.
                        part.Content.DecodeTo(data);
                        text.AppendLine(Indent("Attachment " + part.FileName + ": " + Encoding.UTF8.GetString(data.ToArray())));
                    }
                }
            }
        }
        return text.ToString();
    }

    /// <summary>
    /// Trims trailing whitespace, turns CRLF into LF and puts five spaces before every line. For
    /// example, a CRLF b CRLF becomes two lines, each starting with five spaces.
    /// </summary>
    static string Indent(string text) => "     " + text.TrimEnd().Replace("\r\n", "\n").Replace("\n", "\n     ");

    /// <summary>The running Outlook with its add-ins and the window the user works in.</summary>
    public class Session
    {
        public readonly OutlookApplication App;
        public readonly List<ADXAddinModule> Modules;

        public Session(OutlookApplication app)
        {
            App = app;
            Modules = LoadAddins(app);
        }

        /// <summary>
        /// An open inspector takes precedence over the explorer, and this is the context a ribbon
        /// click hands to its handler. The object cast lets ?? combine the two different types.
        /// </summary>
        object Window => (object)App.ActiveInspector() ?? App.Explorer;

        /// <summary>The buttons and ribbon controls that the active window shows.</summary>
        public string Buttons()
        {
            StringBuilder text = new StringBuilder();
            string window = App.ActiveInspector() != null ? "Inspector" : "Explorer";
            foreach (ADXAddinModule module in Modules)
            {
                // Only visible bars and visible controls are listed; disabled controls are kept
                // and marked (disabled).
                foreach (ADXCommandBar bar in Bars(module).Where(b => b.Visible))
                {
                    text.AppendLine(window + " command bar \"" + bar.CommandBarName + "\": "
                        + string.Join(" ", bar.Controls.Where(c => c.Visible).Select(c => "[" + c.Caption + (c.Enabled ? "" : " (disabled)") + "]")));
                }
                foreach (ADXRibbonTab tab in module.GetContainer().Components.OfType<ADXRibbonTab>())
                {
                    // Built-in tabs are named by IdMso, and the add-in's own tabs by caption.
                    text.AppendLine(window + " ribbon tab \"" + (tab.IdMso ?? tab.Caption) + "\": " + Ribbon(tab));
                }
            }
            return text.ToString();
        }

        /// <summary>
        /// Nested controls recurse in braces, so a group G holding buttons A and B gives G { A, B
        /// }.
        /// </summary>
        static string Ribbon(ADXRibbonControl control) =>
            string.Join(", ", control.Controls.Select(c => c.Controls.Count == 0 ? c.Caption : c.Caption + " { " + Ribbon(c) + " }"));

        /// <summary>
        /// Inspector bars are used while an inspector is open and explorer bars otherwise. The Cast
        /// gives both branches the same type.
        /// </summary>
        IEnumerable<ADXCommandBar> Bars(ADXAddinModule module) => App.ActiveInspector() != null
            ? module.GetContainer().Components.OfType<ADXOlInspectorCommandBar>().Cast<ADXCommandBar>()
            : module.GetContainer().Components.OfType<ADXOlExplorerCommandBar>();

        /// <summary>
        /// Flattens a control and all its descendants in preorder, the control itself first, so
        /// Click can match tabs and groups as well as buttons.
        /// </summary>
        static IEnumerable<ADXRibbonControl> Tree(ADXRibbonControl control) => new[] { control }.Concat(control.Controls.SelectMany(Tree));

        /// <summary>Carries out one user action and returns what it showed.</summary>
        public string Do(string action, List<string> words)
        {
            // The clipboard is read before and after the action, and its text is reported only
            // when it changed.
            string before = Clipboard.GetText();
            StringBuilder shown = new StringBuilder();
            // A Windows Forms timer ticks on this thread whenever messages are pumped, including
            // inside a modal MessageBox's loop. A box shown by a handler is therefore read and
            // closed, and the action returns instead of waiting for a user.
            Timer dialogs = new Timer { Interval = 100 };
            dialogs.Tick += (s, e) => CloseDialogs(shown);
            dialogs.Start();
            try
            {
                switch (action)
                {
                    case "select":
                        List<OutlookItem> items = App.Folder(words[0]).Items;
                        // Item numbers are 1-based and comma-separated; all selects 1 to the item
                        // count, so 3 items gives 1, 2, 3.
                        App.Explorer.Select(words[0], words[1] == "all"
                            ? Enumerable.Range(1, items.Count) : words[1].Split(',').Select(int.Parse));
                        break;
                    case "open":
                        // N is 1-based, so open Inbox 1 opens Items[0]. The opened inspector's
                        // buttons are then listed.
                        App.Open(App.Folder(words[0]).Items[int.Parse(words[1]) - 1]);
                        shown.Append(Buttons());
                        break;
                    case "close":
                        App.CloseInspector();
                        shown.Append(Buttons());
                        break;
                    case "click":
                    case "ctrl-click":
                        // Everything after bar or ribbon is joined back into the caption, so
                        // captions may contain spaces.
                        Click(words[0], string.Join(" ", words.Skip(1)), action == "ctrl-click", shown);
                        break;
                    case "options":
                        Options(words, shown);
                        break;
                    case "send-receive":
                        App.DeliverNow();
                        break;
                }
            }
            catch (System.Exception error)
            {
                // Any failure of an action, such as a bad number or an unknown folder, is reported
                // as one line, and the next action still runs.
                shown.AppendLine("error: " + error.Message);
            }
            // After the timer stops, one more sweep closes any box still open.
            dialogs.Stop();
            CloseDialogs(shown);
            string after = Clipboard.GetText();
            if (after != before)
            {
                shown.AppendLine("Clipboard: " + after);
            }
            return shown.ToString();
        }

        void Click(string where, string caption, bool ctrl, StringBuilder shown)
        {
            if (ctrl)
            {
                // Ctrl is held through the X server, which delivers it to the window with keyboard
                // focus. This full-screen form is shown and activated first so that window belongs
                // to this process, and the handler then sees Ctrl in Control.ModifierKeys.
                using (Form window = new Form { Text = "Outlook", StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen.Bounds })
                {
                    window.Show();
                    window.Activate();
                    HoldCtrl(true);
                    Click(where, caption, false, shown);
                    HoldCtrl(false);
                }
                return;
            }
            foreach (ADXAddinModule module in Modules)
            {
                if (where == "bar")
                {
                    // A bar button matches only when both its bar and itself are visible and
                    // enabled. The first module with a match wins.
                    ADXCommandBarButton button = Bars(module).Where(b => b.Visible && b.Enabled)
                        .SelectMany(b => b.Controls).FirstOrDefault(c => c.Visible && c.Enabled && c.Caption == caption);
                    if (button != null)
                    {
                        button.Press();
                        return;
                    }
                }
                else
                {
                    // Ribbon controls are matched by caption alone across the module's tabs,
                    // whether or not they are visible.
                    ADXRibbonControl control = module.GetContainer().Components.OfType<ADXRibbonTab>()
                        .SelectMany(Tree).FirstOrDefault(c => c.Caption == caption);
                    if (control != null)
                    {
                        control.Press(Window);
                        return;
                    }
                }
            }
            shown.AppendLine("no " + where + " control \"" + caption + "\" is shown");
        }

        /// <summary>
        /// Outlook's Options dialog with each add-in's page: fields are changed as FIELD=VALUE
        /// says (folder=NAME picks the move folder, screenshot=FILE saves a picture), then applied.
        /// </summary>
        void Options(List<string> changes, StringBuilder shown)
        {
            foreach (ADXAddinModule module in Modules)
            {
                using (Form dialog = new Form { Text = "Options", Size = new System.Drawing.Size(500, 720) })
                {
                    // The page class is looked up by the module's PageType name in the module's
                    // own assembly, and a wrong name throws.
                    ADXOlPropertyPage page = (ADXOlPropertyPage)Activator.CreateInstance(module.GetType().Assembly.GetType(module.PageType, true));
                    TabControl tabs = new TabControl { Dock = DockStyle.Fill };
                    tabs.TabPages.Add(module.PageTitle);
                    tabs.TabPages[0].Controls.Add(page);
                    dialog.Controls.Add(tabs);
                    dialog.Show();
                    // DoEvents lets the shown dialog create and lay out its controls before they
                    // are searched and drawn.
                    System.Windows.Forms.Application.DoEvents();
                    foreach (string change in changes)
                    {
                        // Splits at the first =, so the value may contain more, as in subject=a=b,
                        // which sets subject to a=b. A change without = throws here, and Do
                        // reports it.
                        string name = change.Substring(0, change.IndexOf('=')), value = change.Substring(name.Length + 1);
                        // Find searches recursively because the page's controls sit inside its
                        // layout panel. The name folder maps to the button named move_folder.
                        Control control = page.Controls.Find(name == "folder" ? "move_folder" : name, true).FirstOrDefault();
                        if (name == "screenshot")
                        {
                            // A screenshot shows the changes listed before it but not those after
                            // it.
                            System.Drawing.Bitmap picture = new System.Drawing.Bitmap(dialog.Width, dialog.Height);
                            Draw(dialog, picture, System.Drawing.Point.Empty);
                            picture.Save(value, System.Drawing.Imaging.ImageFormat.Png);
                        }
                        else if (name == "folder")
                        {
                            // PickedFolder is set before the click, whose handler runs inside
                            // PerformClick.
                            App.PickedFolder = value;
                            ((Button)control).PerformClick();
                        }
                        else if (control is CheckBox box) box.Checked = bool.Parse(value);
                        else if (control is NumericUpDown number) number.Value = int.Parse(value);
                        else if (control != null) control.Text = value;
                        else shown.AppendLine("no option " + name);
                    }
                    // Apply runs once, after all changes, even when some names matched no control.
                    // Every module's page gets the same list of changes.
                    page.Apply();
                    shown.AppendLine("Options applied: " + module.PageTitle);
                }
            }
        }

        static void Draw(Control control, System.Drawing.Bitmap picture, System.Drawing.Point at)
        {
            // Each control is drawn at its offset summed over its parents, children after their
            // parent. A child at (10,10) inside a panel at (5,5) lands at (15,15).
            control.DrawToBitmap(picture, new System.Drawing.Rectangle(at, control.Size));
            foreach (Control child in control.Controls)
            {
                Draw(child, picture, new System.Drawing.Point(at.X + child.Left, at.Y + child.Top));
            }
        }

        [DllImport("libX11.so.6")] static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11.so.6")] static extern int XCloseDisplay(IntPtr display);
        [DllImport("libX11.so.6")] static extern byte XKeysymToKeycode(IntPtr display, IntPtr keysym);
        [DllImport("libXtst.so.6")] static extern int XTestFakeKeyEvent(IntPtr display, uint keycode, bool press, IntPtr delay);

        /// <summary>Presses or releases Ctrl in the X server, and waits until the window has seen it.</summary>
        static void HoldCtrl(bool down)
        {
            IntPtr display = XOpenDisplay(IntPtr.Zero);
            // XTestFakeKeyEvent takes a keycode, so the Ctrl keysym is first mapped to this
            // display's keycode.
            XTestFakeKeyEvent(display, XKeysymToKeycode(display, (IntPtr)0xffe3), down, IntPtr.Zero);
            XCloseDisplay(display);
            // Waits at most 100 rounds of 20 ms, about two seconds, pumping messages until
            // Control.ModifierKeys is exactly Ctrl when pressing, or anything else when releasing.
            // After that it goes on regardless.
            for (int wait = 0; wait < 100 && (Control.ModifierKeys == Keys.Control) != down; wait++)
            {
                System.Windows.Forms.Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        /// <summary>A user reads each message box that is up and clicks OK.</summary>
        static void CloseDialogs(StringBuilder shown)
        {
            // ToList takes a copy because closing a form changes OpenForms. Message boxes are
            // found by type name, and their text is read from the private msgbox_text field; if
            // that field is absent, the text prints empty.
            foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                FieldInfo text = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                shown.AppendLine("MessageBox \"" + form.Text + "\": " + text?.GetValue(form));
                form.Close();
            }
        }
    }
}
