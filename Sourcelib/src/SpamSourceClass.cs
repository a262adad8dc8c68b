/*
 * Gathers the subject, body, transport headers and MIME text of selected Outlook mail, report and
 * post items into MESSAGE_DATA records, optionally rewrites their headers, sends them to
 * configured addresses in new report mails, then marks, deletes or moves the originals. Data flows
 * from ProcessSelectedMessages or ProcessSingleMessage through RepairMessages to one of the report
 * senders and last to PostProcessMessages. An item without raw internet content gets its MIME
 * rebuilt by saving it through Redemption to a temp file and grafting its transport headers on
 * with FixRebuiltMIME. The constructor sets the static Redemption key, the log path and the temp
 * folder later methods use.
 */
using System;
using System.Diagnostics;
using System.Collections;
using System.Text;
using System.Xml.Serialization;
using System.Security;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;
using LogThis;
using Redemption;
using Outlook = Microsoft.Office.Interop.Outlook;
using Office = Microsoft.Office.Core;

namespace SpamSource
{
    public class SpamSourceClass
    {
        // --- Constants ------------------------
        private const string PS_INTERNET_HEADERS = "{00020386-0000-0000-C000-000000000046}";
        /// <summary>
        /// Compared by its int value with Settings.file_format in AttachDataToMessage, where txt,
        /// the value 0, makes the data be written to a temp text file before it is attached to the
        /// report.
        /// </summary>
        private enum AttachmentFormat { txt, msg, eml };

        private const string CRLF = "\r\n";
        /// <summary>
        /// Static, so each new instance overwrites it for every other instance; it is copied into
        /// the AuthKey of those Redemption objects that set one before they are used.
        /// </summary>
        static string OurAuthKey = "YOUR_REDEMPTION_AUTH_KEY";
        /// <summary>
        /// Read with HrGetOneProp and cast to string; the result becomes MESSAGE_DATA.header and,
        /// on the rebuild path, the header block FixRebuiltMIME puts in front of the rebuilt body.
        /// </summary>
        private const Int32 PR_TRANSPORT_MESSAGE_HEADERS = 0x7D001E;
        /// <summary>
        /// Read with HrGetOneProp as a boxed byte array; when it decodes to non-empty text it is
        /// kept as the message's original MIME and no rebuild takes place.
        /// </summary>
        private const Int32 PR_INTERNET_CONTENT = 0x66590102;
        public const int MaxFeatureLength = 38;
        public const int MaxGuidLength = 38;
        /// <summary>
        /// Capacity, in characters, of the buffer GetComponentPath hands to MsiGetProductInfo for
        /// the install folder.
        /// </summary>
        public const int MaxPathLength = 1024;

        // --- Enumerations ------------------------
        public enum button_styles
        {
            MENU = 0,
            SINGLE,
            STYLE_COUNT
        }

        /// <summary>
        /// Chosen by the int in Settings.post_process: PostProcessMessages returns at once for
        /// NONE, deletes for DELETE and moves for MOVE; any other value, the count member included,
        /// does nothing beyond the optional marking as read.
        /// </summary>
        public enum post_process_types
        {
            NONE = 0,
            DELETE,
            MOVE,
            POST_PROCESS_COUNT
        }
        /// <summary>
        /// Matched against the int in Settings.message_handling. REBUILD_MIME lets rebuilt MIME be
        /// sent and makes ProcessMailItem rebuild it, SEND_ATTACHMENTS makes the processors gather
        /// attachment base64, and in ReportSelectedMessages HEADERS_BODY_ONLY sends header and body
        /// when no MIME may be used.
        /// </summary>
        public enum message_handling_types
        {
            HEADERS_BODY_ONLY = 0,
            SEND_ATTACHMENTS,
            REBUILD_MIME,
            MESSAGE_HANDLING_COUNT
        }

        // --- Structures ------------------------
        public struct MESSAGE_DATA
        {
            /// <summary>
            /// Full message text: the raw internet content decoded as ASCII, the RFC822 text of a
            /// rebuild, or the first attachment's text; it stays empty when none of these is
            /// fetched, and the reporters then fall back to header and body.
            /// </summary>
            public string mimedata;
            public string header;
            public string body;
            public string subject;
            /// <summary>
            /// Outlook editor type of the item, stored as an int; RepairMessages appends text/plain
            /// when it equals olEditorText and text/html for any other value.
            /// </summary>
            public Int32 bodytype;
            /// <summary>
            /// Set when mimedata holds text taken from the item itself, either its internet content
            /// or its first attachment; the reporters then send mimedata whatever message_handling
            /// says, while a rebuilt mimedata is sent only under REBUILD_MIME.
            /// </summary>
            public bool original_mime;
            /// <summary>
            /// Concatenated base64 of every attachment, each followed by a blank line, filled only
            /// under SEND_ATTACHMENTS; two attachments encoded as A and B give A, CRLF, CRLF, B,
            /// CRLF, CRLF.
            /// </summary>
            public string attachment_data;
        };

        // --- Imports ------------------------
        [DllImport("msi.dll", CharSet = CharSet.Auto)]
        static extern uint MsiGetProductInfo(string product, string property, StringBuilder data, ref int dataLength);

        // --- Private Vars ----------------
        private string app_name = "";
        private MAPIUtils utils;
        /// <summary>
        /// Set once by the constructor from Path.GetTempPath; the report senders stop when it is
        /// empty, and the item processors write their rebuild temp file in this folder.
        /// </summary>
        readonly string tempdir;

        /// <summary>
        /// Stores the Redemption key, points the log at logpath, finds the Redemption folder from
        /// the Windows Installer product UUID, loads MAPIUtils from it and records the temp folder,
        /// in that order.
        /// </summary>
        public SpamSourceClass(string logpath, string setKey,string UUID)
        {
            try
            {
                // Assigned first so the static key is in place for every Redemption object made
                // afterwards, by this or any other instance.
                OurAuthKey = setKey;

                Log.UseSensibleDefaults();
                Log.LogPath = logpath;
                Log.LogHeader(Log.LogName + ": Creating SpamSource Class", elogheaderlevel.Level_1);  //This will insert a marker indicating a spamsource class object was created.

                System.Reflection.Assembly assembly = System.Reflection.Assembly.GetExecutingAssembly();
                Log.LogHeader(Log.LogName + " Sourcelib version: " + assembly.GetName().Version.ToString(), elogheaderlevel.Level_1);

                // GetComponentPath returns the product's InstallLocation or an empty string; with
                // nothing found the fixed folder below is used, so both DLL paths are built from a
                // non-empty folder.
                string redemptionPath = GetComponentPath(UUID);
                if (redemptionPath.Length<=0)
                {
                    redemptionPath = "C:\\Program Files\\Redemption";
                }
                Log.LogHeader(Log.LogName + "Redemption folder: " + redemptionPath, elogheaderlevel.Level_1);

                // new_MAPIUtils below is the first call here that loads the library, so both the
                // 32-bit and the 64-bit locations have to be set before it.
                RedemptionLoader.DllLocation32Bit = redemptionPath + "\\" + "Redemption.dll";
                RedemptionLoader.DllLocation64Bit = redemptionPath + "\\" + "Redemption64.dll";
                utils = RedemptionLoader.new_MAPIUtils();

                tempdir = Path.GetTempPath();

                if (!String.IsNullOrEmpty(tempdir))
                {
                    //Log tempdir found
                    Log.LogHeader(Log.LogName + " Temp Path found: " + tempdir, elogheaderlevel.Level_1);
                }
                else
                {
                    //Log tempdir not found
                    Log.LogHeader(Log.LogName + " Unable to find temp folder", elogheaderlevel.Level_1);
                }
            }
            catch (Exception ex)
            {
                // Set-up errors are only logged, never rethrown, so the object still exists and
                // fields after the failing step keep their defaults, tempdir possibly null. The
                // first stack frame names the throwing method; line and column read as 0 when no
                // symbol file is present.
                StackTrace st = new StackTrace(ex, true);
                StackFrame frame = st.GetFrame(0);

                Log.LogHeader(Log.LogName + " Exception:" + ex.Message, elogheaderlevel.Level_1);
                Log.LogHeader(Log.LogName + " Method: " + frame.GetMethod().ToString(), elogheaderlevel.Level_1);
                Log.LogHeader(Log.LogName + " Line: " + frame.GetFileLineNumber().ToString(), elogheaderlevel.Level_1);
                Log.LogHeader(Log.LogName + " Column: " + frame.GetFileColumnNumber().ToString(), elogheaderlevel.Level_1);
            }
        }

        /// <summary>
        /// Writes _value into the named property headerName of the PS_INTERNET_HEADERS set on a
        /// MAPI object: the name is resolved to a tag with GetIDsFromNames, the tag's type is
        /// forced to an 8-bit string, the value is set with SetProps and the object is saved only
        /// when that succeeds. An itemObj that is not IMAPIProp is ignored.
        /// </summary>
        private void SetHeader(Object itemObj, string headerName, string _value)
        {
            IMAPIProp mapiProp = null;
            mapiProp = itemObj as IMAPIProp;
            if (mapiProp != null)
            {
                IntPtr grPtr = IntPtr.Zero;
                IntPtr valPtr = IntPtr.Zero;
                IntPtr lpInputNamePtr = IntPtr.Zero;
                IntPtr lpInputValPtr = IntPtr.Zero;
                IntPtr propsReturnedPtr = IntPtr.Zero;
                IntPtr problemsPtr = IntPtr.Zero;
                IntPtr lpInputNamesPtr = IntPtr.Zero;
                SPropValue inputProp = new SPropValue();
                MAPINAMEID mapiNameID = new MAPINAMEID();
                try
                {
                    Guid gr = new Guid(PS_INTERNET_HEADERS);
                    lpInputNamesPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(MAPINAMEID)));
                    grPtr = Marshal.AllocHGlobal(Marshal.SizeOf(gr));
                    Marshal.StructureToPtr(gr, grPtr, false);
                    mapiNameID.lpguid = grPtr;
                    // Kind 1 is MNID_STRING, so MAPI reads lpwstrName, the Unicode copy of
                    // headerName, and not a numeric ID.
                    mapiNameID.ulKind = 1;
                    lpInputNamePtr = Marshal.StringToHGlobalUni(headerName);
                    mapiNameID.lpwstrName = lpInputNamePtr;
                    Marshal.StructureToPtr(mapiNameID, lpInputNamesPtr, false);
                    int resultGetIDs = mapiProp.GetIDsFromNames(1, ref lpInputNamesPtr, 2, out propsReturnedPtr);
                    if (resultGetIDs == 0)
                    {
                        // The returned SPropTagArray starts with a 32-bit count followed by the
                        // tags, so the single tag asked for sits at offset 4; any count other than
                        // 1 leaves the item unchanged.
                        int cValuesReturned = Marshal.ReadInt32(propsReturnedPtr);
                        if (cValuesReturned == 1)
                        {
                            UInt32 ulPropTag = (UInt32)Marshal.ReadInt32(IntPtr.Add(propsReturnedPtr, 4));
                            // The high 16 bits hold the property ID and the low 16 bits its type;
                            // the type is replaced by PT_STRING8, so a returned 0x8123001F becomes
                            // 0x8123001E to match the ANSI string set below.
                            ulPropTag = (ulPropTag & 0xFFFF0000) | ((UInt32)PROP_TYPE.PT_STRING8);
                            lpInputValPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(SPropValue)));
                            inputProp.ulPropTag = ulPropTag;
                            inputProp.dwAlignPad = 0;
                            valPtr = Marshal.StringToHGlobalAnsi(_value);
                            // The value's union slot gets the address of the ANSI copy of _value;
                            // that buffer must stay alive until SetProps returns, so it is freed
                            // only in finally.
                            inputProp.Value = valPtr.ToInt64();
                            Marshal.StructureToPtr(inputProp, lpInputValPtr, false);
                            int resultSetProp = mapiProp.SetProps(1, lpInputValPtr, out problemsPtr);
                            if (resultSetProp == 0)
                            {
                                // Changes are committed only when SetProps reported success, and
                                // the object stays open for reading and writing afterwards.
                                mapiProp.SaveChanges((int)KEEP_OPEN.KEEP_OPEN_READWRITE);
                            }
                        }
                    }
                }
                finally
                {
                    // Every buffer allocated above is released whether the calls succeeded or not;
                    // the tag array came from MAPI and goes back through MAPIFreeBuffer, the rest
                    // through FreeHGlobal.
                    if (valPtr != IntPtr.Zero) { Marshal.FreeHGlobal(valPtr); }
                    if (lpInputValPtr != IntPtr.Zero) { Marshal.DestroyStructure(lpInputValPtr, typeof(SPropValue)); Marshal.FreeHGlobal(lpInputValPtr); }
                    if (propsReturnedPtr != IntPtr.Zero) { MAPI.MAPIFreeBuffer(propsReturnedPtr); }
                    if (grPtr != IntPtr.Zero) { Marshal.DestroyStructure(grPtr, typeof(Guid)); Marshal.FreeHGlobal(grPtr); }
                    if (lpInputNamePtr != IntPtr.Zero) { Marshal.FreeHGlobal(lpInputNamePtr); }
                    if (lpInputNamesPtr != IntPtr.Zero) { Marshal.DestroyStructure(lpInputNamesPtr, typeof(MAPINAMEID)); Marshal.FreeHGlobal(lpInputNamesPtr); }
                }
            }
        }

        /// <summary>
        /// The stored name prefixes the title of the error dialogs this class shows.
        /// </summary>
        public void SetAppName(string app)
        {
            app_name = app;
        }

        /// <summary>
        /// Asks MAPI to deliver queued mail now and, for Outlook versions below 12, also runs a
        /// toolbar command found by its control ID. The major version is the text before the first
        /// dot, so 11.0.8312 gives 11 and uses ID 7095, while 10.0 uses 5488; from 12 on only
        /// DeliverNow runs. Errors are logged and give false.
        /// </summary>
        public Boolean ForceSend(Outlook._Application app)
        {
            try
            {
                LogThis.Log.LogThis("Attempting to Force Send", LogThis.eloglevel.info);

                // A fresh MAPIUtils is made here, so the key held in OurAuthKey at call time is
                // the one applied.
                IMAPIUtils utils = RedemptionLoader.new_MAPIUtils();
                utils.AuthKey = OurAuthKey;
                utils.DeliverNow(0, 0);

                double majorVersion = Convert.ToDouble(app.Version.Split('.')[0]);
                if ( majorVersion < 11 )
                {
                    LogThis.Log.LogThis("Forcing send", LogThis.eloglevel.info);
                    Office.CommandBarControl ctrl = ((Office._CommandBars)((Outlook._Explorer)app.ActiveExplorer()).CommandBars).FindControl(1, 5488, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    ctrl.Execute();
                }
                else if (majorVersion < 12)
                {
                    LogThis.Log.LogThis("Forcing send", LogThis.eloglevel.info);
                    Office.CommandBarControl ctrl = ((Office._CommandBars)((Outlook._Explorer)app.ActiveExplorer()).CommandBars).FindControl(1, 7095, System.Reflection.Missing.Value, System.Reflection.Missing.Value);
                    ctrl.Execute();
                }
             }
             catch (Exception ex)
             {
                WriteExceptionToLog(ex);
                return false;
             }
          return true;
        }

        /// <summary>
        /// Sends the MESSAGE_DATA records to the spam list, or to the ham list when report_non_spam
        /// is true. With bulk or send_as_attachment each record becomes a file attachment: bulk
        /// puts them all in one report, otherwise each report carries one. With neither, only the
        /// first record is sent, as the body of a plain report. A missing list, temp folder or
        /// report item shows a dialog and gives false.
        /// </summary>
        public bool ReportSelectedMessages(ArrayList pMessages, Outlook._Application app, Settings pSettings, bool report_non_spam)
        {
            Log.LogThis("Reporting Selected Messages", LogThis.eloglevel.info);

            // Placeholder that is overwritten for every record before it is used.
            string tempdata = "Empty";

            //Populate To: field with spam and/or ham address if they are present.
            if ( pSettings.address_list.Length == 0 )
            {
                //Pop a dialog and return
                System.Windows.Forms.MessageBox.Show("No recipient email addresses set.  Can not continue.", app_name + " Error");
                LogThis.Log.LogThis("No Spam recipient email addresses set.", LogThis.eloglevel.error);
                return false;
            }
            if ( report_non_spam && ( pSettings.ham_address_list.Length == 0 ))
            {
                //Pop a dialog and return
                System.Windows.Forms.MessageBox.Show("No recipient email addresses set.  Can not continue.", app_name + " Error");
                LogThis.Log.LogThis("No Ham recipient email addresses set.", LogThis.eloglevel.error);
                return false;
            }
            // Without a temp folder no attachment file can be written, so the report is refused
            // before any mail item is created.
            if (tempdir.Length <= 0 )
            {
                //Pop a dialog and return
                MessageBox.Show("Unabled to find temp directory", "SpamSource Error");
                LogThis.Log.LogThis("Unabled to find temp directory", LogThis.eloglevel.error);
                return false;
            }

            //Multiple messages to slurp or send as attachments
            if (pSettings.bulk || pSettings.send_as_attachment)
            {
                Log.LogThis("Creating new report message", LogThis.eloglevel.info);
                // The Outlook item is wrapped in a SafeMailItem with OurAuthKey set, so recipients
                // are added and the report is sent through Redemption.
                Outlook._MailItem newMsg = (Outlook._MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
                Redemption.SafeMailItem safeNewMsg = RedemptionLoader.new_SafeMailItem();               
                safeNewMsg.AuthKey = OurAuthKey;
                safeNewMsg.Item = newMsg;

                if (newMsg != null)
                {
                    if (report_non_spam)
                    {
                        // The list is split on semicolons with nothing trimmed, so first; second
                        // adds a second entry that keeps its leading space as written.
                        string[] recipients = pSettings.ham_address_list.Split(';');
                        foreach (string aRecipient in recipients)
                        {
                            safeNewMsg.Recipients.Add(aRecipient);
                        }
                        safeNewMsg.Recipients.ResolveAll();
                        Log.LogThis("Added Non-Spam Recepients.", LogThis.eloglevel.info);
                    }
                    else
                    {
                        string[] recipients = pSettings.address_list.Split(';');

                        foreach (string aRecipient in recipients)
                        {
                            safeNewMsg.Recipients.Add(aRecipient);
                        }
                        safeNewMsg.Recipients.ResolveAll();
                        Log.LogThis("Added Spam Recepients.", LogThis.eloglevel.info);
                    }

                    safeNewMsg.Recipients.ResolveAll();

                    // An empty configured subject gives a fixed subject; otherwise %SUBJECT%
                    // stands for Multiple Messages, since one report may hold several records, and
                    // %DATE% is not replaced on this path.
                    if (pSettings.subject.Length == 0)
                    {
                        if ( report_non_spam)
                        {
                            newMsg.Subject = "Non-Spam Report";
                        }
                        else
                        {
                            newMsg.Subject = "Spam Report";
                        }
                    }
                    else
                    {
                        newMsg.Subject = pSettings.subject;
                        newMsg.Subject = newMsg.Subject.Replace("%SUBJECT%", "Multiple Messages");
                    }
                    newMsg.Body = "Message Data Attached";

                    Log.LogThis("Adding spam data message", LogThis.eloglevel.info);
                    //Insert spam data messages into newMsg
                    for (int i = 0; i < pMessages.Count; i++)
                    {
                        SpamSourceClass.MESSAGE_DATA mdata;
                        mdata = (SpamSourceClass.MESSAGE_DATA)pMessages[i];
                        // headers_only sends the header alone; otherwise mimedata wins when
                        // non-empty and either original or allowed by REBUILD_MIME, then header
                        // plus body under HEADERS_BODY_ONLY, header, body and attachment base64
                        // under SEND_ATTACHMENTS, and a fixed note for any other case. For
                        // example, a record with original_mime false under SEND_ATTACHMENTS gets
                        // header, CRLF, body and attachment text.
                        if ( pSettings.headers_only)
                        {
                            tempdata = mdata.header;
                        }
                        else
                        {
                            //Priority to original MIME
                            if ( mdata.mimedata.Length > 0 && ( mdata.original_mime || pSettings.message_handling == (int)SpamSourceClass.message_handling_types.REBUILD_MIME))
                            {
                                tempdata = mdata.mimedata;
                            }
                            //No original ( or valid ) MIME - so must rebuild it ourselves
                            else if (pSettings.message_handling == (int)SpamSourceClass.message_handling_types.HEADERS_BODY_ONLY)
                            {
                                tempdata = (mdata.header + CRLF + mdata.body);
                            }
                            else
                            {
                                if ( pSettings.message_handling == (int)SpamSourceClass.message_handling_types.SEND_ATTACHMENTS )
                                {
                                    tempdata = (mdata.header + CRLF + mdata.body + mdata.attachment_data);
                                }
                                else
                                {
                                    tempdata = "Message data missing";
                                }

                            }
                        }

                        // Index i names the temp file, so with a txt file_format record 2 and
                        // file_ext .txt are written as report2.txt, attached under the record's
                        // subject plus .txt, and the file is deleted after attaching.
                        AttachDataToMessage(tempdata, mdata.subject, tempdir, i, ref newMsg, pSettings.file_ext, pSettings.file_format);
                        // Without bulk, each attachment is sent at once and a new blank report
                        // replaces it, to the same list as the first, with a fixed subject.
                        if ( pSettings.bulk == false)
                        {
                            //Build each report individually
                            //Send it
                            Log.LogThis("Sending report message", LogThis.eloglevel.info);
                            // DeleteAfterSubmit follows sent_items; true means no copy of the sent
                            // report stays in Sent Items.
                            newMsg.DeleteAfterSubmit = pSettings.sent_items;
                            safeNewMsg.Send();
                            ForceSend(app);

                            newMsg = null;                    
                            Log.LogThis("Creating new report message", LogThis.eloglevel.info);
                            newMsg = (Outlook._MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
                            if ( newMsg == null )
                            {
                                MessageBox.Show("Unable to create new report message", app_name + " Error");
                                Log.LogThis("Unable to create new report message", LogThis.eloglevel.error);
                                return false;
                            }
                            // The existing SafeMailItem wrapper is pointed at the new item, so its
                            // Recipients and Send act on the fresh report.
                            safeNewMsg.Item = newMsg;

                            //Populate To: field with spam and/or ham address if they are present.
                            string[] recipients = (report_non_spam ? pSettings.ham_address_list : pSettings.address_list).Split(';');
                            foreach (string aRecipient in recipients)
                            {
                                safeNewMsg.Recipients.Add(aRecipient);
                            }
                            safeNewMsg.Recipients.ResolveAll();

                            newMsg.Subject = report_non_spam ? "Non-Spam Report" : "Spam Report";
                            newMsg.Body = "Message Data Attached";
                        }
                    }

                    //If bulk was selected then now the message can be sent
                    if ( pSettings.bulk)
                    {

                        //Send it
                        Log.LogThis("Sending report message", LogThis.eloglevel.info);
                        // Only in bulk mode does the single report that collected all attachments
                        // get sent here; without bulk every report was already sent inside the
                        // loop.
                        newMsg.DeleteAfterSubmit = pSettings.sent_items;
                        safeNewMsg.Send();
                        ForceSend(app);

                        newMsg = null;
                    }
                }
                else
                {
                    MessageBox.Show("Unable to create new report message", app_name + " Error");
                    return false;
                }
            }
            else
            {
                // Body path: one plain report whose body is the chosen content of the first record
                // only; later records in pMessages are not sent.
                Outlook._MailItem newMsg = (Outlook._MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
                Redemption.SafeMailItem safeNewMsg = new Redemption.SafeMailItem();               
                safeNewMsg.Item = newMsg;

                //Plain text

                if (newMsg != null)
                {
                    //Populate To: field with spam and/or ham address if they are present.
                    string[] recipients = (report_non_spam ? pSettings.ham_address_list : pSettings.address_list).Split(';');
                    foreach (string aRecipient in recipients)
                    {
                        safeNewMsg.Recipients.Add(aRecipient);
                    }
                    safeNewMsg.Recipients.ResolveAll();
                    Log.LogThis("Added Spam Recepients.", LogThis.eloglevel.info);

                    if ( pSettings.subject.Length == 0 )
                    {
                        newMsg.Subject = report_non_spam ? "Non-Spam Report" : "Spam Report";
                    }
                    else
                    {
                        newMsg.Subject = pSettings.subject;
                        // %SUBJECT% takes the first record's subject and %DATE% today's date in
                        // the short date format of the current culture.
                        newMsg.Subject = newMsg.Subject.Replace("%SUBJECT%", ((SpamSourceClass.MESSAGE_DATA)pMessages[0]).subject.ToString());
                        newMsg.Subject = newMsg.Subject.Replace("%DATE%", DateTime.Today.ToShortDateString());
                    }

                    //Paginate tempdata into useful text format

                    SpamSourceClass.MESSAGE_DATA mdata;
                    mdata = (SpamSourceClass.MESSAGE_DATA)pMessages[0];
                    if ( pSettings.headers_only)
                    {
                        tempdata = mdata.header;
                    }
                    else
                    {
                        //Priority to original MIME
                        if ( mdata.mimedata.Length > 0 && ( mdata.original_mime || pSettings.message_handling == (int)SpamSourceClass.message_handling_types.REBUILD_MIME))
                        {
                            tempdata = mdata.mimedata;
                        }
                        else if (pSettings.message_handling == (int)SpamSourceClass.message_handling_types.HEADERS_BODY_ONLY)
                        {
                            tempdata = (mdata.header + CRLF + mdata.body);
                        }
                        else
                        {
                            if ( pSettings.message_handling == (int)SpamSourceClass.message_handling_types.SEND_ATTACHMENTS )
                            {
                                tempdata = (mdata.header + CRLF + mdata.body + mdata.attachment_data);
                            }
                            else
                            {
                                tempdata = "Message data missing";
                            }

                        }
                    }

                    newMsg.Body = tempdata;

                    //Send it
                    newMsg.DeleteAfterSubmit = pSettings.sent_items;
                    safeNewMsg.Send();
                    ForceSend(app);
                    newMsg = null;
                }
                else
                {
                    MessageBox.Show("Unable to create new report message", app_name + " Error");
                    return false;
                }
            }
            return true;
        }

        public bool ReportMessages(ArrayList pMessages, Outlook._Application app, Settings pSettings, bool report_non_spam)
        {
            Log.LogThis("Reporting Selected Messages", LogThis.eloglevel.info);
            return false;
        }

        /// <summary>
        /// Creates and sends one report per record to address_list, for at most message_limit
        /// records when that limit is positive: with 10 records and a limit of 3 the first 3 are
        /// reported, with a limit of 0 all 10. Content is the header alone, or MIME when it is
        /// original or REBUILD_MIME applies, else header and body; attachment base64 is never
        /// included. Any exception is logged, stops the remaining reports and gives false.
        /// </summary>
        public bool SendMultipleReports(ArrayList pMessages, Outlook._Application app, Settings pSettings, string address_list, bool report_non_spam)
        {
            try
            {
                //Variable Declarations
                string tempdata = "Empty";

                if ( tempdir.Length <= 0 )
                {
                    LogThis.Log.LogThis("Unable to Report Messages. Cannot find temp directory", LogThis.eloglevel.error);
                    return false;
                }

                if ( string.IsNullOrEmpty(address_list) )
                {
                    LogThis.Log.LogThis("Unable to Report Messages.  Invalid address list", LogThis.eloglevel.error);
                    MessageBox.Show("Unable to Report Messages.  Invalid address list", app_name);
                    return false;
                }

                if ( address_list.Length == 0)
                {
                    LogThis.Log.LogThis("Unable to Report Messages.  Empty address list", LogThis.eloglevel.error);
                    MessageBox.Show("Unable to Report Messages.  Empty address list", app_name);
                    return false;
                }

                Log.LogThis("Creating new report message", LogThis.eloglevel.info);
                int nummsgs = pMessages.Count;
                if (nummsgs > pSettings.message_limit && pSettings.message_limit > 0)
                {
                   nummsgs = pSettings.message_limit;
                }

                for (int i = 0; i < nummsgs ; i++)
                {
                    // Each record gets its own Outlook item, so subject, body and attachment
                    // belong to one record; recipients are added and the report is sent directly
                    // on the Outlook item, without a Redemption wrapper.
                    Outlook._MailItem newMsg = (Outlook._MailItem)app.CreateItem(Outlook.OlItemType.olMailItem);
                    
                    if (newMsg != null)
                    { 
                        //Populate To: field with spam and/or ham address if they are present.
                        SpamSourceClass.MESSAGE_DATA mdata;
                        mdata = (SpamSourceClass.MESSAGE_DATA)pMessages[i];

                        string[] recipients = address_list.Split(';');
                        foreach (string aRecipient in recipients)
                        {
                            newMsg.Recipients.Add(aRecipient);
                        }
                        newMsg.Recipients.ResolveAll();

                        string temp = "Added " + newMsg.Recipients.Count.ToString() + " Recepients";
                        Log.LogThis(temp, LogThis.eloglevel.info);

                        if (pSettings.subject.Length == 0)
                        {
                            if (report_non_spam)
                            {
                                newMsg.Subject = "Non-Spam Report";
                            }
                            else
                            {
                                newMsg.Subject = "Spam Report";
                            }
                        }
                        else
                        {
                            newMsg.Subject = pSettings.subject;
                            // Each report substitutes its own record's subject and today's date.
                            newMsg.Subject = newMsg.Subject.Replace("%SUBJECT%", mdata.subject);
                            newMsg.Subject = newMsg.Subject.Replace("%DATE%", DateTime.Today.ToShortDateString());
                        }

                        if ( pSettings.headers_only)
                        {
                            tempdata = mdata.header;
                        }
                        else
                        {
                            //Rebuild MIME or send original
                            if (mdata.mimedata.Length > 0 && (mdata.original_mime || pSettings.message_handling == (int)SpamSourceClass.message_handling_types.REBUILD_MIME))
                            {
                                tempdata = mdata.mimedata;
                            }
                            else
                            {
                                tempdata = (mdata.header + CRLF + mdata.body);
                            }
                        }

                        //Attach or paginate message
                        if ( pSettings.send_as_attachment)
                        {
                            // Attachment file names use the loop index, so the reports of one run
                            // write distinct temp files, report0 and report1 with file_ext
                            // appended, and so on.
                            AttachDataToMessage(tempdata, mdata.subject, tempdir, i, ref newMsg, pSettings.file_ext, pSettings.file_format);
                            newMsg.Body = "Message Data Attached.";
                            Log.LogThis("Data inserted into report as attachment. Length: " + tempdata.Length, LogThis.eloglevel.info);
                        }
                        else
                        {
                            newMsg.Body = tempdata;
                            Log.LogThis("Data inserted into report message body. Length: " + tempdata.Length, LogThis.eloglevel.info);
                        }
                    }

                    //Cleanup
                    if ( newMsg != null) { 
                        newMsg.DeleteAfterSubmit = pSettings.sent_items;
                        // An item that could not be created is skipped, and the loop goes on with
                        // the next record.
                        newMsg.Send();
                    }

                    newMsg = null;
                }
            }
            catch (Exception ex)
            {
                WriteExceptionToLog(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Sends one report to address_list with every record, up to a positive message_limit,
        /// attached as its own file. A null app gives false before anything is created, and a run
        /// that throws deletes the report in the catch and gives false.
        /// </summary>
        public bool SendSingleReport(ArrayList pMessages, Outlook._Application app, Settings pSettings, string address_list, bool report_non_spam)
        {

            if (app == null)
                return false;

            // Created before the try so that the catch can reach and delete it.
            var newMsg = ( Outlook._MailItem )app.CreateItem(Outlook.OlItemType.olMailItem);

            string tempdata = "Empty";

            try
            {
                if ( tempdir.Length <= 0 )
                {
                    LogThis.Log.LogThis("Unable to Report Messages. Cannot find temp directory", LogThis.eloglevel.error);
                    return false;
                }

                if ( address_list == null)
                {
                    LogThis.Log.LogThis("Unable to Report Messages.  Invalid address list", LogThis.eloglevel.error);
                    return false;
                }


                if ( address_list.Length == 0 )
                {
                    LogThis.Log.LogThis("Unable to Report Messages.  Empty address list", LogThis.eloglevel.error);
                    return false;
                }

                Log.LogThis("Creating new report message", LogThis.eloglevel.info);
                int nummsgs = pMessages.Count;
                if (nummsgs > pSettings.message_limit && pSettings.message_limit > 0)
                {
                   nummsgs = pSettings.message_limit;
                }

                // Recipients are added once, before the loop, since every record goes into this
                // one report.
                string[] recipients = address_list.Split(';');
                foreach (string aRecipient in recipients)
                {
                    newMsg.Recipients.Add(aRecipient);
                }
                newMsg.Recipients.ResolveAll();

                string temp = "Added " + newMsg.Recipients.Count.ToString() + " Recepients";
                Log.LogThis(temp, LogThis.eloglevel.info);

                // The subject is recomputed for each record and overwritten, so the last one wins:
                // records with subjects A and B under the pattern Spam: %SUBJECT% leave Spam: B.
                for (int i = 0; i < nummsgs ; i++)
                {
                    if (newMsg != null)
                    { 
                        SpamSourceClass.MESSAGE_DATA mdata;
                        mdata = (SpamSourceClass.MESSAGE_DATA)pMessages[i];

                        Log.LogThis("Setting Subject", LogThis.eloglevel.info);
                        if (pSettings.subject.Length == 0)
                        {
                            if (report_non_spam)
                            {
                                newMsg.Subject = "Non-Spam Report";
                            }
                            else
                            {
                                newMsg.Subject = "Spam Report";
                            }
                        }
                        else
                        {
                            newMsg.Subject = pSettings.subject;
                            newMsg.Subject = newMsg.Subject.Replace("%SUBJECT%", mdata.subject);
                            newMsg.Subject = newMsg.Subject.Replace("%DATE%", DateTime.Today.ToShortDateString());
                        }

                        if (pSettings.headers_only)
                        {
                            Log.LogThis("Sending header data", LogThis.eloglevel.info);
                            tempdata = mdata.header;
                        }
                        else
                        {
                            //Prefer original MIME or build one from scratch using header and body
                            if (mdata.mimedata.Length > 0 && (mdata.original_mime || pSettings.message_handling == (int)SpamSourceClass.message_handling_types.REBUILD_MIME))
                            {
                                Log.LogThis("Sending MIME data", LogThis.eloglevel.info);
                                tempdata = mdata.mimedata;
                            }
                            else
                            {
                                Log.LogThis("Sending headers and body", LogThis.eloglevel.info);
                                tempdata = (mdata.header + CRLF + mdata.body);
                            }
                        }
                        
                        // A record with no content is skipped when others exist, but when it is
                        // the only one the throw sends control to the catch, which deletes the
                        // report and returns false.
                        if (tempdata.Length > 0)
                        {
                            Log.LogThis("Attaching data", LogThis.eloglevel.info);
                            AttachDataToMessage(tempdata, mdata.subject, tempdir, i, ref newMsg, pSettings.file_ext, pSettings.file_format);
                        }
                        else
                        {
                            if ( nummsgs == 1)
                                throw new Exception("Single Report: no data available");
                        }

                        newMsg.Body = "Message Data Attached";
                    }
                }

                //Cleanup
                newMsg.DeleteAfterSubmit = pSettings.sent_items;
                // Sent once, after the loop, carrying every attachment added to it.
                newMsg.Send();
                newMsg = null;
            }
            catch (Exception ex)
            {
                WriteExceptionToLog(ex);
                if ( newMsg != null)
                {
                    newMsg.Delete();
                    newMsg = null;
                }
                return false;
            }

            return true;
        }


        /// <summary>
        /// Builds one MESSAGE_DATA for each mail, report or post item in the selection, whose
        /// indexes are 1-based. Other item types are skipped, and null means nothing was processed.
        /// </summary>
        public ArrayList ProcessSelectedMessages(Outlook.Selection selection, Settings pSettings, string tempdir2)
        {
            ArrayList dataarray = new ArrayList();

            for (int i = 1; i <= selection.Count; i++)
            {
                object item = selection.Item(i);
                // The strings start empty rather than null, so the reporters can read Length and
                // concatenate without checks; original_mime starts false and bodytype 0.
                MESSAGE_DATA mdata = new MESSAGE_DATA();
                mdata.mimedata = "";
                mdata.body = "";
                mdata.header = "";
                mdata.subject = "";
                mdata.attachment_data = "";

                bool processed = false;
                // The is tests use the Outlook coclass interfaces; any other item, a contact for
                // example, leaves processed false and adds no record.
                if (item is Outlook.MailItem)
                {
                    processed = ProcessMailItem((Outlook._MailItem)item, ref mdata, pSettings);
                }
                else if (item is Outlook.ReportItem)
                {
                    processed = ProcessReportItem((Outlook._ReportItem)item, ref mdata, pSettings);
                }
                else if (item is Outlook.PostItem)
                {
                    processed = ProcessPostItem((Outlook._PostItem)item, ref mdata, pSettings);
                }

                if (processed)
                {
                    dataarray.Add(mdata);
                }
            }

            return dataarray.Count > 0 ? dataarray : null;
        }

        /// <summary>
        /// Builds a one-record list for a single item. Unlike ProcessSelectedMessages it reads
        /// subject and body itself, rebuilds MIME whenever no raw MIME exists, whatever
        /// message_handling says, and gathers attachment base64 only for mail items. An item of
        /// another type still yields one record, with a null subject and empty strings.
        /// </summary>
        public ArrayList ProcessSingleMessage(Object currentitem ,  Settings pSettings)
        {
            Outlook._MailItem mailitem = null;
            Outlook._PostItem postitem = null;
            Outlook._ReportItem reportitem = null;

            if (currentitem is Outlook.MailItem)
            {
                mailitem = ((Outlook.MailItem)currentitem);
            }else if ( currentitem is Outlook.PostItem)
            {
                postitem = ((Outlook.PostItem)currentitem);
            }
            else if ( currentitem is Outlook.ReportItem)
            {
                reportitem = ((Outlook.ReportItem)currentitem);
            }

            ArrayList dataarray = new ArrayList();

            MAPIUtils utils = RedemptionLoader.new_MAPIUtils();
            utils.AuthKey = OurAuthKey;

            string subject = null;
            string body = null;
            if ( mailitem != null )
            {
                subject = mailitem.Subject;
                // HTMLBody is read first and replaced by plain Body when the item's inspector uses
                // the plain-text editor; the same editor type is stored in bodytype further down.
                body = mailitem.HTMLBody;
                if (mailitem.GetInspector.EditorType == Outlook.OlEditorType.olEditorText)
                {
                    body = mailitem.Body;
                }
            }else if ( postitem != null)
            {
                subject = postitem.Subject;
                body = postitem.HTMLBody;
                if (postitem.GetInspector.EditorType == Outlook.OlEditorType.olEditorText)
                {
                    body = postitem.Body;
                }
            }else if ( reportitem != null)
            {
                subject = reportitem.Subject;
                body = reportitem.Body;
            }

            MESSAGE_DATA mdata = new MESSAGE_DATA();
            mdata.mimedata = "";
            mdata.body = "";
            mdata.header = "";
            mdata.attachment_data = "";

            mdata.subject = subject;
           
            //Get Message Headers
            String value = null;
            if ( mailitem != null)
            {
                // An empty or missing header value leaves header as the empty string set above.
                value = (string)utils.HrGetOneProp(mailitem.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            }else if ( postitem != null)
            {
                value = (string)utils.HrGetOneProp(postitem.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            }else if ( reportitem != null)
            {
                value = (string)utils.HrGetOneProp(reportitem.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            }
            
            if (!String.IsNullOrEmpty(value))
            {
               mdata.header = value;
            }
            
            //Message Body
            if ( body != null)
            {
                mdata.body = body;
            }

            //Get MIME Body
            ASCIIEncoding encoding = new ASCIIEncoding();

            object value1 = null;
            if ( mailitem != null)
            {
                value1 = utils.HrGetOneProp(mailitem.MAPIOBJECT, PR_INTERNET_CONTENT);
            }else if ( postitem != null)
            {
                value1 = utils.HrGetOneProp(postitem.MAPIOBJECT, PR_INTERNET_CONTENT);
            }else if ( reportitem != null)
            {
                value1 = utils.HrGetOneProp(reportitem.MAPIOBJECT, PR_INTERNET_CONTENT);
            }
            
            string temp = null;
            if ( value1 != null )
            {
                // The binary property arrives as an object array of boxed bytes; Array.Copy
                // unboxes each into the byte array, and ASCII decoding turns every byte above 0x7F
                // into a question mark, so a byte 0xE9 becomes ?.
                object[] boxedBytes = (object[])value1;
                byte[] bin = new byte[boxedBytes.GetLength(0)];
                Array.Copy(boxedBytes, bin, boxedBytes.GetLength(0));

                temp = encoding.GetString(bin);
            }

            // Only non-empty text counts as original MIME; an empty result goes to the rebuild,
            // which saves the item as RFC822 text and grafts the header read above onto it.
            if (!String.IsNullOrEmpty(temp))
            {
                mdata.mimedata = temp;
                mdata.original_mime = true;
                LogThis.Log.LogThis("Single message - Retrieved full MIME. Length: " + mdata.mimedata.Length, LogThis.eloglevel.info);
            }
            else
            {
                //No MIME
                if ( mailitem != null)
                {
                    RebuildMIME(ref mdata, tempdir, mailitem);
                }else if ( reportitem != null)
                {
                    RebuildMIME(ref mdata, tempdir, reportitem);
                }else if ( postitem != null)
                {
                    RebuildMIME(ref mdata, tempdir, postitem);
                }
            }
            
            // Each attachment, indexed from 1, is read as bytes, encoded as base64 and followed by
            // a blank line; report and post items get no attachment data on this path.
            if (pSettings.message_handling == (int)SpamSourceClass.message_handling_types.SEND_ATTACHMENTS && mailitem!=null )
            {
                Redemption.SafeMailItem smsg = new Redemption.SafeMailItem();
                smsg.Item = mailitem;

                Int32 attachsCount = smsg.Attachments.Count;
                for (Int32 i = 1; i <= attachsCount; i++)
                {
                    Byte[] a = (Byte[])smsg.Attachments[i].AsArray;
                    string b = Convert.ToBase64String(a);
                    mdata.attachment_data += b;
                    mdata.attachment_data += "\r\n\r\n";
                }

            }
                      

            //Lets see if we get the correct message editor type
            if ( mailitem != null)
            {
                mdata.bodytype = (int)mailitem.GetInspector.EditorType;
            }else if ( postitem !=null )
            {
                mdata.bodytype = (int)postitem.GetInspector.EditorType;
            }else if ( reportitem != null)
            {
                // Report items always count as plain text here, so RepairMessages would label them
                // text/plain.
                mdata.bodytype = (int)Outlook.OlEditorType.olEditorText;
            }

            dataarray.Add(mdata);

            //Clean up
            utils.Cleanup();
            return dataarray;
        }

        /// <summary>
        /// Writes data to a temp file named report plus the index and file_ext, adds it to pMsg as
        /// a by-value attachment named subject plus file_ext, and deletes the file; the attachment
        /// holds its own copy, so the report keeps the data. Any failure shows a dialog, is logged
        /// and returns false.
        /// </summary>
        protected bool AttachDataToMessage(string data, string subject, string tempdir2, int i, ref Outlook._MailItem pMsg, string file_ext, int file_format)
        {
            Log.LogThis("Creating Security object", LogThis.eloglevel.verbose);

            Log.LogThis("Turning off warning dialogs", LogThis.eloglevel.verbose);
            try
            {

                string temppath = "";
                if (file_format == (int)SpamSourceClass.AttachmentFormat.txt)
                {
                    string tempname = "\\report" + i.ToString() + file_ext;
                    temppath = tempdir2 + tempname;

                    Log.LogThis("Creating temp file", LogThis.eloglevel.verbose);
                    Log.LogThis(temppath, LogThis.eloglevel.verbose);
                    StreamWriter sw;
                    // File.CreateText writes UTF-8, and WriteLine adds a line break after the
                    // data, so the file ends with one newline more than data.
                    sw = File.CreateText(temppath);
                    sw.WriteLine(data.ToString());
                    sw.Close();
                }

                Log.LogThis("Attaching file to report message", LogThis.eloglevel.verbose);
                Log.LogThis(subject, LogThis.eloglevel.verbose);
                // A subject of Cheap pills with file_ext .txt gives an attachment shown as Cheap
                // pills.txt.
                Outlook.Attachment oAttachment = pMsg.Attachments.Add(temppath, Outlook.OlAttachmentType.olByValue, Type.Missing, subject + file_ext);
                if (oAttachment == null)
                {
                    MessageBox.Show("Unable to attach data to new message", app_name + " Error");
                    return false;
                }
                File.Delete(temppath);
                if (oAttachment != null)
                {
                    Marshal.ReleaseComObject(oAttachment);
                }

            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Unable to attach data to new message", app_name + " Error");
                WriteExceptionToLog(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Acts on the first count items of the selection, count being capped by a positive
        /// message_limit as SendMultipleReports and SendSingleReport do: it marks them read when
        /// mark_read is set, then deletes or moves them according to post_process. Errors during
        /// delete or move show a dialog, are logged and give false; errors while marking read are
        /// not caught here.
        /// </summary>
        public bool PostProcessMessages(Outlook.Selection selection, Outlook.MAPIFolder DestFldr, Settings pSettings)
        {
            int count = selection.Count;

            if (pSettings.message_limit > 0 && count > pSettings.message_limit)
            {
                count = pSettings.message_limit;
            }

            //Handle Marking read
            if (pSettings.mark_read)
            {
                for (int i = 1; i <= count; i++)
                {
                    if (selection.Item(i) is Outlook.MailItem)
                    {
                        ((Outlook.MailItem)selection.Item(i)).UnRead = false;
                    }
                    else if (selection.Item(i) is Outlook.ReportItem)
                    {
                        ((Outlook.ReportItem)selection.Item(i)).UnRead = false;
                    }
                    else if (selection.Item(i) is Outlook.PostItem)
                    {
                        ((Outlook.PostItem)selection.Item(i)).UnRead = false;
                    }
                }
            }

            try
            {
                switch (pSettings.post_process)
                {
                    case ((int)post_process_types.NONE):
                        return true;
                    case ((int)post_process_types.DELETE):
                        // Deleting walks the same first count items, indexed from 1, that were
                        // marked read above.
                        for (int i = 1; i <= count; i++)
                        {
                            if (selection.Item(i) is Outlook.MailItem)
                            {
                                ((Outlook.MailItem)selection.Item(i)).Delete();
                            }
                            else if (selection.Item(i) is Outlook.ReportItem)
                            {
                                ((Outlook.ReportItem)selection.Item(i)).Delete();
                            }
                            else if (selection.Item(i) is Outlook.PostItem)
                            {
                                ((Outlook.PostItem)selection.Item(i)).Delete();
                            }
                        }
                        return true;
                    case ((int)post_process_types.MOVE):
                        // A null folder only shows a dialog; the method still returns true after
                        // the switch.
                        if (DestFldr != null)
                        {
                            for (int i = 1; i <= count; i++)
                            {
                                if (selection.Item(i) is Outlook.MailItem)
                                {
                                    ((Outlook.MailItem)selection.Item(i)).Move(DestFldr);
                                }
                                else if (selection.Item(i) is Outlook.ReportItem)
                                {
                                    ((Outlook.ReportItem)selection.Item(i)).Move(DestFldr);
                                }
                                else if (selection.Item(i) is Outlook.PostItem)
                                {
                                    ((Outlook.PostItem)selection.Item(i)).Move(DestFldr);
                                }
                            }
                        }
                        else
                        {
                            MessageBox.Show("Destination folder is not set correctly.  Unable to move messages", app_name + " Error");
                        }
                        break;
                    default:
                        break;
                }
            }
            catch (System.Exception ex)
            {
                MessageBox.Show("Post Processing Error: " + ex.Message, app_name + " Error");
                WriteExceptionToLog(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up a folder by its entry and store IDs through the MAPI namespace and stores it in
        /// folder. Empty IDs or any exception give false with folder unchanged; the namespace is
        /// released in finally on every path, the early return included.
        /// </summary>
        public bool FindFolder(Outlook._Application app, string storeID, string entryID, ref Outlook.MAPIFolder folder)
        {
            Microsoft.Office.Interop.Outlook.NameSpace nameSpace = null;
            try
            {
                if (storeID.Length == 0 || entryID.Length == 0)
                    return false;
                nameSpace = app.GetNamespace("MAPI");
                if (nameSpace != null)
                {
                    folder = nameSpace.GetFolderFromID(entryID, storeID);
                    return true;
                }
            }
            catch (System.Exception ex)
            {
                WriteExceptionToLog(ex);
            }
            finally
            {
                if (nameSpace != null)
                {
                    Marshal.ReleaseComObject(nameSpace);
                }
            }

            return false;
        }

        /// <summary>
        /// Applies up to three header repairs to every record, each chosen by a setting and run in
        /// this order: removing the Microsoft Mail Internet Headers Version 2.0 line, renaming the
        /// content fields to X- names and appending a fresh Content-Type from bodytype, and folding
        /// continuation lines. Folding therefore also sees the appended Content-Type. Only the
        /// first repair touches mimedata; the others change header alone.
        /// </summary>
        public void RepairMessages(ArrayList pMessages, Outlook._Application app, Settings pSettings)
        {

            //Various message modifications
            Regex MS_MAIL_INTERNET_HEADERS = new Regex("Microsoft Mail Internet Headers Version 2.0\r\n");
            // The bracket classes accept either case for each word's first letter only, so
            // content-type: and Content-type: match but CONTENT-TYPE: does not.
            Regex CONTENT_TYPE = new Regex("[cC]ontent-[tT]ype:");
            Regex CONTENT_TRANSFER_ENCODING = new Regex("[cC]ontent-[tT]ransfer-[eE]ncoding:");

            // Matches a field name at the start of any line: one or more characters that are
            // neither control characters, DEL nor colon, followed by a colon that the lookahead
            // leaves out of the match. In Subject: hi the match is Subject; a line beginning with
            // a tab never matches.
            Regex HEADER_TITLE = new Regex(@"^[^\00-\x1F\x7F:]{1,}(?=:)", RegexOptions.Multiline);
            // Matches a blank line together with the rest of the line after it, up to the next
            // line feed; replacing that with one CRLF removes the text from the header.
            Regex START_BODY = new Regex(@"[\r][\n][\r][\n].+");
            //Non const for RegEx.Replace()
            Regex CRLF_SPACE_TAB = new Regex(@"[\r][\n](?!\t)(?! )(?!$)");

            //Loop through and repair messages as needed
            SpamSourceClass.MESSAGE_DATA mdata;

            for (int i = 0; i < pMessages.Count; i++)
            {
                // MESSAGE_DATA is a struct, so mdata is a copy; the changes reach the list only
                // through the assignment back into pMessages[i] at the end of the loop.
                mdata = (SpamSourceClass.MESSAGE_DATA)pMessages[i];
                string tempdataheader;

                //Grab a copy for processing
                tempdataheader = mdata.header;
                string tempdatamime = mdata.mimedata;

                if (pSettings.nonRFC2822)
                {
                    if (tempdataheader != null)
                    {
                        mdata.header = MS_MAIL_INTERNET_HEADERS.Replace(tempdataheader, "");
                    }
                    if (tempdatamime != null)
                    {
                        mdata.mimedata = MS_MAIL_INTERNET_HEADERS.Replace(tempdatamime, "");
                    }
                }

                if (pSettings.ContentType)
                {
                    // After renaming, no field matched by these two patterns is left to clash with
                    // the Content-Type line appended below.
                    mdata.header = CONTENT_TYPE.Replace(mdata.header, "X-Content-Type:");
                    mdata.header = CONTENT_TRANSFER_ENCODING.Replace(mdata.header, "X-Content-Transfer-Encoding:");

                    //Add relevant lines that SME requires for message body encoding
                    int totallen = mdata.header.Length;
                    // A header with no text gets no Content-Type line; an olEditorText body type
                    // appends text/plain, any other value text/html.
                    if (totallen > 0)
                    {
                        if (mdata.bodytype == (int)Outlook.OlEditorType.olEditorText)
                        {
                            mdata.header = mdata.header.Insert(totallen, "\r\nContent-Type: text/plain\r\nX-SpamSource-note: Converted to text/plain by SpamSource");
                        }
                        else
                        {
                            mdata.header = mdata.header.Insert(totallen, "\r\nContent-Type: text/html\r\nX-SpamSource-note: Converted to text/html by SpamSource");
                        }
                    }
                }

                if (pSettings.HeaderRepair)
                {
                    MatchCollection mc = HEADER_TITLE.Matches(mdata.header);

                    // The field boundaries are matched again after each replacement, which
                    // lengthens the string. Each replacement edits the whole header string with
                    // string.Replace, so an identical span that appears elsewhere is folded as well.
                    for (int j = 0; j < mc.Count; j++)
                    {
                        string temp = "";
                        string temp2 = "";

                        // Each field spans from its name to the next field name, so its
                        // continuation lines stay with it; the last field spans to the end of the
                        // header.
                        if (j < mc.Count - 1)
                        {
                            temp = mdata.header.Substring(mc[j].Index, (mc[j + 1].Index) - mc[j].Index);
                            // The pattern matches a CRLF not followed by a tab, a space or the end
                            // of the span. On the span Received: from a CRLF by b CRLF, the inner
                            // break gets a tab, making by b a continuation line, while the final
                            // CRLF at the end is left alone.
                            temp2 = CRLF_SPACE_TAB.Replace(temp, "\r\n\t");
                            if (String.Compare(temp, temp2) != 0)
                            {                           
                                mdata.header = (mdata.header).Replace(temp, temp2);
                                mc = HEADER_TITLE.Matches(mdata.header);
                            }
                        }
                        else if (j == mc.Count - 1)
                        {
                            temp = mdata.header.Substring(mc[j].Index, mdata.header.Length - mc[j].Index);
                            temp2 = CRLF_SPACE_TAB.Replace(temp, "\r\n\t");
                            if (String.Compare(temp, temp2) != 0)
                            {                           
                                mdata.header = (mdata.header).Replace(temp, temp2);
                            }
                        }
                    }

                    // After folding, each blank line in the header collapses to one CRLF together
                    // with the text of the line after it.
                    mdata.header = START_BODY.Replace(mdata.header, CRLF);
                }
                //Update Mime structure with repaired data
                pMessages[i] = mdata;
            }
        }

        ///
        /// private functions
        ///

        private bool ProcessMailItem(Outlook._MailItem mailitem, ref MESSAGE_DATA pData, Settings pSettings)
        {
            // Fills pData from a mail item: subject, body, transport headers, raw MIME and, per
            // message_handling, a rebuilt MIME and attachment base64. With attach_are_messages
            // set, at least one attachment and a subject containing attach_when_subject, the first
            // attachment's text becomes original MIME instead and the method returns with header
            // and body still empty. Always returns true; exceptions propagate to the caller.
            Log.LogThis("Processing MailItem", LogThis.eloglevel.info);

            MAPIUtils utils = RedemptionLoader.new_MAPIUtils();

            //Message Subject
            string subject = "";
            string body = "";

            subject = mailitem.Subject;
            pData.subject = subject;
            Log.LogThis("Subject: " + subject, LogThis.eloglevel.verbose);

            //If message is an attachment and appears to be a spam service attachment then deal with it differently
            if (pSettings.attach_are_messages &&
                mailitem.Attachments.Count > 0 &&
                pSettings.attach_when_subject != null &&
                pSettings.attach_when_subject.Length > 0 &&
                subject.Contains(pSettings.attach_when_subject))
            {
                // Contains is case-sensitive, so with attach_when_subject set to [SPAM] a subject
                // Fwd: [SPAM] offer matches but [spam] offer does not.
                Redemption.SafeMailItem smsg = new Redemption.SafeMailItem();
                smsg.AuthKey = OurAuthKey;
                smsg.Item = mailitem;

                //Don't care about the attachment subject as the inner message has sufficient information
                //No need to get anymore information as we store the other headers when this is passed for further processing
                pData.mimedata = smsg.Attachments[1].AsText;
                pData.original_mime = true;

                if ( smsg != null)
                {
                   Marshal.ReleaseComObject(smsg);
                }

                return true;
            }

            /* fetch mail body */
            body = mailitem.HTMLBody;
            // The inspector decides which body is kept, plain Body for the text editor and
            // HTMLBody otherwise, and is released right after the check.
            Outlook._Inspector inspect = mailitem.GetInspector;
            if (inspect.EditorType == Outlook.OlEditorType.olEditorText)
            {
                body = mailitem.Body;
            }
            if (inspect != null)
            {
                Marshal.ReleaseComObject(inspect);
            }
            LogThis.Log.LogThis("Retrieved Message Body", LogThis.eloglevel.verbose);

            /* fetch mail headers */
            utils.AuthKey = OurAuthKey;

            // The header is stored before the MIME step because RebuildMIME hands pData.header to
            // FixRebuiltMIME as the header block of the rebuilt text.
            String value = (string)utils.HrGetOneProp(mailitem.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            if (!String.IsNullOrEmpty(value))
            {
                pData.header = value;
            }
            LogThis.Log.LogThis("Retrieved headers", LogThis.eloglevel.verbose);

            pData.body = body;


            ASCIIEncoding encoding = new ASCIIEncoding();
            // Same conversion as in ProcessSingleMessage: boxed bytes to a byte array, then ASCII
            // text.
            object value1 = utils.HrGetOneProp(mailitem.MAPIOBJECT, PR_INTERNET_CONTENT);
            string temp = null;
            if (value1 != null )
            {
                object[] boxedBytes = (object[])value1;
                byte[] bin = new byte[boxedBytes.GetLength(0)];
                Array.Copy(boxedBytes, bin, boxedBytes.GetLength(0));

                temp = encoding.GetString(bin);
            }

            if (!String.IsNullOrEmpty(temp))
            {
                pData.mimedata = temp;
                pData.original_mime = true;
                Log.LogThis("Retrieved full MIME.  Length: " + temp.Length, LogThis.eloglevel.info);
            }
            else
            {
                // Without raw MIME a rebuild happens only under REBUILD_MIME; otherwise mimedata
                // stays empty and the reporters fall back to header and body.
                if ( pSettings.message_handling == (int)SpamSourceClass.message_handling_types.REBUILD_MIME)
                {
                    RebuildMIME(ref pData, tempdir, mailitem);
                }
                else
                {
                    //drop trough and process it ourselves if the setting is period
                    //Original setting was to not send mime, so this would be default behaviour
                    Log.LogThis("Raw MIME for message not available", LogThis.eloglevel.info);
                }
            }


            if (pSettings.message_handling == (int)SpamSourceClass.message_handling_types.SEND_ATTACHMENTS)
            {
                Redemption.SafeMailItem smsg = new Redemption.SafeMailItem();
                smsg.Item = mailitem;

                Int32 attachsCount = smsg.Attachments.Count;
                for (Int32 i = 1; i <= attachsCount; i++)
                {
                    Byte[] a = (Byte[])smsg.Attachments[i].AsArray;
                    string b = Convert.ToBase64String(a);
                    pData.attachment_data += b;
                    pData.attachment_data += "\r\n\r\n";
                }
                if ( smsg != null)
                {
                    Marshal.ReleaseComObject(smsg);
                }
            }

            //Lets see if we get the correct message editor type
            pData.bodytype = (int)mailitem.GetInspector.EditorType;

            Log.LogThis("Body Type: " + pData.bodytype, LogThis.eloglevel.verbose);

            //Cleanup
            utils.Cleanup();

            return true;
        }

        /// <summary>
        /// Fills pData from a report item in the same way as ProcessMailItem, with three
        /// differences: the body is always plain Body, a missing raw MIME is always rebuilt
        /// whatever message_handling says, and that rebuild is done inline with a SafeReportItem
        /// saved to messagetemp.txt in tempdir.
        /// </summary>
        private bool ProcessReportItem(Outlook._ReportItem reportitem, ref MESSAGE_DATA pData, Settings pSettings)
        {
            Log.LogThis("Processing ReportItem", LogThis.eloglevel.info);

            MAPIUtils utils = RedemptionLoader.new_MAPIUtils();

            //Message Subject
            string subject = "";

            subject = reportitem.Subject;
            pData.subject = subject;

            //If message is an attachment and appears to be a spam service attachment then deal with it differently
            if (pSettings.attach_are_messages &&
                reportitem.Attachments.Count > 0 &&
                pSettings.attach_when_subject != null &&
                pSettings.attach_when_subject.Length > 0 &&
                subject.Contains(pSettings.attach_when_subject))
            {
                Redemption.SafeReportItem smsg = new Redemption.SafeReportItem();
                smsg.Item = reportitem;

                //Don't care about the attachment subject as the inner message has sufficient information
                //No need to get anymore information as we store the other headers when this is passed for further processing
                pData.mimedata = smsg.Attachments[1].AsText;
                pData.original_mime = true;

                if ( smsg != null)
                {
                   Marshal.ReleaseComObject(smsg);
                }

                return true;
            }

            /* fetch mail body */
            pData.body = reportitem.Body;

            /* fetch mail headers */
            String value = (string)utils.HrGetOneProp(reportitem.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            if (!String.IsNullOrEmpty(value))
            {
                pData.header = value;
            }

            ASCIIEncoding encoding = new ASCIIEncoding();

            object value1 = utils.HrGetOneProp(reportitem.MAPIOBJECT, PR_INTERNET_CONTENT);
            string temp = null;
            if (value1 != null )
            {
                object[] boxedBytes = (object[])value1;
                byte[] bin = new byte[boxedBytes.GetLength(0)];
                Array.Copy(boxedBytes, bin, boxedBytes.GetLength(0));

                temp = encoding.GetString(bin);
            }

            if (!String.IsNullOrEmpty(temp))
            {
                pData.mimedata = temp;
                pData.original_mime = true;
                Log.LogThis("Retrieved full MIME.  Length: " + temp.Length, LogThis.eloglevel.info);
            }
            else
            {
                // The inline rebuild repeats the steps of the report-item RebuildMIME: save as
                // RFC822, read back, graft pData.header with FixRebuiltMIME and delete the file.
                pData.original_mime = false;

                //Its a rather lame way to do this but warning messages pop up with outlook
                //temp file that we must delete after we are done with it
                string tempfilename = tempdir + @"\messagetemp.txt";

                Redemption.SafeReportItem smsg = RedemptionLoader.new_SafeReportItem();
                smsg.AuthKey = OurAuthKey;
                smsg.Item = reportitem;
                // SaveAs with olRFC822 writes the item as RFC822 message text, which is then read
                // back as the rebuilt MIME.
                smsg.SaveAs(tempfilename, (int)RedemptionSaveAsType.olRFC822);
                if ( smsg != null)
                {
                    Marshal.ReleaseComObject(smsg);
                }

                // The temp file has a fixed name in tempdir and is overwritten by each rebuild, so
                // when read back it holds this item's text.
                pData.mimedata = File.ReadAllText(tempfilename);
                string mimetemp = pData.mimedata;
                bool repaired = FixRebuiltMIME(pData.header, ref mimetemp);
                if (repaired)
                {
                    pData.mimedata = mimetemp;
                }
                else
                {
                    Log.LogThis("Unable to Fix headers. Rebuilt MIME sent.", LogThis.eloglevel.info);
                }
                Log.LogThis("MIME Re-Built.  Length: " + pData.mimedata.Length, LogThis.eloglevel.info);

                File.Delete(tempfilename);
            }

            if (pSettings.message_handling == (int)SpamSourceClass.message_handling_types.SEND_ATTACHMENTS)
            {
                Redemption.SafeMailItem smsg = new Redemption.SafeMailItem();
                smsg.Item = reportitem;

                Int32 attachsCount = smsg.Attachments.Count;
                for (Int32 i = 1; i <= attachsCount; i++)
                {
                    Byte[] a = (Byte[])smsg.Attachments[i].AsArray;
                    string b = Convert.ToBase64String(a);
                    pData.attachment_data += b;
                    pData.attachment_data += "\r\n\r\n";
                }
                if ( smsg != null)
                {
                    Marshal.ReleaseComObject(smsg);
                }
            }

            pData.bodytype = (int)reportitem.GetInspector.EditorType;

            //Cleanup
            utils.Cleanup();

            return true;
        }

        /// <summary>
        /// Fills pData from a post item with the same steps as ProcessReportItem, except that the
        /// body is chosen like a mail item's: HTMLBody unless the inspector uses the text editor.
        /// </summary>
        private bool ProcessPostItem(Outlook._PostItem postitem, ref MESSAGE_DATA pData, Settings pSettings)
        {
            Log.LogThis("Processing PostItem.", LogThis.eloglevel.info);

            MAPIUtils utils = RedemptionLoader.new_MAPIUtils();

            //Message Subject
            string subject = "";
            string body = "";

            subject = postitem.Subject;
            pData.subject = subject;

            //If message is an attachment and appears to be a spam service attachment then deal with it differently
            if (pSettings.attach_are_messages &&
                postitem.Attachments.Count > 0 &&
                pSettings.attach_when_subject != null &&
                pSettings.attach_when_subject.Length > 0 &&
                subject.Contains(pSettings.attach_when_subject))
            {
                Redemption.SafePostItem smsg = new Redemption.SafePostItem();
                smsg.Item = postitem;
                pData.mimedata = smsg.Attachments[1].AsText;
                pData.original_mime = true;
                if ( smsg != null)
                {
                   Marshal.ReleaseComObject(smsg);
                }

                return true;
            }

            /* fetch mail body */
            body = postitem.HTMLBody;
            if (postitem.GetInspector.EditorType == Outlook.OlEditorType.olEditorText)
            {
                body = postitem.Body;
            }

            /* fetch mail headers */
            String value = (string)utils.HrGetOneProp(postitem.MAPIOBJECT, PR_TRANSPORT_MESSAGE_HEADERS);
            if (!String.IsNullOrEmpty(value))
            {
                pData.header = value;
            }

            pData.body = body;

            ASCIIEncoding encoding = new ASCIIEncoding();

            object value1 = utils.HrGetOneProp(postitem.MAPIOBJECT, PR_INTERNET_CONTENT);
            string temp = null;
            if (value1 != null)
            {
                object[] boxedBytes = (object[])value1;
                byte[] bin = new byte[boxedBytes.GetLength(0)];
                Array.Copy(boxedBytes, bin, boxedBytes.GetLength(0));

                temp = encoding.GetString(bin);
            }

            if (!String.IsNullOrEmpty(temp))
            {
                pData.mimedata = temp;
                pData.original_mime = true;
                Log.LogThis("Retrieved full MIME.  Length: " + temp.Length, LogThis.eloglevel.info);
            }
            else
            {
                // Post items rebuild MIME whenever the raw MIME is missing.
                pData.original_mime = false;

                //Its a rather lame way to do this but warning messages pop up with outlook
                //temp file that we must delete after we are done with it
                string tempfilename = tempdir + @"\messagetemp.txt";

                Redemption.SafePostItem smsg = RedemptionLoader.new_SafePostItem();
                smsg.AuthKey = OurAuthKey;
                smsg.Item = postitem;
                smsg.SaveAs(tempfilename, (int)RedemptionSaveAsType.olRFC822);
                if ( smsg != null)
                {
                    Marshal.ReleaseComObject(smsg);
                }

                // When FixRebuiltMIME finds no Content-Type it returns false and the text saved by
                // Redemption is kept as it is; when it throws, the exception leaves this method.
                pData.mimedata = File.ReadAllText(tempfilename);
                string mimetemp = pData.mimedata;
                bool repaired = FixRebuiltMIME(pData.header, ref mimetemp);
                if (repaired)
                {
                    pData.mimedata = mimetemp;
                }
                else
                {
                    Log.LogThis("Unable to Fix headers. Rebuilt MIME sent.", LogThis.eloglevel.info);
                }

                Log.LogThis("MIME Re-Built.  Length: " + pData.mimedata.Length, LogThis.eloglevel.info);
                File.Delete(tempfilename);
            }

            if (pSettings.message_handling == (int)SpamSourceClass.message_handling_types.SEND_ATTACHMENTS)
            {
                Redemption.SafeMailItem smsg = new Redemption.SafeMailItem();
                smsg.Item = postitem;

                Int32 attachsCount = smsg.Attachments.Count;
                for (Int32 i = 1; i <= attachsCount; i++)
                {
                    Byte[] a = (Byte[])smsg.Attachments[i].AsArray;
                    string b = Convert.ToBase64String(a);
                    pData.attachment_data += b;
                    pData.attachment_data += "\r\n\r\n";
                }
                if ( smsg != null)
                {
                    Marshal.ReleaseComObject(smsg);
                }
            }

            //Lets see if we get the correct message editor type
            pData.bodytype = (int)postitem.GetInspector.EditorType;

            //Cleanup
            utils.Cleanup();

            return true;
        }

        /// <summary>
        /// Copies Received fields from headers into data when data has none. Any Received: in data,
        /// even outside its header, gives false with data unchanged. Otherwise every field in
        /// headers whose name contains Received, X-Received too, is copied with its continuation
        /// lines, and all are prepended in their original order; true is returned even when none
        /// were found. Errors are logged and give false.
        /// </summary>
        private bool CheckForMissingReceivedLines(ref string data, string headers)
        {
            try
            {
                Regex HEADER_TITLE = new Regex(@"^[^\00-\x1F\x7F:]{1,}(?=:)", RegexOptions.Multiline);
                Regex RECEIVED = new Regex("Received:");

                MatchCollection receivedmatches = RECEIVED.Matches(data);
                MatchCollection headermatches = HEADER_TITLE.Matches(headers);

                //We have found received string, so skip this process - the received string should at least be there if
                //the rebuilt mime has correctly received lines
                if (receivedmatches.Count > 0)
                {
                    return false;
                }

                ArrayList recievedarray = new ArrayList();
                //For messages with zero Received: lines
                for (int i = 0; i < headermatches.Count; i++)
                {
                    string temp = headermatches[i].ToString();

                    if (temp.Contains("Received"))
                    {
                        if (i < headermatches.Count - 1)
                        {
                            recievedarray.Add(headers.Substring(headermatches[i].Index, (headermatches[i + 1].Index) - headermatches[i].Index));
                        }
                        else if (i == headermatches.Count - 1)
                        {
                            recievedarray.Add(headers.Substring(headermatches[i].Index, headers.Length - headermatches[i].Index));
                        }

                    }
                }

                string temp2 = "";
                foreach (string j in recievedarray)
                {
                    temp2 += j;
                }

                // With headers Received: a CRLF Subject: s CRLF, the span Received: a CRLF is put
                // in front of data.
                data = data.Insert(0, temp2);

                return true;
            }
            catch (System.Exception ex)
            {
                WriteExceptionToLog(ex);
                return false;
            }
        }

        /// <summary>
        /// Makes sure Received fields stand first in data. With n occurrences of Received: it
        /// checks whether the first n field names all contain Received and, if so, leaves data
        /// alone. Otherwise every Received field span is removed wherever its text appears and all
        /// are placed at the front in the order found. Errors, such as more Received: occurrences
        /// than field names, are logged and give false.
        /// </summary>
        private bool MoveReceivedLines(ref string data)
        {
            Boolean processed = true;

            //For messages that have a Received: string but located may not be in the header part of the message
            try
            {
                Regex HEADER_TITLE = new Regex(@"^[^\00-\x1F\x7F:]{1,}(?=:)", RegexOptions.Multiline);
                Regex RECEIVED = new Regex("Received:");

                MatchCollection headermatches = HEADER_TITLE.Matches(data);
                MatchCollection receivedmatches = RECEIVED.Matches(data);

                for (int i = 0; i < receivedmatches.Count; i++)
                {
                    string temp = headermatches[i].ToString();

                    if (!temp.Contains("Received"))
                    {
                        processed = false;
                        break;
                    }

                }

                if (processed)
                {
                    return true;
                }

                ArrayList recievedarray = new ArrayList();
                for (int i = 0; i < headermatches.Count; i++)
                {
                    string temp = headermatches[i].ToString();
                    if (temp.Contains("Received"))
                    {
                        if (i < headermatches.Count - 1)
                        {
                            recievedarray.Add(data.Substring(headermatches[i].Index, (headermatches[i + 1].Index) - headermatches[i].Index));
                        }
                        else if (i == headermatches.Count - 1)
                        {
                            recievedarray.Add(data.Substring(headermatches[i].Index, data.Length - headermatches[i].Index));
                        }

                    }
                }

                string temp2 = "";
                foreach (string j in recievedarray)
                {
                    data = data.Replace(j, "");
                    temp2 += j;
                }

                // For Subject: s CRLF Received: r CRLF, the one Received: is checked against the
                // first field name, Subject, so the span Received: r CRLF is removed and put in
                // front, giving Received: r CRLF Subject: s CRLF.
                data = data.Insert(0, temp2);
            }
            catch (System.Exception ex)
            {
                WriteExceptionToLog(ex);
                return false;
            }

            return true;
        }

        //MSI property lookup

        public static string GetProductInfo(string product, string property)
        {
            // Reads one Windows Installer property of a product into a 39-character buffer; sz
            // goes by reference and the return code is not checked, so the result is whatever the
            // call wrote, an empty string when it wrote nothing.
            int sz = 39;
            StringBuilder data = new StringBuilder(sz);
            MsiGetProductInfo(product, property, data, ref sz);
            return data.ToString();
        }

        /// <summary>
        /// Returns the InstallLocation property of the installed product productid, read into a
        /// MaxPathLength buffer, or an empty string when nothing is written; the constructor then
        /// falls back to a fixed folder.
        /// </summary>
        public static string GetComponentPath(string productid)
        {
            int sz = MaxPathLength;
            StringBuilder data = new StringBuilder(sz);
            MsiGetProductInfo(productid, "InstallLocation", data, ref sz);
            return data.ToString();
        }

        /// <summary>
        /// Rebuilds MIME for a mail item without raw internet content: Redemption saves it as
        /// RFC822 text to messagetemp.txt in tempdir2, that text becomes mimedata, and
        /// FixRebuiltMIME swaps in pData.header as its header block when it can. original_mime is
        /// cleared first, so the reporters send the result only under REBUILD_MIME. Always returns
        /// true; file and Redemption errors propagate.
        /// </summary>
        public bool RebuildMIME(ref MESSAGE_DATA pData, string tempdir2, Outlook._MailItem mailitem)
        {
            Log.LogThis("Unable to retrieve full MIME. Rebuilding", LogThis.eloglevel.info);
            pData.original_mime = false;

            //Its a rather lame way to do this but warning messages pop up with outlook
            //temp file that we must delete after we are done with it
            string tempfilename = tempdir2 + @"\messagetemp.txt";

            Redemption.SafeMailItem smsg = RedemptionLoader.new_SafeMailItem();
            smsg.AuthKey = OurAuthKey;
            smsg.Item = mailitem;
            smsg.SaveAs(tempfilename, (int)RedemptionSaveAsType.olRFC822);
            if ( smsg != null)
            {
                Marshal.ReleaseComObject(smsg);
            }

            pData.mimedata = File.ReadAllText(tempfilename);
            string mimetemp = pData.mimedata;
            // pData.header must already hold the transport headers; FixRebuiltMIME uses them,
            // minus their content fields, as the new header block.
            bool repaired = FixRebuiltMIME(pData.header, ref mimetemp);
            if (repaired)
            {
                pData.mimedata = mimetemp;
            }
            else
            {
                Log.LogThis("Unable to Fix headers. Rebuilt MIME sent.", LogThis.eloglevel.info);
            }

            Log.LogThis("MIME Rebuilt.  Length: " +  pData.mimedata.Length, LogThis.eloglevel.info);
            File.Delete(tempfilename);

            return true;
        }

        /// <summary>
        /// Same steps as the mail overload, with a SafeReportItem doing the save.
        /// </summary>
        public bool RebuildMIME(ref MESSAGE_DATA pData, string tempdir2, Outlook._ReportItem reportitem)
        {
            Log.LogThis("Unable to retrieve full MIME. Rebuilding", LogThis.eloglevel.info);
            pData.original_mime = false;

            //Its a rather lame way to do this but warning messages pop up with outlook
            //temp file that we must delete after we are done with it
            string tempfilename = tempdir2 + @"\messagetemp.txt";

            Redemption.SafeReportItem smsg = new Redemption.SafeReportItem();
            smsg.AuthKey = OurAuthKey;
            smsg.Item = reportitem;
            smsg.SaveAs(tempfilename, (int)RedemptionSaveAsType.olRFC822);
            if ( smsg != null)
            {
                Marshal.ReleaseComObject(smsg);
            }           
            pData.mimedata = File.ReadAllText(tempfilename);
            string mimetemp = pData.mimedata;
            bool repaired = FixRebuiltMIME(pData.header, ref mimetemp);
            if (repaired)
            {
                pData.mimedata = mimetemp;
            }
            else
            {
                Log.LogThis("Unable to Fix headers. Rebuilt MIME sent.", LogThis.eloglevel.info);
            }

            Log.LogThis("MIME Rebuilt.  Length: " +  pData.mimedata.Length, LogThis.eloglevel.info);
            File.Delete(tempfilename);

            return true;
        }

        /// <summary>
        /// Same steps as the mail overload, with a SafePostItem created through the loader doing
        /// the save.
        /// </summary>
        public bool RebuildMIME(ref MESSAGE_DATA pData, string tempdir2, Outlook._PostItem postitem)
        {
            Log.LogThis("Unable to retrieve full MIME. Rebuilding", LogThis.eloglevel.info);
            pData.original_mime = false;

            //Its a rather lame way to do this but warning messages pop up with outlook
            //temp file that we must delete after we are done with it
            string tempfilename = tempdir2 + @"\messagetemp.txt";

            Redemption.SafePostItem smsg = RedemptionLoader.new_SafePostItem();
            smsg.AuthKey = OurAuthKey;
            smsg.Item = postitem;
            smsg.SaveAs(tempfilename, (int)RedemptionSaveAsType.olRFC822);
            if ( smsg != null)
            {
                Marshal.ReleaseComObject(smsg);
            }     
            pData.mimedata = File.ReadAllText(tempfilename);
            string mimetemp = pData.mimedata;
            bool repaired = FixRebuiltMIME(pData.header, ref mimetemp);
            if (repaired)
            {
                pData.mimedata = mimetemp;
            }
            else
            {
                Log.LogThis("Unable to Fix headers. Rebuilt MIME sent.", LogThis.eloglevel.info);
            }

            Log.LogThis("MIME Rebuilt.  Length: " +  pData.mimedata.Length, LogThis.eloglevel.info);
            File.Delete(tempfilename);

            return true;
        }

        /// <summary>
        /// Replaces the header block of rebuilt MIME with headers while keeping the rebuilt
        /// Content-Type and Content-Description, so the rebuilt body is still described by its own
        /// content fields. Returns false, leaving mime unchanged, when the rebuilt header has no
        /// Content-Type or the swap fails; exceptions are logged and rethrown.
        /// </summary>
        public bool FixRebuiltMIME(string headers, ref string mime)
        {
            try
            {
                // Count 2 splits only at the first blank line, so blank lines inside the body stay
                // in rebuiltBody; text with no blank line gives one element, and result[1] then
                // throws into the catch.
                string[] result = mime.Split(new string[] { "\r\n\r\n" }, 2, StringSplitOptions.None);

                string buildHeaders = result[0];

                string rebuiltBody = result[1];

                string contenttype = "";
                string contentdescrip = "";

                Log.LogThis("Extracting Content parts", LogThis.eloglevel.info);
                bool bResult = ExtractContentType(buildHeaders, ref contenttype, ref contentdescrip);
                if (bResult)
                {
                    Log.LogThis("Replacing Content parts", LogThis.eloglevel.info);
                    // From here on the passed headers are the base, and the content fields found
                    // in the rebuilt header replace theirs.
                    buildHeaders = headers;
                    bResult = ReplaceContentType(ref buildHeaders, contenttype, contentdescrip);
                }
                else
                {
                    return false;
                }

                if (bResult)
                {
                    Log.LogThis("Constructing new headers", LogThis.eloglevel.info);
                    // Rebuilt Content-Type: text/plain CRLF Subject: x, blank line, hello with
                    // headers Received: r CRLF Content-Type: text/html CRLF loses the html field,
                    // is trimmed to Received: r, gains CRLF Content-Type: text/plain, and is
                    // joined to hello by a blank line.
                    mime = buildHeaders + "\r\n\r\n" + rebuiltBody;
                }
                else
                {
                    return false;
                }

                return true;
            }
            catch (System.Exception ex)
            {
                WriteExceptionToLog(ex);
                throw;
            }
        }

        /// <summary>
        /// Removes every field whose lower-cased name contains content-type or content-description,
        /// X-Content-Type included, trims trailing line breaks and appends contenttype followed,
        /// when present, by contentdescrip. Returns false when contenttype is empty, with headers
        /// already stripped but given no new Content-Type.
        /// </summary>
        private static bool ReplaceContentType(ref string headers, string contenttype, string contentdescrip)
        {
            try
            {
                Regex HEADER_TITLE = new Regex(@"^[^\00-\x1F\x7F:]{1,}(?=:)", RegexOptions.Multiline);

                string offendingline = "";

                MatchCollection mylinematches = HEADER_TITLE.Matches(headers);
                for (int i = 0; i < mylinematches.Count; i++)
                {
                    string temp = mylinematches[i].ToString();
                    temp = temp.ToLower();
                    if (temp.Contains("content-type"))
                    {
                        if (i < mylinematches.Count - 1)
                        {
                            offendingline = headers.Substring(mylinematches[i].Index, (mylinematches[i + 1].Index) - mylinematches[i].Index);
                        }
                        else if (i == mylinematches.Count - 1)
                        {
                            offendingline = headers.Substring(mylinematches[i].Index, headers.Length - mylinematches[i].Index);
                        }
                    }
                    else if (temp.Contains("content-description"))
                    {
                        if (i < mylinematches.Count - 1)
                        {
                            offendingline = headers.Substring(mylinematches[i].Index, (mylinematches[i + 1].Index) - mylinematches[i].Index);
                        }
                        else if (i == mylinematches.Count - 1)
                        {
                            offendingline = headers.Substring(mylinematches[i].Index, headers.Length - mylinematches[i].Index);
                        }
                    }

                    if (offendingline.Length > 0)
                    {
                        // Replace removes every identical occurrence of the span, not only the one
                        // at this match.
                        headers = headers.Replace(offendingline, "");
                        offendingline = "";
                        // The removal shortens headers, so the fields are matched again and the
                        // one that now stands at i is looked at next.
                        mylinematches = HEADER_TITLE.Matches(headers);
                        i--;
                    }

                }


                char[] charsToTrim = { '\r', '\n' };

                // TrimEnd strips all trailing CR and LF characters at once, so the loop body runs
                // a single time when headers ends in a line break, and the fields appended below
                // follow exactly one CRLF.
                while (headers.EndsWith("\r") || headers.EndsWith("\n"))
                {
                    headers = headers.TrimEnd(charsToTrim);
                    Log.LogThis("Removing CRLF from end of headers", LogThis.eloglevel.info);
                }

                if (!string.IsNullOrEmpty(contenttype))
                {
                    // The extracted fields may end in CRLF; without it no blank line can end the
                    // header block early.
                    contenttype = contenttype.TrimEnd(charsToTrim);
                    if (!string.IsNullOrEmpty(contentdescrip))
                    {
                        // The description goes directly under the content type.
                        contenttype = contenttype + CRLF + contentdescrip.TrimEnd(charsToTrim);
                    }
                    headers = headers + CRLF + contenttype;
                }
                else
                {
                    return false;
                }


            }
            catch (System.Exception ex)
            {
                WriteExceptionToLog(ex);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Logs the message, help link, source, stack trace and target site at error level,
        /// separated by CRLF; a null part just leaves its line empty. Returns true in every case.
        /// </summary>
        private static bool WriteExceptionToLog(Exception ex)
        {
            string temp = "";
            temp = "Exception occurred: " + ex.Message + CRLF + ex.HelpLink + CRLF + ex.Source + CRLF;
            temp = temp + ex.StackTrace + CRLF + ex.TargetSite;
            LogThis.Log.LogThis(temp, LogThis.eloglevel.error);

            return true;
        }

        /// <summary>
        /// Copies the Content-Type and Content-Description fields, continuation lines and trailing
        /// CRLF included, into contenttype and contentdescrip. When a field repeats, the last one
        /// wins, and the field name is compared without regard to case.
        /// </summary>
        private static bool ExtractContentType(string headers, ref string contenttype, ref string contentdescrip)
        {

            Regex HEADER_TITLE = new Regex(@"^[^\00-\x1F\x7F:]{1,}(?=:)", RegexOptions.Multiline);

            MatchCollection mylinematches = HEADER_TITLE.Matches(headers);
            for (int i = 0; i < mylinematches.Count; i++)
            {
                string t = mylinematches[i].ToString();
                t = t.ToLower();
                // Contains is used, so a name such as x-content-type also counts, and each later
                // match overwrites an earlier one.
                if (t.Contains("content-type"))
                {
                    if (i < mylinematches.Count - 1)
                    {
                        contenttype = headers.Substring(mylinematches[i].Index, (mylinematches[i + 1].Index) - mylinematches[i].Index);
                    }
                    else if (i == mylinematches.Count - 1)
                    {
                        contenttype = headers.Substring(mylinematches[i].Index, headers.Length - mylinematches[i].Index);
                    }
                }
                else if (t.Contains("content-description"))
                {
                    if (i < mylinematches.Count - 1)
                    {
                        contentdescrip = headers.Substring(mylinematches[i].Index, (mylinematches[i + 1].Index) - mylinematches[i].Index);
                    }
                    else if (i == mylinematches.Count - 1)
                    {
                        contentdescrip = headers.Substring(mylinematches[i].Index, headers.Length - mylinematches[i].Index);
                    }
                }

            }
            // Only a missing Content-Type counts as a failure. Content-Description is optional and
            // contentdescrip may stay empty.
            if (contenttype.Length == 0)
            {
                return false;
            }

            return true;
        }
    }
}
