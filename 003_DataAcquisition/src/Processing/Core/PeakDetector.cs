/*
 * Runs samples through a hysteresis threshold state machine to find one crossing per pulse, then
 * turns the spacing between confirmed crossings into a filtered RPM. AddSample records the sample
 * time and calls DetectCrossing. Depending on EdgeType, DetectCrossing timestamps either the
 * interpolated rising crossing of Threshold or the interpolated falling crossing of the lower
 * hysteresis level, and passes it to OnPeakConfirmed. That method rejects intervals that are too
 * short, resets or median-filters the interval history, rate-limits the result and arms a lockout
 * window that DetectCrossing honours. RPM, frequency and timeout are measured against the latest
 * sample's timestamp, so they change only as samples arrive.
 */
using System;
using System.Collections.Generic;
using ChartDirector;
using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;

namespace DataAcquisition.Processing.Core
{
    public class PeakDetector
    {
        private enum DetectorState { Below, Above }

        /// <summary>
        /// Whether the signal is currently inside a pulse (Above) or waiting for the next one
        /// (Below).
        /// </summary>
        private DetectorState _state;
        /// <summary>
        /// Rising mode only: interpolated time of the Threshold crossing for the current pulse. It
        /// is reported as the peak time once the signal drops back to the low level.
        /// </summary>
        private double _crossingUpTimestamp;
        /// <summary>
        /// Highest sample seen during the current pulse, compared against ExpectedAmplitude when
        /// the pulse ends.
        /// </summary>
        private double _currentPeakValue;
        private double _prevValue;
        private double _prevTimestamp;
        private bool _hasPrevious;

        /// <summary>
        /// Time of the latest sample; it is the clock for timeout and for time-since-last-peak.
        /// </summary>
        private double _currentTimestamp;
        /// <summary>
        /// Incremented for every crossing reaching OnPeakConfirmed, including ones later rejected.
        /// </summary>
        private int _peakCount;
        /// <summary>
        /// While a new pulse is being awaited, crossings before this time are ignored.
        /// </summary>
        private double _lockoutUntil;
        private readonly string _channelName;
        private int _consecutiveRejects = 0;

        /// <summary>
        /// Most recent accepted intervals, up to 15; input of the median filter.
        /// </summary>
        private CircularBuffer<double> _intervalHistory;
        private const int MAX_PEAK_TIMESTAMPS = 100;

        private double _filteredRPM;
        private double _rawRPM;
        private double _lastFilteredInterval;
        /// <summary>
        /// -1 means no crossing has been accepted as a reference yet.
        /// </summary>
        private double _lastConfirmedCrossingTime = -1;

        /// <summary>
        /// Every crossing passed to OnPeakConfirmed, rejected ones included, capped at 100 by
        /// dropping the oldest.
        /// </summary>
        private List<double> _peakTimestamps = new List<double>();

        #region Propriétés publiques (pour KeyphasorSynchronizer)

        /// <summary>Seuil de détection</summary>
        public double Threshold { get; set; }

        /// <summary>Hystérésis (0.0 à 1.0). Défaut = 0.3.</summary>
        public double Hysteresis { get; set; }

        /// <summary>Timeout en secondes (override du calcul adaptatif)</summary>
        public double TimeoutSeconds { get; set; }

        /// <summary>Amplitude attendue pour validation des pics (0 = désactivée)</summary>
        public double ExpectedAmplitude { get; set; } = 1.0;

        /// <summary>Taille médiane filter. Défaut = 11.</summary>
        public int MedianFilterSize { get; set; } = 11;

        /// <summary>Changement max d'interval entre pics consécutifs (fraction). Défaut = 0.3.</summary>
        public double MaxRPMChangeRate { get; set; } = 0.3;

        /// <summary>Ratio lockout : lockout = interval × ratio. Défaut = 0.3.</summary>
        public double LockoutRatio { get; set; } = 0.3;

        /// <summary>Ratio hauteur min pour confirmation (fraction de l'amplitude). Défaut = 0.5.</summary>
        public double PeakHeightRatio { get; set; } = 0.5;

        #endregion
        /// <summary>
        /// Only the exact string "Falling" selects falling-edge mode; any other value behaves as
        /// rising.
        /// </summary>
        public string EdgeType { get; set; } = "Rising";

        #region Constructeur et propriétés

        public PeakDetector(double threshold = 0.5, double hysteresis = 0.3, string channelName = "?")
        {
            Threshold = threshold;
            // Hysteresis is clamped to [0.05, 0.9] here but not in the property setter. With
            // threshold 0.5 and hysteresis 0.1, the low level is 0.45.
            Hysteresis = Math.Max(0.05, Math.Min(0.9, hysteresis));
            // Holds 15 intervals; the median uses the newest min(count, MedianFilterSize) of them.
            _intervalHistory = new CircularBuffer<double>(15);
        }

        #endregion

        #region Traitement des échantillons

        public void AddSample(double value, double timestamp)
        {
            _currentTimestamp = timestamp;

            // The first sample only seeds the previous value, since a crossing needs two samples.
            if (!_hasPrevious)
            {
                _prevValue = value;
                _prevTimestamp = timestamp;
                _hasPrevious = true;
                return;
            }

            DetectCrossing(value, timestamp);
        }

        public void ProcessSegment(SignalSegment segment)
        {
            if (segment.IsEmpty || segment.Length == 0)
                return;

            for (int i = 0; i < segment.Length; i++)
            {
                // Converted with ChartDirector's Chart.CTime. Later calculations treat these
                // values as seconds, as in RPM = 60 / interval.
                double timestamp = Chart.CTime(segment.Timestamps[i]);
                AddSample(segment.Samples[i],timestamp);
            }
        }

        #endregion

        #region Calcul RPM

        public double GetCurrentRPM(int pulsesPerRevolution = 1)
        {
            // Values below 1 are treated as one pulse per revolution.
            if (pulsesPerRevolution < 1) pulsesPerRevolution = 1;

            if (IsTimedOut())
                return 0;

            return _filteredRPM / pulsesPerRevolution;
        }

        public double GetCurrentFrequency()
        {
            if (IsTimedOut())
                return 0;

            // Derived from the filtered RPM, with no pulses-per-revolution division.
            return _filteredRPM / 60.0;
        }

        public double GetRawRPM()
        {
            if (IsTimedOut())
                return 0;

            return _rawRPM;
        }

        public double CalculateRPM(SignalSegment segment, int pulsesPerRevolution = 1)
        {
            ProcessSegment(segment);
            return GetCurrentRPM(pulsesPerRevolution);
        }

        #endregion

        #region Timeout

        public bool IsTimedOut()
        {
            // Counts as timed out until two crossings have been counted and one is held as
            // reference.
            if (_peakCount < 2 || _lastConfirmedCrossingTime < 0)
                return true;

            double elapsed = _currentTimestamp - _lastConfirmedCrossingTime;

            double adaptiveTimeout;
            if (_lastFilteredInterval > 0)
            {
                // Allows three filtered intervals, but never less than 2 s: a 1.0 s interval gives
                // 3.0 s, and a 0.05 s interval gives 2.0 s.
                adaptiveTimeout = Math.Max(2.0, _lastFilteredInterval * 3.0);
            }
            else
            {
                adaptiveTimeout = 5.0;
            }

            // TimeoutSeconds can only lengthen the adaptive timeout, never shorten it.
            double timeout = TimeoutSeconds > 0
                ? Math.Max(TimeoutSeconds, adaptiveTimeout)
                : adaptiveTimeout;

            return elapsed > timeout;
        }

        #endregion

        #region Reset et Stats

        public void Reset()
        {
            _state = DetectorState.Below;
            _crossingUpTimestamp = 0;
            _currentPeakValue = 0;
            _prevValue = 0;
            _prevTimestamp = 0;
            _hasPrevious = false;
            _lastConfirmedCrossingTime = -1;
            _currentTimestamp = 0;
            _peakCount = 0;
            _filteredRPM = 0;
            _rawRPM = 0;
            _lastFilteredInterval = 0;
            _consecutiveRejects = 0;

            _lockoutUntil = 0;
            _intervalHistory.Clear();
            _peakTimestamps.Clear();
        }

        public PeakDetectorStats GetStats()
        {
            // -1 when no crossing is held or no sample has been processed.
            double timeSinceLast = (_lastConfirmedCrossingTime >= 0 && _currentTimestamp > 0)
                ? _currentTimestamp - _lastConfirmedCrossingTime
                : -1;

            // SamplesSinceLastPeak and BufferCount are always reported as 0.
            return new PeakDetectorStats
            {
                LastPeakTimestamp = _lastConfirmedCrossingTime,
                SamplesSinceLastPeak = 0,
                IsAboveThreshold = (_state == DetectorState.Above),
                HasState = _hasPrevious,
                LastValidInterval = _lastFilteredInterval,
                PeakCount = _peakCount,
                CurrentTimestamp = _currentTimestamp,
                TimeSinceLastPeak = timeSinceLast,
                CurrentFrequency = GetCurrentFrequency(),
                CurrentRPM = GetCurrentRPM(),
                BufferCount = 0
            };
        }

        public List<double> GetAllPeakTimestamps()
        {
            return new List<double>(_peakTimestamps);
        }

        #endregion

        #region Détection de Passages

        private void DetectCrossing(double currValue, double currTimestamp)
        {
            double tHigh = Threshold;
            // Hysteresis band: enter a pulse at tHigh, leave it at tLow, so noise near a single
            // level cannot produce repeated crossings.
            double tLow = Threshold * (1.0 - Hysteresis);

            // Falling mode enters Above at tHigh and reports the interpolated tLow crossing on the
            // way down. No amplitude check is made.
            if (EdgeType == "Falling")
            {
                if (_state == DetectorState.Above)
                {
                    // The lockout is checked in the Above state here, unlike rising mode, which
                    // checks it while awaiting a pulse.
                    if (currTimestamp < _lockoutUntil)
                    {
                        _prevValue = currValue;
                        _prevTimestamp = currTimestamp;
                        return;
                    }

                    // Requiring the previous sample above tLow places the crossing between these
                    // two samples for interpolation.
                    if (currValue <= tLow && _prevValue > tLow)
                    {
                        double revTimestamp = InterpolateCrossing(_prevValue, _prevTimestamp,
                            currValue, currTimestamp, tLow);
                        _state = DetectorState.Below;
                        OnPeakConfirmed(revTimestamp, currTimestamp);
                    }
                }
                else
                {
                    if (currValue >= tHigh)
                        _state = DetectorState.Above;
                }
            }
            else
            {
                if (_state == DetectorState.Below)
                {
                    if (currTimestamp < _lockoutUntil)
                    {
                        _prevValue = currValue;
                        _prevTimestamp = currTimestamp;
                        return;
                    }

                    // Requiring the previous sample below tHigh places the crossing between these
                    // two samples for interpolation.
                    if (currValue >= tHigh && _prevValue < tHigh)
                    {
                        _crossingUpTimestamp = InterpolateCrossing(_prevValue, _prevTimestamp,
                            currValue, currTimestamp, tHigh);
                        _currentPeakValue = currValue;
                        _state = DetectorState.Above;
                    }
                }
                else
                {
                    if (currValue > _currentPeakValue)
                        _currentPeakValue = currValue;

                    // Dropping to tLow ends the pulse. The reported time is still the earlier
                    // rising crossing, not this sample's time.
                    if (currValue <= tLow)
                    {
                        bool amplitudeOk = true;
                        if (ExpectedAmplitude > tHigh)
                        {
                            // Example: tHigh 0.5, ExpectedAmplitude 1.0, PeakHeightRatio 0.5 gives
                            // a minimum peak of 0.75, so a pulse that tops out at 0.7 is dropped.
                            // The check is skipped when ExpectedAmplitude is not above tHigh.
                            double minPeak = tHigh + (ExpectedAmplitude - tHigh) * PeakHeightRatio;
                            amplitudeOk = (_currentPeakValue >= minPeak);
                        }

                        if (amplitudeOk)
                        {
                            OnPeakConfirmed(_crossingUpTimestamp, currTimestamp);
                        }

                        // The state resets whether or not the pulse passed the amplitude check.
                        _state = DetectorState.Below;
                        _currentPeakValue = 0;
                    }
                }
            }

            // The lockout branches update these values themselves before returning early.
            _prevValue = currValue;
            _prevTimestamp = currTimestamp;
        }

        #endregion

        #region Gestion des Pics Confirmés

        private void OnPeakConfirmed(double crossingTime, double currentTime)
        {
            // The count and the timestamp list are updated before any validation, so rejected
            // crossings appear in both.
            _peakCount++;

            _peakTimestamps.Add(crossingTime);
            while (_peakTimestamps.Count > MAX_PEAK_TIMESTAMPS)
                _peakTimestamps.RemoveAt(0);

            // The first crossing only becomes the reference; an interval needs two.
            if (_lastConfirmedCrossingTime < 0)
            {
                _lastConfirmedCrossingTime = crossingTime;
                return;
            }

            double interval = crossingTime - _lastConfirmedCrossingTime;

            // Intervals of 0.5 ms or less are dropped without moving the reference time.
            if (interval <= 0.0005)
                return;

            // VALIDATION: rejeter les intervals trop courts
            if (_lastFilteredInterval > 0)
            {
                double intervalRatio = interval / _lastFilteredInterval;
                const double MIN_INTERVAL_RATIO = 0.20;

                // Example: reference 0.050 s and interval 0.008 s give a ratio of 0.16, which is
                // rejected. The lockout runs until currentTime + 0.015 s, and the reference time
                // stays put, so the next interval is measured from the last accepted crossing.
                if (intervalRatio < MIN_INTERVAL_RATIO)
                {
                    _lockoutUntil = currentTime + (_lastFilteredInterval * LockoutRatio);
                    DebugHelper.Log(DebugLevel.Debug, "PeakDetector",
                        $"⚠️ Faux pic rejeté: interval={interval*1000:F1}ms" +
                        $" ref={_lastFilteredInterval*1000:F1}ms ratio={intervalRatio:F3}",
                        "OnPeakConfirmed", 414);
                    return;
                }
            }

            // Pic valide confirmé
            _lastConfirmedCrossingTime = crossingTime;

            // Calcul RPM brut
            double instantRPM = 60.0 / interval;

            // Unfiltered RPM from this single interval, exposed through GetRawRPM.
            _rawRPM = instantRPM;

            // CHANGEMENT MAX entre pics consécutifs
            if (_lastFilteredInterval > 0 && _intervalHistory.Count >= 3)
            {
                // With three or more intervals held, a relative jump above MaxRPMChangeRate
                // restarts the history at the new interval. Example: 0.050 s to 0.070 s is a 0.4
                // change, above 0.3, so filtering restarts at 0.070 s (about 857 RPM).
                double change = Math.Abs(interval - _lastFilteredInterval) / _lastFilteredInterval;
                if (change > MaxRPMChangeRate)
                {
                    // Saut trop important : réinitialisation de l'historique
                    _intervalHistory.Clear();
                    _intervalHistory.Add(interval);
                    _lastFilteredInterval = interval;
                    _filteredRPM = 60.0 / interval;
                    _lockoutUntil = currentTime + (_lastFilteredInterval * LockoutRatio);
                    return;
                }
            }

            _intervalHistory.Add(interval);

            // The first two intervals are taken directly, because the median needs three.
            if (_intervalHistory.Count < 3)
            {
                _lastFilteredInterval = interval;
                _filteredRPM = instantRPM;
                _lockoutUntil = currentTime + (interval * LockoutRatio);
                return;
            }

            // Médiane + rate limit
            double medianInterval = ComputeMedianInterval();
            double finalInterval;

            if (_lastFilteredInterval > 0)
            {
                // Rate limit on the median: with last 0.050 s, a median of 0.060 s (change 0.010,
                // at most 0.015) is kept, while 0.070 s is capped at 0.050 × 1.3 = 0.065 s.
                double maxAllowedChange = _lastFilteredInterval * MaxRPMChangeRate;
                double change = Math.Abs(medianInterval - _lastFilteredInterval);

                if (change > maxAllowedChange)
                {
                    double direction = medianInterval > _lastFilteredInterval ? 1.0 : -1.0;
                    finalInterval = _lastFilteredInterval * (1.0 + direction * MaxRPMChangeRate);
                }
                else
                {
                    finalInterval = medianInterval;
                }
            }
            else
            {
                finalInterval = medianInterval;
            }

            _lastFilteredInterval = finalInterval;
            _filteredRPM = 60.0 / finalInterval;
            // The lockout is measured from the sample that confirmed the crossing, not from the
            // crossing time itself.
            _lockoutUntil = currentTime + (_lastFilteredInterval * LockoutRatio);
        }

        #endregion

        #region Interpolation Linéaire

        /// <summary>
        /// Linear interpolation of the threshold time between two samples: 0.4 at 1.000 s and 0.6
        /// at 1.001 s with threshold 0.5 give 1.0005 s. Equal values return t2, and the fraction is
        /// clamped so the result stays within [t1, t2].
        /// </summary>
        private double InterpolateCrossing(double v1, double t1, double v2, double t2,
                                           double threshold)
        {
            double dv = v2 - v1;
            if (Math.Abs(dv) < 1e-15)
                return t2;

            double fraction = (threshold - v1) / dv;
            fraction = Math.Max(0.0, Math.Min(1.0, fraction));

            return t1 + fraction * (t2 - t1);
        }

        #endregion

        #region Filtre Médian

        private double ComputeMedianInterval()
        {
            int count = _intervalHistory.Count;
            if (count == 0) return 0;
            if (count == 1) return _intervalHistory[0];

            // Only the newest window entries are used, so an older part of the 15-entry history is
            // ignored when MedianFilterSize is smaller.
            int window = Math.Min(count, MedianFilterSize);
            double[] temp = new double[window];

            for (int i = 0; i < window; i++)
            {
                // count - window + i starts at the oldest entry of the newest window, read through
                // the ring buffer's oldest-first indexer.
                temp[i] = _intervalHistory[count - window + i];
            }

            // Insertion sort on the copy, which leaves the history's order intact.
            for (int i = 1; i < window; i++)
            {
                double key = temp[i];
                int j = i - 1;
                while (j >= 0 && temp[j] > key)
                {
                    temp[j + 1] = temp[j];
                    j--;
                }
                temp[j + 1] = key;
            }

            // An even window averages the two middle values: sorted [0.049, 0.050, 0.051, 0.060]
            // gives 0.0505.
            if (window % 2 == 0)
                return (temp[(window / 2) - 1] + temp[window / 2]) / 2.0;
            else
                return temp[window / 2];
        }

        #endregion

        #region Méthodes de compatibilité (API inchangée)

        /// <summary>
        /// Each compatibility method processes the segment before reading, so calling two of them
        /// on the same segment feeds its samples twice.
        /// </summary>
        public List<double> DetectPeaks(SignalSegment segment)
        {
            ProcessSegment(segment);
            return GetAllPeakTimestamps();
        }

        public double CalculateAverageFrequency(SignalSegment segment)
        {
            ProcessSegment(segment);
            return GetCurrentFrequency();
        }

        public double GetInstantaneousFrequency(SignalSegment segment)
        {
            ProcessSegment(segment);
            return GetCurrentFrequency();
        }

        public double GetInstantaneousRPM(SignalSegment segment, int pulsesPerRevolution = 1)
        {
            return CalculateRPM(segment, pulsesPerRevolution);
        }

        public List<double> DetectPeakIntervals(SignalSegment segment)
        {
            ProcessSegment(segment);
            List<double> result = new List<double>();
            // Returns at most one value, the current filtered interval, not every interval in the
            // segment.
            if (_lastFilteredInterval > 0)
                result.Add(_lastFilteredInterval);
            return result;
        }

        #endregion
    }
}
