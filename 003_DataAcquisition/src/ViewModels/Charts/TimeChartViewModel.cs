using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using ChartDirector;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Engine;
using DataAcquisition.Processing.Statistics;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Charts;
using DataAcquisition.Services.Charts.ChartDirector;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Export;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Rendering;
using DataAcquisition.Services.Themes;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// ViewModel pour les graphiques temporels (Time Chart et History Chart)
    /// - Refactorisé pour utiliser ITimeChartRenderer (ChartDirector)
    /// - Le rendu est maintenant déléguée à ChartDirector pour de meilleures performances
    /// </summary>
    public class TimeChartViewModel : BaseChartViewModel, ISuspendable, IRenderable, IThemeAware
    {
        protected System.Windows.Controls.Primitives.ScrollBar _scrollBar;

        #region Fields
        private readonly SignalBroadcaster _signalBroadcaster;
        private readonly VirtualSignalCalculator _virtualCalculator;
        protected readonly IUnifiedCacheService _unifiedCache;
        private readonly IChannelCacheService _channelCache;
        private readonly IDialogService _dialogService;
        private readonly IPauseManagerService _pauseManagerService;
        private bool _isUpdatingFromSettings;
        private bool _isRenderingFromViewPortChange;
        protected readonly TimeSignalProcessor _signalProcessor;
        protected ViewportConfiguration _viewportConfig;
        protected bool _isRendererInitialized;
        private ObservableCollection<LegendItemViewModel> _legendItems;
        protected WPFChartViewer _chartViewer;
        protected bool _isUpdatingScrollbar;
        private volatile bool _renderPending;
        private readonly ProcessingPipelineService _processingPipeline;

        // Bornes de l'intervalle de rendu : min 16ms (60fps), max 1000ms (1fps minimum)
        private const int MIN_RENDER_INTERVAL_MS = 16;
        private const int MAX_RENDER_INTERVAL_MS = 1000;

        // Popup viewport
        private bool _isViewportPopupOpen;
        private string _viewportEditValue;
        private double _viewportPopupX;
        private double _viewportPopupY;
        private ObservableCollection<ViewportPreset> _viewportPresets;

        private const int DATA_BUFFER_SIZE = 100000;
        private bool _isInViewPortUpdate;
        private Window _progressWindow;
        
        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;
        
        // Configuration des canaux
        protected readonly List<TimeChannelConfig> _channelConfigs = new List<TimeChannelConfig>();
        
        // Couleurs par défaut pour les canaux
        private static readonly Color[] DefaultColors = new[]
        {
            Color.FromRgb(0, 100, 200),    // Bleu
            Color.FromRgb(200, 50, 50),     // Rouge
            Color.FromRgb(50, 150, 50),     // Vert
            Color.FromRgb(200, 150, 0),     // Orange
            Color.FromRgb(150, 50, 150),    // Violet
            Color.FromRgb(0, 150, 150),     // Cyan
            Color.FromRgb(150, 100, 50),    // Marron
            Color.FromRgb(100, 100, 100)    // Gris
        };
        
        // Synchronisation
        protected readonly object _dataLock = new object();
        private DateTime _lastRenderTime = DateTime.MinValue;
        private double _lastDrawDurationMs = 10; // Valeur initiale
        private long _lastRenderedSequence = -1;

        // ========== COMPTEUR DE CHARTS POUR INTERVALLE ADAPTATIF ==========
        private static int _activeChartCount = 0;
        private static readonly object _chartCountLock = new object();

        // ========== BUFFERS CIRCULAIRES ==========
        protected readonly object _bufferLock = new object();
        // Données brutes non traitées

        protected readonly Dictionary<string, DateTime[]> _timestampBuffers = new Dictionary<string, DateTime[]>();
        protected readonly Dictionary<string, double[]> _valueBuffers = new Dictionary<string, double[]>();
        protected readonly Dictionary<string, int> _currentIndexes = new Dictionary<string, int>();

        private int _initialFullRange = 60;  // secondes → FullRange initial

        private int _zoomInLimit = 1;        // secondes → Zoom minimum (1 seconde)

        // ===== DÉTECTION DE GAPS =====
        private readonly Dictionary<string, DateTime> _lastValidTimestamps = new Dictionary<string, DateTime>();

        private double _gapThresholdSeconds = 0.2; // Seuil de détection (défini dans la config)

        // ========== GENERIC OBSERVABLE COLLECTION ==========
        public ObservableCollection<TimeChannelConfig> ChannelConfigs { get; } = new ObservableCollection<TimeChannelConfig>();
        // ========== FIN COLLECTION OBSERVABLE ==========
        #endregion

        /// <summary>
        /// Obtient le renderer temporel ChartDirector
        /// </summary>
        private ITimeChartRenderer TimeRenderer => _renderer as ITimeChartRenderer;

        #region IRenderable - Delegation to BaseChartViewModel properties

        string IRenderable.ChartId => ChartId;
        bool IRenderable.IsDisposed => IsDisposed;
        bool IRenderable.IsPaused => IsPaused;
        bool IRenderable.IsVisible => true;
        #endregion

        /// <summary>
        /// Calcule l'intervalle de rendu adaptatif basé sur la durée du dernier rendu
        /// </summary>
        private int GetAdaptiveRenderInterval()
        {
            // Facteur de sécurité : l'intervalle doit être au moins 2x la durée de rendu
            const double SAFETY_FACTOR = 2.5;

            // Nombre de charts actifs (approximation)
            int chartCount;
            // The counter is static and shared by every instance, so all reads and writes go
            // through the same lock.
            lock (_chartCountLock)
            {
                // The count is floored at 1 so the square root never becomes 0 and the interval
                // never collapses to the lower bound.
                chartCount = Math.Max(1, _activeChartCount);
            }

            // Formule : intervalle = durée_rendu × facteur × sqrt(nombre_charts)
            // Avec sqrt() pour éviter une progression trop brutale
            double adaptiveInterval = _lastDrawDurationMs * SAFETY_FACTOR * Math.Sqrt(chartCount);

            // Bornes : min 16ms (60fps), max 1000ms (1fps minimum)
            return (int)Math.Min(MAX_RENDER_INTERVAL_MS, Math.Max(MIN_RENDER_INTERVAL_MS, adaptiveInterval));
        }

        /// <summary>
        /// Enregistre ce chart comme actif
        /// </summary>
        private void RegisterActiveChart()
        {
            lock (_chartCountLock)
            {
                // This is paired with UnregisterActiveChart in Dispose. A chart that is never
                // disposed keeps slowing every other chart's render interval.
                _activeChartCount++;
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📊 Charts actifs: {_activeChartCount}");
            }
        }

        /// <summary>
        /// Désenregistre ce chart (appelé dans Dispose)
        /// </summary>
        private void UnregisterActiveChart()
        {
            lock (_chartCountLock)
            {
                // The count is clamped at 0 so an extra Dispose cannot make the shared counter
                // negative and skew the interval of the other charts.
                _activeChartCount = Math.Max(0, _activeChartCount - 1);
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📊 Charts actifs: {_activeChartCount}");
            }
        }
        #region Constructor
        public TimeChartViewModel(
            IUnifiedCacheService configurationService,
            IChannelCacheService channelCacheService,
            IChartSettingsCacheService chartSettingsCache,
            IProjectManagerService projectManagerService,
            ITaskCacheService taskCacheService,
            IDataAcquisitionService acquisitionService,
            WorkspaceViewModel workspaceViewModel,
            IUnifiedCacheService unifiedCache,
            IDialogService dialogService,
            IProjectManagerService projectManager,
            IPauseManagerService pauseManagerService,
            SignalBroadcaster signalBroadcaster,
            VirtualSignalCalculator virtualCalculator,
            ProcessingPipelineService processingPipeline = null, // Pipeline de traitement
            string chartId = null) // ID persistant du chart
            : base(string.Empty, ChartType.Time, acquisitionService, workspaceViewModel, dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel), "🔍 CONSTRUCTEUR - Début");
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "🏗️ Constructeur démarré");

            // ========================================
            // 1. INJECTION DES DÉPENDANCES
            // ========================================
            _unifiedCache = unifiedCache;
            _channelCache = channelCacheService;
            _signalBroadcaster = signalBroadcaster;
            _virtualCalculator = virtualCalculator;
            // Only the dialog service is required. Every other dependency may be null, and the
            // code below checks the ones it uses.
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            // ========================================
            // Stocker la référence au pipeline et enregistrer le chart
            // ========================================
            _processingPipeline = processingPipeline;
            _pauseManagerService = pauseManagerService; // Obtenir le service de pause
            // With a pipeline, rendering is driven by RenderFromSnapshot. The broadcaster
            // subscription below still fills the local buffers in both modes.
            if (_processingPipeline != null)
            {
                _processingPipeline.RegisterChart(this);
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), $"✅ Enregistré dans ProcessingPipeline: {ChartId}");
            }
            else
            {
                // FALLBACK: Abonnement direct au SignalBroadcaster si pas de pipeline
                DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel), 
                    $"⚠️ ProcessingPipeline absent — fallback SignalBroadcaster: {ChartId}");
                // Fait via OnSignalSnapshotReceived() abonné plus bas dans le constructeur
            }

            // ========================================
            // 2. ABONNEMENTS EVENT BUS
            // ========================================
            
            if (_signalBroadcaster != null)
            {
                // ⭐⭐⭐ ABONNEMENT AU SIGNAL BROADCASTER
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), 
                    $"✅ Abonné au SignalBroadcaster pour chart {ChartId}");
            }
            else
            {
                DebugHelper.Log(DebugLevel.Error, nameof(TimeChartViewModel), 
                    "❌ SignalBroadcaster est NULL!");
            }

            // ========================================
            // 4. ABONNEMENTS UNIFIEDCACHE (pour settings uniquement)
            // ========================================
            
            _unifiedCache.ChartSettingsChanged += OnChartSettingsChanged;

            // ========================================
            // 5. INITIALISATION DU PROCESSEUR
            // ========================================
            double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000.0;
            _signalProcessor = new TimeSignalProcessor(ChartId, sampleRate);
            // Absolute timestamps are required because the buffers and the viewport use wall-clock
            // DateTime values.
            _signalProcessor.UseAbsoluteTimestamps = true;

            // ========================================
            // 6. INITIALISATION DU VIEWPORT
            // ========================================
            InitializeViewport(ChartType);

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"📊 SampleRate: {sampleRate} Hz, Viewport: {_viewportConfig.ViewportDurationSeconds}s");

            // ========================================
            // 8. COMMANDES ET TITRE
            // ========================================
            Title = "Time Chart (1min)";
            InitializeCommands();

            // ========================================
            // COMMANDES VIEWPORT
            // ========================================
            ApplyViewportCommand = new RelayCommand(ExecuteApplyViewport, CanApplyViewport);
            CancelViewportCommand = new RelayCommand(ExecuteCancelViewport);
            SetViewportPresetCommand = new RelayCommand(ExecuteSetViewportPreset);
            SetUnitMinutesCommand = new RelayCommand(() => ExecuteSetUnitMinutes());
            SetUnitHoursCommand = new RelayCommand(() => ExecuteSetUnitHours());

            // ========================================
            // COMMANDE: Changement d'unité
            // ========================================
            SetUnitMinutesCommand = new RelayCommand(() => ViewportInputUnit = "min");
            SetUnitHoursCommand = new RelayCommand(() => ViewportInputUnit = "h");

            // ========================================
            // 10. COMPTEUR DE CHARTS POUR INTERVALLE ADAPTATIF
            // ========================================
            RegisterActiveChart();

            // ========================================
            // 11. THÈME GLOBAL
            // ========================================
            ThemeManager.Instance.ThemeChanged += OnThemeChanged;

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "✅ Constructeur terminé");
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                $"🔍 CONSTRUCTEUR - Fin: _channelConfigs.Count={_channelConfigs.Count}, LegendItems.Count={LegendItems.Count}");
        }

        #endregion

        #region Thème

        /// <summary>
        /// Réagit aux changements de thème global
        /// </summary>
        private void OnThemeChanged(object sender, ChartTheme theme)
        {
            // The theme event may come from any thread, so the theme is applied on the UI
            // dispatcher.
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() => ApplyChartTheme(theme)));
        }

        /// <summary>
        /// Applique les couleurs du thème au renderer et re-render le graphique
        /// </summary>
        public void ApplyChartTheme(ChartTheme theme)
        {
            _currentTheme = theme;

            // Appliquer aux propriétés de rendu du renderer
            (TimeRenderer as TimeChartDirectorRenderer)?.ApplyChartTheme(theme);

            // Re-rendu direct depuis le snapshot mis à jour
            if (_isRendererInitialized && _chartViewer != null && !IsDisposed)
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        // The redraw prefers the pipeline snapshot. Without one it falls back to
                        // the local buffers.
                        if (_processingPipeline?.CurrentSnapshot != null)
                        {
                            // Rendu depuis le snapshot avec le thème appliqué
                            var request = BuildRenderRequestFromSnapshot(_processingPipeline.CurrentSnapshot);
                            if (request != null)
                            {
                                // The theme is applied again explicitly in case the request was
                                // built before _currentTheme was updated.
                                request.ApplyTheme(theme);
                                TimeRenderer?.Render(request);
                            }
                        }
                        else
                        {
                            // Fallback: rendu depuis les buffers
                            var request = CreateRenderRequest();
                            request.ApplyTheme(theme);
                            TimeRenderer?.Render(request);
                        }
                    }));
            }
        }

        #endregion

        #region Task & Lifecycle Overrides
        protected override void OnTaskChanged(string oldTaskName, string newTaskName)
        {
            base.OnTaskChanged(oldTaskName, newTaskName);

            // Sauvegarder les filter details AVANT de vider
            var currentFilterDetails = GetFilterDetails();

            // Vider les canaux maintenant pour éviter de dessiner des données d'un autre contexte
            _channelConfigs.Clear();
            ChannelConfigs.Clear();
            lock (_bufferLock)
            {
                _timestampBuffers.Clear();
                _valueBuffers.Clear();
                _currentIndexes.Clear();
            }
            _signalProcessor?.ClearAllChannels();
            if (_renderer != null && _isRendererInitialized)
            {
                TimeRenderer?.ClearAllChannels();
                // The renderer is redrawn with no channels, so the old task's curves are not shown
                // after the switch.
                UpdateChart(); // Vider l'affichage
            }
            UpdateTitle();

            // Restaurer les filter details après le vidage
            foreach (var config in _channelConfigs)
            {
                config.FilterDetails = config.IsFiltered ? currentFilterDetails : null;
            }
        }

        protected override void OnFullSettingsLoadedReload()
        {
            base.OnFullSettingsLoadedReload();

            // Sauvegarder les filter details AVANT de vider les canaux
            var currentFilterDetails = GetFilterDetails();

            // Vider les canaux pour éviter les données d'un ancien contexte
            _channelConfigs.Clear();
            ChannelConfigs.Clear();
            lock (_bufferLock)
            {
                _timestampBuffers.Clear();
                _valueBuffers.Clear();
                _currentIndexes.Clear();
            }
            _signalProcessor?.ClearAllChannels();

            // Restaurer les filter details après le vidage
            foreach (var config in _channelConfigs)
            {
                config.FilterDetails = config.IsFiltered ? currentFilterDetails : null;
            }
        }
        #endregion

        #region Unified Cache Handling

        /// <summary>
        /// Callback pour les changements de configuration dans UnifiedCacheService
        /// </summary>
        private void OnChartSettingsChanged(object sender, ChartSettingsChangedEventArgs e)
        {
            // Events for other charts are ignored. So is the event raised while this chart applies
            // its own settings, which avoids a reload loop.
            if (e.ChartId != ChartId || _isUpdatingFromSettings)
                return;

            // The reload runs at ApplicationIdle on the UI thread, because it rebuilds bound
            // collections.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _isUpdatingFromSettings = true;

                try
                {
                    // Vider les buffers pour recommencer à partir des nouvelles données
                    lock (_bufferLock)
                    {
                        _timestampBuffers.Clear();
                        _valueBuffers.Clear();
                        _currentIndexes.Clear();
                    }

                    // Recharger complètement
                    LoadChannelsFromSettingsViewModel();
                    CreateLegendItems();
                    ReconfigureProcessor();
                    UpdateTitle();

                    // This reset lets the next snapshot render the new configuration immediately.
                    _lastRenderTime = DateTime.MinValue;

                    if (_chartViewer != null && _isRendererInitialized)
                    {
                        UpdateViewPortForNewData();
                    }
                }
                finally
                {
                    _isUpdatingFromSettings = false;
                }
            }, DispatcherPriority.ApplicationIdle);
        }

        #endregion

        #region Settings Management
        #region Viewport Popup Commands

        /// <summary>
        /// Presets de durée viewport proposés dans le popup
        /// </summary>
        public ObservableCollection<ViewportPreset> ViewportPresets
        {
            get => _viewportPresets ?? (_viewportPresets = CreateDefaultPresets());
            protected set => SetProperty(ref _viewportPresets, value);
        }

        /// <summary>
        /// Crée les presets par défaut
        /// </summary>
        protected virtual ObservableCollection<ViewportPreset> CreateDefaultPresets()
        {
            return new ObservableCollection<ViewportPreset>
            {
                new ViewportPreset { Label = "1s", ValueSeconds = 1.0 },
                new ViewportPreset { Label = "2s", ValueSeconds = 2.0 }
            };
        }

        /// <summary>
        /// Unité de la durée viewport
        /// </summary>
        public override string ViewportUnit => "secondes";

        /// <summary>
        /// Popup viewport ouvert ?
        /// </summary>
        public bool IsViewportPopupOpen
        {
            get => _isViewportPopupOpen;
            set => SetProperty(ref _isViewportPopupOpen, value);
        }

        /// <summary>
        /// Valeur saisie dans le popup viewport
        /// </summary>
        public string ViewportEditValue
        {
            get => _viewportEditValue;
            set => SetProperty(ref _viewportEditValue, value);
        }

        /// <summary>
        /// Position X du popup viewport
        /// </summary>
        public double ViewportPopupX
        {
            get => _viewportPopupX;
            set => SetProperty(ref _viewportPopupX, value);
        }

        /// <summary>
        /// Position Y du popup viewport
        /// </summary>
        public double ViewportPopupY
        {
            get => _viewportPopupY;
            set => SetProperty(ref _viewportPopupY, value);
        }

        /// <summary>
        /// Durée actuelle du viewport (secondes)
        /// </summary>
        public double CurrentViewportDuration => _viewportConfig?.ViewportDurationSeconds ?? 10.0;

        public ICommand ApplyViewportCommand { get; private set; }
        public ICommand CancelViewportCommand { get; private set; }
        public ICommand SetViewportPresetCommand { get; private set; }
        public ICommand SetUnitMinutesCommand { get; private set; }
        public ICommand SetUnitHoursCommand { get; private set; }

        /// <summary>
        /// Commande pour appliquer la nouvelle durée viewport
        /// </summary>
        private bool CanApplyViewport(object parameter)
        {
            if (string.IsNullOrWhiteSpace(ViewportEditValue))
                return false;

            // A comma is accepted as the decimal separator and parsed with the invariant culture,
            // so "1,5" and "1.5" both mean 1.5 s.
            if (double.TryParse(ViewportEditValue.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out double value))
            {
                // Zero, negative and unparsable values keep the Apply button disabled.
                return value > 0;
            }
            return false;
        }

        /// <summary>
        /// Exécute le changement de durée viewport
        /// </summary>
        private void ExecuteApplyViewport(object parameter)
        {
            try
            {
                if (double.TryParse(ViewportEditValue.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double newDuration))
                {
                    // Limiter à 5 secondes
                    const double MAX_VIEWPORT_SECONDS = 5.0; // 5 secondes
                    // Example: entering 10 gives 5 s and entering 0.2 gives 0.5 s.
                    newDuration = Math.Max(0.5, Math.Min(newDuration, MAX_VIEWPORT_SECONDS));

                    // Mettre à jour la configuration
                    if (_viewportConfig != null)
                    {
                        _viewportConfig.ViewportDurationSeconds = newDuration;
                    }

                    // Mettre à jour le renderer
                    if (TimeRenderer != null)
                    {
                        TimeRenderer.SetAutoScroll(true, newDuration);
                    }
                    // Fermer le popup
                    IsViewportPopupOpen = false;

                    // Rafraîchir l'affichage
                    UpdateTitle();
                    OnPropertyChanged(nameof(CurrentViewportDuration));


                    // Forcer un rendu immédiat
                    _lastRenderTime = DateTime.MinValue;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur ApplyViewport");
            }
        }

        /// <summary>
        /// Applique une nouvelle durée viewport (appelée depuis le popup)
        /// </summary>
        private void ApplyNewViewportDuration(double seconds)
        {
            if (_viewportConfig == null) return;

            var oldDuration = _viewportConfig.ViewportDurationSeconds;
            // This path clamps to 0.5..120 s, while the popup and preset commands clamp to 0.5..5
            // s.
            seconds = Math.Max(0.5, Math.Min(seconds, 120));

            // 1. Mettre à jour la config
            _viewportConfig.ViewportDurationSeconds = seconds;

            // 2. S'assurer que MaxHistory est suffisant pour le buffer
            if (_viewportConfig.MaxHistorySeconds < seconds * 2)
            {
                _viewportConfig.MaxHistorySeconds = Math.Min(seconds * 2, 300);
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📐 MaxHistory augmenté à {_viewportConfig.MaxHistorySeconds}s");
            }

            // 3. Activer l'autoscroll
            _viewportConfig.AutoScroll = true;

            // 4. Mettre à jour le renderer
            TimeRenderer?.SetAutoScroll(true, seconds);
            TimeRenderer?.SetTimeHistoryMode(_viewportConfig.ChartType == ChartType.TimeHistory, _viewportConfig.MaxHistorySeconds);

            // 5. Forcer le rafraîchissement de la vue
            UpdateViewPortForDurationChange();

            // 6. Mettre à jour l'UI
            UpdateTitle();
            OnPropertyChanged(nameof(CurrentViewportDuration));

            // 7. Force un refresh immédiat
            _lastRenderTime = DateTime.MinValue;
            // The pending flag is cleared as well, so the forced render is not skipped by a render
            // still marked as in flight.
            _renderPending = false;

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"✅ Viewport modifié: {oldDuration}s → {seconds}s");
        }

        /// <summary>
        /// Adapte la vue FORCÉ après un changement de durée
        /// </summary>
        private void UpdateViewPortForDurationChange()
        {
            if (_chartViewer == null || !_isRendererInitialized)
                return;

            try
            {
                // Récupérer le timestamp le plus récent
                DateTime latestTime = DateTime.MinValue;
                lock (_bufferLock)
                {
                    foreach (var config in _channelConfigs)
                    {
                        if (!config.IsVisible) continue;
                        if (!_timestampBuffers.TryGetValue(config.ItemId, out var timestamps) ||
                            !_currentIndexes.TryGetValue(config.ItemId, out var count) || count == 0)
                            continue;

                        var time = timestamps[count - 1];
                        if (time > latestTime)
                            latestTime = time;
                    }
                }

                double seconds = _viewportConfig?.ViewportDurationSeconds ?? 10.0;

                // With no buffered data, the window is anchored at the current time so the axis
                // still shows the requested duration.
                if (latestTime == DateTime.MinValue)
                    latestTime = DateTime.Now;

                var endTime = latestTime;
                var startTime = endTime.AddSeconds(-seconds);

                // Forcer le FullRange et le viewport
                _chartViewer.updateFullRangeH("x", startTime, endTime, 2);
                
                // Forcer la largeur du viewport
                _chartViewer.ViewPortWidth = 1.0;
                _chartViewer.ViewPortLeft = 0.0;

                // Ne PAS permettre le zoom quand le popup est ouvert
                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                // Calculer la limite de zoom en fonction de la durée du composant
                // Empêcher le zoom sur une durée inférieure à 100ms (0.1 seconde)

                double durationInSeconds = _chartViewer.getValueAtViewPort("x", 1.0) - _chartViewer.getValueAtViewPort("x", 0.0);
                if (durationInSeconds > 0)
                {
                    const double MIN_ZOOM_SECONDS = 0.1;  // 100 ms minimum
                    // ChartDirector time counts seconds, so this is the full range in seconds.
                    // Example: a 1 s range gives the limit 0.1 / 1 = 0.1, meaning one tenth of the
                    // full range (100 ms).
                    double minZoomLimit = MIN_ZOOM_SECONDS / durationInSeconds;
                    // The limit is floored at 0.001 of the full range. For a 300 s range the 100
                    // ms ratio would be about 0.00033, so 0.001 (0.3 s) applies.
                    _chartViewer.ZoomInWidthLimit = Math.Max(0.001, minZoomLimit);
                }

                // Rafraîchir
                _chartViewer.updateViewPort(true, false);

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📐 Viewport adapté: {startTime:HH:mm:ss.fff} → {endTime:HH:mm:ss.fff} ({seconds}s)");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur UpdateViewPortForDurationChange");
            }
        }
        /// <summary>
        /// Changer l'unité en minutes
        /// </summary>
        private void ExecuteSetUnitMinutes()
        {
            ViewportInputUnit = "min";
        }

        /// <summary>
        /// Changer l'unité en heures
        /// </summary>
        private void ExecuteSetUnitHours()
        {
            ViewportInputUnit = "h";
        }

        /// <summary>
        /// Annule et ferme le popup
        /// </summary>
        private void ExecuteCancelViewport(object parameter)
        {
            IsViewportPopupOpen = false;
        }

        #endregion

        #region Viewport Preset Commands

        /// <summary>
        /// Exécute le changement vers un preset
        /// </summary>
        private void ExecuteSetViewportPreset(object parameter)
        {
            double seconds = 0;

            // A preset can arrive as a double, a numeric string or a ViewportPreset. Anything else
            // leaves seconds at 0 and does nothing.
            if (parameter is double directValue)
            {
                seconds = directValue;
            }
            else if (parameter is string strValue &&
                     double.TryParse(strValue.Replace(',', '.'),
                         NumberStyles.Float, CultureInfo.InvariantCulture, out double strResult))
            {
                seconds = strResult;
            }
            else if (parameter is ViewportPreset preset)
            {
                seconds = preset.ValueSeconds;
            }

            if (seconds > 0)
            {
                // Limiter
                const double MAX_VIEWPORT_SECONDS = 5.0; // 5 secondes
                seconds = Math.Max(0.5, Math.Min(seconds, MAX_VIEWPORT_SECONDS));

                // Appliquer
                if (_viewportConfig != null)
                {
                    _viewportConfig.ViewportDurationSeconds = seconds;
                }

                if (TimeRenderer != null)
                {
                    TimeRenderer.SetAutoScroll(true, seconds);
                }
                IsViewportPopupOpen = false;
                UpdateTitle();
                OnPropertyChanged(nameof(CurrentViewportDuration));

                // Forcer un rendu immédiat
                _lastRenderTime = DateTime.MinValue;
            }
        }
        #endregion

        /// <summary>
        /// A chart counts as suspended only while the global pause is on, not after its own Suspend
        /// call.
        /// </summary>
        public bool IsSuspended => _pauseManagerService.IsGlobalPaused;

        /// <summary>
        /// Suspendre le traitement (économiser CPU quand le chart n'est pas visible)
        /// </summary>
        public void Suspend()
        {
            if (_signalBroadcaster != null)
            {
                // Suspend only detaches data delivery. Buffers and renderer are kept, so Resume
                // can redraw from them.
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
            }
            _processingPipeline?.UnregisterChart(this);
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"💤 TimeChart suspendu: {Title} (ID: {ChartId})");
        }

        /// <summary>
        /// Reprendre le traitement
        /// </summary>
        public void Resume()
        {
            DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                $"🟢 Resume: {Title} — pipeline={_processingPipeline != null}");

            // CRITIQUE: Se réabonner avant tout
            if (_signalBroadcaster != null)
            {
                // Removing first makes the resubscription idempotent when Resume is called without
                // a prior Suspend.
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
            }

            _lastRenderTime = DateTime.MinValue;
            _renderPending = false;
            // Resetting the sequence lets the first pipeline snapshot after resume render even if
            // it matches the last one drawn.
            _lastRenderedSequence = -1; // Forcer le premier rendu depuis le snapshot

            // Réenregistrer dans le pipeline pour recevoir les snapshots traités
            _processingPipeline?.RegisterChart(this);

            // Déclencher un rendu immédiat si des canaux sont configurés
            // Si pas encore de données, OnSignalSnapshotReceived s'occupera du rendu
            if (_isRendererInitialized && _channelConfigs.Count > 0)
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => UpdateChart()));
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"▶️ TimeChart repris: {Title} (ID: {ChartId})");
        }
        bool IRenderable.IsTabSuspended => IsSuspended;

        void IRenderable.RenderFromSnapshot(ProcessedDataSnapshot snapshot)
        {
            RenderFromSnapshot(snapshot);
        }
        #endregion

        #region Properties

        /// <summary>
        /// Collection d'éléments de légende avec support de la visibilité
        /// </summary>
        public ObservableCollection<LegendItemViewModel> LegendItems =>
            _legendItems ?? (_legendItems = new ObservableCollection<LegendItemViewModel>());

        /// <summary>
        /// Configuration du viewport
        /// </summary>
        public ViewportConfiguration ViewportConfig
        {
            get => _viewportConfig;
            protected set => SetProperty(ref _viewportConfig, value);
        }

        /// <summary>
        /// Texte de durée du viewport pour affichage
        /// </summary>
        public string ViewportDurationText
        {
            get
            {
                if (_viewportConfig == null) return "N/A";

                // Pour Time chart, toujours "1.0 s"
                if (_viewportConfig.ChartType == ChartType.Time)
                    return "1.0 s";

                // Pour History chart, adapter les unités
                double hours = _viewportConfig.ViewportDurationSeconds / 3600;
                // For history charts, anything under one hour is shown in whole minutes. Example:
                // 300 s gives "5 min" and 5400 s gives "1.5 h".
                if (hours < 1.0)
                    return $"{(_viewportConfig.ViewportDurationSeconds / 60):F0} min";
                else
                    return $"{hours:F1} h";
            }
        }

        /// <summary>
        /// Le renderer est-il prêt ?
        /// </summary>
        public bool IsRendererReady => _isRendererInitialized && _renderer != null;

        /// <summary>
        /// Capacité des buffers par canal
        /// </summary>
        protected virtual int BufferCapacity => DATA_BUFFER_SIZE;

        /// <summary>
        /// Type de chart
        /// </summary>
        public override ChartType ChartType => ChartType.Time;
        #endregion

        #region Zoom Commands

        /// <summary>
        /// Réinitialise le zoom du graphique
        /// </summary>
        protected override void ExecuteResetZoom(object parameter)
        {
            base.ExecuteResetZoom(parameter); // BaseChartViewModel.ExecuteResetZoom() - force viewport complet
            RefreshChart();
        }

        /// <summary>
        /// Active/désactive le mode zoom programmatique.
        /// Quand actif, le mouseWheel du WPFChartViewer zoom directement le viewport.
        /// </summary>
        public override void SetZoomModeActive(bool isActive)
        {
            (_renderer as TimeChartDirectorRenderer)?.SetZoomModeActive(isActive);
        }

        #endregion

        #region Export

        /// <summary>
        /// The buffer counts are read without _bufferLock. The value only enables the command, and
        /// the export reads the data under the lock.
        /// </summary>
        protected override bool CanExportToExcel() =>
            _isRendererInitialized && _currentIndexes.Values.Any(count => count > 0);

        protected override async Task ExecuteExportToExcelAsync()
        {
            try
            {
                // Générer un nom de fichier avec timestamp
                var safeProject = GetSafeProjectName();
                var safeName = GetSafeFileName(Title);
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                var defaultFileName = $"{safeProject}_{safeName}_{timestamp}.xlsx";

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📊 Export Excel - Nom fichier: {defaultFileName}");

                // Ouvrir le dialogue de sauvegarde
                var dialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exporter les données vers Excel",
                    Filter = "Fichier Excel (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = defaultFileName
                };

                if (dialog.ShowDialog() != true)
                    return;

                string filePath = dialog.FileName;

                // Afficher une fenêtre de progression
                var progressWindow = ShowProgressDialog("Export en cours...", "Préparation des données...");

                try
                {
                    // Préparer les données pour l'export AVEC RETRY
                    ChartExportData exportData = null;

                    // Exécuter PrepareExportData dans le thread UI avec retry
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        // PrepareExportDataWithRetry reads _channelConfigs and the renderer
                        // viewport, so it is run on the dispatcher thread.
                        exportData = PrepareExportDataWithRetry(maxRetries: 10);
                    });

                    if (exportData == null || !exportData.Channels.Any())
                    {
                        CloseProgressDialog(progressWindow);
                        MessageBox.Show(
                            "Aucune donnée à exporter. Veuillez réessayer.",
                            "Export",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
                        return;
                    }

                    UpdateProgressDialog(progressWindow, $"Export de {exportData.TotalPoints:N0} points...");

                    // Exporter dans un thread séparé
                    var result = await Task.Run(() =>
                    {
                        var exportService = new ChartExcelExportService();
                        return exportService.ExportToExcel(exportData, filePath);
                    });

                    // Fermer la fenêtre de progression
                    CloseProgressDialog(progressWindow);

                    // Afficher le résultat
                    if (result.Success)
                    {
                        var openResult = MessageBox.Show(
                            $"Export réussi !\n\n" +
                            $"Fichier: {result.FilePath}\n" +
                            $"Points exportés: {result.PointsExported:N0}\n\n" +
                            $"Ouvrir le fichier ?",
                            "Export Excel",
                            MessageBoxButton.YesNo,
                            MessageBoxImage.Information);

                        if (openResult == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // UseShellExecute opens the .xlsx with its associated application.
                                // If opening fails, it is only logged, because the export itself
                                // has already succeeded.
                                Process.Start(new ProcessStartInfo
                                {
                                    FileName = result.FilePath,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                                    $"⚠️ Impossible d'ouvrir le fichier: {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show(
                            $"Erreur lors de l'export:\n{result.ErrorMessage}",
                            "Erreur",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
                    }
                }
                catch (Exception)
                {
                    CloseProgressDialog(progressWindow);
                    throw;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur export Excel");
                MessageBox.Show(
                    $"Erreur: {ex.Message}",
                    "Erreur",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Prépare les données pour l'export depuis le thread UI avec retry
        /// </summary>
        private ChartExportData PrepareExportDataWithRetry(int maxRetries = 10)
        {
            // This runs inside Dispatcher.InvokeAsync, so each Thread.Sleep blocks the UI thread.
            // Ten attempts wait 100 + 200 + … + 900 = 4500 ms before giving up.
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel),
                        $"📊 PrepareExportData - Tentative {attempt}/{maxRetries}");

                    var result = PrepareExportDataSnapshot();

                    if (result != null && result.Channels.Any())
                    {
                        // A result counts as ready only if at least one channel has timestamps
                        // after viewport filtering.
                        if (result.Channels.Any(ch => ch.Timestamps != null && ch.Timestamps.Length > 0))
                        {
                            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                                $"✅ Données préparées: {result.Channels.Count} canaux, {result.TotalPoints} points");
                            return result;
                        }
                    }

                    DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                        $"⚠️ Tentative {attempt}: Données vides ou invalides");

                    if (attempt < maxRetries)
                        Thread.Sleep(100 * attempt);
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                        $"⚠️ Tentative {attempt} échouée: {ex.Message}");

                    if (attempt < maxRetries)
                        Thread.Sleep(100 * attempt);
                }
            }

            DebugHelper.Log(DebugLevel.Error, nameof(TimeChartViewModel),
                $"❌ Échec après {maxRetries} tentatives");
            return null;
        }
        private ChartExportData PrepareExportDataSnapshot()
        {
            var viewport = TimeRenderer?.GetViewportInfo();

            var exportData = new ChartExportData
            {
                ChartTitle = Title ?? "Chart",
                ChartType = ChartType.ToString(),
                ChartId = ChartId ?? Guid.NewGuid().ToString(),
                ViewportStart = viewport?.ViewportStart ?? 0,
                ViewportEnd = viewport?.ViewportEnd ?? double.MaxValue
            };

            lock (_bufferLock)
            {
                foreach (var config in _channelConfigs)
                {

                    if (_timestampBuffers.TryGetValue(config.ItemId, out var timestamps) &&
                           _valueBuffers.TryGetValue(config.ItemId, out var values) &&
                                 _currentIndexes.TryGetValue(config.ItemId, out var dataCount))
                    {
                        // Channels with no samples, or with no samples inside the viewport (line
                        // 1145), produce no export entry.
                        if (dataCount == 0) continue;

                        // Copier les données brutes du buffer
                        var rawTimestamps = new DateTime[dataCount];
                        var rawValues = new double[dataCount];

                        // The live buffers are copied under the lock before filtering, so appends
                        // cannot change the data during the export.
                        Array.Copy(timestamps, 0, rawTimestamps, 0, dataCount);
                        Array.Copy(values, 0, rawValues, 0, dataCount);

                        // Convertir la couleur
                        var wpfColor = config.Color;
                        // Only RGB is written. Alpha is dropped from the exported color.
                        var hexColor = $"#{wpfColor.R:X2}{wpfColor.G:X2}{wpfColor.B:X2}";

                        // Filtrer par viewport (convertir les DateTime en Ctime pour comparaison)
                        var filteredData = FilterDataToViewport(rawTimestamps, rawValues, exportData.ViewportStart, exportData.ViewportEnd);

                        if (filteredData.DoubleTimestamps.Length > 0)
                        {
                            exportData.Channels.Add(new ChannelExportData
                            {
                                Name = config.ChannelName,
                                Unit = "",
                                Color = hexColor,
                                Timestamps = filteredData.DoubleTimestamps,
                                DateTimeTimestamps = filteredData.DateTimeTimestamps,
                                Values = filteredData.Values
                            });

                            DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel),
                                $"📊 Canal {config.ChannelName} ({config.ItemId}): " +
                                $"{filteredData.DoubleTimestamps.Length} points dans viewport");
                        }
                    }
                }
            }

            return exportData;
        }

        private (double[] DoubleTimestamps, DateTime[] DateTimeTimestamps, double[] Values) FilterDataToViewport(
     DateTime[] timestamps, double[] values, double viewportStart, double viewportEnd)
        {
            if (timestamps == null || values == null)
                return (Array.Empty<double>(), Array.Empty<DateTime>(), Array.Empty<double>());

            var resultTimestamps = new List<double>();
            var resultDateTime = new List<DateTime>();
            var resultValues = new List<double>();

            var count = Math.Min(timestamps.Length, values.Length);
            for (int i = 0; i < count; i++)
            {
                double ctime = Chart.CTime(timestamps[i]);
                // CTime values are in seconds, so the ±0.001 tolerance keeps samples within 1 ms
                // of either viewport edge.
                if (ctime >= viewportStart - 0.001 && ctime <= viewportEnd + 0.001 &&
                    !double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                {
                    resultTimestamps.Add(ctime);
                    resultDateTime.Add(timestamps[i]);
                    resultValues.Add(values[i]);
                }
            }

            return (resultTimestamps.ToArray(), resultDateTime.ToArray(), resultValues.ToArray());
        }


        /// <summary>
        /// Affiche une fenêtre de progression
        /// </summary>
        private Window ShowProgressDialog(string title, string message)
        {
            var window = new Window
            {
                Title = title,
                Width = 350,
                Height = 120,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };

            var stackPanel = new StackPanel { Margin = new Thickness(20), VerticalAlignment = VerticalAlignment.Center };

            var textBlock = new TextBlock
            {
                Text = message,
                Name = "MessageText",
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var progressBar = new ProgressBar
            {
                IsIndeterminate = true,
                Height = 20,
                Width = 280
            };

            stackPanel.Children.Add(textBlock);
            stackPanel.Children.Add(progressBar);

            window.Content = stackPanel;

            // Stocker la référence pour pouvoir la fermer proprement
            _progressWindow = window;

            window.Show();

            // Forcer l'affichage immédiat
            Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            return window;
        }

        /// <summary>
        /// Met à jour le message de la fenêtre de progression
        /// </summary>
        private void UpdateProgressDialog(Window window, string message)
        {
            if (window == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Trouver le TextBlock dans la fenêtre
                if (window.Content is StackPanel sp)
                {
                    // The message is found as the first TextBlock in the panel, matching the
                    // layout built in ShowProgressDialog.
                    foreach (var child in sp.Children)
                    {
                        if (child is TextBlock tb)
                        {
                            tb.Text = message;
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Ferme la fenêtre de progression
        /// </summary>
        private void CloseProgressDialog(Window window)
        {
            if (window == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                // Close errors are ignored, for example when the window has already been closed.
                try { window.Close(); } catch { }
            });

            _progressWindow = null;
        }

        /// <summary>
        /// Récupère un nom de projet sécurisé pour le nom de fichier
        /// </summary>
        private string GetSafeProjectName()
        {
            try
            {
                // Any failure to read the project name falls back to "Projet" instead of aborting
                // the export.
                var projectName = _unifiedCache.GetCurrentProjectName() ?? "Projet";
                return GetSafeFileName(projectName);
            }
            catch
            {
                return "Projet";
            }
        }

        /// <summary>
        /// Convertit un nom en nom de fichier sécurisé
        /// </summary>
        private string GetSafeFileName(string input)
        {
            // Null, empty or whitespace input gives "Sans_Nom". This is separate from the "Export"
            // fallback below.
            if (string.IsNullOrWhiteSpace(input))
                return "Sans_Nom";

            // Caractères interdits dans les noms de fichiers Windows
            var invalidChars = Path.GetInvalidFileNameChars();

            // Caractères supplémentaires à remplacer pour éviter problèmes
            var additionalInvalid = new[] {
                ' ', '.', ',', ';', ':', '!', '?', '\'', '"',
                '(', ')', '[', ']', '{', '}', '/', '\\', '|',
                '<', '>', '*', '&', '%', '$', '#', '@', '=', '+',
                '`', '~', '^'
            };

            // Combiner les deux jeux de caractères
            var allInvalid = invalidChars.Concat(additionalInvalid).Distinct().ToArray();

            var sb = new StringBuilder(input.Length);

            foreach (char c in input)
            {
                // Spaces, dots and punctuation are replaced as well as the characters Windows
                // forbids. Example: "Test run #1.a" becomes "Test_run_1_a".
                if (allInvalid.Contains(c))
                    sb.Append('_');
                else
                    sb.Append(c);
            }

            // Nettoyer les doubles underscores
            string result = sb.ToString();
            // Runs of replaced characters are collapsed to one underscore, so "a  b" ends up as
            // "a_b".
            while (result.Contains("__"))
                result = result.Replace("__", "_");

            // Supprimer les underscores au début/fin
            result = result.Trim('_');

            // Limiter la longueur
            if (result.Length > 100)
                result = result.Substring(0, 100);

            // An input made only of replaced characters trims down to empty and becomes "Export".
            return string.IsNullOrWhiteSpace(result) ? "Export" : result;
        }
        #endregion

        #region Viewport Configuration

        /// <summary>
        /// Initialise la configuration du viewport selon le type de chart
        /// </summary>
        protected virtual void InitializeViewport(ChartType chartType)
        {
            if (chartType == ChartType.Time)
            {
                // Configuration spécifique pour TIME CHART VIEWPORT (temps réel)
                _viewportConfig = new ViewportConfiguration
                {
                    ChartType = ChartType.Time,
                    ViewportDurationSeconds = 1.0,        // 0.1s à 1.0s - FIXE pour time chart
                    MaxHistorySeconds = 10.0,              // Buffer minimum
                    AutoScroll = true,                     // Suit les données en temps réel
                    AllowZoomX = true,
                    AllowZoomY = true,
                    MinZoomRatio = 0.01,                   // Zoom jusqu'à 100 points minimum
                    MaxZoomRatio = 1.0,                    // 1 seconde max
                    XAxisFormat = "{value|nn:ss.ff}",      // SS.mmm
                    MinTickIncrement = 0.1,                // ms pour time chart
                    TickDensityX = 75,
                    TickDensityY = 30
                };
            }
            else if (chartType == ChartType.TimeHistory)
            {
                // Configuration pour HISTORY CHART (analyse historique)
                _viewportConfig = new ViewportConfiguration
                {
                    ChartType = ChartType.TimeHistory,
                    ViewportDurationSeconds = 300.0,       // Défaut: 5min visible
                    MaxHistorySeconds = 4 * 60 * 60,      // 4 heures d'historique
                    AutoScroll = true,                     // Suit les données en temps réel
                    AllowZoomX = true,
                    AllowZoomY = true,
                    MinZoomRatio = 0.001,                  // Permet zoom très fin
                    MaxZoomRatio = 1.0,                    // Égal à la durée du viewport
                    XAxisFormat = "{value|hh:nn:ss}",      // HH:MM:SS
                    MinTickIncrement = 1.0,                // 1 seconde minimum
                    TickDensityX = 75,
                    TickDensityY = 30
                };
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"✅ Viewport: Type={chartType}, Duration={_viewportConfig.ViewportDurationSeconds}s, " +
                $"MaxHistory={_viewportConfig.MaxHistorySeconds}s");
        }
        #endregion

        #region Renderer Management

        public void InitializeRenderer(FrameworkElement chartContainer)
        {
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "🎨 InitializeRenderer démarré");

            // Initialization runs once. A second container is ignored until Dispose resets the
            // flag.
            if (_isRendererInitialized)
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel), "⚠️ Renderer déjà initialisé");
                return;
            }

            if (chartContainer == null)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(TimeChartViewModel), "❌ chartContainer est null!");
                return;
            }

            try
            {
                // Créer le renderer s'il n'existe pas
                if (_renderer == null)
                {
                    DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "🔄 Création du renderer...");
                    // The renderer is created only once. The renderer and its mouse handlers
                    // survive a failed Initialize and are reused on the next call.
                    _renderer = ChartRendererFactory.Instance.CreateTimeChartRenderer();

                    if (_renderer != null)
                    {
                        // S'abonner aux événements de souris
                        _renderer.MouseClicked += OnRendererMouseClicked;
                        _renderer.MouseMoved += OnRendererMouseMoved;
                        _renderer.MouseDoubleClicked += OnRendererMouseDoubleClicked;

                        // S'abonner aux événements de double-clic sur axes
                        if (_renderer is TimeChartDirectorRenderer timeRenderer)
                        {
                            timeRenderer.XAxisDoubleClicked += OnXAxisDoubleClicked;
                            timeRenderer.YAxisDoubleClicked += OnYAxisDoubleClicked;
                        }
                        DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "✅ Renderer créé et événements attachés");
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(TimeChartViewModel), "❌ ChartRendererFactory a retourné null!");
                        return;
                    }
                }

                // Initialiser le renderer avec le conteneur
                _renderer.Initialize(chartContainer);

                // Synchroniser le ChartId entre ViewModel et Renderer
                if (_renderer is TimeChartDirectorRenderer tcdRenderer)
                {
                    tcdRenderer.SetChartId(ChartId);
                    tcdRenderer.CursorDeltasChanged += OnCursorDeltasChanged;

                    Renderer = tcdRenderer;

                    DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                        $"✅ Renderer assigné avec ChartId synchronisé: {ChartId}");
                }
                // Capturer le WPFChartViewer pour scrollbar ET viewport events
                if (chartContainer is WPFChartViewer viewer)
                {
                    _chartViewer = viewer;
                    // The handler is removed before being added, so calling this again does not
                    // attach it twice.
                    _chartViewer.ViewPortChanged -= OnChartViewerViewPortChanged;
                    _chartViewer.ViewPortChanged += OnChartViewerViewPortChanged;

                    // CONFIGURATION ZOOM MOLETTE
                    _chartViewer.MouseWheelZoomRatio = 1.5;  // Réduire le step du zoom
                    _chartViewer.ZoomDirection = WinChartDirection.Horizontal;  // Zoom X seulement
                    _chartViewer.ScrollDirection = WinChartDirection.Horizontal ;  // Scroll X seulement
                    _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag ;  // Défilement par glisser
                    // This allows the viewport to shrink to one millionth of the full range.
                    _chartViewer.ZoomInWidthLimit = 0.000001;  // Largeur minimale du viewport en zoom

                    DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                        $"✅ WPFChartViewer capturé pour viewport");
                }

                // ========================================
                // CONFIGURATION VIEWPORT PAR TYPE
                // ========================================
                bool isTimeHistory = _viewportConfig?.ChartType == ChartType.TimeHistory;
                double maxHistory = _viewportConfig?.MaxHistorySeconds ?? (isTimeHistory ? 86400 : 10);
                // The fallbacks are used only without a configuration: 24 h of history and a 1 h
                // window for history charts, 10 s and 1 s otherwise.
                double initialViewport = _viewportConfig?.ViewportDurationSeconds ?? (isTimeHistory ? 3600 : 1);

                TimeRenderer?.SetTimeHistoryMode(isTimeHistory, maxHistory);
                TimeRenderer?.SetAutoScroll(_viewportConfig?.AutoScroll ?? true, initialViewport);

                DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                    $"🔧 Renderer configuré: isTimeHistory={isTimeHistory}, " +
                    $"maxHistory={maxHistory}s ({maxHistory / 3600:F1}h), " +
                    $"viewportDuration={initialViewport}s " +
                    $"({initialViewport / 3600:F2}h)");

                // This flag is set before the first viewport setup below, which needs it for the
                // render paths it triggers.
                _isRendererInitialized = true;

                // ========================================
                // CONFIGURATION INITIALE DU VIEWPORT
                // ========================================
                if (_chartViewer != null)
                {

                    var endTime = DateTime.Now;
                    // The first full range is 60 s ending now, until real data replaces it.
                    var startTime = endTime.AddSeconds(-_initialFullRange); // 60 secondes

                    // CRITIQUE : Configurer le FullRange avec d1=2 (round down)
                    _chartViewer.updateFullRangeH("x", startTime, endTime, 2);

                    // S'abonner aux événements
                    _chartViewer.ViewPortChanged -= OnChartViewerViewPortChanged;
                    _chartViewer.ViewPortChanged += OnChartViewerViewPortChanged;

                    DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                        $"📐 FullRange initial: {startTime:HH:mm:ss} → {endTime:HH:mm:ss}");

                    // Appliquer le viewport
                    _chartViewer.updateViewPort(true, false);
                }
                
                // ========================================
                // FALLBACK rendu — priorité : snapshot pipeline > buffers legacy
                // ========================================
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        if (IsDisposed) return;

                        // Priorité 1 : snapshot du pipeline déjà disponible
                        var snap = _processingPipeline?.CurrentSnapshot;
                        if (snap != null && snap.HasAnyData())
                        {
                            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                                $"🔄 Premier rendu depuis snapshot pipeline existant");
                            // The sequence guard is reset because the snapshot may have arrived
                            // before the renderer existed.
                            _lastRenderedSequence = -1; // Forcer le rendu
                            RenderFromSnapshot(snap);
                            return;
                        }

                        // Priorité 2 : buffers legacy (si SignalBroadcaster est utilisé)
                        bool hasBufferData;
                        lock (_bufferLock) { hasBufferData = _currentIndexes.Values.Any(count => count > 0); }
                        if (hasBufferData)
                        {
                            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                                $"🔄 Premier rendu depuis buffers existants");
                            UpdateViewPortForNewData();
                        }
                    }));
                
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"✅ Renderer initialisé: {Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur InitializeRenderer");
            }
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "✅ InitializeRenderer terminé");
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "═══════════════════════════════════════════════");

        }

        // === CURSOR DELTAS HANDLING ===

        private void OnCursorDeltasChanged(object sender, CursorDeltaData deltaData)
        {
            // The renderer event may be shared, so deltas from other charts are ignored by their
            // ChartId.
            if (deltaData?.ChartId != ChartId)
                return;

            // Dispatcher.Invoke blocks the renderer's thread until the UI collections are updated.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Formater X positions (TIMESTAMPS, pas delta!)
                if (IsCursor1Enabled && !double.IsNaN(deltaData.Cursor1X))
                {
                    // The cursor X is a ChartDirector time and is shown as wall-clock time, not as
                    // a duration.
                    Cursor1XFormatted = Chart.NTime(deltaData.Cursor1X).ToString("HH:mm:ss.fff");
                    // Mettre a jour la position du curseur dans l'objet pour l'affichage dans le viewport
                    if (Cursor1 != null) Cursor1.XPosition = deltaData.Cursor1X;
                }
                if (IsCursor2Enabled && !double.IsNaN(deltaData.Cursor2X))
                {
                    Cursor2XFormatted = Chart.NTime(deltaData.Cursor2X).ToString("HH:mm:ss.fff");
                    if (Cursor2 != null) Cursor2.XPosition = deltaData.Cursor2X;
                }

                // Formater DeltaX (vraie difference temporelle)
                if (IsCursor1Enabled && IsCursor2Enabled && !double.IsNaN(deltaData.DeltaX))
                {
                    // deltaData.DeltaX en secondes (temps ChartDirector)
                    double deltaSec = Math.Abs(deltaData.DeltaX);
                    // Example: a DeltaX of 0.864 s is shown as "864.0 ms". Values of
                    // 1 s or more get three decimals in seconds.
                    DeltaXFormatted = deltaSec < 1
                        ? $"{deltaSec * 1000:F1} ms"
                        : $"{deltaSec:F3} s";
                }
                else
                {
                    DeltaXFormatted = "--";
                }

                // Update collections only if values have changed
                UpdateCursorCollection(Cursor1ChannelValues, IsCursor1Enabled ? deltaData.Cursor1Values : null);
                UpdateCursorCollection(Cursor2ChannelValues, IsCursor2Enabled ? deltaData.Cursor2Values : null);
                UpdateCursorCollection(DeltaChannelValues, (IsCursor1Enabled && IsCursor2Enabled) ? deltaData.ChannelDeltas : null);

                AnyCursorActive = IsCursor1Enabled || IsCursor2Enabled;
                BothCursorsActive = IsCursor1Enabled && IsCursor2Enabled;
            });
        }

        private void UpdateCursorCollection(ObservableCollection<KeyValuePair<string, double>> collection, Dictionary<string, double> newValues)
        {
            if (collection == null) return;

            // If no new values, clear the collection if it has items
            if (newValues == null || newValues.Count == 0)
            {
                if (collection.Count > 0)
                    collection.Clear();
                return;
            }

            // Get ordered keys
            var orderedKeys = newValues.Keys.OrderBy(k => k).ToList();
            
            // If collection already has same number of items, check if update needed
            if (collection.Count == orderedKeys.Count)
            {
                bool allMatch = true;
                for (int i = 0; i < collection.Count; i++)
                {
                    if (collection[i].Key != orderedKeys[i])
                    {
                        allMatch = false;
                        break;
                    }
                }

                // When the key sequence is unchanged, only the changed rows are replaced. The
                // collection is not cleared, so bound lists keep their items and do not flicker.
                if (allMatch)
                {
                    // Just update values in place - no collection clear!
                    for (int i = 0; i < orderedKeys.Count; i++)
                    {
                        double newValue = newValues[orderedKeys[i]];
                        if (collection[i].Value != newValue)
                        {
                            // KeyValuePair is immutable, so an update means assigning a new pair
                            // at the same index.
                            collection[i] = new KeyValuePair<string, double>(orderedKeys[i], newValue);
                        }
                    }
                    return; // No need to clear/recreate
                }
            }

            // Collection needs recreation (different keys or different count)
            collection.Clear();
            foreach (var key in orderedKeys)
            {
                collection.Add(new KeyValuePair<string, double>(key, newValues[key]));
            }
        }


        /// <summary>
        /// Callback quand l'utilisateur double-clique sur l'axe X (popup viewport)
        /// </summary>
        private void OnXAxisDoubleClicked(object sender, AxisDoubleClickEventArgs e)
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Pré-remplir avec la valeur actuelle
                ViewportEditValue = CurrentViewportDuration.ToString("F1");

                // Positionner le popup près du clic
                ViewportPopupX = e.ClickX - 100;  // Centré approx
                ViewportPopupY = e.ClickY + 10;   // Juste en dessous de l'axe

                // Ouvrir le popup
                IsViewportPopupOpen = true;

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📐 Popup viewport ouvert à ({ViewportPopupX}, {ViewportPopupY})");
            });
        }
        /// <summary>
        /// Callback quand l'utilisateur double-clique sur l'axe Y
        /// </summary>
        private void OnYAxisDoubleClicked(object sender, AxisDoubleClickEventArgs e)
        {
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"📐 Double-clic sur axe Y - fonctionnalité à venir");
        }

        /// <summary>
        /// Callback quand le viewport change (zoom, scroll, etc.)
        /// </summary>
        private void OnChartViewerViewPortChanged(object sender, WPFViewPortEventArgs e)
        {
            // _isInViewPortUpdate blocks re-entry, because the scrollbar update and the render
            // below can raise ViewPortChanged again.
            if (_chartViewer == null || _isInViewPortUpdate)
                return;

            // Largeur minimale du viewport en zoom
            _chartViewer.ZoomInWidthLimit = 0.000001;
            
            try
            {
                _isInViewPortUpdate = true;
            
                // Mettre à jour le scrollbar
                UpdateScrollbarFromViewport();

                // NeedUpdateChart is false for events that do not need a redraw. In that case only
                // the scrollbar is synced.
                if (e.NeedUpdateChart)
                {
                    if (_processingPipeline != null)
                    {
                        // Mode pipeline : re-rendre depuis le snapshot en cache
                        // sans relancer le traitement (juste viewport change)
                        var snap = _processingPipeline.CurrentSnapshot;
                        if (snap != null && snap.HasAnyData())
                        {
                            // Viewport changes do not bring a new snapshot, so the sequence guard
                            // is reset to redraw the cached one at the new position.
                            _lastRenderedSequence = -1; // Forcer le re-rendu
                            // This flag is cleared in the finally block even if the render throws.
                            // Otherwise every later snapshot would skip its viewport update.
                            _isRenderingFromViewPortChange = true;
                            try { RenderFromSnapshot(snap); }
                            finally { _isRenderingFromViewPortChange = false; }
                        }
                    }
                    else
                    {
                        // Mode legacy : redessiner depuis les buffers
                        DrawChart();
                    }
                }
                return;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur OnChartViewerViewPortChanged");
                
            }
            finally
            {
                _isInViewPortUpdate = false;
            }
        }
        
        /// <summary>
        /// Dessine le chart
        /// </summary>
        protected virtual void DrawChart()
        {
            if (_chartViewer == null || !_isRendererInitialized)
                return;

            UpdateLegendLastValues();
            UpdateChart();
        }

        /// <summary>
        /// Configure la scrollbar et s'abonne aux événements
        /// </summary>
        public void ConfigureScrollbar(System.Windows.Controls.Primitives.ScrollBar scrollbar)
        {
            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;
            }

            _scrollBar = scrollbar;

            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged += OnScrollbarValueChanged;

                // Synchroniser la position initiale
                UpdateScrollbarFromViewport();

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "✅ Scrollbar connectée");
            }
        }

        private void UpdateScrollbarFromViewport()
        {
            if (_scrollBar == null || _chartViewer == null) return;

            try
            {
                _isUpdatingScrollbar = true;
                _scrollBar.Value = _chartViewer.ViewPortLeft;
                // The scroll range is 0..(1 - width), floored at 0.001 so the maximum stays
                // positive when the viewport covers everything.
                _scrollBar.Maximum = Math.Max(0.001, 1.0 - _chartViewer.ViewPortWidth);
                _scrollBar.LargeChange = _chartViewer.ViewPortWidth;
                _scrollBar.ViewportSize = _chartViewer.ViewPortWidth;
                // One arrow click moves a tenth of the visible width.
                _scrollBar.SmallChange = _scrollBar.LargeChange * 0.1;
                _scrollBar.Visibility = System.Windows.Visibility.Visible;
                _scrollBar.IsEnabled = true;

                DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel),
                    $"📜 Scrollbar: ViewPortWidth={_chartViewer.ViewPortWidth:F6}");
            }
            finally
            {
                _isUpdatingScrollbar = false;
            }
        }

        private void OnScrollbarValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            // _isUpdatingScrollbar is set while the code itself writes the scrollbar, so those
            // programmatic value changes are not fed back into the chart.
            if (_isUpdatingScrollbar) return;
            if (_chartViewer == null) return;

            // CRITIQUE : Vérifier si un viewport event est en cours
            // Si oui, on skip pour éviter l'accumulation
            if (_chartViewer.IsInViewPortChangedEvent)
                return;
            try
            {
                double newLeft = e.NewValue;
                // The left edge is clamped so that Left plus Width never exceeds 1. For a width of
                // 0.25, values above 0.75 are pulled back to 0.75.
                newLeft = Math.Max(0, Math.Min(newLeft, 1.0 - _chartViewer.ViewPortWidth));
                _chartViewer.ViewPortLeft = newLeft;
                _chartViewer.updateViewPort(true, false);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur OnScrollbarValueChanged");
            }
        }

        #endregion

        #region Unified Cache Reconciled Data Handling

        public override void ApplySettingsAndSubscriptions()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "🎛️ ApplySettingsAndSubscriptions démarré");

            try
            {
                // Charger les canaux depuis le ViewModel
                LoadChannelsFromSettingsViewModel();

                // Créer les éléments de légende
                CreateLegendItems();

                // ⭐ CRITIQUE: Appeler la méthode de base pour corriger les IsFiltered
                base.ApplySettingsAndSubscriptions();

                // Configurer le processeur de signal
                ReconfigureProcessor();

                // Mettre à jour le titre
                UpdateTitle();

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"✅ ApplySettingsAndSubscriptions terminé: {_channelConfigs.Count} canaux, {LegendItems.Count} légendes");

                // IMPORTANT: Ne PAS forcer UpdateChart() ici
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur ApplySettingsAndSubscriptions");
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "═══════════════════════════════════════════════");
        }

        private void LoadChannelsFromSettingsViewModel()
        {
            var chartSettings = _unifiedCache.GetChartSettings(ChartId);
            if (chartSettings == null)
                return;

            var currentTask = _unifiedCache.GetCurrentTaskName();
            // With no current task, the existing channel list is left unchanged instead of being
            // cleared.
            if (string.IsNullOrEmpty(currentTask))
                return;

            // Vérifier si la tâche a des canaux
            if (chartSettings.ChannelsByTask == null ||
                !chartSettings.ChannelsByTask.TryGetValue(currentTask, out var channels) ||
                channels == null)
                return;

            // Récupérer les filterDetails
            var filterDetails = GetFilterDetails();

            // Récupérer les axes Y filtrés depuis TypeSpecificSettings
            var filteredYAxisMap = new Dictionary<string, string>();
            if (chartSettings.TypeSpecificSettings != null)
            {
                foreach (var kvp in chartSettings.TypeSpecificSettings)
                {
                    if (kvp.Key.StartsWith("FilteredYAxis_"))
                    {
                        // Settings keys look like "FilteredYAxis_<ItemId>", which is the format
                        // written by SaveYAxisToSettings.
                        string channelName = kvp.Key.Replace("FilteredYAxis_", "");
                        if (kvp.Value is string axis)
                        {
                            filteredYAxisMap[channelName] = axis;
                        }
                    }
                }
            }

            // Construire la liste des configs
            var newConfigs = new List<TimeChannelConfig>();
            int colorIndex = 0;

            foreach (var channel in channels)
            {
                // Skip si pas de nom de canal
                if (string.IsNullOrEmpty(channel.ChannelName) ||
                    channel.ChannelName == "None")
                    continue;

                if (!channel.IsEnabled)
                    continue;

                // Déterminer la couleur
                Color color = DefaultColors[colorIndex % DefaultColors.Length];
                if (!string.IsNullOrEmpty(channel.Color))
                {
                    try
                    {
                        // An unparsable color string keeps the default color instead of failing
                        // the whole load.
                        color = (Color)ColorConverter.ConvertFromString(channel.Color);
                    }
                    catch { }
                }

                // Créer la config selon le mode
                if (channel.IsFilterSelected)
                {
                    // MODE FILTRÉ
                    string filteredItemId = $"{channel.ChannelId}_filtered";

                    // Déterminer l'axe Y pour ce canal filtré
                    string yAxis = "y1";
                    if (filteredYAxisMap.TryGetValue(filteredItemId, out string savedAxis))
                    {
                        yAxis = savedAxis;
                    }

                    var config = new TimeChannelConfig
                    {
                        ItemId = filteredItemId,  //CLE: _filtered pour les channels filtrés
                        ChannelName = channel.ChannelName + " (filtered)",  // Label pour cette config
                        RealChannelName = channel.ChannelName,  // CLE: vrai nom pour lookup dans _acquisitionService filtres
                        Color = color,
                        IsVisible = true,
                        IsFiltered = true,
                        OperationType = channel.IntegrationType ?? "",
                        LineWidth = 1,
                        YAxis = yAxis,
                        FilterDetails = filterDetails
                    };
                    newConfigs.Add(config);
                }
                else
                {
                    // MODE NON FILTRÉ
                    // Récupérer l'axe Y depuis Channel.YAxis
                    string yAxis = channel.YAxis ?? "y1";

                    var config = new TimeChannelConfig
                    {
                        ItemId = $"{channel.ChannelId}_raw",  //CLE: _raw pour les non-filtrés
                        ChannelName = channel.ChannelName,  // CLE: vrai nom
                        RealChannelName = channel.ChannelName,  // CLE: idem
                        Color = color,
                        IsVisible = true,
                        IsFiltered = false,
                        OperationType = channel.IntegrationType ?? "",
                        LineWidth = 1,
                        YAxis = yAxis,
                        FilterDetails = null
                    };
                    newConfigs.Add(config);
                }

                colorIndex++;
            }

            // ═══════════════════════════════════════════════════════════
            // COMPARAISON SIMPLE : identifier ajouts, suppressions, modifications
            // ═══════════════════════════════════════════════════════════

            // Vérifier si la liste d'ItemId a changé (forme de liste)
            bool needsReload = newConfigs.Count != _channelConfigs.Count ||
                              !newConfigs.All(n => _channelConfigs.Any(e => e.ItemId == n.ItemId));

            if (!needsReload)
            {
                // Même liste d'ItemId : mettre à jour les valeurs des configs existantes
                foreach (var newConfig in newConfigs)
                {
                    var existingConfig = _channelConfigs.FirstOrDefault(c => c.ItemId == newConfig.ItemId);
                    if (existingConfig != null)
                    {
                        bool nameChanged = existingConfig.ChannelName != newConfig.ChannelName;

                        existingConfig.ChannelName = newConfig.ChannelName;
                        existingConfig.Color = newConfig.Color;
                        existingConfig.IsFiltered = newConfig.IsFiltered;
                        existingConfig.OperationType = newConfig.OperationType;
                        existingConfig.YAxis = newConfig.YAxis;
                        existingConfig.FilterDetails = newConfig.FilterDetails;

                        // Only a changed display name resets that channel's buffer. Color, axis or
                        // filter changes keep the buffered samples.
                        if (nameChanged)
                        {
                            // Forcer la recréation du buffer
                            lock (_bufferLock)
                            {
                                if (_timestampBuffers.ContainsKey(newConfig.ItemId))
                                {
                                    // This assignment is immediately undone by the Remove calls
                                    // that follow. The net effect is a fresh, empty buffer from
                                    // EnsureBufferExists.
                                    _currentIndexes[newConfig.ItemId] = 0;
                                }
                                _timestampBuffers.Remove(newConfig.ItemId);
                                _valueBuffers.Remove(newConfig.ItemId);
                                _currentIndexes.Remove(newConfig.ItemId);
                                EnsureBufferExists(newConfig.ItemId);
                            }
                        }
                    }
                }

                CreateLegendItems();
                ReconfigureProcessor();
                UpdateTitle();
                return;
            }

            // Liste différente : recréer complètement
            _channelConfigs.Clear();
            ChannelConfigs.Clear();

            lock (_bufferLock)
            {
                // Les buffers sont recréés juste après via EnsureBufferExists
                _timestampBuffers.Clear();
                _valueBuffers.Clear();
                _currentIndexes.Clear();
            }

            // AJOUT des nouveaux
            foreach (var newConfig in newConfigs)
            {
                _channelConfigs.Add(newConfig);
                ChannelConfigs.Add(newConfig);

                // CRITIQUE: Créer le buffer immédiatement avec EnsureBufferExists
                lock (_bufferLock)
                {
                    EnsureBufferExists(newConfig.ItemId);
                }
            }

            // Recréer les éléments de légende (afficher pour tous les canaux)
            CreateLegendItems();

            // Reconfigurer le processeur avec tous les itemId
            ReconfigureProcessor();

            UpdateTitle();
        }
        /// <summary>
        /// Reconfigure le TimeSignalProcessor avec les filtres depuis ChartSettings
        /// </summary>
        private void ReconfigureProcessor()
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000.0;

                var currentTask = _unifiedCache.GetCurrentTaskName();

                // Récupérer les canaux filtrés
                var filteredChannels = _channelConfigs
                    .Where(c => c.IsFiltered && !string.IsNullOrEmpty(c.RealChannelName))
                    .Select(c => c.RealChannelName)
                    .Distinct()
                    .ToList();

                _signalProcessor.UseAbsoluteTimestamps = true;

                // ToDictionary throws on duplicate ItemIds. The catch below then logs the error
                // and the processor is not reconfigured.
                var itemOperations = _channelConfigs
                    .Where(c => !string.IsNullOrEmpty(c.OperationType))
                    .ToDictionary(c => c.ItemId, c => c.OperationType);

                _signalProcessor.Configure(
                    filteredChannels,
                    chartSettings,
                    currentTask,
                    sampleRate,
                    itemOperations
                );

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"✅ Processeur reconfiguré: {filteredChannels.Count} canaux filtrés: " +
                    $"[{string.Join(", ", filteredChannels)}]");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur ReconfigureProcessor");
            }
        }

        /// <summary>
        /// Recrée tous les canaux après changement de filtres
        /// Appelé par MainViewModel après application des filtres
        /// </summary>
        public void ReconfigureFilters()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"🎛️ ReconfigureFilters appelé");

            // Sauvegarder les axes Y actuels AVANT le reload
            var savedAxes = new Dictionary<string, string>();
            // Y axes are taken from the legend before anything is rebuilt, because the legend
            // items hold the user's latest axis choice.
            foreach (var legend in LegendItems)
            {
                savedAxes[legend.ItemId] = legend.YAxis;
            }

            var filterDetails = GetFilterDetails();
            foreach (var config in _channelConfigs)
            {
                config.FilterDetails = config.IsFiltered ? filterDetails : null;
                // Restaurer l'axe Y EXACT
                if (savedAxes.TryGetValue(config.ItemId, out string savedAxis))
                {
                    config.YAxis = savedAxis;
                }
            }

            // CRITIQUE: Recréer les légendes (pour les nouveaux canaux filtrés)
            CreateLegendItems();

            // Reconfigurer le processeur avec les nouveaux filtres
            ReconfigureProcessor();
        }
        #endregion

        #region Title Management

        private void UpdateTitle()
        {
            // Calculer la durée avec meilleure lisibilité
            double seconds = _viewportConfig?.ViewportDurationSeconds ?? 1.0;
            string durationText;

            if (seconds >= 3600)
            {
                double hours = seconds / 3600.0;
                // Whole values drop the decimal. Example: 3600 s gives "1h" and 5400 s gives
                // "1.5h".
                durationText = hours == Math.Floor(hours) ? $"{hours:0}h" : $"{hours:F1}h";
            }
            else if (seconds >= 60)
            {
                double minutes = seconds / 60.0;
                // Example: 300 s gives "5min" and 90 s gives "1.5min".
                durationText = minutes == Math.Floor(minutes) ? $"{minutes:0}min" : $"{minutes:F1}min";
            }
            else
            {
                // Example: 1 s gives "1s" and 0.5 s gives "0.5s".
                durationText = seconds == Math.Floor(seconds) ? $"{seconds:0}s" : $"{seconds:F1}s";
            }

            // Détecter le type de chart depuis la config
            string chartType = _viewportConfig?.ChartType == ChartType.Time ? "Time" : "History";

            if (_channelConfigs.Count == 0)
            {
                Title = $"{chartType} Chart ({durationText})";
            }
            else if (_channelConfigs.Count == 1)
            {
                Title = $"{chartType} ({durationText}): {_channelConfigs[0].ChannelName}";
            }
            else
            {
                Title = $"{chartType} ({durationText}): {_channelConfigs.Count} channels";
            }

            OnPropertyChanged(nameof(Title));
        }

        #endregion

        #region Overrides

        protected override void OnBeforeResume()
        {
            base.OnBeforeResume();

            // CRITIQUE: Pas besoin de ClearAllData() ici
            // Les données se sont accumulées normalement pendant la pause via OnSignalSnapshotReceived
            // On commence juste un nouveau cycle de mise à jour/rendu
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"▶️ Reprise - les données accumulées pendant la pause seront affichées");

            // Data kept flowing into the buffers during the pause. This reset only lets the next
            // snapshot render at once.
            _lastRenderTime = DateTime.MinValue; // Force le prochain rendu

            // CRITIQUE: Forcer un rafraîchissement immédiat après reprise
            System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                DispatcherPriority.ApplicationIdle,
                new Action(() =>
                {
                    if (!IsDisposed && _chartViewer != null && _isRendererInitialized)
                    {
                        DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                            $"🔄 Rafraîchissement après reprise");
                        UpdateViewPortForNewData();
                    }
                }));
        }

        /// <summary>
        /// Marque une discontinuité dans les données pour éviter les lignes parasites
        /// à la reprise après pause. Ajoute un point NaN pour séparer les segments.
        /// </summary>
        public void MarkDiscontinuity()
        {
            lock (_bufferLock)
            {
                // Pour chaque canal, marquer une discontinuité avec NaN
                foreach (var itemId in _currentIndexes.Keys.ToList())
                {
                    if (_timestampBuffers.TryGetValue(itemId, out var timestamps) &&
                        _valueBuffers.TryGetValue(itemId, out var values) &&
                        _currentIndexes.TryGetValue(itemId, out var dataCount))
                    {
                        // S'il y a des données et de la place dans le buffer
                        if (dataCount > 0 && dataCount < BufferCapacity)
                        {
                            // Insérer un point NaN pour marquer la coupure
                            // On met un timestamp légèrement après le dernier point
                            // avec une valeur NaN pour créer une rupture visuelle
                            var lastTimestamp = timestamps[dataCount - 1];
                            // The NaN marker is added only after a real sample. Repeated pauses
                            // therefore add one marker, not a chain of them.
                            if (lastTimestamp != DateTime.MinValue && !double.IsNaN(values[dataCount - 1]))
                            {
                                // Ajouter un point NaN juste après pour la discontinuité
                                timestamps[dataCount] = lastTimestamp.AddMilliseconds(1);
                                values[dataCount] = double.NaN;
                                _currentIndexes[itemId] = dataCount + 1;

                                DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel),
                                    $"   ✅ {itemId}: NaN inséré à index {dataCount}");
                            }
                        }
                    }
                }
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                "✅ Discontinuité marquée dans tous les buffers");
        }

        #endregion

        #region Légende Handling

        /// <summary>
        /// Crée les éléments de légende avec support de la visibilité
        /// </summary>
        private void CreateLegendItems()
        {
            // Nettoyer et détacher les anciens éléments
            foreach (var item in LegendItems)
            {
                item.VisibilityChanged -= OnLegendItemVisibilityChanged;
                item.YAxisChanged -= OnLegendItemYAxisChanged;
            }
            LegendItems.Clear();


            foreach (var config in _channelConfigs)
            {
                // The filtered suffix is removed so that the unit and virtual-channel lookups use
                // the source channel name.
                string channelName = config.ChannelName.Replace(" (filtered)", "");
                string unit = _unifiedCache.GetChannelUnit(channelName);

                // Label affiché dans la légende : inclure l'indicateur d'opération
                string displayLabel = config.ChannelName;
                if (!string.IsNullOrEmpty(config.OperationType))
                {
                    // Known operation codes get a math symbol. Any other code is shown as it is.
                    string operationLabel = config.OperationType switch
                    {
                        "Integration" => "∫",
                        "dt" => "d/dt",
                        "dt²" => "d²/dt²",
                        _ => config.OperationType
                    };
                    displayLabel += $" ({operationLabel})";
                }
                var legendItem = new LegendItemViewModel
                {
                    ItemId = config.ItemId,
                    ChannelName = config.ChannelName,
                    DisplayNameOverride = displayLabel,
                    Color = config.Color,
                    IsVisible = config.IsVisible,
                    IsVirtual = IsVirtualChannel(channelName),
                    YAxis = config.YAxis ?? "y1",
                    IsFiltered = config.IsFiltered,
                    FilterDetails = config.FilterDetails
                };
                legendItem.Unit = unit;

                // S'abonner aux changements de visibilité ET d'axe Y
                legendItem.VisibilityChanged += OnLegendItemVisibilityChanged;
                legendItem.YAxisChanged += OnLegendItemYAxisChanged;

                LegendItems.Add(legendItem);
            }

            OnPropertyChanged(nameof(LegendItems));
        }
        private void OnLegendItemYAxisChanged(object sender, string newAxis)
        {
            if (sender is LegendItemViewModel legendItem)
            {
                var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
                if (config != null)
                {
                    config.YAxis = newAxis;

                    // Sauvegarder dans settings
                    SaveYAxisToSettings(legendItem.ItemId, newAxis);

                    // Re-rendre
                    UpdateChart();
                }
            }
        }
        private void SaveFilteredYAxisToSettings(string channelName, string yAxis)
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                if (chartSettings == null) return;

                var currentTask = _unifiedCache.GetCurrentTaskName();
                if (string.IsNullOrEmpty(currentTask)) return;

                // Stocker dans TypeSpecificSettings
                if (chartSettings.TypeSpecificSettings == null)
                    chartSettings.TypeSpecificSettings = new Dictionary<string, object>();

                string key = $"FilteredYAxis_{channelName}";
                chartSettings.TypeSpecificSettings[key] = yAxis;

                _unifiedCache.UpdateChartSettings(ChartId, chartSettings);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex,
                    "Erreur SaveFilteredYAxisToSettings");
            }
        }

        /// <summary>
        /// Appelé quand la visibilité d'un élément de légende change.
        /// </summary>
        private void OnLegendItemVisibilityChanged(object sender, bool isVisible)
        {
            if (sender is LegendItemViewModel legendItem)
            {
                var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
                if (config != null)
                {
                    config.IsVisible = isVisible;

                    DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                        $"👁️ Canal {legendItem.ChannelName} (Id={legendItem.ItemId}) {(isVisible ? "affiché" : "masqué")}");

                    // Re-render depuis les buffers
                    if (_renderer != null && _isRendererInitialized)
                    {
                        var request = CreateRenderRequest();
                        TimeRenderer?.Render(request);
                    }
                }
            }
        }

        private bool IsVirtualChannel(string channelName)
        {
            // Vérifier les canaux virtuels connus
            if (VirtualChannelHelper.IsVirtualChannel(channelName))
                return true;

            // Vérifier s'il y a des paramètres de keyphasor pour ce canal
            var keyphasorSync = _virtualCalculator?.GetKeyphasorSynchronizer(channelName);
            return keyphasorSync != null;
        }

        protected void UpdateLegendLastValues()
        {
            lock (_bufferLock)
            {
                foreach (var legendItem in LegendItems)
                {
                    if (_currentIndexes.TryGetValue(legendItem.ItemId, out int dataCount) &&
                        dataCount > 0 &&
                        _valueBuffers.TryGetValue(legendItem.ItemId, out var values))
                    {
                        legendItem.LastValue = values[dataCount - 1];
                    }
                }
            }
        }

        #endregion

        protected virtual void OnSignalSnapshotReceived(
            object sender, SignalSnapshotEventArgs e)
        {
            if (IsDisposed)
                return;

            if (e?.Signals == null || e.Signals.Count == 0)
                return;

            // Vérifier qu'on a des canaux configurés
            if (_channelConfigs.Count == 0)
                return;

            try
            {
           
                // ========================================
                // TRAITER ET AJOUTER LES DONNÉES
                // ========================================

                var processedResults = _signalProcessor.ProcessSnapshot(e.Signals, _channelConfigs);

                DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                    $"ProcessSnapshot: {processedResults?.Count ?? 0} résultats");
                if (processedResults != null)
                    foreach (var kvp in processedResults)
                        DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                            $"  → clé='{kvp.Key}' | {kvp.Value?.Timestamps?.Length ?? 0} samples");

                if (processedResults == null || processedResults.Count == 0)
                    return;

                // All channels of one snapshot are appended under a single lock hold, so a reader
                // never sees one channel updated and another not.
                lock (_bufferLock)
                {
                    foreach (var kvp in processedResults)
                    {
                        // The processor keys its results by ItemId (for example "<id>_raw" or
                        // "<id>_filtered"), which matches the buffer keys.
                        string itemId = kvp.Key;  // La clé est l'ItemId
                        DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                            $"AppendToBuffer: itemId='{itemId}'");
                        var data = kvp.Value;

                        if (data.Timestamps != null && data.Values != null)
                        {
                            EnsureBufferExists(itemId);
                            AppendToBuffer(itemId, data.Timestamps, data.Values);
                        }
                    }
                }

                // ========================================
                // MODE PIPELINE : le pipeline gère le rendu → on sort ici
                // ========================================
                if (_processingPipeline != null)
                {
                    // Le pipeline gère le rendu via RenderFromSnapshot(), pas ici
                    return;
                }

                // ========================================
                // MODE LEGACY (sans pipeline) : SignalBroadcaster → rendu direct
                // ========================================
                if (IsPaused)
                    return;

                // _renderPending is volatile because it is set here on the broadcaster's thread
                // and cleared on the UI thread.
                if (_renderPending) return;

                // MinValue acts as a "render now" flag. Many methods reset _lastRenderTime to
                // MinValue so that the next snapshot passes the throttle immediately.
                double elapsedMs = (_lastRenderTime == DateTime.MinValue) ? double.MaxValue :
                    (DateTime.Now - _lastRenderTime).TotalMilliseconds;

                int renderInterval = GetAdaptiveRenderInterval();

                // This is only a throttle. Snapshots arriving before the interval has elapsed are
                // already in the buffers and appear in the next render.
                if (elapsedMs >= renderInterval)
                {
                    // This is set before queuing the render so that snapshots arriving meanwhile
                    // are skipped instead of stacking more dispatcher work. The flag is cleared in
                    // the finally block, even if the render throws.
                    _renderPending = true;

                    System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                        System.Windows.Threading.DispatcherPriority.Background,
                        new Action(() =>
                        {
                            try
                            {
                                if (!IsDisposed && _chartViewer != null && _isRendererInitialized)
                                {
                                    // The timestamp is taken when the render actually runs on the
                                    // UI thread, not when it was queued, so dispatcher backlog
                                    // does not shorten the next interval.
                                    _lastRenderTime = DateTime.Now;
                                    UpdateViewPortForNewData();
                                }
                            }
                            finally
                            {
                                _renderPending = false;
                            }
                        }));
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur OnSignalSnapshotReceived");
            }
        }

        #region Buffer Management

        /// <summary>
        /// S'assure que les buffers existent pour un canal
        /// </summary>
        protected virtual void EnsureBufferExists(string channelName)
        {
            // Buffers are created once per key and never resized. Calling this again for an
            // existing key keeps its data.
            if (!_timestampBuffers.ContainsKey(channelName))
            {
                _timestampBuffers[channelName] = new DateTime[BufferCapacity];
                _valueBuffers[channelName] = new double[BufferCapacity];
                _currentIndexes[channelName] = 0;

                // Initialiser avec NaN
                for (int i = 0; i < BufferCapacity; i++)
                {
                    _timestampBuffers[channelName][i] = DateTime.MinValue;
                    _valueBuffers[channelName][i] = double.NaN;
                }

                DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel),
                    $"   🆕 Buffer créé pour {channelName} (size={BufferCapacity}, init=NaN)");
            }
        }

        /// <summary>
        /// Ajoute des données aux buffers d'un canal
        /// Protège contre les valeurs NaN et Infinity
        /// </summary>
        protected virtual void AppendToBuffer(string channelName, DateTime[] newTimestamps, double[] newValues)
        {
            // Appending to a channel with no buffer is a silent no-op. Callers run
            // EnsureBufferExists first.
            if (!_timestampBuffers.TryGetValue(channelName, out var timestamps)) return;
            if (!_valueBuffers.TryGetValue(channelName, out var values)) return;
            if (!_currentIndexes.TryGetValue(channelName, out var dataCount)) return;

            // Only the shorter of the two input arrays is consumed, so a length mismatch drops the
            // extra tail instead of throwing.
            int addCount = Math.Min(newTimestamps.Length, newValues.Length);
            if (addCount == 0) return;

            for (int i = 0; i < addCount; i++)
            {
                var ts = newTimestamps[i];
                double val = newValues[i];

                // PROTECTION CONTRE LES VALEURS INVALIDES
                // Skip les NaN, Infinity et valeurs DateTime.MinValue
                if (ts == DateTime.MinValue ||
                    double.IsNaN(val) ||
                    double.IsInfinity(val))
                {
                    continue;
                }

                // SHIFT BUFFER si plein (conserve les données récentes)
                if (dataCount >= BufferCapacity)
                {
                    // Shift: garder les 95% récents, jeter les 5% anciens
                    int keepCount = BufferCapacity * 19 / 20;  // 95%
                    int removeCount = BufferCapacity - keepCount;

                    // Copier les données vers le début
                    Array.Copy(timestamps, removeCount, timestamps, 0, keepCount);
                    Array.Copy(values, removeCount, values, 0, keepCount);

                    // Nettoyer la zone libérée
                    for (int j = keepCount; j < BufferCapacity; j++)
                    {
                        timestamps[j] = DateTime.MinValue;
                        values[j] = double.NaN;
                    }

                    // dataCount is reset inside the per-sample loop, so one large batch can
                    // trigger several shifts in a row.
                    dataCount = keepCount;
                }

                // Ajouter la nouvelle valeur
                timestamps[dataCount] = ts;
                values[dataCount] = val;
                dataCount++;
            }

            // The count is written back only once, after the loop. Every reader takes _bufferLock,
            // which callers must already hold here.
            _currentIndexes[channelName] = dataCount;
        }
        /// <summary>
        /// Met à jour le viewport pour afficher les nouvelles données
        /// </summary>
        private void UpdateViewPortForNewData()
        {
            if (_chartViewer == null || IsDisposed) return;

            try
            {
                // Récupérer la plage de données réelle
                DateTime latestTime = DateTime.MinValue;
                DateTime earliestTime = DateTime.MaxValue;

                lock (_bufferLock)
                {
                    foreach (var config in _channelConfigs)
                    {
                        // ⭐ FIX: Ignorer les canaux masqués pour ne pas fausser la plage temporelle
                        if (!config.IsVisible) continue;
                        if (!_timestampBuffers.TryGetValue(config.ItemId, out var timestamps) ||
                            !_currentIndexes.TryGetValue(config.ItemId, out var count) || count == 0)
                            continue;

                        // Samples are appended in arrival order, so index 0 holds the oldest
                        // sample and count-1 the newest sample of each channel.
                        if (timestamps[0] < earliestTime)
                            earliestTime = timestamps[0];

                        if (timestamps[count - 1] > latestTime)
                            latestTime = timestamps[count - 1];
                    }
                }

                // If no visible channel has data, the viewport is left untouched.
                if (latestTime == DateTime.MinValue)
                    return;

                // Utiliser la durée configurée du viewport
                double viewportSeconds = _viewportConfig?.ViewportDurationSeconds ?? 1.0;
                double maxHistory = _viewportConfig?.MaxHistorySeconds ?? 10.0;

                // CRITIQUE: Sauvegarder l'état du zoom AVANT updateFullRangeH
                bool wasUserZoomed = _chartViewer.ViewPortRight < 0.99;     // Vue modifiée manuellement
                // This is read before updateFullRangeH, because changing the full range recomputes
                // ViewPortWidth and ViewPortRight.
                bool wasViewportZoom = _chartViewer.ViewPortWidth < 0.99; 

                // Calculer le FullRange en gardant le viewport fixe
                var endTime = latestTime;
                // The full range covers at most MaxHistorySeconds back from the newest sample, but
                // it widens to include older buffered data.
                var startTime = endTime.AddSeconds(-maxHistory);

                // Ajuster si les données sont plus anciennes que le max history
                if (earliestTime != DateTime.MaxValue && earliestTime < startTime)
                {
                    startTime = earliestTime;
                }

                // LOGIQUE FORCE ET SIMPLE :
                // Si l'utilisateur a zoomé/scrollé → PRESERVER tout (d1=1)
                // Sinon → AUTO-DÉROULER à droite (d1=2)
                
                int d1Value = wasUserZoomed ? 1 : 2;  // 1=preserve, 2=auto-scroll (roundDown)
                
                _chartViewer.updateFullRangeH("x", startTime, endTime, d1Value);

                // TOUJOURS forcer le viewport quand auto-scroll activé
                if (!wasViewportZoom && !wasUserZoomed)
                {
                    if (_viewportConfig?.AutoScroll == true)
                    {
                        // Calculer la bonne portion du FullRange
                        double totalSeconds = (endTime - startTime).TotalSeconds;
                        // A zero-length range, where all samples share one timestamp, falls back
                        // to the whole width instead of dividing by zero.
                        if (totalSeconds > 0)
                        {
                            // Example: a 1 s viewport over a 10 s full range gives a width of 0.1
                            // and a left edge of 0.9, so the newest second is shown at the right.
                            _chartViewer.ViewPortWidth = Math.Min(1.0, viewportSeconds / totalSeconds);
                        }
                        else
                        {
                            _chartViewer.ViewPortWidth = 1.0;
                        }
                        // Positionner à droite
                        _chartViewer.ViewPortLeft = Math.Max(0.0, 1.0 - _chartViewer.ViewPortWidth);
                    }
                }

                // Largeur minimale du viewport en zoom
                _chartViewer.ZoomInWidthLimit = 0.000001;
                
                // Rafraîchir le viewport on veut tjrs la dernier vue meme le clique sur bouton
                _chartViewer.updateViewPort(true, false);
                }

            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur UpdateViewPortForNewData");
            }
        }


        #endregion
        /// <summary>
        /// Binary search : retourne l'index de la première entrée >= cutoff.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int BinarySearchFirstAfter(DateTime[] timestamps, DateTime cutoff)
        {
            // This assumes ascending timestamps. Example: for {1, 3, 5} and a cutoff of 4 it
            // returns 2. A cutoff above every entry returns Length.
            int lo = 0, hi = timestamps.Length - 1;
            while (lo < hi)
            {
                // The midpoint is computed as lo + (hi - lo) / 2, which cannot overflow for large
                // indexes.
                int mid = lo + ((hi - lo) >> 1);
                if (timestamps[mid] < cutoff)
                    lo = mid + 1;
                else
                    hi = mid;
            }
            // This final check separates "last element matches" from "nothing matches", and an
            // empty array returns 0, which equals Length.
            return (lo < timestamps.Length && timestamps[lo] >= cutoff) ? lo : timestamps.Length;
        }


        /// <summary>
        /// Appelé après traitement des données
        /// </summary>
        protected virtual void OnDataProcessed(Dictionary<string, ChannelTimeData> processedData)
        {
            // Peut être surchargé dans les classes dérivées
        }

        #region Renderer Rendering — Priorité snapshot, fallback buffers

        /// <summary>
        /// Reçoit un snapshot du ProcessingPipelineService — chemin prioritaire
        /// </summary>
        public void RenderFromSnapshot(ProcessedDataSnapshot snapshot)
        {
            if (snapshot == null || !snapshot.HasAnyData())
                return;

            // Différer le rendu si le renderer n'est pas encore initialisé
            if (!_isRendererInitialized || _renderer == null || _chartViewer == null)
            {
                // While the renderer or viewer is missing, the render is requeued on the
                // dispatcher. It runs only if initialization has completed by then, otherwise that
                // snapshot is dropped.
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() =>
                    {
                        if (_isRendererInitialized && _renderer != null && _chartViewer != null)
                            RenderFromSnapshot(snapshot);
                    }));
                return;
            }

            if (IsDisposed)
                return;

            // Each snapshot sequence is rendered at most once. Callers that must redraw the same
            // snapshot (viewport change, resume, first render) set _lastRenderedSequence to -1
            // first.
            if (snapshot.SequenceNumber == _lastRenderedSequence)
                return;

            // The sequence is recorded before the request is built, so a snapshot that fails to
            // render is not retried.
            _lastRenderedSequence = snapshot.SequenceNumber;

            try
            {
                // Construire la requête depuis le snapshot
                var request = BuildRenderRequestFromSnapshot(snapshot);
                if (request == null)
                    return;

                // Mettre à jour les last values
                UpdateLegendLastValuesFromSnapshot(snapshot);

                // Mettre à jour le viewport (seulement si pas un viewport change event)
                // _isRenderingFromViewPortChange = protection contre feedback loop
                if (!_isRenderingFromViewPortChange)
                {
                    // Canaux filtrés seulement : viewport calculé depuis les buffers
                    // Sinon : viewport calculé depuis le snapshot
                    bool hasOnlyFilteredChannels = _channelConfigs.Any(c => c.IsFiltered && c.IsVisible);
                    bool hasRawChannels = _channelConfigs.Any(c => !c.IsFiltered && c.IsVisible);
                    
                    if (hasOnlyFilteredChannels && !hasRawChannels)
                    {
                        UpdateViewPortForNewData();
                    }
                    else
                    {
                        UpdateViewPortForSnapshot(snapshot);
                    }
                }

                // Rendre
                TimeRenderer?.Render(request);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur RenderFromSnapshot");
            }
        }

        /// <summary>
        /// Construit une TimeRenderRequest depuis un ProcessedDataSnapshot
        /// </summary>
        private TimeRenderRequest BuildRenderRequestFromSnapshot(ProcessedDataSnapshot snapshot)
        {
            bool isTimeHistory = _viewportConfig?.ChartType == ChartType.TimeHistory;
            double viewportDurationSeconds = _viewportConfig?.ViewportDurationSeconds ?? 10.0;
            double maxHistorySeconds = _viewportConfig?.MaxHistorySeconds ?? 60;

            // Unités d'affichage ET type TimeHistory
            string xAxisTitle = viewportDurationSeconds >= 3600
                ? "Time (hh:mm:ss)"
                : viewportDurationSeconds >= 60
                    ? "Time (mm:ss)"
                    : "Time (s)";

            var request = new TimeRenderRequest
            {
                Title = this.Title,
                XAxisTitle = xAxisTitle,
                YAxisTitle = "Amplitude",
                ViewportDurationSeconds = viewportDurationSeconds,
                AutoScrollX = _viewportConfig?.AutoScroll ?? true,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled,
                IsTimeHistoryMode = isTimeHistory,
                MaxHistorySeconds = maxHistorySeconds,
                WindowSeconds = viewportDurationSeconds,
            };

            foreach (var config in _channelConfigs)
            {
                if (!config.IsVisible) continue;

                DateTime[] targetTimestamps;
                double[] targetValues;
                double[] targetCtimestampsDS = null;

                // ---- CANAUX FILTRÉS: Lire depuis les buffers (données brutes acquises) ----
                if (config.IsFiltered)
                {
                    lock (_bufferLock)
                    {
                        _timestampBuffers.TryGetValue(config.ItemId, out var tsBuffer);
                        _valueBuffers.TryGetValue(config.ItemId, out var valBuffer);
                        _currentIndexes.TryGetValue(config.ItemId, out int count);

                        if (count > 0 && tsBuffer != null && valBuffer != null)
                        {
                            targetTimestamps = new DateTime[count];
                            targetValues = new double[count];
                            Array.Copy(tsBuffer, 0, targetTimestamps, 0, count);
                            Array.Copy(valBuffer, 0, targetValues, 0, count);
                        }
                        else
                        {
                            targetTimestamps = Array.Empty<DateTime>();
                            targetValues = Array.Empty<double>();
                        }
                    }
                }
                else
                {
                    // ---- CANAUX NON-FILTRÉS: Lire depuis le snapshot du pipeline ----
                    string realChannelName = config.RealChannelName ?? config.ChannelName;

                    // Raw series use the pipeline's downsampled values with CTime timestamps.
                    // Timestamps is left empty, so the renderer has to read CtimestampsDownsampled
                    // for these channels.
                    if (snapshot.TryGetChannel(realChannelName, out var channelData) &&
                        channelData != null && channelData.HasData)
                    {
                        targetValues = channelData.ValuesDownsampled;
                        targetTimestamps = Array.Empty<DateTime>();
                        targetCtimestampsDS = channelData.CtimestampsDownsampled;
                    }
                    else
                    {
                        targetTimestamps = Array.Empty<DateTime>();
                        targetValues = Array.Empty<double>();
                    }
                }

                request.Channels.Add(new TimeChannelData
                {
                    Name = config.ChannelName,
                    SeriesId = config.ItemId,
                    Timestamps = targetTimestamps,
                    CtimestampsDownsampled = targetCtimestampsDS,
                    Values = targetValues,
                    Color = config.Color,
                    LineWidth = config.LineWidth,
                    IsVisible = config.IsVisible,
                    IsFiltered = config.IsFiltered,
                    YAxis = config.YAxis ?? ("y1")
                });
            }

            // Appliquer les couleurs du thème actif (couleurs externes)
            request.ApplyTheme(_currentTheme);

            return request;
        }
        /// <summary>
        /// Met à jour les dernières valeurs depuis le snapshot
        /// </summary>
        private void UpdateLegendLastValuesFromSnapshot(ProcessedDataSnapshot snapshot)
        {
            foreach (var legendItem in LegendItems)
            {
                // Trouver le channel correspondant par ItemId
                var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
                if (config == null) continue;

                // Utiliser uniquement ChannelName pour le lookup des données
                if (snapshot.TryGetChannel(config.ChannelName, out var channelData) &&
                    channelData != null && channelData.HasData)
                {
                    // The legend shows the last downsampled point, not the last raw sample. The
                    // lookup uses ChannelName, so a filtered config named "X (filtered)" finds no
                    // snapshot entry and keeps its previous value.
                    legendItem.LastValue = channelData.ValuesDownsampled[channelData.PointCount - 1];
                }
            }
        }

        /// <summary>
        /// Met à jour le viewport pour le snapshot
        /// </summary>
        private void UpdateViewPortForSnapshot(ProcessedDataSnapshot snapshot)
        {
            if (_chartViewer == null)
                return;

            // GardeFou : ignorer les snapshots sans plage temporelle valide
            if (snapshot.GlobalCtimeStart <= 0 || snapshot.GlobalCtimeEnd <= 0)
                return;

            try
            {
                // Chart.NTime converts the snapshot's ChartDirector time back to a DateTime for
                // updateFullRangeH.
                DateTime latest = Chart.NTime(snapshot.GlobalCtimeEnd);
                double viewportSeconds = _viewportConfig?.ViewportDurationSeconds ?? 1.0;

                // CRITIQUE: Vérifier si l'utilisateur a zoomé/panné
                bool wasViewportZoom = _chartViewer.ViewPortWidth < 0.99;    // Zoom
                bool wasUserZoomed = _chartViewer.ViewPortRight < 0.99;      // Pan
                
                // Calculer le FullRange
                DateTime endTime = latest;
                // In snapshot mode the full range is exactly one viewport duration ending at the
                // snapshot end, so a width of 1.0 shows the newest window.
                DateTime startTime = endTime.AddSeconds(-viewportSeconds);

                // LOGIQUE FORCE ET SIMPLE :
                // Si l'utilisateur a zoomé/scrollé → PRESERVER tout (d1=1)
                // Sinon → AUTO-DÉROULER à droite (d1=2)
                int d1Value = wasUserZoomed ? 1 : 2;  // 1=preserve, 2=auto-scroll (roundDown)
                
                _chartViewer.updateFullRangeH("x", startTime, endTime, d1Value);

                // TOUJOURS forcer le viewport quand auto-scroll activé (pas zoom ni pan)
                if (!wasViewportZoom && !wasUserZoomed)
                {
                    _chartViewer.ViewPortWidth = 1.0;
                    _chartViewer.ViewPortLeft = 0.0;
                }

                _chartViewer.updateViewPort(true, false);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur UpdateViewPortForSnapshot");
            }
        }

        protected override void UpdateChart()
        {
            if (_renderer == null || !_isRendererInitialized)
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel), "⏸️ UpdateChart ignoré - Renderer non prêt");
                return;
            }

            try
            {
                var request = CreateRenderRequest();
                var result = TimeRenderer?.Render(request);

                if (result?.Success == true)
                {
                    DebugHelper.Log(DebugLevel.Debug, nameof(TimeChartViewModel),
                        $"✅ Rendu réussi: {result.PointsRendered} points");
                }
                else if (result != null)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(TimeChartViewModel),
                        $"❌ Échec du rendu: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur UpdateChart");
            }
        }

        /// <summary>
        /// UpdateFullRangeFromData legacy — le pipeline gère maintenant
        /// </summary>
        protected void UpdateFullRangeFromData()
        {
            // Rien — cette méthode est remplacée par le chemin RenderFromSnapshot
        }

        /// <summary>
        /// Crée une requête de rendu à partir des buffers actuels
        /// </summary>
        private TimeRenderRequest CreateRenderRequest()
        {
            // ========================================
            // Récupérer la configuration du viewport
            // ========================================
            bool isTimeHistory = _viewportConfig?.ChartType == ChartType.TimeHistory;
            double viewportDurationSeconds = _viewportConfig?.ViewportDurationSeconds ?? 3600;
            double maxHistorySeconds = _viewportConfig?.MaxHistorySeconds ?? 3600;

            // Unités d'affichage
            string xAxisTitle = viewportDurationSeconds >= 3600
                ? "Time (hh:mm:ss)"
                : viewportDurationSeconds >= 60
                    ? "Time (mm:ss)"
                    : "Time (s)";

            // ========================================
            // Construire la requête
            // ========================================
            var request = new TimeRenderRequest
            {
                Title = this.Title,
                XAxisTitle = xAxisTitle,
                YAxisTitle = "Amplitude",
                ViewportDurationSeconds = viewportDurationSeconds,
                AutoScrollX = _viewportConfig?.AutoScroll ?? true,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled,
                IsTimeHistoryMode = isTimeHistory,
                MaxHistorySeconds = maxHistorySeconds,
                WindowSeconds = viewportDurationSeconds,
            };

            lock (_bufferLock)
            {
                // ========================================
                // Ajouter les canaux visibles
                // ========================================
                foreach (var config in _channelConfigs)
                {
                    if (!config.IsVisible)
                        continue;

                    _timestampBuffers.TryGetValue(config.ItemId, out var timestampBuffer);
                    _valueBuffers.TryGetValue(config.ItemId, out var valueBuffer);
                    _currentIndexes.TryGetValue(config.ItemId, out int count);

                    DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                        $"CreateRenderRequest: {config.ChannelName} | ItemId='{config.ItemId}' | BufferExists={timestampBuffer != null} | Count={count}");

                    DateTime[] timestampsCopy;
                    double[] valuesCopy;

                    if (count > 0 && timestampBuffer != null && valueBuffer != null)
                    {
                        timestampsCopy = new DateTime[count];
                        valuesCopy = new double[count];
                        Array.Copy(timestampBuffer, 0, timestampsCopy, 0, count);
                        Array.Copy(valueBuffer, 0, valuesCopy, 0, count);
                    }
                    else
                    {
                        timestampsCopy = Array.Empty<DateTime>();
                        valuesCopy = Array.Empty<double>();
                    }

                    request.Channels.Add(new TimeChannelData
                    {
                        Name = config.ChannelName,
                        SeriesId = config.ItemId,
                        Timestamps = timestampsCopy,
                        Values = valuesCopy,
                        Color = config.Color,
                        LineWidth = config.LineWidth,
                        IsVisible = config.IsVisible,
                        IsFiltered = config.IsFiltered,
                        YAxis = config.YAxis ?? ("y1")
                    });
                }
            }

            // Appliquer les couleurs du thème actif (couleurs externes)
            request.ApplyTheme(_currentTheme);

            return request;
        }
        #endregion

        #region Axis Management

        /// <summary>
        /// Assigne un canal à l'axe Y1 ou Y2
        /// </summary>
        public void OnChannelAxisChanged(string channelName, string newAxis)
        {
            // The lookup is by display name, but SaveYAxisToSettings expects an ItemId. A name
            // without a "_filtered" suffix takes the raw-channel path there.
            var config = _channelConfigs.FirstOrDefault(c => c.ChannelName == channelName);
            if (config != null)
            {
                config.YAxis = newAxis;
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"📊 Canal {channelName} → Axe {newAxis.ToUpper()}");

                // Save dans settings
                SaveYAxisToSettings(channelName, newAxis);

                // Re-render
                UpdateChart();
            }
        }

        /// <summary>
        /// Sauvegarde l'axe Y dans les settings du chart
        /// </summary>
        private void SaveYAxisToSettings(string itemId, string yAxis)
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                if (chartSettings == null) return;

                if (chartSettings.TypeSpecificSettings == null)
                    chartSettings.TypeSpecificSettings = new Dictionary<string, object>();

                // Si c'est un canal filtré (ItemId contient _filtered)
                if (itemId.Contains("_filtered"))
                {
                    string key = $"FilteredYAxis_{itemId}";
                    chartSettings.TypeSpecificSettings[key] = yAxis;
                }
                else
                {
                    // Canal non-filtré : update ChannelConfig.YAxis
                    var currentTask = _unifiedCache.GetCurrentTaskName();
                    if (string.IsNullOrEmpty(currentTask)) return;

                    if (chartSettings.ChannelsByTask != null &&
                        chartSettings.ChannelsByTask.TryGetValue(currentTask, out var channels))
                    {
                        // The "_raw" suffix is removed to get back the channel id, which is
                        // matched against either ChannelId or ChannelName.
                        string channelName = itemId.Replace("_raw", "");
                        var channel = channels.FirstOrDefault(c =>
                            c.ChannelId == channelName || c.ChannelName == channelName);

                        if (channel != null)
                        {
                            channel.YAxis = yAxis;
                        }
                    }
                }

                _unifiedCache.UpdateChartSettings(ChartId, chartSettings);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TimeChartViewModel), ex,
                    "Erreur SaveYAxisToSettings");
            }
        }

        #endregion

        #region Manual Channel Management

        /// <summary>
        /// Ajoute un canal manuellement
        /// </summary>
        public void AddChannel(string channelName, Color? color = null)
        {
            if (string.IsNullOrEmpty(channelName)) return;

            // Channels added by hand are deduplicated by display name.
            if (_channelConfigs.Any(c => c.ChannelName == channelName))
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(TimeChartViewModel),
                    $"⚠️ Canal '{channelName}' déjà présent");
                return;
            }

            // Manual configs get a "_raw" ItemId built from the channel name, which keys their
            // buffers and their legend item.
            var config = new TimeChannelConfig
            {
                ItemId = $"{channelName}_raw",
                ChannelName = channelName,
                Color = color ?? DefaultColors[_channelConfigs.Count % DefaultColors.Length],
                IsVisible = true,
                LineWidth = 1,
            };

            _channelConfigs.Add(config);
            ChannelConfigs.Add(config);

            var legendItem = new LegendItemViewModel
            {
                ItemId = config.ItemId,
                ChannelName = channelName,
                Color = config.Color,
                IsVisible = true,
                IsVirtual = IsVirtualChannel(channelName)
            };
            legendItem.VisibilityChanged += OnLegendItemVisibilityChanged;
            LegendItems.Add(legendItem);

            ReconfigureProcessor();
            UpdateTitle();

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"✅ Canal ajouté: {channelName}");
        }

        /// <summary>
        /// Supprime un canal
        /// </summary>
        public void RemoveChannel(string channelName)
        {
            var config = _channelConfigs.FirstOrDefault(c => c.ChannelName == channelName);
            if (config != null)
            {
                // The ItemId is captured before removal because the buffers and the legend item
                // are keyed by it.
                string itemId = config.ItemId;

                _channelConfigs.Remove(config);
                ChannelConfigs.Remove(config);

                // Utiliser ItemId (UNIQUE) pour trouver le bon item
                var legendItem = LegendItems.FirstOrDefault(l => l.ItemId == itemId);
                if (legendItem != null)
                {
                    legendItem.VisibilityChanged -= OnLegendItemVisibilityChanged;
                    LegendItems.Remove(legendItem);
                }

                lock (_bufferLock)
                {
                    _timestampBuffers.Remove(itemId);
                    _valueBuffers.Remove(itemId);
                    _currentIndexes.Remove(itemId);
                }

                TimeRenderer?.RemoveChannel(channelName);
                ReconfigureProcessor();
                UpdateTitle();

                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"✅ Canal supprimé: {channelName} (ItemId={itemId})");
            }
        }

        /// <summary>
        /// Efface toutes les données
        /// </summary>
        public void ClearAllData()
        {
            lock (_bufferLock)
            {
                // Only the counts are reset. The arrays keep their old contents, which later
                // appends overwrite, and readers never go past the count.
                foreach (var key in _currentIndexes.Keys.ToList())
                {
                    _currentIndexes[key] = 0;
                }
            }

            TimeRenderer?.ClearAllChannels();
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "🗑️ Toutes les données effacées");
        }

        #endregion

        #region Event Handlers

        private void OnRendererMouseClicked(object sender, ChartMouseEventArgs e)
        {
            // Gestion spécifique du curseur
            // On NE TOGGLE PAS ici pour éviter le double-toggle,
            // on a juste à calculer sa position de destination.

            if (!e.IsInPlotArea) return;

            // With cursor 1 alone, a click moves cursor 1. Whenever cursor 2 is enabled, the click
            // moves cursor 2, and cursor 1 is then placed through the renderer.
            if (IsCursor1Enabled && !IsCursor2Enabled)
            {
                // Mode Cursor 1 seul : Déplacer Cursor 1 vers le clic
                UpdateCursorPosition(1, e.DataX);
            }
            else if (IsCursor2Enabled)
            {
                // Mode Cursor 2 activé : Déplacer Cursor 2
                UpdateCursorPosition(2, e.DataX);
            }
        }

        private void OnRendererMouseMoved(object sender, ChartMouseEventArgs e)
        {
            // Rien : l'indicateur Y dynamique suit déjà le mouse move (MouseY).
        }

        private void OnRendererMouseDoubleClicked(object sender, ChartMouseEventArgs e)
        {

            // Réinitialiser le viewport à défaut + réactiver auto-scroll
            _viewportConfig.AutoScroll = true;

            // Reset viewport
            // CRITIQUE : Forcer viewport à 100% même si utilisateur avait zoomé
            if (_chartViewer != null)
            {
                _chartViewer.ViewPortLeft = 0.0;  // Réinitialiser la position horizontale
                _chartViewer.ViewPortWidth = 1.0;  // Forcer 100% de largeur
                _chartViewer.updateViewPort(true, false);
            }
            // This dereferences _viewportConfig without a null check. It relies on
            // InitializeViewport having set it for this chart type.
            TimeRenderer?.SetAutoScroll(true, _viewportConfig.ViewportDurationSeconds);
            // Rafraîchir l'état du viewport sur la ToolBar
            OnPropertyChanged(nameof(ViewportConfig));

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                "🔄 Double-clic: viewport réinitialisé, auto-scroll réactivé");
        }

        #endregion

        #region Export

        /// <summary>
        /// Exporte le chart en image
        /// </summary>
        public void ExportToImage(string filePath)
        {
            if (_renderer?.Export(filePath, "png") == true)
            {
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"✅ Image exportée: {filePath}");
            }
        }

        /// <summary>
        /// Rafraîchit le graphique
        /// </summary>
        public void RefreshChart()
        {
            UpdateChart();
        }

        #endregion

        #region Dispose

        /// <summary>
        /// Dispose le viewmodel et libère les ressources
        /// </summary>
        public override void Dispose()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel), "🗑️ Dispose démarré");

            ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
            // The counter is decremented first, so the other charts' render intervals shrink even
            // if a later step throws.
            UnregisterActiveChart();


            // Désabonner du UnifiedCacheService
            if (_unifiedCache != null)
            {
                _unifiedCache.ChartSettingsChanged -= OnChartSettingsChanged;
            }


            // Désabonner des événements du renderer avant dispose
            if (_renderer is TimeChartDirectorRenderer dcRenderer)
            {
                dcRenderer.XAxisDoubleClicked -= OnXAxisDoubleClicked;
                dcRenderer.YAxisDoubleClicked -= OnYAxisDoubleClicked;
                dcRenderer.CursorDeltasChanged -= OnCursorDeltasChanged;
            }

            // Désenregistrer du ProcessingPipelineService
            if (_processingPipeline != null)
            {
                _processingPipeline.UnregisterChart(this);
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    $"✅ Désenregistré du ProcessingPipeline: {ChartId}");
            }

            
            // Désabonner du SignalBroadcaster
            if (_signalBroadcaster != null)
            {
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                    "✅ Désabonné du SignalBroadcaster");
            }

            if (_renderer != null)
            {
                _renderer.MouseClicked -= OnRendererMouseClicked;
                _renderer.MouseMoved -= OnRendererMouseMoved;
                _renderer.MouseDoubleClicked -= OnRendererMouseDoubleClicked;


                if (_renderer is TimeChartDirectorRenderer dcRenderer2)
                {
                    dcRenderer2.XAxisDoubleClicked -= OnXAxisDoubleClicked;
                    dcRenderer2.YAxisDoubleClicked -= OnYAxisDoubleClicked;
                    dcRenderer2.CursorDeltasChanged -= OnCursorDeltasChanged;
                }

                try
                {
                    _renderer.Dispose();
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException(nameof(TimeChartViewModel), ex, "Erreur dispose renderer");
                }
                finally
                {
                    // The renderer reference is cleared even if its Dispose throws, so no later
                    // call reaches a half-disposed renderer.
                    _renderer = null;
                }
            }

            // Nettoyer la collection de légende
            foreach (var item in LegendItems)
            {
                item.VisibilityChanged -= OnLegendItemVisibilityChanged;
            }
            LegendItems.Clear();
            _channelConfigs.Clear();

            // This flag is cleared so that queued dispatcher callbacks that check it skip their
            // rendering.
            _isRendererInitialized = false;

            // Retirer l'abonnement explicite au viewport_changed (ne passe pas par TimeRenderer)
            if (_chartViewer != null)
            {
                _chartViewer.ViewPortChanged -= OnChartViewerViewPortChanged;
            }
            // Désabonner la scrollbar (sinon accumulation entre chaque switch de panel)
            if (_scrollBar != null)
            {
                // Without this, a scrollbar that outlives the chart would keep calling into the
                // disposed view model.
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TimeChartViewModel),
                $"✅ TimeChartViewModel disposé: {Title}");

            // The base Dispose runs last, after every subscription of this class has been removed.
            base.Dispose();
        }

        #endregion  
    
}
}
