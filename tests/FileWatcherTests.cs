/*
 * Pins how FileWatcher.CheckState behaves as the tests observe it. After WatchingEvent is set, the
 * first check gives None. A later check reports a watched event once, and the next check gives
 * None again. An event that is not in WatchingEvent is never reported.
 */
using System.IO;
using System.Threading;
using BTEAdapter.FileWatchers;
using Xunit;

namespace BTEAdapter.Tests
{
    public class FileWatcherTests
    {
        [Fact]
        public void ReportsChangedOnceAfterAWrite()
        {
            string path = Path.GetTempFileName();
            FileWatcher fw = new FileWatcher(path);
            fw.WatchingEvent = EventCode.Changed;
            // Nothing has happened yet, so the first check reports None.
            Assert.Equal(EventCode.None, fw.CheckState());

            // Waits a little so the write comes clearly after the first check.
            Thread.Sleep(50);
            File.WriteAllText(path, "edited");
            Assert.Equal(EventCode.Changed, fw.CheckState());
            // The change was already reported, so it is not reported a second time.
            Assert.Equal(EventCode.None, fw.CheckState());
            File.Delete(path);
        }

        [Fact]
        public void ReportsDeletedOnlyWhenWatched()
        {
            string watched = Path.GetTempFileName();
            FileWatcher fw = new FileWatcher(watched);
            fw.WatchingEvent = EventCode.Deleted;
            Assert.Equal(EventCode.None, fw.CheckState());
            File.Delete(watched);
            Assert.Equal(EventCode.Deleted, fw.CheckState());
            Assert.Equal(EventCode.None, fw.CheckState());

            string unwatched = Path.GetTempFileName();
            fw = new FileWatcher(unwatched);
            fw.WatchingEvent = EventCode.Changed;
            // This watcher asks only for Changed, so the deletion that follows must give None.
            Assert.Equal(EventCode.None, fw.CheckState());
            File.Delete(unwatched);
            Assert.Equal(EventCode.None, fw.CheckState());
        }

        [Fact]
        public void ReportsClosedOnceTheFileIsNotHeldOpenAndOpenedAgain()
        {
            string path = Path.GetTempFileName();
            FileWatcher fw = new FileWatcher(path);
            fw.WatchingEvent = EventCode.Opened | EventCode.Closed;

            // FileShare.None holds the file exclusively, and IsFileOpening then reports it as
            // open.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                Assert.True(fw.IsFileOpening());
                // As in the other tests, the first check gives None even though the file is
                // already held open.
                Assert.Equal(EventCode.None, fw.CheckState());
            }
            // Leaving the using block releases the file, so Closed is reported once.
            Assert.Equal(EventCode.Closed, fw.CheckState());
            Assert.Equal(EventCode.None, fw.CheckState());

            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
            {
                // Opening the file again after a close is reported as Opened.
                Assert.Equal(EventCode.Opened, fw.CheckState());
            }
            File.Delete(path);
        }
    }
}
