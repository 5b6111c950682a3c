using System.Windows.Media;
using DataAcquisition.Services.Charts.Models;

namespace DataAcquisition.Services.Charts.Models;

/// <summary>
/// Configuration for how statistics are displayed in the trend chart.
/// </summary>
public class TrendStatisticConfig
{
    /// <summary>
    /// Statistic type (Mean, Min, Max, etc.)
    /// </summary>
    public string? StatisticType { get; set; }
    
    /// <summary>
    /// Whether this statistic type is visible by default
    /// </summary>
    public bool IsVisible { get; set; } = true;
    
    /// <summary>
    /// Display name for the legend
    /// </summary>
    public string? DisplayName { get; set; }
    
    /// <summary>
    /// Default color for this statistic type
    /// </summary>
    public Color DefaultColor { get; set; }
    
    /// <summary>
    /// Default line style
    /// </summary>
    public TrendLineStyle DefaultLineStyle { get; set; }
    
    /// <summary>
    /// Display order in legend
    /// </summary>
    public int DisplayOrder { get; set; }
}
