using System;
using System.Collections.Generic;
using DataAcquisition.DataStructures;

namespace DataAcquisition.Processing.Broadcasting
{
    /// <summary>
    /// Event arguments for snapshot of all signal segments
    /// </summary>
    public class SignalSnapshotEventArgs : EventArgs
    {
        /// <summary>
        /// Keyed by signal name, with one segment per signal, all captured at the same moment.
        /// </summary>
        public Dictionary<string, SignalSegment> Signals { get; set; }
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// 标记广播序列号
        /// </summary>
        public long BroadcastNumber { get; set; }
    }
}
