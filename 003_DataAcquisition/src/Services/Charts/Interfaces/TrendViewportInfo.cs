namespace DataAcquisition.Services.Charts.Interfaces
{
    /// <summary>
    /// Current state of the trend chart viewport for UI display and control.
    /// </summary>
    public class TrendViewportInfo
    {
        public double ViewportStart { get; set; }
        public double ViewportEnd { get; set; }
        /// <summary>
        /// Same units as the start and end values; nothing here enforces start before end.
        /// </summary>
        public double ViewportWidth => ViewportEnd - ViewportStart;

        public double DataStart { get; set; }
        public double DataEnd { get; set; }
        public double TotalDataWidth => DataEnd - DataStart;

        /// <summary>
        /// Strict comparisons mean a viewport flush with the data edge reports no scroll room on
        /// that side.
        /// </summary>
        public bool CanScrollLeft => ViewportStart > DataStart;
        public bool CanScrollRight => ViewportEnd < DataEnd;
        /// <summary>
        /// Stored flag, not derived from positions, so the caller must keep it in step with the
        /// viewport.
        /// </summary>
        public bool IsAutoScrollActive { get; set; }

        /// <summary>
        /// Maximum history currently in buffer (seconds)
        /// </summary>
        public double MaxHistorySeconds { get; set; }
    }
}
