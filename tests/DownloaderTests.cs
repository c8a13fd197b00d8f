/*
 * Checks UpdaterDownloader and the MD5Calc checksum helper against files under Ui.Www, the folder
 * the update server's URLs are served from.
 */
using System.IO;
using EzParts5Updater;
using Xunit;

/// <summary>The downloads and checksums the start checks and updates rest on.</summary>
public class DownloaderTests
{
    [Fact]
    public void UpdaterDownloaderSavesAFileThenReportsAFailureWithTheSameWindow()
    {
        string dir = Ui.TempDir();
        int saved = -1, failed = -1;
        // Both downloads run on the harness UI thread, and the empty list shows that neither call
        // raised a message box.
        Assert.Empty(Ui.Run(() =>
        {
            UpdaterDownloader downloader = new UpdaterDownloader();
            saved = downloader.Download("Downloading", "https://updates.example/updater/init.xml", dir + "/init.xml");
            failed = downloader.Download("Downloading", "https://updates.example/updater/missing.xml", dir + "/missing.xml");
        }));
        Assert.Equal(0, saved);
        Assert.Equal(File.ReadAllText(Ui.Www + "init.xml"), File.ReadAllText(dir + "/init.xml"));
        // Download returns 0 for a saved file and 2 for a failed one, and the same instance is
        // used for both calls.
        Assert.Equal(2, failed);
    }

    [Fact]
    public void Md5CalcGivesTheLowercaseHexOrEmptyForAMissingFile()
    {
        // MD5Calc is looked up by name and called through reflection.
        System.Reflection.MethodInfo calculate = typeof(Main).Assembly.GetType("EzParts5Updater.MD5Calc").GetMethod("Calculate");
        string file = Path.Combine(Ui.TempDir(), "large");
        File.WriteAllBytes(file, new byte[250000]);
        Assert.Equal(Ui.Md5(file), calculate.Invoke(null, new object[] { file }));
        // A missing file gives an empty string rather than an exception.
        Assert.Equal("", calculate.Invoke(null, new object[] { file + ".missing" }));
    }
}
