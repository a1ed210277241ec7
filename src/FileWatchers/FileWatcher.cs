/*
 * Tracks one file by polling. CheckState compares the file's existence, last write time and
 * whether it can be opened exclusively against what the previous call saw, and reports at most one
 * transition per call. Only the transitions set in the WatchingEvent bit mask are reported.
 * WaitForEvent repeats CheckState every 100 ms until something is reported. Callers with their own
 * loop call CheckState directly and use ContinueOpen to rearm a Closed report.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;

namespace BTEAdapter.FileWatchers
{
    class FileWatcher
    {
        DateTime _lastModify;
        DateTime _lastAccessTime;
        /// <summary>
        /// Last seen lock state; starting true means the first poll that finds the file unlocked
        /// reports Closed.
        /// </summary>
        bool _opening;
        /// <summary>
        /// Starts false, so Deleted is reported only after some poll has seen the file present.
        /// </summary>
        bool _fileExist;

        public string FileName { get; private set; }
        public EventCode WatchingEvent { get; set; }

        public FileWatcher(string fileName)
        {
            this.FileName = fileName;
            this._lastModify = DateTime.Now;
            this._lastAccessTime = DateTime.Now;
            this._opening = true;
            this._fileExist = false;
        }

        public EventCode CheckState()
        {
            if ((WatchingEvent & EventCode.Deleted) == EventCode.Deleted)
            {
                bool exist = File.Exists(FileName);
                if (!exist && _fileExist)
                {
                    _fileExist = exist;
                    // Write time and lock state are left untouched here, so a change or close seen
                    // in the same poll is reported on a later call.
                    return EventCode.Deleted;
                }
                else
                {
                    _fileExist = exist;
                }
            }

            DateTime time = File.GetLastWriteTime(FileName);
            if (time > this._lastModify)
            {
                this._lastModify = time;
                this._lastAccessTime = File.GetLastAccessTime(FileName);
                if ((WatchingEvent & EventCode.Changed) == EventCode.Changed)
                {
                    // Makes the next poll that finds the file unlocked report Closed, even if no
                    // open was seen since the write.
                    _opening = true;
                    return EventCode.Changed;
                }
            }

            if ((WatchingEvent & EventCode.Closed) == EventCode.Closed
                || (WatchingEvent & EventCode.Opened) == EventCode.Opened)
            {
                bool open = IsFileOpening();
                if (!open && _opening)
                {
                    if ((WatchingEvent & EventCode.Closed) == EventCode.Closed)
                    {
                        _opening = open;
                        return EventCode.Closed;
                    }
                }
                else if (open && !_opening)
                {
                    if ((WatchingEvent & EventCode.Opened) == EventCode.Opened)
                    {
                        _opening = open;
                        return EventCode.Opened;
                    }
                }
                // Also reached for an unwatched transition, which is recorded here and so never
                // reported later.
                _opening = open;
            }

            return EventCode.None;
        }

        public FileWatcherEvent WaitForEvent()
        {
            FileWatcherEvent evt = new FileWatcherEvent();
            // With an empty mask nothing can be reported, so an event with its default Code is
            // returned at once instead of polling forever.
            if (WatchingEvent != EventCode.None)
            {
                while (true)
                {
                    EventCode evtCode = CheckState();
                    if (evtCode != EventCode.None)
                    {
                        evt.Code = evtCode;
                        if (evtCode == EventCode.Changed)
                        {
                            evt.LastWriteTime = this._lastModify;
                        }
                        break;
                    }
                    Thread.Sleep(100);
                }
            }
            return evt;
        }

        public void ContinueOpen()
        {
            // The next poll that finds the file unlocked will report Closed again.
            this._opening = true;
        }

        public bool IsFileOpening()
        {
            try
            {
                // Exclusive read-write access fails while another handle holds the file, and any
                // exception counts as in use; OpenOrCreate creates the file if it is absent.
                using (FileStream s = File.Open(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
                {
                    s.Close();
                }
            }
            catch { return true; }
            return false;
        }

        public Process GetOpenningProcess()
        {
            return null;
        }
    }
}
