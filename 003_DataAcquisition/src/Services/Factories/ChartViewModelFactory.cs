/*
 * Builds chart view models from a chart type name or a WindowType, and gives each one a settings
 * view model chosen by the chart's runtime class. CreateChartViewModel resolves the chart from the
 * container, sets a default title and a fresh GUID id, and throws on failure. CreateChart(string,
 * string?) constructs the chart through ActivatorUtilities with a given or new id, and returns
 * null on failure. Both then call CreateDedicatedSettingsForChart, which resolves shared services,
 * builds the matching settings, assigns them and loads them with no saved chart settings.
 */
using DataAcquisition.Enums;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.ViewModels;
using DataAcquisition.ViewModels.Charts;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Charts.Settings;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Factories
{
    /// <summary>
    /// Implémentation concrète de la factory de ViewModels de chart
    /// </summary>
    public class ChartViewModelFactory : IChartViewModelFactory
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IChartSettingsCacheService _chartSettingsCacheService;
        private readonly IChannelCacheService _channelCacheService;
        
        // Mapping des types de chart vers les ViewModels
        private readonly Dictionary<string, Type> _chartTypeMap;
        /// <summary>
        /// Holds the same names as the map keys and ignores case; it serves CanCreateChart,
        /// GetSupportedChartTypes, and turning a caller's spelling into the stored spelling.
        /// </summary>
        private readonly HashSet<string> _supportedTypeNames;

        /// <summary>
        /// Constructeur avec injection des services nécessaires
        /// </summary>
        /// <param name="serviceProvider">Fournisseur de services DI</param>
        /// <param name="chartSettingsCacheService">Service de cache des settings</param>
        /// <param name="channelCacheService">Service de cache des canaux</param>
        public ChartViewModelFactory(
            IServiceProvider serviceProvider,
            IChartSettingsCacheService chartSettingsCacheService,
            IChannelCacheService channelCacheService)
        {
            // Only the service provider is checked for null; the two cache services are stored as
            // given.
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _chartSettingsCacheService = chartSettingsCacheService;
            _channelCacheService = channelCacheService;
            
            // Initialise le dictionnaire pour mapper les chaînes de caractères aux types de ViewModels.
            _chartTypeMap = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
            {
                { "Time", typeof(TimeChartViewModel) },
                { "TimeHistory", typeof(TimeHistoryChartViewModel) },
                { "Trend", typeof(TrendChartViewModel) },
                { "TrendTable", typeof(TrendTableViewModel) },
                { "RunnerUnbalance", typeof(TrendChartViewModel) },
                { "Orbit", typeof(OrbitChartViewModel) },
                { "FFT", typeof(FFTChartViewModel) },
                { "TIFWaveform", typeof(TimeChartViewModel) },
                { "PowerMeter", typeof(TrendChartViewModel) }
            };
                    
            // Several names share a class (RunnerUnbalance and PowerMeter use TrendChartViewModel,
            // TIFWaveform uses TimeChartViewModel), so nine names cover six view model classes;
            // the set copies the keys with the same case-insensitive comparer.
            _supportedTypeNames = new HashSet<string>(_chartTypeMap.Keys, StringComparer.OrdinalIgnoreCase);
            
            DebugHelper.Log(DebugLevel.Info, nameof(ChartViewModelFactory), 
                "✅ ChartViewModelFactory créé", ".ctor");
        }

        public BaseChartViewModel CreateChartViewModel(string chartType)
        {
            // Names that are null, empty or only whitespace are rejected before the lookup.
            if (string.IsNullOrWhiteSpace(chartType))
                throw new ArgumentException("Chart type cannot be null or empty.", nameof(chartType));

            // The lookup ignores case, so "fft" finds FFTChartViewModel; an unknown name throws
            // ArgumentException here, outside the try, so it is not wrapped.
            if (!_chartTypeMap.TryGetValue(chartType, out Type? viewModelType))
                throw new ArgumentException($"Unknown chart type: '{chartType}'");

            try
            {
                // GetRequiredService throws if the class is not registered; that error, and any
                // failure while building the settings, is wrapped in InvalidOperationException
                // below.
                var chartViewModel = (BaseChartViewModel)_serviceProvider.GetRequiredService(viewModelType);
                // Pour l'initialisation des paramètres (comme le dialogueService ou le cache), on crée les sous-View Models
                CreateDedicatedSettingsForChart(chartViewModel);
                
                // Title and id are set only after the settings view model is built, so the
                // settings log line shows whatever title the instance had before this.
                chartViewModel.Title = GetDefaultTitle(chartType);
                chartViewModel.ChartId = Guid.NewGuid().ToString(); // Ensures uniqueness
                
                DebugHelper.Log(DebugLevel.Info, nameof(ChartViewModelFactory), 
                    $"Chart créé: {chartViewModel.Title} (ID: {chartViewModel.ChartId})", nameof(CreateChartViewModel));

                return chartViewModel;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(ChartViewModelFactory), ex, 
                    $"Failed to create chart of type '{chartType}'");
                throw new InvalidOperationException($"Failed to create chart of type '{chartType}': {ex.Message}", ex);
            }
        }

        /// <summary>
        /// Like CreateChartViewModel, matching here ignores case and covers every name in the map;
        /// unknown names fall to the default arm and return null. Any exception is logged and turned
        /// into null, so callers must check the result.
        /// </summary>
        public BaseChartViewModel? CreateChart(string chartType, string? chartId = null)
        {
            // Only null or empty is rejected here; a name made only of whitespace reaches the
            // default arm and returns null.
            if (string.IsNullOrEmpty(chartType))
                throw new ArgumentNullException(nameof(chartType));

            try
            {
                // A caller-supplied id is used as given; without one a new GUID is generated. The
                // id is passed to the constructor as an extra argument.
                string actualChartId = chartId ?? Guid.NewGuid().ToString();

                // HashSet.TryGetValue returns the stored element, so "trendtable" becomes
                // "TrendTable" before the switch, whose string patterns compare exactly.
                // ActivatorUtilities fills the other constructor parameters from the provider.
                BaseChartViewModel chart = (_supportedTypeNames.TryGetValue(chartType, out string? canonicalType) ? canonicalType : chartType) switch
                {
                    "TrendTable" => ActivatorUtilities.CreateInstance<TrendTableViewModel>(
                        _serviceProvider, actualChartId),
                    
                    "Time" or "TIFWaveform" => ActivatorUtilities.CreateInstance<TimeChartViewModel>(
                        _serviceProvider, actualChartId),
                    
                    "TimeHistory" => ActivatorUtilities.CreateInstance<TimeHistoryChartViewModel>(
                        _serviceProvider, actualChartId),
                    
                    "Orbit" => ActivatorUtilities.CreateInstance<OrbitChartViewModel>(
                        _serviceProvider, actualChartId),
                    
                    "Trend" or "RunnerUnbalance" or "PowerMeter" => ActivatorUtilities.CreateInstance<TrendChartViewModel>(
                        _serviceProvider, actualChartId),
                    
                    "FFT" => ActivatorUtilities.CreateInstance<FFTChartViewModel>(
                        _serviceProvider, actualChartId),
                    
                    _ => null
                };
                
                // Null comes only from the default arm; construction failures go to the catch
                // instead.
                if (chart == null)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(ChartViewModelFactory), 
                        $"⚠️ Type inconnu: {chartType}", nameof(CreateChart));
                    return null;
                }

                // Création et assignation du Settings ViewModel dédié
                CreateDedicatedSettingsForChart(chart);

                DebugHelper.Log(DebugLevel.Info, nameof(ChartViewModelFactory), 
                    $"✅ Chart créé: {chartType} (ID: {chart.ChartId})", nameof(CreateChart));

                return chart;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(ChartViewModelFactory), ex, 
                    $"Erreur création chart");
                return null;
            }
        }

        /// <summary>
        /// Crée le SettingsViewModel dédié approprié selon le type de chart
        /// </summary>
        private void CreateDedicatedSettingsForChart(BaseChartViewModel chart)
        {
            // These services are resolved on every call, not taken from the constructor fields; a
            // missing registration throws, which CreateChartViewModel wraps and CreateChart turns
            // into null.
            var cacheService = _serviceProvider.GetRequiredService<IUnifiedCacheService>();
            var channelCacheService = _serviceProvider.GetRequiredService<IChannelCacheService>();
            var chartSettingsCacheService = _serviceProvider.GetRequiredService<IChartSettingsCacheService>();
            var projectManagerService = _serviceProvider.GetRequiredService<Services.ProjectManagement.IProjectManagerService>(); 
            var taskCacheService = _serviceProvider.GetRequiredService<ITaskCacheService>();
            var pauseManagerService = _serviceProvider.GetRequiredService<IPauseManagerService>();

            BaseChartSettingsViewModel? dedicatedSettingsViewModel = null;

            // Création selon le type de ViewModel
            if (chart is TimeChartViewModel || chart is TimeHistoryChartViewModel)
            {
                // Time and time-history charts share one settings class; the type tests run in
                // order, so a chart matching several of them gets the first match's settings.
                dedicatedSettingsViewModel = new global::DataAcquisition.ViewModels.Charts.Settings.TimeChartSettingsViewModel(
                    cacheService, channelCacheService, chartSettingsCacheService, 
                    projectManagerService, taskCacheService, pauseManagerService, 
                    chart);
            }
            else if (chart is OrbitChartViewModel)
            {
                // The Orbit, Trend, FFT and TrendTable settings constructors take
                // pauseManagerService before taskCacheService, the reverse of the time-settings
                // and base-settings calls.
                dedicatedSettingsViewModel = new OrbitChartSettingsViewModel(
                    cacheService, channelCacheService, chartSettingsCacheService, 
                    projectManagerService, pauseManagerService, taskCacheService, 
                    chart);
            }
            else if (chart is TrendChartViewModel)
            {
                dedicatedSettingsViewModel = new TrendChartSettingsViewModel(
                    cacheService, channelCacheService, chartSettingsCacheService, 
                    projectManagerService, pauseManagerService, taskCacheService, 
                    chart);
            }
            else if (chart is FFTChartViewModel)
            {
                dedicatedSettingsViewModel = new FFTChartSettingsViewModel(
                    cacheService, channelCacheService, chartSettingsCacheService, 
                    projectManagerService, pauseManagerService, taskCacheService, 
                    chart);
            }
            else if (chart is TrendTableViewModel)
            {
                dedicatedSettingsViewModel = new TrendTableSettingsViewModel(
                    cacheService, channelCacheService, chartSettingsCacheService, 
                    projectManagerService, pauseManagerService, taskCacheService, 
                    chart);
            }
            else
            {
                // Any other chart class gets base settings created with ChartType.Trend.
                dedicatedSettingsViewModel = new BaseChartSettingsViewModel(
                    ChartType.Trend, cacheService, channelCacheService, 
                    chartSettingsCacheService, projectManagerService, 
                    taskCacheService, pauseManagerService, chart);
            }

            if (dedicatedSettingsViewModel == null)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(ChartViewModelFactory), 
                    $"❌ Failed to create SettingsViewModel for {chart.Title}", nameof(CreateDedicatedSettingsForChart));

                throw new InvalidOperationException($"Failed to create SettingsViewModel for {chart.Title}");
            }
            
            // Assigner le ViewModel créé au chart
            chart.SettingsViewModel = dedicatedSettingsViewModel;

            // Initialiser le DataGrid sans settings de chart
            dedicatedSettingsViewModel.LoadFromChartSettings(null);

            DebugHelper.Log(DebugLevel.Info, nameof(ChartViewModelFactory), 
                $"✅ SettingsViewModel créé et initialisé: {dedicatedSettingsViewModel.GetType().Name} pour {chart.Title} - DataGrid: {dedicatedSettingsViewModel.DataGridItems?.Count ?? 0} items",
                nameof(CreateDedicatedSettingsForChart));
        }

        /// <summary>
        /// Crée un nouveau chart selon le type de fenêtre
        /// </summary>
        public BaseChartViewModel? CreateChart(WindowType windowType)
        {
            // Goes through CreateChartViewModel, so failures surface as exceptions and the chart
            // gets a default title and a new GUID; a WindowType that is not mapped throws
            // ArgumentException.
            string chartType = ConvertWindowTypeToString(windowType);
            return CreateChartViewModel(chartType);
        }

        /// <summary>
        /// Crée un nouveau chart selon le type (surcharge existante)
        /// </summary>
        public BaseChartViewModel? CreateChart(string chartType)
        {
            // Appelle la méthode CreateChart avec chartId = null
            return CreateChart(chartType, null); 
        }
        
        public bool CanCreateChart(string chartType)
        {
            // Membership ignores case; a name made only of whitespace gives false without a
            // lookup.
            return !string.IsNullOrWhiteSpace(chartType) && _supportedTypeNames.Contains(chartType);
        }

        /// <summary>
        /// Vérifie si le type de fenêtre peut être créé
        /// </summary>
        public bool CanCreateChart(WindowType windowType)
        {
            // ConvertWindowTypeToString throws for an unmapped value, and the catch turns that
            // into false.
            try
            {
                string chartType = ConvertWindowTypeToString(windowType);
                return CanCreateChart(chartType);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Retourne la liste des types de charts supportés
        /// </summary>
        public IEnumerable<string> GetSupportedChartTypes()
        {
            // Returns the set instance itself, not a copy.
            return _supportedTypeNames;
        }

        /// <summary>
        /// Convertit un WindowType en string de type de chart
        /// </summary>
        private string ConvertWindowTypeToString(WindowType windowType)
        {
            // Each mapped WindowType yields a key of _chartTypeMap, so CanCreateChart(WindowType)
            // is true for exactly these values.
            return windowType switch
            {
                WindowType.TIME => "Time",
                WindowType.TIME_HISTORY => "TimeHistory",
                WindowType.TREND => "Trend",
                WindowType.TRENDTABLE => "TrendTable",
                WindowType.ORBIT => "Orbit",
                WindowType.FFT => "FFT",
                WindowType.RUNNER_UNBALANCE => "RunnerUnbalance",
                WindowType.TIF_WAVEFORM => "TIFWaveform",
                WindowType.POWER_METER => "PowerMeter",
                _ => throw new ArgumentException($"Unsupported WindowType: {windowType}")
            };
        }
        
        /// <summary>
        /// Retourne le titre Default pour un type de graphique
        /// </summary>
        private string GetDefaultTitle(string chartType)
        {
            // Lower-casing makes the title lookup ignore case like the type map; any other name
            // gets the name followed by " Chart".
            return chartType.ToLowerInvariant() switch
            {
                "time" => "Time Chart",
                "timehistory" => "Time History",
                "trend" => "Trend Chart",
                "trendtable" => "Trend Table",
                "runnerunbalance" => "Runner Unbalance",
                "orbit" => "Orbit Chart",
                "fft" => "FFT Spectrum",
                "tifwaveform" => "TIF & Waveform",
                "powermeter" => "Power Meter",
                _ => $"{chartType} Chart"
            };
        }
    }
}
