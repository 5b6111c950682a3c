using System;
using System.Collections.Generic;

namespace DataAcquisition.Services.Charts.Interfaces
{
    /// <summary>
    /// Delta calculation result for trend chart cursors.
    /// Similar to CursorDeltaData but adapted for trend charts with virtual X-axis.
    /// </summary>
    public class TrendCursorDeltaData : EventArgs
    {
        public string? ChartId { get; set; }
        
        // Virtual X-axis positions (sample indices)
        public double Cursor1Position { get; set; }
        /// <summary>
        /// Positions are indices on the virtual X axis, not timestamps.
        /// </summary>
        public double Cursor2Position { get; set; }
        /// <summary>
        /// Kept alongside the positions; nothing here derives it from them.
        /// </summary>
        public double DeltaTime { get; set; } // For compatibility
        
        // Channel values at each cursor
        public Dictionary<string, double> Cursor1Values { get; set; } = new();
        /// <summary>
        /// Keyed by channel like Cursor1Values; a channel present in only one dictionary gets no
        /// delta unless the filler handles it.
        /// </summary>
        public Dictionary<string, double> Cursor2Values { get; set; } = new();
        
        // Calculated deltas per channel
        public Dictionary<string, double> DeltaValues { get; set; } = new();
    }
}
