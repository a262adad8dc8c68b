// Stand-in for Outlook, the host program: a plain object model over a mailbox folder. Each
// sub-folder is an Outlook folder and each item is one .eml file, read and written with MimeKit.
// The stand-in's own state is kept in the file as headers that it removes on reading:
// X-Outlook-Class: IPM.Post marks a post, X-Outlook-Read: 1 a read item, and
// X-Outlook-DeleteAfterSubmit: 1 a report that leaves no copy in Sent Items. A multipart/report
// message is a report item. Nothing leaves the machine: Send puts the item into Outbox and
// Send/Receive moves Outbox to Sent Items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType { olMailItem = 0, olPostItem = 6 }

    public enum OlEditorType { olEditorText = 1, olEditorHTML = 2, olEditorRTF = 3, olEditorWord = 4 }

    public enum OlAttachmentType { olByValue = 1 }

    public interface _Application
    {
        string Version { get; }
        Explorer ActiveExplorer();
        Inspector ActiveInspector();
        object CreateItem(OlItemType ItemType);
        NameSpace GetNamespace(string Type);
    }

    public interface Application : _Application { }

    public interface _Explorer
    {
        object CommandBars { get; }
        Selection Selection { get; }
    }

    public interface Explorer : _Explorer { }

    public interface _Inspector
    {
        object CurrentItem { get; }
        OlEditorType EditorType { get; }
    }

    public interface Inspector : _Inspector { }

    public interface Selection
    {
        int Count { get; }
        object Item(object Index);
    }

    public interface MAPIFolder
    {
        string Name { get; }
        string EntryID { get; }
        string StoreID { get; }
    }

    public interface NameSpace
    {
        MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore);
        MAPIFolder PickFolder();
    }

    public interface Attachments
    {
        int Count { get; }
        Attachment Add(object Source, object Type, object Position, object DisplayName);
    }

    public interface Attachment
    {
        string DisplayName { get; }
    }

    public interface Recipients
    {
        int Count { get; }
        Recipient Add(string Name);
        bool ResolveAll();
    }

    public interface Recipient
    {
        string Name { get; }
    }

    public interface _ReportItem
    {
        string Subject { get; set; }
        string Body { get; set; }
        bool UnRead { get; set; }
        Attachments Attachments { get; }
        Inspector GetInspector { get; }
        object MAPIOBJECT { get; }
        void Delete();
        object Move(MAPIFolder DestFldr);
    }

    public interface ReportItem : _ReportItem { }

    public interface _PostItem : _ReportItem
    {
        string HTMLBody { get; set; }
    }

    public interface PostItem : _PostItem { }

    public interface _MailItem : _PostItem
    {
        string SenderName { get; }
        Recipients Recipients { get; }
        bool DeleteAfterSubmit { get; set; }
        void Send();
    }

    public interface MailItem : _MailItem { }

    /// <summary>Outlook's Application over one mailbox folder.</summary>
    public class OutlookApplication : ComObject, Application
    {
        static OutlookApplication() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public static readonly string[] StandardFolders = { "Inbox", "Drafts", "Outbox", "Sent Items", "Deleted Items", "Junk E-mail" };

        /// <summary>The Outlook running in this process, which Redemption's session shares.</summary>
        public static OutlookApplication Current;

        public string Root { get; }
        public bool KeepRawMime { get; }
        /// <summary>The folder a user chooses when PickFolder shows the folder list; null cancels.</summary>
        public string PickedFolder { get; set; }
        public event Action<Inspector> InspectorActivated;
        public event Action<Inspector> InspectorClosed;
        readonly ExplorerStandIn explorer;
        InspectorStandIn inspector;

        public OutlookApplication(string root, bool keepRawMime = true, string version = "16.0")
        {
            Root = Path.GetFullPath(root);
            KeepRawMime = keepRawMime;
            Version = version;
            foreach (string name in StandardFolders)
            {
                Directory.CreateDirectory(Path.Combine(Root, name));
            }
            explorer = new ExplorerStandIn(this);
            Current = this;
        }

        public string Version { get; }

        public string StoreID => Hex(Root);

        public IEnumerable<FolderStandIn> Folders =>
            Directory.GetDirectories(Root).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).Select(n => new FolderStandIn(this, n));

        public FolderStandIn Folder(string name)
        {
            if (!Directory.Exists(Path.Combine(Root, name)))
            {
                throw new COMException("The folder '" + name + "' cannot be found.");
            }
            return new FolderStandIn(this, name);
        }

        public ExplorerStandIn Explorer => explorer;

        public Explorer ActiveExplorer() => explorer;

        public Inspector ActiveInspector() => inspector;

        /// <summary>
        /// ItemType is ignored and a mail item is always made, whereas Outlook gives a PostItem for
        /// olPostItem.
        /// </summary>
        public object CreateItem(OlItemType ItemType) => new MailItemStandIn(this, null, new MimeMessage());

        /// <summary>
        /// Type is ignored here, while Outlook's GetNamespace supports only "MAPI".
        /// </summary>
        public NameSpace GetNamespace(string Type) => new NameSpaceStandIn(this);

        /// <summary>Opens the item in an inspector window and activates it.</summary>
        public Inspector Open(OutlookItem item)
        {
            inspector = new InspectorStandIn(item);
            InspectorActivated?.Invoke(inspector);
            return inspector;
        }

        public void CloseInspector()
        {
            InspectorStandIn closed = inspector;
            inspector = null;
            if (closed != null)
            {
                InspectorClosed?.Invoke(closed);
            }
        }

        /// <summary>Send/Receive: Outbox goes to Sent Items, or is dropped after DeleteAfterSubmit.</summary>
        public void DeliverNow()
        {
            foreach (OutlookItem item in Folder("Outbox").Items)
            {
                if (item.DeleteAfterSubmit)
                {
                    File.Delete(item.FilePath);
                }
                else
                {
                    item.MoveTo("Sent Items");
                }
            }
        }

        internal static string Hex(string text) => BitConverter.ToString(Encoding.UTF8.GetBytes(text)).Replace("-", "");
    }

    public class FolderStandIn : ComObject, MAPIFolder
    {
        static FolderStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookApplication app;

        public FolderStandIn(OutlookApplication app, string name)
        {
            this.app = app;
            Name = name;
        }

        public string Name { get; }

        public string EntryID => "00000000" + OutlookApplication.Hex(Name);

        public string StoreID => app.StoreID;

        public string Directory => Path.Combine(app.Root, Name);

        /// <summary>The folder's items, in the order of their file names.</summary>
        public List<OutlookItem> Items =>
            System.IO.Directory.GetFiles(Directory, "*.eml").OrderBy(f => f, StringComparer.Ordinal).Select(f => OutlookItem.Load(app, f)).ToList();
    }

    public class NameSpaceStandIn : ComObject, NameSpace
    {
        static NameSpaceStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookApplication app;

        public NameSpaceStandIn(OutlookApplication app) { this.app = app; }

        public MAPIFolder GetFolderFromID(string EntryIDFolder, object EntryIDStore)
        {
            FolderStandIn found = app.Folders.FirstOrDefault(f => f.EntryID == EntryIDFolder);
            // EntryIDStore must be given here as the store's StoreID string, while in Outlook it
            // is optional; an omitted argument fails the cast to string.
            if (found == null || (string)EntryIDStore != app.StoreID)
            {
                throw new COMException("The operation failed. An object could not be found.");
            }
            return found;
        }

        public MAPIFolder PickFolder() => app.PickedFolder == null ? null : app.Folder(app.PickedFolder);
    }

    public class ExplorerStandIn : ComObject, Explorer
    {
        static ExplorerStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookApplication app;
        List<OutlookItem> selected = new List<OutlookItem>();

        public ExplorerStandIn(OutlookApplication app) { this.app = app; }

        /// <summary>Selects items of a folder by their 1-based positions.</summary>
        public void Select(string folder, IEnumerable<int> positions)
        {
            List<OutlookItem> items = app.Folder(folder).Items;
            selected = positions.Select(p => items[p - 1]).ToList();
        }

        public Selection Selection => new SelectionStandIn(selected);

        public object CommandBars => new CommandBarsStandIn(app);
    }

    public class SelectionStandIn : ComObject, Selection
    {
        static SelectionStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly List<OutlookItem> items;

        public SelectionStandIn(List<OutlookItem> items) { this.items = items; }

        public int Count => items.Count;

        public object Item(object Index) => items[(int)Index - 1];
    }

    public class InspectorStandIn : ComObject, Inspector
    {
        static InspectorStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookItem item;

        public InspectorStandIn(OutlookItem item) { this.item = item; }

        public object CurrentItem => item;

        public OlEditorType EditorType => item.Message.HtmlBody != null ? OlEditorType.olEditorHTML : OlEditorType.olEditorText;
    }

    /// <summary>The Explorer's command bars: only Send/Receive (ids 5488 and 7095) is found.</summary>
    public class CommandBarsStandIn : ComObject, Microsoft.Office.Core.CommandBars
    {
        static CommandBarsStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookApplication app;

        public CommandBarsStandIn(OutlookApplication app) { this.app = app; }

        public Microsoft.Office.Core.CommandBarControl FindControl(object Type, object Id, object Tag, object Visible) =>
            (int)Id == 5488 || (int)Id == 7095 ? new SendReceiveControl(app) : null;
    }

    public class SendReceiveControl : ComObject, Microsoft.Office.Core.CommandBarControl
    {
        static SendReceiveControl() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookApplication app;

        public SendReceiveControl(OutlookApplication app) { this.app = app; }

        public void Execute() => app.DeliverNow();
    }

    /// <summary>One item of a folder, or a new item not yet sent (FilePath null).</summary>
    public abstract class OutlookItem : ComObject
    {
        const string ClassMark = "X-Outlook-Class", ReadMark = "X-Outlook-Read", DeleteMark = "X-Outlook-DeleteAfterSubmit";
        protected readonly OutlookApplication app;
        readonly byte[] raw;
        readonly List<string> recipients = new List<string>();
        readonly List<MimeEntity> added = new List<MimeEntity>();
        string newBody = "";

        protected OutlookItem(OutlookApplication app, string path, MimeMessage message)
        {
            this.app = app;
            FilePath = path;
            Message = message;
            UnReadState = path != null && message.Headers[ReadMark] != "1";
            DeleteAfterSubmit = message.Headers[DeleteMark] == "1";
            RemoveMarks(message);
            if (path != null)
            {
                raw = Write(message);
            }
        }

        /// <summary>
        /// Reads an item's file. Lines before its first header field (such as Exchange's
        /// "Microsoft Mail Internet Headers Version 2.0") belong to its transport headers only.
        /// </summary>
        public static OutlookItem Load(OutlookApplication app, string path)
        {
            string text = File.ReadAllText(path, Encoding.ASCII);
            int start = 0;
            while (start < text.Length && text.IndexOf(':', start) > text.IndexOf('\n', start))
            {
                start = text.IndexOf('\n', start) + 1;
            }
            MimeMessage message = MimeMessage.Load(new MemoryStream(Encoding.ASCII.GetBytes(text.Substring(start))));
            OutlookItem item = message.Headers[ClassMark] == "IPM.Post" ? new PostItemStandIn(app, path, message)
                : message.Body is MultipartReport ? new ReportItemStandIn(app, path, message)
                : (OutlookItem)new MailItemStandIn(app, path, message);
            item.Prefix = text.Substring(0, start);
            return item;
        }

        string Prefix { get; set; } = "";

        static string Crlf(string text) => text?.Replace("\r\n", "\n").Replace("\n", "\r\n");

        public string FilePath { get; private set; }

        public MimeMessage Message { get; }

        bool UnReadState;

        public string Subject
        {
            get => Message.Subject ?? "";
            set => Message.Subject = value;
        }

        public string Body
        {
            get => FilePath == null ? newBody : Crlf(Message.TextBody) ?? "";
            set { newBody = value; Compose(); }
        }

        public string HTMLBody
        {
            get => Crlf(Message.HtmlBody) ?? "";
            set => Message.Body = new TextPart("html") { Text = value };
        }

        /// <summary>The From display name (its address when it has none); empty with no From, as for a draft.</summary>
        public string SenderName
        {
            get
            {
                MailboxAddress from = Message.From.Mailboxes.FirstOrDefault();
                return from == null ? "" : string.IsNullOrEmpty(from.Name) ? from.Address : from.Name;
            }
        }

        public bool UnRead
        {
            get => UnReadState;
            set { UnReadState = value; Save(); }
        }

        public bool DeleteAfterSubmit { get; set; }

        public Attachments Attachments => new AttachmentsStandIn(this);

        public Recipients Recipients => new RecipientsStandIn(recipients);

        public Inspector GetInspector => new InspectorStandIn(this);

        internal IEnumerable<MimeEntity> AttachmentParts => FilePath == null ? added : Message.BodyParts.Where(p => p.IsAttachment || p is MessagePart);

        internal void AddAttachment(MimeEntity part)
        {
            added.Add(part);
            Compose();
        }

        void Compose()
        {
            TextPart text = new TextPart("plain") { Text = newBody };
            if (added.Count == 0)
            {
                Message.Body = text;
                return;
            }
            Multipart mixed = new Multipart("mixed") { text };
            added.ForEach(mixed.Add);
            Message.Body = mixed;
        }

        /// <summary>The item's MAPI properties, by property tag, as the Redemption stand-in reads them.</summary>
        public object MAPIOBJECT
        {
            get
            {
                Hashtable props = new Hashtable();
                MailboxAddress from = Message.From.Mailboxes.FirstOrDefault();
                props[0x0037001E] = Subject;
                props[0x0C1A001E] = SenderName;
                props[0x0C1F001E] = from?.Address ?? "";
                props[0x0E04001E] = Message.To.ToString();
                props[0x00390040] = Message.Date;
                props[0x1000001E] = Crlf(Message.TextBody) ?? "";
                props[0x1013001E] = HTMLBody;
                props[0x0E13000D] = AttachmentParts.Select(AttachmentProps).ToArray();
                if (raw != null)
                {
                    string text = Encoding.ASCII.GetString(raw);
                    int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    props[0x007D001E] = Prefix + (end < 0 ? text : text.Substring(0, end + 2));
                    if (app.KeepRawMime)
                    {
                        props[0x66590102] = raw.Cast<object>().ToArray();
                    }
                }
                return props;
            }
        }

        static Hashtable AttachmentProps(MimeEntity part)
        {
            MemoryStream data = new MemoryStream();
            if (part is MessagePart message)
            {
                message.Message.WriteTo(Dos, data);
            }
            else
            {
                ((MimePart)part).Content.DecodeTo(data);
            }
            return new Hashtable
            {
                [0x3707001E] = part.ContentDisposition?.FileName ?? part.ContentType.Name ?? "",
                [0x370E001E] = part.ContentType.MimeType,
                [0x37010102] = data.ToArray(),
            };
        }

        public void Delete()
        {
            if (FilePath == null)
            {
                return;
            }
            if (Path.GetFileName(Path.GetDirectoryName(FilePath)) == "Deleted Items")
            {
                File.Delete(FilePath);
                FilePath = null;
                return;
            }
            MoveTo("Deleted Items");
        }

        public object Move(MAPIFolder DestFldr)
        {
            MoveTo(DestFldr.Name);
            return this;
        }

        public void Send()
        {
            // Nothing checks that there is a recipient, so an item with none still goes to Outbox,
            // whereas Outlook raises an error when there is no name to send to.
            Message.To.Clear();
            foreach (string recipient in recipients.Where(r => r.Trim().Length > 0))
            {
                Message.To.Add(MailboxAddress.TryParse(recipient.Trim(), out MailboxAddress address) ? address : new MailboxAddress("", recipient.Trim()));
            }
            Message.Date = DateTimeOffset.Now;
            FilePath = Path.Combine(app.Folder("Outbox").Directory, DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff") + ".eml");
            Save();
        }

        internal void MoveTo(string folder)
        {
            string target = Path.Combine(app.Folder(folder).Directory, Path.GetFileName(FilePath));
            File.Move(FilePath, target);
            FilePath = target;
        }

        void Save()
        {
            if (FilePath == null)
            {
                return;
            }
            if (this is PostItemStandIn)
            {
                Message.Headers.Add(ClassMark, "IPM.Post");
            }
            if (!UnReadState)
            {
                Message.Headers.Add(ReadMark, "1");
            }
            if (DeleteAfterSubmit)
            {
                Message.Headers.Add(DeleteMark, "1");
            }
            File.WriteAllBytes(FilePath, Encoding.ASCII.GetBytes(Prefix).Concat(Write(Message)).ToArray());
            RemoveMarks(Message);
        }

        static void RemoveMarks(MimeMessage message)
        {
            message.Headers.RemoveAll(ClassMark);
            message.Headers.RemoveAll(ReadMark);
            message.Headers.RemoveAll(DeleteMark);
        }

        public static readonly FormatOptions Dos = new FormatOptions { NewLineFormat = NewLineFormat.Dos };

        static byte[] Write(MimeMessage message)
        {
            MemoryStream stream = new MemoryStream();
            message.WriteTo(Dos, stream);
            return stream.ToArray();
        }
    }

    public class MailItemStandIn : OutlookItem, MailItem
    {
        static MailItemStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public MailItemStandIn(OutlookApplication app, string path, MimeMessage message) : base(app, path, message) { }
    }

    public class PostItemStandIn : OutlookItem, PostItem
    {
        static PostItemStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public PostItemStandIn(OutlookApplication app, string path, MimeMessage message) : base(app, path, message) { }
    }

    public class ReportItemStandIn : OutlookItem, ReportItem
    {
        static ReportItemStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public ReportItemStandIn(OutlookApplication app, string path, MimeMessage message) : base(app, path, message) { }
    }

    public class AttachmentsStandIn : ComObject, Attachments
    {
        static AttachmentsStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly OutlookItem item;

        public AttachmentsStandIn(OutlookItem item) { this.item = item; }

        public int Count => item.AttachmentParts.Count();

        /// <summary>Attaches a copy of the file at Source (by value) under DisplayName.</summary>
        public Attachment Add(object Source, object Type, object Position, object DisplayName)
        {
            // Type and Position are ignored and every file is attached by value, whereas Outlook
            // also honours its other attachment types.
            string name = DisplayName as string ?? Path.GetFileName((string)Source);
            MimePart part = new MimePart(MimeTypes.GetMimeType(name))
            {
                Content = new MimeContent(new MemoryStream(File.ReadAllBytes((string)Source))),
                ContentDisposition = new ContentDisposition(ContentDisposition.Attachment) { FileName = name },
                ContentTransferEncoding = ContentEncoding.Base64,
            };
            item.AddAttachment(part);
            return new AttachmentStandIn(name);
        }
    }

    public class AttachmentStandIn : ComObject, Attachment
    {
        static AttachmentStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public AttachmentStandIn(string name) { DisplayName = name; }

        public string DisplayName { get; }
    }

    public class RecipientsStandIn : ComObject, Recipients
    {
        static RecipientsStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly List<string> names;

        public RecipientsStandIn(List<string> names) { this.names = names; }

        public int Count => names.Count;

        public Recipient Add(string Name)
        {
            names.Add(Name);
            return new RecipientStandIn(Name);
        }

        /// <summary>
        /// No address book is searched: every non-blank name counts as resolved, whereas Outlook's
        /// ResolveAll checks each name against its address lists and returns false if one fails.
        /// </summary>
        public bool ResolveAll() => names.All(n => n.Trim().Length > 0);
    }

    public class RecipientStandIn : ComObject, Recipient
    {
        static RecipientStandIn() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public RecipientStandIn(string name) { Name = name; }

        public string Name { get; }
    }
}

namespace Microsoft.Office.Core
{
    // Stand-in for Office's command bars: the members that the project calls.
    public interface _CommandBars
    {
        CommandBarControl FindControl(object Type, object Id, object Tag, object Visible);
    }

    public interface CommandBars : _CommandBars { }

    public interface CommandBarControl
    {
        void Execute();
    }
}
