/*
 * Runs a wizard that, after a chain of start-up checks, updates one locally installed
 * manufacturer's resource files and SQL Server database from an update server. Main_Load hides the
 * window, then runs the permission, settings, placement, self-version and product-version checks
 * in that order, closing the form at the first failure. ReadSettings fills the shared Settings
 * table and ManufacturersList, which the later checks rely on. Next on the intro page fills the
 * manufacturer list, and Next on the selection page runs StartUpdate synchronously on the UI
 * thread: CheckDatabaseName, then UpdateResources, then UpdateDatabase only when needUpdateDb is
 * set. Long steps pump messages with Application.DoEvents, so FormClosing can set updateCanceled,
 * which those loops poll.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Xml;
using Microsoft.Win32;
using EzParts5Updater.Properties;
using System.Data.SqlClient;
using System.Diagnostics;
using Norririx.EzParts.Security;
using Norririx.Framework.Data;

namespace EzParts5Updater
{
	public partial class Main : Form
	{
		/// <summary>
		/// Loaded in LoadManufacturers. CheckDatabaseName and UpdateDatabase index its
		/// Manufacturers.Items through the index kept in the checked row's tag, so it must be
		/// filled before an update starts.
		/// </summary>
		private Norririx.EzParts.Security.ManufacturerHelper mh = null;

		/// <summary>
		/// Filled by ReadSettings with the server values plus EzParts5Path and TmpDir. Every later
		/// check and UpdateDatabase read it, so ReadSettings must run first.
		/// </summary>
		private Hashtable Settings;
		/// <summary>
		/// Manufacturers listed in the server's init XML. LoadManufacturers matches each database's
		/// manufacturer code against their id and active flag.
		/// </summary>
		private List<Manufacturer> ManufacturersList;

		/// <summary>
		/// Result shared by both download routines. Each sets it to true before starting, and the
		/// completion handler or a caught exception overwrites it before the routine returns it.
		/// </summary>
		private bool downloadResult = false;
		/// <summary>
		/// True only while StartUpdate runs; Main_FormClosing uses it to decide whether closing
		/// needs a confirmation.
		/// </summary>
		private bool updateInProgress = false;
		/// <summary>
		/// Set by Main_FormClosing when the user confirms the cancel, and reset before each run.
		/// The resource, download, unpack and restore loops poll it after pumping messages.
		/// </summary>
		private bool updateCanceled = false;
		/// <summary>
		/// Set by CheckDatabaseName. When it is false, StartUpdate skips UpdateDatabase and
		/// refreshes only the resources.
		/// </summary>
		private bool needUpdateDb = true;
		private bool updateResult = false;
		/// <summary>
		/// Guards Main_Load so the start-up checks run at most once per form.
		/// </summary>
		private bool loaded = false;

		public Main()
		{
			InitializeComponent();
			// Runs after the designer layout, so it can override the designer's tab size and its
			// selected page.
			InitializeForm();
		}

		private void InitializeForm()
		{
			// With the designer's Fixed size mode, a 0×1 item size leaves the tab headers
			// practically invisible, so pages change only through Back and Next.
			this.tcWizard.ItemSize = new System.Drawing.Size(0, 1);
			this.tcWizard.SelectedTab = this.tpIntro;
			// Sets the Next caption and the Back state for the intro page.
			UpdateTabs();
		}

		#region Show/Hide Main Window
		/// <summary>
		/// Keeps the form hidden and off the taskbar while the start-up checks show only message
		/// boxes. Adding WS_EX_TOOLWINDOW to the extended style makes the window a tool window,
		/// which the taskbar does not list.
		/// </summary>
		private void HideMainWindow()
		{
			this.WindowState = FormWindowState.Minimized;
			this.Visible = false;
			ShowInTaskbar = false;
			// Reads the current extended style, so only the tool-window bit is added and all other
			// bits are kept.
			int attributes = GetWindowLong(this.Handle, GWL_EXSTYLE);
			SetWindowLong(this.Handle, GWL_EXSTYLE, (attributes | WS_EX_TOOLWINDOW));

		}

		private void ShowMainWindow()
		{
			// Restored first: Mono waits forever to map a window recreated while minimized.
			this.WindowState = FormWindowState.Normal;
			int attributes = GetWindowLong(this.Handle, GWL_EXSTYLE);
			// Clears the tool-window bit and sets the app-window bit, so the form shows as a
			// normal taskbar window once the checks have passed. Because & binds tighter than |,
			// this evaluates as (attributes & ~WS_EX_TOOLWINDOW) | WS_EX_APPWINDOW.
			SetWindowLong(this.Handle, GWL_EXSTYLE, (attributes & (~WS_EX_TOOLWINDOW) | WS_EX_APPWINDOW));
			ShowInTaskbar = true;
			this.Visible = true;

		}

		// Mono goes on showing the form that Main_Load has closed and disposed; it stays closed.
		protected override void SetVisibleCore(bool value)
		{
			try
			{
				// Only an ObjectDisposedException raised on a form that is already disposed is
				// swallowed; any other exception still propagates.
				base.SetVisibleCore(value);
			}
			catch (ObjectDisposedException) when (IsDisposed)
			{
			}
		}
		#endregion

		#region Main Form Safe-check
		private void Main_Load(object sender, EventArgs e)
		{
			// Mono raises Load again when ShowInTaskbar recreates the window; the checks run once.
			if (loaded)
			{
				return;
			}
			loaded = true;
			this.Text = Strings.appTitle;
			// Hidden first, so nothing shows while the checks below display only message boxes;
			// ShowMainWindow reverses this once every check passes.
			HideMainWindow();
			// The order matters. ReadSettings fills the Settings that CheckPlacement,
			// CheckUpdaterVersion and CheckEzPartsVersion read, and CheckPlacement may relaunch a
			// copy from the install directory before any self-update is tried. Each failing check
			// has already shown its message or started another process, so the form just closes.
			if (!CheckPermissions())
			{
				this.Close();
				return;
			}
			if (!ReadSettings())
			{
				this.Close();
				return;
			}
			if (!CheckPlacement())
			{
				this.Close();
				return;
			}
			if (!CheckUpdaterVersion())
			{
				this.Close();
				return;
			}
			if (!CheckEzPartsVersion())
			{
				this.Close();
				return;
			}
			ShowMainWindow();
		}

		/// <summary>
		/// Tests write access to the executable's directory by creating a randomly named file there
		/// and deleting it. A failure to create shows the privileges error. A failure to delete is
		/// ignored, because the create already proved access.
		/// </summary>
		private bool CheckPermissions()
		{
			try
			{
				string randomFilePath = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + Path.GetRandomFileName();
				FileStream fstream = File.Create(randomFilePath);
				fstream.Close();
				try
				{
					File.Delete(randomFilePath);
				}
				catch
				{

				}
			}
			catch
			{
				MessageBox.Show(Strings.insufficientPrivileges, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			return true;
		}

		/// <summary>
		/// Downloads the init XML from the update server, copies the listed values into Settings
		/// and builds ManufacturersList. It then looks up the install path in the registry and
		/// picks a temp directory. On any failure it shows a message and returns false, leaving
		/// Settings partly filled.
		/// </summary>
		private bool ReadSettings()
		{
			Stream pStream = null;
			try
			{
				// An exception and a null stream are both reported as a server connection error.
				pStream = StreamDownloader.Download(UpdaterSettings.updateURL + UpdaterSettings.initXML);
			}
			catch
			{
				MessageBox.Show(Strings.updateServerConnectionError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (pStream == null)
			{
				MessageBox.Show(Strings.updateServerConnectionError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			XmlDocument xmlDoc = new XmlDocument();
			Settings = new Hashtable();
			try
			{
				// Every path below must exist. SelectSingleNode returns null for a missing node,
				// the InnerText access then throws, and the catch reports a parsing error. The
				// same holds for each Manufacturer attribute, so one incomplete entry rejects the
				// whole file.
				xmlDoc.Load(pStream);
				Settings.Add("ezParts5UpdaterCurrentVersion", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Updater/CurrentVersion").InnerText);
				Settings.Add("ezParts5Updatermd5sum", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Updater/md5sum").InnerText);
				Settings.Add("ezParts5UpdaterUpdaterURI", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Updater/URI").InnerText);
				Settings.Add("ezParts5UpdaterErrorMessage", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Updater/ErrorMessage").InnerText);
				Settings.Add("ezParts5LoaderFileName", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Loader/FileName").InnerText);
				Settings.Add("ezParts5LoaderFileVersion", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Loader/FileVersion").InnerText);
				Settings.Add("ezParts5Loadermd5sum", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Loader/md5sum").InnerText);
				Settings.Add("ezParts5LoaderURI", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Loader/URI").InnerText);
				Settings.Add("ezParts5LoaderErrorEzParts5exeNotFound", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Loader/ErrorMessages/ErrorEzParts5exeNotFound").InnerText);
				Settings.Add("ezParts5LoaderErrorEzParts5exeIsOld", xmlDoc.SelectSingleNode("/NorriRix/EzParts5Loader/ErrorMessages/ErrorEzParts5exeIsOld").InnerText);
				XmlNodeList MFGNodes = xmlDoc.SelectNodes("/NorriRix/Manufacturers/Manufacturer");
				ManufacturersList = new List<Manufacturer>();
				foreach (XmlNode MFGNode in MFGNodes)
				{
					// All attributes are passed as strings in this order: Id, Name, Active,
					// Version, ResourceFiles, ResourceSize, DBSize, DBName.
					ManufacturersList.Add(new Manufacturer(MFGNode.Attributes["Id"].InnerText, MFGNode.Attributes["Name"].InnerText, MFGNode.Attributes["Active"].InnerText, MFGNode.Attributes["Version"].InnerText, MFGNode.Attributes["ResourceFiles"].InnerText, MFGNode.Attributes["ResourceSize"].InnerText, MFGNode.Attributes["DBSize"].InnerText, MFGNode.Attributes["DBName"].InnerText));
				}
			}
			catch
			{
				// The stream is closed on this error path and on the success path below.
				pStream.Close();
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			pStream.Close();
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine;
				// The primary registry path is tried first, and registryPath2 only when the first
				// is absent. An exception while opening either one is an access error; a key
				// missing under both means no installation was found.
				rk = rk.OpenSubKey(UpdaterSettings.registryPath);
			}
			catch
			{
				MessageBox.Show(Strings.registryAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (rk == null)
			{
				try
				{
					rk = Registry.LocalMachine;
					rk = rk.OpenSubKey(UpdaterSettings.registryPath2);
				}
				catch
				{
					MessageBox.Show(Strings.registryAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				if (rk == null)
				{
					MessageBox.Show(Strings.ezParts5InstallationNotFound, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
			}
			object tmp = null;
			try
			{
				tmp = rk.GetValue(UpdaterSettings.installPathKey, null);
			}
			catch
			{
				MessageBox.Show(Strings.registryAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (tmp == null)
			{
				MessageBox.Show(Strings.ezParts5InstallationNotFound, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			// Trailing separators are trimmed so later code appends exactly one itself. For
			// example, C:\App\ becomes C:\App, which CheckPlacement can then compare with the
			// executable's directory.
			Settings.Add("EzParts5Path", tmp.ToString().TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }));
			string tempDir = string.Empty;
			// Falls back to the executable's directory if the temp path can't be read. If both
			// fail, TmpDir is stored as an empty string.
			try
			{
				tempDir = Path.GetTempPath();
			}
			catch
			{
				try
				{
					tempDir = Path.GetDirectoryName(Application.ExecutablePath);
				}
				catch
				{

				}
			}
			Settings.Add("TmpDir", tempDir.ToString().TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }));
			return true;
		}

		/// <summary>
		/// Decompresses a gzip-compressed resource. The last four bytes of a gzip stream hold the
		/// uncompressed length modulo 2^32 in little-endian order, which BitConverter reads here on
		/// a little-endian machine to size the buffer; for example, a trailer of 00 10 00 00 gives
		/// 4096. The loop stops when the buffer is full or the stream ends, because one Read call
		/// may return fewer bytes than requested.
		/// </summary>
		private byte[] GetResourceBytes(byte[] resource)
		{
			MemoryStream ms = new MemoryStream();
			ms.Write(resource, 0, resource.Length);
			ms.Position = 0;

			byte[] lenb = new byte[4];
			ms.Position = ms.Length - 4;
			ms.Read(lenb, 0, 4);
			ms.Position = 0;

			int len = BitConverter.ToInt32(lenb, 0);
			byte[] b = new byte[len];
			GZipStream gs = new GZipStream(ms, CompressionMode.Decompress, false);
			int n = 0, read;
			while (n < b.Length && (read = gs.Read(b, n, b.Length - n)) > 0)
			{
				n += read;
			}
			gs.Close();
			ms.Close();
			return b;
		}

		/// <summary>
		/// Decompresses the resource and decodes it as ASCII, so any byte above 127 in the stored
		/// text comes out as '?'.
		/// </summary>
		private string GetResourceString(byte[] resource)
		{
			return Encoding.ASCII.GetString(GetResourceBytes(resource));
		}

		/// <summary>
		/// Makes sure the updater runs from the product's install directory. When the executable
		/// sits elsewhere, it copies itself there, but only if no file is there yet or that file's
		/// MD5 differs from the server's updater checksum. It then starts the copy and returns
		/// false so this instance closes. If the copy or the start throws, the exception is
		/// swallowed and true is returned, so this instance carries on from where it is.
		/// </summary>
		private bool CheckPlacement()
		{
			string exefilepath = string.Empty;
			try
			{
				exefilepath = Path.GetDirectoryName(Application.ExecutablePath);
			}
			catch
			{
				try
				{
					exefilepath = Directory.GetCurrentDirectory();
				}
				catch
				{

				}
			}
			// Both sides are lower-cased and stripped of trailing separators, so C:\App\ and
			// c:\app compare equal.
			exefilepath = exefilepath.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }).ToLower();
			if (exefilepath != Settings["EzParts5Path"].ToString().ToLower())
			{
				try
				{
					string exename = Path.GetFileNameWithoutExtension(Application.ExecutablePath) + ".exe";
					string path = Settings["EzParts5Path"].ToString();
					string destinationPath = path + Path.DirectorySeparatorChar + exename;
					bool md5Changed = false;
					if (File.Exists(destinationPath))
					{
						md5Changed = (MD5Calc.Calculate(destinationPath) != Settings["ezParts5Updatermd5sum"].ToString());
						if (md5Changed)
						{
							try
							{
								// The attributes are reset to Normal so the copy below can
								// overwrite a read-only target.
								File.SetAttributes(destinationPath, FileAttributes.Normal);
							}
							catch
							{

							}
						}
					}
					else
					{
						md5Changed = true;
					}
					if (md5Changed)
					{
						File.Copy(Application.ExecutablePath, destinationPath, true);
					}
					Process.Start(destinationPath);
					return false;
				}
				catch
				{

				}
			}
			return true;
		}

		/// <summary>
		/// Compares the running executable's MD5 with the server's updater checksum. On a mismatch
		/// it downloads the new updater next to the executable, checks its MD5, swaps the files by
		/// renaming them, and starts the new file with the old file's backup path as its argument.
		/// Every branch after a mismatch returns false, so Main_Load closes this instance.
		/// </summary>
		private bool CheckUpdaterVersion()
		{
			string md5 = MD5Calc.Calculate(Application.ExecutablePath);
			if (md5 != Settings["ezParts5Updatermd5sum"].ToString())
			{
				MessageBox.Show(Settings["ezParts5UpdaterErrorMessage"].ToString(), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				string tmpFileNameDownloaded = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + Path.GetRandomFileName();
				string tmpFileNameBackup = Path.GetDirectoryName(Application.ExecutablePath) + Path.DirectorySeparatorChar + Path.GetRandomFileName();
				UpdaterDownloader ud = new UpdaterDownloader();
				int dr = ud.Download(Strings.downloadingUpdaterTitle, Settings["ezParts5UpdaterUpdaterURI"].ToString(), tmpFileNameDownloaded);
				ud.Dispose();
				// A download result of 1 or 2 aborts after deleting any partial file; only a
				// result of 2 also shows an error message.
				if (dr == 1 || dr == 2)
				{
					try
					{
						if (File.Exists(tmpFileNameDownloaded))
						{
							File.Delete(tmpFileNameDownloaded);
						}
					}
					catch
					{

					}
					if (dr == 2)
					{
						MessageBox.Show(Strings.updaterRetrievingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					}
					return false;
				}
				string tmpFileMD5Sum = MD5Calc.Calculate(tmpFileNameDownloaded);
				if (tmpFileMD5Sum != Settings["ezParts5Updatermd5sum"].ToString())
				{
					MessageBox.Show(Strings.updaterRetrievingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					try
					{
						if (File.Exists(tmpFileNameDownloaded))
						{
							File.Delete(tmpFileNameDownloaded);
						}
					}
					catch
					{

					}
					return false;
				}
				try
				{
					// The running executable is renamed instead of overwritten, and then the
					// download takes its place. If either move fails and the backup exists, the
					// backup is moved back so the original name points at the old updater again.
					File.Move(Application.ExecutablePath, tmpFileNameBackup);
					File.Move(tmpFileNameDownloaded, Application.ExecutablePath);
				}
				catch (Exception ex)
				{
					if (File.Exists(tmpFileNameBackup))
					{
						try
						{
							File.Move(tmpFileNameBackup, Application.ExecutablePath);
						}
						catch
						{

						}
					}
					MessageBox.Show(string.Format(Strings.updaterSavingError, ex.Message.TrimEnd(new char[] { '.' })), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				try
				{
					// The new updater receives the backup's path wrapped in double quotes, so a
					// path with spaces stays one argument.
					Process.Start(Application.ExecutablePath, new string('"', 1) + tmpFileNameBackup + new string('"', 1));
				}
				catch (Exception ex)
				{
					MessageBox.Show(string.Format(Strings.updaterStartingError, ex.Message.TrimEnd(new char[] { '.' })), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads the install path from the registry, builds the product executable's path from the
		/// FileName setting, and compares its file version with the required one. While the
		/// installed version is older, it fetches the loader or reuses a cached copy in TmpDir
		/// whose MD5 matches, runs it, waits for it to exit, and reads the version again. The loop
		/// ends only when the version is high enough or a step fails.
		/// </summary>
		private bool CheckEzPartsVersion()
		{
			RegistryKey rk = null;
			try
			{
				rk = Registry.LocalMachine;
				rk = rk.OpenSubKey(UpdaterSettings.registryPath);
			}
			catch
			{
				MessageBox.Show(Strings.registryAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (rk == null)
			{
				try
				{
					rk = Registry.LocalMachine;
					rk = rk.OpenSubKey(UpdaterSettings.registryPath2);
				}
				catch
				{
					MessageBox.Show(Strings.registryAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				if (rk == null)
				{
					MessageBox.Show(Strings.ezParts5InstallationNotFound, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
			}
			object tmp = null;
			try
			{
				tmp = rk.GetValue(UpdaterSettings.installPathKey, null);
			}
			catch
			{
				MessageBox.Show(Strings.registryAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (tmp == null)
			{
				MessageBox.Show(Settings["ezParts5LoaderErrorEzParts5exeNotFound"].ToString(), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			// %InstallDir% in the FileName setting is replaced by the registry value as stored;
			// for example, %InstallDir%\App.exe with C:\App becomes C:\App\App.exe.
			string ezparts5exepath = Settings["ezParts5LoaderFileName"].ToString().Replace("%InstallDir%", tmp.ToString());
			FileVersionInfo fVersion = null;
			try
			{
				fVersion = FileVersionInfo.GetVersionInfo(ezparts5exepath);
			}
			catch
			{
				MessageBox.Show(Strings.ezParts5ExecutableAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			// The required version needs four dot-separated parts; a part that doesn't parse stays
			// 0.
			string[] v = Settings["ezParts5LoaderFileVersion"].ToString().Split(new char[] { '.' });
			int major, minor, build, revision;
			int.TryParse(v[0], out major);
			int.TryParse(v[1], out minor);
			int.TryParse(v[2], out build);
			int.TryParse(v[3], out revision);
			long requiredSum = ((long)major << 48) + ((long)minor << 32) + ((long)build << 16) + revision;
			long fileSum = ((long)fVersion.FileMajorPart << 48) + ((long)fVersion.FileMinorPart << 32) + ((long)fVersion.FileBuildPart << 16) + fVersion.FilePrivatePart;
			while (requiredSum > fileSum)
			{
				MessageBox.Show(Settings["ezParts5LoaderErrorEzParts5exeIsOld"].ToString(), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
				string tmpFileNameDownloaded = Settings["TmpDir"].ToString() + Path.DirectorySeparatorChar + Path.GetRandomFileName();
				string tmpFileName = Settings["TmpDir"].ToString() + Path.DirectorySeparatorChar + Path.GetFileName(Settings["ezParts5LoaderURI"].ToString());
				// A cached loader in TmpDir with the expected MD5 is reused; otherwise the loader
				// is downloaded again.
				bool connect_to_server = (File.Exists(tmpFileName)) ? (MD5Calc.Calculate(tmpFileName) != Settings["ezParts5Loadermd5sum"].ToString()) : true;
				if (connect_to_server)
				{
					UpdaterDownloader d = new UpdaterDownloader();
					int dr = d.Download(Strings.downloadingEzParts5UpdaterTitle, Settings["ezParts5LoaderURI"].ToString(), tmpFileNameDownloaded);
					d.Dispose();
					// As in CheckUpdaterVersion, a result of 1 or 2 aborts, and only 2 reports an
					// error.
					if (dr == 1 || dr == 2)
					{
						try
						{
							if (File.Exists(tmpFileNameDownloaded))
							{
								File.Delete(tmpFileNameDownloaded);
							}
						}
						catch
						{

						}
						if (dr == 2)
						{
							MessageBox.Show(Strings.ezParts5UpdaterRetrievingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
						}
						return false;
					}
					string filemd5 = MD5Calc.Calculate(tmpFileNameDownloaded);
					if (filemd5 != Settings["ezParts5Loadermd5sum"].ToString())
					{
						MessageBox.Show(Strings.ezParts5UpdaterRetrievingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
						if (File.Exists(tmpFileNameDownloaded))
						{
							try
							{
								File.Delete(tmpFileNameDownloaded);
							}
							catch
							{

							}
						}
						return false;
					}
					// The old cached copy is made writable and removed, so the verified download
					// can be moved into its name.
					if (File.Exists(tmpFileName))
					{
						try
						{
							File.SetAttributes(tmpFileName, FileAttributes.Normal);
							File.Delete(tmpFileName);
						}
						catch
						{

						}
					}
					try
					{
						File.Move(tmpFileNameDownloaded, tmpFileName);
					}
					catch (Exception ex)
					{
						// Replace fills only {0}, so any other braces in the message text are left
						// as they are.
						MessageBox.Show(Strings.ezParts5UpdaterSavingError.Replace("{0}", ex.Message.TrimEnd(new char[] { '.' })), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
						if (File.Exists(tmpFileNameDownloaded))
						{
							try
							{
								File.Delete(tmpFileNameDownloaded);
							}
							catch
							{

							}
						}
						return false;
					}
				}
				Process p = null;
				try
				{
					p = new Process();
					p.StartInfo.WorkingDirectory = Settings["TmpDir"].ToString();
					p.StartInfo.FileName = tmpFileName;
					p.StartInfo.CreateNoWindow = false;
					p.Start();
					// Blocks the UI thread until the loader exits. The version is read again
					// afterwards whatever the exit code.
					p.WaitForExit();
				}
				catch (Exception ex)
				{
					MessageBox.Show(Strings.ezParts5UpdaterStartingError.Replace("{0}", ex.Message.TrimEnd(new char[] { '.' })), Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				// The cached loader is deleted only after a zero exit code. After a failed run it
				// stays in TmpDir, and the next pass reuses it if its MD5 still matches.
				if (p.ExitCode == 0)
				{
					if (File.Exists(tmpFileName))
					{
						try
						{
							File.Delete(tmpFileName);
						}
						catch
						{

						}
					}
				}
				try
				{
					fVersion = FileVersionInfo.GetVersionInfo(ezparts5exepath);
				}
				catch
				{
					MessageBox.Show(Strings.ezParts5ExecutableAccessError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				// Recomputed from the refreshed file info so the while condition sees the newly
				// installed version. If the loader did not raise it, the old-version message and
				// the loader run again.
				fileSum = ((long)fVersion.FileMajorPart << 48) + ((long)fVersion.FileMinorPart << 32) + ((long)fVersion.FileBuildPart << 16) + fVersion.FilePrivatePart;
			}
			return true;
		}

		/// <summary>
		/// Loads the locally configured manufacturers through ManufacturerHelper and fills lvMFG
		/// with one row per entry: the name, the data source and catalog, and the resources path.
		/// An entry is marked remote, shown in grey and disabled for checking in any of these
		/// cases: its data source is not local; its resources path is a UNC path, on a network
		/// drive or not writable; its database can't be queried; or its manufacturer code is
		/// missing from ManufacturersList or flagged inactive.
		/// </summary>
		private bool LoadManufacturers()
		{
			try
			{
				mh = new ManufacturerHelper();
				try
				{
					// A failure to set EncryptManufInfo is ignored, and loading still goes ahead.
					mh.EncryptManufInfo = true;
				}
				catch { }
				mh.LoadManufacturers();
			}
			catch
			{
				MessageBox.Show(Strings.manufacturersListLoadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			// BeginUpdate and EndUpdate, with EndUpdate in a finally block, stop the list from
			// repainting for each row and make sure painting resumes even if a row throws.
			lvMFG.BeginUpdate();
			try
			{
				lvMFG.Items.Clear();
				for (int i = 0; i < mh.Manufacturers.Items.Count; i++)
				{
					ManufacturerInfo manuf_item = mh.Manufacturers.Items[i];
					string connection_string = manuf_item.FullConnectionString;
					// The provider part is stripped so SqlConnectionStringBuilder can parse the
					// rest.
					connection_string = DatabaseProvider.RemoveProvider(connection_string);
					SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(connection_string);
					// Only a prefix is tested, so localhost\INST or an instance on the machine's
					// own name counts as local. A null data source is not marked remote here.
					if (sb.DataSource != null && !sb.DataSource.ToLower().StartsWith(System.Environment.MachineName.ToLower()) && !sb.DataSource.ToLower().StartsWith("127.0.0.1") && !sb.DataSource.ToLower().StartsWith("localhost"))
					{
						manuf_item.IsRemote = true;
					}
					ListViewItem li = new ListViewItem(manuf_item.Name);
					// The tag keeps the entry's position in mh.Manufacturers.Items, so later steps
					// can find the ManufacturerInfo from the checked row, since the list holds
					// only its display text.
					li.Tag = new ManufacturerTag();
					((ManufacturerTag)li.Tag).index = i;
					li.SubItems.Add(sb.DataSource + Path.DirectorySeparatorChar + sb.InitialCatalog);
					// The third column holds the resources path; UpdateResources reads it back
					// from SubItems[2] of the checked row.
					li.SubItems.Add(manuf_item.ResourcesPath);
					li.SubItems.Add(string.Empty);
					if (!string.IsNullOrEmpty(manuf_item.ResourcesPath))
					{
						if (manuf_item.ResourcesPath.StartsWith(@"\\"))
						{
							manuf_item.IsRemote = true;
						}
						else
						{
							try
							{
								DriveInfo di = new DriveInfo(Path.GetPathRoot(manuf_item.ResourcesPath));
								if (di.DriveType == DriveType.Network)
								{
									manuf_item.IsRemote = true;
								}
							}
							catch { }
							string tmppath = string.Empty;
							try
							{
								// Write access is tested by creating and removing a randomly named
								// directory. Any failure, including a missing path, marks the
								// entry remote.
								tmppath = manuf_item.ResourcesPath.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }) + Path.DirectorySeparatorChar + Path.GetRandomFileName();
								Directory.CreateDirectory(tmppath);
								Directory.Delete(tmppath);
							}
							catch (Exception)
							{
								manuf_item.IsRemote = true;
							}
						}
					}
					// The connection string is read and parsed again because the earlier builder
					// served only the locality test. GetClientType is called before RemoveProvider
					// strips the provider.
					connection_string = manuf_item.FullConnectionString;
					string client_type = DatabaseProvider.GetClientType(connection_string);
					connection_string = DatabaseProvider.RemoveProvider(connection_string);
					sb = new SqlConnectionStringBuilder(connection_string);
					connection_string = sb.ToString();
					try
					{
						DatabaseProvider dp = new DatabaseProvider();
						dp.Initialize(client_type, connection_string);
						using (IDbConnection cn = dp.GetNewConnection())
						{
							// Reads the manufacturer code stored in the database's registry
							// tables. A null result, an unknown code or an inactive one (active
							// equal to "0") marks the entry remote.
							IDbCommand cmd = dp.CreateCommand(@"SELECT RegistryValue.Value FROM RegistryValue JOIN RegistryKey ON RegistryKey.Ptr = RegistryValue.Key_Ptr WHERE RegistryKey.Name = 'Manufacturer\Code'", cn);
							object res = cmd.ExecuteScalar();
							if (res != null)
							{
								foreach (Manufacturer m in ManufacturersList)
								{
									if (m.id == res.ToString())
									{
										((ManufacturerTag)li.Tag).id = m.id;
										if (m.active == "0")
										{
											manuf_item.IsRemote = true;
										}
										break;
									}
								}
								// The id stays null when no server entry matched the code.
								// StartUpdate later uses this id to fill the update URLs.
								if (((ManufacturerTag)li.Tag).id == null)
								{
									manuf_item.IsRemote = true;
								}
							}
							else
							{
								manuf_item.IsRemote = true;
							}
						}
					}
					catch
					{
						manuf_item.IsRemote = true;
					}
					((ManufacturerTag)li.Tag).enabled = !manuf_item.IsRemote;
					// Disabled rows are refused by both lvMFG_ItemCheck and lvMFG_ItemChecked; the
					// grey colour only shows that state.
					if (manuf_item.IsRemote)
					{
						li.ForeColor = Color.Gray;
					}
					lvMFG.Items.Add(li);
				}
			}
			finally
			{
				lvMFG.EndUpdate();
			}
			return true;
		}

		/// <summary>
		/// Fetches the database description for the manufacturer id and compares the catalog name
		/// it would create with the one the checked entry uses now. The target name is the URI's
		/// file name cut at its first dot, so ABC_v7.bak.gz gives ABC_v7. If the names are equal
		/// (ignoring case), the user is asked whether to go on: OK continues with needUpdateDb
		/// false, and Cancel sets updateCanceled and returns false. Different names set
		/// needUpdateDb.
		/// </summary>
		private bool CheckDatabaseName(string ManufacturerIndex)
		{
			// Cleared first, so every early failure leaves the database step turned off.
			needUpdateDb = false;
			// Every {0} in the configured URL is replaced by the manufacturer id; with id 12, each
			// {0} becomes 12.
			string checkDBURL = (UpdaterSettings.updateURL + UpdaterSettings.databaseXML).Replace("{0}", ManufacturerIndex);
			Stream pStream = null;
			try
			{
				pStream = StreamDownloader.Download(checkDBURL);
			}
			catch
			{
				MessageBox.Show(Strings.updateServerConnectionError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (pStream == null)
			{
				MessageBox.Show(Strings.updateServerConnectionError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			XmlDocument xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.Load(pStream);
			}
			catch
			{
				pStream.Close();
				MessageBox.Show(Strings.configurationFileLoadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			pStream.Close();
			string DBURL = string.Empty;
			try
			{
				// The XPath is relative to the document node, so the root element must be named
				// Databases.
				DBURL = xmlDoc.SelectSingleNode("Databases/Database").Attributes["URI"].InnerText;
			}
			catch
			{
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			ManufacturerInfo mitem = mh.Manufacturers.Items[((ManufacturerTag)lvMFG.CheckedItems[0].Tag).index];
			string connection_string = mitem.FullConnectionString;
			string client_type = DatabaseProvider.GetClientType(connection_string);
			connection_string = DatabaseProvider.RemoveProvider(connection_string);
			SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(connection_string);
			string DatabaseName = sb.InitialCatalog;
			string DatabaseTargetName = Path.GetFileNameWithoutExtension(DBURL);
			if (DatabaseTargetName.IndexOf('.') != -1)
			{
				DatabaseTargetName = DatabaseTargetName.Substring(0, DatabaseTargetName.IndexOf('.'));
			}
			if (DatabaseName.ToLower() == DatabaseTargetName.ToLower())
			{
				if (MessageBox.Show(Strings.databaseAlreadyExistsError, Strings.appTitle, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.Cancel)
				{
					updateCanceled = true;
					return false;
				}
				needUpdateDb = false;
				return true;
			}
			needUpdateDb = true;
			return true;
		}

		/// <summary>
		/// Refreshes the chosen manufacturer's resource files from the server's list. Every listed
		/// name is checked to stay inside the resources folder before anything is downloaded. Each
		/// missing file, or file whose MD5 differs, is then downloaded under a random name in that
		/// folder, verified and moved into place, creating subdirectories as needed. Returns false
		/// on the first file that can't be saved or fetched in three tries, or once updateCanceled
		/// is set.
		/// </summary>
		private bool UpdateResources(string ManufacturerIndex)
		{
			// The bold font marks the current step; it goes back to regular when the step ends.
			lbStep1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
			string checkResourcesURL = (UpdaterSettings.updateURL + UpdaterSettings.resourcesXML).Replace("{0}", ManufacturerIndex);
			string ResourcesDir = lvMFG.CheckedItems[0].SubItems[2].Text;
			// Stripped of trailing separators so exactly one separator can be appended before each
			// relative name.
			string ResourcesDirSave = ResourcesDir.TrimEnd(new char[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar });
			Stream pStream = null;
			try
			{
				pStream = StreamDownloader.Download(checkResourcesURL);
			}
			catch
			{
				MessageBox.Show(Strings.configurationFileLoadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (pStream == null)
			{
				MessageBox.Show(Strings.configurationFileLoadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			XmlDocument xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.Load(pStream);
			}
			catch
			{
				pStream.Close();
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			pStream.Close();
			ulong ResourceTotalSize;
			string ResourcesURI;
			try
			{
				ResourceTotalSize = ulong.Parse(xmlDoc.SelectSingleNode("Resources").Attributes["TotalSize"].InnerText);
				ResourcesURI = xmlDoc.SelectSingleNode("Resources").Attributes["ResourcesURI"].InnerText;
			}
			catch
			{
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			XmlNodeList FileTags;
			try
			{
				FileTags = xmlDoc.SelectNodes("Resources/file");
			}
			catch
			{
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			List<Resource> ResourceList = new List<Resource>();
			foreach (XmlNode FileNode in FileTags)
			{
				string FileName;
				ulong FileSize;
				string FileMD5Sum;
				try
				{
					FileName = FileNode.Attributes["name"].InnerText;
					FileSize = ulong.Parse(FileNode.Attributes["size"].InnerText);
					FileMD5Sum = FileNode.Attributes["md5sum"].InnerText;
					// Rejects any name that leaves the folder, such as ..\..\x, before any file is
					// written; the whole list then fails with a parsing error.
					if (!IsPathInsideFolder(ResourcesDirSave, FileName))
					{
						MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return false;
					}
				}
				catch (Exception)
				{
					MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					return false;
				}
				// The short name is the part after the last separator and is used only in display
				// text.
				Resource resource = new Resource(FileName, FileName.Substring(FileName.LastIndexOf(Path.DirectorySeparatorChar) + 1), FileSize, FileMD5Sum);
				ResourceList.Add(resource);
			}
			lbStep1.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
			lbStep2.Visible = true;
			lbStep2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
			lbResourceDownloadProgress.Visible = true;
			lbResourcesUpdateProgress.Visible = true;
			pbResourceDownload.Visible = true;
			pbResourcesUpdate.Visible = true;
			ulong TotalProcessedSize = 0;
			lbResourceDownloadProgress.Text = string.Empty;
			lbResourcesUpdateProgress.Text = TotalProcessedSize.ToString("N0", System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + " bytes of total " + ResourceTotalSize.ToString("N0", System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + " bytes processed" + " (" + pbResourcesUpdate.Value + " %)";
			// The progress controls stay visible only when the list has at least one file.
			lbResourceDownloadProgress.Visible = lbResourcesUpdateProgress.Visible = pbResourceDownload.Visible = pbResourcesUpdate.Visible = (ResourceList.Count > 0);
			foreach (Resource resource in ResourceList)
			{
				if (updateCanceled)
				{
					return false;
				}
				bool load_file = true;
				lbResourceDownloadProgress.Text = "Processing file \"" + resource.name + "\" ...";
				pbResourceDownload.Value = 0;
				// Repaints the form now, because the whole update runs on the UI thread and would
				// otherwise show nothing until it returns.
				this.Update();
				string file_full_name = ResourcesDirSave + Path.DirectorySeparatorChar + resource.full_name;
				// A file already present with the listed MD5 is kept and not downloaded.
				if (File.Exists(file_full_name))
				{
					if (MD5Calc.Calculate(file_full_name) == resource.md5sum)
					{
						load_file = false;
					}
				}
				if (load_file)
				{
					// The temporary file goes in the target folder, so the final File.Move happens
					// within one directory tree.
					string tmpFileName = ResourcesDirSave + Path.DirectorySeparatorChar + Path.GetRandomFileName();
					int retry = 0;
					bool finish = false;
					// Up to three attempts are made. A failed download or an MD5 mismatch counts
					// as one attempt, while a save error ends the method at once.
					do
					{
						if (DownloadResourceFile(ResourcesURI, resource.full_name, tmpFileName))
						{
							if (MD5Calc.Calculate(tmpFileName) != resource.md5sum)
							{
								retry++;
							}
							else
							{
								// The old file is removed first because File.Move does not
								// overwrite. Errors while removing it are ignored here; they then
								// show up as the move's exception, which reports the saving error.
								if (File.Exists(file_full_name))
								{
									try
									{
										File.SetAttributes(file_full_name, FileAttributes.Normal);
									}
									catch { }
									try
									{
										File.Delete(file_full_name);
									}
									catch { }
								}
								try
								{
									// Creates each missing parent directory along the relative
									// name. For img\parts\a.png it ensures ResourcesDirSave\img
									// and then ResourcesDirSave\img\parts.
									string[] arr = resource.full_name.Split(new char[] { Path.DirectorySeparatorChar });
									StringBuilder full_dir = new StringBuilder(ResourcesDirSave);
									for (int i = 0; i < arr.Length - 1; i++)
									{
										full_dir.Append(Path.DirectorySeparatorChar + arr[i]);
										if (!Directory.Exists(full_dir.ToString()))
										{
											Directory.CreateDirectory(full_dir.ToString());
										}
									}
									File.Move(tmpFileName, file_full_name);
									finish = true;
								}
								catch
								{
									MessageBox.Show(Strings.resourceSavingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
									return false;
								}
							}
						}
						else //Can't download resource file
						{
							retry++;
						}
					} while (retry < 3 && (!finish));
					if (!finish)
					{
						MessageBox.Show(Strings.resourceDownloadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
						return false;
					}
				}
				pbResourceDownload.Value = pbResourceDownload.Maximum;
				TotalProcessedSize += resource.size;
				// The percentage is rounded up and capped at the bar's Maximum. For example, 1,500
				// of 4,000 bytes gives 37.5, shown as 38 %. The cap matters when the listed file
				// sizes add up to more than TotalSize.
				int rsTProgress = Convert.ToInt32(Math.Ceiling((double.Parse(TotalProcessedSize.ToString())) / (double.Parse(ResourceTotalSize.ToString())) * 100));
				pbResourcesUpdate.Value = (rsTProgress > pbResourcesUpdate.Maximum) ? pbResourcesUpdate.Maximum : rsTProgress;
				lbResourcesUpdateProgress.Text = TotalProcessedSize.ToString("N0", System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + " bytes of total " + ResourceTotalSize.ToString("N0", System.Globalization.CultureInfo.CurrentCulture.NumberFormat) + " bytes processed" + " (" + pbResourcesUpdate.Value + " %)";
				this.Update();
				// DoEvents lets a close request be handled between files, so a confirmed cancel is
				// seen at the top of the next pass.
				Application.DoEvents();
			}
			lbStep2.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
			return true;
		}

		/// <summary>
		/// Resolves both the folder and the combined path to absolute form, which removes ..
		/// segments, and accepts the path only if it lies strictly below the folder, ignoring case.
		/// With baseDir C:\Res, img\a.png resolves to C:\Res\img\a.png and passes; ..\x resolves to
		/// C:\x and fails; an empty name resolves to the folder itself and fails the length test.
		/// </summary>
		private static bool IsPathInsideFolder(string baseDir, string relativePath)
		{
			// The trailing separator stops a sibling such as C:\Res2 from matching the prefix
			// C:\Res.
			string root = Path.GetFullPath(baseDir + Path.DirectorySeparatorChar);
			string full = Path.GetFullPath(baseDir + Path.DirectorySeparatorChar + relativePath);
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase) && full.Length > root.Length;
		}

		/// <summary>
		/// Replaces the manufacturer's database with the server's backup in these steps: download
		/// and MD5-check the gzip archive; unpack it into TmpDir and check the backup's MD5; run
		/// the embedded restore script batch by batch; copy user settings from the old database;
		/// point the stored connection string at the new database and save it; drop the old
		/// database. Each step shows its own error and returns false, and the old database is
		/// dropped only after the new name has been saved.
		/// </summary>
		private bool UpdateDatabase(string ManufacturerIndex)
		{
			lbStep3.Visible = true;
			lbStep3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Bold, GraphicsUnit.Point, ((byte)(204)));
			// Fetches the same database XML as CheckDatabaseName, this time for the size and the
			// checksums.
			string checkResourcesURL = (UpdaterSettings.updateURL + UpdaterSettings.databaseXML).Replace("{0}", ManufacturerIndex);
			Stream pStream = null;
			try
			{
				pStream = StreamDownloader.Download(checkResourcesURL);
			}
			catch
			{
				MessageBox.Show(Strings.configurationFileLoadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (pStream == null)
			{
				MessageBox.Show(Strings.configurationFileLoadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			XmlDocument xmlDoc = new XmlDocument();
			try
			{
				xmlDoc.Load(pStream);
			}
			catch
			{
				pStream.Close();
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			pStream.Close();
			string DBURL;
			ulong DBSize;
			string DownloadMD5sum;
			string BackupMD5sum;
			try
			{
				DBURL = xmlDoc.SelectSingleNode("Databases/Database").Attributes["URI"].InnerText;
				DBSize = ulong.Parse(xmlDoc.SelectSingleNode("Databases/Database").Attributes["BackupSize"].InnerText);
				DownloadMD5sum = xmlDoc.SelectSingleNode("Databases/Database").Attributes["DownloadMD5sum"].InnerText;
				BackupMD5sum = xmlDoc.SelectSingleNode("Databases/Database").Attributes["BackupMD5Sum"].InnerText;
			}
			catch
			{
				MessageBox.Show(Strings.configurationFileParsingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			string tarFileRandomName = string.Empty;
			string archiveFileName = string.Empty;
			string backupFileName = string.Empty;
			try
			{
				// The archive gets a random name in TmpDir. The unpacked backup is named after the
				// URI's file name cut at its first dot, so ABC_v7.bak.gz gives TmpDir\ABC_v7.
				tarFileRandomName = Settings["TmpDir"].ToString() + Path.DirectorySeparatorChar + Path.GetRandomFileName();
				archiveFileName = Settings["TmpDir"].ToString() + Path.DirectorySeparatorChar + Path.GetFileName(DBURL);
				backupFileName = Path.GetFileNameWithoutExtension(DBURL);
				if (backupFileName.IndexOf('.') != -1)
				{
					backupFileName = backupFileName.Substring(0, backupFileName.IndexOf('.'));
				}
				backupFileName = Settings["TmpDir"].ToString() + Path.DirectorySeparatorChar + backupFileName;
			}
			catch
			{

			}
			lbDatabaseDownloadProgress.Visible = true;
			lbDatabaseDownloadProgress.Text = string.Empty;
			pbDatabaseUpdate.Visible = true;
			pbDatabaseUpdate.Value = 0;
			// A false result means either a failed download or a cancel; the else branch below
			// uses updateCanceled to tell them apart, so a cancel shows no error.
			bool result = DownloadDatabaseFile(DBURL, tarFileRandomName);
			if (result)
			{
				if (MD5Calc.Calculate(tarFileRandomName) != DownloadMD5sum)
				{
					MessageBox.Show(Strings.databaseArchiveDownloadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
					if (File.Exists(tarFileRandomName))
					{
						try
						{
							File.Delete(tarFileRandomName);
						}
						catch
						{

						}
					}
					return false;
				}
			}
			else
			{
				if (updateCanceled)
				{
					if (File.Exists(tarFileRandomName))
					{
						try
						{
							File.Delete(tarFileRandomName);
						}
						catch
						{

						}
					}
				}
				else
				{
					MessageBox.Show(Strings.databaseArchiveDownloadingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
				return false;
			}
			lbDatabaseDownloadProgress.Text = ("Unpacking database file...");
			pbDatabaseUpdate.Value = 0;
			try
			{
				// The GZipStream is created with leaveOpen true, so the outer using block still
				// owns and disposes the archive stream.
				using (FileStream dfs = new FileStream(tarFileRandomName, FileMode.Open))
				using (FileStream wfs = new FileStream(backupFileName, FileMode.Create, FileAccess.Write, FileShare.ReadWrite))
				using (GZipStream gs = new GZipStream(dfs, CompressionMode.Decompress, true))
				{
					long nRead = 0;
					byte[] block = new byte[4096];
					bool fNotEof = true;
					while (fNotEof)
					{
						// The cancel flag is checked before each 4 KB block. Breaking out leaves a
						// partial backup, which is deleted below.
						if (updateCanceled)
						{
							break;
						}
						int cbRead = gs.Read(block, 0, block.Length);
						nRead += cbRead;
						if (cbRead == 0)
							break;
						wfs.Write(block, 0, cbRead);
						// Progress is decompressed bytes over BackupSize, rounded up: 8,192 of
						// 20,000 bytes gives 40.96, shown as 41.
						pbDatabaseUpdate.Value = Convert.ToInt32(Math.Ceiling((((double.Parse(nRead.ToString())) / (double.Parse(DBSize.ToString())) * 100))));
						this.Update();
						Application.DoEvents();
					}
					gs.Close();
					wfs.Close();
					dfs.Close();
				}
			}
			catch
			{
				MessageBox.Show(Strings.databaseArchiveUnpackingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			if (updateCanceled)
			{
				if (File.Exists(tarFileRandomName))
				{
					try
					{
						File.Delete(tarFileRandomName);
					}
					catch
					{

					}
				}
				if (File.Exists(backupFileName))
				{
					try
					{
						File.Delete(backupFileName);
					}
					catch
					{

					}
				}
				return false;
			}
			pbDatabaseUpdate.Value = pbDatabaseUpdate.Maximum;
			// The unpacked backup is checked against its own checksum, which is separate from the
			// archive's.
			if (MD5Calc.Calculate(backupFileName) != BackupMD5sum)
			{
				MessageBox.Show(Strings.databaseArchiveUnpackingError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			try
			{
				File.Delete(tarFileRandomName);
			}
			catch { }
			ManufacturerInfo mitem = mh.Manufacturers.Items[((ManufacturerTag)lvMFG.CheckedItems[0].Tag).index];
			string connection_string = mitem.FullConnectionString;
			string client_type = DatabaseProvider.GetClientType(connection_string);
			connection_string = DatabaseProvider.RemoveProvider(connection_string);
			SqlConnectionStringBuilder sb = new SqlConnectionStringBuilder(connection_string);
			string DatabaseName = sb.InitialCatalog;
			string DatabaseTargetName = Path.GetFileNameWithoutExtension(DBURL);
			if (DatabaseTargetName.IndexOf('.') != -1)
			{
				DatabaseTargetName = DatabaseTargetName.Substring(0, DatabaseTargetName.IndexOf("."));
			}
			lbDatabaseDownloadProgress.Text = "Restoring database as \"" + DatabaseTargetName + "\"";
			pbDatabaseUpdate.Value = 0;
			this.Update();
			// Each embedded resource is decompressed and written as a hex literal for the script;
			// for example, bytes 01 AB become 0x01AB.
			string src_pointer = "0x" + BitConverter.ToString(GetResourceBytes(Resources.PointerAssistant)).Replace("-", "");
			string src_sender = "0x" + BitConverter.ToString(GetResourceBytes(Resources.SMTPSender)).Replace("-", "");
			// The restore script is formatted with seven arguments in this order: the two hex
			// literals, the new database name, the backup file path, the current database name,
			// and the stored user ID and password.
			string query = String.Format(GetResourceString(Resources.RestoreDatabase), src_pointer, src_sender, DatabaseTargetName, backupFileName, DatabaseName, sb.UserID, sb.Password);
			try
			{
				DatabaseProvider dp = new DatabaseProvider();
				// Connects to the same server with Windows integrated security instead of the
				// stored SQL credentials.
				dp.Initialize(client_type, String.Format(@"Integrated Security=SSPI;Persist Security Info=False;Data Source={0}", sb.DataSource));
				using (IDbConnection cn = dp.GetNewConnection())
				{
					IDbCommand cmd = dp.CreateCommand(null, cn);
					// The script is split at lines that start with GO, because GO separates
					// batches for client tools and is not a T-SQL statement. Each batch is sent on
					// its own, and empty pieces are dropped.
					string[] ct = query.Split(new string[] { "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < ct.Length; i++)
					{
						if (updateCanceled)
						{
							break;
						}
						string ctQuery = ct[i];
						cmd.CommandText = ctQuery;
						this.Update();
						Application.DoEvents();
						cmd.ExecuteNonQuery();
						// Progress uses the batch index before that batch is counted, so with four
						// batches the bar shows 0, 25, 50 and 75, and reaches 100 only when it is
						// set to Maximum after the loop.
						pbDatabaseUpdate.Value = Convert.ToInt32(Math.Ceiling((((double.Parse(i.ToString())) / (double.Parse(ct.Length.ToString())) * 100))));
						this.Update();
						Application.DoEvents();
					}
				}
			}
			catch
			{
				MessageBox.Show(Strings.databaseRestoringError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				if (File.Exists(backupFileName))
				{
					try
					{
						File.Delete(backupFileName);
					}
					catch { }
				}
				return false;
			}
			if (updateCanceled)
			{
				if (File.Exists(backupFileName))
				{
					try
					{
						File.Delete(backupFileName);
					}
					catch { }
				}
				return false;
			}
			pbDatabaseUpdate.Value = pbDatabaseUpdate.Maximum;
			try
			{
				File.Delete(backupFileName);
			}
			catch { }
			lbDatabaseDownloadProgress.Text = "Migrating user settings...";
			pbDatabaseUpdate.Value = 0;
			this.Update();
			// The settings script is formatted with the old database name as {0} and the new one
			// as {1}.
			query = String.Format(GetResourceString(Resources.CopySettings), DatabaseName, DatabaseTargetName);
			try
			{
				DatabaseProvider dp = new DatabaseProvider();
				dp.Initialize(client_type, String.Format(@"Integrated Security=SSPI;Persist Security Info=False;Data Source={0}", sb.DataSource));
				using (IDbConnection cn = dp.GetNewConnection())
				{
					IDbCommand cmd = dp.CreateCommand(null, cn);
					cmd.CommandText = query;
					cmd.ExecuteNonQuery();
					this.Update();
					Application.DoEvents();
				}
			}
			catch
			{
				MessageBox.Show(Strings.migratingUserSettingsError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			pbDatabaseUpdate.Value = pbDatabaseUpdate.Maximum;
			lbDatabaseDownloadProgress.Text = "Saving settings...";
			this.Update();
			// Replaces only the value of an Initial Catalog or Database key that equals the old
			// name, quoted or not, ignoring case. For example, Data Source=srv;Initial
			// Catalog=OldDb; becomes Data Source=srv;Initial Catalog=NewDb;. The lookbehind and
			// lookahead keep the key and the delimiters, and the evaluator returns the new name
			// literally, so a $ in it is not read as a group reference.
			mitem.FullConnectionString = Regex.Replace(mitem.FullConnectionString, @"(?<=(^|;)\s*(Initial Catalog|Database)\s*=\s*['""]?)" + Regex.Escape(DatabaseName) + @"(?=['""]?\s*(;|$))", m => DatabaseTargetName, RegexOptions.IgnoreCase);
			try
			{
				// Saved before the old database is dropped, so a save failure leaves the old
				// database in place.
				mh.SaveManufacturers();
			}
			catch (Exception)
			{
				MessageBox.Show(Strings.savingManufacturersError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			// The drop script is formatted with the old name only and, like the restore script,
			// runs in GO-separated batches.
			query = String.Format(GetResourceString(Resources.DropDatabase), DatabaseName);
			lbDatabaseDownloadProgress.Text = "Deleting old database...";
			try
			{
				DatabaseProvider dp = new DatabaseProvider();
				dp.Initialize(client_type, String.Format(@"Integrated Security=SSPI;Persist Security Info=False;Data Source={0}", sb.DataSource));
				using (IDbConnection cn = dp.GetNewConnection())
				{
					IDbCommand cmd = dp.CreateCommand(null, cn);
					string[] ct = query.Split(new string[] { "\r\nGO" }, StringSplitOptions.RemoveEmptyEntries);
					for (int i = 0; i < ct.Length; i++)
					{
						string ctQuery = ct[i];
						cmd.CommandText = ctQuery;
						cmd.ExecuteNonQuery();
						pbDatabaseUpdate.Value = Convert.ToInt32(Math.Ceiling((((double.Parse(i.ToString())) / (double.Parse(ct.Length.ToString())) * 100))));
						this.Update();
						Application.DoEvents();
					}
				}
			}
			catch
			{
				MessageBox.Show(Strings.deletingOldDatabaseError, Strings.appTitle, MessageBoxButtons.OK, MessageBoxIcon.Error);
				return false;
			}
			lbDatabaseDownloadProgress.Text = "All operations completed successfully.";
			this.Update();
			lbStep3.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(204)));
			return true;
		}

		/// <summary>
		/// Runs the update for the checked row; the manufacturer id from its tag fills the server
		/// URLs. CheckDatabaseName sets needUpdateDb, UpdateResources runs once that check
		/// succeeds, and UpdateDatabase runs only when needUpdateDb is true. The first false ends
		/// the chain.
		/// </summary>
		private bool StartUpdate()
		{
			string ManufacturerIndex = ((ManufacturerTag)lvMFG.CheckedItems[0].Tag).id;
			if (CheckDatabaseName(ManufacturerIndex))
			{
				if (UpdateResources(ManufacturerIndex))
				{
					if (needUpdateDb)
					{
						if (UpdateDatabase(ManufacturerIndex))
						{
							return true;
						}
						else
						{
							return false;
						}
					}
					else
					{
						return true;
					}
				}
				else
				{
					return false;
				}
			}
			else
			{
				return false;
			}
		}
		#endregion

		#region UI events
		/// <summary>
		/// Keeps at most one row checked. Unchecking the only checked row is refused by forcing
		/// NewValue back to Checked, and a disabled row can't be checked. Any other change first
		/// clears every row; the new value for e.Index is applied after this handler returns, so
		/// the clicked row ends up as the only checked one.
		/// </summary>
		private void lvMFG_ItemCheck(object sender, ItemCheckEventArgs e)
		{
			if (lvMFG.CheckedItems.Count == 1 && lvMFG.CheckedItems[0].Index == e.Index && e.CurrentValue == CheckState.Checked)
			{
				e.NewValue = CheckState.Checked;
				return;
			}
			if (lvMFG.Items[e.Index].Tag != null)
			{
				if (!((ManufacturerTag)lvMFG.Items[e.Index].Tag).enabled)
				{
					e.NewValue = CheckState.Unchecked;
					return;
				}
			}
			{
				// The handler is detached while clearing, so the unchecks made here don't re-enter
				// it.
				lvMFG.ItemCheck -= lvMFG_ItemCheck;
				foreach (ListViewItem li in lvMFG.Items)
				{
					if (li != null)
					{
						li.Checked = false;
					}
				}
				lvMFG.ItemCheck += lvMFG_ItemCheck;
			}
		}

		private void lvMFG_ItemChecked(object sender, ItemCheckedEventArgs e)
		{
			// Mono's ListView ignores ItemCheck's NewValue, so a disabled item is unchecked here.
			if (e.Item.Checked && e.Item.Tag != null && !((ManufacturerTag)e.Item.Tag).enabled)
			{
				e.Item.Checked = false;
			}
			// Refreshes the Next button, which is enabled on the selection page only while a row
			// is checked.
			UpdateTabs();
		}

		/// <summary>
		/// Moves the wizard forward. From the intro it loads the manufacturer list. From the
		/// selection page it runs the whole update synchronously, with Back and Next disabled, and
		/// reports success, cancel or failure on the finish page. From the finish page it closes
		/// the form.
		/// </summary>
		private void btNext_Click(object sender, EventArgs e)
		{
			if (tcWizard.SelectedTab == tpIntro)
			{
				Cursor.Current = Cursors.WaitCursor;
				LoadManufacturers();
				Cursor.Current = Cursors.Default;
				this.tcWizard.SelectedTab = this.tpSelectManufacturer;
			}
			else if (tcWizard.SelectedTab == tpSelectManufacturer)
			{
				this.tcWizard.SelectedTab = this.tpUpdateProgress;
				btBack.Enabled = false;
				btNext.Enabled = false;
				updateInProgress = true;
				// Cleared before each run, so a cancel from an earlier run doesn't stop this one
				// at once.
				updateCanceled = false;
				updateResult = StartUpdate();
				updateInProgress = false;
				// Success comes first, so a run that fails after a confirmed cancel shows the
				// cancel text and not the failure text.
				if (updateResult == true)
				{
					lbUpdateStatus.Text = "Update was successfully applied.";
				}
				else if (updateCanceled == true)
				{
					lbUpdateStatus.Text = "Update process was canceled by user.";
				}
				else
				{
					lbUpdateStatus.Text = "Failed to update application. Please run update utility again.";
				}
				btBack.Enabled = true;
				btNext.Enabled = true;
				this.tcWizard.SelectedTab = this.tpFinish;
			}
			else if (tcWizard.SelectedTab == tpFinish)
			{
				this.Close();
				return;
			}
			UpdateTabs();
		}

		/// <summary>
		/// Back from the selection page goes to the intro. The second test is a separate if, but
		/// after the first branch the page is the intro, so the second branch does not run.
		/// </summary>
		private void btBack_Click(object sender, EventArgs e)
		{
			if (tcWizard.SelectedTab == tpSelectManufacturer)
			{
				this.tcWizard.SelectedTab = this.tpIntro;
				btNext.Enabled = true;
			}
			if (tcWizard.SelectedTab == tpUpdateProgress)
			{
				this.tcWizard.SelectedTab = this.tpSelectManufacturer;
			}
			UpdateTabs();
		}

		/// <summary>
		/// Sets the Next caption to Finish on the last page, enables Next on the selection page
		/// only while a row is checked, and disables Back on the intro and finish pages.
		/// </summary>
		private void UpdateTabs()
		{
			if (tcWizard.SelectedTab == tpFinish)
			{
				btNext.Text = "Finish";
			}
			else
			{
				btNext.Text = "Next >>";
			}
			if (tcWizard.SelectedTab == tpSelectManufacturer)
			{
				btNext.Enabled = (lvMFG.CheckedItems.Count > 0);
			}
			btBack.Enabled = ((tcWizard.SelectedTab != tpIntro) && (tcWizard.SelectedTab != tpFinish));
		}
		#endregion

		#region Download Resource File
		/// <summary>
		/// Sets downloadResult to false only when the download ended with an error and was not
		/// cancelled; otherwise it is true. The bar jumps to full either way.
		/// </summary>
		private void DownloadResourceFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error != null && !e.Cancelled)
			{
				downloadResult = false;
			}
			else
			{
				downloadResult = true;
			}
			pbResourceDownload.Value = pbResourceDownload.Maximum;
		}

		private void DownloadResourceFileProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
		{
			pbResourceDownload.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Downloads one resource to Name and waits for it by pumping messages until the WebClient
		/// is no longer busy, so progress events can update the bar in the meantime. The resource
		/// name is escaped as one data string and appended to the base URI, so img\a.png is
		/// requested as img%5Ca.png. Returns downloadResult as set by the completion handler, or
		/// false when a WebException is raised while starting.
		/// </summary>
		private bool DownloadResourceFile(string URL, string ResourceName, string Name)
		{
			WebClient client = new WebClient();
			client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.DownloadResourceFileProgressChanged);
			client.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadResourceFileCompleted);
			pbResourceDownload.Value = 0;
			lbResourceDownloadProgress.Text = "Downloading file \"" + ResourceName.Substring(ResourceName.LastIndexOf(Path.DirectorySeparatorChar) + 1) + "\" ...";
			downloadResult = true;
			try
			{
				client.DownloadFileAsync(new Uri(URL + Uri.EscapeDataString(ResourceName)), Name);
				while (client.IsBusy)
				{
					Application.DoEvents();
				}
			}
			catch (WebException)
			{
				downloadResult = false;
			}
			client.DownloadProgressChanged -= DownloadResourceFileProgressChanged;
			client.DownloadFileCompleted -= DownloadResourceFileCompleted;
			client.Dispose();
			return downloadResult;
		}
		#endregion

		#region Download Database File
		/// <summary>
		/// Unlike the resource handler, this one counts any error or any cancel as a failed
		/// download.
		/// </summary>
		private void DownloadDatabaseFileCompleted(object sender, AsyncCompletedEventArgs e)
		{
			if (e.Error != null || e.Cancelled)
			{
				downloadResult = false;
			}
			else
			{
				downloadResult = true;
			}
			pbDatabaseUpdate.Value = pbDatabaseUpdate.Maximum;
		}

		private void DownloadDatabaseFileProgressChanged(object sender, System.Net.DownloadProgressChangedEventArgs e)
		{
			pbDatabaseUpdate.Value = e.ProgressPercentage;
		}

		/// <summary>
		/// Waits in the same message-pumping loop as DownloadResourceFile, but also polls
		/// updateCanceled on each pass and asks the client to cancel. A cancel or any exception
		/// makes it return false.
		/// </summary>
		private bool DownloadDatabaseFile(string URL, string Name)
		{
			WebClient client = new WebClient();
			client.DownloadProgressChanged += new DownloadProgressChangedEventHandler(this.DownloadDatabaseFileProgressChanged);
			client.DownloadFileCompleted += new AsyncCompletedEventHandler(this.DownloadDatabaseFileCompleted);
			lbDatabaseDownloadProgress.Text = "Downloading database backup archive...";
			pbDatabaseUpdate.Value = 0;
			downloadResult = true;
			try
			{
				client.DownloadFileAsync(new Uri(URL), Name);
				while (client.IsBusy)
				{
					if (updateCanceled)
					{
						client.CancelAsync();
						downloadResult = false;
					}
					Application.DoEvents();
				}
			}
			catch
			{
				downloadResult = false;
			}
			client.DownloadProgressChanged -= DownloadDatabaseFileProgressChanged;
			client.DownloadFileCompleted -= DownloadDatabaseFileCompleted;
			client.Dispose();
			return downloadResult;
		}
		#endregion

		/// <summary>
		/// While an update runs and hasn't been cancelled, the close is always blocked. Yes only
		/// sets updateCanceled, so the running step stops at its next check and the finish page
		/// shows the cancel text; a later close request is no longer intercepted.
		/// </summary>
		private void Main_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (updateInProgress && (!updateCanceled))
			{
				if (MessageBox.Show("Are you sure you want to cancel update process?", Strings.appTitle, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
				{
					updateCanceled = true;
					e.Cancel = true;
				}
				else
				{
					e.Cancel = true;
				}
			}
		}
	}
}
