/*
 * Turns one snapshot of per-channel sample segments for a single chart into a map of channel
 * statistics (mean, RMS, min, max, peak-to-peak), plus filtered, virtual and harmonic results.
 * ConfigureFromSettings is called first for a task. It builds a pipeline for each channel: an
 * optional Butterworth filter, then an optional integration or derivative stage. It also sets up
 * the harmonic analyzer and the active keyphasor channels from the cache's trigger configuration.
 * ProcessSnapshot then computes raw statistics, adds "_filtered" entries, derives speed,
 * frequency, balance-angle, SMax and power-meter values through the shared
 * VirtualSignalCalculator, and attaches harmonics last. Smoothed speeds, speed histories, harmonic
 * segment buffers and the calculator's keyphasor synchronizers carry over between snapshots, so
 * results depend on call order; Reset and ResetKeyphasors clear parts of that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;
using DataAcquisition.Helpers;
using DataAcquisition.Events;
using DataAcquisition.Processing.Harmonics;
using DataAcquisition.Models;
using DataAcquisition.Processing.Processors;
using DataAcquisition.Processing.Core;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Processing;
using DataAcquisition.Services.Configuration;
using DataAcquisition.DataStructures;
using DataAcquisition.Services.Configuration.AppSettings;
using ChartDirector;


namespace DataAcquisition.Processing.Statistics
{
    /// <summary>
    /// Processeur de statistiques pour UN chart spécifique
    /// </summary>
    public class StatisticsProcessor
    {
        /// <summary>
        /// Used in log messages and as the key for reading this chart's settings back from the
        /// cache when collecting virtual channels.
        /// </summary>
        private readonly string _chartId;
        /// <summary>
        /// Never null after construction. It owns the keyphasor synchronizers that the speed,
        /// balance-angle and harmonic paths all read and update.
        /// </summary>
        private readonly VirtualSignalCalculator _virtualCalculator;
        private readonly IUnifiedCacheService? _unifiedCache;
        /// <summary>
        /// Used for the Nyquist check when building filters and for segment duration in the
        /// harmonic window sizing. ConfigureFromSettings replaces the constructor value.
        /// </summary>
        private double _sampleRate;
        /// <summary>
        /// Stays null until ConfigureHarmonicAnalyzer succeeds. It is set back to null on a
        /// configuration error, and ComputeHarmonics does nothing while it is null.
        /// </summary>
        private HarmonicAnalyzer? _harmonicAnalyzer;
        private HarmonicConfig? _harmonicConfig;
        
        /// <summary>
        /// Per raw channel, the most recent segments kept for harmonic analysis. The queue is
        /// trimmed to the number of segments needed to cover MinCyclesRequired revolutions.
        /// </summary>
        private readonly Dictionary<string, Queue<StatisticsProcessor.SegmentInfo>> _harmonicSlidingBuffers = new();
        /// <summary>
        /// Keyed with the default, case-sensitive comparer, unlike the speed dictionaries below.
        /// Virtual channels never receive an entry here.
        /// </summary>
        private readonly Dictionary<string, SignalProcessingPipeline> _channelPipelines = new();
        /// <summary>
        /// Last smoothed Speed_/Frequency_ value per virtual name, stored unrounded. Together with
        /// the change counter below it forms the state of GetStableValue.
        /// </summary>
        private readonly Dictionary<string, double> _lastStableValues = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> _stableChangeCount = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Up to SPEED_HISTORY_SIZE smoothed values per speed channel. Their minimum and maximum
        /// become the Min, Max and PeakToPeak of the reported speed entry.
        /// </summary>
        private readonly Dictionary<string, Queue<double>> _speedHistory = new(StringComparer.OrdinalIgnoreCase);
        private const int SPEED_HISTORY_SIZE = 10;
        private const int MIN_STABLE_BEFORE_BUFFER = 10;
        
        /// <summary>
        /// Key into ChannelsByTask. It is set only by ConfigureFromSettings and is reused when
        /// ProcessVirtualChannels reads the chart settings back from the cache.
        /// </summary>
        private string _currentTask;
        private FilterSettings? _globalFilterSettings;
        /// <summary>
        /// Active trigger channels gathered at configuration. Harmonics take the RPM and last peak
        /// time from the first of them, in set enumeration order, that gives a usable value.
        /// </summary>
        private readonly HashSet<string> _activeKeyphasorNames = new HashSet<string>();

        /// <summary>
        /// Only chartId is required. Without a calculator, one is created over the same cache, so
        /// keyphasor state is shared only when a caller passes its own calculator in.
        /// </summary>
        public StatisticsProcessor(
            string chartId,
            VirtualSignalCalculator? virtualCalculator = null,
            double sampleRate = 10000,
            IUnifiedCacheService? unifiedCache = null)
        {
            _chartId = chartId ?? throw new ArgumentNullException(nameof(chartId));
            _virtualCalculator = virtualCalculator ?? new VirtualSignalCalculator(unifiedCache);
            _sampleRate = sampleRate;
            _unifiedCache = unifiedCache;
            
            DebugHelper.Log(DebugLevel.Info, "StatisticsProcessor", 
                $"✅ Créé pour chart '{_chartId}' @ {_sampleRate}Hz");
        }

        /// <summary>
        /// Replaces any earlier pipeline for the name. The filter is added before the math stage,
        /// so integration or derivation works on the filtered signal. If neither stage applies, the
        /// pipeline is still stored but empty, and ProcessSnapshot treats an empty pipeline like a
        /// missing one.
        /// </summary>
        public void ConfigureChannelPipeline(string channelName, bool applyFilter, FilterSettings? filterSettings, string operationType = "")
        {
            if (VirtualChannelHelper.IsVirtualChannel(channelName)) return;
            
            var pipeline = new SignalProcessingPipeline();
            
            // Both the caller's request and the settings' IsActive flag are needed. A filter whose
            // resolved frequency is rejected yields null, and then only the math stage, if any, is
            // added.
            if (applyFilter && filterSettings?.IsActive == true)
            {
                var filterProcessor = CreateFilterProcessor(filterSettings, channelName);
                if (filterProcessor != null)
                {
                    pipeline.AddProcessor(filterProcessor);
                }
            }
            
            // Opération mathématique (Intégration/Dérivée)
            if (!string.IsNullOrEmpty(operationType))
            {
                var mathProcessor = CreateMathProcessor(operationType);
                if (mathProcessor != null)
                {
                    pipeline.AddProcessor(mathProcessor);
                }
            }
            
            _channelPipelines[channelName] = pipeline;
        }
        /// <summary>
        /// Exact, case-sensitive match on three strings. Any other value, including a different
        /// casing, adds no stage.
        /// </summary>
        private ISignalProcessor? CreateMathProcessor(string operationType)
        {
            switch (operationType)
            {
                case "Integration":
                    return new IntegrationProcessor();
                    
                case "dt":
                    return new DerivativeProcessor();
                    
                case "dt²":  // ⭐ Accélération
                    return new SecondDerivativeProcessor();
                    
                default:
                    return null;
            }
        }

        /// <summary>
        /// A null settings object leaves all state untouched. Pipelines are cleared before the task
        /// lookup, so a task missing from ChannelsByTask leaves no pipelines. That path returns
        /// before the harmonic analyzer is rebuilt, so an earlier analyzer and keyphasor set stay
        /// in place.
        /// </summary>
        public void ConfigureFromSettings(
            ChartSettings settings,
            string currentTask,
            double sampleRate = 10000)
        {
            if (settings == null) return;
            
            _currentTask = currentTask;
            _globalFilterSettings = settings.Filter;
            _sampleRate = sampleRate;  // ⭐ Utiliser sampleRate passé
            
            _channelPipelines.Clear();
            
            if (!settings.ChannelsByTask.TryGetValue(currentTask, out var channels))
                return;

            foreach (var channel in channels)
            {
                if (!channel.IsEnabled || VirtualChannelHelper.IsVirtualChannel(channel.ChannelName))
                    continue;
                
                // ⭐ Utilise ConfigureChannelPipeline avec IntegrationType
                bool shouldFilter = settings.FilterAllChannels || channel.IsFilterSelected;
                ConfigureChannelPipeline(
                    channel.ChannelName,
                    shouldFilter,
                    settings.Filter,
                    channel.IntegrationType ?? ""  // ⭐ Passer IntegrationType
                );
            }
            
            ConfigureHarmonicAnalyzer(settings);
            
            DebugHelper.Log(DebugLevel.Info, "StatisticsProcessor", 
                $"✅ Config terminée: {_channelPipelines.Count} canaux, task='{currentTask}'");
        }
        /// <summary>
        /// A HarmonicConfig object stored under the "HarmonicConfig" key is used as it is. Any
        /// other value, or no value, gives a default config: 1X and 2X, keyphasor phase reference
        /// and two cycles. The first active trigger channel is written into the config object as
        /// its keyphasor when none is named.
        /// </summary>
        private void ConfigureHarmonicAnalyzer(ChartSettings settings)
        {
            try
            {
                _harmonicConfig = null;

                if (settings.TypeSpecificSettings != null &&
                    settings.TypeSpecificSettings.TryGetValue("HarmonicConfig", out var hcObj))
                {
                    _harmonicConfig = hcObj as HarmonicConfig;
                }

                if (_harmonicConfig == null)
                {
                    _harmonicConfig = new HarmonicConfig
                    {
                        IsEnabled = true,
                        Harmonics = new List<double> { 1.0, 2.0 },
                        PhaseReference = PhaseReference.Keyphasor,
                        MinCyclesRequired = 2
                    };
                }

                _harmonicAnalyzer = new HarmonicAnalyzer(_harmonicConfig);
                // Cleared before refilling, so trigger channels that are no longer active stop
                // feeding the RPM and timestamp lookups for harmonics.
                _activeKeyphasorNames.Clear();
                if (_unifiedCache != null)
                {
                    var trigConfig = _unifiedCache.GetTriggerConfig();
                    if (trigConfig?.Channels != null)
                    {
                        foreach (var ch in trigConfig.Channels)
                        {
                            if (ch.IsActive && !string.IsNullOrEmpty(ch.ChannelName))
                            {
                                _activeKeyphasorNames.Add(ch.ChannelName);
                                if (string.IsNullOrEmpty(_harmonicConfig.KeyphasorChannelName))
                                    _harmonicConfig.KeyphasorChannelName = ch.ChannelName;
                            }
                        }
                    }
                }

                DebugHelper.Log(DebugLevel.Info, "StatisticsProcessor",
                    $"🎵 HarmonicAnalyzer: [{string.Join(", ", _harmonicConfig.Harmonics.Select(h => h + "X"))}] " +
                    $"Keyphasors: [{string.Join(", ", _activeKeyphasorNames)}]");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("StatisticsProcessor", ex, "Erreur config HarmonicAnalyzer");
                // With the analyzer null, ComputeHarmonics returns immediately even though
                // _harmonicConfig may still be set.
                _harmonicAnalyzer = null;
            }
        }

        /// <summary>
        /// Always returns a new dictionary, empty for null or empty input. Keys are the raw channel
        /// names, "&lt;name&gt;_filtered" for channels with a non-empty pipeline, and the names of
        /// virtual channels. An exception on one channel is logged and only that channel is
        /// skipped.
        /// </summary>
        public Dictionary<string, ChannelStatistics> ProcessSnapshot(Dictionary<string, SignalSegment> rawSignals)
        {
            var results = new Dictionary<string, ChannelStatistics>();
            
            if (rawSignals == null || rawSignals.Count == 0)
                return results;

            foreach (var kvp in rawSignals)
            {
                string channelName = kvp.Key;
                var segment = kvp.Value;
                
                if (VirtualChannelHelper.IsVirtualChannel(channelName)) continue;
                
                try
                {
                    // With no pipeline, or an empty one, only the raw statistics are produced for
                    // the channel.
                    if (!_channelPipelines.TryGetValue(channelName, out var pipeline) || 
                        pipeline.ProcessorCount == 0)
                    {
                        results[channelName] = CalculateStatistics(channelName, segment);
                        continue;
                    }

                    // Raw statistics are always stored under the plain name. The filtered entry's
                    // ChannelName is also the plain name; only its dictionary key carries the
                    // "_filtered" suffix.
                    results[channelName] = CalculateStatistics(channelName, segment);
                    
                    // The segment goes through SignalData for the pipeline and comes back as a
                    // segment carrying the segment's own sample rate and timestamps.
                    var data = ConvertToSignalData(channelName, segment);
                    var filteredData = pipeline.Process(data);
                    var filteredSegment = ConvertToSegment(filteredData);
                    results[$"{channelName}_filtered"] = CalculateStatistics(channelName, filteredSegment);
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("StatisticsProcessor", ex, $"Erreur traitement '{channelName}'");
                }
            }
            
            // Virtual channels are computed after the raw channels. Harmonics run last because
            // they attach results to entries already in the dictionary, including the _filtered
            // ones.
            ProcessVirtualChannels(rawSignals, results);
            ComputeHarmonics(rawSignals, results);
            
            return results;
        }

        /// <summary>
        /// Speed and frequency are handled first and apart from the rest. The other names are
        /// gathered into one list without duplicates, from four sources: pipeline keys, or the
        /// chart's task channels when those give none; balance signals; SMax rows; and power-meter
        /// channels. Each name is then evaluated on its own.
        /// </summary>
        private void ProcessVirtualChannels(
            Dictionary<string, SignalSegment> rawSignals, 
            Dictionary<string, ChannelStatistics> results)
        {
            if (_virtualCalculator == null || rawSignals == null) return;
            
            // ⭐ CalculateSpeed/Frequency AVANT la liste des canaux virtuels
            ProcessSpeedAndFrequencyChannels(rawSignals, results);
            
            var virtualChannelsToProcess = new List<string>();
            
            foreach (string channelName in _channelPipelines.Keys)
            {
                if (VirtualChannelHelper.IsVirtualChannel(channelName))
                {
                    if (!IsSpeedOrFrequency(channelName) && !virtualChannelsToProcess.Contains(channelName))
                        virtualChannelsToProcess.Add(channelName);
                }
            }

            // The chart settings in the cache are read only when the pipeline keys gave no virtual
            // names. Disabled channels and Speed_/Frequency_ names are skipped.
            if (virtualChannelsToProcess.Count == 0 && _unifiedCache != null)
            {
                var chartSettings = _unifiedCache.GetChartSettings(_chartId);
                if (chartSettings?.ChannelsByTask != null && 
                    chartSettings.ChannelsByTask.TryGetValue(_currentTask, out var channels))
                {
                    foreach (var channel in channels)
                    {
                        if (channel.IsEnabled && 
                            VirtualChannelHelper.IsVirtualChannel(channel.ChannelName) &&
                            !IsSpeedOrFrequency(channel.ChannelName) &&
                            !virtualChannelsToProcess.Contains(channel.ChannelName))
                        {
                            virtualChannelsToProcess.Add(channel.ChannelName);
                        }
                    }
                }
            }
            
            // A balance signal is included only when its vibration source channel is present in
            // this snapshot.
            if (_unifiedCache != null)
            {
                var shaftConfig = _unifiedCache.GetShaftVibrationConfig();
                if (shaftConfig?.VirtualBalanceSignals != null)
                {
                    foreach (var bc in shaftConfig.VirtualBalanceSignals)
                    {
                        if (!string.IsNullOrEmpty(bc.VirtualChannelName) &&
                            !string.IsNullOrEmpty(bc.OriginalChannel) &&
                            rawSignals.ContainsKey(bc.OriginalChannel) &&
                            !virtualChannelsToProcess.Contains(bc.VirtualChannelName))
                        {
                            virtualChannelsToProcess.Add(bc.VirtualChannelName);
                        }
                    }
                }
            }
            
            // Active SMax rows need both their X and Y channels in the snapshot. The name built
            // here is split back into X and Y in CalculateVirtualChannelStatistics.
            if (_unifiedCache != null)
            {
                var sMaxConfig = _unifiedCache.GetSMaxConfig();
                if (sMaxConfig?.Rows != null)
                {
                    foreach (var row in sMaxConfig.Rows)
                    {
                        if (row.IsActive && 
                            !string.IsNullOrEmpty(row.ChannelX) && 
                            !string.IsNullOrEmpty(row.ChannelY) &&
                            rawSignals.ContainsKey(row.ChannelX) &&
                            rawSignals.ContainsKey(row.ChannelY))
                        {
                            string vname = VirtualChannelHelper.GenerateVirtualChannelName(row.ChannelX, row.ChannelY);
                            if (!virtualChannelsToProcess.Contains(vname))
                                virtualChannelsToProcess.Add(vname);
                        }
                    }
                }
            }

            // Power-meter names are added only when PT wiring is configured, and then only those
            // whose source channels are in the snapshot.
            if (_unifiedCache != null)
            {
                var pmConfig = _unifiedCache.GetPowerMeterConfig();
                if (pmConfig != null && pmConfig.PTWiringMode != PTWiringMode.None)
                {
                    var pmChannels = GetPowerMeterVirtualChannelNames(pmConfig, rawSignals.Keys);
                    foreach (var pmName in pmChannels)
                    {
                        if (!virtualChannelsToProcess.Contains(pmName))
                            virtualChannelsToProcess.Add(pmName);
                    }
                }
            }
            
            // A null result leaves no entry for that name. An exception is logged and does not
            // stop the remaining virtual channels.
            foreach (string virtualChannelName in virtualChannelsToProcess)
            {
                try
                {
                    var stats = CalculateVirtualChannelStatistics(virtualChannelName, rawSignals);
                    if (stats != null)
                    {
                        results[virtualChannelName] = stats;
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("StatisticsProcessor", ex, 
                        $"Erreur canal virtuel '{virtualChannelName}'");
                }
            }
        }

        /// <summary>
        /// Calcule les valeurs Speed_/Frequency_ depuis les front-trackers Keyphasor
        /// </summary>
        private void ProcessSpeedAndFrequencyChannels(
            Dictionary<string, SignalSegment> rawSignals,
            Dictionary<string, ChannelStatistics> results)
        {
            // Needs the cache and the calculator, triggering enabled, and a list of virtual
            // trigger signals. Otherwise no Speed_/Frequency_ entries are produced.
            if (_unifiedCache == null || _virtualCalculator == null) return;

            var triggerConfig = _unifiedCache.GetTriggerConfig();
            if (triggerConfig?.VirtualTriggerSignals == null || !triggerConfig.Enabled) return;

            // ⭐ Mapping canal → (threshold, edgeType) depuis TriggerConfig.Channels
            var triggerParamsMap = new Dictionary<string, (double Threshold, string EdgeType)>(StringComparer.OrdinalIgnoreCase);
            // Only active channels with a name enter the map; a later entry with the same name
            // overwrites an earlier one. A missing EdgeType becomes "Rising".
            if (triggerConfig.Channels != null)
            {
                foreach (var tc in triggerConfig.Channels)
                {
                    if (tc.IsActive && !string.IsNullOrEmpty(tc.ChannelName))
                    {
                        triggerParamsMap[tc.ChannelName] = (tc.Threshold, tc.EdgeType ?? "Rising");
                    }
                }
            }

            // Only virtual names starting with Speed_ or Frequency_ are handled here. When the
            // keyphasor is missing or empty, a warning is logged and no entry is written for that
            // name in this snapshot.
            foreach (var signalConfig in triggerConfig.VirtualTriggerSignals)
            {
                string originalChannel = signalConfig.OriginalChannel;
                string virtualName = signalConfig.VirtualChannelName;
                if (string.IsNullOrEmpty(originalChannel) || string.IsNullOrEmpty(virtualName)) continue;
                if (!IsSpeedOrFrequency(virtualName)) continue;

                if (!rawSignals.TryGetValue(originalChannel, out var keyphasorSegment) || keyphasorSegment.IsEmpty)
                {
                    DebugHelper.Log(DebugLevel.Warning, "StatisticsProcessor", 
                        $"⚠️ Keyphasor '{originalChannel}' absent pour '{virtualName}'");
                    continue;
                }

                // ⭐ Threshold/EdgeType: utiliser les params du Keyphasor, fallback 75%/Rising
                double threshold;
                string edgeType;
                if (triggerParamsMap.TryGetValue(originalChannel, out var tp))
                {
                    threshold = tp.Threshold;
                    edgeType = tp.EdgeType;
                }
                else
                {
                    // The fallback threshold sits at 75% of the segment's min-to-max range, aiming
                    // at the pulse edge rather than at zero. Example: min 0 and max 5 give 3.75. A
                    // flat segment makes the threshold equal to its level. Once a synchronizer
                    // exists, its threshold is kept.
                    var existingSync = _virtualCalculator.GetKeyphasorSynchronizer(originalChannel);
                    if (existingSync != null)
                    {
                        threshold = existingSync.Threshold;
                    }
                    else
                    {
                        double segMin = keyphasorSegment.Samples.Min();
                        double segMax = keyphasorSegment.Samples.Max();
                        threshold = segMin + (segMax - segMin) * 0.75;
                    }
                    edgeType = "Rising";
                }

                // The synchronizer is registered or updated before the RPM is computed. A changed
                // threshold or edge type resets it, which drops its peak history.
                RegisterKeyphasorIfNeeded(originalChannel, threshold, edgeType);

                // The RPM comes from the calculator, given this snapshot's keyphasor segment.
                double rpm = _virtualCalculator.CalculateRPM(originalChannel, keyphasorSegment);

                // ⭐ DIAGNOSTIC: valeur BRUTE avant lissage
                DebugHelper.Log(DebugLevel.Error, "StatisticsProcessor",
                    $"RAW RPM '{originalChannel}': {rpm:F1}" +
                    $" | pics={_virtualCalculator.GetKeyphasorSynchronizer(originalChannel)?.PeakCount}" +
                    $" | timeout={_virtualCalculator.GetKeyphasorSynchronizer(originalChannel)?.IsTimedOut}");

                // The synchronizer's unsmoothed RPM. When no synchronizer exists, the value just
                // returned is used.
                double rawRpm = _virtualCalculator.GetKeyphasorSynchronizer(originalChannel)?.RawRPM ?? rpm;
                // Frequency_ channels report hertz: 1800 RPM becomes 30 Hz. Speed_ channels keep
                // RPM.
                double rawValue = virtualName.StartsWith("Frequency_", StringComparison.OrdinalIgnoreCase)
                    ? rpm / 60.0
                    : rpm;
                
                DebugHelper.Log(DebugLevel.Debug, "StatisticsProcessor",
                    $"🔄 '{virtualName}' ← '{originalChannel}' (front {edgeType})" +
                    $" : {rpm:F1} RPM brut={rawRpm:F1}");

                // ⭐ Lissage: GetStableValue avec seuil MaxDelta pour accepter les transitions légitimes
                double stableValue = GetStableValue(virtualName, rawValue);
                // Speed history only grows while the smoothed value and the synchronizer's raw RPM
                // agree within 50%. Example: stable 3000 with raw 4600 gives 1600/3000 = 0.53,
                // which clears the history and reports a flat value with zero peak-to-peak. For
                // Frequency_ channels the raw RPM is converted to hertz before comparing.
                double rawComparable = virtualName.StartsWith("Frequency_", StringComparison.OrdinalIgnoreCase)
                    ? rawRpm / 60.0
                    : rawRpm;
                if (stableValue > 0 && rawComparable > 0 && Math.Abs(rawComparable - stableValue) / stableValue <= 0.50)
                {
                    if (!_speedHistory.ContainsKey(virtualName))
                        _speedHistory[virtualName] = new Queue<double>(SPEED_HISTORY_SIZE);

                    var history = _speedHistory[virtualName];
                    // The queue is held at SPEED_HISTORY_SIZE by dropping the oldest value before
                    // adding, so Min and Max cover the last ten accepted values.
                    if (history.Count >= SPEED_HISTORY_SIZE)
                        history.Dequeue();
                    history.Enqueue(stableValue);
                    
                    double hMin = double.MaxValue, hMax = double.MinValue;
                    foreach (double h in history)
                    {
                        if (h < hMin) hMin = h;
                        if (h > hMax) hMax = h;
                    }
                    double hPtp = hMax - hMin;
                    // Mean is the current smoothed value. RMS is NaN because no waveform is behind
                    // a speed value, and SampleCount is 1 because this is a single derived
                    // reading.
                    results[virtualName] = new ChannelStatistics
                    {
                        ChannelName = virtualName,
                        Mean = stableValue,
                        RMS = double.NaN,
                        Min = hMin,
                        Max = hMax,
                        PeakToPeak = hPtp,
                        SampleCount = 1,
                        Timestamp = DateTime.UtcNow
                    };
                }
                else
                {
                    // RPM vrai instable (>50%) → reset historique
                    if (_speedHistory.ContainsKey(virtualName))
                        _speedHistory[virtualName].Clear();

                    results[virtualName] = new ChannelStatistics
                    {
                        ChannelName = virtualName,
                        Mean = stableValue,
                        RMS = double.NaN,
                        Min = stableValue,
                        Max = stableValue,
                        PeakToPeak = 0,
                        SampleCount = 1,
                        Timestamp = DateTime.UtcNow
                    };
                }
            }
        }

        /// <summary>
        /// Smooths a positive reading against the last stored value, rounding only the returned
        /// value to one decimal. Non-positive input resets the state and returns 0. The first
        /// positive reading is adopted as it is. Within 5%, a 70/30 blend is kept: 3000 then 3100
        /// gives 3030. A change above 20% is adopted at once: 3000 then 3700 returns 3700. A change
        /// between 5% and 20% must occur on two consecutive calls, not necessarily with equal
        /// values. For example, 3000 then 3300 first returns 3000, and a second in-band reading is
        /// adopted.
        /// </summary>
        private double GetStableValue(string channelName, double newValue)
        {
            if (newValue <= 0)
            {
                _lastStableValues[channelName] = 0;
                _stableChangeCount[channelName] = 0;
                return 0;
            }
            
            if (!_lastStableValues.TryGetValue(channelName, out double lastStable) || lastStable <= 0)
            {
                _lastStableValues[channelName] = newValue;
                _stableChangeCount[channelName] = 0;
                return Math.Round(newValue, 1);
            }
            
            double delta = Math.Abs(newValue - lastStable) / lastStable;
            
            if (delta <= 0.05)
            {
                _stableChangeCount[channelName] = 0;
                double weighted = lastStable * 0.7 + newValue * 0.3;
                _lastStableValues[channelName] = weighted;
                return Math.Round(weighted, 1);
            }
            
            // Au-delà de 20% : transition acceptée immédiatement
            if (delta > 0.2)
            {
                _lastStableValues[channelName] = newValue;
                _stableChangeCount[channelName] = 0;
                return Math.Round(newValue, 1);
            }
            
            // Entre 5% et 20% : nécessite 2 cycles identiques
            _stableChangeCount.TryGetValue(channelName, out int changeCount);
            changeCount++;
            _stableChangeCount[channelName] = changeCount;
            
            if (changeCount >= 2)
            {
                _lastStableValues[channelName] = newValue;
                _stableChangeCount[channelName] = 0;
                return Math.Round(newValue, 1);
            }
            
            return Math.Round(lastStable, 1);
        }

        /// <summary>
        /// An existing synchronizer is updated in place. A threshold change beyond 0.001 resets it,
        /// and so does an edge change; both changes reset it twice. A new synchronizer gets
        /// hysteresis of 10% of the absolute threshold, replaced by 0.1 when that is below 0.01.
        /// Threshold 3.75 gives 0.375, while 0.05 gives 0.005 and so 0.1.
        /// </summary>
        private void RegisterKeyphasorIfNeeded(string keyphasorChannel, double threshold, string edgeType = "Rising")
        {
            if (_virtualCalculator == null) return;

            var existing = _virtualCalculator.GetKeyphasorSynchronizer(keyphasorChannel);
            if (existing != null)
            {
                if (Math.Abs(existing.Threshold - threshold) > 0.001)
                {
                    existing.Threshold = threshold;
                    existing.Reset();
                }
                // ⭐ Mettre à jour EdgeType si changé
                if (existing.EdgeType != edgeType)
                {
                    existing.EdgeType = edgeType;
                    existing.Reset();
                }
                return;
            }

            double hysteresis = Math.Abs(threshold) * 0.1;
            if (hysteresis < 0.01) hysteresis = 0.1;

            _virtualCalculator.RegisterKeyphasor(keyphasorChannel, threshold, hysteresis, edgeType);
        }

        /// <summary>
        /// Case-insensitive prefix test. The same test decides which names ProcessVirtualChannels
        /// leaves to the speed path.
        /// </summary>
        private static bool IsSpeedOrFrequency(string virtualChannelName)
        {
            return virtualChannelName.StartsWith("Speed_", StringComparison.OrdinalIgnoreCase) ||
                   virtualChannelName.StartsWith("Frequency_", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Dispatches in a fixed order: power-meter names, then SMax names, then typed virtual
        /// signals, of which only BalanceAngle is computed. Any other type, or a missing source,
        /// gives null. Scalar results report the same value as Mean, RMS, Min and Max, with zero
        /// peak-to-peak.
        /// </summary>
        private ChannelStatistics? CalculateVirtualChannelStatistics(
            string virtualChannelName, 
            Dictionary<string, SignalSegment> rawSignals)
        {
            if (string.IsNullOrEmpty(virtualChannelName) || rawSignals == null) return null;
            
            if (VirtualChannelHelper.IsPowerMeterChannel(virtualChannelName))
            {
                if (_virtualCalculator == null) return null;
                double pmValue = _virtualCalculator.CalculatePowerMeterValue(virtualChannelName, rawSignals);
                return new ChannelStatistics
                {
                    ChannelName = virtualChannelName,
                    Mean = pmValue, RMS = pmValue, Min = pmValue, Max = pmValue,
                    PeakToPeak = 0, SampleCount = 1, Timestamp = DateTime.UtcNow
                };
            }
            
            if (VirtualChannelHelper.IsSMaxChannel(virtualChannelName))
            {
                // After removing the "SMax_" prefix, X is the first snapshot key followed by "_"
                // at the start of the remainder, and Y is the rest. For keys Probe1 and Probe2,
                // "SMax_Probe1_Probe2" gives X Probe1 and Y Probe2. When one key is a prefix of
                // another, dictionary enumeration order decides.
                string cleanName = virtualChannelName.Substring("SMax_".Length);
                string? xName = null;
                string? yName = null;
                foreach (var key in rawSignals.Keys)
                {
                    if (cleanName.StartsWith(key + "_", StringComparison.OrdinalIgnoreCase))
                    {
                        xName = key;
                        yName = cleanName.Substring(key.Length + 1);
                        break;
                    }
                }
                if (string.IsNullOrEmpty(xName) || string.IsNullOrEmpty(yName)) return null;
                if (!rawSignals.TryGetValue(xName!, out var xSeg) || xSeg.IsEmpty) return null;
                if (!rawSignals.TryGetValue(yName!, out var ySeg) || ySeg.IsEmpty) return null;
                
                // Unlike the power-meter branch, there is no null check here. The constructor
                // already guarantees a calculator.
                var smaxSegment = _virtualCalculator.CalculateSMax(xSeg, ySeg);
                if (!smaxSegment.IsEmpty)
                {
                    return CalculateStatistics(virtualChannelName, smaxSegment);
                }
                return null;
            }
            
            var signalType = VirtualChannelHelper.GetVirtualSignalType(virtualChannelName);
            if (signalType == null) return null;
            
            string sourceChannel = VirtualChannelHelper.GetSourceChannelName(virtualChannelName);
            if (string.IsNullOrEmpty(sourceChannel)) return null;
            if (!rawSignals.TryGetValue(sourceChannel, out var segment) || segment.IsEmpty)
                return null;

            double value = 0;
            switch (signalType.Value)
            {
                case VirtualSignalType.BalanceAngle:
                    value = CalculateBalanceAngleValue(sourceChannel, segment, rawSignals);
                    break;
                default:
                    return null;
            }
            
            return new ChannelStatistics
            {
                ChannelName = virtualChannelName,
                Mean = value,
                RMS = value,
                Min = value,
                Max = value,
                PeakToPeak = 0,
                SampleCount = 1,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Calcule Angle Balourd:
        /// 1. Trouve le keyphasor associé (depuis VirtualBalanceAngleSignalConfig)
        /// 2. Met à jour l'historique des pics keyphasor
        /// 3. Retourne la MOYENNE des angles calculée sur le segment de vibration
        /// </summary>
        private double CalculateBalanceAngleValue(
            string vibrationChannel, 
            SignalSegment vibrationSegment,
            Dictionary<string, SignalSegment> rawSignals)
        {
            // Every failure returns 0: no calculator, no keyphasor, an empty keyphasor segment,
            // fewer than two peaks, or an exception. A real 0° angle therefore cannot be told
            // apart from a failure.
            if (_virtualCalculator == null)
                return 0;

            try
            {
                // A vibration channel without its own balance configuration may still get the
                // first active trigger channel.
                string? keyphasorChannel = GetKeyphasorForVibrationChannel(vibrationChannel);
                if (string.IsNullOrEmpty(keyphasorChannel))
                {
                    DebugHelper.Log(DebugLevel.Warning, "StatisticsProcessor",
                        $"⚠️ Aucun keyphasor pour '{vibrationChannel}'");
                    return 0;
                }

                if (!rawSignals.TryGetValue(keyphasorChannel, out var keyphasorSegment) || keyphasorSegment.IsEmpty)
                {
                    return 0;
                }

                // ⭐ EXTRAIRE L'ARGUMENT THRESHOLD de keyphasor depuis UnifiedCacheService
                double thresholdForKeyphasor = GetThresholdForChannel(keyphasorChannel, keyphasorSegment);
                // The edge follows the trigger configuration, as in the speed path, so both
                // share the synchronizer without resetting it.
                RegisterKeyphasorIfNeeded(keyphasorChannel, thresholdForKeyphasor, GetEdgeTypeForChannel(keyphasorChannel));
                
                // ⭐ TRAITER LE SEGMENT POUR METTRE À JOUR L'HISTORIQUE DES PICS
                _virtualCalculator.ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);

                // At least two peaks are needed, since a phase angle needs one full revolution
                // between keyphasor edges.
                var synchronizer = _virtualCalculator.GetKeyphasorSynchronizer(keyphasorChannel);
                if (synchronizer == null || synchronizer.PeakCount < 2) return 0;

                // The mean angle over the vibration segment, measured against the keyphasor peak
                // history that was just updated.
                double balanceAngleMean = _virtualCalculator.CalculateBalanceAngleMean(keyphasorChannel, vibrationSegment);
                DebugHelper.Log(DebugLevel.Debug, "StatisticsProcessor",
                    $"📐 BalanceAngle '{vibrationChannel}': {balanceAngleMean:F1}° " +
                    $"(keyphasor='{keyphasorChannel}')");
                
                return balanceAngleMean;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("StatisticsProcessor", ex, $"Erreur BalanceAngle");
                return 0;
            }
        }

        /// <summary>
        /// A balance configuration whose original channel matches, ignoring case, decides the
        /// result, even when its keyphasor name is empty; the caller then treats it as none.
        /// Otherwise, with triggering enabled, the first active trigger channel is returned for
        /// every vibration channel. Exceptions give null.
        /// </summary>
        private string? GetKeyphasorForVibrationChannel(string vibrationChannel)
        {
            try
            {
                if (_unifiedCache == null)
                    return null;

                var shaftConfig = _unifiedCache.GetShaftVibrationConfig();
                if (shaftConfig?.VirtualBalanceSignals != null)
                {
                    var balanceConfig = shaftConfig.VirtualBalanceSignals
                        .FirstOrDefault(bc =>
                            string.Equals(bc.OriginalChannel, vibrationChannel, StringComparison.OrdinalIgnoreCase));

                    if (balanceConfig != null)
                        return balanceConfig.KeyphaserChannel;
                }

                var triggerConfig = _unifiedCache.GetTriggerConfig();
                if (triggerConfig?.Channels != null && triggerConfig.Enabled)
                {
                    foreach (var ch in triggerConfig.Channels)
                    {
                        if (ch.IsActive && !string.IsNullOrEmpty(ch.ChannelName))
                            return ch.ChannelName;
                    }
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Returns the configured edge only for an active, matching channel with triggering
        /// enabled; every other case gives "Rising". This matches the edge the speed path uses when
        /// the channel is configured.
        /// </summary>
        private string GetEdgeTypeForChannel(string channelName)
        {
            var triggerConfig = _unifiedCache?.GetTriggerConfig();
            if (triggerConfig?.Channels != null && triggerConfig.Enabled)
            {
                foreach (var ch in triggerConfig.Channels)
                {
                    if (ch.IsActive &&
                        string.Equals(ch.ChannelName, channelName, StringComparison.OrdinalIgnoreCase))
                        return ch.EdgeType ?? "Rising";
                }
            }
            return "Rising";
        }

        /// <summary>
        /// The configured threshold is used only when triggering is enabled and the channel is
        /// active. Otherwise an existing synchronizer's threshold is kept, then the 75% fallback
        /// needs more than 10 samples, and 1.0 is the last resort.
        /// </summary>
        private double GetThresholdForChannel(string channelName, SignalSegment segment)
        {
            try
            {
                if (_unifiedCache != null)
                {
                    var triggerConfig = _unifiedCache.GetTriggerConfig();
                    if (triggerConfig?.Channels != null && triggerConfig.Enabled)
                    {
                        foreach (var ch in triggerConfig.Channels)
                        {
                            if (ch.IsActive &&
                                string.Equals(ch.ChannelName, channelName, StringComparison.OrdinalIgnoreCase))
                            {
                                return ch.Threshold;
                            }
                        }
                    }
                }
            }
            catch { }

            var existingSync = _virtualCalculator?.GetKeyphasorSynchronizer(channelName);
            if (existingSync != null)
                return existingSync.Threshold;

            // ⭐ Fallback: seuil à 75% du MIN-MAX sur le segment (niveau FRONT, pas 0V)
            if (!segment.IsEmpty && segment.Samples != null && segment.Samples.Length > 10)
            {
                double min = segment.Samples.Min();
                double max = segment.Samples.Max();
                return min + (max - min) * 0.75;
            }

            // Reached when no trigger setting and no synchronizer apply and the segment has 10
            // samples or fewer.
            return 1.0;
        }

        /// <summary>
        /// A name is listed only when every source it needs is non-empty and present among the
        /// snapshot's channels. Phase-to-neutral voltages need the neutral signal, line voltages
        /// need two phases, and per-phase P, Q, S and FP need that phase's voltage and current. The
        /// list order is fixed.
        /// </summary>
        private List<string> GetPowerMeterVirtualChannelNames(PowerMeterConfig config, System.Collections.Generic.ICollection<string> availableSources)
        {
            var names = new List<string>();

            void TryAdd(string name, string[] sources)
            {
                if (sources.All(s => !string.IsNullOrEmpty(s) && availableSources.Contains(s)))
                {
                    names.Add(name);
                }
            }

            if (config.PTWiringMode != PTWiringMode.None)
            {
                TryAdd("V_an", new[] { config.VASignal, config.VNSignal });
                TryAdd("V_bn", new[] { config.VBSignal, config.VNSignal });
                TryAdd("V_cn", new[] { config.VCSignal, config.VNSignal });
            }

            TryAdd("V_ab", new[] { config.VASignal, config.VBSignal });
            TryAdd("V_bc", new[] { config.VBSignal, config.VCSignal });
            TryAdd("V_ca", new[] { config.VCSignal, config.VASignal });

            TryAdd("P_a", new[] { config.VASignal, config.IASignal });
            TryAdd("P_b", new[] { config.VBSignal, config.IBSignal });
            TryAdd("P_c", new[] { config.VCSignal, config.ICSignal });

            TryAdd("Q_a", new[] { config.VASignal, config.IASignal });
            TryAdd("Q_b", new[] { config.VBSignal, config.IBSignal });
            TryAdd("Q_c", new[] { config.VCSignal, config.ICSignal });

            TryAdd("S_a", new[] { config.VASignal, config.IASignal });
            TryAdd("S_b", new[] { config.VBSignal, config.IBSignal });
            TryAdd("S_c", new[] { config.VCSignal, config.ICSignal });

            TryAdd("FP_a", new[] { config.VASignal, config.IASignal });
            TryAdd("FP_b", new[] { config.VBSignal, config.IBSignal });
            TryAdd("FP_c", new[] { config.VCSignal, config.ICSignal });

            // The totals need all six phase signals to be configured, but not present in the
            // snapshot, unlike the per-phase names above.
            if (!string.IsNullOrEmpty(config.VASignal) && !string.IsNullOrEmpty(config.VBSignal) &&
                !string.IsNullOrEmpty(config.VCSignal) && !string.IsNullOrEmpty(config.IASignal) &&
                !string.IsNullOrEmpty(config.IBSignal) && !string.IsNullOrEmpty(config.ICSignal))
            {
                names.Add("P_total");
                names.Add("Q_total");
                names.Add("S_total");
                names.Add("FP_total");
            }

            return names;
        }

        /// <summary>
        /// Runs only with an enabled config, an analyzer and a positive keyphasor RPM. Raw,
        /// non-virtual channels with at least 10 samples are processed. The result is attached to
        /// the channel's entry and to its _filtered entry, and is always computed from the raw
        /// samples.
        /// </summary>
        private void ComputeHarmonics(
            Dictionary<string, SignalSegment> rawSignals,
            Dictionary<string, ChannelStatistics> results)
        {
            if (_harmonicAnalyzer == null || _harmonicConfig == null || !_harmonicConfig.IsEnabled)
                return;

            if (_virtualCalculator == null)
                return;

            try
            {
                double currentRpm = GetCurrentRPMFromKeyphasor();
                if (currentRpm <= 0) return;

                double lastKeyphasorTs = GetLastKeyphasorTimestamp();

                // Iterates over a copy of the keys, so the dictionary is not enumerated while its
                // entries are being updated.
                foreach (var channelName in results.Keys.ToList())
                {
                    if (channelName.EndsWith("_filtered")) continue;
                    if (VirtualChannelHelper.IsVirtualChannel(channelName)) continue;

                    var stats = results[channelName];

                    if (!rawSignals.TryGetValue(channelName, out var segment)) continue;
                    if (segment.IsEmpty || segment.Samples == null || segment.Length < 10) continue;

                    double startTs = 0;
                    // Converted with ChartDirector's Chart.CTime, so the window start is in chart
                    // time. A segment without timestamps starts at 0.
                    if (segment.Timestamps != null && segment.Timestamps.Length > 0)
                        startTs = Chart.CTime(segment.Timestamps[0]);

                    // Revolutions per second, despite the name. At 3000 RPM, 50 rev/s over 1000
                    // samples at 10000 Hz (0.1 s) gives 5 cycles, so ceil(2/5) = 1 segment. At 600
                    // RPM the same segment holds 1 cycle, so 2 segments are needed.
                    double cyclesPerSample = currentRpm / 60.0;
                    double segDuration = segment.Length / _sampleRate;
                    double cyclesPerSegment = cyclesPerSample * segDuration;
                    int minSegments = (cyclesPerSegment > 0)
                        ? (int)Math.Ceiling(_harmonicConfig.MinCyclesRequired / cyclesPerSegment)
                        : 1;
                    if (minSegments < 1) minSegments = 1;

                    // Maintain a rolling buffer of recent segments per channel.
                    if (!_harmonicSlidingBuffers.TryGetValue(channelName, out var segBuf))
                    {
                        segBuf = new Queue<SegmentInfo>();
                        _harmonicSlidingBuffers[channelName] = segBuf;
                    }
                    // The buffer holds the segment's Samples array itself, and the window later
                    // joins those arrays whole.
                    segBuf.Enqueue(new SegmentInfo { Samples = segment.Samples, StartTimestamp = startTs });
                    while (segBuf.Count > minSegments) segBuf.Dequeue();

                    // Analysis runs only when the buffer is exactly full. After a start, or when
                    // slower rotation asks for more segments, entries carry no harmonics until
                    // enough snapshots have arrived.
                    if (segBuf.Count == minSegments)
                    {
                        // Concatenate accumulated segments for a coherent analysis window.
                        var allSamples = segBuf.SelectMany(s => s.Samples).ToArray();
                        // The oldest buffered segment's start time anchors the window. The
                        // analyzer compares it with the last keyphasor peak time to reference
                        // phase.
                        double windowStartTs = segBuf.First().StartTimestamp;

                        var harmonicResult = _harmonicAnalyzer.Analyze(
                            allSamples, allSamples.Length, _sampleRate, currentRpm, lastKeyphasorTs, windowStartTs);
                        stats.Harmonics = harmonicResult;

                        string filteredKey = $"{channelName}_filtered";
                        if (results.TryGetValue(filteredKey, out var fStats))
                            fStats.Harmonics = harmonicResult;
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("StatisticsProcessor", ex, "Erreur ComputeHarmonics");
            }
        }

        /// <summary>
        /// Returns the first positive RPM among the active keyphasors, or 0 when none has one,
        /// which makes ComputeHarmonics skip the snapshot.
        /// </summary>
        private double GetCurrentRPMFromKeyphasor()
        {
            if (_virtualCalculator == null || _activeKeyphasorNames.Count == 0) return 0;

            foreach (var name in _activeKeyphasorNames)
            {
                double rpm = _virtualCalculator.CalculateRPM(name);
                if (rpm > 0)
                    return rpm;
            }

            return 0;
        }

        /// <summary>
        /// Only a synchronizer that has not timed out, has at least two peaks and has a positive
        /// last-peak time qualifies. -1 means no reference was found.
        /// </summary>
        private double GetLastKeyphasorTimestamp()
        {
            if (_virtualCalculator == null || _activeKeyphasorNames.Count == 0) return -1;

            foreach (var name in _activeKeyphasorNames)
            {
                var sync = _virtualCalculator.GetKeyphasorSynchronizer(name);
                if (sync != null && !sync.IsTimedOut && sync.PeakCount >= 2)
                {
                    double ts = sync.LastPeakTimestamp;
                    if (ts > 0)
                        return ts;
                }
            }

            return -1;
        }

        /// <summary>
        /// One pass over the first Length samples. RMS includes the DC level: samples 1, -1 and 3
        /// give mean 1, RMS sqrt(11/3) ≈ 1.915 and peak-to-peak 4. An empty segment gives an entry
        /// holding only the name and time, with the other fields at their defaults.
        /// </summary>
        private ChannelStatistics CalculateStatistics(string channelName, SignalSegment segment)
        {
            if (segment.IsEmpty)
                return new ChannelStatistics { ChannelName = channelName, Timestamp = DateTime.UtcNow };

            double sum = 0;
            double sumSq = 0;
            double min = double.MaxValue;
            double max = double.MinValue;

            for (int i = 0; i < segment.Length; i++)
            {
                double v = segment.Samples[i];
                sum += v;
                sumSq += v * v;
                if (v < min) min = v;
                if (v > max) max = v;
            }

            int count = segment.Length;
            return new ChannelStatistics
            {
                ChannelName = channelName,
                Mean = sum / count,
                RMS = Math.Sqrt(sumSq / count),
                Min = min,
                Max = max,
                PeakToPeak = max - min,
                SampleCount = count,
                Timestamp = DateTime.UtcNow
            };
        }

        /// <summary>
        /// Returns null when the filter is inactive, the resolved frequency is outside the range
        /// from 0 to Nyquist (exclusive), Validate fails, or construction throws. At 10000 Hz, 5000
        /// Hz is rejected. A new settings object carries the resolved Frequency, so the caller's
        /// settings are not modified.
        /// </summary>
        private ISignalProcessor? CreateFilterProcessor(FilterSettings filter, string channelName = null)
        {
            if (filter == null || !filter.IsActive)
                return null;
            
            try
            {
                double freq = ResolveFilterFrequency(filter);
                if (freq <= 0 || freq >= (_sampleRate / 2.0))
                    return null;

                if (!filter.Validate(_sampleRate))
                    return null;

                return ButterworthFilterProcessor.FromSettings(
                    new FilterSettings
                    {
                        IsActive = filter.IsActive,
                        FilterName = filter.FilterName,
                        FilterType = filter.FilterType,
                        Frequency = freq,
                        LowerFrequency = filter.LowerFrequency,
                        UpperFrequency = filter.UpperFrequency,
                        Order = filter.Order
                    },
                    _sampleRate,
                    channelName);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("StatisticsProcessor", ex, 
                    $"Exception création filtre pour '{channelName}'");
                return null;
            }
        }

        /// <summary>
        /// Matches the filter type ignoring case. Low-pass and high-pass use the first positive
        /// value among Frequency, LowerFrequency and UpperFrequency, or 0. Band types use the
        /// midpoint of two positive edges, so 100 and 300 give 200, which is used for the Nyquist
        /// check. Otherwise they use Frequency.
        /// </summary>
        private double ResolveFilterFrequency(FilterSettings filter)
        {
            string type = filter.FilterType?.ToLower() ?? "";
            
            switch (type)
            {
                case "highpass":
                case "lowpass":
                    if (filter.Frequency > 0)
                        return filter.Frequency;
                    if (filter.LowerFrequency > 0)
                        return filter.LowerFrequency;
                    if (filter.UpperFrequency > 0)
                        return filter.UpperFrequency;
                    return 0;
                    
                case "bandpass":
                case "bandstop":
                    if (filter.LowerFrequency > 0 && filter.UpperFrequency > 0)
                        return (filter.LowerFrequency + filter.UpperFrequency) / 2.0;
                    return filter.Frequency;
                    
                default:
                    return filter.Frequency;
            }
        }

        /// <summary>
        /// A new, empty metadata object is passed with each conversion.
        /// </summary>
        private SignalData ConvertToSignalData(string channelName, SignalSegment segment)
        {
            return new SignalData(channelName, segment.Samples, segment.Timestamps, 
                segment.SampleRate, new SignalMetadata());  // ⭐ SignalMetadata() au lieu de null
        }

        private SignalSegment ConvertToSegment(SignalData data)
        {
            return new SignalSegment(data.Samples, data.Timestamps, data.SampleRate);
        }

        /// <summary>
        /// Drops the pipelines and active keyphasor names as well as smoothing and harmonic
        /// buffers, so filtered and harmonic results stop until ConfigureFromSettings runs again.
        /// The calculator's synchronizers and the harmonic analyzer are left as they are.
        /// </summary>
        public void Reset()
        {
            _harmonicSlidingBuffers.Clear();
            _activeKeyphasorNames.Clear();
            _channelPipelines.Clear();
            _lastStableValues.Clear();
            _stableChangeCount.Clear();
            _speedHistory.Clear();
            DebugHelper.Log(DebugLevel.Info, "StatisticsProcessor", 
                $"✅ Reset pour '{_chartId}'");
        }
        /// <summary>
        /// Resets the calculator's synchronizers and the speed smoothing together, so the next
        /// reading is adopted without blending. Pipelines and harmonic buffers are kept.
        /// </summary>
        public void ResetKeyphasors()
        {
            if (_virtualCalculator != null)
            {
                _virtualCalculator.ResetAllKeyphasors();
                DebugHelper.Log(DebugLevel.Info, "StatisticsProcessor", 
                    $"✅ Keyphasors réinitialisés pour '{_chartId}'");
            }
            _lastStableValues.Clear();
            _stableChangeCount.Clear();
            _speedHistory.Clear();
        }

        /// <summary>
        /// One buffered harmonic segment: its sample array and its start time in chart time.
        /// </summary>
        private class SegmentInfo
        {
            public double[] Samples { get; set; }
            public double StartTimestamp { get; set; }
        }
    }
}
