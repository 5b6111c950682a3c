using System.Windows.Media;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Processing.Statistics
{
    /// <summary>
    /// A series of a time chart: the channel it reads (RealChannelName; ChannelName is its label),
    /// its operation, filter and look. A config added by hand has no ItemId.
    /// </summary>
    public class TimeChannelConfig
    {
        public string ItemId { get; set; }
        public string ChannelName { get; set; }
        public string RealChannelName { get; set; }
        public string OperationType { get; set; } = "";
        public string YAxis { get; set; } = "y1";
        public Color Color { get; set; }
        public bool IsVisible { get; set; } = true;
        public bool IsFiltered { get; set; }
        public int LineWidth { get; set; } = 1;
        public BaseChartViewModel.FilterDetails FilterDetails { get; set; }
    }
}
