/*
 * Reduces each snapshot of per-channel sample segments to one trend point per visible channel.
 * Real channels are collapsed with a named statistic over their samples. Virtual channels are
 * routed to the shared VirtualSignalCalculator for speed, frequency or balance angle. Keyphasor
 * channels are registered with that calculator once, with a threshold and hysteresis derived from
 * the first segment seen, and the set of registered names is the only state kept between snapshots
 * until Reset clears it. Failures are logged and turn into a value of 0 or a partial result rather
 * than an exception.
 */
using DataAcquisition.DataStructures;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Core;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using ChartDirector;

namespace DataAcquisition.Processing.Statistics
{
    public class TrendSignalProcessor
    {
        private readonly string _chartId;
        private readonly VirtualSignalCalculator _virtualCalculator;
        private readonly IUnifiedCacheService _unifiedCache;
        private double _sampleRate;
        private readonly object _configLock = new();
        /// <summary>
        /// Keyphasor names already registered with the calculator. This set is shared by the
        /// speed/frequency path and the balance-angle path, so whichever path registers a channel
        /// first fixes its threshold.
        /// </summary>
        private readonly HashSet<string> _registeredKeyphasors = new();

        public TrendSignalProcessor(string chartId, VirtualSignalCalculator virtualCalculator, double sampleRate, IUnifiedCacheService unifiedCache)
        {
            _chartId = chartId;
            _virtualCalculator = virtualCalculator;
            _sampleRate = sampleRate;
            _unifiedCache = unifiedCache;
            
            DebugHelper.Log(DebugLevel.Info, "TrendSignalProcessor", 
                $"✅ Créé pour chart {chartId}, SampleRate={sampleRate}Hz");
        }

        public void Configure(double sampleRate)
        {
            _sampleRate = sampleRate;
        }

        /// <summary>
        /// All points carry the caller's timestamp and are keyed by ChannelName. Null inputs give
        /// an empty dictionary. A real channel that is missing or empty is left out, while a
        /// virtual channel always gets a point (0 if its source is missing). An exception inside
        /// the loop ends it and returns the points built so far.
        /// </summary>
        public Dictionary<string, TrendDataPoint> ProcessSnapshot(
            Dictionary<string, SignalSegment> signals,
            List<TrendChannelConfig> channelConfigs,
            double timestamp)
        {
            var result = new Dictionary<string, TrendDataPoint>();
            
            if (signals == null || channelConfigs == null)
            {
                return result;
            }

            try
            {
                foreach (var config in channelConfigs)
                {
                    if (!config.IsVisible) continue;

                    double value;

                    // Signaux virtuels
                    if (VirtualChannelHelper.IsVirtualChannel(config.ChannelName))
                    {
                        // Virtual channels are resolved by their virtual type rather than reduced
                        // by the statistic; the point still records config.FunctionType.
                        value = CalculateVirtualValue(config.ChannelName, signals, config.FunctionType);
                    }
                    else
                    {
                        if (!signals.TryGetValue(config.ChannelName, out var segment) || segment.IsEmpty)
                            continue;

                        value = CalculateStatistic(segment.Samples, config.FunctionType);
                    }

                    result[config.ChannelName] = new TrendDataPoint
                    {
                        Timestamp = timestamp,
                        Value = value,
                        FunctionType = config.FunctionType
                    };
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendSignalProcessor", ex, "Erreur ProcessSnapshot");
            }

            return result;
        }

        /// <summary>
        /// The function name is matched case-insensitively. A null or unknown name falls back to
        /// the mean, which is also TrendChannelConfig's default; null or empty samples give 0.
        /// </summary>
        private double CalculateStatistic(double[] samples, string functionType)
        {
            if (samples == null || samples.Length == 0)
                return 0;

            switch (functionType?.ToUpperInvariant())
            {
                case "MEAN":
                case "AVERAGE":
                    return samples.Average();
                // Root mean square over all samples: for 3 and -4 this is sqrt((9 + 16) / 2) ≈
                // 3.54.
                case "RMS":
                    double sumSquares = 0;
                    for (int i = 0; i < samples.Length; i++)
                        sumSquares += samples[i] * samples[i];
                    return Math.Sqrt(sumSquares / samples.Length);
                // PEAK is the plain maximum, not the largest magnitude: for -5 and 2 it returns 2.
                case "PEAK":
                case "MAX":
                    return samples.Max();
                case "MIN":
                    return samples.Min();
                case "PEAK-PEAK":
                case "P-P":
                    return samples.Max() - samples.Min();
                // Population standard deviation (divides by N, not N-1): for 1, 2, 3 the mean is
                // 2, squared deviations sum to 2, result sqrt(2/3) ≈ 0.816.
                case "STD":
                case "STDDEV":
                    double avg = samples.Average();
                    double sumDev = 0;
                    for (int i = 0; i < samples.Length; i++)
                    {
                        double dev = samples[i] - avg;
                        sumDev += dev * dev;
                    }
                    return Math.Sqrt(sumDev / samples.Length);
                default:
                    return samples.Average();
            }
        }

        /// <summary>
        /// Calcule la valeur d'un signal virtuel
        /// </summary>
        private double CalculateVirtualValue(string virtualChannelName, 
            Dictionary<string, SignalSegment> signals, string functionType)
        {
            try
            {
                // A name the helper does not recognise as a virtual type yields 0; the source
                // channel is derived from the virtual name by the same helper.
                var virtualType = VirtualChannelHelper.GetVirtualSignalType(virtualChannelName);
                if (!virtualType.HasValue)
                    return 0;

                string sourceChannel = VirtualChannelHelper.GetSourceChannelName(virtualChannelName);

                switch (virtualType.Value)
                {
                    // Speed and frequency use their own source channel as the keyphasor and make
                    // sure it is registered before the calculator is queried, so the first segment
                    // seen sets its threshold.
                    case VirtualSignalType.Speed:
                        if (!signals.TryGetValue(sourceChannel, out var speedSegment) || speedSegment.IsEmpty)
                            return 0;
                        // Ensure keyphasor is registered
                        EnsureKeyphasorRegistered(sourceChannel, speedSegment);
                        return _virtualCalculator.CalculateRPM(sourceChannel, speedSegment);

                    case VirtualSignalType.Frequency:
                        if (!signals.TryGetValue(sourceChannel, out var freqSegment) || freqSegment.IsEmpty)
                            return 0;
                        // Ensure keyphasor is registered
                        EnsureKeyphasorRegistered(sourceChannel, freqSegment);
                        return _virtualCalculator.CalculateFrequency(sourceChannel, freqSegment);

                    // Balance angle takes its keyphasor from the trigger configuration instead of
                    // from the virtual name, and registers it with different thresholds.
                    case VirtualSignalType.BalanceAngle:
                        return CalculateBalanceAngleValue(virtualChannelName, signals);

                    default:
                        return 0;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendSignalProcessor", ex, 
                    $"Erreur calcul signal virtuel: {virtualChannelName}");
                return 0;
            }
        }

        /// <summary>
        /// Ensure keyphasor channel is registered before calculation
        /// </summary>
        private void EnsureKeyphasorRegistered(string keyphasorChannel, SignalSegment segment)
        {
            // Skips registration if the channel is already known, so later segments never change
            // the threshold.
            if (_registeredKeyphasors.Contains(keyphasorChannel))
                return;

            // Returning here without adding to the set means a later call with a non-empty segment
            // will try again.
            if (_virtualCalculator == null || segment.IsEmpty)
                return;

            // Auto-configure keyphasor based on signal
            double min = segment.Samples.Min();
            double max = segment.Samples.Max();
            double avg = segment.Samples.Average();

            // Threshold is mean + 30% of range, hysteresis 20% of range with a 0.01 floor. Samples
            // 0, 0, 0, 5 give min 0, max 5, mean 1.25, so threshold 1.25 + 1.5 = 2.75 and
            // hysteresis 1.0; a flat signal gives threshold equal to the value and hysteresis
            // 0.01.
            double range = max - min;
            double threshold = avg + range * 0.3; // moyenne + 30% de l'amplitude
            double hysteresis = Math.Max(range * 0.2, 0.01); // 20% de l'amplitude

            _virtualCalculator.RegisterKeyphasor(keyphasorChannel, threshold, hysteresis, "Rising");
            _registeredKeyphasors.Add(keyphasorChannel);

            DebugHelper.Log(DebugLevel.Info, "StatisticsProcessor", 
                $"✅ Keyphasor {keyphasorChannel} enregistré UNE FOIS: threshold={threshold:F4}");
        }

        /// <summary>
        /// Finds the threshold of the active trigger channel whose name matches case-insensitively.
        /// It returns NaN when there is no cache, the trigger config is disabled or has no
        /// channels, nothing matches, or any exception occurs.
        /// </summary>
        private double GetThresholdFromTriggerConfig(string sourceChannel)
        {
            try
            {
                if (_unifiedCache == null)
                    return double.NaN;

                var triggerConfig = _unifiedCache.GetTriggerConfig();
                if (triggerConfig?.Channels == null || !triggerConfig.Enabled)
                    return double.NaN;

                foreach (var channelConfig in triggerConfig.Channels)
                {
                    if (channelConfig.IsActive && 
                        string.Equals(channelConfig.ChannelName, sourceChannel, StringComparison.OrdinalIgnoreCase))
                    {
                        return channelConfig.Threshold;
                    }
                }
            }
            catch { }

            return double.NaN;
        }


        /// <summary>
        /// Calcule la vitesse en RPM
        /// </summary>
        private double CalculateSpeedValue(string sourceChannel, SignalSegment sourceSegment)
        {
            // Wraps CalculateRPM so that a null calculator or a thrown exception becomes 0 after
            // logging.
            if (_virtualCalculator == null)
                return 0;

            try
            {
                double rpm = _virtualCalculator.CalculateRPM(sourceChannel, sourceSegment);
                DebugHelper.Log(DebugLevel.Debug, "TrendSignalProcessor",
                    $"📊 Speed {sourceChannel}: {rpm:F1} RPM");
                return rpm;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendSignalProcessor", ex,
                    $"Erreur calcul Speed pour {sourceChannel}");
                return 0;
            }
        }

        /// <summary>
        /// Calcule la fréquence
        /// </summary>
        private double CalculateFrequencyValue(string sourceChannel, SignalSegment sourceSegment)
        {
            // Same wrapper pattern as the speed version, around CalculateFrequency.
            if (_virtualCalculator == null)
                return 0;

            try
            {
                double freq = _virtualCalculator.CalculateFrequency(sourceChannel, sourceSegment);
                DebugHelper.Log(DebugLevel.Debug, "TrendSignalProcessor",
                    $"📊 Frequency {sourceChannel}: {freq:F2} Hz");
                return freq;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendSignalProcessor", ex,
                    $"Erreur calcul Frequency pour {sourceChannel}");
                return 0;
            }
        }

        /// <summary>
        /// Calcule l'angle de balourd (source:BalanceAngle)
        /// </summary>
        private double CalculateBalanceAngleValue(
            string virtualChannelName,
            Dictionary<string, SignalSegment> signals)
        {
            if (_virtualCalculator == null)
                return 0;

            try
            {
                string sourceChannel = VirtualChannelHelper.GetSourceChannelName(virtualChannelName);

                // Returns 0 at every missing piece: source name, trigger keyphasor, either
                // segment, or fewer than two keyphasor peaks.
                if (string.IsNullOrEmpty(sourceChannel))
                    return 0;

                // Récupérer keyphasor depuis TriggerConfig
                string keyphasorChannel = GetKeyphasorFromTriggerConfig();
                
                if (string.IsNullOrEmpty(keyphasorChannel))
                    return 0;

                // Récupérer signaux
                if (!signals.TryGetValue(keyphasorChannel, out var keyphasorSegment) || 
                    keyphasorSegment.IsEmpty)
                    return 0;

                if (!signals.TryGetValue(sourceChannel, out var sourceSegment) || 
                    sourceSegment.IsEmpty)
                    return 0;

                // Enregistrer keyphasor si nécessaire (UNE FOIS par canal)
                if (!_registeredKeyphasors.Contains(keyphasorChannel))
                {
                    // Midpoint threshold with 10% hysteresis (0.01 floor). Min 0 and max 10 give
                    // threshold 5 and hysteresis 1, unlike the mean + 30% rule used for speed and
                    // frequency.
                    double min = keyphasorSegment.Samples.Min();
                    double max = keyphasorSegment.Samples.Max();
                    double threshold = (min + max) / 2;
                    double hysteresis = Math.Max((max - min) * 0.1, 0.01);

                    _virtualCalculator.RegisterKeyphasor(keyphasorChannel, threshold, hysteresis, "Rising");
                    _registeredKeyphasors.Add(keyphasorChannel);
                }

                // Traiter segment keyphasor
                _virtualCalculator.ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);

                // Récupérer synchroniseur
                var synchronizer = _virtualCalculator.GetKeyphasorSynchronizer(keyphasorChannel);
                // At least two detected peaks are needed before an angle is requested.
                if (synchronizer == null || synchronizer.PeakCount < 2)
                    return 0;

                // Calculer angle avec temps Unix
                double currentTimeUnix = Chart.CTime(
                    sourceSegment.Timestamps[sourceSegment.Timestamps.Length - 1]);
                double angle = synchronizer.GetAngle(currentTimeUnix);

                return angle;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendSignalProcessor", ex, 
                    $"Erreur BalanceAngle");
                return 0;
            }
        }

        /// <summary>
        /// Récupère la voie keyphasor depuis TriggerConfig dans UnifiedCacheService
        /// </summary>
        private string GetKeyphasorFromTriggerConfig()
        {
            // Returns the first active trigger channel regardless of which source channel asked.
            // It gives null when there is no cache, the trigger config is disabled or has no
            // channels, nothing is active, or an exception is swallowed.
            try
            {
                if (_unifiedCache == null)
                    return null;

                var triggerConfig = _unifiedCache.GetTriggerConfig();
                
                if (triggerConfig?.Channels == null || !triggerConfig.Enabled)
                    return null;

                // Retourner la première voie trigger active
                foreach (var channelConfig in triggerConfig.Channels)
                {
                    if (channelConfig.IsActive)
                    {
                        return channelConfig.ChannelName;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Only forgets keyphasor registrations, so the next segment recomputes thresholds; calling
        /// RegisterKeyphasor again is left to the calculator, whose state is not reset here.
        /// </summary>
        public void Reset()
        {
            _registeredKeyphasors.Clear();
            DebugHelper.Log(DebugLevel.Info, "TrendSignalProcessor", 
                $"✅ TrendSignalProcessor reset pour {_chartId}");
        }
    }

    /// <summary>
    /// One reduced value per channel per snapshot; Timestamp is whatever the caller passed to
    /// ProcessSnapshot.
    /// </summary>
    public class TrendDataPoint
    {
        public double Timestamp { get; set; }
        public double Value { get; set; }
        public string FunctionType { get; set; }
    }

    /// <summary>
    /// Per-channel trend settings read by ProcessSnapshot; FunctionType defaults to MEAN, the same
    /// result an unknown name falls back to.
    /// </summary>
    public class TrendChannelConfig
    {
        public string ChannelName { get; set; }
        public bool IsVisible { get; set; }
        public string FunctionType { get; set; } = "MEAN";
        public string YAxis { get; set; } = "Y1"; // Y1 ou Y2
    }
}
