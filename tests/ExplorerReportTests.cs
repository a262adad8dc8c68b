/*
 * Drives reports from the main window's selection through the example host, then checks what lands
 * in Outbox, Sent Items, Deleted Items and the Inbox. Each test starts a fresh mailbox with
 * Harness.Start, selects messages by one-based Inbox position or "all", and clicks a bar or ribbon
 * button. It then reads the folders back as parsed items. The last two tests call the library's
 * ProcessSelectedMessages, ReportSelectedMessages and FixRebuiltMIME directly.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using MimeKit;
using Microsoft.Office.Interop.Outlook;
using SpamSource;
using Xunit;

public class ExplorerReportTests
{
    /// <summary>
    /// Decodes a leaf part's transfer encoding and reads the bytes as UTF-8. The cast throws for a
    /// multipart or message part, so callers pass only plain attachments.
    /// </summary>
    static string Text(MimeEntity part)
    {
        MemoryStream data = new MemoryStream();
        ((MimePart)part).Content.DecodeTo(data);
        return System.Text.Encoding.UTF8.GetString(data.ToArray());
    }

    [Fact]
    public void ReportSpam_SendsOneReportPerMessage_ThenMarksReadAndDeletes()
    {
        // %SUBJECT% and %DATE% expand to the message subject and today's short date, so "One"
        // becomes "Spam: One " followed by the date string.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.subject = "Spam: %SUBJECT% %DATE%"; x.mark_read = true; x.post_process = 1; }),
            new[] { Harness.Eml("One"), Harness.Eml("Two"), Harness.Eml("Keep") });
        s.Run("select", "Inbox", "1,2");
        s.Run("click", "bar", "Report Spam");

        var reports = s.Items("Outbox");
        Assert.Equal(new[] { "Spam: One " + DateTime.Today.ToShortDateString(), "Spam: Two " + DateTime.Today.ToShortDateString() }, reports.Select(r => r.Subject));
        // The semicolon-separated list from Harness.Spam becomes two recipients, which MimeKit
        // writes back comma-separated.
        Assert.All(reports, r => Assert.Equal("spam@reports.example.net, abuse@example.org", r.Message.To.ToString()));
        Assert.StartsWith("Received: from mx.example.net", reports[0].Body);
        Assert.Contains("\r\n\r\nBuy now.", reports[0].Body);
        Assert.Equal(new[] { "One", "Two" }, s.Items("Deleted Items").Select(i => i.Subject));
        // The deleted copies are read, so mark_read also takes effect on messages that
        // post_process 1 deletes.
        Assert.All(s.Items("Deleted Items"), i => Assert.False(i.UnRead));
        Assert.Equal("Keep", s.Items("Inbox").Single().Subject);
    }

    [Fact]
    public void ReportNonSpam_SendsToHamList_AndLeavesTheMessages()
    {
        // A non-spam report ignores both mark_read and post_process, so the message stays in the
        // Inbox and is still unread.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.mark_read = true; x.post_process = 1; }), new[] { Harness.Eml("Fine") });
        s.Run("select", "Inbox", "1");
        s.Run("click", "ribbon", "Report Non-Spam");

        OutlookItem report = s.Items("Outbox").Single();
        Assert.Equal("ham@reports.example.net", report.Message.To.ToString());
        Assert.Equal("Non-Spam Report", report.Subject);
        Assert.True(s.Items("Inbox").Single().UnRead);
    }

    [Fact]
    public void Bulk_SendsOneReportWithAnAttachmentPerMessage_WithinTheMessageLimit()
    {
        // With bulk on, the selected messages go into one report as .txt attachments named by
        // subject. message_limit 2 keeps the third message out, and only the two attached messages
        // are deleted.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.bulk = true; x.message_limit = 2; x.post_process = 1; }),
            new[] { Harness.Eml("One"), Harness.Eml("Two"), Harness.Eml("Three") });
        s.Run("select", "Inbox", "all");
        s.Run("click", "ribbon", "Report Spam");

        OutlookItem report = s.Items("Outbox").Single();
        Assert.Equal(new[] { "One.txt", "Two.txt" }, report.Message.Attachments.Select(a => a.ContentDisposition.FileName));
        Assert.Contains("Subject: Two", Text(report.Message.Attachments.Last()));
        Assert.Equal("Three", s.Items("Inbox").Single().Subject);
    }

    [Fact]
    public void SendMultipleReports_HonoursTheMessageLimit()
    {
        // With a limit of 1, Send by Email yields a single report for the two selected messages,
        // and both messages stay in the Inbox.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => x.message_limit = 1), new[] { Harness.Eml("One"), Harness.Eml("Two") });
        s.Run("select", "Inbox", "all");
        s.Run("click", "ribbon", "Send by Email");

        Assert.Equal("Spam Report", s.Items("Outbox").Single().Subject);
        Assert.Equal(2, s.Items("Inbox").Count);
    }

    [Theory]
    [InlineData(0, false, "Buy now.")]
    [InlineData(2, true, "Content-Type: text/plain; charset=utf-8")]
    public void WithoutRawMime_TheDataIsChosenByMessageHandling(int handling, bool rebuilt, string expected)
    {
        string attached = "Content-Type: multipart/mixed; boundary=\"m\"\r\n";
        // With rawMime false the store supplies no raw MIME. Handling 0 keeps the original
        // multipart body with its boundary, while handling 2 rebuilds the body as a utf-8 text
        // part.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => x.message_handling = handling),
            new[] { Harness.Eml("One", "--m\r\nContent-Type: text/plain\r\n\r\nBuy now.\r\n--m\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=a.bin\r\nContent-Transfer-Encoding: base64\r\n\r\nQmFk\r\n--m--", headers: attached) },
            rawMime: false);
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");

        string body = s.Items("Outbox").Single().Body;
        Assert.StartsWith("Received: from mx.example.net", body);
        Assert.Contains(expected, body);
        // rebuilt is true exactly when the original boundary parameter is absent from the report.
        Assert.Equal(rebuilt, !body.Contains("boundary=\"m\""));
    }

    [Fact]
    public void RepairMessages_RemovesMarker_RenamesContentType_AndFoldsBrokenHeaders()
    {
        string message = "Microsoft Mail Internet Headers Version 2.0\r\n" + Harness.Eml("Broken", headers: "X-Long: first\r\nsecond line\r\nX-Two: 2\r\ntwo\r\nX-Three: 3\r\nthree\r\n");
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.headers_only = true; x.nonRFC2822 = true; x.HeaderRepair = true; }), new[] { message });
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");
        string folded = s.Items("Outbox").Single().Body;

        Assert.DoesNotContain("Microsoft Mail Internet Headers", folded);
        // With HeaderRepair and nonRFC2822 set, the marker line is dropped and each bare
        // continuation line gains a tab, so it folds into the header above it.
        Assert.Contains("X-Long: first\r\n\tsecond line\r\nX-Two: 2\r\n\ttwo\r\nX-Three: 3\r\n\tthree\r\nMIME-Version", folded);

        s = Harness.Start(Harness.Spam(x => { x.headers_only = true; x.ContentType = true; }), new[] { Harness.Eml("Plain") });
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");
        string labelled = s.Items("Outbox").Single().Body;

        Assert.Contains("X-Content-Type: text/plain; charset=us-ascii", labelled);
        // ContentType renames the original header to X-Content-Type and ends the headers-only
        // report with a plain text/plain type followed by a note header.
        Assert.EndsWith("Content-Type: text/plain\r\nX-SpamSource-note: Converted to text/plain by SpamSource", labelled.TrimEnd());
    }

    [Fact]
    public void PostProcessing_MarksRead_Moves_OrWarnsWhenNoFolder()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => x.mark_read = true), new[] { Harness.Eml("One") });
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");
        Assert.False(s.Items("Inbox").Single().UnRead);

        // post_process 2 moves messages to the folder whose ids Start saved in the settings.
        // Without moveFolder no ids are saved, so the move is refused with a warning and the item
        // stays.
        s = Harness.Start(Harness.Spam(x => x.post_process = 2), new[] { Harness.Eml("One") }, moveFolder: "Junk E-mail");
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");
        Assert.Equal("One", s.Items("Junk E-mail").Single().Subject);

        s = Harness.Start(Harness.Spam(x => x.post_process = 2), new[] { Harness.Eml("One") });
        s.Run("select", "Inbox", "1");
        Assert.Contains("Unable to move messages", s.Run("click", "bar", "Report Spam"));
        Assert.Single(s.Items("Inbox"));
    }

    [Fact]
    public void AttachedMessage_IsReportedAsTheAttachmentsMime()
    {
        string quarantine = Harness.Eml("[SPAM] held", "--q\r\nContent-Type: text/plain\r\n\r\nSee attached.\r\n--q\r\nContent-Type: message/rfc822\r\n\r\nFrom: Bad <bad@spam.example.com>\r\nSubject: Inner\r\n\r\nInner body.\r\n--q--",
            headers: "Content-Type: multipart/mixed; boundary=\"q\"\r\n");
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.attach_are_messages = true; x.attach_when_subject = "[SPAM]"; }), new[] { quarantine });
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");

        // With attach_are_messages set and a subject containing "[SPAM]", the report is the
        // attached inner message's text rather than the wrapper.
        Assert.StartsWith("From: Bad <bad@spam.example.com>\r\nSubject: Inner\r\n\r\nInner body.", s.Items("Outbox").Single().Body);
    }

    [Fact]
    public void PostItem_IsReportedWithItsBody()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(), new[] { Harness.Eml("Loans", "Loans at 0%.", headers: "X-Outlook-Class: IPM.Post\r\n") });
        s.Run("select", "Inbox", "1");
        s.Run("click", "bar", "Report Spam");

        Assert.EndsWith("\r\n\r\nLoans at 0%.", s.Items("Outbox").Single().Body.TrimEnd());
    }

    [Fact]
    public void HarmlessMistakes_GiveTheCodesOwnAnswer()
    {
        // The first click comes before any selection, which gives the empty-selection message. The
        // empty address_list then blocks the report, so nothing is sent and the message stays
        // despite post_process 1.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.address_list = ""; x.post_process = 1; }), new[] { Harness.Eml("One") });
        Assert.Contains("No Messages Selected", s.Run("click", "bar", "Report Spam"));

        s.Run("select", "Inbox", "1");
        Assert.Contains("Invalid address list", s.Run("click", "bar", "Report Spam"));
        Assert.Empty(s.Items("Outbox"));
        Assert.Single(s.Items("Inbox"));
    }

    [Fact]
    public void ReportSelectedMessages_SendsAndForceSendDelivers()
    {
        string withAttachment = Harness.Eml("Two", "--m\r\nContent-Type: text/plain\r\n\r\nBuy.\r\n--m\r\nContent-Type: application/octet-stream\r\nContent-Disposition: attachment; filename=a.bin\r\nContent-Transfer-Encoding: base64\r\n\r\nQmFk\r\n--m--",
            headers: "Content-Type: multipart/mixed; boundary=\"m\"\r\n");
        OutlookHost.Session s = Harness.Start(Harness.Spam(), new[] { Harness.Eml("One"), withAttachment }, rawMime: false, version: "11.0");
        s.Run("select", "Inbox", "all");
        SpamSourceClass library = new SpamSourceClass(Path.Combine(Harness.ConfigDir, "lib.log"), "key", "{00000000-0000-0000-0000-000000000000}");
        Settings settings = Harness.Spam(x => { x.send_as_attachment = true; x.message_handling = 1; });
        // The data list built once here is reused by every ReportSelectedMessages call below.
        ArrayList data = library.ProcessSelectedMessages(s.App.Explorer.Selection, settings, Path.GetTempPath());

        // False gives spam reports. With send_as_attachment, each message goes to Sent Items as
        // its own report holding one .txt attachment.
        Assert.True(library.ReportSelectedMessages(data, s.App, settings, false));
        var sent = s.Items("Sent Items");
        Assert.Equal(new[] { "One.txt", "Two.txt" }, sent.Select(r => r.Message.Attachments.Single().ContentDisposition.FileName));
        // With message_handling 1, the second message's part contents appear run together in its
        // attachment.
        Assert.Contains("Buy.QmFk\r\n\r\n", Text(sent[1].Message.Attachments.Single()));

        // True sends non-spam reports to the ham list, once as attachments and once inline.
        // Together the two calls add three reports, for five items in all.
        Assert.True(library.ReportSelectedMessages(data, s.App, settings, true));
        settings.send_as_attachment = false;
        Assert.True(library.ReportSelectedMessages(data, s.App, settings, true));
        Assert.Equal(new[] { "ham@reports.example.net Non-Spam Report" }, s.Items("Sent Items").Skip(2).Select(r => r.Message.To + " " + r.Subject).Distinct());
        Assert.Equal(5, s.Items("Sent Items").Count);

        // With sent_items on, the call still succeeds but no new item appears in Outbox or Sent
        // Items.
        settings.sent_items = true;
        Assert.True(library.ReportSelectedMessages(data, s.App, settings, false));
        Assert.Empty(s.Items("Outbox"));
        Assert.Equal(5, s.Items("Sent Items").Count);
    }

    [Fact]
    public void FixRebuiltMIME_PutsTheRebuiltContentFieldsUnderTheOriginalHeaders()
    {
        SpamSourceClass library = new SpamSourceClass(Path.Combine(Path.GetTempPath(), "lib.log"), "key", "{00000000-0000-0000-0000-000000000000}");
        string mime = "From: a@example.org\r\nContent-Type: text/plain\r\nContent-Description: offer\r\nMIME-Version: 1.0\r\n\r\nBuy now.";

        // The original headers are kept except their Content-* fields, which are replaced by the
        // rebuilt ones. The rebuilt From and MIME-Version lines are dropped, and the blank line
        // and body follow.
        Assert.True(library.FixRebuiltMIME("Received: x\r\nContent-Type: text/html\r\nContent-Description: old\r\nSubject: Keep\r\n", ref mime));
        Assert.Equal("Received: x\r\nSubject: Keep\r\nContent-Type: text/plain\r\nContent-Description: offer\r\n\r\nBuy now.", mime);
    }
}
