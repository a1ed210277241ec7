/*
 * Checks two desktop features. The About form must show and draw with a white corner pixel and a
 * black pixel just inside it. The startup switch must write and then clear the Run value, and the
 * user's setting from before the test is put back at the end.
 */
using System.Drawing;
using System.Windows.Forms;
using Xunit;

namespace BTEAdapter.Tests
{
    public class DesktopTests
    {
        [Fact]
        public void AboutWindowOpensAndPaintsWithItsArt()
        {
            using (FormAbout fa = new FormAbout())
            {
                fa.Show();
                // Lets the form handle its pending show messages before Visible is checked.
                Application.DoEvents();
                Assert.True(fa.Visible);

                using (Bitmap bmp = new Bitmap(fa.Width, fa.Height))
                {
                    fa.DrawToBitmap(bmp, new Rectangle(0, 0, fa.Width, fa.Height));
                    Assert.Equal(Color.White.ToArgb(), bmp.GetPixel(0, 0).ToArgb());
                    Assert.Equal(Color.Black.ToArgb(), bmp.GetPixel(1, 1).ToArgb());
                }
                fa.Close();
            }
        }

        [Fact]
        public void StartupItemSetsAndClearsTheRunValue()
        {
            bool before = Util.IsStartupEnabled();
            try
            {
                Util.EnableStartup(true);
                Assert.True(Util.IsStartupEnabled());
                Util.EnableStartup(false);
                Assert.False(Util.IsStartupEnabled());
            }
            finally
            {
                // The test changes the real registry of the current user, so it restores the state
                // found at the start even when an assertion fails.
                Util.EnableStartup(before);
            }
        }
    }
}
