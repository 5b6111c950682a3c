namespace DataAcquisition.Services.Charts.Interfaces
{
    /// <summary>
    /// Current state of the time chart viewport for UI display and control.
    /// </summary>
    public class TimeViewportInfo
    {
        public double ViewportStart { get; set; }
        public double ViewportEnd { get; set; }
        /// <summary>
        /// Width is negative if ViewportEnd is set below ViewportStart; nothing here orders them.
        /// </summary>
        public double ViewportWidth => ViewportEnd - ViewportStart;

        public double DataStart { get; set; }
        public double DataEnd { get; set; }
        public double TotalDataWidth => DataEnd - DataStart;

        /// <summary>
        /// Strict comparisons: a viewport exactly at a data edge cannot scroll further that way.
        /// </summary>
        public bool CanScrollLeft => ViewportStart > DataStart;
        public bool CanScrollRight => ViewportEnd < DataEnd;
    }
}
