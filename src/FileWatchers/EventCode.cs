/*
 * Bit flags for file events, combinable with |; FileEventCode keeps the Opened, Changed and Closed
 * bits but not Deleted.
 */
using System;

namespace BTEAdapter.FileWatchers
{
    [Flags]
    enum EventCode : byte
    {
        None = 0,
        Opened = 1,
        Changed = 2,
        Closed = 4,
        Deleted = 8
    }

    enum FileEventCode : byte
    {
        Opened = EventCode.Opened,
        Changed = EventCode.Changed,
        Closed = EventCode.Closed
    }
}
