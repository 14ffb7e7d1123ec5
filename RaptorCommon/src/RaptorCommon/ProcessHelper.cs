/*
 * Checks by process name whether the tray app or the server is running on this machine, and opens
 * the local web UI in the default handler for http URLs.
 */
using System.Diagnostics;
using RestSharp;

namespace RaptorCommon
{
    public class ProcessHelper
    {
        /// <summary>
        /// Determines if the Weblink Taskbar app is running.
        /// </summary>
        /// <returns></returns>
        public static bool IsTaskTrayProcessRunning()
        {
            return IsProcessRunning("WeblinkTaskTrayApp");
        }

        public static bool IsServerProcessRunning()
        {
            return IsProcessRunning("WebLinkPCServer");
        }

        public static bool IsProcessRunning(string process_name)
        {
            bool is_running = false;
            // The name is matched without the ".exe" extension, and the check covers processes of
            // any user on the local machine.
            Process[] processes = Process.GetProcessesByName(process_name);

            if (processes.Length != 0)
                is_running = true;

            return is_running;
        }

        public static bool LaunchServer()
        {
            return false;
        }

        public static bool LaunchTaskTray()
        {
            return false;
        }

        public static void LaunchUI(string ServerPort)
        {
            Process.Start($"http://localhost:{ServerPort}");
        }
    }
}
