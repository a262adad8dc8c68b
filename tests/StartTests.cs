/*
 * Checks add-in startup: loading settings from user.config or, when none exists, from old registry
 * values; locating the move folder from saved ids; building command bars and ribbon tabs; and
 * unregistering. Each test starts its own session through Harness.Start, and the registry test
 * removes its key in finally.
 */
using System.IO;
using System.Linq;
using AddinExpress.MSO;
using Microsoft.Office.Interop.Outlook;
using Microsoft.Win32;
using SpamSource;
using Xunit;

public class StartTests
{
    [Fact]
    public void Start_LoadsUserConfigAndLocatesMoveFolder()
    {
        OutlookHost.Session session = Harness.Start(Harness.Spam(s => s.post_process = 2), new[] { Harness.Eml("One") }, moveFolder: "Junk E-mail");

        Assert.Equal("spam@reports.example.net;abuse@example.org", session.Module().appsettings.address_list);
        Assert.Equal("Junk E-mail", session.Module().Private<MAPIFolder>("_destFldr").Name);
        Assert.Contains("Addin Initialization Complete.", File.ReadAllText(Path.Combine(Harness.ConfigDir, "SpamSource.log")));
    }

    [Fact]
    public void Start_WithoutUserConfig_ImportsOldRegistryValuesAndSavesThem()
    {
        // Harness.Start with null settings deletes user.config, so startup has only these registry
        // values to import.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Evlalin\SpamSource"))
        {
            key.SetValue("AddressList", "old@reports.example.net");
            key.SetValue("Inspectors", 1, RegistryValueKind.DWord);
            key.SetValue("PostProcess", 1, RegistryValueKind.DWord);
            key.SetValue("Bulk", 1, RegistryValueKind.DWord);
        }
        try
        {
            Settings settings = Harness.Start(null, new string[0]).Module().appsettings;

            Assert.Equal("old@reports.example.net", settings.address_list);
            Assert.True(settings.inspector_enabled && settings.bulk);
            Assert.Equal(1, settings.post_process);
            // .txt appears even though no registry value sets the extension.
            Assert.Equal(".txt", settings.file_ext);
            Assert.Contains("old@reports.example.net", File.ReadAllText(Path.Combine(Harness.ConfigDir, "user.config")));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\Evlalin", false);
        }
    }

    [Fact]
    public void Start_MoveFolderIdsOfNoFolder_LeaveNoMoveFolder()
    {
        // Ids that match no folder leave _destFldr null rather than failing startup.
        OutlookHost.Session session = Harness.Start(Harness.Spam(s => { s.entryid = "0000"; s.storeid = "0000"; }), new string[0]);

        Assert.Null(session.Module().Private<MAPIFolder>("_destFldr"));
    }

    [Fact]
    public void Start_ShowsBarsAsTheSettingsSay()
    {
        // An empty ham list leaves only Report Spam on the add-in's own bar. location 1 instead
        // puts both buttons on the Standard bar and a SpamSource group on the TabMail ribbon tab.
        string own = Harness.Start(Harness.Spam(s => s.ham_address_list = ""), new string[0]).Buttons();
        Assert.Contains("Explorer command bar \"SpamSource\": [Report Spam]\n", own.Replace("\r", ""));
        Assert.Contains("Explorer ribbon tab \"SpamSource\"", own);

        string standard = Harness.Start(Harness.Spam(s => s.location = 1), new string[0]).Buttons();
        Assert.Contains("Explorer command bar \"Standard\": [Report Spam] [Report Non-Spam]", standard);
        Assert.Contains("Explorer ribbon tab \"TabMail\": SpamSource {", standard);
    }

    [Fact]
    public void Unregister_RemovesTheAddinThatOutlookLoads()
    {
        Harness.Start(Harness.Spam(), new string[0]);
        OutlookHost.Register(Harness.AddinPath, false);
        try
        {
            // A fresh application loads no add-ins after unregistering. The finally block
            // re-registers so later tests still find the add-in.
            Assert.Empty(OutlookHost.LoadAddins(new OutlookApplication(Path.GetTempPath() + "unregistered")));
        }
        finally
        {
            OutlookHost.Register(Harness.AddinPath, true);
        }
    }
}
