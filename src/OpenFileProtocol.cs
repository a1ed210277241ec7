/*
 * Runs one file-editing session over a WebSocket connection. The client sends a bit mask of the
 * events it wants and a file name, then the file's bytes. The bytes are saved to a temporary file,
 * which is started as a process. While that process runs, a FileWatcher polls the file and each
 * watched Opened, Changed or Closed event is sent to the client. The client then sends requests to
 * fetch the contents, quit the editor or end the session. Tray choices reach the loop through
 * UserAction and ForceClose. At the end the editor is killed unless told otherwise, the file is
 * deleted and Stopped is raised.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using BTEAdapter.FileWatchers;
using Daldaza.WebSocket;
using System.Diagnostics;
using System.Drawing;

namespace BTEAdapter
{
    class OpenFileProtocol : IProtocol
    {
        public event EventHandler Started;
        public event EventHandler Stopped;
        public event EventHandler ErrorReadFile;
        const string RES_ACCEPT = "A";
        const string RES_IGNORE = "I";
        const string OS_OPENED = "O";
        const string OS_FAILED = "F";
        const string RQ_NONE = "N";
        const string RQ_GETDATA = "G";
        const string RQ_CLOSE_CONN = "C";
        const string RQ_QUIT_APP = "Q";

        /// <summary>
        /// True only while Perform runs; the tray menu reads it through Running before setting
        /// UserAction.
        /// </summary>
        bool _running;

        public string TempFolderPath { get; set; }
        public bool ForceClose { get; set; }
        public UserAction UserAction { get; set; }

        public bool Running
        {
            get { return _running; }
        }

        /// <summary>
        /// Refused extensions, in lower case without the dot, to match what SecurityCheckFileName
        /// compares.
        /// </summary>
        string[] preventExts = new string[]{
            "exe" ,
            "com" ,
            "dll" ,
            "gadget" ,
            "jar" ,
            "bin" ,
            "run" ,
            "js" ,
            "vb" ,
            "vbe" ,
            "app" ,
            "appx" ,
            "cmd" ,
            "inf" ,
            "msc" ,
            "ins" ,
            "inx" ,
            "isu" ,
            "job" ,
            "jse" ,
            "lnk" ,
            "ssh" ,
            "ksh" ,
            "ps" ,
            "ps1" ,
            "bat" ,
            "command" ,
            "cpl" ,
            "csh" ,
            "msi" ,
            "rpm"
            ,"deb"
            ,"pif"
            ,"scr"
            ,"hta"
            ,"vbs"
            ,"ws"
            ,"wsf"
            ,"wsc"
            ,"wsh"
            ,"sct"
            ,"shb"
            ,"shs"
            ,"reg"
            ,"msp"
            ,"mst"
            ,"chm"
            ,"url"
            ,"scf"
            ,"application"
            ,"appref-ms"
            ,"psm1"
            ,"ps1xml"
            ,"psc1"
        };

        public bool SecurityCheck(WebSocketHeader header)
        {
            return Util.IsPageOfThisMachine(header);
        }

        static string getExt(string fn)
        {
            // Takes the text after the last dot, so a.tar.gz gives gz, and a name with no dot
            // gives an empty string that matches no entry.
            int i = fn.LastIndexOf(".");
            if (i == -1)
            {
                return string.Empty;
            }
            return fn.Substring(i + 1);
        }

        public bool SecurityCheckFileName(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return false;
            }

            // Trailing dots and spaces are trimmed first, so run.bat. is still read as bat;
            // lower-casing lets BAT match too.
            string ext = getExt(path.TrimEnd('.', ' ')).ToLower();
            foreach (string e in preventExts)
            {
                if (ext.Equals(e))
                {
                    return false;
                }
            }

            return true;
        }

        public void Perform(WSServer server, WebSocketHeader header)
        {
            _running = true;

            byte ft;
            byte[] pr;

            bool skipKill = false;

            string filePath = null;
            Process process = null;

            server.ReceiveTimeout = 5000;

            // request
            server.ReceiveBinary(out pr, out ft);
            // The first byte of the first binary frame is the EventCode mask the client wants
            // reported; the next text frame is the file name.
            EventCode wf = (EventCode)pr[0];
            string fileName = server.ReceiveString();

            //security check
            if (!SecurityCheckFileName(fileName))
            {
                // A refused name creates no file or process, so only Stopped follows.
                server.Send(RES_IGNORE);
            }
            else
            {
                // The upload is saved under the final name component of the sent name, prefixed
                // with the current tick count, so folder parts in the sent name are dropped.
                server.Send(RES_ACCEPT);

                // download file
                filePath = Path.Combine(TempFolderPath, DateTime.Now.Ticks + "_" + Path.GetFileName(fileName));
                using (FileStream s = File.Open(filePath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    // The next binary frame is written into the file, which stays exclusively held
                    // until the upload is complete.
                    server.ReceiveBinary(s, out ft);
                    s.Close();
                }

                process = new Process();
                process.StartInfo = new ProcessStartInfo(filePath);

                // The loop sets skipKill when the user cancels or forces the end, which leaves the
                // editor running.
                EditFile(server, wf, filePath, process, ref skipKill);
            }

            // Also reached after a failed start, where HasExited throws and the error is ignored.
            if (process != null && !skipKill)
            {
                try
                {
                    if (!process.HasExited)
                    {
                        Console.WriteLine("Killing editor process.");
                        process.Kill();
                        process.WaitForExit();
                    }
                }
                catch { }
            }
            // Deletion errors are ignored, and the file then stays in the temp folder.
            if (filePath != null)
            {
                //delete file
                try
                {
                    File.Delete(filePath);
                }
                catch { }
            }

            _running = false;

            if (Stopped != null)
            {
                Stopped(this, new EventArgs());
            }
        }

        /// <summary>
        /// Starts the editor and tells the client whether the file opened. It then loops, polling
        /// the file and the tray actions, until a request handler, a tray action or a dropped
        /// connection ends the session.
        /// </summary>
        void EditFile(WSServer server, EventCode wf, string filePath, Process process, ref bool skipKill)
        {
            // khoi dong editor
            bool editorStarted;
            try
            {
                Console.WriteLine("Openning editor.");
                // Start returns false when no new process was started; the exit-based checks below
                // then never pass, so Closed is never reported to the client.
                editorStarted = process.Start();
            }
            catch
            {
                Console.WriteLine("Error: Cannot open editor.");
                server.Send(OS_FAILED);
                return;
            }

            if (Started != null)
            {
                Started(this, new EventArgs());
            }

            try
            {
                Console.WriteLine("Waiting for input Idle.");
                // Throws for processes without a graphical interface, so the wait is only a best
                // effort.
                process.WaitForInputIdle();
            }
            catch { }

            try
            {
                // When the main window title is Windows, waits in 300 ms steps until the main
                // module changes or the process exits; any error ends the wait.
                if (process.MainWindowTitle == "Windows")
                {
                    string currentName = process.MainModule.FileName;
                    while (true)
                    {
                        if (currentName != process.MainModule.FileName)
                        {
                            break;
                        }
                        Thread.Sleep(300);
                        if (process.HasExited)
                        {
                            break;
                        }
                    }
                }
            }
            catch
            { }

            Thread.Sleep(300);

            // Created only now, so its write-time baseline comes after the upload and the editor
            // start.
            FileWatcher fw = new FileWatcher(filePath);
            fw.WatchingEvent = EventCode.Opened
                | EventCode.Changed
                | EventCode.Closed;

            // Open fails only when the file is unlocked and the started editor has already exited;
            // a running editor or a held file lets the session continue.
            if (!fw.IsFileOpening() && editorStarted && process.HasExited)
            {
                Console.WriteLine("Error: File not opened.");
                server.Send(OS_FAILED);
                return;
            }

            Console.WriteLine("Editor openned.");
            // trả kết quả
            server.Send(OS_OPENED);

            // process event loop
            bool stop = false;
            do
            {
                //draw window
                try
                {
                    drawWindow(process.MainWindowHandle);
                }
                catch { }

                EventCode code = fw.CheckState();
                if (!server.IsConnected())
                {
                    break;
                }
                switch (code)
                {
                    case EventCode.Opened:
                        if ((wf & EventCode.Opened) == EventCode.Opened)
                        {
                            Console.WriteLine("File openned.");
                            server.Send((byte)FileEventCode.Opened);
                            // Each reported event hands the connection to ProcessRequest until the
                            // client sends N; a true result ends the session.
                            stop |= ProcessRequest(server, filePath, process);
                        }
                        break;
                    case EventCode.Closed:
                        Console.WriteLine("File closed.");
                        if ((wf & EventCode.Closed) == EventCode.Closed)
                        {
                            // Closed counts only once the editor has exited; while it runs,
                            // ContinueOpen rearms the watcher so the next unlocked poll reports
                            // Closed again.
                            if (editorStarted && process.HasExited)
                            {
                                Console.WriteLine("Editor closed.");
                                Console.WriteLine("Finish.");

                                server.Send((byte)FileEventCode.Closed);
                                stop |= ProcessRequest(server, filePath, process);
                            }
                            else
                            {
                                Console.WriteLine("Waiting for editor to close.");
                                fw.ContinueOpen();
                            }
                        }
                        break;
                    case EventCode.Changed:
                        if ((wf & EventCode.Changed) == EventCode.Changed)
                        {
                            Console.WriteLine("File changed.");
                            server.Send((byte)FileEventCode.Changed);
                            stop |= ProcessRequest(server, filePath, process);
                        }
                        break;
                    default:
                        // CheckState does not wait, so idle passes sleep here to pace the polling.
                        Thread.Sleep(300);
                        break;
                }

                if (!stop)
                {
                    // Tray actions are read only if no handler ended the session; Done becomes
                    // ForceClose here and is handled by CheckForceClose in the same pass.
                    TryExecuteUserAction(server, filePath, process, ref stop, ref skipKill);

                    stop |= CheckForceClose(server, filePath, process, ref skipKill);
                }
            } while (!stop);
        }

        void drawWindow(IntPtr hWnd)
        {
            if (hWnd == IntPtr.Zero) return;

            using (Graphics g = Graphics.FromHwnd(hWnd))
            {
                using (SolidBrush b = new SolidBrush(Color.FromArgb(100, 255, 0, 0)))
                {
                    g.FillRectangle(b, 0, 0, 200, 200);
                }
            }
        }

        void TryExecuteUserAction(WSServer server, string filepath, Process pr, ref bool stop, ref bool skipKill)
        {
            switch (UserAction)
            {
                case UserAction.Done:
                    ForceClose = true;
                    break;
                case UserAction.Stop:
                    stop = true;
                    skipKill = true;
                    server.Send(RES_IGNORE);
                    break;
                default:
                    break;
            }
            // Reset on every pass so a menu click is acted on only once.
            UserAction = UserAction.None;
        }

        /// <summary>
        /// Sends Closed and serves the client's requests. The result depends only on skip, so the
        /// session ends unless the file could not be read, in which case editing continues.
        /// </summary>
        bool CheckForceClose(WSServer server, string filepath, Process pr, ref bool skipKill)
        {
            bool skip;
            if (ForceClose)
            {
                ForceClose = false;
                skipKill = true;
                Console.WriteLine("Force closed.");
                Console.WriteLine("Finish.");
                server.Send((byte)FileEventCode.Closed);
                ProcessRequest(server, filepath, pr, out skip);
                if (!skip)
                {
                    return true;
                }
            }
            return false;
        }

        bool ProcessRequest(WSServer server, string filePath, Process pr)
        {
            bool skip;
            return ProcessRequest(server, filePath, pr, out skip);
        }

        /// <summary>
        /// Serves requests until N arrives. Returns true when the client sends C or sending the
        /// contents fails. Sets skip when the file could not be opened even after the editor was
        /// killed.
        /// </summary>
        bool ProcessRequest(WSServer server, string filePath, Process pr, out bool skip)
        {
            string request = null;
            skip = false;
            do
            {
                request = server.ReceiveString();
                switch (request)
                {
                    case RQ_GETDATA:
                        FileStream fs = null;
                        try
                        {
                            //mo file
                            try
                            {
                                fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                            }
                            catch
                            {
                                // After a first failure the editor is killed and the open is
                                // retried once, since a killed process no longer holds the file.
                                quitProcess(pr);

                                try
                                {
                                    fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                                }
                                catch
                                {
                                    skip = true;

                                    if (ErrorReadFile != null)
                                    {
                                        ErrorReadFile(this, new EventArgs());
                                    }

                                    server.Send(RES_IGNORE);
                                }
                            }
                            if (fs != null)
                            {
                                try
                                {
                                    server.Send(RES_ACCEPT);
                                    // A is sent before the contents, so the client reads the
                                    // accept reply and then the data.
                                    server.Send(fs, 2);
                                }
                                catch
                                {
                                    // Ends the session; finally still disposes the stream.
                                    return true;
                                }
                            }
                        }
                        catch
                        {
                            server.Send(RES_IGNORE);
                        }
                        finally
                        {
                            if (fs != null)
                            {
                                fs.Dispose();
                            }
                        }
                        break;
                    case RQ_QUIT_APP:
                        // The watcher later sees the file unlocked after this kill.
                        quitProcess(pr);
                        break;
                    case RQ_CLOSE_CONN:
                        return true;
                    default:
                        break;
                }
            } while (request != RQ_NONE);
            return false;
        }

        void quitProcess(Process pr)
        {
            // he thong bi block bai tren windows khi file chua dong dci
            try
            {
                // Errors are ignored, covering a process that never started or has already gone.
                if (!pr.HasExited)
                {
                    pr.Kill();
                    pr.WaitForExit();
                }
            }
            catch { }
        }
    }
}
