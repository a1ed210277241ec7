using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using BTEAdapter.FileWatchers;
using Xunit;

namespace BTEAdapter.Tests
{
    // The program as the README starts it, with TEMP and the scanner's page in folders of the tests' own.
    public class RunningProgram : IDisposable
    {
        /// <summary>
        /// Passed to the program as TEMP; FilesLeft lists whatever remains in it.
        /// </summary>
        public readonly string TempFolder;
        /// <summary>
        /// Given to the stub scanner through SCANNER_PAGE; no file exists there until a test writes
        /// one, so a scan gives nothing until then.
        /// </summary>
        public readonly string ScannerPage;
        readonly Process process;

        public RunningProgram()
        {
            string root = Path.Combine(Path.GetTempPath(), "bte-tests-" + Guid.NewGuid().ToString("N"));
            TempFolder = Path.Combine(root, "temp");
            ScannerPage = Path.Combine(root, "page.bmp");
            Directory.CreateDirectory(TempFolder);

            process = Start();
            string line;
            // Reads output until the ready line appears; if output ends first, ReadLine gives null
            // and Assert.NotNull fails the fixture instead of looping forever.
            while ((line = process.StandardOutput.ReadLine()) != "UI process starting")
            {
                Assert.NotNull(line);
            }
        }

        public Process Start()
        {
            // CodeBase is a file URI, so it is turned into a local path and quoted in case it
            // contains spaces.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + new Uri(typeof(Util).Assembly.CodeBase).LocalPath + "\"");
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.EnvironmentVariables["TEMP"] = TempFolder;
            psi.EnvironmentVariables["SCANNER_PAGE"] = ScannerPage;
            return Process.Start(psi);
        }

        public string[] FilesLeft()
        {
            return Directory.GetFiles(TempFolder, "*", SearchOption.AllDirectories);
        }

        public void Dispose()
        {
            process.Kill();
            process.WaitForExit();
            // Deletes the root folder, the parent of TempFolder, which also removes the scanner
            // page.
            Directory.Delete(Path.GetDirectoryName(TempFolder), true);
        }
    }

    /// <summary>
    /// One RunningProgram serves every test of this class, so they all run against the same process
    /// and temp folder.
    /// </summary>
    public class ProgramTests : IClassFixture<RunningProgram>
    {
        readonly RunningProgram program;

        public ProgramTests(RunningProgram program)
        {
            this.program = program;
        }

        static ClientWebSocket Connect(string protocol, string origin = null)
        {
            ClientWebSocket ws = new ClientWebSocket();
            ws.Options.AddSubProtocol(protocol);
            if (origin != null)
            {
                ws.Options.SetRequestHeader("Origin", origin);
            }
            // A refused handshake, such as a 403, makes ConnectAsync fail, and Wait rethrows that
            // as an exception.
            ws.ConnectAsync(new Uri("ws://127.0.0.1:58201"), CancellationToken.None).Wait();
            return ws;
        }

        static void Send(ClientWebSocket ws, byte[] data, WebSocketMessageType type)
        {
            ws.SendAsync(new ArraySegment<byte>(data), type, true, CancellationToken.None).Wait();
        }

        // The next message, or null once the program has closed the connection.
        static byte[] Receive(ClientWebSocket ws)
        {
            // Collects fragments until EndOfMessage; a Close frame at any point gives null
            // instead.
            MemoryStream ms = new MemoryStream();
            byte[] buffer = new byte[4096];
            WebSocketReceiveResult result;
            do
            {
                result = ws.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None).Result;
                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return null;
                }
                ms.Write(buffer, 0, result.Count);
            } while (!result.EndOfMessage);
            return ms.ToArray();
        }

        static string ReceiveString(ClientWebSocket ws)
        {
            // Used only where a message is expected; if the connection closed instead, GetString
            // throws on the null.
            return Encoding.UTF8.GetString(Receive(ws));
        }

        [Fact]
        public void SecondStartIsRefused()
        {
            using (Process second = program.Start())
            {
                // ReadToEnd returns only once the second process has closed its output.
                string output = second.StandardOutput.ReadToEnd();
                // The second copy must exit by itself within 30 s.
                Assert.True(second.WaitForExit(30000));
                Assert.Contains("Another instance off BTE is ready started.", output);
                Assert.DoesNotContain("WS server started", output);
            }
        }

        static ClientWebSocket RequestEdit(string fileName)
        {
            ClientWebSocket ws = Connect("openfile");
            Assert.Equal("openfile", ws.SubProtocol);
            // The first message is one byte of event flags, here Opened|Changed|Closed = 1+2+4 =
            // 7; the second is the file name as text.
            Send(ws, new byte[] { (byte)(EventCode.Opened | EventCode.Changed | EventCode.Closed) }, WebSocketMessageType.Binary);
            Send(ws, Encoding.UTF8.GetBytes(fileName), WebSocketMessageType.Text);
            return ws;
        }

        [Fact]
        public void OpenFileRefusesAnExecutableAndReportsTheEditorFailure()
        {
            // Each of these names must get "I", then a closed connection, with nothing left in
            // TEMP.
            foreach (string name in new[] { "setup.exe", "run.vbs", "setup.exe." })
            {
                using (ClientWebSocket ws = RequestEdit(name))
                {
                    Assert.Equal("I", ReceiveString(ws));
                    Assert.Null(Receive(ws));
                    Assert.Empty(program.FilesLeft());
                }
            }

            // A name with folders is kept inside the temp folder.
            string outside = Path.Combine(Path.GetDirectoryName(program.TempFolder), "report.docx");
            File.WriteAllText(outside, "kept");
            // The name climbs out of x and then two more folders. The program still accepts it,
            // but the file beside TEMP must stay unchanged.
            using (ClientWebSocket ws = RequestEdit("x/../../../report.docx"))
            {
                Assert.Equal("A", ReceiveString(ws));
                // The document's contents go as one binary message after "A".
                Send(ws, Encoding.UTF8.GetBytes("document"), WebSocketMessageType.Binary);
                // Mono here cannot open a document with its program.
                Assert.Equal("F", ReceiveString(ws));
                // Even after the editor fails, the connection is closed and the temp copy is gone.
                Assert.Null(Receive(ws));
                Assert.Empty(program.FilesLeft());
            }
            // Shows that the climbing name did not overwrite the file outside TEMP.
            Assert.Equal("kept", File.ReadAllText(outside));
        }

        [Fact]
        public void PagesOfOtherSitesAreRefused()
        {
            // With an Origin of another host the handshake is refused for both protocols, so
            // connecting throws.
            Assert.ThrowsAny<Exception>(() => Connect("openfile", "http://other.example"));
            Assert.ThrowsAny<Exception>(() => Connect("scan", "http://other.example"));
        }

        [Fact]
        public void ScanSendsThePageOrIgnoresWhenNothingIsScanned()
        {
            using (Bitmap page = new Bitmap(40, 60))
            {
                // Writes a 40x60 BMP where the stub scanner reads its page.
                page.Save(program.ScannerPage, ImageFormat.Bmp);
            }
            byte[] expected = File.ReadAllBytes(program.ScannerPage);
            using (ClientWebSocket ws = Connect("scan", "http://localhost:8080"))
            {
                Assert.Equal("A", ReceiveString(ws));
                // The page arrives byte for byte as the scanner gave it, then the connection
                // closes.
                Assert.Equal(expected, Receive(ws));
                Assert.Null(Receive(ws));
            }

            File.Delete(program.ScannerPage);
            // Without the page the scanner gives nothing; this request sends no Origin and still
            // passes the check.
            using (ClientWebSocket ws = Connect("scan"))
            {
                Assert.Equal("I", ReceiveString(ws));
                Assert.Null(Receive(ws));
            }
            // Both scans must have deleted their temp files.
            Assert.Empty(program.FilesLeft());
        }
    }
}
