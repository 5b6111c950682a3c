/*
 * Bundles a sample array and its matching timestamp array with one sample rate, so a signal can be
 * passed between services as a single value. The constructor checks both arrays and keeps them as
 * they are. The accessors check the index against Length. Slice copies a range into a new segment.
 */
using System;

namespace DataAcquisition.DataStructures
{
    /// <summary>
    /// Structure légère pour transférer des données de signal entre services.
    /// Évite les allocations multiples de List&lt;double&gt; avec les méthodes Get() existantes.
    /// </summary>
    public struct SignalSegment
    {
        private readonly double[] _samples;
        private readonly DateTime[] _timestamps;
        private readonly double _sampleRate;

        public double[] Samples => _samples;
        public DateTime[] Timestamps => _timestamps;
        public double SampleRate => _sampleRate;

        /// <summary>
        /// default(SignalSegment) has null arrays, and the null-conditional turns that into Length
        /// 0, so IsEmpty, Duration and ToString still work on it.
        /// </summary>
        public int Length => _samples?.Length ?? 0;

        public bool IsEmpty => Length == 0;

        public double Duration
        {
            get
            {
                if (IsEmpty)
                    return 0;
                // Duration comes from the first and last timestamps, not from the sample rate:
                // 12:00:00.000 to 12:00:00.500 gives 0.5 s, and a single sample gives 0.
                return (_timestamps[Length - 1] - _timestamps[0]).TotalSeconds;
            }
        }

        public SignalSegment(double[] samples, DateTime[] timestamps, double sampleRate)
        {
            if ( samples == null )
                throw new ArgumentNullException(nameof(samples));
            if ( timestamps == null )
                throw new ArgumentNullException(nameof(timestamps));
            // Equal lengths let every index check use the single Length for both arrays.
            if ( samples.Length != timestamps.Length )
                throw new ArgumentException("Samples and timestamps must have same length");

            // The arrays are kept by reference, not copied, so later writes by the caller show
            // through this segment.
            _samples = samples;
            _timestamps = timestamps;
            _sampleRate = sampleRate;
        }

        public double GetSample(int index)
        {
            if ( index < 0 || index >= Length )
                throw new ArgumentOutOfRangeException(nameof(index));
            return _samples[index];
        }

        public DateTime GetTimestamp(int index)
        {
            if ( index < 0 || index >= Length )
                throw new ArgumentOutOfRangeException(nameof(index));
            return _timestamps[index];
        }

        public SignalSegment Slice(int startIndex, int count)
        {
            // With Length 10, Slice(8,2) returns the last two points and Slice(8,3) throws.
            if ( startIndex < 0 || startIndex >= Length )
                throw new ArgumentOutOfRangeException(nameof(startIndex));
            if ( count < 0 || startIndex + count > Length )
                throw new ArgumentOutOfRangeException(nameof(count));

            // Slice copies into new arrays, so the result shares no storage with this segment.
            var newSamples = new double[count];
            var newTimestamps = new DateTime[count];

            Array.Copy(_samples, startIndex, newSamples, 0, count);
            Array.Copy(_timestamps, startIndex, newTimestamps, 0, count);

            return new SignalSegment(newSamples, newTimestamps, _sampleRate);
        }

        public override string ToString()
        {
            if ( IsEmpty )
                return "SignalSegment: Empty";
            return $"SignalSegment: {Length} samples, Duration: {Duration:F3}s, Rate: {SampleRate}Hz";
        }

        /// <summary>
        /// The shared instance has zero-length arrays and a rate of 0, and ToString prints its
        /// Empty text.
        /// </summary>
        public static readonly SignalSegment Empty = new SignalSegment(
            new double[0],
            new DateTime[0],
            0);
    }
}
