/*
 * Checks reports made from an open message window and which buttons appear there. The shared Inbox
 * holds a normal message and one built with no From line, which the tests treat as outgoing. Each
 * test opens a message by position, clicks a button, and reads Outbox, Deleted Items or the host's
 * printed output.
 */
using System.Linq;
using Xunit;

public class InspectorTests
{
    static readonly string[] Inbox = { Harness.Eml("Spam"), Harness.Eml("Draft", from: null) };

    [Fact]
    public void ReportSpam_FromOpenMessage_SendsAcknowledgesAndDeletesIt()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.inspector_enabled = true; x.post_process = 1; x.acknowledge = true; }), Inbox);
        s.Run("open", "Inbox", "1");

        // acknowledge adds a message box after a successful report, which the host prints as text.
        Assert.Contains("MessageBox \"SpamSource\": Message successfully reported", s.Run("click", "bar", "Report Spam"));
        Assert.Equal("spam@reports.example.net, abuse@example.org", s.Items("Outbox").Single().Message.To.ToString());
        Assert.Equal("Spam", s.Items("Deleted Items").Single().Subject);
    }

    [Fact]
    public void ReportNonSpam_FromOpenMessage_SendsToHamListAndKeepsIt()
    {
        // A third, post item is appended. Report Non-Spam from either open item sends to the ham
        // list, and no item leaves the Inbox.
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => x.post_process = 1), Inbox.Append(Harness.Eml("Post", headers: "X-Outlook-Class: IPM.Post\r\n")).ToArray());
        s.Run("open", "Inbox", "1");
        s.Run("click", "ribbon", "Report Non-Spam");
        s.Run("open", "Inbox", "3");
        s.Run("click", "ribbon", "Report Non-Spam");

        Assert.Equal(new[] { "ham@reports.example.net", "ham@reports.example.net" }, s.Items("Outbox").Select(r => r.Message.To.ToString()));
        Assert.Equal(3, s.Items("Inbox").Count);
    }

    [Fact]
    public void MoveOfTheOpenMessage_GoesToTheMoveFolder_OrSaysItWasNotMoved()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => x.post_process = 2), Inbox, moveFolder: "Junk E-mail");
        s.Run("open", "Inbox", "1");
        s.Run("click", "ribbon", "Report Spam");
        Assert.Equal("Spam", s.Items("Junk E-mail").Single().Subject);

        s = Harness.Start(Harness.Spam(x => x.post_process = 2), Inbox);
        s.Run("open", "Inbox", "1");
        Assert.Contains("Message was not moved because destination folder can not be found.", s.Run("click", "ribbon", "Report Spam"));
        Assert.Equal(2, s.Items("Inbox").Count);
    }

    [Fact]
    public void InspectorButtons_AreShownForReceivedMail_AndHiddenForOutgoing()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => x.inspector_enabled = true), Inbox);
        Assert.Contains("Inspector command bar \"SpamSource\": [Report Spam] [Report Non-Spam]", s.Run("open", "Inbox", "1"));
        // Message 2 has no From line, and no inspector bar is shown for it.
        Assert.DoesNotContain("Inspector command bar", s.Run("open", "Inbox", "2"));
        s.Run("close");

        s = Harness.Start(Harness.Spam(x => { x.inspector_enabled = true; x.location = 1; x.ham_address_list = ""; }), Inbox);
        // location 1 puts the buttons on the Standard bar, and an empty ham list drops Report
        // Non-Spam. For message 2 the bar is listed with no buttons.
        Assert.Contains("Inspector command bar \"Standard\": [Report Spam]\n", s.Run("open", "Inbox", "1").Replace("\r", ""));
        Assert.Contains("Inspector command bar \"Standard\": \n", s.Run("open", "Inbox", "2").Replace("\r", ""));
    }
}
