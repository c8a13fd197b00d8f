/*
 * Turns WebClient.OpenReadAsync into a blocking call that polls every 50 ms while pumping window
 * messages, and returns the response stream or null. The static fields carry the result from the
 * completion handler back to Download, so overlapping calls would share them.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace EzParts5Updater
{
    static class StreamDownloader
    {
        private static Stream resultStream;
        private static bool downloadCompleted = false;
        
        public static Stream Download(string URL)
        {
            WebClient wc = new WebClient();

            wc.OpenReadCompleted += new OpenReadCompletedEventHandler(OpenReadCompleted);

            resultStream = null;
            downloadCompleted = false;

            try
            {
                wc.OpenReadAsync(new Uri(URL));

                // Waiting for the flag makes sure the handler has finished writing resultStream
                // before it is returned.
                while (wc.IsBusy || !downloadCompleted)
                {
                    Thread.Sleep(50);
                    Application.DoEvents();
                }
            }
            catch
            {
                // A malformed URL makes new Uri throw before any request starts, which lands here.
                resultStream = null;
            }

            wc.OpenReadCompleted -= OpenReadCompleted;
            wc.Dispose();

            return resultStream;
        }

        private static void OpenReadCompleted(object sender, OpenReadCompletedEventArgs e)
        {
            if (e.Error == null)
            {
                // On error resultStream stays null; a returned stream is not closed here, so the
                // caller owns it.
                resultStream = e.Result;
            }

            downloadCompleted = true;
        }
    }
}
