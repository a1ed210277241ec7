/*
 * Small helpers. One opens a link with the shell, one checks a WebSocket handshake's Origin, and
 * two read or switch run-at-logon through a value named BTEAdapter under the current user's Run
 * registry key.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Microsoft.Win32;
using Daldaza.WebSocket;

namespace BTEAdapter
{
    static class Util
    {
        const string RUN_KEY = "Software\\Microsoft\\Windows\\CurrentVersion\\Run";
        const string APP_NAME = "BTEAdapter";

        public static void OpenLink(string url)
        {
            try
            {
                // Process.Start hands a URL to the shell's default handler; any failure is
                // ignored.
                Process.Start(url);
            }
            catch { }
        }

        // Browsers send the page's Origin; only pages of this machine, or clients that are no browser, are served.
        public static bool IsPageOfThisMachine(WebSocketHeader header)
        {
            string origin;
            Uri uri;
            return !header.Headers.TryGetValue("Origin", out origin)
                || (Uri.TryCreate(origin, UriKind.Absolute, out uri) && uri.IsLoopback);
        }

        public static bool IsStartupEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RUN_KEY))
            {
                // OpenSubKey gives null when the Run key does not exist, which reads as disabled.
                return key != null && key.GetValue(APP_NAME) != null;
            }
        }

        public static void EnableStartup(bool enable)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
            {
                if (enable)
                {
                    // The path is quoted so that a path with spaces is read as one program.
                    key.SetValue(APP_NAME, "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // false: no exception when the value is already absent.
                    key.DeleteValue(APP_NAME, false);
                }
            }
        }
    }
}
