/*
 * Checks how the updater starts. It removes a leftover file named on its command line, checks
 * write permission, and reads init.xml and the install folder from the registry. It then copies
 * itself into that folder, replaces itself with the served build, and updates an older EzParts5.
 * Tests that start the program run it under Mono with a registry folder of their own, and the rest
 * call Main's private methods on the harness UI thread.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;
using EzParts5Updater;
using Microsoft.Win32;
using Xunit;

/// <summary>The start-up cleanup and Main_Load's checks.</summary>
public class StartTests
{
    /// <summary>
    /// The updater build the server offers, whose checksum is the one init.xml lists.
    /// </summary>
    static readonly string Served = Ui.Www + "EzParts5Updater.exe";

    [Fact]
    public void CleanupRemovesTheLeftoverFileNamedOnTheCommandLine()
    {
        string leftover = Path.Combine(Ui.TempDir(), "old.exe");
        File.WriteAllText(leftover, "old copy");
        File.SetAttributes(leftover, FileAttributes.ReadOnly);
        // With an empty registry it stops at "installation not found", after the cleanup.
        using (Process p = Ui.Mono(Ui.Updater, "\"" + leftover + "\"", Ui.TempDir()))
        {
            try
            {
                Assert.True(Ui.WaitFor(() => !File.Exists(leftover), 60));
            }
            finally
            {
                // The program is killed in every case, so a failed wait leaves nothing running.
                p.Kill();
            }
        }
    }

    [Fact]
    public void PermissionCheckPassesWhereTheProgramCanWriteAndLeavesNothing()
    {
        string dir = Path.GetDirectoryName(Application.ExecutablePath);
        // Counting files before and after shows that the check leaves no probe file in the
        // program's folder.
        int files = Directory.GetFiles(dir).Length;
        Assert.Empty(Ui.Run(() => Assert.True((bool)Ui.Call(new Main(), "CheckPermissions"))));
        Assert.Equal(files, Directory.GetFiles(dir).Length);
    }

    [Fact]
    public void SettingsComeFromTheUpdateServersInitXml()
    {
        Main main = null;
        Assert.Empty(Ui.Run(() => { main = new Main(); Assert.True((bool)Ui.Call(main, "ReadSettings")); }));
        Hashtable settings = Ui.Get<Hashtable>(main, "Settings");
        // The updater checksum and loader address come from the served init.xml, and EzParts5Path
        // comes from the registry's InstallDir.
        Assert.Equal(Ui.Md5(Served), settings["ezParts5Updatermd5sum"]);
        Assert.Equal("https://updates.example/updater/EzParts5Setup.exe", settings["ezParts5LoaderURI"]);
        Assert.Equal(Ui.InstallDir, settings["EzParts5Path"]);
        Assert.Equal(4, Ui.Get<IList>(main, "ManufacturersList").Count);
    }

    [Fact]
    public void SettingsReportAnUnservedOrUnparsableInitXml()
    {
        // Serving null deletes init.xml for the block, so the download fails; disposing writes the
        // file back.
        using (Ui.Serve("init.xml", null))
        {
            Assert.Equal(new[] { "Could not establish connection with update server. Please try again later." },
                Ui.Run(() => Assert.False((bool)Ui.Call(new Main(), "ReadSettings"))));
        }
        // Elements that are never closed make the parse fail, which is reported with its own
        // message.
        using (Ui.Serve("init.xml", "<NorriRix><EzParts5Updater>"))
        {
            Assert.Equal(new[] { "Error parsing configuration file. Please try again." },
                Ui.Run(() => Assert.False((bool)Ui.Call(new Main(), "ReadSettings"))));
        }
    }

    [Fact]
    public void InstallationIsFoundUnderEzPartsElsePsrtElseReported()
    {
        RegistryKey company = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Systems Online, Inc.");
        // The EzParts key is removed so that both lookups fail. The finally block rebuilds it with
        // the shared InstallDir that other tests rely on.
        company.DeleteSubKeyTree("EzParts");
        try
        {
            Assert.Equal(new[] { "EzParts5 installation was not found on this computer." },
                Ui.Run(() => Assert.False((bool)Ui.Call(new Main(), "ReadSettings"))));
            using (RegistryKey psrt = company.CreateSubKey("PSRT"))
            {
                // With only PSRT set, its InstallDir is used with the trailing separator dropped:
                // "/opt/Psrt/" becomes "/opt/Psrt".
                psrt.SetValue("InstallDir", "/opt/Psrt/");
            }
            Main main = null;
            Assert.Empty(Ui.Run(() => { main = new Main(); Assert.True((bool)Ui.Call(main, "ReadSettings")); }));
            Assert.Equal("/opt/Psrt", Ui.Get<Hashtable>(main, "Settings")["EzParts5Path"]);
        }
        finally
        {
            // Passing false raises no error if an earlier failed assert left PSRT uncreated.
            company.DeleteSubKeyTree("PSRT", false);
            using (RegistryKey key = company.CreateSubKey("EzParts"))
            {
                key.SetValue("InstallDir", Ui.InstallDir);
            }
        }
    }

    [Fact]
    public void StartedOutsideInstallDirItCopiesItselfThereAndStartsTheCopy()
    {
        string installDir = Ui.TempDir(), registry = Ui.TempDir();
        Ui.Install(installDir, registry);
        string copy = Path.Combine(installDir, "EzParts5Updater.exe");
        try
        {
            StringBuilder output = new StringBuilder();
            using (Process p = Ui.Mono(Ui.Updater, "", registry, output))
            {
                // The copy is started from the install folder, and the matching checksums show
                // that it is byte for byte the running updater.
                Assert.True(Ui.WaitFor(() => Ui.Running(copy).Count > 0, 60));
                Assert.Equal(Ui.Md5(Ui.Updater), Ui.Md5(copy));
                Ui.Stopped(p, output, copy);
            }
        }
        finally
        {
            Ui.Kill(copy);
        }
    }

    [Fact]
    public void AnOutdatedUpdaterDownloadsTheServedOneSwapsAndRestarts()
    {
        string dir = Ui.TempDir(), registry = Ui.TempDir(), exe = Path.Combine(dir, "EzParts5Updater.exe");
        Ui.Install(dir, registry);
        File.Copy(Ui.Updater, exe);
        // Appending a space changes the checksum, so the updater already placed in the install
        // folder no longer matches init.xml and counts as outdated.
        File.AppendAllText(exe, " ");
        // Counted now, so the last wait can tell when the old file set aside for the swap has been
        // removed.
        int files = Directory.GetFiles(dir).Length;
        try
        {
            StringBuilder output = new StringBuilder();
            using (Process p = Ui.Mono(exe, "", registry, output))
            {
                // "A new version of the updater is available..."
                Assert.True(Ui.WaitFor(() => Ui.Click("OK"), 60));
                // The file at the same path becomes the served updater.
                Assert.True(Ui.WaitFor(() => Ui.Md5(exe) == Ui.Md5(Served), 60));
                // The restarted copy is handed the old one and removes it.
                Assert.True(Ui.WaitFor(() => Ui.Running(exe).Count > 0 && Directory.GetFiles(dir).Length == files, 60));
                Ui.Stopped(p, output, exe);
            }
        }
        finally
        {
            Ui.Kill(exe);
        }
    }

    [Fact]
    public void AnOlderEzParts5IsUpdatedFromTheServerAndAWrongDownloadRefused()
    {
        string exe = Path.Combine(Ui.InstallDir, "EzParts5.exe"), init = File.ReadAllText(Ui.Www + "init.xml");
        string isOld = "EzParts5 is out of date. Its update will be downloaded and installed now.";
        bool current = true;
        // Each check builds a new Main, so settings are read from whatever init.xml is being
        // served at that moment.
        Action check = () => { Main main = new Main(); Ui.Call(main, "ReadSettings"); current = (bool)Ui.Call(main, "CheckEzPartsVersion"); };
        Ui.Mono(Ui.State + "ezparts5-old/EzParts5.exe", Ui.InstallDir, null).WaitForExit();
        // The setup checksum is replaced with a wrong one of the same length. The download is
        // refused after the out-of-date notice, and the file version stays 5.0.0.0.
        using (Ui.Serve("init.xml", init.Replace(Ui.Md5(Ui.Www + "EzParts5Setup.exe"), new string('0', 32))))
        {
            Assert.Equal(new[] { isOld, "Error retreiving EzParts5 update application from server. Please check your Internet connection and try again." }, Ui.Run(check));
        }
        Assert.False(current);
        Assert.Equal("5.0.0.0", FileVersionInfo.GetVersionInfo(exe).FileVersion);
        Assert.Equal(new[] { isOld }, Ui.Run(check));
        Assert.True(current);
        Assert.Equal("5.1.0.0", FileVersionInfo.GetVersionInfo(exe).FileVersion);
        // 5.1.0.0 is newer than 5.0.11.0: no update, even one that would fail.
        using (Ui.Serve("init.xml", init.Replace("5.1.0.0", "5.0.11.0").Replace(Ui.Md5(Ui.Www + "EzParts5Setup.exe"), new string('0', 32))))
        {
            // No message at all: not even the out-of-date notice is shown.
            Assert.Empty(Ui.Run(check));
        }
        Assert.True(current);
    }
}
