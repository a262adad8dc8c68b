/*
 * Applies changes through the options page and checks that they reach the live settings, the saved
 * user.config and the non-public move folder field. folder=Junk E-mail names the folder to select.
 */
using System.IO;
using Microsoft.Office.Interop.Outlook;
using Xunit;

public class OptionsPageTests
{
    [Fact]
    public void OptionsPage_AppliedChanges_AreInSettingsUserConfigAndMoveFolder()
    {
        OutlookHost.Session s = Harness.Start(Harness.Spam(), new string[0]);
        s.Run("options", "address_list=new@reports.example.net", "bulk=true", "post_process=2", "folder=Junk E-mail");

        Assert.Equal("new@reports.example.net", s.Module().appsettings.address_list);
        Assert.True(s.Module().appsettings.bulk);
        string saved = File.ReadAllText(Path.Combine(Harness.ConfigDir, "user.config"));
        Assert.Contains("<address_list>new@reports.example.net</address_list>", saved);
        Assert.Contains("<post_process>2</post_process>", saved);
        Assert.Equal("Junk E-mail", s.Module().Private<MAPIFolder>("_destFldr").Name);
    }
}
