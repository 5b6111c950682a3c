/*
 * Holds one channel's spectrum result: frequency and magnitude arrays, stored with the FFT size,
 * resolution, sample rate and timestamp that go with them.
 */
using System;

namespace DataAcquisition.Models
{
    public class FFTResult
    {
        public string ChannelName { get; set; }
        
        public double[] Frequencies { get; set; }
        
        public double[] Magnitudes { get; set; }
        
        public double[] MagnitudesLinear { get; set; }
        
        public int FftSize { get; set; }
        
        public double Resolution { get; set; }
        
        public double SampleRate { get; set; }
        
        public DateTime Timestamp { get; set; }
        
        /// <summary>
        /// Checks only that Frequencies and Magnitudes are non-null, so empty arrays, arrays of
        /// unequal length or a null MagnitudesLinear still count as valid.
        /// </summary>
        public bool IsValid => Frequencies != null && Magnitudes != null;
    }
}
