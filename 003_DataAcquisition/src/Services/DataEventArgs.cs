using System;

namespace DataAcquisition.Services
{
    /// <summary>
    /// Provides data for the DataReceived event
    /// </summary>
    public class DataEventArgs : EventArgs
    {
        /// <summary>
        /// The number of the current frame
        /// </summary>
        public int FrameNumber { get; set; }

        /// <summary>
        /// The timestamp of when the data was captured
        /// </summary>
        public DateTime Timestamp { get; set; }

        /// <summary>
        /// Number of samples per channel in the data buffer
        /// </summary>
        public int SampleCount { get; set; }

        /// <summary>
        /// Number of channels in the data
        /// </summary>
        public int ChannelCount { get; set; }
    }
}
