/*
 * Shows a borderless, topmost progress window while one reused WebClient downloads a file to disk,
 * and blocks the caller in a polling loop that keeps pumping messages so the window stays
 * responsive. DownloadFileCompleted turns the outcome into 0, 1 or 2 and hides the form, which
 * ends the loop in Download. The Cancel button, the Escape key and closing the window all ask for
 * confirmation before calling CancelAsync. Download can be called again on the same instance
 * because the form is only hidden.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Net;
using System.Threading;

namespace EzParts5Updater
{
    public partial class UpdaterDownloader : Form
    {
        private int downloadResult = 0; // 0 - ok, 1 - cancelled, 2 - error
        private bool downloadCompleted = false;

        WebClient wc = null;
        
        public UpdaterDownloader()
        {
            this.InitializeComponent();

            wc = new WebClient();
            wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.DownloadProgressChanged);
            wc.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadFileCompleted);
        }

        #region Download file functionality
        
        private void DownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // Cancellation wins over an error: a cancelled download yields 1 even if Error is set,
            // and this result replaces the 1 that the cancel handlers set early.
            if (e.Error != null && !e.Cancelled)
            {
                downloadResult = 2;
            }
            else if (!e.Cancelled)
            {
                downloadResult = 0;
            }
            else
            {
                downloadResult = 1;
            }

            // Hidden, not closed: closing would dispose the form, and the next Download could not
            // show it again.
            Hide();

            // This is set after Hide so the wait loop in Download keeps pumping messages until
            // the handler has finished.
            downloadCompleted = true;
        }

        private void DownloadProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            // ProgressPercentage runs from 0 to 100, which matches the bar's default range.
            pbDownload.Value = e.ProgressPercentage;
        }

        public int Download(string Title, string URL, string Filename)
        {
            // Resets what an earlier call left on this reused form, such as a full bar.
            pbDownload.Value = 0;

            this.Text = Title;

            Show();

            BringToFront();

            downloadResult = 0;
            downloadCompleted = false;

            try
            {
                // A malformed URL makes new Uri throw before any event fires, so the catch reports
                // 2.
                wc.DownloadFileAsync(new Uri(URL), Filename);

                while (wc.IsBusy || !downloadCompleted)
                {
                    Thread.Sleep(50);
                    Application.DoEvents();
                }
            }
            catch
            {
                downloadResult = 2;
            }

            // If the window is already hidden, this second Hide does nothing.
            Hide();

            return downloadResult;
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            // Has no effect unless a download is running.
            if (wc.IsBusy)
            {
                if (MessageBox.Show("Are you sure you want to cancel download?", "Cancel download", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    wc.CancelAsync();
                    downloadResult = 1;
                }
            }
        }

        private void UpdaterDownloader_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (wc.IsBusy)
            {
                if (MessageBox.Show("Are you sure you want to cancel download?", "Cancel download", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                {
                    wc.CancelAsync();
                    downloadResult = 1;
                }
                else
                {
                    // Answering No keeps the window open and lets the download continue.
                    e.Cancel = true;
                }
            }
        }

        #endregion
    }
}
