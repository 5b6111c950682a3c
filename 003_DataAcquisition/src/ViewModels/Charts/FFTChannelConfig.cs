/*
 * Holds the settings of one channel: its name, color, Y axis (default "y1"), a filter flag and an
 * operation type that defaults to empty.
 */
using System.Windows.Media;

namespace DataAcquisition.ViewModels.Charts
{
    public class FFTChannelConfig
    {
        public string ChannelName { get; set; }
        public Color Color { get; set; }
        public string YAxis { get; set; } = "y1";
        public bool IsFiltered { get; set; }
        public string OperationType { get; set; } = string.Empty;
    }
}
