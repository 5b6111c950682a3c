/*
 * Carries what a chart view model hands its renderer: series data, axis ranges, display flags and
 * titles. The time and orbit requests check themselves with IsValid, which returns the first
 * problem found as a French message, so a renderer can refuse a request before drawing. Each
 * series picks one of two time forms, and IsValid checks whichever one it uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Charts.Models
{
    // What each chart view model hands its renderer: the data, the display flags and the titles.
    // The colours, and the theme that sets them, are in RenderRequestColors.cs; the trend
    // request, whose series carry WPF colours, is in TrendRenderRequest.cs.

    /// <summary>Outcome of a render.</summary>
    public class RenderResult
    {
        public bool Success { get; set; }
        public string ErrorMessage { get; set; }
        public int PointsRendered { get; set; }
        public int SeriesCount { get; set; }

        /// <summary>
        /// A failed result leaves the point and series counts at 0.
        /// </summary>
        public static RenderResult Failed(string error) => new RenderResult { Success = false, ErrorMessage = error };

        public static RenderResult Successful(int points, long elapsedMs, ChartBounds bounds = null)
            => new RenderResult { Success = true, PointsRendered = points };
    }

    /// <summary>The axis ranges a render ended with.</summary>
    public class ChartBounds
    {
        public double XMin { get; set; }
        public double XMax { get; set; }
        public double YMin { get; set; }
        public double YMax { get; set; }
    }

    /// <summary>
    /// One series of a time chart. Its times are either DateTimes (Timestamps) or chart times
    /// already converted (CtimestampsDownsampled), one per value.
    /// </summary>
    public partial class TimeChannelData
    {
        public string Name { get; set; }
        public string SeriesId { get; set; }
        public string YAxis { get; set; } = "y1";
        public int LineWidth { get; set; } = 1;
        public bool IsVisible { get; set; } = true;
        public bool IsFiltered { get; set; }
        public DateTime[] Timestamps { get; set; }
        public double[] Values { get; set; }
        public double[] CtimestampsDownsampled { get; set; }

        /// <summary>
        /// True only for a non-empty array with one time per value. 100 times for 100 values is
        /// true; 99 for 100 is false, and Timestamps are used instead.
        /// </summary>
        public bool HasPrecomputedCtimes =>
            CtimestampsDownsampled != null && Values != null &&
            CtimestampsDownsampled.Length > 0 && CtimestampsDownsampled.Length == Values.Length;

        /// <summary>
        /// The Timestamps count is not compared with the values here; IsValid does that.
        /// </summary>
        public bool HasData =>
            Values != null && Values.Length > 0 &&
            (HasPrecomputedCtimes || (Timestamps != null && Timestamps.Length > 0));
    }

    /// <summary>One spectrum of an FFT chart.</summary>
    public partial class FFTSeriesData
    {
        public string ChannelName { get; set; }
        public int LineWidth { get; set; } = 1;
        public string YAxis { get; set; } = "y1";
        public double[] Frequencies { get; set; }
        public double[] Magnitudes { get; set; }
    }

    public partial class TimeRenderRequest
    {
        public List<TimeChannelData> Channels { get; set; } = new List<TimeChannelData>();
        /// <summary>
        /// Counts every channel, hidden or not, and skips null Values; null Channels gives 0.
        /// </summary>
        public int TotalPoints => Channels?.Where(c => c.Values != null).Sum(c => c.Values.Length) ?? 0;
        public bool IsTimeHistoryMode { get; set; }
        public double WindowSeconds { get; set; } = 5.0;
        public double MaxHistorySeconds { get; set; } = 60.0;
        public double ViewportDurationSeconds { get; set; } = 5.0;
        /// <summary>
        /// IsValid checks these only when AutoScaleY is false and both are set.
        /// </summary>
        public double? YMin { get; set; }
        public double? YMax { get; set; }
        public double YAutoScaleMargin { get; set; } = 0.1;
        public bool AutoScaleY { get; set; } = true;
        public bool AutoScrollX { get; set; } = true;
        public bool DisableBuiltInLegend { get; set; }
        public bool ShowCursor1 { get; set; }
        public bool ShowCursor2 { get; set; }
        public bool ShowGrid { get; set; } = true;
        public bool ShowLegend { get; set; }
        public double Cursor1Position { get; set; }
        public double Cursor2Position { get; set; }
        public int LineWidth { get; set; } = 1;
        public string Title { get; set; }
        public string XAxisTitle { get; set; }
        public string YAxisTitle { get; set; }

        /// <summary>
        /// False, with the reason, when the renderer cannot draw it: no channel, no visible
        /// channel with data, a channel whose times and values differ in count, or a fixed Y
        /// range that is empty.
        /// </summary>
        public bool IsValid(out string error)
        {
            // The checks run in order, and the first failure gives the message.
            if (Channels == null || Channels.Count == 0)
                error = "Aucun canal à afficher";
            else if (!Channels.Any(c => c.IsVisible && c.HasData))
                error = "Aucune donnée à afficher";
            else if (Channels.FirstOrDefault(c => c.IsVisible && c.HasData && !c.HasPrecomputedCtimes && c.Timestamps.Length != c.Values.Length) is TimeChannelData bad)
                error = $"Canal '{bad.Name}' : {bad.Timestamps.Length} temps pour {bad.Values.Length} valeurs";
            else if (!AutoScaleY && YMin.HasValue && YMax.HasValue && YMin >= YMax)
                error = $"Plage Y vide : {YMin} ≥ {YMax}";
            else
                error = null;
            // Valid exactly when no check set an error.
            return error == null;
        }
    }

    public partial class FFTRenderRequest
    {
        /// <summary>
        /// This request has no IsValid; nothing here checks Frequencies against Magnitudes.
        /// </summary>
        public List<FFTSeriesData> Series { get; set; } = new List<FFTSeriesData>();
        public double FullRangeStart { get; set; }
        public double FullRangeEnd { get; set; }
        public double ViewportStart { get; set; }
        public double ViewportEnd { get; set; }
        /// <summary>
        /// Nullable, so an unset cursor stays distinct from a cursor at 0.
        /// </summary>
        public double? Cursor1Value { get; set; }
        public double? Cursor2Value { get; set; }
        public bool AutoScaleY { get; set; } = true;
        public bool ShowCursor1 { get; set; }
        public bool ShowCursor2 { get; set; }
        public bool ShowGrid { get; set; } = true;
        public string Title { get; set; }
        public string XAxisTitle { get; set; }
        public string YAxisTitle { get; set; }
    }

    public partial class OrbitRenderRequest
    {
        public double[] SignalXData { get; set; }
        public double[] SignalYData { get; set; }
        public string ChannelXName { get; set; }
        public string ChannelYName { get; set; }
        public double? XMin { get; set; }
        public double? XMax { get; set; }
        public double? YMin { get; set; }
        public double? YMax { get; set; }
        public bool AutoScaleX { get; set; } = true;
        public bool AutoScaleY { get; set; } = true;
        public bool KeepAspectRatio { get; set; } = true;
        public bool ShowCenterAxes { get; set; } = true;
        public bool ShowCurrentPoint { get; set; } = true;
        public bool ShowStartPoint { get; set; }
        public bool ShowReferenceCircle { get; set; }
        public bool ShowGrid { get; set; } = true;
        public bool ShowCursor1 { get; set; }
        public bool ShowCursor2 { get; set; }
        public int Cursor1Index { get; set; }
        public int Cursor2Index { get; set; }
        public int RotationsToShow { get; set; } = 1;
        public int OrbitLineWidth { get; set; } = 1;
        public double ReferenceCircleRadius { get; set; }
        public int CurrentPointSize { get; set; } = 6;
        public int StartPointSize { get; set; } = 6;
        public string Title { get; set; }
        public string XAxisTitle { get; set; }
        public string YAxisTitle { get; set; }

        /// <summary>
        /// False, with the reason, when the renderer cannot draw it: no X or Y data, X and Y of
        /// different lengths, or a fixed range that is empty.
        /// </summary>
        public bool IsValid(out string error)
        {
            // Both axes need samples before their lengths are compared.
            if (SignalXData == null || SignalXData.Length == 0 || SignalYData == null || SignalYData.Length == 0)
                error = "Aucune donnée X/Y à afficher";
            else if (SignalXData.Length != SignalYData.Length)
                error = $"X et Y de longueurs différentes : {SignalXData.Length} et {SignalYData.Length}";
            else if (!AutoScaleX && XMin.HasValue && XMax.HasValue && XMin >= XMax)
                error = $"Plage X vide : {XMin} ≥ {XMax}";
            else if (!AutoScaleY && YMin.HasValue && YMax.HasValue && YMin >= YMax)
                error = $"Plage Y vide : {YMin} ≥ {YMax}";
            else
                error = null;
            return error == null;
        }
    }
}
