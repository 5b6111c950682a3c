/*
 * Shows an orbit plot, one channel's samples against another's, fed by the signal broadcaster.
 * Each snapshot has its two selected channels picked out, run through a per-chart
 * OrbitSignalProcessor, stored as a pair of arrays under _dataLock, and drawn later on the WPF
 * dispatcher. The renderer comes from a factory and is attached to its container in
 * InitializeRenderer. Until that succeeds, redraws, resizes, zoom and image export do nothing, but
 * incoming data is still stored for the first draw. Choosing channels through the setters,
 * SetChannels or the settings view model retitles the chart and reconfigures the processor once
 * both channels are set. Task changes, full settings reloads and Dispose reset channels, stored
 * data and processor state, and the current theme is copied into every render request.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using ChartDirector;
using DataAcquisition.Services;
using DataAcquisition.Services.Charts;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Models.Charting;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Events;
using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Statistics;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.Themes;
using DataAcquisition.Services.Charts.ChartDirector;
using DataAcquisition.Services.Charts.Models;
using WpfApp = System.Windows.Application;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// Implements ISuspendable by detaching and reattaching the snapshot handler. The base class
    /// supplies the commands, cursors, title, pause flag and Renderer property that this chart
    /// reads and updates.
    /// </summary>
    public class OrbitChartViewModel : BaseChartViewModel, ISuspendable
    {
        #region Propriétés Modernes

        /// <summary>
        /// ✅ Nouvelle abstraction du renderer
        /// </summary>
        private IOrbitRenderer? _renderer;

        /// <summary>
        /// Latest processed X and Y samples, paired by index. Both are replaced together under
        /// _dataLock and set to null by ClearChart, task change, settings reload and Dispose. A
        /// null array is sent to the renderer as an empty series.
        /// </summary>
        private double[]? _currentXData;
        private double[]? _currentYData;
        private string? _channelXName;
        private string? _channelYName;
        /// <summary>
        /// Set only once the renderer has been given its WPF container. UpdateChart, resize and the
        /// zoom/export checks refuse to act while it is false, and Dispose resets it.
        /// </summary>
        private bool _isRendererInitialized;
        
        /// <summary>
        /// The broadcaster may be null, and every use of it is checked first. The calculator is
        /// only handed on to the signal processor.
        /// </summary>
        private readonly SignalBroadcaster? _signalBroadcaster;
        private readonly VirtualSignalCalculator? _virtualCalculator;
        private readonly IUnifiedCacheService? _unifiedCache;
        private readonly IPauseManagerService? _pauseManagerService;
        /// <summary>
        /// Created once in the constructor with the chart id and the sample rate read at that
        /// moment. ReconfigureProcessor later passes the current rate again through Configure.
        /// </summary>
        private readonly OrbitSignalProcessor _signalProcessor;
        
        public override bool ShowYAxisSection => false;
        
        #endregion

        #region Overrides pour Export et Zoom

        /// <summary>
        /// Excel export is turned off for this chart. Image export stays available once the
        /// renderer is ready.
        /// </summary>
        protected override bool CanExportToExcel() => false;

        /// <summary>
        /// Zoom, reset and image export all need a renderer that has been attached to its
        /// container, so these three checks share one condition.
        /// </summary>
        protected override bool CanExecuteZoom(object? parameter)
        {
            return _renderer != null && _isRendererInitialized;
        }

        protected override bool CanExecuteResetZoom(object? parameter)
        {
            return _renderer != null && _isRendererInitialized;
        }

        protected override bool CanExecuteExportToImage(object? parameter)
        {
            return _renderer != null && _isRendererInitialized;
        }

        // === OVERRIDES ZOOM ===

        protected override void ExecuteZoomIn(object? parameter)
        {
            // Zoom in, zoom out and pointer mode are mutually exclusive UI flags. Only the
            // ChartDirector renderer also receives the direction and the activation; any other
            // renderer just sees the flags change.
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🔍+ ZoomIn");

            // Les drapeaux pour l'UI
            IsZoomInMode = true;
            IsZoomOutMode = false;
            IsPointerMode = false;

            // ✅ Activer le mode zoom dans le renderer
            if (_renderer is OrbitChartDirectorRenderer chartDirectorRenderer)
            {
                // The direction is set before activation, so the mode is never switched on while
                // still holding the previous direction.
                chartDirectorRenderer.SetZoomDirection(zoomIn: true);
                chartDirectorRenderer.SetZoomModeActive(true); // ✅ Active le zoom avec les clics
            }
        }

        /// <summary>
        /// Mirror of ExecuteZoomIn with the direction reversed.
        /// </summary>
        protected override void ExecuteZoomOut(object? parameter)
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🔍- ZoomOut");

            IsZoomOutMode = true;
            IsZoomInMode = false;
            IsPointerMode = false;

            // ✅ Activer le mode zoom dans le renderer
            if (_renderer is OrbitChartDirectorRenderer chartDirectorRenderer)
            {
                chartDirectorRenderer.SetZoomDirection(zoomIn: false);
                chartDirectorRenderer.SetZoomModeActive(true); // ✅ Active le zoom avec les clics
            }
        }

        protected override void ExecuteResetZoom(object? parameter)
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🔄 ResetZoom");

            // ✅ CRITIQUE : Désactiver explicitement le mode zoom
            IsZoomInMode = false;
            // Returns the UI to pointer mode. Together with switching off the renderer's zoom mode
            // below, this sends clicks back to cursor placement in OnRendererMouseClicked.
            IsZoomOutMode = false;
            IsPointerMode = true;

            // ✅ Désactiver le mode zoom dans le renderer
            if (_renderer is OrbitChartDirectorRenderer chartDirectorRenderer)
            {
                chartDirectorRenderer.SetZoomModeActive(false);  // ✅ Désactive le zoom avec les clics
                // ResetViewport drops any zoomed region on the ChartDirector renderer.
                // SetAutoScale then applies to any renderer, and UpdateChart redraws the full data
                // range.
                chartDirectorRenderer.ResetViewport();
            }

            // Réinitialiser l'échelle automatique et rafraîchir
            _renderer?.SetAutoScale(true);
            UpdateChart();
        }

        #endregion

        /// <summary>
        /// Starts as the global theme at construction. ApplyChartTheme replaces it, and
        /// CreateRenderRequest copies its colours into every request.
        /// </summary>
        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;
        /// <summary>
        /// Guards only the two data array references. Snapshot handling and UpdateData write them,
        /// while rendering and the nearest-point search read them, possibly on different threads.
        /// </summary>
        private readonly object _dataLock = new object();

        /// <summary>
        /// The base receives an empty title and the Orbit chart type; UpdateTitle sets the real
        /// title once channels are known. The settings view model gets the cache and project
        /// services plus a back-reference to this chart.
        /// </summary>
        public OrbitChartViewModel(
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
            string? chartId = null)
            : base(string.Empty, ChartType.Orbit, acquisitionService, workspaceViewModel, dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🏗️  Constructeur démarré");

            _unifiedCache = unifiedCache;
            _pauseManagerService = pauseManagerService;
            _signalBroadcaster = signalBroadcaster;
            _virtualCalculator = virtualCalculator;

            if (_signalBroadcaster != null)
            {
                // Subscribing here means snapshots can arrive before the renderer exists. The
                // handler still stores their data, and the redraw it queues is skipped until
                // initialisation.
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    $"✅ Abonné au SignalBroadcaster pour chart {ChartId}");
            }
            else
            {
                DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel",
                    "❌ SignalBroadcaster est NULL !");
            }

            // This subscription lasts until Dispose. OnThemeChanged hops to the dispatcher before
            // applying, so the thread that raises the event does not matter.
            ThemeManager.Instance.ThemeChanged += OnThemeChanged;
            SettingsViewModel = new OrbitChartSettingsViewModel(unifiedCache, channelCacheService, chartSettingsCache, projectManagerService, pauseManagerService, taskCacheService, this);
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                $"✅ SettingsViewModel créé: {SettingsViewModel.GetType().Name}");

            InitializeCommands();

            // Récupérer le sampleRate
            double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
            // The rate read just above falls back to 10000 Hz when no task config is available;
            // ReconfigureProcessor uses the same default later.
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                $"📊 SampleRate configuré: {sampleRate} Hz");

            // Créer le processeur de signaux pour ce chart avec le VirtualCalculator
            _signalProcessor = new OrbitSignalProcessor(ChartId, _virtualCalculator, sampleRate);

            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "✅ Constructeur terminé");
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "═══════════════════════════════════════════════");
        }
        
        public void ApplyChartTheme(ChartTheme theme)
        {
            // A null theme falls back to the current global theme. The ChartDirector renderer gets
            // the colours at once, and a redraw is queued only for an attached, undisposed chart,
            // because render requests also carry the theme colours.
            _currentTheme = theme ?? ThemeManager.Instance.CurrentChartTheme;

            // ✅ Propager le thème au renderer
            if (_renderer is OrbitChartDirectorRenderer chartDirectorRenderer)
            {
                chartDirectorRenderer.ApplyChartTheme(_currentTheme);
            }

            if (_isRendererInitialized && !IsDisposed)
            {
                // BeginInvoke queues the redraw instead of running it inline, so this method
                // returns at once even when called off the UI thread.
                WpfApp.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() => UpdateChart()));
            }
        }

        private void OnThemeChanged(object? sender, ChartTheme theme)
        {
            // ApplyChartTheme then queues its own redraw, so one theme change costs two dispatcher
            // hops.
            WpfApp.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Normal,
                new Action(() => ApplyChartTheme(theme)));
        }

        #region Propriétés

        /// <summary>
        /// Only a real change notifies, retitles and reconfigures, and the processor step is
        /// skipped until both channels are set. Unlike SetChannels, this setter neither turns
        /// "None" into null nor clears the chart.
        /// </summary>
        public string? ChannelXName
        {
            get => _channelXName;
            set
            {
                if (_channelXName != value)
                {
                    _channelXName = value;
                    OnPropertyChanged(nameof(ChannelXName));
                    UpdateTitle();
                    ReconfigureProcessor();
                }
            }
        }

        /// <summary>
        /// Same flow as ChannelXName, for the Y channel.
        /// </summary>
        public string? ChannelYName
        {
            get => _channelYName;
            set
            {
                if (_channelYName != value)
                {
                    _channelYName = value;
                    OnPropertyChanged(nameof(ChannelYName));
                    UpdateTitle();
                    ReconfigureProcessor();
                }
            }
        }

        /// <summary>
        /// État du renderer
        /// </summary>
        public bool IsRendererReady => _isRendererInitialized && _renderer != null;

        /// <summary>
        /// Statistiques de l'orbite actuelle
        /// </summary>
        public OrbitStatistics? CurrentStatistics => _renderer?.GetStatistics();

        #endregion
        
        /// <summary>
        /// Reports the pause manager's global pause state, not whether Suspend has detached this
        /// chart's handler.
        /// </summary>
        public bool IsSuspended => _pauseManagerService.IsGlobalPaused;

        /// <summary>
        /// Detaching the handler stops snapshots from reaching this chart. The renderer and stored
        /// arrays are left as they are, so the last orbit stays drawn.
        /// </summary>
        public void Suspend()
        {
            if (_signalBroadcaster != null)
            {
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
            }
            DebugHelper.Log(DebugLevel.Info, GetType().Name, $"💤 Chart suspendu: {Title}");
        }

        public void Resume()
        {
            if (_signalBroadcaster != null)
            {
                // Removing before adding leaves exactly one subscription even if Resume runs twice
                // or without a prior Suspend, because removing a handler that is not attached does
                // nothing.
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
            }
            DebugHelper.Log(DebugLevel.Info, GetType().Name, $"▶️ Chart repris: {Title}");
        }

        /// <summary>
        /// Initialise le renderer avec le conteneur WPF
        /// </summary>
        public void InitializeRenderer(FrameworkElement chartContainer)
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel", "🎨 InitializeRenderer démarré");

            // A second call returns early, so the renderer stays attached to the first container
            // it was given.
            if (_isRendererInitialized)
            {
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel", "⚠️ Renderer déjà initialisé");
                return;
            }

            if (chartContainer == null)
            {
                DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel", "❌ chartContainer est null !");
                return;
            }

            try
            {
                // Créer le renderer via la factory
                if (_renderer == null)
                {
                    DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel", "🔄 Création du renderer...");
                    // The factory picks the concrete renderer. Zoom direction, viewport reset and
                    // the theme push in this class only take effect when it is the ChartDirector
                    // implementation.
                    _renderer = ChartRendererFactory.Instance.CreateOrbitRenderer();

                    if (_renderer != null)
                    {
                        // Attacher les événements du renderer
                        _renderer.MouseClicked += OnRendererMouseClicked;
                        _renderer.MouseMoved += OnRendererMouseMoved;
                        _renderer.MouseDoubleClicked += OnRendererMouseDoubleClicked;

                        // ✅ Exposer au Base pour que CanExecute fonctionne
                        Renderer = _renderer;
                        DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                            "✅ Base.Renderer assigné — les commandes seront activées");

                        DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel", "✅ Renderer créé et événements attachés");
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel", "❌ ChartRendererFactory a retourné null !");
                        return;
                    }
                }

                // Initialiser le renderer avec le conteneur
                _renderer.Initialize(chartContainer);

                // Synchroniser le ChartViewer
                if (chartContainer is WPFChartViewer wpfViewer)
                {
                    SetChartViewer(wpfViewer);
                }

                // Set only after Initialize returned without throwing. An exception leaves the
                // flag false but keeps the created renderer, so a later call skips creation and
                // retries Initialize.
                _isRendererInitialized = true;

                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel", $"✅ Renderer initialisé pour: {Title}");

                // ✅ Notifier les CanExecute des commandes
                WpfApp.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        // The global requery and the explicit RaiseCanExecuteChanged calls both
                        // run, which covers commands refreshed through CommandManager as well as
                        // RelayCommand instances.
                        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
                        (ZoomInCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ZoomOutCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ResetZoomCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ExportToImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (PauseCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ResumeCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                            $"✅ CanExecute rafraîchi — Renderer null? {Renderer == null}");
                    }));

                // Mettre à jour avec les données existantes
                WpfApp.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        // Background priority lets the Normal-priority command refresh above run
                        // first. The first draw uses any snapshot data stored before the renderer
                        // existed. CreateRenderRequest takes _dataLock again, which is allowed
                        // because Monitor locks are reentrant on the same thread.
                        lock (_dataLock)
                        {
                            UpdateChart();
                        }
                    }));
            }
            catch (Exception ex)
            {
                // Failures are only logged; the method returns normally with the flag still false.
                DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur InitializeRenderer");
            }
        }

        public void OnContainerResized(int width, int height)
        {
            // Resizes that arrive before initialisation are dropped, not deferred.
            if (_renderer == null || !_isRendererInitialized)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                    $"⚠️ OnContainerResized ignoré - Renderer non prêt: {_renderer == null}, {_isRendererInitialized}");
                return;
            }

            // A size under 50 pixels on either side is ignored, e.g. 40x300 leaves the renderer at
            // its previous size.
            if (width < 50 || height < 50)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                    $"⚠️ OnContainerResized ignoré - Dimensions trop petites: {width}x{height}");
                return;
            }

            DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                $"🔄 Redimensionnement: {width}x{height}");

            _renderer.Resize(width, height);
        }
        
        public override void SetZoomModeActive(bool isActive)
        {
            // Only the ChartDirector renderer has a zoom-mode switch; with any other renderer this
            // call does nothing.
            if (_renderer is OrbitChartDirectorRenderer chartDirectorRenderer)
            {
                chartDirectorRenderer.SetZoomModeActive(isActive);
            }
        }

        #region Gestion des Canaux

        /// <summary>
        /// Applies both channels at once, so the title and the processor are updated a single time
        /// rather than once per setter.
        /// </summary>
        public void SetChannels(string? channelX, string? channelY)
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                $"🎯 SetChannels: X={channelX ?? "null"}, Y={channelY ?? "null"}");

            // Traiter "None" et null comme vide
            var cleanX = string.IsNullOrWhiteSpace(channelX) || channelX.Equals("None", StringComparison.OrdinalIgnoreCase) ? null : channelX;
            // Blank input, whitespace and "None" in any casing become null, e.g. "none" gives
            // null, while " CH1" is kept as it is.
            var cleanY = string.IsNullOrWhiteSpace(channelY) || channelY.Equals("None", StringComparison.OrdinalIgnoreCase) ? null : channelY;

            // The fields are written directly so the setters' per-channel retitle and
            // reconfiguration do not run here.
            _channelXName = cleanX;
            _channelYName = cleanY;

            OnPropertyChanged(nameof(ChannelXName));
            OnPropertyChanged(nameof(ChannelYName));

            // Ne vider les données QUE si les deux canaux sont désélectionnés
            if (cleanX == null && cleanY == null)
            {
                // With one channel still set, the old orbit stays drawn, and ReconfigureProcessor
                // returns early because it needs both channels.
                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    "🗑️ Canaux vides - Effacement du graphique");
                ClearChart();
            }

            UpdateTitle();
            ReconfigureProcessor();
        }

        private void UpdateTitle()
        {
            // The title names both channels only when both are set, e.g. X "CH1" and Y "CH2" give
            // "Orbit: CH1 vs CH2"; if either is missing it is plain "Orbit".
            if (!string.IsNullOrEmpty(_channelXName) && !string.IsNullOrEmpty(_channelYName))
            {
                Title = $"Orbit: {_channelXName} vs {_channelYName}";
            }
            else
            {
                Title = "Orbit";
            }

            DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                $"🏷️ Titre mis à jour: {Title}");
        }

        /// <summary>
        /// Reconfigure le processeur de signaux avec les paramètres actuels (canaux, séquence, etc.)
        /// </summary>
        private void ReconfigureProcessor()
        {
            // Both channels are required; with one missing, the processor keeps whatever
            // configuration it already had.
            if (string.IsNullOrEmpty(_channelXName) || string.IsNullOrEmpty(_channelYName))
            {
                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    "⚠️ ReconfigureProcessor ignoré - Canaux non définis (chart réinitialisé)");
                return;
            }

            try
            {
                // Récupérer les paramètres depuis le cache
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                // Settings, sample rate and task name are read from the cache on every call, so
                // values stored there take effect at the next reconfiguration. chartSettings may
                // be null, which the log line records.
                double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
                string? taskName = _unifiedCache.GetCurrentTaskName();

                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    $"🔄 ReconfigureProcessor: X={_channelXName}, Y={_channelYName}, " +
                    $"Task={taskName}, SampleRate={sampleRate}, HasSettings={chartSettings != null}");

                // Configurer le processeur avec VirtualCalculator pour les canaux virtuels
                _signalProcessor.Configure(_channelXName, _channelYName, chartSettings, taskName, sampleRate);

                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    $"✅ Processeur reconfiguré: X={_channelXName}, Y={_channelYName}");
            }
            catch (Exception ex)
            {
                // Configuration errors are logged and swallowed, so callers such as the channel
                // setters never see them.
                DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur reconfiguration processeur");
            }
        }

        /// <summary>
        /// Reconfigure les filtres du processeur de signaux
        /// </summary>
        public void ReconfigureFilters()
        {
            // Filters are rebuilt by the full reconfiguration, which also rereads the task, sample
            // rate and chart settings from the cache.
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🎛️ ReconfigureFilters appelé");
            ReconfigureProcessor();
        }

        /// <summary>
        /// Initialise les propriétés et applique les settings au démarrage du dashboard
        /// </summary>
        public Task InitializeFromSettingsAsync()
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🚀 InitializeFromSettingsAsync démarré");

            try
            {
                // Only the orbit settings type carries the selected signals. For any other type,
                // this is logged and the chart is left unchanged.
                if (SettingsViewModel is OrbitChartSettingsViewModel orbitSettings)
                {
                    DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                        $"📋 OrbitSettings trouvé: SelectedSignalX={orbitSettings.SelectedSignalX}, " +
                        $"SelectedSignalY={orbitSettings.SelectedSignalY}, " +
                        $"IsFilterActive={orbitSettings.IsFilterActive}");

                    // ✅ Appliquer seulement si des canaux sont sélectionnés
                    // Ne PAS écraser les canaux avec null
                    if (!string.IsNullOrEmpty(orbitSettings.SelectedSignalX) &&
                        !string.IsNullOrEmpty(orbitSettings.SelectedSignalY))
                    {
                        SetChannels(orbitSettings.SelectedSignalX, orbitSettings.SelectedSignalY);
                        DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                            $"✅ Canaux chargés depuis SettingsViewModel: X={orbitSettings.SelectedSignalX}, Y={orbitSettings.SelectedSignalY}");
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                            "📋 Aucun canal configuré - en attente de configuration utilisateur");
                        UpdateTitle();
                    }
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel",
                        $"❌ SettingsViewModel n'est pas OrbitChartSettingsViewModel: {SettingsViewModel?.GetType().Name}");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur InitializeFromSettingsAsync");
            }

            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "✅ InitializeFromSettingsAsync terminé");
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "═══════════════════════════════════════════════");
            // No work is awaited. The task is already completed when returned, and the exceptions
            // above are logged instead of faulting it.
            return Task.CompletedTask;
        }

        /// <summary>
        /// Applique et réapplique les settings et abonnements au démarrage
        /// </summary>
        public override void ApplySettingsAndSubscriptions()
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "═══════════════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🎛️ ApplySettingsAndSubscriptions démarré");

            try
            {
                // Unlike InitializeFromSettingsAsync, this also rebuilds the snapshot subscription
                // and calls ReconfigureProcessor, even when no channels are selected, in which
                // case the reconfiguration returns early.
                if (SettingsViewModel is OrbitChartSettingsViewModel orbitSettings)
                {
                    DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                        $"📋 Settings trouvés: X={orbitSettings.SelectedSignalX}, Y={orbitSettings.SelectedSignalY}");

                    // Appliquer canaux
                    if (!string.IsNullOrEmpty(orbitSettings.SelectedSignalX) &&
                        !string.IsNullOrEmpty(orbitSettings.SelectedSignalY))
                    {
                        // SetChannels already calls ReconfigureProcessor, so when channels are
                        // present the processor is configured twice in this method.
                        SetChannels(orbitSettings.SelectedSignalX, orbitSettings.SelectedSignalY);
                        DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                            $"✅ Canaux configurés: X={_channelXName}, Y={_channelYName}");
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                            "⚠️ Canaux non sélectionnés dans SettingsViewModel!");
                    }
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel",
                        $"❌ SettingsViewModel n'est pas OrbitChartSettingsViewModel: {SettingsViewModel?.GetType().Name}");
                }

                // Réabonner aux snapshots
                if (_signalBroadcaster != null)
                {
                    // Remove-then-add keeps a single subscription, so repeated calls never deliver
                    // a snapshot to this chart more than once.
                    _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                    _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
                    DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                        "✅ Réabonné au SignalBroadcaster");
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel",
                        "❌ SignalBroadcaster est null !");
                }

                // Reconfigurer le processeur
                ReconfigureProcessor();

                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    $"✅ ApplySettingsAndSubscriptions terminé: X={ChannelXName}, Y={ChannelYName}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur ApplySettingsAndSubscriptions");
            }

            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "✅ ApplySettingsAndSubscriptions terminé");
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "═══════════════════════════════════════════════");
        }
        
        protected override void OnTaskChanged(string? oldTaskName, string? newTaskName)
        {
            // The base handler runs first. Then channels, stored arrays, processor state and the
            // drawn orbit are all reset, so no channel selection is kept across tasks.
            base.OnTaskChanged(oldTaskName, newTaskName);

            DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                $"🔄 OnTaskChanged: '{oldTaskName}' → '{newTaskName}'");

            // Réinitialiser les canaux
            _channelXName = null;
            _channelYName = null;
            // Notifications are raised by hand because the fields were written directly, bypassing
            // the setters and their processor reconfiguration.
            OnPropertyChanged(nameof(ChannelXName));
            OnPropertyChanged(nameof(ChannelYName));

            // Vider les buffers
            lock (_dataLock)
            {
                _currentXData = null;
                _currentYData = null;
            }

            // Réinitialiser le processeur
            _signalProcessor?.Clear();

            // Effacer le rendu
            if (_renderer != null && _isRendererInitialized)
            {
                // After Clear, UpdateChart renders a request whose null arrays CreateRenderRequest
                // turns into empty series.
                _renderer.Clear();
                UpdateChart();
            }

            UpdateTitle();
        }

        protected override void OnFullSettingsLoadedReload()
        {
            // Same reset as OnTaskChanged, except that the cleared renderer is not redrawn here.
            base.OnFullSettingsLoadedReload();

            DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                $"🔄 OnFullSettingsLoadedReload: {ChartId}");

            // Réinitialiser les canaux (à recharger depuis settings)
            _channelXName = null;
            _channelYName = null;
            OnPropertyChanged(nameof(ChannelXName));
            OnPropertyChanged(nameof(ChannelYName));

            lock (_dataLock)
            {
                _currentXData = null;
                _currentYData = null;
            }

            _signalProcessor?.Clear();

            if (_renderer != null && _isRendererInitialized)
            {
                _renderer.Clear();
            }

            UpdateTitle();
        }

        #endregion

        #region Gestion des Événements

        /// <summary>
        /// Checks run in order: disposed or paused chart, empty snapshot, unset channels, then
        /// channels missing from this snapshot. Each one returns early, leaving the stored arrays
        /// and the plot as they were.
        /// </summary>
        private void OnSignalSnapshotReceived(object? sender, SignalSnapshotEventArgs e)
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                $"📨 OnSignalSnapshotReceived - Chart: {ChartId}, Signals: {e?.Signals?.Count ?? 0}");

            // IsPaused comes from the base class and is separate from Suspend, which detaches this
            // handler instead.
            if (IsDisposed || IsPaused)
            {
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                    $"⏸️ Ignoré - IsDisposed={IsDisposed}, IsPaused={IsPaused}");
                return;
            }

            if (e?.Signals == null || e.Signals.Count == 0)
            {
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel", "📭 Snapshot vide ou null");
                return;
            }

            if (string.IsNullOrEmpty(_channelXName) || string.IsNullOrEmpty(_channelYName))
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                    $"🎯 Canaux non configurés: X={_channelXName}, Y={_channelYName}");
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                    $"📋 Canaux disponibles dans snapshot: {string.Join(", ", e.Signals.Keys)}");
                return;
            }

            var hasCH1 = e.Signals.ContainsKey(_channelXName);
            var hasCH2 = e.Signals.ContainsKey(_channelYName);

            if (!hasCH1 || !hasCH2)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                    $"🎯 Canaux manquants dans snapshot: X={_channelXName} ({hasCH1}), Y={_channelYName} ({hasCH2})");
                return;
            }

            try
            {
                var signalX = e.Signals[_channelXName];
                var signalY = e.Signals[_channelYName];

                DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                    $"📊 Données reçues - X: {signalX.Length} points, Y: {signalY.Length} points");

                // Utiliser le processeur unifié avec filtrage et zoom séquence
                var processedData = _signalProcessor.ProcessSnapshot(signalX, signalY);

                // The processor applies the configured filtering and sequence zoom. An invalid
                // result leaves the previously stored data and plot unchanged.
                if (!processedData.IsValid)
                {
                    DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                        $"🔄 Données traitées invalides - IsValid={processedData.IsValid}");
                    return;
                }

                DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                    $"✅ Données traitées - X: {processedData.XData.Length} points, Y: {processedData.YData.Length} points, SampleRate: {processedData.SampleRate} Hz");

                // Both references are swapped inside the same lock, so a reader never pairs new X
                // data with old Y data.
                lock (_dataLock)
                {
                    _currentXData = processedData.XData;
                    _currentYData = processedData.YData;
                }

                // ApplicationIdle priority lets input and layout run first. If several snapshots
                // arrive before the dispatcher is idle, each queued redraw reads whatever arrays
                // are latest when it runs.
                WpfApp.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    new Action(() =>
                    {
                        // Checked again inside the callback because the chart may have been
                        // disposed, or may still be unattached, by the time it runs.
                        if (!IsDisposed && _isRendererInitialized)
                        {
                            UpdateChart();
                        }
                        else
                        {
                            DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                                $"⏸️ UpdateChart ignoré - IsDisposed={IsDisposed}, _isRendererInitialized={_isRendererInitialized}");
                        }
                    }));
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur OnSignalSnapshotReceived");
            }
        }
        
        #endregion

        #region Mise à Jour du Rendu

        protected override void UpdateChart()
        {
            DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel",
                $"🔄 UpdateChart démarré - Renderer prêt: {_isRendererInitialized}");
            
            // Every redraw path ends here, and nothing is drawn until InitializeRenderer has
            // completed.
            if (_renderer == null || !_isRendererInitialized)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                    "⏸️ UpdateChart ignoré - Renderer null ou non initialisé");
                return;
            }

            try
            {
                // Créer la requête de rendu depuis l'état actuel
                var renderRequest = CreateRenderRequest();

                // Each render gets a fresh request built from data, settings, cursors and theme.
                // On success, CurrentStatistics is re-announced because GetStatistics may now
                // return new values.
                var result = _renderer.Render(renderRequest);

                if (result.Success)
                {
                    DebugHelper.Log(DebugLevel.Debug, "OrbitChartViewModel", "✅ Rendu réussi");
                    OnPropertyChanged(nameof(CurrentStatistics));
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel",
                        $"❌ Échec du rendu: {result.ErrorMessage}");
                }
            }
            catch (Exception ex)
            {
                // Exceptions from building or rendering the request are logged and not rethrown,
                // so dispatcher callbacks that call this keep running.
                DebugHelper.Log(DebugLevel.Error, "OrbitChartViewModel",
                    $"❌ Exception UpdateChart: {ex.Message}");
                DebugHelper.LogException("OrbitChartViewModel", ex, "StackTrace UpdateChart");
            }
        }

        /// <summary>
        /// Met à jour les données et rafraîchit l'affichage
        /// </summary>
        public void UpdateData(double[] xData, double[] yData)
        {
            // Rejects null arrays and pairs of unequal length, e.g. 100 X with 99 Y samples,
            // before storing anything. Unlike the snapshot path, it redraws inline on the calling
            // thread.
            if (xData == null || yData == null || xData.Length != yData.Length)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartViewModel",
                    "⏸️ UpdateData ignoré - Données invalides");
                return;
            }

            lock (_dataLock)
            {
                _currentXData = xData;
                _currentYData = yData;
            }

            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                $"📊 Données mises à jour: X={xData.Length}, Y={yData.Length}");

            UpdateChart();
        }

        /// <summary>
        /// Ajoute de nouvelles données (pour le streaming)
        /// </summary>
        public void AppendData(double[] xValues, double[] yValues)
        {
            // Passed straight to the renderer. The stored arrays are not extended, so the next
            // full UpdateChart renders from them and the nearest-point search ignores appended
            // samples.
            _renderer?.AppendData(xValues, yValues);
        }

        private OrbitRenderRequest CreateRenderRequest()
        {
            double[] xData;
            double[] yData;
            
            // Only the references are copied under the lock and then used outside it. The arrays
            // themselves are shared, so stored arrays must not be modified afterwards.
            lock (_dataLock)
            {
                xData = _currentXData;
                yData = _currentYData;
            }

            // Couleur de l'orbite depuis les settings ou défaut
            var orbitColor = System.Windows.Media.Color.FromRgb(0, 100, 200);
            // The fallback colour applies only when the settings view model is not the orbit
            // settings type.
            if (SettingsViewModel is OrbitChartSettingsViewModel settings)
            {
                orbitColor = settings.OrbitColor;
            }

            // Missing channels are labelled "X" and "Y". Cursor X positions are truncated to int
            // sample indices, e.g. 12.9 becomes 12, matching the indices that a click stores
            // through UpdateCursorPosition.
            return new OrbitRenderRequest
            {
                SignalXData = xData ?? Array.Empty<double>(),
                SignalYData = yData ?? Array.Empty<double>(),
                ChannelXName = _channelXName ?? "X",
                ChannelYName = _channelYName ?? "Y",
                Title = Title,
                XAxisTitle = _channelXName ?? "X",
                YAxisTitle = _channelYName ?? "Y",
                OrbitColor = orbitColor,
                ShowStartPoint = false,
                ShowCurrentPoint = false, // Désactivé pour laisser la place aux curseurs
                KeepAspectRatio = false,
                ShowCenterAxes = false,
                ShowGrid = true,
                OrbitLineWidth = 1, // ✅ Épaisseur par défaut

                // Curseurs (1/2) séparés de Start/Current
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled,
                Cursor1Index = (int)(Cursor1?.XPosition ?? 0),
                Cursor2Index = (int)(Cursor2?.XPosition ?? 0),

                // Couleurs du thème
                BackgroundColor = _currentTheme.BackgroundColor,
                PlotAreaColor = _currentTheme.PlotAreaColor,
                AxisColor = _currentTheme.AxisColor,
                GridColor = _currentTheme.GridColor,
                TextColor = _currentTheme.TextColor,
                Cursor1Color = _currentTheme.Cursor1Color,
                Cursor2Color = _currentTheme.Cursor2Color,
                StartPointColor = _currentTheme.Cursor1Color,
                CurrentPointColor = _currentTheme.Cursor2Color,
                ReferenceCircleColor = _currentTheme.AxisColor
            };
        }
        
        #endregion

        #region Événements du Renderer

        private void OnRendererMouseClicked(object? sender, ChartMouseEventArgs e)
        {
            if (!e.IsInPlotArea)
            {
                return;
            }

            // Si les curseurs sont actifs, positionner le curseur sur le point le plus proche
            if (IsCursor1Enabled || IsCursor2Enabled)
            {
                // Click coordinates in data units pick the nearest stored sample. When both
                // cursors are enabled, a click always moves cursor 2; cursor 1 moves only when it
                // alone is enabled.
                var nearestIndex = FindNearestPointIndex(e.DataX, e.DataY);
                // -1 means no arrays are stored.
                if (nearestIndex >= 0)
                {
                    if (IsCursor1Enabled && !IsCursor2Enabled)
                    {
                        // Positionner uniquement le curseur 1
                        UpdateCursorPosition(1, nearestIndex);
                    }
                    else if (IsCursor2Enabled)
                    {
                        // Positionner le curseur 2
                        UpdateCursorPosition(2, nearestIndex);
                    }
                }
            }
        }
        
        private void OnRendererMouseMoved(object? sender, ChartMouseEventArgs e)
        {
        }
        
        /// <summary>
        /// Restores auto-scaling only, without resetting the ChartDirector viewport or calling
        /// UpdateChart as ExecuteResetZoom does.
        /// </summary>
        private void OnRendererMouseDoubleClicked(object? sender, ChartMouseEventArgs e)
        {
            // ✅ Double-clic : revenir à la vue normale (auto-scale)
            _renderer?.SetAutoScale(true);
        }
        
        private int FindNearestPointIndex(double x, double y)
        {
            double[] xData;
            double[] yData;

            lock (_dataLock)
            {
                xData = _currentXData;
                yData = _currentYData;
            }

            if (xData == null || yData == null)
                return -1;

            // Linear scan on squared Euclidean distance in unscaled data units; the square root is
            // skipped because it does not change the order. E.g. a click at (1,1) against samples
            // (0,0) and (1,2) gives 2 and 1, so index 1. Ties keep the earlier index since only a
            // strictly smaller distance replaces it.
            int minIndex = 0;
            double minDist = double.MaxValue;

            // yData is indexed with xData's length, so both arrays are expected to have the same
            // length, as UpdateData enforces.
            for (int i = 0; i < xData.Length; i++)
            {
                double dx = xData[i] - x;
                double dy = yData[i] - y;
                double dist = dx * dx + dy * dy;

                if (dist < minDist)
                {
                    minDist = dist;
                    minIndex = i;
                }
            }

            return minIndex;
        }

        #endregion

        #region Exports

        public void ExportToImage(string filePath)
        {
            // Always asks for PNG whatever the file extension. A missing renderer or a failed
            // export produces no log; only success is logged.
            if (_renderer?.Export(filePath, "png") == true)
            {
                DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                    $"✅ Image exportée: {filePath}");
            }
        }

        #endregion

        #region Utilitaires

        /// <summary>
        /// Efface complètement le graphique d'orbite (données et rendu)
        /// </summary>
        public void ClearChart()
        {
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🗑️ ClearChart appelé");

            // Effacer les données en premier
            lock (_dataLock)
            {
                _currentXData = null;
                _currentYData = null;
            }

            // Effacer le renderer sur le thread UI
            if (_renderer != null && _isRendererInitialized)
            {
                try
                {
                    // Invoke blocks until the UI thread has cleared and redrawn, so the chart is
                    // empty when this returns; on the UI thread itself it runs inline.
                    WpfApp.Current?.Dispatcher?.Invoke(new Action(() =>
                    {
                        _renderer.Clear();
                        UpdateChart();
                    }));
                    DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                        "✅ Renderer effacé");
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur ClearChart");
                }
            }

            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "✅ Graphique effacé complètement");
        }

        /// <summary>
        /// Forwarded to the renderer without a redraw from this class, and the default radius of 0
        /// is passed on unchanged.
        /// </summary>
        public void SetReferenceCircle(bool visible, double radius = 0)
        {
            _renderer?.SetReferenceCircleVisible(visible, radius);
        }

        /// <summary>
        /// Public entry to the protected UpdateChart, with the same renderer checks.
        /// </summary>
        public void RefreshChart()
        {
            UpdateChart();
        }

        #endregion

        #region Dispose

        public override void Dispose()
        {
            // Handlers are removed first, so no new snapshot or theme callback starts work on a
            // chart being torn down. Callbacks already queued on the dispatcher still check
            // IsDisposed or the renderer.
            DebugHelper.Log(DebugLevel.Info, "OrbitChartViewModel",
                "🗑️ Dispose démarré");

            // Se désabonner des événements
            if (_signalBroadcaster != null)
            {
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
            }
            ThemeManager.Instance.ThemeChanged -= OnThemeChanged;

            // Nettoyer le renderer
            if (_renderer != null)
            {
                try
                {
                    _renderer.MouseClicked -= OnRendererMouseClicked;
                    _renderer.MouseMoved -= OnRendererMouseMoved;
                    _renderer.MouseDoubleClicked -= OnRendererMouseDoubleClicked;
                    _renderer.Dispose();
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("OrbitChartViewModel", ex, "Erreur dispose renderer");
                }
                finally
                {
                    // Cleared in finally so both references are dropped even if the renderer's
                    // Dispose throws. Nulling the base Renderer means command checks no longer see
                    // it.
                    _renderer = null;
                    Renderer = null; // ✅ Vider aussi la propriété de la base
                }
            }

            // Vider les données
            lock (_dataLock)
            {
                _currentXData = null;
                _currentYData = null;
            }

            // Reset before base.Dispose, so any later UpdateChart or resize call returns early.
            _isRendererInitialized = false;

            base.Dispose();
        }

        #endregion
    }
}
