/*
 * Builds each test's setup: a fresh mailbox directory of .eml files, a user.config written from a
 * Settings object, the add-in registered with the example host, and a session around the mailbox.
 * Tests drive the session through the Run, Items and Module extensions, and Private reads
 * non-public fields by reflection. Tests run one at a time because every session shares ConfigDir
 * and its user.config.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Microsoft.Office.Interop.Outlook;
using SpamSource;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Makes mailboxes and settings, and starts the add-in through the example host.</summary>
public static class Harness
{
    public static readonly string ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpamSource");
    public static readonly string AddinPath = Path.Combine(Path.GetDirectoryName(typeof(Harness).Assembly.Location), "SpamSource.dll");

    /// <summary>
    /// Builds a message with fixed Received, To and Date lines. A null from omits the From line,
    /// and a Content-Type inside headers suppresses the default text/plain line.
    /// </summary>
    public static string Eml(string subject, string body = "Buy now.", string from = "Seller <seller@spam.example.com>", string headers = "") =>
        "Received: from mx.example.net by mail.example.org; Mon, 7 Dec 2026 09:14:02 +0000\r\n"
        + (from == null ? "" : "From: " + from + "\r\n") + "To: user@example.org\r\nSubject: " + subject
        + "\r\nDate: Mon, 7 Dec 2026 09:14:00 +0000\r\n" + headers + "MIME-Version: 1.0\r\n"
        + (headers.Contains("Content-Type") ? "" : "Content-Type: text/plain; charset=us-ascii\r\n") + "\r\n" + body + "\r\n";

    /// <summary>
    /// Fills in the spam list, ham list and .txt extension the tests expect, then lets the caller
    /// change any field.
    /// </summary>
    public static Settings Spam(Action<Settings> change = null)
    {
        Settings settings = new Settings { address_list = "spam@reports.example.net;abuse@example.org", ham_address_list = "ham@reports.example.net", file_ext = ".txt" };
        change?.Invoke(settings);
        return settings;
    }

    /// <summary>
    /// A mailbox whose Inbox holds the messages given, the settings saved as user.config (none
    /// when null), the add-in registered, and Outlook started through the host.
    /// </summary>
    public static OutlookHost.Session Start(Settings settings, string[] inbox, bool rawMime = true, string version = "16.0", string moveFolder = null)
    {
        // A new GUID-named root per call keeps mailboxes apart. Junk E-mail exists so it can serve
        // as a move folder, and the files are numbered 001.eml, 002.eml to match selections such
        // as "1,2".
        string root = Path.Combine(Path.GetTempPath(), "mailbox-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(root, "Junk E-mail"));
        Directory.CreateDirectory(Path.Combine(root, "Inbox"));
        for (int i = 0; i < inbox.Length; i++)
        {
            File.WriteAllText(Path.Combine(root, "Inbox", (i + 1).ToString("000") + ".eml"), inbox[i]);
        }
        OutlookApplication app = new OutlookApplication(root, rawMime, version);
        Directory.CreateDirectory(ConfigDir);
        // Deleting first means null settings start with no user.config, which is how StartTests
        // reaches the registry import.
        File.Delete(Path.Combine(ConfigDir, "user.config"));
        if (settings != null)
        {
            if (moveFolder != null)
            {
                // The move folder's ids are stored before saving, so the add-in can find the
                // folder at startup.
                settings.entryid = app.Folder(moveFolder).EntryID;
                settings.storeid = app.Folder(moveFolder).StoreID;
            }
            using (StreamWriter writer = new StreamWriter(Path.Combine(ConfigDir, "user.config")))
            {
                new XmlSerializer(typeof(Settings)).Serialize(writer, settings);
            }
        }
        OutlookHost.Register(AddinPath, true);
        return new OutlookHost.Session(app);
    }

    public static AddinModule Module(this OutlookHost.Session session) => (AddinModule)session.Modules.Single();

    public static List<OutlookItem> Items(this OutlookHost.Session session, string folder) => session.App.Folder(folder).Items;

    public static string Run(this OutlookHost.Session session, string action, params string[] words) => session.Do(action, words.ToList());

    public static T Private<T>(this object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
}
