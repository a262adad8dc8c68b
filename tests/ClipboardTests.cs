/*
 * Checks that Copy to Clipboard puts the message's MIME text on the Windows clipboard when used on
 * the selection, on an open message, or by ctrl-clicking the bar's Report Spam button, and that
 * nothing is sent or removed. A second test uses a store without raw MIME.
 */
using System.Windows.Forms;
using Xunit;

public class ClipboardTests
{
    [Fact]
    public void CopyToClipboard_FromExplorerInspectorAndCtrlClick_CopiesTheMimeAndSendsNothing()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(x => { x.post_process = 1; x.inspector_enabled = true; }), new[] { Harness.Eml("One"), Harness.Eml("Two") });
        s.Run("select", "Inbox", "1");
        s.Run("click", "ribbon", "Copy to Clipboard");
        Assert.Contains("Subject: One\r\n", Clipboard.GetText());
        Assert.StartsWith("Received:", Clipboard.GetText());

        s.Run("open", "Inbox", "2");
        s.Run("click", "ribbon", "Copy to Clipboard");
        Assert.Contains("Subject: Two\r\n", Clipboard.GetText());

        s.Run("close");
        s.Run("select", "Inbox", "2");
        // Clearing the clipboard first means the next assertion can only pass if the ctrl-click
        // itself wrote to the clipboard.
        Clipboard.Clear();
        s.Run("ctrl-click", "bar", "Report Spam");
        Assert.Contains("Subject: Two\r\n", Clipboard.GetText());

        Assert.Empty(s.Items("Outbox"));
        Assert.Equal(2, s.Items("Inbox").Count);
    }

    [Fact]
    public void CopyFromExplorer_WithoutMime_JoinsHeadersAndBodyWithABlankLine()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(), new[] { Harness.Eml("One", "Body text") }, rawMime: false);
        s.Run("select", "Inbox", "1");
        s.Run("click", "ribbon", "Copy to Clipboard");

        Assert.EndsWith("Content-Type: text/plain; charset=us-ascii\r\n\r\n\r\nBody text\r\n", Clipboard.GetText());
    }
}
