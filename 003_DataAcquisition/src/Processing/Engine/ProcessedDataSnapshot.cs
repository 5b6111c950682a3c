/*
 * Immutable result of one processing pass: the processed data of each channel keyed by name, plus
 * when it was produced and the chart-time span it covers. Readers can call IsNewerThan with the
 * last SequenceNumber they saw to detect a newer pass. Empty is the shared placeholder before any
 * data exists.
 */
using System;
using System.Collections.Generic;

namespace DataAcquisition.Processing.Engine
{
    public sealed class ProcessedDataSnapshot
    {
        /// <summary>
        /// Holds no channels and sequence 0, so HasAnyData is false and IsNewerThan(0) is false for
        /// it.
        /// </summary>
        public static readonly ProcessedDataSnapshot Empty = new ProcessedDataSnapshot(
            new Dictionary<string, ChannelProcessedData>(),
            DateTime.MinValue,
            0,
            0,
            0,
            0
        );

        public IReadOnlyDictionary<string, ChannelProcessedData> Channels { get; }
        public DateTime Timestamp { get; }
        public long SequenceNumber { get; }
        public double ViewportSeconds { get; }
        public double GlobalCtimeStart { get; }
        public double GlobalCtimeEnd { get; }
        public int ActiveChannelCount { get; }

        public ProcessedDataSnapshot(
            Dictionary<string, ChannelProcessedData> channels,
            DateTime timestamp,
            long sequenceNumber,
            double viewportSeconds,
            double globalCtimeStart,
            double globalCtimeEnd)
        {
            // Holds the given dictionary by reference, without copying it. ActiveChannelCount is
            // counted once here and does not follow later changes to that dictionary.
            Channels = channels ?? throw new ArgumentNullException(nameof(channels));
            Timestamp = timestamp;
            SequenceNumber = sequenceNumber;
            ViewportSeconds = viewportSeconds;
            GlobalCtimeStart = globalCtimeStart;
            GlobalCtimeEnd = globalCtimeEnd;

            int active = 0;
            foreach (var cd in channels.Values)
            {
                if (cd.HasData) active++;
            }
            ActiveChannelCount = active;
        }

        /// <summary>
        /// Returns true as soon as one channel has data, and false for Empty.
        /// </summary>
        public bool HasAnyData()
        {
            foreach (var kvp in Channels)
            {
                if (kvp.Value.HasData) return true;
            }
            return false;
        }

        public bool TryGetChannel(string channelName, out ChannelProcessedData data)
        {
            return Channels.TryGetValue(channelName, out data);
        }

        public bool IsNewerThan(long sequenceNumber)
        {
            return SequenceNumber > sequenceNumber;
        }

        public override string ToString()
        {
            return $"Snapshot #{SequenceNumber} — {ActiveChannelCount} canaux — {Timestamp:HH:mm:ss.fff}";
        }
    }
}
