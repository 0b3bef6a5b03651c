/*
 * Registers a fixed application path as a login item by running osascript with an AppleScript
 * command for System Events, and blocks until that process exits.
 */
using System.Diagnostics;

namespace DorteNo.Utils
{
    public static class AppConfig
    {
        public static void RunAutoStartScript()
        {
            // Doubled braces format to literal braces, forming the AppleScript property record,
            // and {0} receives the application path.
            var autoScriptArgs = string.Format("-e 'tell application \"System Events\" to make login item at end with properties {{path:\"{0}\", hidden:false}}'", "/Applications/GPS Log Book Sync.app");
            var procStartInfo = new ProcessStartInfo()
            {
                FileName = "/usr/bin/osascript",
                Arguments = autoScriptArgs,
                CreateNoWindow = false,
                UseShellExecute = false,
                ErrorDialog = true, // True to display an error dialog to the user
                WindowStyle = ProcessWindowStyle.Normal,
                RedirectStandardError = true,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };

            using (var proc = Process.Start(procStartInfo))
            {
                proc.WaitForExit();
            }
        }
    }
}
