/*
 * Manages Windows shortcuts for the product: it resolves the web server folder, adds or removes a
 * startup shortcut for the tray app in the all-users Startup folder, and rewrites existing .url
 * shortcuts so they point at localhost on a given port. Paths are built from ConfigManager's
 * product file path, unless the current directory shows a run from system32 or from a source tree.
 * AddTaskTrayShortcut and RemoveTaskTrayShortcut catch and log every exception, and
 * UpdateWebShortcuts logs each file it fails to write.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using RaptorCommon;
using log4net;

namespace RaptorService
{
	class ShortcutHelper
	{
		static readonly ILog _logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Windows starts services with the system32 folder as current directory; when the path
		/// contains that text (case-sensitive), the installed WebServer folder is returned instead.
		/// </summary>
		public static string GetServerPath()
		{
			var curentDirectory = System.IO.Directory.GetCurrentDirectory();

			//Check if webserver is started as windows service instead of system service
			if (curentDirectory.Contains("system32"))
			{
				curentDirectory = Path.Combine(ConfigManager.GetProductFilePath(), "WebServer");
			}

			return curentDirectory;
		}

		/// <summary>
		/// Defaults to the installed WebServer folder. When the current directory contains the
		/// marker name, the path is rebuilt from its segments up to the first segment equal to that
		/// name, then TaskTrayApp, bin and the current directory's last segment are appended, so a
		/// build folder such as Debug carries over.
		/// </summary>
		private static String GetTaskTrayAppPath()
		{
			string exePath = Path.Combine(ConfigManager.GetProductFilePath(), "WebServer");
			var curentDirectory = System.IO.Directory.GetCurrentDirectory();

			if (curentDirectory.Contains("Contoso"))
			{
				var dirs = curentDirectory.Split(Path.DirectorySeparatorChar);
				exePath = "";
				foreach (var dir in dirs)
				{
					// The first segment gets a backslash because Path.Combine of a bare drive like
					// C: and a folder yields the drive-relative C:src.
					if (exePath.Length == 0)
						exePath = dir + "\\";
					else
						exePath = Path.Combine(exePath, dir);

					if (dir == "Contoso")
						break;
				}

				exePath = Path.Combine(exePath, "TaskTrayApp", "bin", dirs[dirs.Length - 1]);
			}

			return Path.Combine(exePath, "WeblinkTaskTrayApp.exe");
		}

		private static String GetTaskTrayShortcutPath()
		{
			//Get path to ALL USERS start up folder
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), "Programs", "Startup");
		}

		private static String GetTaskTrayShortcutName() { return "WeblinkTaskTrayApp.lnk"; }

		//Add Weblink TaskTray app to Windows startup folder
		public static void AddTaskTrayShortcut()
		{
			// Returns early when the .lnk already exists, so an existing shortcut is left as it
			// is, whatever its target.
			try
			{
				string trayAppExePath = GetTaskTrayAppPath();
				string folder = GetTaskTrayShortcutPath();
				string shortcutpath = Path.Combine(folder, GetTaskTrayShortcutName());

				if (File.Exists(shortcutpath))
					return;

				if (!Directory.Exists(folder))
					Directory.CreateDirectory(folder);

				// The .lnk is written through the Windows Script Host COM object; icon and target
				// both point at the tray app executable.
				IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
				IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutpath);
				shortcut.Description = "WebLinkPC TaskTrayApp";
				shortcut.IconLocation = trayAppExePath;
				shortcut.TargetPath = trayAppExePath;
				shortcut.Save();
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to create Task Tray shortct in Startup folder.", ex);
			}
		}

		public static void RemoveTaskTrayShortcut()
		{
			try
			{
				string folder = GetTaskTrayShortcutPath();
				string shortcutName = GetTaskTrayShortcutName();
				string shortcutpath = Path.Combine(folder, shortcutName);

				// Deleting only when the file exists makes a repeat call do nothing.
				if (File.Exists(shortcutpath))
				{
					File.Delete(shortcutpath);
				}
			}
			catch (Exception ex)
			{
				_logger.Error("Failed to remove Task Tray Shortcut from Startup folder.", ex);
			}
		}

		/// <summary>
		/// Only shortcuts that already exist are rewritten and none are created; each of the three
		/// locations is tried on its own, so one failure does not stop the others.
		/// </summary>
		public static void UpdateWebShortcuts(string PortNumber)
		{
			string ShortcutName = "WebLinkPC.url";
			string[] ShortcutPaths = new string[] {
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop), ShortcutName),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory), ShortcutName),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu), ConfigManager.GetCompanyShort(), ConfigManager.GetProductName(), ShortcutName)};

			//Use separate thread due to dealing with IUnknown file
			Thread thread = new Thread(() =>
			{
				string icoPath = Path.Combine(ConfigManager.GetProductFilePath(), "WebServer", "weblinkpc_icon_white_background_48_t8c_icon.ico");
				string Contents = string.Format("[InternetShortcut]\r\nIDList=\r\nURL=http://localhost:{0}/\r\nIconIndex=0\r\nIconFile={1}",PortNumber,  icoPath);
				foreach (string ShortcutPath in ShortcutPaths)
				{
					try
					{ 
						if(File.Exists(ShortcutPath))
						File.WriteAllText(ShortcutPath, Contents);
					}
					catch (Exception ex)
					{
						_logger.Error($"Unable to update shortcut: {ShortcutPath}");
						_logger.Error(ex.Message);
					}
				}
			});

			// The worker runs in a single-threaded apartment and gets ten seconds; if it has not
			// finished by then it is aborted, and the caller returns either way.
			thread.SetApartmentState(ApartmentState.STA);
			thread.Start();
			if (!thread.Join(TimeSpan.FromSeconds(10)))
				thread.Abort();
		}
	}
}
