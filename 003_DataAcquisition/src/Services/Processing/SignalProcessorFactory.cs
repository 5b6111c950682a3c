/*
 * Builds SignalProcessingPipeline objects from a SignalProcessingConfig, each holding an optional
 * filter processor followed by an optional function processor. Finished pipelines are cached under
 * a key made of channel, filter settings and function, so the same configuration returns the same
 * pipeline instance. Filter processors and stateful function processors are also cached per
 * channel; later pipelines for that channel reuse them, and the reset methods clear their state.
 * Stateless function processors are created new for each pipeline built. Invalidation removes
 * pipelines only, while ClearAllCaches drops both caches.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using DataAcquisition.Models;
using DataAcquisition.Processing;
using DataAcquisition.Processing.Processors;

namespace DataAcquisition.Services.Processing
{
    /// <summary>
    /// Factory OPTIMISÉE pour créer les processeurs de signal
    /// </summary>
    public class SignalProcessorFactory
    {
        #region Fields & Constructor

        /// <summary>
        /// Keys are "Filter_{channel}_{type}_{lower}_{upper}" or "Function_{channel}_{function}"; a
        /// value can be null when creation found no matching processor.
        /// </summary>
        private readonly ConcurrentDictionary<string, ISignalProcessor> _processorCache = new();
        /// <summary>
        /// Keyed by GeneratePipelineKey.
        /// </summary>
        private readonly ConcurrentDictionary<string, SignalProcessingPipeline> _pipelineCache = new();

        public SignalProcessorFactory()
        {
            System.Diagnostics.Debug.WriteLine("[SignalProcessorFactory] Instance créée");
        }

        #endregion

        #region Factory Methods - OPTIMISÉES

        /// <summary>
        /// Crée un pipeline de traitement pour une configuration de signal
        /// Réutilise les pipelines et processeurs existants pour optimiser les performances
        /// </summary>
        public SignalProcessingPipeline CreatePipeline(SignalProcessingConfig config)
        {
            // A null config throws; it is the only failure that is not turned into an empty
            // pipeline.
            if (config == null)
                throw new ArgumentNullException(nameof(config));

            // 🔧 OPTIMISATION: Cache de pipeline pour éviter reconstructions
            string pipelineKey = GeneratePipelineKey(config);

            // The cached instance is returned as is, so every caller with the same key shares it
            // and its processors' state.
            if (_pipelineCache.TryGetValue(pipelineKey, out var cachedPipeline))
            {
                System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ✅ Pipeline du cache: {pipelineKey}");
                return cachedPipeline;
            }

            var pipeline = new SignalProcessingPipeline();

            try
            {
                // 1. Ajouter le filtre si appliqué
                if (config.ApplyFilter)
                {
                    // The filter is added before the function; an unknown filter type gives null
                    // and is simply left out.
                    var filterProcessor = CreateOrGetFilterProcessor(config);
                    if (filterProcessor != null)
                    {
                        pipeline.AddProcessor(filterProcessor);
                        System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ✅ Filtre ajouté: {config.FilterType}");
                    }
                }

                // 2. Ajouter la fonction mathématique
                var functionProcessor = CreateOrGetFunctionProcessor(config.ChannelName, config.Function);
                // An empty or "Raw" function gives null, so a pipeline can end up with no
                // processors at all.
                if (functionProcessor != null)
                {
                    pipeline.AddProcessor(functionProcessor);
                    System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ✅ Fonction ajoutée: {config.Function}");
                }

                // 3. Déclencheur : pas encore pris en charge
                if (config.Trigger?.Enabled == true)
                {
                    // Trigger settings are only logged; they are not part of the pipeline key
                    // either.
                    System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ℹ️ Trigger configuré (non implémenté)");
                }

                // Mettre en cache pour réutilisation
                _pipelineCache[pipelineKey] = pipeline;

                // The pipeline is stored in the cache only when construction completes without an
                // exception.
                System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ✅ Pipeline créé avec {pipeline.ProcessorCount} processeur(s)");
                return pipeline;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ❌ Erreur création pipeline: {ex.Message}");
                // The empty pipeline returned after an error is not cached, so the next call with
                // this config tries again.
                return new SignalProcessingPipeline(); // Pipeline vide en cas d'erreur
            }
        }

        #endregion

        #region Private Methods

        private string GeneratePipelineKey(SignalProcessingConfig config)
        {
            // Example: channel "Ch1", no filter and function "RMS" give "Ch1_NoFilter_RMS"; a
            // "lowpass" filter from 0 to 50 gives "Ch1_lowpass_0_50_RMS". The function text keeps
            // its case, so "RMS" and "rms" give separate pipelines.
            string filterKey = config.ApplyFilter
                ? $"{config.FilterType}_{config.LowerFrequency}_{config.UpperFrequency}"
                : "NoFilter";

            return $"{config.ChannelName}_{filterKey}_{config.Function}";
        }

        private ISignalProcessor? CreateOrGetFilterProcessor(SignalProcessingConfig config)
        {
            // The channel is part of the key, so each channel gets its own filter instance even
            // when the settings are identical.
            string filterKey = $"Filter_{config.ChannelName}_{config.FilterType}_{config.LowerFrequency}_{config.UpperFrequency}";

            // GetOrAdd also stores a null result, so an unknown type keeps returning null without
            // another attempt; under concurrent calls the factory can run more than once, with
            // only one result kept.
            return _processorCache.GetOrAdd(filterKey, _ => CreateFilterProcessor(config));
        }

        private ISignalProcessor? CreateFilterProcessor(SignalProcessingConfig config)
        {
            try
            {
                // Matching ignores case; a null type gives null. Lowpass uses only the upper
                // frequency, highpass only the lower, bandpass and bandstop both, all with a
                // window of 5.
                return config.FilterType?.ToLower() switch
                {
                    "lowpass" => new LowpassFilterProcessor(config.UpperFrequency, windowSize: 5),
                    "highpass" => new HighpassFilterProcessor(config.LowerFrequency, windowSize: 5),
                    "bandpass" => new BandpassFilterProcessor(config.LowerFrequency, config.UpperFrequency, windowSize: 5),
                    "bandstop" => new BandstopFilterProcessor(config.LowerFrequency, config.UpperFrequency, windowSize: 5),
                    _ => null
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ❌ Erreur création filtre: {ex.Message}");
                return null;
            }
        }

        private ISignalProcessor? CreateOrGetFunctionProcessor(string channelName, string functionType)
        {
            // Null, empty or "Raw" in any case means no processor.
            if (string.IsNullOrEmpty(functionType) || functionType.Equals("Raw", StringComparison.OrdinalIgnoreCase))
                return null; // Raw = pas de traitement

            // Processeurs stateful (nécessitent une instance dédiée par canal)
            if (IsStatefulFunction(functionType))
            {
                // One instance per channel and function, so two channels never share state; the
                // function text keeps its case here, so "Integration" and "integration" get
                // separate instances.
                string statefulKey = $"Function_{channelName}_{functionType}";
                return _processorCache.GetOrAdd(statefulKey, _ => CreateFunctionProcessor(functionType));
            }

            // Processeurs stateless (peuvent être partagés)
            return CreateFunctionProcessor(functionType);
        }

        private bool IsStatefulFunction(string functionType)
        {
            // A name missing from this list is treated as stateless and is not cached, even if
            // CreateFunctionProcessor knows it.
            return functionType?.ToLower() switch
            {
                "integration" or "dt" => true,
                "derivative" or "dt²" => true,
                "derivative2" or "second-derivative" => true,
                "movingavg" or "moving-average" => true,
                _ => false
            };
        }

        private ISignalProcessor? CreateFunctionProcessor(string functionType)
        {
            try
            {
                // Unknown names give null, which CreatePipeline skips.
                return functionType.ToLower() switch
                {
                    // ========== FONCTIONS STATISTIQUES ==========
                    "mean" => new MeanProcessor(),
                    "rms" => new RMSProcessor(),
                    "max" => new MaxProcessor(),
                    "min" => new MinProcessor(),
                    "p-p" or "peak-to-peak" => new PeakToPeakProcessor(),

                    // ========== FONCTIONS DÉRIVÉES ==========
                    "integration" or "dt" => new IntegrationProcessor(),
                    "derivative" or "dt²" => new DerivativeProcessor(),
                    "derivative2" or "second-derivative" => new SecondDerivativeProcessor(),

                    // ========== FONCTIONS MATHÉMATIQUES ==========
                    "abs" or "absolute" => new AbsoluteValueProcessor(),
                    "square" => new SquareProcessor(),
                    "sqrt" => new SquareRootProcessor(),
                    "log" or "db" => new LogarithmProcessor(),

                    // ========== SIGNAL WINDOWING ==========
                    "movingavg" or "moving-average" => new MovingAverageProcessor(),

                    _ => null
                };
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] ❌ Erreur création fonction: {ex.Message}");
                return null;
            }
        }

        #endregion

        #region Cache Management

        /// <summary>
        /// Réinitialise les processeurs stateful pour un canal donné
        /// Utile lors de changement de configuration ou redémarrage
        /// </summary>
        public void ResetProcessorsForChannel(string channelName)
        {
            // Matching keys are gathered first, then each is looked up again for the reset.
            var keysToReset = new List<string>();

            foreach (var kvp in _processorCache)
            {
                // Keys are matched on their "Filter_"/"Function_" prefix with the channel and a
                // trailing underscore, so a channel named "Ch1" does not match keys of "Ch10".
                if (kvp.Key.StartsWith($"Filter_{channelName}_", StringComparison.Ordinal) ||
                    kvp.Key.StartsWith($"Function_{channelName}_", StringComparison.Ordinal))
                {
                    keysToReset.Add(kvp.Key);
                }
            }

            foreach (var key in keysToReset)
            {
                if (_processorCache.TryGetValue(key, out var processor))
                {
                    // Only processors implementing IStatefulProcessor are reset; they stay in the
                    // cache, and pipelines holding them keep the same instances.
                    if (processor is IStatefulProcessor statefulProcessor)
                    {
                        statefulProcessor.Reset();
                        System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] 🔄 Processeur reset: {key}");
                    }
                }
            }
        }

        /// <summary>
        /// Réinitialise tous les processeurs stateful du cache
        /// </summary>
        public void ResetAllProcessors()
        {
            // Resets every cached instance for every channel, including the ones already inside
            // returned pipelines.
            foreach (var processor in _processorCache.Values)
            {
                if (processor is IStatefulProcessor statefulProcessor)
                {
                    statefulProcessor.Reset();
                }
            }
            System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] 🔄 Tous les processeurs réinitialisés");
        }

        /// <summary>
        /// Vide complètement les caches
        /// </summary>
        public void ClearAllCaches()
        {
            // Pipelines already handed out keep their processors; only later calls build new ones.
            _processorCache.Clear();
            _pipelineCache.Clear();
            System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] 🗑️ Caches vidés");
        }

        /// <summary>
        /// Invalide un pipeline spécifique du cache
        /// </summary>
        public void InvalidatePipelineForChannel(string channelName)
        {
            var keysToRemove = new List<string>();

            foreach (var key in _pipelineCache.Keys)
            {
                // Pipeline keys start with the channel and an underscore. Cached processors are
                // kept, so a rebuilt pipeline reuses the same filter and stateful instances with
                // their state.
                if (key.StartsWith(channelName + "_"))
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in keysToRemove)
            {
                _pipelineCache.TryRemove(key, out _);
                System.Diagnostics.Debug.WriteLine($"[SignalProcessorFactory] 🗑️ Pipeline invalidé: {key}");
            }
        }

        /// <summary>
        /// Obtient les statistiques des caches
        /// </summary>
        public string GetCacheStats()
        {
            int statefulCount = 0;
            foreach (var processor in _processorCache.Values)
            {
                if (processor is IStatefulProcessor)
                    statefulCount++;
            }

            // Example: "Pipelines: 2, Processeurs: 3 (dont 1 stateful)"; null cached values count
            // as processors but not as stateful.
            return $"Pipelines: {_pipelineCache.Count}, Processeurs: {_processorCache.Count} (dont {statefulCount} stateful)";
        }

        #endregion
    }
}
