using System;

namespace DataAcquisition.Processing.Statistics
{
    /// <summary>One channel's processed samples and their times, as TimeSignalProcessor returns them.</summary>
    public class ChannelTimeData
    {
        public double SampleRate { get; set; }
        public DateTime[] Timestamps { get; set; } = Array.Empty<DateTime>();
        public double[] Values { get; set; } = Array.Empty<double>();
    }
}
