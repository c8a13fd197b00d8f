/*
 * Tests the updater's Main wizard form: moving between its pages, how the manufacturers list greys
 * out entries and limits checking, and what closing or cancelling does during an update. Each test
 * registers manufacturers through Ui.Manufacturers, runs its checks inside a Ui.Run callback and
 * compares that call's result with an expected array of message strings. The tests name Main's
 * private handlers and fields as strings passed to Ui.Call, Ui.Get and Ui.Set.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using EzParts5Updater;
using Xunit;

/// <summary>The wizard, the manufacturers list and cancelling.</summary>
public class WizardTests
{
    /// <summary>
    /// Expected message for a manufacturer whose database already exists; both Acme update runs
    /// expect it as their only entry.
    /// </summary>
    const string ResourcesOnly = "Application database already exists. Only resources will be validated.";

    /// <summary>
    /// Advances the wizard by invoking the Next button's click handler with a null sender; on the
    /// finish page the same handler closes the form.
    /// </summary>
    static void Next(Main main)
    {
        Ui.Call(main, "btNext_Click", null, EventArgs.Empty);
    }

    [Fact]
    public void TheWizardGoesFromIntroToFinishWithBack()
    {
        Ui.Manufacturers("Acme", "EzParts5_Acme_2", Ui.TempDir());
        string status = null;
        Assert.Equal(new[] { ResourcesOnly }, Ui.Run(() =>
        {
            Main main = Ui.Listed();
            Button next = Ui.Get<Button>(main, "btNext");
            // The list page opens first, and Next stays disabled until a manufacturer is checked.
            Assert.Same(main.tpSelectManufacturer, main.tcWizard.SelectedTab);
            Assert.False(next.Enabled);
            Ui.List(main).Items[0].Checked = true;
            Assert.True(next.Enabled);
            Ui.Call(main, "btBack_Click", null, EventArgs.Empty);
            Assert.Equal("tpIntro", main.tcWizard.SelectedTab.Name);
            Next(main);
            Ui.List(main).Items[0].Checked = true;
            // This second Next runs the update and lands on the finish page.
            Next(main);
            Assert.Same(main.tpFinish, main.tcWizard.SelectedTab);
            Assert.Equal("Finish", next.Text);
            status = Ui.Get<Label>(main, "lbUpdateStatus").Text;
            Next(main);
            // Pressing Finish disposes the form.
            Assert.True(main.IsDisposed);
        }));
        Assert.Equal("Update was successfully applied.", status);
    }

    [Fact]
    public void ManufacturersAreGreyForEachReasonAndOnlyOneEnabledOneIsChecked()
    {
        // Builds two scratch databases: NoCode has empty registry tables, and Unknown copies
        // EzParts5_Acme_2's keys with every value replaced by '9'.
        Ui.Exec("mysql", "-e \"DROP DATABASE IF EXISTS EzParts5_Test_NoCode; CREATE DATABASE EzParts5_Test_NoCode;"
            + " CREATE TABLE EzParts5_Test_NoCode.RegistryKey (PTR BIGINT, NAME VARCHAR(255));"
            + " CREATE TABLE EzParts5_Test_NoCode.RegistryValue (KEY_PTR BIGINT, VALUE VARCHAR(255));"
            + " DROP DATABASE IF EXISTS EzParts5_Test_Unknown; CREATE DATABASE EzParts5_Test_Unknown;"
            + " CREATE TABLE EzParts5_Test_Unknown.RegistryKey AS SELECT * FROM EzParts5_Acme_2.RegistryKey;"
            + " CREATE TABLE EzParts5_Test_Unknown.RegistryValue AS SELECT KEY_PTR, '9' AS VALUE FROM EzParts5_Acme_2.RegistryValue;\"");
        string acme = Ui.TempDir();
        // Eight manufacturers given as name, database and directory triples; only Acme and Beta
        // are expected to stay enabled, and the other six are expected to be greyed out.
        Ui.Manufacturers("Acme", "EzParts5_Acme_2", acme, "Beta", "EzParts5_Beta_1", Ui.TempDir(),
            "Inactive", "EzParts5_Gamma_1", Ui.TempDir(), "Absent", "EzParts5_Delta_1", Ui.TempDir(),
            "Network", "EzParts5_Acme_2", "\\\\server\\share", "ReadOnly", "EzParts5_Acme_2", "/proc/ezparts5",
            "NoCode", "EzParts5_Test_NoCode", Ui.TempDir(), "Unknown", "EzParts5_Test_Unknown", Ui.TempDir());
        Assert.Empty(Ui.Run(() =>
        {
            ListView list = Ui.List(Ui.Listed());
            ListViewItem[] items = list.Items.Cast<ListViewItem>().ToArray();
            Assert.Equal(new[] { "Acme", "Beta" }, items.Where(i => i.ForeColor != Color.Gray).Select(i => i.Text));
            Assert.Equal(8, items.Length);
            // Subitem 1 shows host and database joined by a slash, and subitem 2 shows the
            // directory.
            Assert.Equal("127.0.0.1/EzParts5_Acme_2", items[0].SubItems[1].Text);
            Assert.Equal(acme, items[0].SubItems[2].Text);
            foreach (ListViewItem item in items)
            {
                item.Checked = true;
            }
            // Grey items stay unchecked, and checking Beta after Acme leaves only Beta checked.
            Assert.Equal(new[] { "Beta" }, list.CheckedItems.Cast<ListViewItem>().Select(i => i.Text));
        }));
    }

    [Fact]
    public void ClosingDuringAnUpdateAsksAndACanceledUpdateSaysSo()
    {
        const string question = "Are you sure you want to cancel update process?";
        Assert.Equal(new[] { question, question }, Ui.Run(() =>
        {
            Main main = new Main();
            // Simulates a running update so closing asks for confirmation.
            Ui.Set(main, "updateInProgress", true);
            FormClosingEventArgs no = new FormClosingEventArgs(CloseReason.UserClosing, false), yes = new FormClosingEventArgs(CloseReason.UserClosing, false);
            // Both closing calls set Cancel, but only the second one sets updateCanceled.
            Ui.Call(main, "Main_FormClosing", null, no);
            Assert.True(no.Cancel);
            Assert.False(Ui.Get<bool>(main, "updateCanceled"));
            Ui.Call(main, "Main_FormClosing", null, yes);
            Assert.True(yes.Cancel);
            Assert.True(Ui.Get<bool>(main, "updateCanceled"));
        }, DialogResult.No, DialogResult.Yes));

        Ui.Manufacturers("Acme", "EzParts5_Acme_2", Ui.TempDir());
        string status = null;
        Assert.Equal(new[] { ResourcesOnly }, Ui.Run(() =>
        {
            Main main = Ui.Listed();
            Ui.List(main).Items[0].Checked = true;
            Next(main);
            status = Ui.Get<Label>(main, "lbUpdateStatus").Text;
        }, DialogResult.Cancel));
        Assert.Equal("Update process was canceled by user.", status);
    }
}
