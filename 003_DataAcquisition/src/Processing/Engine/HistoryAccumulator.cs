/*
 * Keeps a rolling, time-thinned history of each channel's latest value from successive processed
 * snapshots, in a fixed ring of 1500 points. It returns that history as per-channel arrays with a
 * Y range for plotting. AddSnapshot records at most one point per minimum interval (history
 * duration / 1500), so a full ring spans roughly the configured duration. GetHistory copies the
 * ring out oldest first. One lock guards all mutable state, and the channel list only grows until
 * Clear or Dispose.
 */
using System;
using System.Collections.Generic;
using DataAcquisition.Helpers;
using DataAcquisition.Models;

namespace DataAcquisition.Processing.Engine
{
    public sealed class HistoryAccumulator : IDisposable
    {
        /// <summary>
        /// Ring capacity. Together with the duration it sets the recording interval; for example,
        /// the default 300 s gives 300 / 1500 = 0.2 s between points.
        /// </summary>
        private const int HISTORY_POINTS = 1500;
        private const double MIN_HISTORY_SECONDS = 60.0;
        private const double MAX_HISTORY_SECONDS = 86400.0;

        private readonly HistoryPoint[] _ring;
        /// <summary>
        /// Column order of every point's Values array: a name's index here is its slot in each
        /// point. New channels are appended, so points recorded earlier have shorter arrays.
        /// </summary>
        private readonly List<string> _channelNames = new List<string>();
        private readonly object _lock = new object();

        private int _writePos;
        private int _count;
        private double _historySeconds;
        private double _lastAddedCtime;
        private double _minIntervalSeconds;

        private bool _isDisposed;

        public double HistorySeconds
        {
            get => _historySeconds;
            // Clamps the value to 60–86400 s; for example, 30 becomes 60, with a 0.04 s interval.
            // It then empties the ring, since the stored points were thinned at the old interval.
            // The channel list is kept.
            set
            {
                lock (_lock)
                {
                    _historySeconds = Math.Max(MIN_HISTORY_SECONDS, Math.Min(value, MAX_HISTORY_SECONDS));
                    _minIntervalSeconds = _historySeconds / HISTORY_POINTS;
                    _writePos = 0;
                    _count = 0;
                    _lastAddedCtime = 0;
                }
            }
        }

        public int Count
        {
            get { lock (_lock) return _count; }
        }

        public HistoryAccumulator(double historySeconds = 300.0)
        {
            _ring = new HistoryPoint[HISTORY_POINTS];
            _historySeconds = Math.Max(MIN_HISTORY_SECONDS, Math.Min(historySeconds, MAX_HISTORY_SECONDS));
            _minIntervalSeconds = _historySeconds / HISTORY_POINTS;
        }

        public void AddSnapshot(ProcessedDataSnapshot snapshot)
        {
            // Ignores a null snapshot, a snapshot with no channel holding data, or one with a
            // non-positive end time. After Dispose, every call returns here.
            if (_isDisposed || snapshot == null || !snapshot.HasAnyData())
            {
                return;
            }

            double currentCtime = snapshot.GlobalCtimeEnd;
            if (currentCtime <= 0)
            {
                return;
            }

            lock (_lock)
            {
                // The first snapshot after a reset is always taken, because _lastAddedCtime is 0.
                // A later snapshot closer than the interval to the last recorded one, or earlier
                // than it, is dropped, not merged.
                if (_lastAddedCtime > 0 && (currentCtime - _lastAddedCtime) < _minIntervalSeconds)
                {
                    return;
                }

                // A channel is registered only once it carries data, in first-seen order, and only
                // once.
                foreach (var kvp in snapshot.Channels)
                {
                    if (kvp.Value.HasData && !_channelNames.Contains(kvp.Key))
                    {
                        _channelNames.Add(kvp.Key);
                    }
                }

                if (_channelNames.Count == 0)
                {
                    return;
                }

                var point = new HistoryPoint
                {
                    CTime = currentCtime,
                    Values = new double[_channelNames.Count]
                };

                for (int i = 0; i < _channelNames.Count; i++)
                {
                    // Records only each channel's newest downsampled value, the last of its
                    // PointCount points. A known channel that is missing or empty in this snapshot
                    // gets NaN, so the columns stay aligned.
                    if (snapshot.TryGetChannel(_channelNames[i], out var channelData) && channelData != null && channelData.HasData)
                    {
                        point.Values[i] = channelData.ValuesDownsampled[channelData.PointCount - 1];
                    }
                    else
                    {
                        point.Values[i] = double.NaN;
                    }
                }

                // Once the ring is full, this overwrites the oldest point, and _count stays at the
                // capacity.
                _ring[_writePos] = point;
                _writePos = (_writePos + 1) % HISTORY_POINTS;
                if (_count < HISTORY_POINTS)
                {
                    _count++;
                }

                _lastAddedCtime = currentCtime;
            }
        }

        public HistoryData GetHistory(string channelName = null)
        {
            lock (_lock)
            {
                if (_count == 0 || _channelNames.Count == 0)
                {
                    return new HistoryData
                    {
                        Ctimes = Array.Empty<double>(),
                        ValuesByChannel = new double[0][],
                        ChannelNames = Array.Empty<string>(),
                        PointCount = 0,
                        YMin = -1.0,
                        YMax = 1.0
                    };
                }

                var indices = new List<int>();
                var names = new List<string>();

                // An unknown channel name adds no index and falls through to the empty result
                // below.
                if (channelName != null)
                {
                    int idx = _channelNames.IndexOf(channelName);
                    if (idx >= 0)
                    {
                        indices.Add(idx);
                        names.Add(channelName);
                    }
                }
                else
                {
                    for (int i = 0; i < _channelNames.Count; i++)
                    {
                        indices.Add(i);
                        names.Add(_channelNames[i]);
                    }
                }

                if (indices.Count == 0)
                {
                    return new HistoryData
                    {
                        PointCount = 0,
                        Ctimes = Array.Empty<double>(),
                        ValuesByChannel = new double[0][],
                        ChannelNames = Array.Empty<string>(),
                        YMin = -1.0,
                        YMax = 1.0
                    };
                }

                var ctimes = new double[_count];
                var valuesByChannel = new double[indices.Count][];
                for (int i = 0; i < indices.Count; i++)
                {
                    valuesByChannel[i] = new double[_count];
                }

                // Index of the oldest point. With a full ring and _writePos 10 it is 10; with 5
                // points and _writePos 5 it is 0. Adding HISTORY_POINTS keeps the left operand of
                // the modulo non-negative.
                int startPos = (_writePos - _count + HISTORY_POINTS) % HISTORY_POINTS;
                double minVal = double.MaxValue;
                double maxVal = double.MinValue;

                for (int i = 0; i < _count; i++)
                {
                    int pos = (startPos + i) % HISTORY_POINTS;
                    var point = _ring[pos];
                    ctimes[i] = point.CTime;

                    for (int ci = 0; ci < indices.Count; ci++)
                    {
                        // A point recorded before a channel was registered has no slot for it, so
                        // that channel reads as NaN there.
                        double val = point.Values != null && indices[ci] < point.Values.Length
                            ? point.Values[indices[ci]]
                            : double.NaN;
                        valuesByChannel[ci][i] = val;
                        if (!double.IsNaN(val) && !double.IsInfinity(val))
                        {
                            if (val < minVal) minVal = val;
                            if (val > maxVal) maxVal = val;
                        }
                    }
                }

                // With no finite value, the range defaults to -1 to 1. A flat series, for example
                // all 3.0, is widened to 2.0–4.0 so the axis has a nonzero height.
                if (minVal == double.MaxValue) minVal = -1.0;
                if (maxVal == double.MinValue) maxVal = 1.0;
                if (Math.Abs(maxVal - minVal) < 1e-10)
                {
                    minVal -= 1.0;
                    maxVal += 1.0;
                }

                return new HistoryData
                {
                    Ctimes = ctimes,
                    ValuesByChannel = valuesByChannel,
                    ChannelNames = names.ToArray(),
                    PointCount = _count,
                    YMin = minVal,
                    YMax = maxVal
                };
            }
        }

        /// <summary>
        /// Marks the instance disposed so later snapshots are ignored. It zeroes the count and
        /// clears the channel list, so GetHistory returns the empty result. Unlike Clear, it leaves
        /// the stored point arrays and the last-added time in place.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }

            _isDisposed = true;

            lock (_lock)
            {
                _count = 0;
                _writePos = 0;
                _channelNames.Clear();
            }
        }

        /// <summary>
        /// Full reset: drops every stored point's array, the channel list and the interval anchor,
        /// so the next valid snapshot is recorded at once, then logs the duration and capacity. The
        /// duration itself is unchanged.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                for (int i = 0; i < HISTORY_POINTS; i++)
                {
                    _ring[i] = new HistoryPoint { CTime = 0, Values = null };
                }
                _writePos = 0;
                _count = 0;
                _channelNames.Clear();
                _lastAddedCtime = 0;

                DebugHelper.Log(
                    DebugLevel.Info,
                    "HistoryAccumulator",
                    $"🗑️ Accumulateur vidé - Durée: {_historySeconds}s, Points max: {HISTORY_POINTS}"
                );
            }
        }

        /// <summary>
        /// Result of GetHistory. ValuesByChannel[c][i] is channel ChannelNames[c] at Ctimes[i],
        /// oldest first. Every array is newly built for the call.
        /// </summary>
        public sealed class HistoryData
        {
            public double[] Ctimes { get; set; }
            public double[][] ValuesByChannel { get; set; }
            public string[] ChannelNames { get; set; }
            public int PointCount { get; set; }
            public double YMin { get; set; }
            public double YMax { get; set; }
        }

        private struct HistoryPoint
        {
            public double CTime;
            public double[] Values;
        }
    }
}
