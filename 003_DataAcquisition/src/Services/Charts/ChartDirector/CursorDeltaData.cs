/*
 * Holds the result of comparing two chart cursors: each cursor's X position, the gap between them,
 * and per-channel values at each cursor alongside their differences.
 */
using System.Collections.Generic;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    /// <summary>
    /// Data class for cursor delta calculations.
    /// Contains information about dual cursors and value differences.
    /// </summary>
    public class CursorDeltaData
    {
        public string? ChartId { get; set; }
        public double Cursor1X { get; set; }
        public double Cursor2X { get; set; }
        public double DeltaX { get; set; }
        public Dictionary<string, double> Cursor1Values { get; set; } = new();
        public Dictionary<string, double> Cursor2Values { get; set; } = new();
        public Dictionary<string, double> ChannelDeltas { get; set; } = new();
        
        /// <summary>
        /// Each flag only checks whether its dictionary has any entry, so an empty dictionary reads
        /// as no cursor or no deltas.
        /// </summary>
        public bool HasCursor1 => Cursor1Values.Count > 0;
        public bool HasCursor2 => Cursor2Values.Count > 0;
        public bool HasDeltas => ChannelDeltas.Count > 0;
    }
}
