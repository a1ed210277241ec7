/*
 * Serves the scan WebSocket protocol. A handshake passes only from pages of this machine or from
 * clients that send no Origin. Perform then takes one page from the scanner dialog. With no page
 * the client gets "I"; otherwise the image is saved to a temp file and sent as "A" followed by its
 * bytes in one binary message. Deleting the temp file is attempted on every path, including when
 * an exception is thrown.
 */
using System;
using System.IO;
using Daldaza.WebSocket;

namespace BTEAdapter
{
    class ScanProtocol : IProtocol
    {
        const string RES_ACCEPT = "A";
        const string RES_IGNORE = "I";

        public string TempFolderPath { get; set; }

        public bool SecurityCheck(WebSocketHeader header)
        {
            return Util.IsPageOfThisMachine(header);
        }

        public void Perform(WSServer server, WebSocketHeader header)
        {
            string filePath = Path.Combine(TempFolderPath, DateTime.Now.Ticks + "_scan.bmp");
            try
            {
                // quet mot trang
                WIA.CommonDialog dialog = new WIA.CommonDialog();
                WIA.ImageFile image = dialog.ShowAcquireImage();
                if (image == null)
                {
                    Console.WriteLine("Nothing scanned.");
                    server.Send(RES_IGNORE);
                    return;
                }

                image.SaveFile(filePath);
                server.Send(RES_ACCEPT);
                using (FileStream fs = File.Open(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    // Opcode 2 sends the whole file as one binary message, after the text "A".
                    server.Send(fs, 2);
                }
            }
            finally
            {
                //delete file
                try
                {
                    // This also runs on the "I" path and after exceptions, where the file may not
                    // exist; any failure here is swallowed so the original outcome stands.
                    File.Delete(filePath);
                }
                catch { }
            }
        }
    }
}
