// Stand-in for the Redemption library: the members that the project calls, working on the
// MAPI properties that the Outlook stand-in's items expose through MAPIOBJECT (a table by
// property tag). Its MAPI session is the Outlook running in this process.
using System;
using System.Collections;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using MimeKit;
using Microsoft.Office.Interop.Outlook;
using Outlook = Microsoft.Office.Interop.Outlook;

namespace Redemption
{
    public enum RedemptionSaveAsType { olRFC822 = 1024 }

    public static class RedemptionLoader
    {
        public static string DllLocation32Bit;
        public static string DllLocation64Bit;

        public static MAPIUtils new_MAPIUtils() => new MAPIUtils();

        public static SafeMailItem new_SafeMailItem() => new SafeMailItem();

        public static SafeReportItem new_SafeReportItem() => new SafeReportItem();

        public static SafePostItem new_SafePostItem() => new SafePostItem();
    }

    public interface IMAPIUtils
    {
        string AuthKey { get; set; }
        object HrGetOneProp(object MAPIProp, int PropTag);
        void DeliverNow(int Flags, int ParentWndHandle);
        void Cleanup();
    }

    public class MAPIUtils : ComObject, IMAPIUtils
    {
        static MAPIUtils() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        public string AuthKey { get; set; }

        /// <summary>One property of a MAPI object, or null when it has none.</summary>
        public object HrGetOneProp(object MAPIProp, int PropTag) => ((Hashtable)MAPIProp)[PropTag];

        /// <summary>
        /// Flags and ParentWndHandle are ignored, and nothing happens when no OutlookApplication
        /// has been made.
        /// </summary>
        public void DeliverNow(int Flags, int ParentWndHandle) => OutlookApplication.Current?.DeliverNow();

        /// <summary>
        /// Does nothing here, while Redemption's Cleanup releases its MAPI objects.
        /// </summary>
        public void Cleanup() { }
    }

    /// <summary>What the Safe*Item classes share: the wrapped Outlook item and its MAPI properties.</summary>
    public abstract class SafeItem : ComObject
    {
        public string AuthKey { get; set; }

        public object Item { get; set; }

        Hashtable Props => (Hashtable)((_ReportItem)Item).MAPIOBJECT;

        public Outlook.Recipients Recipients => ((_MailItem)Item).Recipients;

        public SafeAttachments Attachments => new SafeAttachments((object[])Props[0x0E13000D]);

        public void Send() => ((_MailItem)Item).Send();

        /// <summary>Saves the item rebuilt from its properties; olRFC822 writes an RFC 822 message.</summary>
        public void SaveAs(string Path, int Type)
        {
            // Type is ignored, so every call writes an RFC 822 message, whereas Redemption also
            // saves other formats such as MSG.
            Hashtable props = Props;
            MimeMessage message = new MimeMessage();
            if (((string)props[0x0C1F001E]).Length > 0)
            {
                message.From.Add(new MailboxAddress((string)props[0x0C1A001E], (string)props[0x0C1F001E]));
            }
            if (InternetAddressList.TryParse((string)props[0x0E04001E], out InternetAddressList to))
            {
                message.To.AddRange(to);
            }
            message.Subject = (string)props[0x0037001E];
            message.Date = (DateTimeOffset)props[0x00390040];
            BodyBuilder body = new BodyBuilder { TextBody = (string)props[0x1000001E] };
            if (((string)props[0x1013001E]).Length > 0)
            {
                body.HtmlBody = (string)props[0x1013001E];
            }
            foreach (Hashtable attachment in (object[])props[0x0E13000D])
            {
                body.Attachments.Add((string)attachment[0x3707001E], (byte[])attachment[0x37010102], ContentType.Parse((string)attachment[0x370E001E]));
            }
            message.Body = body.ToMessageBody();
            message.WriteTo(OutlookItem.Dos, Path);
        }
    }

    public class SafeMailItem : SafeItem
    {
        static SafeMailItem() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }
    }

    public class SafeReportItem : SafeItem
    {
        static SafeReportItem() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }
    }

    public class SafePostItem : SafeItem
    {
        static SafePostItem() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }
    }

    /// <summary>An item's attachments, numbered from 1.</summary>
    public class SafeAttachments : ComObject
    {
        static SafeAttachments() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly object[] attachments;

        public SafeAttachments(object[] attachments) { this.attachments = attachments; }

        public int Count => attachments.Length;

        public SafeAttachment this[int Index]
        {
            get
            {
                if (Index < 1 || Index > attachments.Length)
                {
                    throw new COMException("Attachment index " + Index + " is out of range (1 to " + attachments.Length + ").");
                }
                return new SafeAttachment((Hashtable)attachments[Index - 1]);
            }
        }
    }

    public class SafeAttachment : ComObject
    {
        static SafeAttachment() { ExtensibleClassFactory.RegisterObjectCreationCallback(StandIn.Create); }

        readonly Hashtable props;

        public SafeAttachment(Hashtable props) { this.props = props; }

        public object AsArray => props[0x37010102];

        public string AsText => Encoding.UTF8.GetString((byte[])props[0x37010102]);
    }
}
