/*
 * Starts the application: if the first command-line argument names an existing file, that file is
 * made writable and deleted with every failure ignored, and then the Main form runs on the message
 * loop.
 */
using System;
using System.Windows.Forms;
using System.IO;

namespace EzParts5Updater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            try
            {
                // Element 0 is the executable's own path, so the first real argument is at index
                // 1.
                if (Environment.GetCommandLineArgs().Length > 1)
                {
                    string fileName = Environment.GetCommandLineArgs()[1];
                    if (File.Exists(fileName))
                    {
                        try
                        {
                            // Clearing the read-only flag first keeps File.Delete from failing on
                            // it.
                            File.SetAttributes(fileName, FileAttributes.Normal);
                        }
                        catch { };

                        try
                        {
                            File.Delete(fileName);
                        }
                        catch { };
                    }
                }
            }
            catch (Exception)
            {
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Main());
        }
    }
}
