/*
 * Provides one process-wide factory that turns a requested chart kind into a new renderer object
 * for the charting provider currently selected. The provider starts as ChartDirector and can be
 * changed with SetProvider. Every Create method reads CurrentProvider at call time, logs the
 * request and switches on it, so a provider change affects only renderers created afterwards. The
 * specialised methods and the generic CreateRenderer share the private ChartDirector builders.
 * IsSupported, GetSupportedTypes and GetAvailableProviders report what the current provider
 * offers. Nothing is cached: each Create call returns a fresh renderer instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.ChartDirector;

namespace DataAcquisition.Services.Charts
{
    /// <summary>
    /// Factory pour créer les renderers de graphiques
    /// </summary>
    public class ChartRendererFactory
    {
        /// <summary>
        /// Lazily created shared instance; stays null until the first read of Instance.
        /// </summary>
        private static ChartRendererFactory? _instance;
        /// <summary>
        /// Dedicated lock object for the one-time construction, so no outside code can lock on it.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Instance singleton du factory
        /// </summary>
        public static ChartRendererFactory Instance
        {
            get
            {
                // The first check lets every read after construction skip the lock entirely.
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        // Re-checked inside the lock: two threads can both pass the outer check,
                        // and only the first to enter may construct, so the constructor runs at
                        // most once.
                        if (_instance == null)
                        {
                            _instance = new ChartRendererFactory();
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Constructeur
        /// </summary>
        private ChartRendererFactory()
        {
            // Default provider; all Create methods depend on it being set before their first call.
            CurrentProvider = ChartProvider.ChartDirector;
            DebugHelper.Log(DebugLevel.Info, "ChartRendererFactory",
                $"Factory initialisée avec provider: {CurrentProvider}");
        }

        /// <summary>
        /// Crée un renderer pour les graphiques Time / TimeHistory
        /// </summary>
        public ITimeChartRenderer CreateTimeChartRenderer()
        {
            DebugHelper.Log(DebugLevel.Debug, "ChartRendererFactory",
                $"Création TimeChartRenderer avec provider {CurrentProvider}");

            // Time renderers are built here directly, not through CreateChartDirectorRenderer,
            // whose switch has no Time case and would land in its NotSupportedException branch.
            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => new Services.Charts.ChartDirector.TimeChartDirectorRenderer(),
                _ => throw new NotSupportedException($"Provider {CurrentProvider} non supporté pour Time/TimeHistory")
            };
        }

        /// <summary>
        /// Provider actuellement utilisé
        /// </summary>
        public ChartProvider CurrentProvider { get; private set; }

        /// <summary>
        /// Change le provider de charting
        /// </summary>
        public void SetProvider(ChartProvider provider)
        {
            // Only a real change is applied and logged, so repeated calls with the same provider
            // produce no log noise.
            if (CurrentProvider != provider)
            {
                CurrentProvider = provider;
                DebugHelper.Log(DebugLevel.Info, "ChartRendererFactory",
                    $"Provider changé vers: {provider}");
            }
        }

        /// <summary>
        /// Crée un renderer pour un type de chart spécifique
        /// </summary>
        /// <param name="renderType">Type de chart à créer</param>
        /// <returns>Renderer approprié selon le provider courant</returns>
        public IChartRenderer CreateRenderer(ChartRenderType renderType)
        {
            DebugHelper.Log(DebugLevel.Debug, "ChartRendererFactory",
                $"Création renderer {renderType} avec provider {CurrentProvider}");

            // The provider is checked first and the chart kind second: for ChartDirector,
            // renderType is then resolved by CreateChartDirectorRenderer.
            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => CreateChartDirectorRenderer(renderType),

                ChartProvider.OxyPlot => throw new NotImplementedException(
                    $"Provider {CurrentProvider} pas encore implémenté"),
                ChartProvider.LiveCharts => throw new NotImplementedException(
                    $"Provider {CurrentProvider} pas encore implémenté"),
                ChartProvider.ScottPlot => throw new NotImplementedException(
                    $"Provider {CurrentProvider} pas encore implémenté"),

                _ => throw new NotSupportedException($"Provider {CurrentProvider} non supporté")
            };
        }

        /// <summary>
        /// Crée un renderer Orbit spécifiquement
        /// </summary>
        public IOrbitRenderer CreateOrbitRenderer()
        {
            DebugHelper.Log(DebugLevel.Debug, "ChartRendererFactory",
                $"Création OrbitRenderer avec provider {CurrentProvider}");

            // Goes through a dedicated builder because CreateChartDirectorRenderer is typed
            // IChartRenderer, while callers here need the IOrbitRenderer interface of the same
            // OrbitChartDirectorRenderer class.
            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => CreateChartDirectorOrbitRenderer(),
                _ => throw new NotSupportedException($"Provider {CurrentProvider} non supporté pour Orbit")
            };
        }

        /// <summary>
        /// Crée un renderer TimeHistory spécifiquement
        /// </summary>
        public IChartRenderer CreateTimeHistoryRenderer()
        {
            DebugHelper.Log(DebugLevel.Debug, "ChartRendererFactory",
                $"Création TimeHistoryRenderer avec provider {CurrentProvider}");

            // Same path as CreateRenderer(ChartRenderType.TimeHistory), but with its own log line
            // and provider error message.
            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => CreateChartDirectorRenderer(ChartRenderType.TimeHistory),
                _ => throw new NotSupportedException($"Provider {CurrentProvider} non supporté pour TimeHistory")
            };
        }

        /// <summary>
        /// Crée un renderer FFT spécifiquement
        /// </summary>
        public IChartRenderer CreateFFTRenderer()
        {
            DebugHelper.Log(DebugLevel.Debug, "ChartRendererFactory",
                $"Création FFTRenderer avec provider {CurrentProvider}");

            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => CreateChartDirectorRenderer(ChartRenderType.FFT),
                _ => throw new NotSupportedException($"Provider {CurrentProvider} non supporté pour FFT")
            };
        }

        /// <summary>
        /// Crée un renderer Trend spécifiquement
        /// </summary>
        public IChartRenderer CreateTrendRenderer()
        {
            DebugHelper.Log(DebugLevel.Debug, "ChartRendererFactory",
                $"Création TrendRenderer avec provider {CurrentProvider}");

            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => CreateChartDirectorRenderer(ChartRenderType.Trend),
                _ => throw new NotSupportedException($"Provider {CurrentProvider} non supporté pour Trend")
            };
        }
        #region Méthodes Privées

        /// <summary>
        /// Crée un renderer ChartDirector
        /// </summary>
        private IChartRenderer CreateChartDirectorRenderer(ChartRenderType renderType)
        {
            // Maps a chart kind to its ChartDirector renderer; a value with no case, such as Time,
            // falls to NotSupportedException, naming the type in the message.
            return renderType switch
            {
                ChartRenderType.Orbit => new OrbitChartDirectorRenderer(),
                ChartRenderType.TimeHistory => throw new NotImplementedException("TimeHistoryChartDirectorRenderer pas encore implémenté"),
                ChartRenderType.FFT => new FFTChartDirectorRenderer(),
                ChartRenderType.Trend => throw new NotImplementedException("TrendChartDirectorRenderer pas encore implémenté"),
                ChartRenderType.PowerMeter => throw new NotImplementedException("PowerMeterChartDirectorRenderer pas encore implémenté"),
                ChartRenderType.Waterfall => throw new NotImplementedException("WaterfallChartDirectorRenderer pas encore implémenté"),

                _ => throw new NotSupportedException($"ChartRenderType {renderType} non supporté avec ChartDirector")
            };
        }

        /// <summary>
        /// Crée un renderer Orbit ChartDirector spécialisé
        /// </summary>
        private IOrbitRenderer CreateChartDirectorOrbitRenderer()
        {
            // A new instance on each call, so separate Orbit views never share renderer state.
            return new OrbitChartDirectorRenderer();
        }

        #endregion

        #region Méthodes Utilitaires

        /// <summary>
        /// Vérifie si un type de chart est supporté par le provider actuel
        /// </summary>
        public bool IsSupported(ChartRenderType renderType)
        {
            // This list and GetSupportedTypes must stay consistent; both give Orbit, Time and
            // FFT for ChartDirector.
            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => renderType == ChartRenderType.Orbit ||
                                              renderType == ChartRenderType.FFT ||
                                              renderType == ChartRenderType.Time,
                _ => false
            };
        }

        /// <summary>
        /// Obtient la liste des types supportés par le provider actuel
        /// </summary>
        public IEnumerable<ChartRenderType> GetSupportedTypes()
        {
            // A new array is built on each call, so callers may keep or modify the result without
            // affecting the factory; any other provider yields an empty sequence, not null.
            return CurrentProvider switch
            {
                ChartProvider.ChartDirector => new[]
                {
                    ChartRenderType.Orbit,
                    ChartRenderType.Time,
                    ChartRenderType.FFT
                },
                _ => Enumerable.Empty<ChartRenderType>()
            };
        }

        /// <summary>
        /// Obtient la liste des providers disponibles
        /// </summary>
        public IEnumerable<ChartProvider> GetAvailableProviders()
        {
            // An iterator yielding a single provider; the sequence is rebuilt lazily each time it
            // is enumerated.
            yield return ChartProvider.ChartDirector;
        }
        #endregion
    }
}
