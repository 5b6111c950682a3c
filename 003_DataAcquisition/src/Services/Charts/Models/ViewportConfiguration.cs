using System;
using DataAcquisition.Models.Charting;

namespace DataAcquisition.Services.Charts.Models
{
    /// <summary>
    /// Configuration for chart viewport behavior and features.
    /// Supports Time (ECG), TimeHistory (Oscilloscope), and Trend charts.
    /// </summary>
    public class ViewportConfiguration
    {
        /// <summary>
        /// Chart type this configuration applies to
        /// </summary>
        public ChartType ChartType { get; set; }

        #region Viewport/Buffer Configuration

        /// <summary>
        /// How much data to DISPLAY in the viewport (seconds).
        /// For Time: typically 2 seconds
        /// For TimeHistory: typically 1 hour
        /// For Trend: typically 4 hours
        /// </summary>
        public double ViewportDurationSeconds { get; set; }

        /// <summary>
        /// How much HISTORY can we EXPORT (seconds).
        /// Long-term history does NOT affect viewport appearance.
        /// For Time: 10 seconds
        /// For TimeHistory: 8-24 hours
        /// For Trend: up to 168 hours
        /// </summary>
        public double MaxHistorySeconds { get; set; }

        #endregion

        #region Display Features

        /// <summary>
        /// Whether to automatically scroll to show latest data
        /// </summary>
        public bool AutoScroll { get; set; }

        /// <summary>
        /// Whether user can manually zoom in X direction
        /// </summary>
        public bool AllowZoomX { get; set; }

        /// <summary>
        /// Whether user can manually zoom in Y direction
        /// </summary>
        public bool AllowZoomY { get; set; }

        /// <summary>
        /// Minimum zoom ratio for X axis (0.0001 = 10,000x zoom)
        /// </summary>
        public double MinZoomRatio { get; set; }

        /// <summary>
        /// Maximum zoom ratio for X axis (1.0 = no zoom, full range)
        /// </summary>
        public double MaxZoomRatio { get; set; }

        #endregion

        #region X-Axis Configuration

        /// <summary>
        /// Time format string for X-axis labels.
        /// Examples: "{value|ss.ff}", "{value|hh:nn:ss.ff}", "{value|mm/dd hh:nn}"
        /// </summary>
        public string? XAxisFormat { get; set; }


        /// <summary>
        /// Minimum time between X-axis tick marks (seconds)
        /// </summary>
        public double MinTickIncrement { get; set; }

        #endregion

        #region Tick Density Configuration

        /// <summary>
        /// Number of plot-area pixels between vertical grid lines / tick labels.
        /// ChartDirector's default is 75. Higher = sparser grid.
        /// For trend charts with long time spans, use ~120-150 to avoid label collisions.
        /// </summary>
        public int TickDensityX { get; set; }

        /// <summary>
        /// Number of plot-area pixels between horizontal grid lines / tick labels.
        /// ChartDirector's default is 15. Higher = sparser grid.
        /// </summary>
        public int TickDensityY { get; set; }

        #endregion

        #region Computed Properties

        /// <summary>
        /// Viewport duration in minutes (convenience property)
        /// </summary>
        public double ViewportDurationMinutes => ViewportDurationSeconds / 60.0;

        /// <summary>
        /// Viewport duration in hours (convenience property)
        /// </summary>
        public double ViewportDurationHours => ViewportDurationSeconds / 3600.0;

        /// <summary>
        /// Maximum history in hours (convenience property)
        /// </summary>
        public double MaxHistoryHours => MaxHistorySeconds / 3600.0;

        /// <summary>
        /// Whether this configuration supports long-term history (TimeHistory)
        /// </summary>
        public bool IsLongTermHistory => ChartType == ChartType.TimeHistory;

        #endregion

        #region Factory Methods for Standard Configurations

        /// <summary>
        /// Creates a configuration optimized for Time/ECG (2 second viewport, 10 seconds history, 0.01s min tick)
        /// </summary>
        public static ViewportConfiguration CreateForTime()
        {
            return new ViewportConfiguration
            {
                ChartType = ChartType.Time,
                ViewportDurationSeconds = 2.0,
                MaxHistorySeconds = 10.0, // Slightly more than 8 for export flexibility
                AutoScroll = true,
                AllowZoomX = true,
                AllowZoomY = true,
                MinZoomRatio = 0.0001,
                MaxZoomRatio = 1.0,
                XAxisFormat = "{value|ss.ff}",
                MinTickIncrement = 0.01,  // 10ms minimum for fast ECG data
                TickDensityX = 75,
                TickDensityY = 30
            };
        }

        /// <summary>
        /// Creates a configuration for TimeHistory/Oscilloscope (default 1 hour window, 24 hours history, no min zoom ratio)
        /// </summary>
        public static ViewportConfiguration CreateForTimeHistory(int maxHistoryHours = 24, double viewportHours = 1.0)
        {
            // Clamp history to 8..24 hours first, because the viewport clamp below depends on it;
            // e.g. 48 becomes 24, 2 becomes 8.
            maxHistoryHours = Math.Max(8, Math.Min(24, maxHistoryHours));
            // The viewport must fit inside history and be at least 0.1 h (6 minutes); e.g.
            // viewportHours 30 with 24 h history becomes 24.
            viewportHours = Math.Max(0.1, Math.Min(maxHistoryHours, viewportHours));

            // MinZoomRatio and MinTickIncrement are 0 here, so neither a zoom floor nor a tick
            // floor is imposed for this chart type.
            return new ViewportConfiguration
            {
                ChartType = ChartType.TimeHistory,
                ViewportDurationSeconds = viewportHours * 3600.0,
                MaxHistorySeconds = maxHistoryHours * 3600.0,
                AutoScroll = true,
                AllowZoomX = true,
                AllowZoomY = true,
                MinZoomRatio = 0.0,
                MaxZoomRatio = 1.0,
                MinTickIncrement = 0.0, 
                XAxisFormat = "{value|hh:nn:ss.ff}",
                TickDensityX = 100,
                TickDensityY = 30
            };
        }

        /// <summary>
        /// Creates a configuration for Trend/Statistical (4 hours viewport, configurable history, 1 minute min tick)
        /// </summary>
        public static ViewportConfiguration CreateForTrend(int maxHistoryHours = 168)
        {
            // maxHistoryHours is used unclamped here, unlike SetMaxHistoryHours; the 4 hour
            // viewport is not checked against it, so a history below 4 hours leaves the viewport
            // wider than the history.
            return new ViewportConfiguration
            {
                ChartType = ChartType.Trend,
                ViewportDurationSeconds = 4 * 3600.0, // 4 hours
                MaxHistorySeconds = maxHistoryHours * 3600.0,
                AutoScroll = true,
                AllowZoomX = true,
                AllowZoomY = true,
                MinZoomRatio = 0.00001,
                MaxZoomRatio = 1.0,
                XAxisFormat = "{value|mm/dd hh:nn}",
                MinTickIncrement = 60.0,  // 1 minute minimum for trend data
                TickDensityX = 120,
                TickDensityY = 30
            };
        }

        /// <summary>
        /// Updates the long-term history range (for trend charts)
        /// </summary>
        public void SetMaxHistoryHours(int hours)
        {
            // Clamped to 1..168 hours; e.g. 200 becomes 168 (604800 s). The current viewport is
            // not re-clamped, so it can end up longer than the new history.
            hours = Math.Max(1, Math.Min(168, hours)); // 1 hour to 1 week
            MaxHistorySeconds = hours * 3600.0;
        }

        /// <summary>
        /// Updates the viewport window duration
        /// </summary>
        public void SetViewportDuration(double hours)
        {
            // Upper bound comes from the current MaxHistoryHours, so set history before the
            // viewport; lower bound 0.01 h is 36 seconds.
            hours = Math.Max(0.01, Math.Min(MaxHistoryHours, hours));
            ViewportDurationSeconds = hours * 3600.0;
        }

        /// <summary>
        /// Creates a copy of this configuration
        /// </summary>
        public ViewportConfiguration Clone()
        {
            // All members are value types or immutable strings, so this copy shares no mutable
            // state with the source.
            return new ViewportConfiguration
            {
                ChartType = ChartType,
                ViewportDurationSeconds = ViewportDurationSeconds,
                MaxHistorySeconds = MaxHistorySeconds,
                AutoScroll = AutoScroll,
                AllowZoomX = AllowZoomX,
                AllowZoomY = AllowZoomY,
                MinZoomRatio = MinZoomRatio,
                MaxZoomRatio = MaxZoomRatio,
                XAxisFormat = XAxisFormat,
                MinTickIncrement = MinTickIncrement,
                TickDensityX = TickDensityX,
                TickDensityY = TickDensityY
            };
        }

        #endregion

        #region Overrides

        public override string ToString()
        {
            // Durations print in hours, so a 2 s Time viewport shows as "0.00h".
            return $"ViewportConfig[{ChartType}]: " +
                   $"Viewport={ViewportDurationHours:F2}h, " +
                   $"MaxHistory={MaxHistoryHours:F1}h, " +
                   $"AutoScroll={AutoScroll}";
        }

        #endregion
    }
}
