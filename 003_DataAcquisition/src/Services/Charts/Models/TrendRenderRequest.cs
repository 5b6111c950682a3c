/*
 * Holds what a trend renderer needs for one draw: the series, the time window, Y ranges for two
 * axes, scaling and scrolling switches and display options, with the colors inherited from
 * ChartRenderColors. SeriesCount and TotalPoints are computed from Series on each read and give 0
 * when Series is null. IsValid checks the request in a fixed order and reports only the first
 * failure it meets.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Charts.Models
{
    public class TrendRenderRequest : ChartRenderColors
    {
        public List<TrendSeriesData> Series { get; set; } = new List<TrendSeriesData>();
        public int SeriesCount => Series?.Count ?? 0;
        /// <summary>
        /// Sums PointCount over every series, hidden ones included.
        /// </summary>
        public int TotalPoints => Series?.Sum(s => s.PointCount) ?? 0;
        /// <summary>
        /// A null TimeStart or TimeEnd leaves that end open; IsValid compares them only when both
        /// are set, so equal values pass.
        /// </summary>
        public double? TimeStart { get; set; }
        public double? TimeEnd { get; set; }
        public double FullRangeStart { get; set; }
        public double FullRangeEnd { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }
        public double? Y2Min { get; set; }
        public double? Y2Max { get; set; }
        public double YAutoScaleMargin { get; set; } = 0.1;
        public double MaxHistorySeconds { get; set; } = 3600.0;
        public double ViewportDurationSeconds { get; set; } = 300.0;
        public bool AutoScaleY { get; set; } = true;
        public bool AutoScrollX { get; set; } = true;
        public bool DisableBuiltInLegend { get; set; }
        public bool ShowCursor1 { get; set; }
        public bool ShowCursor2 { get; set; }
        public bool ShowGrid { get; set; } = true;
        public bool ShowLegend { get; set; }
        public int LineWidth { get; set; } = 1;
        public string Title { get; set; }
        public string XAxisTitle { get; set; }
        public string YAxisTitle { get; set; }

        /// <summary>
        /// False, with the reason, when the renderer cannot draw it: no series, no visible series
        /// with data, a series whose times and values differ in count, or an empty time range.
        /// </summary>
        public bool IsValid(out string error)
        {
            if (Series == null || Series.Count == 0)
                error = "Aucune série à afficher";
            else if (!Series.Any(s => s.IsVisible && s.HasData))
                error = "Aucune donnée à afficher";
            else if (Series.FirstOrDefault(s => s.IsVisible && s.HasData && s.Timestamps.Length != s.Values.Length) is TrendSeriesData bad)
                error = $"Série '{bad.SeriesKey}' : {bad.Timestamps.Length} temps pour {bad.Values.Length} valeurs";
            else if (TimeStart.HasValue && TimeEnd.HasValue && TimeStart > TimeEnd)
                error = $"Plage de temps vide : {TimeStart} > {TimeEnd}";
            else
                error = null;
            // The out value is null exactly when every check passed, so it always agrees with the
            // returned bool.
            return error == null;
        }
    }
}
