/*
 * Event data carrying a frequency range as start and end values.
 */
using System;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    public class ViewportChangedEventArgs : EventArgs
    {
        public double StartFreq { get; set; }
        public double EndFreq { get; set; }
    }
}
