// Stand-in for Windows Image Acquisition (WIA), Windows' COM library for scanners, which is not
// rebuilt here. Its "scanner" takes the page from the image file that the environment variable
// SCANNER_PAGE names; with that unset or naming no file, no page is scanned (null).
using System;
using System.IO;

namespace WIA
{
    public class CommonDialog
    {
        public ImageFile ShowAcquireImage()
        {
            string page = Environment.GetEnvironmentVariable("SCANNER_PAGE");
            if (string.IsNullOrEmpty(page) || !File.Exists(page))
            {
                return null;
            }
            return new ImageFile(File.ReadAllBytes(page));
        }
    }

    public class ImageFile
    {
        readonly byte[] data;

        internal ImageFile(byte[] data)
        {
            this.data = data;
        }

        public void SaveFile(string path)
        {
            File.WriteAllBytes(path, data);
        }
    }
}
