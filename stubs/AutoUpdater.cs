// Stand-in for the AutoUpdater.NET library (package Autoupdater.NET.Official), which the package
// registry here does not serve. Only the members BTEAdapter calls: it downloads the update
// description (<item><version/><url/></item>) and, when a newer version is offered, asks the user.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using System.Xml;

namespace AutoUpdaterDotNET
{
    public static class AutoUpdater
    {
        /// <summary>
        /// In this stub the value is stored but never read, unlike the library, which uses it for
        /// the language of its update dialog.
        /// </summary>
        public static CultureInfo CurrentCulture { get; set; }

        public static void Start(string url)
        {
            Assembly program = Assembly.GetEntryAssembly();
            Thread thread = new Thread(() => Check(url, program));
            thread.IsBackground = true;
            thread.Start();
        }

        static void Check(string url, Assembly program)
        {
            string newUrl;
            Version newVersion;
            try
            {
                XmlDocument doc = new XmlDocument();
                using (WebClient web = new WebClient())
                {
                    doc.LoadXml(web.DownloadString(url));
                }
                newVersion = new Version(doc.SelectSingleNode("item/version").InnerText.Trim());
                newUrl = doc.SelectSingleNode("item/url").InnerText.Trim();
            }
            catch
            {
                return;
            }

            Version current = program.GetName().Version;
            if (newVersion <= current)
            {
                return;
            }
            // In this stub a plain Yes/No message box stands in for the library's own update form.
            DialogResult answer = MessageBox.Show(
                "Đã có phiên bản mới " + newVersion + " (bạn đang dùng phiên bản " + current + ").\nBạn có muốn cập nhật không?",
                "Cập nhật", MessageBoxButtons.YesNo, MessageBoxIcon.Information);
            if (answer == DialogResult.Yes)
            {
                try
                {
                    // The stub only opens the offered URL with the shell, while the library
                    // downloads the update itself.
                    Process.Start(newUrl);
                }
                catch { }
            }
        }
    }
}
