/*
 * Wraps a PeakDetector to turn keyphasor samples into rotation speed and a per-timestamp phase
 * angle. ProcessSegment feeds each segment to the detector under a lock and folds the detector's
 * latest filtered interval into an exponentially smoothed period. When new crossings appear, it
 * replaces its own peak history with a copy of the detector's timestamps and trims that history by
 * count and time span. GetAngle and TryGetEnclosingPeaks then place a timestamp against that
 * history and the smoothed period. Frequency and RPM prefer the detector's filtered values, fall
 * back to the smoothed period, and report 0 once the detector has timed out.
 */
using System;
using System.Collections.Generic;
using DataAcquisition.Helpers;
namespace DataAcquisition.Processing.Core
{
    public class KeyphasorSynchronizer
    {
        /// <summary>
        /// Upper bound on entries kept in _peakHistory.
        /// </summary>
        private const int MAX_PEAK_HISTORY = 100;
        /// <summary>
        /// Span kept in _peakHistory, measured back from the newest peak in the same time units as
        /// the timestamps.
        /// </summary>
        private const double MAX_HISTORY_DURATION = 10.0;
        /// <summary>
        /// Copy of the detector's crossing timestamps in the order it recorded them; FindPeakBefore
        /// and TryGetEnclosingPeaks search it.
        /// </summary>
        private readonly List<double> _peakHistory = new List<double>();
        private readonly PeakDetector _peakDetector;
        private readonly object _lock = new object();
        private double _lastPeriod;
        /// <summary>
        /// Smoothed period; 0 means no interval has been seen yet, which makes GetAngle return 0
        /// and disables period extrapolation.
        /// </summary>
        private double _averagePeriod;

        public double Threshold
        {
            get => _peakDetector.Threshold;
            set => _peakDetector.Threshold = value;
        }

        public double LastPeriod { get { lock (_lock) { return _lastPeriod; } } }
        public double AveragePeriod { get { lock (_lock) { return _averagePeriod; } } }

        public string EdgeType
        {
            get => _peakDetector.EdgeType;
            set => _peakDetector.EdgeType = value;
        }

        public double Frequency
        {
            get
            {
                if (_peakDetector.IsTimedOut()) return 0;

                double frequency = _peakDetector.GetCurrentFrequency();
                if (frequency > 0) return frequency;

                // Fallback from the smoothed period: an average period of 0.05 s gives 20 Hz.
                lock (_lock) return _averagePeriod > 0 ? 1.0 / _averagePeriod : 0;
            }
        }

        public double RPM
        {
            get
            {
                if (_peakDetector.IsTimedOut()) return 0;

                double rpm = _peakDetector.GetCurrentRPM();
                if (rpm > 0) return rpm;

                // Reached only when the detector's filtered RPM is not positive, so Frequency ends
                // up on its smoothed-period branch: 20 Hz gives 1200 RPM.
                return Frequency * 60.0;
            }
        }

        public int PeakCount => _peakDetector.GetStats().PeakCount;

        public double LastPeakTimestamp => _peakDetector.GetStats().LastPeakTimestamp;

        public bool IsTimedOut => _peakDetector.IsTimedOut();

        public double TimeSinceLastPeak => _peakDetector.GetStats().TimeSinceLastPeak;

        public double RawRPM => _peakDetector.GetRawRPM();

        public KeyphasorSynchronizer(double threshold, double hysteresis = 0.1)
        {
            _peakDetector = new PeakDetector(threshold, hysteresis);
        }

        public void ProcessSegment(DataStructures.SignalSegment segment)
        {
            if (segment.IsEmpty) return;

            lock (_lock)
            {
                DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                    $"ProcessSegment: {segment.Length} samples, Threshold={Threshold}",
                    "ProcessSegment", 165);

                // LOG: État AVANT le traitement
                int peaksBefore = _peakDetector.GetStats().PeakCount;

                // All threshold, hysteresis and lockout logic runs inside the detector; this class
                // only reads its results afterwards.
                _peakDetector.ProcessSegment(segment);

                // LOG: État APRÈS le traitement
                var statsAfter = _peakDetector.GetStats();
                int peaksAfter = statsAfter.PeakCount;
                // The detector counts every crossing it hands to its confirmation step, including
                // ones it rejects as too close, so this can be positive without any interval
                // changing.
                int newPeaks = peaksAfter - peaksBefore;

                DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                    $"PeakDetector: {peaksBefore} → {peaksAfter} (+{newPeaks} pics)",
                    "ProcessSegment", 180);

                // Mettre à jour la période
                if (statsAfter.LastValidInterval > 0)
                {
                    // LastValidInterval persists between segments, so the same value is blended in
                    // again on every non-empty segment, whether or not new peaks arrived.
                    _lastPeriod = statsAfter.LastValidInterval;

                    if (_averagePeriod <= 0)
                        _averagePeriod = _lastPeriod;
                    else
                        _averagePeriod = 0.8 * _averagePeriod + 0.2 * _lastPeriod;

                    DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                        $"Période: {_averagePeriod:F4}s → RPM={RPM:F1}",
                        "ProcessSegment", 197);
                }

                // Synchroniser avec l'historique
                if (newPeaks > 0)
                {
                    List<double> allPeaks = _peakDetector.GetAllPeakTimestamps();

                    // The history is replaced rather than appended, so it mirrors the detector's
                    // capped list before CleanupHistory trims it further.
                    _peakHistory.Clear();
                    _peakHistory.AddRange(allPeaks);

                    CleanupHistory();

                    DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                        $"Historique synchronisé: {_peakHistory.Count} pics depuis PeakDetector",
                        "ProcessSegment", 215);
                }
            }
        }

        public double GetTimeFromLastPeak(double timestamp)
        {
            var stats = _peakDetector.GetStats();

            // The detector reports -1 before its first confirmed crossing; that case yields 0.
            if (stats.LastPeakTimestamp < 0)
                return 0;

            return timestamp - stats.LastPeakTimestamp;
        }

        /// <summary>
        /// Angle de phase (0-360°) pour cross-spectre.
        /// θ = ((t - peakBefore) % period) / period * 360
        /// </summary>
        public double GetAngle(double timestamp)
        {
            lock (_lock)
            {
                if (_peakDetector.IsTimedOut())
                {
                    DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                        $"GetAngle: TIMEOUT → angle=0",
                        "GetAngle", 246);
                    return 0;
                }

                var stats = _peakDetector.GetStats();
                // Needs at least two crossings and a smoothed period, since the angle is a
                // fraction of that period.
                if (stats.PeakCount < 2 || _averagePeriod <= 0)
                {
                    DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                        $"GetAngle: Pas assez de pics ({stats.PeakCount}) ou période invalide",
                        "GetAngle", 256);
                    return 0;
                }

                // FindPeakBefore may extrapolate backwards by whole periods when the timestamp
                // predates every known peak.
                double peakBefore = FindPeakBefore(timestamp);

                if (peakBefore < 0)
                {
                    DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                        $"GetAngle: Aucun pic avant timestamp={timestamp:F4}",
                        "GetAngle", 268);
                    return 0;
                }

                double Tx = timestamp - peakBefore;
                double Tt = _averagePeriod;

                // A gap of more than 1.5 periods, or a reference peak after the timestamp, is
                // treated as unusable and gives 0.
                if (Tx < 0 || Tx > Tt * 1.5)
                {
                    DebugHelper.Log(DebugLevel.Debug, "KeyphasorSynchronizer",
                        $"GetAngle: Tx={Tx:F4} hors limite (période={Tt:F4})",
                        "GetAngle", 283);
                    return 0;
                }

                // Example: peak at 10.000 s, timestamp 10.013 s, period 0.052 s gives 0.25 × 360 =
                // 90°. Tx can reach 1.5 periods, so values from 360° to 540° are wrapped: Tx = 1.2
                // periods gives 432°, which becomes 72°.
                double angle = (Tx / Tt) * 360.0;
                while (angle < 0) angle += 360.0;
                while (angle >= 360) angle -= 360.0;

                DebugHelper.Log(DebugLevel.Trace, "KeyphasorSynchronizer",
                    $"GetAngle: t={timestamp:F4}, peakBefore={peakBefore:F4}, " +
                    $"Tx={Tx:F4}, Tt={Tt:F4}, θ={angle:F1}°",
                    "GetAngle", 295);

                return angle;
            }
        }

        /// <summary>
        /// Returns the reference peak for a timestamp, or -1 when none can be found or derived.
        /// Callers hold _lock.
        /// </summary>
        private double FindPeakBefore(double timestamp)
        {
            if (_peakHistory.Count >= 1)
            {
                // Scans from newest to oldest and returns the latest peak at or before the
                // timestamp.
                for (int i = _peakHistory.Count - 1; i >= 0; i--)
                {
                    if (_peakHistory[i] <= timestamp)
                        return _peakHistory[i];
                }

                // Here every stored peak is later than the timestamp, so the result is one period
                // before the oldest peak. It can still be after the timestamp, which GetAngle then
                // rejects through Tx < 0.
                if (_peakHistory[0] > timestamp && _averagePeriod > 0)
                    return _peakHistory[0] - _averagePeriod;
            }

            // Reached only with an empty history; the detector's last confirmed crossing is used
            // instead.
            var stats = _peakDetector.GetStats();
            double lastPeak = stats.LastPeakTimestamp;

            if (lastPeak < 0) return -1;

            if (timestamp >= lastPeak) return lastPeak;

            if (_averagePeriod > 0)
            {
                // Steps back whole periods until the result is at or before the timestamp: last
                // peak 10.00 s, timestamp 9.93 s, period 0.05 s gives ceil(1.4) = 2, so the result
                // is 9.90 s.
                int n = (int)Math.Ceiling((lastPeak - timestamp) / _averagePeriod);
                return lastPeak - n * _averagePeriod;
            }

            return -1;
        }

        public bool TryGetEnclosingPeaks(double timestamp, out double peakBefore, out double peakAfter)
        {
            peakBefore = 0;
            peakAfter = 0;

            lock (_lock)
            {
                if (_peakHistory.Count < 2)
                    return false;

                // Linear scan for the adjacent pair with before <= timestamp < after. This assumes
                // the history is in increasing time order.
                for (int i = 0; i < _peakHistory.Count - 1; i++)
                {
                    if (_peakHistory[i] <= timestamp && _peakHistory[i + 1] > timestamp)
                    {
                        peakBefore = _peakHistory[i];
                        peakAfter = _peakHistory[i + 1];
                        return true;
                    }
                }

                // Past the newest peak, the next peak is predicted one smoothed period ahead. If
                // the period is still 0, both outputs are equal.
                if (timestamp >= _peakHistory[_peakHistory.Count - 1])
                {
                    peakBefore = _peakHistory[_peakHistory.Count - 1];
                    peakAfter = peakBefore + _averagePeriod;
                    return true;
                }

                return false;
            }
        }

        public List<double> GetPeakHistory()
        {
            lock (_lock)
            {
                // Returns a copy so callers can iterate it outside the lock while ProcessSegment
                // replaces the list.
                return new List<double>(_peakHistory);
            }
        }

        /// <summary>
        /// Called from ProcessSegment while _lock is held.
        /// </summary>
        private void CleanupHistory()
        {
            // Two entries or fewer are always kept.
            if (_peakHistory.Count <= 2) return;

            while (_peakHistory.Count > MAX_PEAK_HISTORY)
                _peakHistory.RemoveAt(0);

            if (_peakHistory.Count >= 2)
            {
                // Example: newest peak at 25.0 s gives cutoff 15.0 s; older entries are dropped,
                // but at least two are always kept.
                double cutoff = _peakHistory[_peakHistory.Count - 1] - MAX_HISTORY_DURATION;
                while (_peakHistory.Count > 2 && _peakHistory[0] < cutoff)
                    _peakHistory.RemoveAt(0);
            }
        }

        public void Reset()
        {
            lock (_lock)
            {
                _peakHistory.Clear();
                // The detector is reset together with this class's state so the history and the
                // smoothed period do not outlive the crossings they came from.
                _peakDetector.Reset();
                _lastPeriod = 0;
                _averagePeriod = 0;
            }
        }

        public override string ToString()
        {
            var stats = _peakDetector.GetStats();
            // Reads _lastPeriod without taking _lock.
            if (_peakDetector.IsTimedOut())
                return $"Keyphasor: TIMEOUT ({stats.TimeSinceLastPeak:F1}s), RPM=0";

            return $"Keyphasor: {stats.PeakCount} peaks, Period={_lastPeriod:F4}s, RPM={RPM:F1}";
        }
    }
}
