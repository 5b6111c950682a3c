using System;

namespace DataAcquisition.Services.Charts.Interfaces
{
    /// <summary>
    /// Generic mouse event arguments with chart coordinate information.
    /// Used for detecting which data series/point the cursor is hovering over.
    /// </summary>
    public class ChartMouseEventArgs : System.EventArgs
    {
        /// <summary>
        /// Mouse position in chart's data coordinate system (X axis units)
        /// </summary>
        public double DataX { get; set; }

        /// <summary>
        /// Mouse position in chart's data coordinate system (Y axis units)
        /// </summary>
        public double DataY { get; set; }

        /// <summary>
        /// Mouse position in screen coordinates (pixels)
        /// </summary>
        public double ScreenX { get; set; }

        /// <summary>
        /// Mouse position in screen coordinates (pixels)
        /// </summary>
        public double ScreenY { get; set; }

        /// <summary>
        /// Whether the mouse is within the data plot area (not on axes/labels)
        /// </summary>
        public bool IsInPlotArea { get; set; }

        /// <summary>
        /// Name of the nearest data series to the mouse position (if within threshold)
        /// Empty string means no series was found within the hit threshold
        /// </summary>
        public string? NearestSeriesName { get; set; }

        /// <summary>
        /// Index of the nearest data point in the nearest series
        /// -1 means no point was found within the hit threshold
        /// </summary>
        public int NearestPointIndex { get; set; } = -1;

        /// <summary>
        /// Mouse button state (from ChartDirector)
        /// </summary>
        public int MouseButton { get; set; }
    }
}
