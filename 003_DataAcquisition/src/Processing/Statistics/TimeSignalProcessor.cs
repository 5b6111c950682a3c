using ChartDirector;
using DataAcquisition.DataStructures;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Processing.Processors;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using AppSettings = DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Processing.Statistics
{
    /// <summary>
    /// Processeur de signaux pour les graphiques TEMPS
    /// </summary>
    public class TimeSignalProcessor
    {
        /// <summary>
        /// Turns acquired segments into time-chart data. Every visible real channel gets the same
        /// timestamp array, then an optional Butterworth filter, then an optional math operation
        /// (Integration, dt, dt²).
        /// </summary>
        private readonly string _chartId;
        private double _sampleRate;
        private AppSettings.FilterSettings _filterSettings;
        private bool _isFilterActive;
        private bool _useAbsoluteTimestamps = false;
        
        // Temps global de référence
        private double _globalStartTime = 0.0;
        private bool _hasGlobalStartTime = false;

        // Limite d'affichage (en secondes)
        public double MaxHistorySeconds { get; set; } = 0;

        // Filtres et processeurs mathématiques
        private readonly Dictionary<string, ButterworthFilterProcessor> _filters = new();
        private readonly Dictionary<string, ISignalProcessor> _mathProcessors = new(); // Integration, dt, dt²
        private List<string> _filteredChannels = new();
        private readonly object _configLock = new();
        private readonly object _timeLock = new();

        /// <summary>
        /// Obtient ou définit si les timestamps absolus doivent être utilisés
        /// </summary>
        public bool UseAbsoluteTimestamps
        {
            get => _useAbsoluteTimestamps;
            set => _useAbsoluteTimestamps = value;
        }

        /// <summary>
        /// Obtient ou définit la fréquence d'échantillonnage
        /// </summary>
        public double SampleRate
        {
            get => _sampleRate;
            set => _sampleRate = value;
        }

        public TimeSignalProcessor(string chartId, double sampleRate)
        {
            _chartId = chartId;
            _sampleRate = sampleRate;
            
            DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                $"✅ Créé pour chart {chartId}, SampleRate={sampleRate}Hz");
        }

        /// <summary>
        /// With this constructor, _chartId stays null and the rate is 10 kHz until Configure
        /// supplies the real one.
        /// </summary>
        public TimeSignalProcessor()
        {
            _sampleRate = 10000.0;
        }

        /// <summary>
        /// Configure les canaux filtrés et les paramètres de filtrage
        /// </summary>
        /// <param name="filteredChannels">Canaux sur lesquels appliquer le filtre</param>
        /// <param name="settings">Paramètres du chart (contient Filter)</param>
        /// <param name="taskName">Nom de la tâche</param>
        /// <param name="sampleRate">Fréquence d'échantillonnage</param>
        /// <param name="operationTypes">Opérations mathématiques par canal: Integration, dt, dt²</param>
        public void Configure(
            List<string> filteredChannels, 
            AppSettings.ChartSettings settings, 
            string taskName, 
            double sampleRate,
            Dictionary<string, string>? operationTypes = null)
        {
            // Configure, ResetMathProcessors, Reset and ClearAllChannels all take _configLock, so
            // reconfiguring and resetting run one at a time.
            lock (_configLock)
            {
                _filteredChannels = filteredChannels ?? new List<string>();
                _sampleRate = sampleRate;

                // === FILTRES ===
                _filters.Clear();
                // Filters are rebuilt from scratch on every call, so filter state is lost on every
                // Configure. Math processors are different and are kept when their type is
                // unchanged.
                _isFilterActive = false;

                if (settings?.Filter != null && settings.Filter.IsActive)
                {
                    _filterSettings = settings.Filter;
                    _isFilterActive = true;

                    foreach (var channel in _filteredChannels)
                    {
                        // Virtual channels have no raw samples here, so they never get a filter.
                        if (!VirtualChannelHelper.IsVirtualChannel(channel))
                        {
                            try
                            {
                                // If no filter is returned, the channel is drawn unfiltered. If
                                // creating one channel's filter throws, the error is logged and
                                // the remaining channels are still configured.
                                var filter = ButterworthFilterProcessor.FromSettings(settings.Filter, sampleRate, channel);
                                if (filter != null)
                                {
                                    _filters[channel] = filter;
                                }
                            }
                            catch (Exception ex)
                            {
                                DebugHelper.LogException("TimeSignalProcessor", ex, 
                                    $"Erreur création filtre pour {channel}");
                            }
                        }
                    }
                }

                // === OPÉRATIONS MATHÉMATIQUES - Comparaison intelligente ===
                // Si aucune opération: supprimer tous les processors
                if (operationTypes == null || operationTypes.Count == 0)
                {
                    // A null or empty map drops every processor along with its accumulated state.
                    _mathProcessors.Clear();
                }
                else
                {
                    // Supprimer les canaux qui n'ont plus d'opération
                    var channelsToRemove = _mathProcessors.Keys
                        .Where(ch => !operationTypes.ContainsKey(ch))
                        .ToList();
                    // Only channels that are absent from the new map are removed. A channel
                    // present with an empty operation keeps whatever processor it already had.
                    foreach (var ch in channelsToRemove)
                    {
                        _mathProcessors.Remove(ch);
                    }
                    
                    foreach (var kvp in operationTypes)
                    {
                        string channel = kvp.Key;
                        string operationType = kvp.Value;

                        if (!string.IsNullOrEmpty(operationType) && !VirtualChannelHelper.IsVirtualChannel(channel))
                        {
                            // Vérifier si on doit créer un nouveau processor ou garder l'existant
                            if (_mathProcessors.TryGetValue(channel, out var existingProcessor))
                            {
                                // Keeping a processor of the same type preserves running state,
                                // such as an integration sum, across reconfigurations.
                                string currentType = GetProcessorType(existingProcessor);
                                if (currentType == operationType)
                                {
                                    // Même opération: garder le processor (préserve l'état)
                                    DebugHelper.Log(DebugLevel.Debug, "TimeSignalProcessor", 
                                        $"♻️ Processor '{operationType}' conservé pour {channel} (état préservé)");
                                    continue;
                                }
                                else
                                {
                                    // Opération différente: log et remplacer
                                    DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                                        $"🔄 Processor changé: '{currentType}' → '{operationType}' pour {channel}");
                                }
                            }
                            
                            try
                            {
                                // An unrecognised operation name yields null. Nothing is stored,
                                // and any existing processor for that channel stays in place.
                                var mathProcessor = CreateMathProcessor(operationType);
                                if (mathProcessor != null)
                                {
                                    _mathProcessors[channel] = mathProcessor;
                                    DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                                        $"➕ Opération '{operationType}' créée pour {channel}");
                                }
                            }
                            catch (Exception ex)
                            {
                                DebugHelper.LogException("TimeSignalProcessor", ex, 
                                    $"Erreur création opération {operationType} pour {channel}");
                            }
                        }
                    }
                }

                DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                    $"✅ {_filters.Count} filtres, {_mathProcessors.Count} opérations mathématiques configurées");
            }
        }

        /// <summary>
        /// Obtient le type d'un processeur existant
        /// </summary>
        private static string GetProcessorType(ISignalProcessor processor)
        {
            // These strings must match the names in CreateMathProcessor. Any other processor maps
            // to "", which never equals a valid operation, so it is always replaced.
            return processor switch
            {
                IntegrationProcessor => "Integration",
                DerivativeProcessor => "dt",
                SecondDerivativeProcessor => "dt²",
                _ => ""
            };
        }
        
        /// <summary>
        /// Remet à zéro tous les processeurs mathématiques AVANT la configuration
        /// (appelé en cas de ChannelChanged pour éviter de continuer depuis l'ancien état)
        /// </summary>
        public void ResetMathProcessors()
        {
            lock (_configLock)
            {
                // Only processors that implement IStatefulProcessor carry state to clear. The
                // others are left alone.
                foreach (var processor in _mathProcessors.Values)
                {
                    if (processor is IStatefulProcessor statefulProcessor)
                    {
                        statefulProcessor.Reset();
                        DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                            $"🔄 Processor '{processor.Name}' remis à zéro");
                    }
                }
            }
        }

        /// <summary>
        /// Crée un processeur mathématique selon le type d'opération (nom prédéfini)
        /// </summary>
        private ISignalProcessor? CreateMathProcessor(string operationType)
        {
            // Les opérations sont des noms prédéfinis: "Integration", "dt", "dt²"
            return operationType switch
            {
                "Integration" => new IntegrationProcessor(),
                "dt" => new DerivativeProcessor(),
                "dt²" => new SecondDerivativeProcessor(),
                _ => null
            };
        }

        /// <summary>
        /// Réinitialise le temps de démarrage (appel lors d'un nouveau départ d'acquisition)
        /// </summary>
        public void ResetStartTime()
        {
            // This makes the next call to CreateRelativeTimestamps take its segment as time zero.
            lock (_timeLock)
            {
                _hasGlobalStartTime = false;
                _globalStartTime = 0.0;
            }
        }

        /// <summary>
        /// Traite un snapshot de données (Dictionary pour compatibilité nouveau sélecteur)
        /// </summary>
        public Dictionary<string, ChannelTimeData> ProcessSnapshot(
            Dictionary<string, SignalSegment> signals,
            List<TimeChannelConfig> channelConfigs)
        {
            var result = new Dictionary<string, ChannelTimeData>();
            
            // Null inputs give an empty result, not an exception.
            if (signals == null || channelConfigs == null)
            {
                return result;
            }

            try
            {
                // Extraire le premier segment non-vide
                var firstSegment = SignalSegment.Empty;
                // The reference segment is the first visible real channel with data, in config
                // order. Its sample count and rate define the timestamps shared by all channels.
                foreach (var config in channelConfigs)
                {
                    if (config.IsVisible)
                    {
                        var channelName = config.RealChannelName ?? config.ChannelName;
                        if (!VirtualChannelHelper.IsVirtualChannel(channelName) && 
                            signals.TryGetValue(channelName, out var segment) && 
                            !segment.IsEmpty)
                        {
                            firstSegment = segment;
                            break;
                        }
                    }
                }

                if (firstSegment.IsEmpty)
                {
                    return result;
                }

                int count = firstSegment.Samples.Length;
                // A segment that carries no rate falls back to the configured one.
                double sampleRate = firstSegment.SampleRate > 0 ? firstSegment.SampleRate : _sampleRate;
                
                // Créer les timestamps selon le mode configuré
                DateTime[] timestamps;
                if (_useAbsoluteTimestamps)
                {
                    // Utiliser les timestamps réels du segment ou générer absolus
                    timestamps = CreateAbsoluteTimestamps(firstSegment, count, sampleRate);
                }
                else
                {
                    // Utiliser des timestamps relatifs incrémentaux
                    timestamps = CreateRelativeTimestamps(firstSegment, count, sampleRate);
                }

                // Traiter chaque canal avec les MÊMES timestamps
                foreach (var config in channelConfigs)
                {
                    if (!config.IsVisible) continue;

                    var channelName = config.RealChannelName ?? config.ChannelName;
                    if (VirtualChannelHelper.IsVirtualChannel(channelName)) continue;

                    // A channel with no data in this snapshot is left out of the result, not sent
                    // as empty.
                    if (!signals.TryGetValue(channelName, out var segment) || segment.IsEmpty)
                        continue;

                    // Copier les valeurs et appliquer filtre si nécessaire
                    var values = new double[segment.Samples.Length];
                    // Copying keeps the filter and math steps from writing into the acquired
                    // segment's buffer.
                    Array.Copy(segment.Samples, values, segment.Samples.Length);

                    // Créer le SignalData initial
                    var signalData = new SignalData(
                        config.ItemId, 
                        values, 
                        timestamps, 
                        sampleRate,
                        null);

                    // === APPLIQUER FILTRE BUTTERWORTH si activé ===
                    if (config.IsFiltered && _filters.TryGetValue(channelName, out var filter))
                    {
                        // The filter runs before the math operation, so integration and
                        // derivatives work on the filtered signal.
                        signalData = filter.Process(signalData);
                    }

                    // === APPLIQUER OPÉRATION MATHÉMATIQUE si configurée ===
                    if (_mathProcessors.TryGetValue(config.ItemId, out var mathProcessor))
                    {
                        signalData = mathProcessor.Process(signalData);
                    }

                    // Every channel reports the reference segment's rate, even if its own segment
                    // differs.
                    result[config.ItemId] = new ChannelTimeData
                    {
                        Timestamps = signalData.Timestamps,
                        Values = signalData.Samples,
                        SampleRate = sampleRate
                    };
                }

                if (result.Count > 0)
                {
                    var sample = result.Values.First();
                    DebugHelper.Log(DebugLevel.Debug, "TimeSignalProcessor",
                        $"✅ Snapshot traité: {result.Count} canaux, " +
                        $"Mode={(_useAbsoluteTimestamps ? "ABSOLU" : "RELATIF")}, " +
                        $"T=[{sample.Timestamps[0]:F4}..{sample.Timestamps[sample.Timestamps.Length - 1]:F4}]");
                }
            }
            catch (Exception ex)
            {
                // If one channel throws, the channels already processed are still returned.
                DebugHelper.LogException("TimeSignalProcessor", ex, "Erreur ProcessSnapshot");
            }

            return result;
        }

        /// <summary>
        /// Crée des timestamps ABSOLUS à partir du segment
        /// </summary>
        private DateTime[] CreateAbsoluteTimestamps(SignalSegment segment, int length, double sampleRate)
        {
            var timestamps = new DateTime[length];
            // This step is in milliseconds because it is used with AddMilliseconds. For example,
            // 1000 Hz gives 1 ms and 10 kHz gives 0.1 ms.
            double dt = sampleRate > 0 ? 1000.0 / sampleRate : 0.0001;
            
            // Utiliser les timestamps réels du segment s'ils existent
            if (segment.Timestamps != null && segment.Timestamps.Length >= length)
            {
                Array.Copy(segment.Timestamps, timestamps, length);
                
                DebugHelper.Log(DebugLevel.Debug, "TimeSignalProcessor", 
                    $"📍 Timestamps ORIGINAUX utilisés: [{timestamps[0]:F4}..{timestamps[length-1]:F4}]");
                return timestamps;
            }
            
            // Sinon générer à partir du premier timestamp du segment
            DateTime startUtc;
            if (segment.Timestamps != null && segment.Timestamps.Length > 0)
            {
                startUtc = segment.Timestamps[0];
            }
            else
            {
                // Fallback: utiliser le temps actuel
                startUtc = DateTime.Now;
            }

            for (int i = 0; i < length; i++)
            {
                timestamps[i] = startUtc.AddMilliseconds(i * dt);
            }

            DebugHelper.Log(DebugLevel.Debug, "TimeSignalProcessor", 
                $"📍 Timestamps GÉNÉRÉS (absolu): [{timestamps[0]:F4}..{timestamps[length-1]:F4}]");
            
            return timestamps;
        }

        /// <summary>
        /// Crée des timestamps RELATIFS incrémentaux
        /// </summary>
        private DateTime[] CreateRelativeTimestamps(SignalSegment segment, int length, double sampleRate)
        {
            var timestamps = new DateTime[length];
            // This step is in seconds. For example, 10 kHz gives 0.0001 s between samples.
            double dt = sampleRate > 0 ? 1.0 / sampleRate : 0.0001;

            // Utiliser le premier timestamp du segment comme référence
            DateTime segmentStartUtc;
            if (segment.Timestamps != null && segment.Timestamps.Length > 0)
            {
                segmentStartUtc = segment.Timestamps[0];
            }
            else
            {
                segmentStartUtc = DateTime.Now;
            }

            // Initialiser le temps global une seule fois avec le premier segment reçu
            lock (_timeLock)
            {
                // Only the first segment after a reset sets the global zero. Later segments are
                // placed relative to it.
                if (!_hasGlobalStartTime)
                {
                    _globalStartTime = Chart.CTime(segmentStartUtc);
                    _hasGlobalStartTime = true;
                    
                    DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor",
                        $"⏱️ Temps de référence global initialisé: {_globalStartTime:F4} s");
                }
            }

            // This is the segment's offset from the first one, in seconds. For example, a segment
            // starting 2.5 s after the first gives times 2.5, 2.5001, and so on at 10 kHz. NTime
            // turns those seconds back into chart DateTimes.
            double segmentRelativeStart = Chart.CTime(segmentStartUtc) - _globalStartTime;

            for (int i = 0; i < length; i++)
            {
                timestamps[i] = Chart.NTime(segmentRelativeStart + i * dt);
            }

            return timestamps;
        }

        /// <summary>
        /// Traite un canal avec des timestamps partagés
        /// </summary>
        private ChannelTimeData ProcessChannelWithSharedTimestamps(
            string channelName,
            SignalSegment segment,
            bool applyFilter,
            DateTime[] sharedTimestamps)
        {
            try
            {
                // Récupérer les valeurs
                var values = segment.Samples;
                
                // S'assurer que les valeurs correspondent aux timestamps
                if (values.Length != sharedTimestamps.Length)
                {
                    // If there are more values than timestamps, the values are cut to the
                    // timestamp count. Fewer values are passed through unchanged.
                    int minLength = Math.Min(values.Length, sharedTimestamps.Length);
                    if (values.Length > minLength)
                    {
                        values = values.Take(minLength).ToArray();
                    }
                }

                // Appliquer filtre si activé (thread-safe)
                lock (_configLock)
                {
                    // A filter applies only when the caller asks for it, filtering is active, and
                    // a filter exists for that name.
                    if (applyFilter && _isFilterActive && 
                        _filters.TryGetValue(channelName, out var filter))
                    {
                        var signalData = new SignalData(channelName, values, sharedTimestamps, 
                            segment.SampleRate, null);
                        values = filter.Process(signalData).Samples;
                    }
                }

                return new ChannelTimeData
                {
                    Timestamps = sharedTimestamps,
                    Values = values,
                    SampleRate = segment.SampleRate
                };
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeSignalProcessor", ex, 
                    $"Erreur traitement canal {channelName}");
                // On failure, an empty ChannelTimeData is returned instead of throwing.
                return new ChannelTimeData();
            }
        }

        /// <summary>
        /// Reset complet du processeur
        /// </summary>
        public void Reset()
        {
            lock (_configLock)
            {
                // Only filter state is cleared here. Math processor state is cleared separately by
                // ResetMathProcessors.
                foreach (var filter in _filters.Values)
                {
                    filter?.Reset();
                }
            }

            // The time reference is reset after _configLock is released, so this takes _timeLock
            // on its own.
            ResetStartTime();
            
            DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                $"✅ TimeSignalProcessor reset pour {_chartId}");
        }

        /// <summary>
        /// Vide tous les canaux configurés (filtres, math processors, etc.)
        /// Utilisé lors de la fermeture des graphiques pour supprimer tous les canaux
        /// </summary>
        public void ClearAllChannels()
        {
            lock (_configLock)
            {
                _filters.Clear();
                _mathProcessors.Clear();
                _filteredChannels.Clear();
                _isFilterActive = false;
                _filterSettings = null;
                
                // Reset du temps de référence pour éviter que les timestamps
                // soient décalés des sessions précédentes
                ResetStartTime();
                
                DebugHelper.Log(DebugLevel.Info, "TimeSignalProcessor", 
                    $"✅ ClearAllChannels: Tous les canaux vidés pour {_chartId}");
            }
        }
    }
}
