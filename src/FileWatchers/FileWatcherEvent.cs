/*
 * Carries the code from WaitForEvent and, for Changed, the new write time.
 */
using System;

namespace BTEAdapter.FileWatchers
{
    class FileWatcherEvent
    {
        public EventCode Code { get; internal set; }
        public DateTime LastAccessTime { get; set; }
        public DateTime LastWriteTime { get; set; }
    }
}
