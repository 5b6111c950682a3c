/*
 * Turns the live signal buffers into a downsampled, immutable ProcessedDataSnapshot that readers
 * pick up from CurrentSnapshot. Update processes channels in parallel. Each channel takes its
 * latest viewport of samples, capped at 5000, and reduces them to about VisiblePoints points with
 * LTTB, or with min-max above 5000 Hz. It then converts timestamps to chart time and computes a Y
 * range. Only one Update runs at a time, and the finished snapshot replaces the old one in a
 * single reference swap.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Engine.Algorithms;

namespace DataAcquisition.Processing.Engine
{
    public sealed class ProcessingEngine : IDisposable
    {
        private const int DEFAULT_VISIBLE_POINTS = 1500;
        private const double HIGH_FREQ_THRESHOLD_HZ = 5000;
        /// <summary>
        /// Upper bound on raw samples read per channel per update. It bounds the downsampling cost
        /// whatever the sample rate or viewport length.
        /// </summary>
        private const int MAX_SOURCE_SAMPLES = 5000;

        /// <summary>
        /// Volatile so that readers on other threads see the most recently published snapshot.
        /// </summary>
        private volatile ProcessedDataSnapshot _currentSnapshot = ProcessedDataSnapshot.Empty;
        private long _sequenceCounter = 0;
        private int _visiblePoints = DEFAULT_VISIBLE_POINTS;

        /// <summary>
        /// 0 means idle and 1 means an Update is running. It is changed only through Interlocked.
        /// </summary>
        private int _updateInProgress = 0;
        private bool _isDisposed = false;

        private long _updateCount = 0;
        private long _lastUpdateMs = 0;
        private DateTime _lastLogTime = DateTime.MinValue;

        public ProcessedDataSnapshot CurrentSnapshot => _currentSnapshot;

        public int VisiblePoints
        {
            get => _visiblePoints;
            // Clamped to 100–10000. It is read at each downsampling call, so a change applies from
            // the next channel processed.
            set => _visiblePoints = Math.Max(100, Math.Min(value, 10000));
        }

        public ProcessingEngine(int visiblePoints = DEFAULT_VISIBLE_POINTS)
        {
            _visiblePoints = Math.Max(100, Math.Min(visiblePoints, 10000));

            DebugHelper.Log(
                DebugLevel.Info,
                "ProcessingEngine",
                $"✅ Créé — VisiblePoints: {_visiblePoints}"
            );
        }

        public void Update(ConcurrentDictionary<string, SignalBuffer> signalBuffers, double viewportSeconds = 10.0)
        {
            if (_isDisposed) return;

            if (signalBuffers == null || signalBuffers.IsEmpty)
            {
                return;
            }
            
            // A concurrent caller skips instead of waiting, so a slow pass drops later calls
            // rather than queueing them.
            if (Interlocked.CompareExchange(ref _updateInProgress, 1, 0) != 0)
            {
                DebugHelper.Log(
                    DebugLevel.Debug,
                    "ProcessingEngine",
                    "⏭️ Update skippé — précédent encore en cours"
                );
                return;
            }

            var stopwatch = Stopwatch.StartNew();

            try
            {
                var processedChannels = ProcessAllChannels(signalBuffers, viewportSeconds);

                double globalStart = double.MaxValue;
                double globalEnd = double.MinValue;

                // The global span runs from the earliest first time to the latest last time over
                // channels with data. With no such channel it is 0 to 0.
                foreach (var cd in processedChannels.Values)
                {
                    if (cd.HasData)
                    {
                        if (cd.FirstCtime < globalStart) globalStart = cd.FirstCtime;
                        if (cd.LastCtime > globalEnd) globalEnd = cd.LastCtime;
                    }
                }

                if (globalStart == double.MaxValue) globalStart = 0;
                if (globalEnd == double.MinValue) globalEnd = 0;

                long seq = Interlocked.Increment(ref _sequenceCounter);

                var snapshot = new ProcessedDataSnapshot(
                    processedChannels,
                    DateTime.UtcNow,
                    seq,
                    viewportSeconds,
                    globalStart,
                    globalEnd
                );

                // Published only after the snapshot is fully built, so a reader gets either the
                // old snapshot or the new one, complete.
                Interlocked.Exchange(ref _currentSnapshot, snapshot);

                stopwatch.Stop();
                _lastUpdateMs = stopwatch.ElapsedMilliseconds;
                _updateCount++;

                LogPeriodicStats(processedChannels.Count);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and the previous snapshot stays current.
                DebugHelper.LogException(
                    "ProcessingEngine",
                    ex,
                    "Erreur Update"
                );
            }
            finally
            {
                // Reset in finally so that an exception cannot leave every later Update skipped.
                Interlocked.Exchange(ref _updateInProgress, 0);
            }
        }

        private Dictionary<string, ChannelProcessedData> ProcessAllChannels(
            ConcurrentDictionary<string, SignalBuffer> signalBuffers,
            double viewportSeconds)
        {
            var result = new ConcurrentDictionary<string, ChannelProcessedData>(
                signalBuffers.Count,
                signalBuffers.Count
            );
            
            // Uses at least two workers, otherwise half the cores. Null or empty buffers get no
            // entry, and the concurrent results are copied into a plain dictionary for the
            // snapshot.
            Parallel.ForEach(
                signalBuffers,
                new ParallelOptions { MaxDegreeOfParallelism = Math.Max(2, Environment.ProcessorCount / 2) },
                kvp =>
                {
                    string channelName = kvp.Key;
                    var buffer = kvp.Value;

                    if (buffer == null || buffer.Count == 0)
                    {
                        return;
                    }

                    var processed = ProcessSingleChannel(channelName, buffer, viewportSeconds);
                    
                    if (processed != null)
                    {
                        result[channelName] = processed;
                    }
                }
            );

            return new Dictionary<string, ChannelProcessedData>(result);
        }

        private ChannelProcessedData ProcessSingleChannel(
            string channelName,
            SignalBuffer buffer,
            double viewportSeconds)
        {
            // Example: 1000 Hz over a 10 s viewport asks for 10000 samples, limited first to what
            // the buffer holds and then to 5000. A zero or negative product gives
            // ChannelProcessedData.Empty.
            int availableSamples = (int)(buffer.SampleRate * viewportSeconds);
            int actualAvailable = Math.Min(availableSamples, buffer.Count);
            int samplesToRequest = Math.Min(actualAvailable, MAX_SOURCE_SAMPLES);

            if (samplesToRequest <= 0)
            {
                return ChannelProcessedData.Empty;
            }
            
            // Rent may return larger arrays; only the first samplesToRequest entries are filled
            // and read. They go back to the pool in finally, which works because the result built
            // below holds its own copies.
            double[] rentedValues = ArrayPool<double>.Shared.Rent(samplesToRequest);
            DateTime[] rentedTimestamps = ArrayPool<DateTime>.Shared.Rent(samplesToRequest);

            try
            {
                buffer.CopyLatestTo(rentedValues, rentedTimestamps, samplesToRequest);

                return DownsampleAndConvert(
                    channelName,
                    rentedValues,
                    rentedTimestamps,
                    samplesToRequest,
                    buffer.SampleRate
                );
            }
            finally
            {
                ArrayPool<double>.Shared.Return(rentedValues);
                ArrayPool<DateTime>.Shared.Return(rentedTimestamps);
            }
        }

        private ChannelProcessedData DownsampleAndConvert(
            string channelName,
            double[] rawValues,
            DateTime[] rawTimestamps,
            int count,
            double sampleRate)
        {
            bool isHighFreq = sampleRate > HIGH_FREQ_THRESHOLD_HZ;

            // Above the threshold, the output arrays are rented two entries larger. Both reducers
            // are still asked for _visiblePoints.
            int pointsToGenerate = isHighFreq
                ? _visiblePoints + 2
                : _visiblePoints;

            double[] outValues = ArrayPool<double>.Shared.Rent(pointsToGenerate);
            DateTime[] outTimestamps = ArrayPool<DateTime>.Shared.Rent(pointsToGenerate);

            try
            {
                int actualPoints;

                if (isHighFreq)
                {
                    // Example: 5000 samples at the default 1500 points give 750 buckets of about
                    // 6.67 samples, each yielding up to two points.
                    actualPoints = LTTBDownsampler.DownsampleMinMax(
                        rawValues,
                        rawTimestamps,
                        count,
                        _visiblePoints,
                        outValues,
                        outTimestamps
                    );

                    DebugHelper.Log(
                        DebugLevel.Info,
                        "ProcessingEngine",
                        $"🔽 MinMax {channelName}: {count} → {actualPoints} points ({sampleRate:F0} Hz)"
                    );
                }
                else
                {
                    actualPoints = LTTBDownsampler.Downsample(
                        rawValues,
                        rawTimestamps,
                        count,
                        _visiblePoints,
                        outValues,
                        outTimestamps
                    );

                    DebugHelper.Log(
                        DebugLevel.Info,
                        "ProcessingEngine",
                        $"🔽 LTTB {channelName}: {count} → {actualPoints} points ({sampleRate:F0} Hz)"
                    );
                }

                if (actualPoints <= 0)
                {
                    return ChannelProcessedData.Empty;
                }

                var ctimes = new double[actualPoints];

                for (int i = 0; i < actualPoints; i++)
                {
                    // A timestamp equal to DateTime.MinValue becomes NaN instead of being
                    // converted to chart time.
                    if (outTimestamps[i] == DateTime.MinValue)
                    {
                        ctimes[i] = double.NaN;
                    }
                    else 
                    {
                        ctimes[i] = ChartDirector.Chart.CTime(outTimestamps[i]);
                    }
                }

                var values = new double[actualPoints];
                Array.Copy(outValues, values, actualPoints);

                double minVal = double.MaxValue;
                double maxVal = double.MinValue;

                for (int i = 0; i < actualPoints; i++)
                {
                    double v = values[i];
                    if (!double.IsNaN(v) && !double.IsInfinity(v))
                    {
                        if (v < minVal) minVal = v;
                        if (v > maxVal) maxVal = v;
                    }
                }

                if (minVal == double.MaxValue) minVal = -1.0;
                if (maxVal == double.MinValue) maxVal = 1.0;
                // Flat data, for example all 5.0, gives the range 4.0–6.0. maxVal is set before
                // minVal is lowered, so both use the original value.
                if (Math.Abs(maxVal - minVal) < 1e-10)
                {
                    maxVal = minVal + 1.0;
                    minVal -= 1.0;
                }

                return new ChannelProcessedData(
                    ctimes,
                    values,
                    minVal,
                    maxVal,
                    sampleRate
                );
            }
            finally
            {
                ArrayPool<double>.Shared.Return(outValues);
                ArrayPool<DateTime>.Shared.Return(outTimestamps);
            }
        }

        /// <summary>
        /// Logs counters at most once every 10 s. Since _lastLogTime starts at DateTime.MinValue,
        /// the first completed update logs.
        /// </summary>
        private void LogPeriodicStats(int channelCount)
        {
            var now = DateTime.UtcNow;
            if ((now - _lastLogTime).TotalSeconds < 10) return;

            _lastLogTime = now;

            DebugHelper.Log(
                DebugLevel.Info,
                "ProcessingEngine",
                $"📊 Stats: #{_updateCount} updates, " +
                $"{channelCount} canaux, " +
                $"durée={_lastUpdateMs}ms, " +
                $"snapshot #{_currentSnapshot.SequenceNumber}"
            );
        }

        /// <summary>
        /// Once the flag is set, Update returns at once. Dispose polls the in-progress flag up to
        /// 100 times at 10 ms, about one second, then publishes Empty either way.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            
            int waitCount = 0;
            while (Interlocked.CompareExchange(ref _updateInProgress, 0, 0) != 0 && waitCount++ < 100)
            {
                Thread.Sleep(10);
            }
            
            var emptySnapshot = ProcessedDataSnapshot.Empty;
            Interlocked.Exchange(ref _currentSnapshot, emptySnapshot);
            
            DebugHelper.Log(
                DebugLevel.Info,
                "ProcessingEngine",
                $"✅ Disposé — {_updateCount} updates effectués"
            );
        }
    }
}
