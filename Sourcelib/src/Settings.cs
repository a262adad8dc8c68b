using System;

namespace SpamSource
{
    /// <summary>
    /// The add-in's settings, saved as user.config with XmlSerializer. The int fields take the
    /// values of SpamSourceClass's enumerations and AttachmentFormat (txt 0, msg 1, eml 2).
    /// </summary>
    public class Settings
    {
        public string address_list = "";
        public string ham_address_list = "";
        public string subject = "";
        public string file_ext = "";
        public int file_format;
        public bool send_as_attachment;
        public bool bulk;
        public bool headers_only;
        public int message_handling;
        public int message_limit;
        public int post_process;
        public bool mark_read;
        public bool sent_items;
        public string storeid = "";
        public string entryid = "";
        public bool acknowledge;
        public bool inspector_enabled;
        public int location;
        public bool nonRFC2822;
        public bool ContentType;
        public bool HeaderRepair;
        public bool attach_are_messages;
        public string attach_when_subject = "";
    }
}
