/*
 * Keeps the most recent samples of one signal, with their timestamps, in two parallel fixed-size
 * ring arrays. Both arrays share one write position and count, so slot k in each describes the
 * same sample. Writers add single samples or batches and overwrite the oldest once capacity is
 * reached. Readers copy out the newest N samples, a time range or everything, oldest first, either
 * as a SignalSegment or into caller arrays. Every public member takes the same lock, and
 * SampleRate, fixed at construction, both derives batch timestamps and sizes time-window reads.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;

namespace DataAcquisition.DataStructures
{
    /// <summary>
    /// Buffer circulaire thread-safe pour stocker des échantillons de signal avec timestamps
    /// </summary>
    public class SignalBuffer : IDisposable
    {
        private readonly double[] _samples;
        private readonly DateTime[] _timestamps;
        private readonly int _capacity;
        /// <summary>
        /// The slot the next sample goes into. The newest stored sample sits one slot before it and
        /// the oldest sits _count slots before it, modulo _capacity.
        /// </summary>
        private int _writePosition;
        /// <summary>
        /// Number of valid samples; it grows up to _capacity and then stays there while old samples
        /// are overwritten.
        /// </summary>
        private int _count;
        private readonly object _lock = new object();
        private bool _isDisposed;

        public int Capacity => _capacity;
        public int Count
        {
            get { lock (_lock) { return _count; } }
        }
        /// <summary>
        /// Set only by the constructor and always positive; it drives the batch timestamp interval
        /// and the time-window size estimate.
        /// </summary>
        public double SampleRate { get; private set; }
        public bool IsFull
        {
            get { lock (_lock) { return _count == _capacity; } }
        }
        public bool IsEmpty
        {
            get { lock (_lock) { return _count == 0; } }
        }

        public SignalBuffer(int capacity, double sampleRate)
        {
            if (capacity <= 0)
                throw new ArgumentException("Capacity must be > 0", nameof(capacity));
            if (sampleRate <= 0)
                throw new ArgumentException("SampleRate must be > 0", nameof(sampleRate));

            _capacity = capacity;
            _samples = new double[capacity];
            _timestamps = new DateTime[capacity];
            SampleRate = sampleRate;
            _writePosition = 0;
            _count = 0;
        }

        /// <summary>
        /// Écrit un échantillon avec timestamp (thread-safe)
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public void Write(double sample, DateTime timestamp)
        {
            lock (_lock)
            {
                _samples[_writePosition] = sample;
                _timestamps[_writePosition] = timestamp;
                _writePosition = (_writePosition + 1) % _capacity;

                if (_count < _capacity)
                    _count++;
            }
        }

        /// <summary>
        /// Écrit un buffer d'échantillons avec timestamps déduits
        /// </summary>
        public void WriteBatch(double[] samples, DateTime startTimestamp)
        {
            if (samples == null || samples.Length == 0) return;

            lock (_lock)
            {
                double intervalSeconds = 1.0 / SampleRate;
                DateTime currentTimestamp = startTimestamp;

                for (int i = 0; i < samples.Length; i++)
                {
                    _samples[_writePosition] = samples[i];
                    _timestamps[_writePosition] = currentTimestamp;
                    _writePosition = (_writePosition + 1) % _capacity;

                    if (_count < _capacity)
                        _count++;

                    // Each timestamp is recomputed from startTimestamp with (i + 1) intervals
                    // instead of adding the interval repeatedly, so rounding error does not
                    // accumulate. At 2000 Hz the interval is 5000 ticks, so sample i is stamped
                    // startTimestamp plus i*5000 ticks.
                    currentTimestamp = startTimestamp.AddTicks((long)Math.Round((i + 1) * intervalSeconds * TimeSpan.TicksPerSecond));
                }
            }
        }

        /// <summary>
        /// Écrit un buffer d'échantillons avec timestamps fournis
        /// </summary>
        public void WriteBatch(double[] samples, DateTime[] timestamps, int count)
        {
            // count must not exceed the length of either array, since both are indexed up to count
            // - 1; a count of 0 or less writes nothing.
            if (samples == null || count <= 0) return;

            lock (_lock)
            {
                for (int i = 0; i < count; i++)
                {
                    _samples[_writePosition] = samples[i];
                    _timestamps[_writePosition] = timestamps[i];
                    _writePosition = (_writePosition + 1) % _capacity;

                    if (_count < _capacity)
                        _count++;
                }
            }
        }

        /// <summary>
        /// Copie les données vers un tableau pré-alloué (zero-alloc)
        /// </summary>
        public void CopyLatestTo(double[] destSamples, DateTime[] destTimestamps, int count)
        {
            if (destSamples == null) throw new ArgumentNullException(nameof(destSamples));
            if (destTimestamps == null) throw new ArgumentNullException(nameof(destTimestamps));

            lock (_lock)
            {
                // Asking for more than is stored copies only what is stored, placed oldest first
                // from index 0 of each destination.
                int actualCount = Math.Min(count, _count);
                if (actualCount == 0) return;

                // Both destinations must hold at least the clamped count; with nothing stored, the
                // method returns before this check.
                if (destSamples.Length < actualCount || destTimestamps.Length < actualCount)
                    throw new ArgumentException($"Destination arrays too small. Required: {actualCount}, Available: {destSamples.Length}/{destTimestamps.Length}");

                // Adding _capacity before the modulo keeps the start index non-negative when it
                // wraps: capacity 10, write position 2 and 5 samples give start (2 - 5 + 10) % 10
                // = 7, reading slots 7, 8, 9, 0, 1.
                int readPosition = (_writePosition - actualCount + _capacity) % _capacity;

                for (int i = 0; i < actualCount; i++)
                {
                    int bufferIndex = (readPosition + i) % _capacity;
                    destSamples[i] = _samples[bufferIndex];
                    destTimestamps[i] = _timestamps[bufferIndex];
                }
            }
        }

        /// <summary>
        /// Lit les N derniers échantillons
        /// </summary>
        public SignalSegment ReadLatest(int count)
        {
            lock (_lock)
            {
                int actualCount = Math.Min(count, _count);
                if (actualCount == 0)
                    return SignalSegment.Empty;

                // Unlike CopyLatestTo, this allocates new arrays sized to the clamped count, so
                // the returned segment does not share storage with the ring.
                var samples = new double[actualCount];
                var timestamps = new DateTime[actualCount];

                int readPosition = (_writePosition - actualCount + _capacity) % _capacity;

                for (int i = 0; i < actualCount; i++)
                {
                    int bufferIndex = (readPosition + i) % _capacity;
                    samples[i] = _samples[bufferIndex];
                    timestamps[i] = _timestamps[bufferIndex];
                }

                return new SignalSegment(samples, timestamps, SampleRate);
            }
        }

        /// <summary>
        /// Lit une fenêtre temporelle d'échantillons (tableaux temporaires via ArrayPool)
        /// </summary>
        public SignalSegment ReadTimeWindow(DateTime startTime, DateTime endTime)
        {
            lock (_lock)
            {
                if (_count == 0)
                    return SignalSegment.Empty;

                // Estimer la capacité nécessaire
                int estimatedCount = Math.Min(
                    (int)((endTime - startTime).TotalSeconds * SampleRate * 1.1), // Marge de 10%
                    _count
                );

                // Utiliser ArrayPool pour éviter les allocations
                double[] tempSamples = ArrayPool<double>.Shared.Rent(estimatedCount);
                DateTime[] tempTimestamps = ArrayPool<DateTime>.Shared.Rent(estimatedCount);

                try
                {
                    int foundCount = 0;
                    // Scans stored samples from the oldest, since the window is matched by
                    // timestamp value rather than by position.
                    int readPosition = (_writePosition - _count + _capacity) % _capacity;

                    // The scan also stops once foundCount reaches the estimate, which is the
                    // window duration times SampleRate plus 10%, capped at _count; a 0.5 s window
                    // at 2000 Hz allows up to 1100 matches.
                    for (int i = 0; i < _count && foundCount < estimatedCount; i++)
                    {
                        int bufferIndex = (readPosition + i) % _capacity;
                        DateTime sampleTime = _timestamps[bufferIndex];

                        // Both ends of the window are inclusive.
                        if (sampleTime >= startTime && sampleTime <= endTime)
                        {
                            tempSamples[foundCount] = _samples[bufferIndex];
                            tempTimestamps[foundCount] = sampleTime;
                            foundCount++;
                        }
                    }

                    if (foundCount == 0)
                        return SignalSegment.Empty;

                    // Copier dans des tableaux de taille exacte
                    var resultSamples = new double[foundCount];
                    var resultTimestamps = new DateTime[foundCount];

                    // Rented arrays may be longer than requested, so only the first foundCount
                    // entries are copied into the exact-size arrays handed to the segment.
                    Array.Copy(tempSamples, resultSamples, foundCount);
                    Array.Copy(tempTimestamps, resultTimestamps, foundCount);

                    return new SignalSegment(resultSamples, resultTimestamps, SampleRate);
                }
                finally
                {
                    // Libérer les tableaux temporaires
                    ArrayPool<double>.Shared.Return(tempSamples);
                    // The finally block returns both rented arrays to the shared pool on every
                    // exit, including the early empty return.
                    ArrayPool<DateTime>.Shared.Return(tempTimestamps);
                }
            }
        }

        /// <summary>
        /// Lit toutes les données disponibles
        /// </summary>
        public SignalSegment ReadAll()
        {
            lock (_lock)
            {
                // ReadLatest takes the same lock again, which works because C# lock is re-entrant;
                // holding it here keeps _count and the read consistent.
                return ReadLatest(_count);
            }
        }

        /// <summary>
        /// Vide le buffer
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                Array.Clear(_samples, 0, _capacity);
                Array.Clear(_timestamps, 0, _capacity);
                _writePosition = 0;
                _count = 0;
            }
        }

        /// <summary>
        /// Clears the stored data and marks the instance disposed; a second call returns
        /// immediately.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            
            Clear();
            _isDisposed = true;
        }
    }
}
