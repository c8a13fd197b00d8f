/*
 * Exercises Main's resources and database updates through its private methods on the harness UI
 * thread. Each test rewrites the manufacturers file, and the files under Ui.Www act as the update
 * server. A database update is checked by the batches appended to SqlServerStandIn.log and by the
 * saved manufacturers list. Changed checksums and paths in the served lists check that bad
 * downloads and names are refused.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows.Forms;
using EzParts5Updater;
using Norririx.EzParts.Security;
using Xunit;

/// <summary>The resources and database updates, and the resources they install.</summary>
public class UpdateTests
{
    /// <summary>
    /// Served files of resources set 1, against which local copies are compared by checksum.
    /// </summary>
    const string Res = Ui.Www + "res/1/";

    /// <summary>Lists these manufacturers (name, database, resources path) and checks the last one.</summary>
    static Main Checked(params string[] rows)
    {
        Ui.Manufacturers(rows);
        // Listed reads settings and presses Next, filling lvMFG from the file just written.
        Main main = Ui.Listed();
        // Rows hold three strings per manufacturer, so rows.Length / 3 - 1 is the last index: six
        // strings give index 1.
        Ui.List(main).Items[rows.Length / 3 - 1].Checked = true;
        return main;
    }

    [Fact]
    public void ChangedResourceFilesAreDownloadedAndUnchangedOnesKept()
    {
        string dir = Ui.TempDir();
        Directory.CreateDirectory(dir + "/images");
        // catalog.txt has the wrong content and part2.txt is absent, so both must be fetched.
        File.WriteAllText(dir + "/catalog.txt", "stale");
        File.Copy(Res + "images/part1.txt", dir + "/images/part1.txt");
        // part1.txt already has the right content, so the year-2000 timestamp surviving the update
        // shows it was kept, not downloaded again.
        File.SetLastWriteTimeUtc(dir + "/images/part1.txt", new DateTime(2000, 1, 1));
        Assert.Empty(Ui.Run(() => Assert.True((bool)Ui.Call(Checked("Acme", "EzParts5_Acme_2", dir), "UpdateResources", "1"))));
        foreach (string name in new[] { "catalog.txt", "images/part1.txt", "images/part2.txt" })
        {
            Assert.Equal(Ui.Md5(Res + name), Ui.Md5(dir + "/" + name));
        }
        Assert.Equal(2000, File.GetLastWriteTimeUtc(dir + "/images/part1.txt").Year);
        // Exactly three files: nothing is written besides the listed ones.
        Assert.Equal(3, Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Length);
    }

    [Fact]
    public void ResourcesRefuseANameLeadingOutsideAndGiveUpOnBadDownloads()
    {
        // A one-file list, formatted with a name and checksum, is served in place of
        // resources_1.xml.
        string dir = Ui.TempDir(), list = "<Resources TotalSize=\"1\" ResourcesURI=\"https://updates.example/updater/res/1/\"><file name=\"{0}\" size=\"1\" md5sum=\"{1}\" /></Resources>";
        using (Ui.Serve("resources_1.xml", string.Format(list, "../escaped.txt", Ui.Md5(Res + "catalog.txt"))))
        {
            // "../escaped.txt" would land beside the resources folder; it is rejected as a parse
            // error and nothing is written there.
            Assert.Equal(new[] { "Error parsing configuration file. Please try again." },
                Ui.Run(() => Assert.False((bool)Ui.Call(Checked("Acme", "EzParts5_Acme_2", dir), "UpdateResources", "1"))));
        }
        Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(dir), "escaped.txt")));
        using (Ui.Serve("resources_1.xml", string.Format(list, "catalog.txt", new string('0', 32))))
        {
            // A checksum the file doesn't have makes the download fail, and no copy is left in
            // place.
            Assert.Equal(new[] { "Error downloading resource file from server. Please check your Internet connection settings and try again." },
                Ui.Run(() => Assert.False((bool)Ui.Call(Checked("Acme", "EzParts5_Acme_2", dir), "UpdateResources", "1"))));
        }
        Assert.False(File.Exists(dir + "/catalog.txt"));
    }

    [Fact]
    public void ASameNamedDatabaseMeansResourcesOnlyAndCancelStops()
    {
        // The first manufacturer's database already has the served name, and its one message box
        // is answered Cancel.
        Assert.Equal(new[] { "Application database already exists. Only resources will be validated." }, Ui.Run(() =>
        {
            Main main = Checked("Acme", "EzParts5_Acme_2", Ui.TempDir());
            // Cancel makes CheckDatabaseName return false with updateCanceled set.
            Assert.False((bool)Ui.Call(main, "CheckDatabaseName", "1"));
            Assert.True(Ui.Get<bool>(main, "updateCanceled"));
            main = Checked("Beta", "EzParts5_Beta_1", Ui.TempDir());
            // Set 2 serves EzParts5_Beta_2, unlike the listed EzParts5_Beta_1, so no message shows
            // and needUpdateDb is set.
            Assert.True((bool)Ui.Call(main, "CheckDatabaseName", "2"));
            Assert.True(Ui.Get<bool>(main, "needUpdateDb"));
        }, DialogResult.Cancel));
    }

    [Fact]
    public void ANewDatabaseIsDownloadedUnpackedRestoredWithBothAssembliesMigratedSavedAndTheOldOneDropped()
    {
        // The downloaded backup is unpacked into the temp folder under the new database's name,
        // and it must be gone afterwards.
        string bin = AppDomain.CurrentDomain.BaseDirectory, log = Path.Combine(bin, Norririx.Framework.Data.SqlServerStandInConnection.LogFileName), backup = Path.Combine(Path.GetTempPath(), "EzParts5_Beta_2");
        // Deleting the log first leaves it holding only this run's batches.
        File.Delete(log);
        Assert.Empty(Ui.Run(() => Assert.True((bool)Ui.Call(Checked("Acme", "EzParts5_Acme_2", Ui.TempDir(), "Beta", "EzParts5_Beta_1", Ui.TempDir()), "UpdateDatabase", "2"))));
        // hex renders a file as a 0x-prefixed binary literal of its bytes, the form CREATE
        // ASSEMBLY takes here.
        Func<string, string> hex = name => "0x" + BitConverter.ToString(File.ReadAllBytes(Path.Combine(bin, name))).Replace("-", "");
        // Rebuilds the expected log: each script is formatted, split at its GO lines, and each
        // batch is followed by GO, as the command appends it.
        Func<string, object[], string> batches = (script, args) => string.Concat(string.Format(File.ReadAllText(Path.Combine(bin, "../../../../EzParts5Updater/src/Resources", script + ".sql")), args)
            .Split(new[] { "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries).Select(b => b + "\r\nGO\r\n"));
        // Expected order: restore with both assemblies, copy settings from the old database to the
        // new, then drop the old one; the user and password come from the connection string.
        Assert.Equal(batches("RestoreDatabase", new object[] { hex("PointerAssistant.dll"), hex("SMTPSender.dll"), "EzParts5_Beta_2", backup, "EzParts5_Beta_1", "ezparts", "ezparts-sample" })
            + batches("CopySettings", new object[] { "EzParts5_Beta_1", "EzParts5_Beta_2" }) + batches("DropDatabase", new object[] { "EzParts5_Beta_1" }), File.ReadAllText(log));
        Assert.False(File.Exists(backup));
        ManufacturerHelper saved = new ManufacturerHelper();
        saved.LoadManufacturers();
        // The first manufacturer keeps its database, and the second now names the new one.
        Assert.Contains("Initial Catalog=EzParts5_Acme_2;", saved.Manufacturers.Items[0].FullConnectionString);
        Assert.Contains("Initial Catalog=EzParts5_Beta_2;", saved.Manufacturers.Items[1].FullConnectionString);

        string xml = File.ReadAllText(Ui.Www + "database_2.xml");
        // A wrong backup checksum stops the update with a verification message.
        using (Ui.Serve("database_2.xml", xml.Replace(Ui.Md5(Ui.Www + "db/EzParts5_Beta_2.bak.gz"), new string('0', 32))))
        {
            Assert.Equal(new[] { "Error downloading database backup archive. Verification code is invalid. Please check your Internet connection settings and try again." },
                Ui.Run(() => Assert.False((bool)Ui.Call(Checked("Beta", "EzParts5_Beta_1", Ui.TempDir()), "UpdateDatabase", "2"))));
        }

        // When the settings can't be migrated (the server refuses the batch), the old database stays named and kept.
        try
        {
            Assert.Equal(new[] { "Error migrating user settings. Please try again." }, Ui.Run(() =>
            {
                Main main = Checked("Beta", "EzParts5_Beta_1", Ui.TempDir());
                Label progress = Ui.Get<Label>(main, "lbDatabaseDownloadProgress");
                // At the migration step the log file is swapped for a folder of the same name, so
                // appending the next batch fails.
                progress.TextChanged += (s, e) => { if (progress.Text == "Migrating user settings...") { File.Delete(log); Directory.CreateDirectory(log); } };
                Assert.False((bool)Ui.Call(main, "UpdateDatabase", "2"));
            }));
        }
        finally
        {
            // Removes that folder so the log can be written again.
            Directory.Delete(log);
        }
        saved.LoadManufacturers();
        // The single manufacturer that Checked wrote still names its old database.
        Assert.Contains("Initial Catalog=EzParts5_Beta_1;", saved.Manufacturers.Items[0].FullConnectionString);
    }

    [Fact]
    public void EmbeddedResourcesDecompressWholeAndTheScriptsFormatIntoBatches()
    {
        // Skipping the constructor builds no window just to call GetResourceBytes.
        Main main = (Main)FormatterServices.GetUninitializedObject(typeof(Main));
        Type resources = typeof(Main).Assembly.GetType("EzParts5Updater.Properties.Resources");
        Func<string, byte[]> bytes = name => (byte[])Ui.Call(main, "GetResourceBytes", resources.GetProperty(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        Func<string, string> text = name => System.Text.Encoding.ASCII.GetString(bytes(name));
        // Both assemblies decompress to exactly the DLLs in the test folder.
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PointerAssistant.dll")), bytes("PointerAssistant"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SMTPSender.dll")), bytes("SMTPSender"));

        // The seven arguments fill the placeholders in the order UpdateDatabase uses: both
        // assembly literals, new name, backup path, old name, user, password.
        string restore = string.Format(text("RestoreDatabase"), "0x01", "0x02", "EzParts5_New", "/tmp/new.bak", "EzParts5_Old", "ezparts", "secret");
        string[] batches = restore.Split(new[] { "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries);
        // The batch count equals the GO lines plus one, so every GO line is caught by the CRLF-GO
        // split.
        Assert.Equal(restore.Split('\n').Count(l => l.TrimEnd() == "GO") + 1, batches.Length);
        Assert.Contains(batches, b => b.Contains("CREATE ASSEMBLY PointerAssistant FROM 0x01"));
        Assert.Contains(batches, b => b.Contains("CREATE ASSEMBLY SMTPSender FROM 0x02"));
        Assert.Contains(batches, b => b.Contains("N'/tmp/new.bak'") && b.Contains("N'EzParts5_Old'"));
        Assert.Contains(batches, b => b.Trim() == "USE [EzParts5_New]");
        Assert.Contains("INSERT INTO [EzParts5_New].dbo.RegistryValue", string.Format(text("CopySettings"), "EzParts5_Old", "EzParts5_New"));
        // DropDatabase ends by dropping the old database.
        Assert.EndsWith("DROP DATABASE [EzParts5_Old]", string.Format(text("DropDatabase"), "EzParts5_Old").TrimEnd());
    }
}
