using System.Windows.Media;
using DataAcquisition.Services.Charts.Models;

namespace DataAcquisition.Services.Charts.Models;

/// <summary>
/// Data and styling for a single trend series.
/// Holds time-indexed values for a channel/statistic combination.
/// </summary>
public class TrendSeriesData
{
    /// <summary>
    /// Channel name (e.g., "Motor.Temperature")
    /// </summary>
    public string? ChannelName { get; set; }
    
    /// <summary>
    /// Statistic type (Mean, Min, Max, StdDev, etc.)
    /// </summary>
    public string? StatisticType { get; set; }
    
    /// <summary>
    /// Display name for legend (e.g., "Motor.Temperature (Mean)")
    /// </summary>
    public string? DisplayName { get; set; }
    
    /// <summary>
    /// Unique key for this series (ChannelName_StatisticType)
    /// </summary>
    public string SeriesKey => $"{ChannelName}_{StatisticType}";
    
    /// <summary>
    /// Time values (Unix timestamps in seconds)
    /// </summary>
    public double[]? Timestamps { get; set; }
    
    /// <summary>
    /// Data values corresponding to timestamps
    /// </summary>
    public double[]? Values { get; set; }
    
    /// <summary>
    /// Line color for this series
    /// </summary>
    public Color Color { get; set; } = Colors.Blue;
    
    /// <summary>
    /// Whether this series is visible in the chart
    /// </summary>
    public bool IsVisible { get; set; } = true;
    
    /// <summary>
    /// Line width in pixels
    /// </summary>
    public int LineWidth { get; set; }
    
    /// <summary>
    /// Line style
    /// </summary>
    public TrendLineStyle LineStyle { get; set; }

    /// <summary>
    /// Y-axis assignment: "y1" (left) or "y2" (right)
    /// </summary>
    public string YAxis { get; set; } = "y1";
    
    /// <summary>
    /// Whether this series uses high-res filtered data
    /// </summary>
    public bool IsFiltered { get; set; }
    
    /// <summary>
    /// Filter description (e.g., "Low-Pass 0.5Hz")
    /// </summary>
    public string? FilterDescription { get; set; }
    
    /// <summary>
    /// Whether this is a virtual channel
    /// </summary>
    public bool IsVirtual { get; set; }

    /// <summary>
    /// Engineering unit for this channel (e.g., "°C", "PSI", "V")
    /// </summary>
    public string? Unit { get; set; }

    /// <summary>
    /// Number of data points
    /// </summary>
    public int PointCount => Values?.Length ?? 0;
    
    /// <summary>
    /// Whether this series has valid data for plotting
    /// </summary>
    public bool HasData => Timestamps != null && Values != null && Timestamps.Length > 0;
    
    /// <summary>
    /// Get the last (most recent) value
    /// </summary>
    public double? LastValue => HasData ? Values![Values!.Length - 1] : null;
    
    /// <summary>
    /// Get the last (most recent) timestamp
    /// </summary>
    public double? LastTimestamp => HasData ? Timestamps![Timestamps!.Length - 1] : null;
    
    /// <summary>
    /// Get min value (for auto-scaling)
    /// </summary>
    public double? MinValue
    {
        get
        {
            // HasData only checks Timestamps length, so a series with timestamps but an empty
            // Values array reaches the loop; the sentinel below then turns that into null.
            if (!HasData) return null;
            // Start at double.MaxValue so any real value replaces it; NaN samples are skipped
            // because comparisons with NaN are always false.
            var min = double.MaxValue;
            foreach (var v in Values!)
                if (!double.IsNaN(v) && v < min) min = v;
            // If every value was NaN (or none existed) the sentinel is still in place and null is
            // returned instead of a bogus extreme.
            return min == double.MaxValue ? null : min;
        }
    }
    
    /// <summary>
    /// Get max value (for auto-scaling)
    /// </summary>
    public double? MaxValue
    {
        get
        {
            // Same guard as MinValue: no timestamps means no range to report.
            if (!HasData) return null;
            // double.MinValue is the most negative double, so any finite sample beats it; NaN
            // samples are skipped.
            var max = double.MinValue;
            foreach (var v in Values!)
                if (!double.IsNaN(v) && v > max) max = v;
            // A remaining sentinel means all samples were NaN, so null tells auto-scaling to
            // ignore this series.
            return max == double.MinValue ? null : max;
        }
    }
}
