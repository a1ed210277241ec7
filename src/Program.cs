/*
 * Runs a tray application that serves local WebSocket protocols. It exits at once if another
 * instance answers on the fixed port. Otherwise it builds the tray icon and menu, starts the
 * server with the open-file protocol as default plus a scan protocol, starts the update check, and
 * runs a message loop with no main form. The open-file protocol's Started and Stopped events
 * enable and disable the finish and cancel items, which pass the user's choice back through
 * UserAction. When Exit ends the loop, the server is stopped and the icon hidden.
 */
using System;
using System.Windows.Forms;
using System.Reflection;
using Daldaza.WebSocket;
using System.IO;
using Microsoft.Win32;
using System.Globalization;

namespace BTEAdapter
{
    static class Program
    {
        /// <summary>
        /// The server and the instance check share this address and port, so both change together.
        /// </summary>
        const string LOCAL_IP = "127.0.0.1";
        const int PORT_NUMBER = 58201;

        const string _upgradePath = "https://updates.company.example/download/bte1.1/v{0}/nextver.xml";
        static WSServer server;
        static OpenFileProtocol prtOpenFile;
        static MenuItem itemFinish;
        static MenuItem itemCancel;
        static FormAbout fa;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // server
            if (IsServerRunning())
            {
                Console.WriteLine("Another instance off BTE is ready started.");
                return;
            }

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            //init UI 
            NotifyIcon ni = new NotifyIcon();
            ni.Icon = BTEAdapter.Properties.Resources.bteicon;
            ContextMenu cms = InitContextMenu();
            ni.ContextMenu = cms;
            ni.Visible = true;

            // temp folder
            string folderPath = Path.Combine(Environment.GetEnvironmentVariable("TEMP"), "Example JSC\\files");

            server = new WSServer(LOCAL_IP, PORT_NUMBER);
            prtOpenFile = new OpenFileProtocol();
            prtOpenFile.TempFolderPath = folderPath;
            prtOpenFile.ErrorReadFile += new EventHandler(prtOpenFile_ErrorReadFile);
            prtOpenFile.Started += new EventHandler(prtOpenFile_Started);
            prtOpenFile.Stopped += new EventHandler(prtOpenFile_Stopped);

            // Created before the server starts so the first upload has a folder; an existing
            // folder is left as is.
            Directory.CreateDirectory(prtOpenFile.TempFolderPath);
            // One instance serves as default and as openfile, so Running and UserAction always
            // refer to the same session state.
            server.DefaultProtocol = prtOpenFile;
            server.Protocols["openfile"] = prtOpenFile;
            ScanProtocol prtScan = new ScanProtocol();
            prtScan.TempFolderPath = folderPath;
            server.Protocols["scan"] = prtScan;
            Console.WriteLine("WS server starting");
            server.Start();
            Console.WriteLine("WS server started");
            Console.WriteLine("autoupdate process starting");
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            // The assembly version fills {0} in the update URL template, for example 1.2.0.0.
            string url = getUpdateUrl(version);
            AutoUpdaterDotNET.AutoUpdater.CurrentCulture = new CultureInfo("vi");
            AutoUpdaterDotNET.AutoUpdater.Start(url);
            Console.WriteLine("autoupdate process started");
            Console.WriteLine("UI process starting");

            // No form is passed, so the loop runs until Application.Exit, which the Exit item
            // calls.
            Application.Run();

            Console.WriteLine("WS server stopping");
            server.Stop();
            Console.WriteLine("WS server stopped");
            ni.Visible = false;

            Console.WriteLine("EXIT");
        }

        static void prtOpenFile_Stopped(object sender, EventArgs e)
        {
            // Stopped is raised at the end of Perform, so these items work only during an editing
            // session.
            itemCancel.Enabled = false;
            itemFinish.Enabled = false;
        }

        static void prtOpenFile_Started(object sender, EventArgs e)
        {
            itemCancel.Enabled = true;
            itemFinish.Enabled = true;
        }

        static string getUpdateUrl(string version)
        {
            return string.Format(_upgradePath, version);
        }

        static void prtOpenFile_ErrorReadFile(object sender, EventArgs e)
        {
            MessageBox.Show("Tệp tin đang được mở trong một ứng dụng khác. \nVui lòng tắt ứng trước!", "Lỗi",
                MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
        }

        /// <summary>
        /// Finish and cancel start disabled and are kept in fields for the protocol events to
        /// toggle; the startup check mark is read from Util when the menu is built.
        /// </summary>
        static ContextMenu InitContextMenu()
        {
            ContextMenu cms = new ContextMenu();

            itemFinish = new MenuItem();
            itemFinish.Enabled = false;
            itemFinish.Text = "&Kết thúc sửa tệp tin";
            itemFinish.Click += new EventHandler(itemFinish_Click);
            cms.MenuItems.Add(itemFinish);

            itemCancel = new MenuItem();
            itemCancel.Enabled = false;
            itemCancel.Text = "&Hủy sửa tệp tin";
            itemCancel.Click += new EventHandler(itemCancel_Click);
            cms.MenuItems.Add(itemCancel);

            cms.MenuItems.Add("-");

            MenuItem itemAbout = new MenuItem();
            itemAbout.Text = "&Giới thiệu";
            itemAbout.Click += new EventHandler(itemAbout_Click);
            cms.MenuItems.Add(itemAbout);

            MenuItem mniStartup = new MenuItem();
            mniStartup.Text = "Khởi động cùng &Windows";
            mniStartup.Checked = Util.IsStartupEnabled();
            mniStartup.Click += new EventHandler(mniStartup_Click);
            mniStartup.RadioCheck = false;
            cms.MenuItems.Add(mniStartup);

            cms.MenuItems.Add("-");

            MenuItem itemExit = new MenuItem();
            itemExit.Text = "&Thoát";
            itemExit.Click += new EventHandler(itemExit_Click);
            cms.MenuItems.Add(itemExit);

            return cms;
        }

        static void itemFinish_Click(object sender, EventArgs e)
        {
            if (prtOpenFile != null && prtOpenFile.Running)
            {
                // Only sets a flag; the editing loop picks it up on its next pass and sends Closed
                // to the client.
                prtOpenFile.UserAction = UserAction.Done;
            }
        }

        static void itemCancel_Click(object sender, EventArgs e)
        {
            if (prtOpenFile != null && prtOpenFile.Running)
            {
                // Taken up on the next pass, which ends the session without killing the editor.
                prtOpenFile.UserAction = UserAction.Stop;
            }
        }

        static void itemAbout_Click(object sender, EventArgs e)
        {
            // Keeps one about window at a time; the field is cleared on close, so the next click
            // creates a new window.
            if (fa == null)
            {
                fa = new FormAbout();
                fa.FormClosed += new FormClosedEventHandler(fa_FormClosed);
                fa.Show();
            }
            fa.BringToFront();
        }

        static void fa_FormClosed(object sender, FormClosedEventArgs e)
        {
            fa = null;
        }

        static bool IsServerRunning()
        {
            // Another instance counts as running only if a connection succeeds and data arrives;
            // any failure means none, and the client is closed in both cases.
            WSClient cli = new WSClient(LOCAL_IP, PORT_NUMBER);
            try
            {
                cli.Connect();
                cli.ReceiveData();
                return true;
            }
            catch
            {
                return false;
            }
            finally
            {
                cli.Close();
            }
        }

        static void mniStartup_Click(object sender, EventArgs e)
        {
            MenuItem item = (MenuItem)sender;
            // Flips the check mark and the startup setting together, so the menu reflects the last
            // choice made here.
            if (item.Checked)
            {
                item.Checked = false;
                Util.EnableStartup(false);
            }
            else
            {
                item.Checked = true;
                Util.EnableStartup(true);
            }
        }

        static void itemExit_Click(object sender, EventArgs e)
        {
            server.Stop();
            Application.Exit();
        }
    }
}
