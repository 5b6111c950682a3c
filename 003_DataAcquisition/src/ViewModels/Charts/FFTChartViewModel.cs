/*
 * Drives one FFT spectrum chart. Live signal snapshots from the broadcaster are routed, according
 * to the selected trigger mode, into one FFT processor per channel. A one-shot 50 ms timer then
 * computes spectra off the UI thread, and the resulting render request is drawn on the dispatcher
 * by the renderer. Settings copied from the FFT settings view model choose the channel, window,
 * averaging, scaling and trigger. The viewport, scrollbar, presets and cursors choose which
 * frequency band is shown and read back. Processors, stored results and trigger buffers are shared
 * between the broadcaster handler, the timer task and UI handlers under one lock, and nothing is
 * drawn before InitializeRenderer succeeds.
 */
using DataAcquisition.DataStructures;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using DataAcquisition.Processing;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Processors;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Charts;
using DataAcquisition.Services.Charts.ChartDirector;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Themes;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Charts.Settings;
using DataAcquisition.ViewModels.Workspace;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// Implements ISuspendable so the pause manager can detach the chart from the broadcaster while
    /// the last drawn spectrum stays on screen. IsSuspended reports the global pause state, not a
    /// per-chart flag.
    /// </summary>
    public class FFTChartViewModel : BaseChartViewModel, Services.PauseManager.ISuspendable
    {
        #region Fields et Propriétés Suspend

        /// <summary>
        /// Null until InitializeRenderer succeeds, and most drawing paths check it together with
        /// _isRendererInitialized. Zoom direction, viewport events and cursor deltas are reached
        /// only through a type check for the ChartDirector renderer.
        /// </summary>
        private IFFTRenderer _renderer;
        private bool _isRendererInitialized = false;
        /// <summary>
        /// Set while UpdateScrollbarFromViewport writes the scrollbar, so the ValueChanged events
        /// those writes raise are ignored instead of moving the viewport again.
        /// </summary>
        private bool _isUpdatingScrollbar = false;

        // Services injectés
        private readonly SignalBroadcaster _signalBroadcaster;
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IPauseManagerService _pauseManagerService;
        /// <summary>
        /// Read once in the constructor, with 10000 when the task configuration gives none. Every
        /// new FFTProcessor and the Nyquist limit _fullRangeEndFreq derive from it.
        /// </summary>
        private readonly double _sampleRate;

        // Timer anti-spam pour le rendu (50ms = ~20fps max)
        private readonly System.Timers.Timer _renderThrottleTimer;
        /// <summary>
        /// True from the moment a render is scheduled until ComputeFFTResults starts. While it is
        /// set, TriggerRender does not touch the timer, so a burst of snapshots collapses into one
        /// computation.
        /// </summary>
        private bool _pendingRender;
        private const int RENDER_INTERVAL_MS = 50;

        // Paramètres courants (trigger, diagramme, amplitude, zoom)
        private FFTChartSettingsViewModel.TriggerModeType _currentTriggerMode;
        /// <summary>
        /// Copies of the settings values made by UpdateFFTParameters. The signal handlers and
        /// ComputeFFTResults read these fields, not the settings view model.
        /// </summary>
        private FFTChartSettingsViewModel.DiagramType _currentDiagramMode;
        private FFTChartSettingsViewModel.AmplitudeType _currentAmplitudeMode;
        private bool _currentIsZoomActive;
        private double _currentZoomMin;
        private double _currentZoomMax;
        private string _currentSelectedTriggerChannel;

        public override bool ShowYAxisSection => false;
        public override string ViewportInputUnit => "Hz";
        /// <summary>
        /// Exposes the frequency presets under the name the shared viewport template binds to.
        /// </summary>
        public ObservableCollection<ViewportPreset> ViewportPresets => FrequencyPresets;

        // Viewport (navigation défilante)
        private double _viewportStartFreq = 0;
        /// <summary>
        /// Viewport bounds in Hz. Reset paths and the renderer viewport handler write these fields
        /// directly and then raise PropertyChanged for both properties themselves.
        /// </summary>
        private double _viewportEndFreq = 1000;
        public double ViewportStartFreq
        {
            get => _viewportStartFreq;
            set => SetProperty(ref _viewportStartFreq, value);
        }
        /// <summary>
        /// Fréquence maximale visible (viewport)
        /// </summary>
        public double ViewportEndFreq
        {
            get => _viewportEndFreq;
            set => SetProperty(ref _viewportEndFreq, value);
        }
        /// <summary>
        /// Half the sample rate: the right edge of the full frequency range for the viewport, the
        /// scrollbar ratios, the "Full" preset and empty requests. With the 10000 fallback it is
        /// 5000 Hz.
        /// </summary>
        private readonly double _fullRangeEndFreq;
        private ScrollBar _scrollBar;

        public ICommand ApplyViewportCommand { get; private set; }
        public ICommand CancelViewportCommand { get; private set; }
        public ICommand SetViewportPresetCommand { get; private set; }
        public ICommand SetUnitMinutesCommand { get; private set; }
        public ICommand SetUnitHoursCommand { get; private set; }

        /// <summary>
        /// Kept so a double-click can also reset the ChartDirector viewer's own viewport, alongside
        /// the frequency properties.
        /// </summary>
        private ChartDirector.WPFChartViewer _chartViewer;

        public bool IsViewportPopupOpen
        {
            get => _isViewportPopupOpen;
            set => SetProperty(ref _isViewportPopupOpen, value);
        }

        public string ViewportEditValue
        {
            get => _viewportEditValue;
            set => SetProperty(ref _viewportEditValue, value);
        }
        private bool _isViewportPopupOpen;
        private string _viewportEditValue;

        /// <summary>
        /// Popup position, set from the double-click position on the X axis.
        /// </summary>
        public double ViewportPopupX
        {
            get => _viewportPopupX;
            set => SetProperty(ref _viewportPopupX, value);
        }

        public double ViewportPopupY
        {
            get => _viewportPopupY;
            set => SetProperty(ref _viewportPopupY, value);
        }
        private double _viewportPopupX;
        private double _viewportPopupY;
        public override string ViewportUnit => "Hz";
        public ObservableCollection<ViewportPreset> FrequencyPresets { get; } = new ObservableCollection<ViewportPreset>();

        // LegendItems (OBSERVABLE COLLECTION)
        private ObservableCollection<LegendItemViewModel> _legendItems;
        /// <summary>
        /// Blocks re-entry while the legend is rebuilt. It also makes OnLegendItemPropertyChanged
        /// ignore property changes raised during the rebuild.
        /// </summary>
        private bool _isUpdatingLegend = false;
        public override ObservableCollection<LegendItemViewModel> LegendItems
        {
            get
            {
                // Created lazily on first access, so every reader gets the same non-null
                // collection.
                if (_legendItems == null)
                    _legendItems = new ObservableCollection<LegendItemViewModel>();
                return _legendItems;
            }
        }

        // ===== MÉTHODE SetZoomModeActive =====
        /// <summary>
        /// Active/désactive le mode zoom dans le renderer ChartDirector
        /// </summary>
        public override void SetZoomModeActive(bool isActive)
        {
            // Only the ChartDirector renderer supports zoom mode. With any other renderer, or
            // before one exists, the call has no effect.
            if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer c)
            {
                c.SetZoomModeActive(isActive);
            }
        }

        // ISuspendable
        public bool IsSuspended => _pauseManagerService.IsGlobalPaused;

        /// <summary>
        /// Suspend le FFT - arrête les mises à jour de l'affichage
        /// </summary>
        public void Suspend()
        {
            // Désabonner du signal broadcaster
            if (_signalBroadcaster != null)
            {
                // Only the broadcaster subscription and the timer are stopped. Processors, stored
                // results and the renderer stay, so the chart keeps showing its last spectrum
                // while suspended.
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
            }

            // Arrêter le timer de rendu
            _renderThrottleTimer?.Stop();
            // Cleared because a timer stopped while waiting would leave the flag set, and
            // TriggerRender would then never start the timer again after resuming.
            _pendingRender = false;

            // IMPORTANT : Ne PAS effacer _lastResults ni le renderer
            // Le graphique reste visible avec sa dernière image

            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel",
                $"💤 FFT suspendu: {Title} (ID: {ChartId})");
        }

        /// <summary>
        /// Reprend le FFT - redémarre les mises à jour
        /// </summary>
        public void Resume()
        {
            // Réabonner au signal broadcaster
            if (_signalBroadcaster != null)
            {
                // Removing before adding leaves exactly one subscription, even if Resume runs
                // without a prior Suspend. The constructor and ApplySettingsAndSubscriptions also
                // subscribe this handler.
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
            }

            // Réinitialiser l'état de trigger
            ResetTriggerState();

            // Forcer un rafraîchissement immédiat
            if (_isRendererInitialized && _selectedChannels.Count > 0)
            {
                // Redraws the kept results at background priority. Processors are not reset here;
                // OnBeforeResume does that on the base-class resume path.
                Application.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    new Action(() =>
                    {
                        UpdateChart();
                    }));
            }

            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel",
                $"▶️ FFT repris: {Title} (ID: {ChartId})");
        }

        #endregion

        #region Cursor management

        public override string Cursor1Tooltip
        {
            get
            {
                // Tooltip with two decimals in Hz; for example, a cursor at 49.996 shows "C1 =
                // 50.00 Hz".
                if (!IsCursor1Enabled)
                    return "Activer Curseur 1";
                return $"C1 = {Cursor1.XPosition:F2} Hz";
            }
        }

        public override string Cursor2Tooltip
        {
            get
            {
                if (!IsCursor2Enabled)
                    return "Activer Curseur 2 (Delta)";
                return $"C2 = {Cursor2.XPosition:F2} Hz";
            }
        }

        /// <summary>
        /// Texte d'affichage de Delta (Δf)
        /// </summary>
        public override string CursorDeltaText
        {
            get
            {
                if (!ShowCursorDelta)
                    return string.Empty;

                // Absolute difference, so cursor order does not matter: C1 at 120 Hz and C2 at 50
                // Hz give "Δf = 70.00 Hz".
                double deltaF = Math.Abs(Cursor2.XPosition - Cursor1.XPosition);
                return $"Δf = {deltaF:F2} Hz";
            }
        }

        private void OnFFTCursorDeltasChanged(object sender, CursorDeltaData deltaData)
        {
            // Cursor deltas are tagged with a chart id, and only those matching this chart are
            // applied. A null payload yields a null id and is skipped whenever ChartId is set.
            if (deltaData?.ChartId != ChartId)
                return;

            // Runs synchronously on the UI thread, because the bound cursor properties and readout
            // collections are changed inside.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Mise à jour des valeurs X formatées
                if (IsCursor1Enabled && !double.IsNaN(deltaData.Cursor1X))
                {
                    // NaN marks a cursor that has no position yet. Such values leave the previous
                    // text, position and tooltip untouched.
                    Cursor1XFormatted = TimeHelper.FormatHz(deltaData.Cursor1X); // Hz pas temps
                    Cursor1.XPosition = deltaData.Cursor1X;
                    OnPropertyChanged(nameof(Cursor1Tooltip));
                }

                if (IsCursor2Enabled && !double.IsNaN(deltaData.Cursor2X))
                {
                    Cursor2XFormatted = TimeHelper.FormatHz(deltaData.Cursor2X);
                    Cursor2.XPosition = deltaData.Cursor2X;
                    OnPropertyChanged(nameof(Cursor2Tooltip));
                }

                // Mise à jour delta (fréquence)
                if (IsCursor1Enabled && IsCursor2Enabled && !double.IsNaN(deltaData.DeltaX))
                {
                    DeltaXFormatted = TimeHelper.FormatDeltaHz(deltaData.DeltaX);
                    OnPropertyChanged(nameof(CursorDeltaText));
                }
                else
                {
                    // Shown whenever either cursor is off or the delta is NaN. CursorDeltaText is
                    // not re-raised in this branch.
                    DeltaXFormatted = "--";
                }

                // Mise à jour des collections ObservableCollection
                UpdateFFTCursorCollections(deltaData);

                // Mise à jour des états globaux
                AnyCursorActive = IsCursor1Enabled || IsCursor2Enabled;
                BothCursorsActive = IsCursor1Enabled && IsCursor2Enabled;
            });
        }

        /// <summary>
        /// Rebuilds the per-channel readouts sorted by channel name. An enabled cursor that arrives
        /// with no values keeps its previous collection, while a disabled cursor's collection is
        /// emptied. The delta collection is emptied whenever either cursor is off or no deltas
        /// arrive.
        /// </summary>
        private void UpdateFFTCursorCollections(CursorDeltaData deltaData)
        {
            // Curseur 1
            if (IsCursor1Enabled && deltaData.Cursor1Values?.Count > 0)
            {
                // A fresh collection replaces the old one in a single assignment instead of being
                // edited item by item.
                Cursor1ChannelValues = new ObservableCollection<KeyValuePair<string, double>>(
                    deltaData.Cursor1Values
                        .OrderBy(kv => kv.Key)
                        .Select(kv => new KeyValuePair<string, double>(kv.Key, kv.Value)));
            }
            else if (!IsCursor1Enabled)
            {
                Cursor1ChannelValues.Clear();
            }

            // Curseur 2
            if (IsCursor2Enabled && deltaData.Cursor2Values?.Count > 0)
            {
                Cursor2ChannelValues = new ObservableCollection<KeyValuePair<string, double>>(
                    deltaData.Cursor2Values
                        .OrderBy(kv => kv.Key)
                        .Select(kv => new KeyValuePair<string, double>(kv.Key, kv.Value)));
            }
            else if (!IsCursor2Enabled)
            {
                Cursor2ChannelValues.Clear();
            }

            // Delta
            if (IsCursor1Enabled && IsCursor2Enabled && deltaData.ChannelDeltas?.Count > 0)
            {
                DeltaChannelValues = new ObservableCollection<KeyValuePair<string, double>>(
                    deltaData.ChannelDeltas
                        .OrderBy(kv => kv.Key)
                        .Select(kv => new KeyValuePair<string, double>(kv.Key, kv.Value)));
            }
            else
            {
                DeltaChannelValues.Clear();
            }
        }

        /// <summary>
        /// Base-class redraw requests reuse the stored results; no FFT is recomputed.
        /// </summary>
        protected override void RequestChartRedraw() => UpdateChart();
        #endregion

        // Processeurs FFT par canal
        private readonly Dictionary<string, FFTProcessor> _fftProcessors = new();
        /// <summary>
        /// Holds each channel's latest spectrum, already scaled and zoomed; every redraw reads from
        /// here. This map, the processors and the trigger buffers are guarded by _fftLock, because
        /// snapshot handlers, the thread-pool timer task and UI handlers all reach them.
        /// </summary>
        private readonly Dictionary<string, FFTResult> _lastResults = new();
        private readonly object _fftLock = new();
        /// <summary>
        /// Integration and derivative processors keyed by channel name. UpdateSelectedChannels
        /// rebuilds one when that channel's operation name changes.
        /// </summary>
        private readonly Dictionary<string, ISignalProcessor> _mathProcessors = new();

        private readonly ObservableCollection<FFTChannelConfig> _selectedChannels = new ObservableCollection<FFTChannelConfig>();
        /// <summary>
        /// Defaults used until UpdateFFTParameters runs: a 2048-point FFT, Hanning window, 50 %
        /// overlap, 5 averages, dB scale and a 1000 Hz maximum frequency.
        /// </summary>
        private int _currentFftSize = 2048;
        private string _currentWindowType = "Hanning";
        private double _currentOverlap = 0.5;
        private int _currentAverages = 5;
        private bool _currentUseDBScale = true;
        private double _currentMaxFrequency = 1000;
        private Color _currentSpectrumColor = Colors.Blue;
        /// <summary>
        /// Level the trigger channel must rise strictly above to count as a crossing in
        /// SynchronizedZeroCrossing mode.
        /// </summary>
        private double _currentZeroCrossingValue = 1.0;

        // Modes de trigger et calcul (miroir RSA pour FFT)
        private readonly Dictionary<string, List<double[]>> _syncAvgBuffers = new(); // Moyenne synchrone
        /// <summary>
        /// Per-channel samples collected between two rising crossings; each completed list becomes
        /// one FFT input.
        /// </summary>
        private readonly Dictionary<string, List<double>> _zeroCrossingBuffers = new(); // Buffers bruts pour calcul FFT
        /// <summary>
        /// Number of keyphasor pulses whose windows are buffered in _syncAvgBuffers. Averaging
        /// happens once it reaches _currentAverages.
        /// </summary>
        private int _syncAvgFrameCount = 0;
        /// <summary>
        /// Trigger level state kept across snapshots, so a crossing that straddles two snapshots is
        /// still detected.
        /// </summary>
        private bool _lastTriggerSignalPositive = false;
        private bool _zeroCrossingCollecting = false;
        private PeakDetector _keyphaserDetector;
        /// <summary>
        /// Number of peaks the detector had reported at the previous call. GetNewKeyphaserPulses
        /// returns only the peaks beyond this count.
        /// </summary>
        private int _lastProcessedPeakCount = 0;

        // Thème courant pour le rendu ChartDirector
        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;


        #region Constructor

        /// <summary>
        /// unifiedCache, signalBroadcaster and pauseManagerService must be non-null or the
        /// constructor throws. The broadcaster and theme subscriptions start here, so snapshots can
        /// arrive before any channel is selected; those are dropped by the empty-selection check.
        /// </summary>
        public FFTChartViewModel(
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
            string chartId = null)
            : base(
                  string.Empty, // title
                  ChartType.FFT,
                  acquisitionService,
                  workspaceViewModel,
                  dialogService,
                  projectManager,
                  unifiedCache,
                  pauseManagerService,
                  chartId)
        {
            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "🏗️ Constructeur démarré");

            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _signalBroadcaster = signalBroadcaster ?? throw new ArgumentNullException(nameof(signalBroadcaster));
            _pauseManagerService = pauseManagerService ?? throw new ArgumentNullException(nameof(pauseManagerService));

            // S'abonner au broadcaster pour recevoir les données TraceBuffer
            _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;

            // S'abonner au changement de thème (propagation ChartDirector)
            ThemeManager.Instance.ThemeChanged += OnThemeChanged;

            var taskConfig = _unifiedCache.GetTaskAndSampleRateConfig();
            // Falls back to 10000 when no configuration is found, which makes the Nyquist limit
            // 5000 Hz.
            _sampleRate = taskConfig?.SampleRate ?? 10000;
            _fullRangeEndFreq = _sampleRate / 2.0;

            // Settings → créer et assigner
            SettingsViewModel = new FFTChartSettingsViewModel(
                unifiedCache,
                channelCacheService,
                chartSettingsCache,
                projectManagerService,
                pauseManagerService,
                taskCacheService,
                this);

            Title = "FFT Spectrum";
            InitializeCommands();

            ApplyViewportCommand = new RelayCommand(ExecuteApplyViewport, CanApplyViewport);
            CancelViewportCommand = new RelayCommand(ExecuteCancelViewport);
            SetViewportPresetCommand = new RelayCommand(ExecuteSetViewportPreset);
            SetUnitMinutesCommand = new RelayCommand(ExecuteSetUnitMinutes);
            SetUnitHoursCommand = new RelayCommand(ExecuteSetUnitHours);

            // Timer anti-spam pour le rendu (50ms = ~20fps)
            _renderThrottleTimer = new System.Timers.Timer(RENDER_INTERVAL_MS);
            // Elapsed fires on a thread-pool thread. The FFT runs in Task.Run, and only the
            // drawing is posted to the dispatcher. Disposal and renderer readiness are checked
            // again there, because either can change while the FFT is being computed.
            _renderThrottleTimer.Elapsed += async (_, _) =>
            {
                // Set again in case a pass was started some other way. ComputeFFTResults clears it
                // as its first step, after which the next snapshot can schedule a new pass.
                _pendingRender = true;
                var renderRequest = await Task.Run(() => ComputeFFTResults());
                if (renderRequest != null && !IsDisposed)
                {
                    Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed && _isRendererInitialized)
                            RenderFFTChart(renderRequest);
                    }), DispatcherPriority.Background);
                }
            };

            // One-shot: each start by TriggerRender yields a single Elapsed, so scheduling never
            // turns into a free-running timer.
            _renderThrottleTimer.AutoReset = false;

            // Initialiser les presets de fréquence
            foreach (var preset in CreateDefaultFrequencyPresets())
            {
                FrequencyPresets.Add(preset);
            }

            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "✅ Constructeur terminé");
        }

        #endregion

        #region Orchestration tâches/chartset

        /// <summary>
        /// The old task's channels no longer apply. Selections, legend, processors (disposed),
        /// results and trigger state are dropped, and the timer is stopped. The chart is redrawn
        /// empty and the viewport returns to 0 – Nyquist.
        /// </summary>
        protected override void OnTaskChanged(string oldTaskName, string newTaskName)
        {
            base.OnTaskChanged(oldTaskName, newTaskName);
            DebugHelper.Log(
                DebugLevel.Warning,
                "FFTChartViewModel",
                $"🔄 OnTaskChanged: '{oldTaskName}' → '{newTaskName}'");

            _selectedChannels.Clear();
            LegendItems.Clear();

            // Done under the lock, so a snapshot handler or timer pass running at the same moment
            // never sees a disposed processor still in the dictionary.
            lock (_fftLock)
            {
                foreach (var proc in _fftProcessors.Values)
                    proc?.Dispose();

                _fftProcessors.Clear();
                _lastResults.Clear();
                _syncAvgBuffers.Clear();
                _zeroCrossingBuffers.Clear();
                _mathProcessors.Clear();
            }

            ResetTriggerState();
            // Clearing the flag with the timer stopped lets the first snapshot of the new task
            // schedule a render.
            _pendingRender = false;
            _renderThrottleTimer?.Stop();

            if (_renderer != null && _isRendererInitialized)
            {
                _renderer.Clear();
                var emptyRequest = BuildEmptyRequest();
                _renderer.Render(emptyRequest);
            }

            // Backing fields are written directly, and both notifications are raised afterwards.
            _viewportStartFreq = 0;
            _viewportEndFreq = _fullRangeEndFreq;
            OnPropertyChanged(nameof(ViewportStartFreq));
            OnPropertyChanged(nameof(ViewportEndFreq));

            UpdateTitle();
            UpdateScrollbarFromViewport();
        }

        /// <summary>
        /// Same reset as a task change, except that the renderer is only cleared and no empty frame
        /// is drawn.
        /// </summary>
        protected override void OnFullSettingsLoadedReload()
        {
            base.OnFullSettingsLoadedReload();
            DebugHelper.Log(
                DebugLevel.Warning,
                "FFTChartViewModel",
                $"🔄 OnFullSettingsLoadedReload: {ChartId}");

            _selectedChannels.Clear();
            LegendItems.Clear();

            lock (_fftLock)
            {
                foreach (var proc in _fftProcessors.Values)
                    proc?.Dispose();

                _fftProcessors.Clear();
                _lastResults.Clear();
                _syncAvgBuffers.Clear();
                _zeroCrossingBuffers.Clear();
                _mathProcessors.Clear();
            }

            ResetTriggerState();
            _pendingRender = false;
            _renderThrottleTimer?.Stop();

            if (_renderer != null && _isRendererInitialized)
                _renderer.Clear();

            _viewportStartFreq = 0;
            _viewportEndFreq = _fullRangeEndFreq;
            OnPropertyChanged(nameof(ViewportStartFreq));
            OnPropertyChanged(nameof(ViewportEndFreq));

            UpdateTitle();
            UpdateScrollbarFromViewport();
        }

        #endregion

        #region CanExecute overrides (nécessaires au template XAML)

        /// <summary>
        /// Zoom, reset and export stay disabled until InitializeRenderer has finished; it re-raises
        /// CanExecuteChanged for them on success.
        /// </summary>
        protected override bool CanExecuteZoom(object parameter) =>
            _renderer != null && _isRendererInitialized;

        protected override bool CanExecuteResetZoom(object parameter) =>
            _renderer != null && _isRendererInitialized;

        protected override bool CanExecuteExportToImage(object parameter) =>
            _renderer != null && _isRendererInitialized;

        #endregion

        #region Actions Zoom/Pan/Reset/Theme

        protected override void ExecuteZoomIn(object parameter)
        {
            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "🔍+ ZoomIn",
                memberName: "ExecuteZoomIn");

            // The three mode flags are kept mutually exclusive. With a renderer other than
            // ChartDirector, only the flags change.
            IsZoomInMode = true;
            IsZoomOutMode = false;
            IsPointerMode = false;

            if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer c)
            {
                c.SetZoomDirection(zoomIn: true);
                c.SetZoomModeActive(true);
            }
        }

        protected override void ExecuteZoomOut(object parameter)
        {
            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "🔍- ZoomOut",
                memberName: "ExecuteZoomOut");

            IsZoomOutMode = true;
            IsZoomInMode = false;
            IsPointerMode = false;

            if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer c)
            {
                c.SetZoomDirection(zoomIn: false);
                c.SetZoomModeActive(true);
            }
        }

        protected override void ExecuteResetZoom(object parameter)
        {
            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "🔄 ResetZoom",
                memberName: "ExecuteResetZoom");

            IsZoomInMode = false;
            IsZoomOutMode = false;
            IsPointerMode = true;

            // The renderer's own zoom mode and viewport are reset first. Then the frequency
            // properties and scrollbar are set to the full 0 – Nyquist range, and the chart is
            // redrawn from stored results.
            if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer c)
            {
                c.SetZoomModeActive(false);
                c.ResetViewport();
            }

            ViewportStartFreq = 0.0;
            ViewportEndFreq = _fullRangeEndFreq;
            UpdateScrollbarFromViewport();
            UpdateChart();
        }

        /// <summary>
        /// Applique le thème de rendu ChartDirector via le renderer, puis redessine.
        /// </summary>
        public void ApplyChartTheme(ChartTheme theme)
        {
            // A null theme falls back to the theme manager's current theme. The redraw is posted
            // to the dispatcher rather than run inline.
            _currentTheme = theme ?? ThemeManager.Instance.CurrentChartTheme;
            if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer c)
                c.ApplyChartTheme(_currentTheme);
            if (_isRendererInitialized && !IsDisposed)
                Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => UpdateChart()));
        }

        private void OnThemeChanged(object sender, ChartTheme theme)
        {
            // The theme is applied through the dispatcher, so the renderer and redraw are touched
            // on the UI thread whichever thread raised ThemeChanged.
            Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() => ApplyChartTheme(theme)));
        }

        #endregion

        #region Renderer init



        public void InitializeRenderer(FrameworkElement chartContainer)
        {
            // Runs only once: later calls, or a null container, return without effect. If the
            // factory cannot create an FFT renderer, the flag stays false and every drawing path
            // remains a no-op.
            if (_isRendererInitialized || chartContainer == null) return;

            try
            {
                _renderer = ChartRendererFactory.Instance.CreateFFTRenderer() as IFFTRenderer;
                if (_renderer == null)
                {
                    DebugHelper.Log(DebugLevel.Error, "FFTChartViewModel",
                        "❌ Impossible de créer le renderer FFT", "InitializeRenderer");
                    return;
                }

                // Events only the ChartDirector renderer raises. Its viewport changes drive the
                // frequency properties and scrollbar, and its cursor deltas feed the cursor
                // readouts.
                if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer fftRenderer)
                {
                    fftRenderer.SetChartId(ChartId);
                    fftRenderer.ViewportChanged += OnRendererViewportChanged;
                    fftRenderer.CursorDeltasChanged += OnFFTCursorDeltasChanged;
                }

                _renderer.MouseClicked += OnRendererMouseClicked;
                _renderer.MouseDoubleClicked += OnRendererMouseDoubleClicked;
                _renderer.XAxisDoubleClicked += OnXAxisDoubleClicked;
                _renderer.YAxisDoubleClicked += OnYAxisDoubleClicked;

                var rendererInterface = _renderer as IChartRenderer;
                if (rendererInterface != null)
                    Renderer = rendererInterface;

                // The container reaches the renderer only after all handlers are wired. A
                // WPFChartViewer container is also kept for the double-click viewport reset.
                _renderer.Initialize(chartContainer);

                var viewer = chartContainer as ChartDirector.WPFChartViewer;
                if (viewer != null)
                {
                    _chartViewer = viewer;
                    SetChartViewer(viewer);
                }

                // Marked initialized only after Initialize returns without throwing; an exception
                // leaves the flag false and is logged below.
                _isRendererInitialized = true;
                DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel",
                    "✅ Renderer FFT initialisé", "InitializeRenderer");

                // Several commands' CanExecute depends on renderer readiness, so they are
                // re-queried on the dispatcher now that it is ready.
                Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        CommandManager.InvalidateRequerySuggested();
                        (ZoomInCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ZoomOutCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ResetZoomCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ExportToImageCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (PauseCommand as RelayCommand)?.RaiseCanExecuteChanged();
                        (ResumeCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    }));

                // Premier rendu si données déjà là (attendra les données)
                if (_lastResults.Count > 0)
                    UpdateChart();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("FFTChartViewModel", ex, "Erreur InitializeRenderer");
            }
        }

        /// <summary>
        /// Copies pan or zoom done inside the renderer into the viewport properties without asking
        /// the renderer to redraw, then moves the scrollbar to match.
        /// </summary>
        private void OnRendererViewportChanged(object sender, ViewportChangedEventArgs e)
        {
            _viewportStartFreq = e.StartFreq;
            _viewportEndFreq = e.EndFreq;
            OnPropertyChanged(nameof(ViewportStartFreq));
            OnPropertyChanged(nameof(ViewportEndFreq));
            UpdateScrollbarFromViewport();
        }

        public void OnContainerResized(int width, int height)
        {
            if (_renderer == null || !_isRendererInitialized) return;
            // Ignores sizes below 50 in either direction, reusing the render-interval constant as
            // the minimum; a 40×300 resize, for example, is skipped.
            if (width < RENDER_INTERVAL_MS || height < RENDER_INTERVAL_MS) return;
            _renderer.Resize(width, height);
        }

        public void ConfigureScrollbar(ScrollBar scrollBar)
        {
            // Detaches from any previous scrollbar, so only the latest one drives the viewport.
            if (_scrollBar != null)
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;

            _scrollBar = scrollBar;

            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged += OnScrollbarValueChanged;
                UpdateScrollbarFromViewport();
            }
        }

        #endregion

        #region Settings → ViewModel (ApplySettingsAndSubscriptions)

        /// <summary>
        /// Re-subscribes to the broadcaster, removing first so the handler is never attached twice.
        /// Then it copies every setting into the current fields, rebuilds the channel list, and
        /// redraws if the renderer is ready. Exceptions are logged, not rethrown.
        /// </summary>
        public override void ApplySettingsAndSubscriptions()
        {
            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "🎛️ ApplySettingsAndSubscriptions démarré");

            try
            {
                base.ApplySettingsAndSubscriptions();

                // S'abonner au signal broadcaster
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;

                if (SettingsViewModel is FFTChartSettingsViewModel fftSettings)
                {
                    UpdateFFTParameters(
                        fftSize: fftSettings.FftSize,
                        window: fftSettings.SelectedWindow,
                        overlap: fftSettings.Overlap,
                        averages: fftSettings.Averages,
                        useDBScale: fftSettings.UseDBScale,
                        maxFrequency: fftSettings.MaxFrequency,
                        triggerMode: fftSettings.TriggerMode,
                        diagramMode: fftSettings.DiagramMode,
                        amplitudeMode: fftSettings.AmplitudeMode,
                        isZoomActive: fftSettings.IsZoomActive,
                        zoomMin: fftSettings.ZoomMin,
                        zoomMax: fftSettings.ZoomMax,
                        spectrumColor: fftSettings.SpectrumColor,
                        triggerChannel: fftSettings.SelectedTriggerChannel,
                        zeroCrossingValue: fftSettings.ZeroCrossingValue
                    );

                    // Loaded after the parameters, so any new processor is created with the new
                    // FFT size, window, overlap and averages.
                    LoadChannelsFromSettings();
                }

                if (_isRendererInitialized && _selectedChannels.Count > 0)
                {
                    UpdateChart();
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("FFTChartViewModel", ex, "Erreur ApplySettingsAndSubscriptions");
            }
        }



        /// <summary>
        /// Only edits that change which channel is shown, or how it looks, reload the channels;
        /// other item properties are ignored.
        /// </summary>
        private void OnSettingsItemChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(BaseChartSettingsViewModel.ChannelConfigItem.ChannelName) ||
                e.PropertyName == nameof(BaseChartSettingsViewModel.ChannelConfigItem.Color) ||
                e.PropertyName == nameof(BaseChartSettingsViewModel.ChannelConfigItem.IsEnabled) ||
                e.PropertyName == nameof(BaseChartSettingsViewModel.ChannelConfigItem.IsFilterSelected))
            {
                LoadChannelsFromSettings();
            }
        }
        #endregion

        #region Shared channel loading

        /// <summary>
        /// Builds at most one FFTChannelConfig, from the settings' single selected channel. An
        /// empty selection or the literal "None" clears the channels. A missing Y axis defaults to
        /// "Linear", and a missing integration type to an empty operation.
        /// </summary>
        private void LoadChannelsFromSettings()
        {
            if (SettingsViewModel is not FFTChartSettingsViewModel fftSettings)
                return;

            var selected = fftSettings.SelectedChannel;
            if (string.IsNullOrEmpty(selected) || selected == "None")
            {
                UpdateSelectedChannels(new List<FFTChannelConfig>());
                return;
            }

            UpdateSelectedChannels(new List<FFTChannelConfig>
    {
        new FFTChannelConfig
        {
            ChannelName = selected,
            Color = fftSettings.SpectrumColor,
            YAxis = fftSettings.SelectedYAxis ?? "Linear",
            IsFiltered = false,
            OperationType = fftSettings.SelectedIntegrationType ?? string.Empty
        }
    });
        }


        #endregion

        #region Processing FFT core

        /// <summary>
        /// Replaces the channel list. Under the lock, it drops processors, results and buffers for
        /// channels no longer selected and creates processors for new ones; kept channels keep
        /// their accumulated samples. It then rebuilds the legend and title and redraws if any
        /// result exists.
        /// </summary>
        public void UpdateSelectedChannels(List<FFTChannelConfig> channels)
        {
            _selectedChannels.Clear();
            var safeChannels = channels ?? Enumerable.Empty<FFTChannelConfig>();
            foreach (var ch in safeChannels)
                _selectedChannels.Add(ch);

            lock (_fftLock)
            {
                // Nettoyage des processeurs removed
                foreach (var key in _fftProcessors.Keys.Where(k => !_selectedChannels.Any(c => c.ChannelName == k)).ToList())
                {
                    // The keys were copied with ToList, so removing entries here does not break
                    // the enumeration.
                    _fftProcessors[key]?.Dispose();
                    _fftProcessors.Remove(key);
                    _lastResults.Remove(key);
                    _syncAvgBuffers.Remove(key);
                    _zeroCrossingBuffers.Remove(key);
                    _mathProcessors.Remove(key);
                }

                // Ajouter processeurs pour les nouveaux canaux
                foreach (var ch in _selectedChannels)
                {
                    if (!_fftProcessors.ContainsKey(ch.ChannelName))
                    {
                        var processor = new FFTProcessor(_currentFftSize, _sampleRate);
                        processor.SetParameters(_currentFftSize, _currentWindowType, _currentOverlap, _currentAverages);
                        _fftProcessors[ch.ChannelName] = processor;
                    }

                    // Recréer math processor si opération a changé
                    string newOp = ch.OperationType ?? string.Empty;
                    // The current math processor's type is mapped back to its operation name. A
                    // mismatch, or no processor yet, builds a new one; an empty or unknown
                    // operation removes the channel's entry.
                    bool needNewMath = true;
                    if (_mathProcessors.TryGetValue(ch.ChannelName, out var existingMath))
                    {
                        string existingOp =
                            existingMath is IntegrationProcessor ? "Integration" :
                            existingMath is DerivativeProcessor ? "dt" :
                            existingMath is SecondDerivativeProcessor ? "dt²" :
                            string.Empty;
                        needNewMath = existingOp != newOp;
                    }

                    if (needNewMath)
                    {
                        ISignalProcessor newMath = null;
                        if (newOp == "Integration") newMath = new IntegrationProcessor();
                        else if (newOp == "dt") newMath = new DerivativeProcessor();
                        else if (newOp == "dt²") newMath = new SecondDerivativeProcessor();

                        if (newMath != null)
                            _mathProcessors[ch.ChannelName] = newMath;
                        else
                            _mathProcessors.Remove(ch.ChannelName);
                    }
                }
            }

            CreateLegendItems();
            UpdateTitle();

            // Not recomputed: the redraw uses whatever results are stored, and channels without a
            // result yet are left out.
            if (_lastResults.Count > 0)
                UpdateChart();
        }

        public void UpdateFFTParameters(
            int fftSize, string window, double overlap, int averages,
            bool useDBScale, double maxFrequency,
            FFTChartSettingsViewModel.TriggerModeType triggerMode,
            FFTChartSettingsViewModel.DiagramType diagramMode,
            FFTChartSettingsViewModel.AmplitudeType amplitudeMode,
            bool isZoomActive, double zoomMin, double zoomMax,
            Color spectrumColor,
            string triggerChannel,
            double zeroCrossingValue = 1.0)
        {
            // Change flags are computed before the fields are overwritten. A max-frequency
            // difference below 0.01 Hz counts as unchanged.
            bool maxFreqChanged = Math.Abs(_currentMaxFrequency - maxFrequency) > 0.01;
            bool fftSizeChanged = _currentFftSize != fftSize;
            bool scaleChanged = _currentUseDBScale != useDBScale;
            bool modeChanged = _currentDiagramMode != diagramMode;
            bool ampModeChanged = _currentAmplitudeMode != amplitudeMode;
            bool colorChanged = _currentSpectrumColor != spectrumColor;
            bool triggerModeChanged = _currentTriggerMode != triggerMode;

            _currentFftSize = fftSize;
            _currentWindowType = window;
            _currentOverlap = overlap;
            _currentAverages = averages;
            _currentUseDBScale = useDBScale;
            _currentMaxFrequency = maxFrequency;
            _currentTriggerMode = triggerMode;
            _currentDiagramMode = diagramMode;
            _currentAmplitudeMode = amplitudeMode;
            _currentIsZoomActive = isZoomActive;
            _currentZoomMin = zoomMin;
            _currentZoomMax = zoomMax;
            _currentSpectrumColor = spectrumColor;
            _currentSelectedTriggerChannel = triggerChannel;
            _currentZeroCrossingValue = zeroCrossingValue;

            // Switching trigger mode discards buffered frames, crossing state and detected pulses,
            // so partial data from one mode never feeds another.
            if (triggerModeChanged)
                ResetTriggerState();

            lock (_fftLock)
            {
                // Every processor gets the full parameter set on each call, whether or not any of
                // these values changed.
                foreach (var proc in _fftProcessors.Values)
                    proc.SetParameters(_currentFftSize, _currentWindowType, _currentOverlap, _currentAverages);
            }

            if (maxFreqChanged)
            {
                // The viewport end follows the max frequency only when it lies strictly between 0
                // and Nyquist. With Nyquist at 5000 Hz, 2000 gives 2000, while 8000 or 0 give
                // 5000. The start is left unchanged.
                ViewportEndFreq = _currentMaxFrequency > 0 && _currentMaxFrequency < _fullRangeEndFreq
                    ? _currentMaxFrequency
                    : _fullRangeEndFreq;
            }

            // Mettre à jour la couleur des canaux sélectionnés et la légende
            if (colorChanged)
            {
                // Color updates change bound objects, so they run synchronously on the UI thread.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    // Mettre à jour les configs des canaux sélectionnés
                    foreach (var channel in _selectedChannels)
                    {
                        channel.Color = spectrumColor;
                    }

                    // Mettre à jour les LegendItemViewModel
                    foreach (var legendItem in LegendItems)
                    {
                        legendItem.Color = spectrumColor;
                    }
                });
            }

            // Size, scale, diagram and amplitude changes make the stored spectra inconsistent, so
            // they are discarded and a fresh computation is scheduled. A color-only change just
            // redraws the stored spectra.
            if (fftSizeChanged || scaleChanged || modeChanged || ampModeChanged)
            {
                lock (_fftLock)
                {
                    _lastResults.Clear();
                }
                TriggerRender();
            }
            else if (colorChanged && _lastResults.Count > 0)
            {
                UpdateChart();
            }
        }

        /// <summary>
        /// Clears all trigger-mode state and creates a fresh peak detector. Its peak count restarts
        /// at zero together with _lastProcessedPeakCount, keeping the two counts comparable in
        /// GetNewKeyphaserPulses.
        /// </summary>
        private void ResetTriggerState()
        {
            lock (_fftLock)
            {
                _syncAvgBuffers.Clear();
                _zeroCrossingBuffers.Clear();
                _syncAvgFrameCount = 0;
                _zeroCrossingCollecting = false;
                _lastTriggerSignalPositive = false;
                _lastProcessedPeakCount = 0;
                _keyphaserDetector = new PeakDetector(0.5, 0.3, "?")
                {
                    ExpectedAmplitude = 1.0,
                    LockoutRatio = 0.3,
                    PeakHeightRatio = 0.5,
                    MedianFilterSize = 5,
                    MaxRPMChangeRate = 0.3
                };
            }
        }

        #endregion

        #region Title + Legend

        /// <summary>
        /// One channel shows its name, as in "FFT: CH1"; two or more show the count, as in "FFT: 3
        /// channels".
        /// </summary>
        private void UpdateTitle()
        {
            if (_selectedChannels.Count == 0)
                Title = "FFT Spectrum";
            else if (_selectedChannels.Count == 1)
                Title = $"FFT: {_selectedChannels[0].ChannelName}";
            else
                Title = $"FFT: {_selectedChannels.Count} channels";
        }

        private void CreateLegendItems()
        {
            void DoCreate()
            {
                // A rebuild already in progress makes nested calls return at once.
                if (_isUpdatingLegend) return;
                _isUpdatingLegend = true;

                try
                {
                    // Handlers are removed from the old items before clearing, so discarded items
                    // stop triggering redraws.
                    foreach (var item in LegendItems)
                        item.PropertyChanged -= OnLegendItemPropertyChanged;

                    LegendItems.Clear();
                    foreach (var selected in _selectedChannels)
                    {
                        var originalName = selected.ChannelName;
                        string displayName = originalName;
                        if (!string.IsNullOrEmpty(selected.OperationType))
                        {
                            // Operation suffix for the legend: channel "CH1" with "dt" becomes
                            // "CH1 (d/dt)", and an unknown operation is shown as written.
                            string opLabel = selected.OperationType switch
                            {
                                "Integration" => "∫",
                                "dt" => "d/dt",
                                "dt²" => "d²/dt²",
                                _ => selected.OperationType
                            };
                            displayName = $"{originalName} ({opLabel})";
                        }
                        // YAxis defaults to "y1" when the config has none, and the axis cannot be
                        // changed from the legend.
                        var legendItem = new LegendItemViewModel
                        {
                            ChannelName = selected.ChannelName,
                            DisplayNameOverride = displayName,
                            Color = selected.Color,
                            IsVisible = true,
                            IsVirtual = false,
                            IsFiltered = selected.IsFiltered,
                            YAxis = selected.YAxis ?? "y1",
                            LastValue = 0.0,
                            CanChangeYAxis = false
                        };
                        legendItem.PropertyChanged += OnLegendItemPropertyChanged;
                        LegendItems.Add(legendItem);
                    }
                }
                finally
                {
                    _isUpdatingLegend = false;
                }
            }

            // Runs inline when already on the UI thread, otherwise synchronously through the
            // dispatcher. With no application dispatcher, nothing is built.
            if (Application.Current?.Dispatcher?.CheckAccess() == true)
                DoCreate();
            else
                Application.Current?.Dispatcher?.Invoke(DoCreate);
        }

        private void OnLegendItemPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isUpdatingLegend) return;
            // Only visibility toggles cause a redraw; CreateRenderRequest then skips hidden
            // channels.
            if (e.PropertyName == nameof(LegendItemViewModel.IsVisible))
                Application.Current.Dispatcher.Invoke(() => { UpdateChart(); });
        }

        /// <summary>
        /// LastValue becomes the largest value in the stored, plotted array. It is therefore in dB
        /// when the dB scale is on, and limited to the zoom band when frequency zoom is active.
        /// </summary>
        private void UpdateLegendLastValues()
        {
            lock (_fftLock)
            {
                foreach (var legendItem in LegendItems)
                {
                    if (_lastResults.TryGetValue(legendItem.ChannelName, out var result)
                        && result.Magnitudes.Length > 0)
                    {
                        legendItem.LastValue = result.Magnitudes.Max();
                    }
                }
            }
        }

        #endregion

        #region Signal reception and dispatch

        /// <summary>
        /// Reçoit tous les échantillons numériques pour le calcul du spectre selon le mode de trigger
        /// </summary>
        private void OnSignalSnapshotReceived(object sender, SignalSnapshotEventArgs e)
        {
            // Snapshots are dropped while disposed or paused, when they carry no signals, or when
            // no channel is selected.
            if (IsDisposed || IsPaused) return;
            if (e?.Signals == null || e.Signals.Count == 0) return;
            if (_selectedChannels.Count == 0) return;

            try
            {
                // The trigger mode from settings decides how samples reach the processors.
                // Exceptions are logged, so a failing snapshot does not stop later ones.
                switch (_currentTriggerMode)
                {
                    case FFTChartSettingsViewModel.TriggerModeType.FreeRun:
                        HandleFreeRun(e.Signals);
                        break;

                    case FFTChartSettingsViewModel.TriggerModeType.KeyphaserTrigger:
                        HandleKeyphaserTrigger(e.Signals);
                        break;

                    case FFTChartSettingsViewModel.TriggerModeType.SynchronizedAverage:
                        HandleSynchronizedAverage(e.Signals);
                        break;

                    case FFTChartSettingsViewModel.TriggerModeType.SynchronizedZeroCrossing:
                        HandleZeroCrossing(e.Signals);
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("FFTChartViewModel", ex, "OnSignalSnapshotReceived");
            }
        }

        #endregion

        #region Trigger mode implementations

        private void HandleFreeRun(Dictionary<string, SignalSegment> signals)
        {
            // If the lock is not free within 30 ms, the whole snapshot is skipped rather than
            // holding up the caller.
            if (!Monitor.TryEnter(_fftLock, TimeSpan.FromMilliseconds(30))) return;
            try
            {
                foreach (var selected in _selectedChannels)
                {
                    if (signals.TryGetValue(selected.ChannelName, out var segment)
                        && segment.Samples != null && segment.Samples.Length > 0)
                    {
                        EnsureProcessor(selected.ChannelName);
                        // Samples accumulate in the processor across snapshots; this mode never
                        // resets it.
                        _fftProcessors[selected.ChannelName].AddSamples(segment.Samples, segment.Samples.Length);
                    }
                }
            }
            finally { Monitor.Exit(_fftLock); }
            // Called after the lock is released; TriggerRender only starts the timer.
            TriggerRender();
        }

        private void HandleKeyphaserTrigger(Dictionary<string, SignalSegment> signals)
        {
            // When no trigger channel is set, or this snapshot lacks it, the mode behaves as
            // free-run.
            var triggerData = FindTriggerChannelData(signals);
            if (triggerData == null)
            {
                HandleFreeRun(signals);
                return;
            }

            var triggerSegment = triggerData.Value;
            var newPulses = GetNewKeyphaserPulses(triggerSegment);
            // A snapshot with no new pulse changes no processor.
            if (newPulses.Count == 0) return;

            // The first of the new pulses anchors the window, and its index in the trigger segment
            // is reused for every channel. With 1000 samples and a pulse at index 400, each
            // channel's processor is reset and given samples 400–999.
            double lastCtime = newPulses[0];

            if (!Monitor.TryEnter(_fftLock, TimeSpan.FromMilliseconds(30))) return;
            try
            {
                foreach (var selected in _selectedChannels)
                {
                    if (!signals.TryGetValue(selected.ChannelName, out var segment)) continue;
                    if (segment.Samples == null || segment.Samples.Length == 0) continue;

                    int startIndex = TimestampToSampleIndex(triggerSegment, lastCtime);
                    int remaining = segment.Samples.Length - startIndex;
                    if (remaining <= 0) continue;

                    var window = new double[remaining];
                    Array.Copy(segment.Samples, startIndex, window, 0, remaining);
                    EnsureProcessor(selected.ChannelName);
                    _fftProcessors[selected.ChannelName].Reset();
                    _fftProcessors[selected.ChannelName].AddSamples(window, window.Length);
                }
            }
            finally { Monitor.Exit(_fftLock); }
            TriggerRender();
        }

        /// <summary>
        /// Each new pulse cuts a window from its index to the end of the snapshot for every channel
        /// and counts as one frame. Once _currentAverages frames are buffered, each channel's
        /// windows are averaged sample by sample. The average replaces the processor's contents,
        /// and the buffers restart.
        /// </summary>
        private void HandleSynchronizedAverage(Dictionary<string, SignalSegment> signals)
        {
            var triggerData = FindTriggerChannelData(signals);
            if (triggerData == null)
            {
                HandleFreeRun(signals);
                return;
            }

            var triggerSegment = triggerData.Value;
            var newPulses = GetNewKeyphaserPulses(triggerSegment);
            if (newPulses.Count == 0) return;

            // Takes the lock unconditionally, whereas free-run and keyphasor modes give up after
            // 30 ms.
            lock (_fftLock)
            {
                foreach (var ctime in newPulses)
                {
                    int startIndex = TimestampToSampleIndex(triggerSegment, ctime);

                    foreach (var selected in _selectedChannels)
                    {
                        if (!signals.TryGetValue(selected.ChannelName, out var segment)) continue;
                        if (segment.Samples == null || segment.Samples.Length == 0) continue;

                        int remaining = segment.Samples.Length - startIndex;
                        if (remaining <= 0) continue;

                        var window = new double[remaining];
                        Array.Copy(segment.Samples, startIndex, window, 0, remaining);

                        if (!_syncAvgBuffers.ContainsKey(selected.ChannelName))
                            _syncAvgBuffers[selected.ChannelName] = new List<double[]>();

                        _syncAvgBuffers[selected.ChannelName].Add(window);
                    }
                    // Counted once per pulse, even for channels that got no window from it.
                    _syncAvgFrameCount++;
                }

                // Frames can build up over several snapshots. A snapshot that pushes the count
                // past the target is averaged in full: with 5 averages, 3 buffered frames plus 4
                // new ones are all averaged together.
                if (_syncAvgFrameCount >= _currentAverages)
                {
                    foreach (var selected in _selectedChannels)
                    {
                        if (!_syncAvgBuffers.TryGetValue(selected.ChannelName, out var bufs)) continue;
                        if (bufs.Count == 0) continue;

                        // Averages over the shortest window: windows of 1000, 800 and 900 samples
                        // give an 800-sample average, where avg[i] is the mean of the three values
                        // at i.
                        int len = bufs.Min(f => f.Length);
                        var avg = new double[len];
                        foreach (var signalVals in bufs)
                            for (int i = 0; i < len; i++) avg[i] += signalVals[i];
                        for (int i = 0; i < len; i++) avg[i] /= bufs.Count;

                        EnsureProcessor(selected.ChannelName);
                        _fftProcessors[selected.ChannelName].Reset();
                        _fftProcessors[selected.ChannelName].AddSamples(avg, avg.Length);
                    }

                    _syncAvgBuffers.Clear();
                    _syncAvgFrameCount = 0;
                    TriggerRender();
                }
            }
        }

        /// <summary>
        /// Returns null when no trigger channel is chosen or the snapshot does not contain it;
        /// callers then fall back to free-run.
        /// </summary>
        private SignalSegment? FindTriggerChannelData(
            Dictionary<string, SignalSegment> signals)
        {
            if (string.IsNullOrEmpty(_currentSelectedTriggerChannel)) return null;
            return signals.TryGetValue(_currentSelectedTriggerChannel, out var segment) ? segment : null;
        }

        /// <summary>
        /// Rising crossings of the threshold on the trigger channel mark out cycles. The first
        /// crossing starts collecting. Each later crossing turns every buffer of at least 16
        /// samples into a fresh FFT input, restarts the buffers and schedules a render. While
        /// collecting, sample i of each channel is appended as the trigger is scanned.
        /// </summary>
        private void HandleZeroCrossing(Dictionary<string, SignalSegment> signals)
        {
            var triggerData = FindTriggerChannelData(signals);
            if (triggerData == null)
            {
                HandleFreeRun(signals);
                return;
            }

            var triggerSegment = triggerData.Value;
            double threshold = _currentZeroCrossingValue;

            lock (_fftLock)
            {
                for (int i = 0; i < triggerSegment.Samples.Length; i++)
                {
                    // Strictly greater than the threshold: with 1.0, the run 0.4, 1.0, 1.3 crosses
                    // at the 1.3 sample, because 1.0 itself is not above the threshold.
                    bool isPositive = triggerSegment.Samples[i] > threshold;

                    if (isPositive && !_lastTriggerSignalPositive)
                    {
                        if (!_zeroCrossingCollecting)
                        {
                            _zeroCrossingCollecting = true;
                            _zeroCrossingBuffers.Clear();
                            foreach (var sel in _selectedChannels)
                                _zeroCrossingBuffers[sel.ChannelName] = new List<double>();
                        }
                        else
                        {
                            foreach (var sel in _selectedChannels)
                            {
                                // A cycle shorter than 16 samples is discarded for that channel,
                                // and its processor keeps its previous data.
                                if (_zeroCrossingBuffers.TryGetValue(sel.ChannelName, out var buf) && buf.Count >= 16)
                                {
                                    var window = buf.ToArray();
                                    EnsureProcessor(sel.ChannelName);
                                    _fftProcessors[sel.ChannelName].Reset();
                                    _fftProcessors[sel.ChannelName].AddSamples(window, window.Length);
                                }
                            }
                            _zeroCrossingBuffers.Clear();
                            foreach (var sel in _selectedChannels)
                                _zeroCrossingBuffers[sel.ChannelName] = new List<double>();
                            TriggerRender();
                        }
                    }

                    // The sample at the crossing is appended after the flush, so it becomes the
                    // first sample of the next cycle.
                    if (_zeroCrossingCollecting)
                    {
                        foreach (var sel in _selectedChannels)
                        {
                            if (!signals.TryGetValue(sel.ChannelName, out var chSeg)) continue;
                            // A channel shorter than the trigger segment contributes nothing
                            // beyond its own length.
                            if (i >= chSeg.Samples.Length) continue;
                            if (_zeroCrossingBuffers.TryGetValue(sel.ChannelName, out var buf))
                                buf.Add(chSeg.Samples[i]);
                        }
                    }

                    _lastTriggerSignalPositive = isPositive;
                }
            }
        }

        /// <summary>
        /// Converts a pulse time in Unix seconds to local time. It returns the first sample whose
        /// timestamp is at or after that time, or the last index when every timestamp is earlier.
        /// </summary>
        private int TimestampToSampleIndex(SignalSegment segment, double ctimeTimestamp)
        {
            // Utilise directement les timestamps des échantillons
            if (segment.Timestamps != null && segment.Timestamps.Length > 0)
            {
                // Le ctimeTimestamp fourni est en secondes depuis l'epoch Unix
                var triggerDateTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(ctimeTimestamp);
                triggerDateTime = triggerDateTime.ToLocalTime();

                for (int i = 0; i < segment.Timestamps.Length; i++)
                {
                    if (segment.Timestamps[i] >= triggerDateTime)
                        return i;
                }
                return segment.Timestamps.Length - 1;
            }

            // Fallback si pas de timestamps (moins précis)
            double sampleDurationSec = 1.0 / segment.SampleRate;
            double ctimeAtStart = ChartDirector.Chart.CTime(segment.Timestamps[0]);
            int index = (int)((ctimeTimestamp - ctimeAtStart) / sampleDurationSec);
            return Math.Max(0, Math.Min(index, segment.Samples.Length - 1));
        }

        /// <summary>
        /// The detector keeps every peak it has seen, so the new peaks are the ones past the
        /// previous count: 12 peaks now after 9 before returns the last 3 timestamps. A detector is
        /// created here if none exists.
        /// </summary>
        private List<double> GetNewKeyphaserPulses(SignalSegment keyphasorSegment)
        {
            if (_keyphaserDetector == null)
            {
                _keyphaserDetector = new PeakDetector(0.5, 0.3, "?")
                {
                    ExpectedAmplitude = 1.0,
                    LockoutRatio = 0.3,
                    PeakHeightRatio = 0.5,
                    MedianFilterSize = 5,
                    MaxRPMChangeRate = 0.3
                };
            }

            _keyphaserDetector.ProcessSegment(keyphasorSegment);
            var allPulses = _keyphaserDetector.GetAllPeakTimestamps();
            // If the detector's total ever drops, the stored count still follows it and an empty
            // list is returned.
            int newCount = allPulses.Count - _lastProcessedPeakCount;
            _lastProcessedPeakCount = allPulses.Count;
            if (newCount <= 0) return new List<double>();
            return allPulses.GetRange(allPulses.Count - newCount, newCount);
        }

        /// <summary>
        /// Creates a processor on demand with the current parameters, for channels that are fed
        /// before UpdateSelectedChannels has added one. Every caller holds _fftLock.
        /// </summary>
        private void EnsureProcessor(string channelName)
        {
            if (!_fftProcessors.ContainsKey(channelName))
            {
                var proc = new FFTProcessor(_currentFftSize, _sampleRate);
                proc.SetParameters(_currentFftSize, _currentWindowType, _currentOverlap, _currentAverages);
                _fftProcessors[channelName] = proc;
            }
        }

        /// <summary>
        /// Starts the 50 ms timer only when no render is pending. The delay therefore runs from the
        /// first request in a burst instead of being pushed back by each later one.
        /// </summary>
        private void TriggerRender()
        {
            if (!_pendingRender)
            {
                _pendingRender = true;
                _renderThrottleTimer.Stop();
                _renderThrottleTimer.Start();
            }
        }

        #endregion

        #region FFT computation + chart rendering

        /// <summary>
        /// Runs on a thread-pool task. It clears the pending flag first so new data can schedule
        /// the next pass, and returns null while paused. Under the lock, it computes each selected
        /// channel's spectrum and post-processes it into _lastResults; a channel whose processor
        /// returns null keeps its previous result.
        /// </summary>
        private FFTRenderRequest ComputeFFTResults()
        {
            _pendingRender = false;

            if (IsPaused)
                return null;

            lock (_fftLock)
            {
                foreach (var selected in _selectedChannels.ToList())
                {
                    if (!_fftProcessors.TryGetValue(selected.ChannelName, out var proc))
                        continue;

                    try
                    {
                        var result = proc.ComputeFFT();
                        if (result == null) continue;

                        result.ChannelName = selected.ChannelName;

                        // Phase mode copies the linear magnitudes unchanged. The other modes apply
                        // the channel operation, then the amplitude mode, then the Y scale, in
                        // that order.
                        if (_currentDiagramMode == FFTChartSettingsViewModel.DiagramType.Phase)
                        {
                            result.Magnitudes = result.MagnitudesLinear != null
                                ? result.MagnitudesLinear.ToArray()
                                : Array.Empty<double>();
                        }
                        else
                        {
                            var amplitudeAdjusted = ApplyAmplitudeMode(
                                ApplyOperationInFrequency(result.MagnitudesLinear, result.Frequencies, selected.OperationType));
                            result.Magnitudes = ApplyYScale(amplitudeAdjusted);
                        }

                        // Frequency zoom trims the stored arrays themselves, and later redraws
                        // reuse the trimmed result.
                        if (_currentIsZoomActive && _currentZoomMin < _currentZoomMax)
                            ApplyFrequencyZoom(result);

                        _lastResults[selected.ChannelName] = result;
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("FFTChartViewModel", ex, $"ComputeFFT {selected.ChannelName}");
                    }
                }
            }

            // Results from earlier passes count too, so a pass in which no processor produced a
            // spectrum still redraws the previous ones.
            if (_lastResults.Count == 0)
                return null;

            return CreateRenderRequest();
        }

        /// <summary>
        /// Converts linear amplitudes: RMS divides by √2 (1.0 → 0.7071), Peak copies, and
        /// Peak-to-Peak doubles (1.0 → 2.0). A new array is returned, except that null or empty
        /// input is passed through as is.
        /// </summary>
        private double[] ApplyAmplitudeMode(double[] linear)
        {
            if (linear == null || linear.Length == 0) return linear;

            switch (_currentAmplitudeMode)
            {
                case FFTChartSettingsViewModel.AmplitudeType.Rms:
                    return linear.Select(m => m / Math.Sqrt(2.0)).ToArray();
                case FFTChartSettingsViewModel.AmplitudeType.Peak:
                    return linear.ToArray();
                case FFTChartSettingsViewModel.AmplitudeType.PeakToPeak:
                    return linear.Select(m => 2.0 * m).ToArray();
                default:
                    return linear.ToArray();
            }
        }

        /// <summary>
        /// Applies the channel's integration or derivative in the frequency domain by scaling each
        /// bin by (2πf)^n; the DC bin is set to zero for these operations.
        /// </summary>
        private double[] ApplyOperationInFrequency(double[] linear, double[] freqs, string operation)
        {
            // A 10 Hz bin has ω ≈ 62.83, so a magnitude of 1 becomes about 0.0159 for Integration,
            // 62.83 for dt and 3948 for dt². An empty or unknown operation returns the input array
            // itself, and bins without a matching frequency become 0.
            if (linear == null || freqs == null) return linear;
            int power = operation == "Integration" ? -1 : operation == "dt" ? 1 : operation == "dt²" ? 2 : 0;
            if (power == 0) return linear;

            var output = new double[linear.Length];
            for (int i = 0; i < linear.Length; i++)
            {
                double w = i < freqs.Length ? 2.0 * Math.PI * freqs[i] : 0.0;
                output[i] = w > 0 ? linear[i] * Math.Pow(w, power) : 0.0;
            }
            return output;
        }

        private double[] ApplyYScale(double[] amplitudes)
        {
            // dB is 20·log10 of the amplitude, floored at 1e-12 so zero or negative values give
            // -240 dB instead of -∞ or NaN; 0.1 gives -20 dB. The linear branch returns a copy.
            if (amplitudes == null || amplitudes.Length == 0) return amplitudes;

            if (_currentUseDBScale)
            {
                return amplitudes.Select(m =>
                {
                    double safe = Math.Max(m, 1e-12);
                    return 20.0 * Math.Log10(safe);
                }).ToArray();
            }

            return amplitudes.ToArray();
        }

        /// <summary>
        /// Applique le zoom de fréquence en découpant les données
        /// </summary>
        private void ApplyFrequencyZoom(FFTResult result)
        {
            // Frequencies and magnitudes must have the same length; otherwise the result is left
            // untouched.
            if (result.Frequencies == null || result.Magnitudes == null) return;
            if (result.Frequencies.Length != result.Magnitudes.Length) return;

            var freqs = result.Frequencies;
            var mags = result.Magnitudes;

            // With 5 Hz bins and a 12–31 Hz zoom, the first bin ≥ 12 is 15 Hz (index 3) and the
            // last bin ≤ 31 is 30 Hz (index 6), so 4 bins are kept. If no bin reaches the lower
            // bound, the start stays at index 0.
            int startIndex = 0;
            int endIndex = freqs.Length - 1;

            // Trouver les indices correspondants
            for (int i = 0; i < freqs.Length; i++)
            {
                if (freqs[i] >= _currentZoomMin)
                {
                    startIndex = i;
                    break;
                }
            }

            for (int i = freqs.Length - 1; i >= 0; i--)
            {
                if (freqs[i] <= _currentZoomMax)
                {
                    endIndex = i;
                    break;
                }
            }

            // A range of a single bin, or an inverted one, leaves the full spectrum in place.
            if (startIndex >= endIndex) return;

            // Extraire la plage
            int length = endIndex - startIndex + 1;
            var zoomedFreqs = new double[length];
            var zoomedMags = new double[length];

            Array.Copy(freqs, startIndex, zoomedFreqs, 0, length);
            Array.Copy(mags, startIndex, zoomedMags, 0, length);

            result.Frequencies = zoomedFreqs;
            result.Magnitudes = zoomedMags;
        }

        /// <summary>
        /// Runs on the UI thread from the timer's dispatcher post. A missing or empty request draws
        /// a blank chart. After a real render, successful or not, the legend's last values are
        /// refreshed.
        /// </summary>
        private void RenderFFTChart(FFTRenderRequest request)
        {
            if (_renderer == null || !_isRendererInitialized)
                return;

            try
            {
                if (request == null || request.Series == null || request.Series.Count == 0)
                {
                    _renderer.Render(BuildEmptyRequest());
                    return;
                }

                var renderResult = _renderer.Render(request);
                if (!renderResult.Success)
                {
                    DebugHelper.Log(DebugLevel.Error, "FFTChartViewModel",
                        $"❌ Rendu échoué: {renderResult.ErrorMessage}", "RenderFFTChart");
                }

                // Mettre à jour la légende avec les dernières valeurs
                UpdateLegendLastValues();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("FFTChartViewModel", ex, "RenderFFTChart");
            }
        }

        /// <summary>
        /// Redraws from stored results only. When no series is visible, the empty request is drawn,
        /// so the chart is blanked instead of keeping stale curves.
        /// </summary>
        protected override void UpdateChart()
        {
            if (_renderer == null || !_isRendererInitialized)
                return;

            try
            {
                var request = CreateRenderRequest();
                _renderer.Render(request ?? BuildEmptyRequest());
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("FFTChartViewModel", ex, "UpdateChart");
            }
        }

        /// <summary>
        /// Blank chart spanning the full 0 – Nyquist range with the current theme. Its Y-axis title
        /// is a plain "Amplitude" rather than the mode-dependent label.
        /// </summary>
        private FFTRenderRequest BuildEmptyRequest()
        {
            var req = new FFTRenderRequest
            {
                Title = Title,
                XAxisTitle = "Frequency (Hz)",
                YAxisTitle = "Amplitude",
                Series = new List<FFTSeriesData>(),
                ViewportStart = 0,
                ViewportEnd = _fullRangeEndFreq,
                FullRangeStart = 0,
                FullRangeEnd = _fullRangeEndFreq,
                ShowGrid = true
            };
            req.ApplyTheme(_currentTheme);
            return req;
        }

        /// <summary>
        /// The visible band is the viewport intersected with the settings zoom: a 0–1000 Hz
        /// viewport and a 100–400 Hz zoom give 100–400 Hz. Channels hidden in the legend, without a
        /// result, or with empty arrays are left out, and null is returned if none remain.
        /// </summary>
        private FFTRenderRequest CreateRenderRequest()
        {
            var series = new List<FFTSeriesData>();

            double effectiveStartFreq = _viewportStartFreq;
            double effectiveEndFreq = _viewportEndFreq;

            if (_currentIsZoomActive && _currentZoomMin < _currentZoomMax)
            {
                effectiveStartFreq = Math.Max(effectiveStartFreq, _currentZoomMin);
                effectiveEndFreq = Math.Min(effectiveEndFreq, _currentZoomMax);
            }

            lock (_fftLock)
            {
                var selectedChannels = _selectedChannels.ToList();
                foreach (var channel in selectedChannels)
                {
                    // Vérifier si la légende est visible
                    var legendItem = LegendItems.FirstOrDefault(li => li.ChannelName == channel.ChannelName);
                    // A channel with no legend item yet is treated as visible.
                    bool isVisible = legendItem?.IsVisible ?? true;
                    if (!isVisible)
                        continue;

                    // Récupérer les derniers résultats
                    if (!_lastResults.TryGetValue(channel.ChannelName, out var result))
                        continue;

                    if (result.Frequencies == null || result.Magnitudes == null ||
                        result.Frequencies.Length == 0 || result.Magnitudes.Length == 0)
                        continue;

                    // Créer la série
                    series.Add(new FFTSeriesData
                    {
                        ChannelName = result.ChannelName,
                        Frequencies = result.Frequencies,
                        Magnitudes = result.Magnitudes,
                        Color = channel.Color,
                        YAxis = channel.YAxis,
                        LineWidth = 2
                    });
                }
            }

            if (series.Count == 0)
                return null;
            // Construire le titre de l'axe Y selon le mode d'amplitude
            string yAxisTitle = BuildYAxisLabel();
            // Cursor colors come from the theme manager's current theme, while the request's
            // general styling uses _currentTheme.
            var currentTheme = ThemeManager.Instance.CurrentChartTheme;

            var request = new FFTRenderRequest
            {
                Title = Title,
                XAxisTitle = "Frequency (Hz)",
                YAxisTitle = yAxisTitle,
                Series = series,
                ViewportStart = effectiveStartFreq,
                ViewportEnd = effectiveEndFreq,
                FullRangeStart = 0,
                FullRangeEnd = _fullRangeEndFreq,
                AutoScaleY = true,
                ShowGrid = true,
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled,
                Cursor1Color = currentTheme.Cursor1Color,
                Cursor2Color = currentTheme.Cursor2Color
            };
            request.Cursor1Value = Cursor1?.XPosition;
            request.Cursor2Value = Cursor2?.XPosition;
            request.ApplyTheme(_currentTheme);
            return request;
        }

        private string BuildYAxisLabel()
        {
            // RMS with the dB scale gives "Amplitude dB (RMS)"; Phase mode ignores both settings.
            if (_currentDiagramMode == FFTChartSettingsViewModel.DiagramType.Phase)
                return "Phase (°)";

            string ampSuffix = _currentAmplitudeMode switch
            {
                FFTChartSettingsViewModel.AmplitudeType.Rms => "RMS",
                FFTChartSettingsViewModel.AmplitudeType.Peak => "Peak",
                FFTChartSettingsViewModel.AmplitudeType.PeakToPeak => "P-P",
                _ => ""
            };

            return _currentUseDBScale ? $"Amplitude dB ({ampSuffix})" : $"Amplitude ({ampSuffix})";
        }


        #endregion

        #region Scrollbar

        /// <summary>
        /// Maps the viewport onto a 0–1 scrollbar. With Nyquist at 5000 Hz and a 1000–2000 Hz view,
        /// ViewportSize and LargeChange are 0.2, Value is 0.2, Maximum is 0.8 and SmallChange is
        /// 0.02. The bar is disabled once the view covers 99 % or more of the range.
        /// </summary>
        private void UpdateScrollbarFromViewport()
        {
            if (_scrollBar == null)
                return;

            _isUpdatingScrollbar = true;
            try
            {
                double totalRange = _fullRangeEndFreq;
                double viewportRange = ViewportEndFreq - ViewportStartFreq;

                double viewportRatio = viewportRange / totalRange;
                double startRatio = ViewportStartFreq / totalRange;

                _scrollBar.Minimum = 0;
                _scrollBar.Maximum = Math.Max(0, 1.0 - viewportRatio);
                _scrollBar.Value = startRatio;
                _scrollBar.LargeChange = viewportRatio;
                _scrollBar.ViewportSize = viewportRatio;
                _scrollBar.SmallChange = viewportRatio * 0.1;
                _scrollBar.IsEnabled = viewportRatio < 0.99;
            }
            finally
            {
                _isUpdatingScrollbar = false;
            }
        }

        /// <summary>
        /// Keeps the viewport width and moves its start. A 1000 Hz window of 5000 Hz has ratio 0.2,
        /// so a value of 0.9 is clamped to 0.8, giving 4000–5000 Hz. Setting the properties does
        /// not redraw, so an explicit redraw follows when results exist.
        /// </summary>
        private void OnScrollbarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingScrollbar) return;

            double totalRange = _fullRangeEndFreq;
            double viewportRange = ViewportEndFreq - ViewportStartFreq;

            double newStartRatio = Math.Max(0, Math.Min(e.NewValue, 1.0 - (viewportRange / totalRange)));
            ViewportStartFreq = newStartRatio * totalRange;
            ViewportEndFreq = ViewportStartFreq + (viewportRange / totalRange) * totalRange;

            if (_isRendererInitialized && _lastResults.Count > 0)
                UpdateChart();

            // Resyncs the bar so it shows the clamped position actually applied.
            UpdateScrollbarFromViewport();
        }

        #endregion

        #region Viewport methods (presets + popup)

        private bool CanApplyViewport(object parameter)
        {
            // Accepts a comma or a dot as decimal separator, so "12,5" parses as 12.5. Only
            // positive values enable Apply.
            if (string.IsNullOrWhiteSpace(ViewportEditValue))
                return false;

            return double.TryParse(ViewportEditValue.Replace(',', '.'),
                   NumberStyles.Float, CultureInfo.InvariantCulture, out double range) && range > 0;
        }

        private void ExecuteApplyViewport(object parameter)
        {
            try
            {
                if (!double.TryParse(ViewportEditValue.Replace(',', '.'),
                    NumberStyles.Float, CultureInfo.InvariantCulture, out double newRange))
                    return;

                // The entered value is the new end frequency, clamped to at least start + 1 Hz and
                // at most Nyquist. With a start of 300, entering 100 gives 301; with Nyquist at
                // 5000, entering 20000 gives 5000.
                newRange = Math.Max(ViewportStartFreq + 1, Math.Min(newRange, _fullRangeEndFreq));
                ViewportEndFreq = newRange;

                IsViewportPopupOpen = false;
                UpdateScrollbarFromViewport();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("FFTChartViewModel", ex, "Erreur ApplyViewport");
            }
        }
        private void ExecuteCancelViewport(object parameter)
        {
            IsViewportPopupOpen = false;
        }

        private void ExecuteSetViewportPreset(object parameter)
        {
            // Accepts a number, a numeric string, or a ViewportPreset whose ValueSeconds carries
            // Hz here. The value is rounded to a whole number before being applied, so 1234.6
            // becomes 1235. Zero, negative or unrecognised parameters do nothing.
            double presetValue = 0;

            if (parameter is double doubleValue)
            {

                presetValue = doubleValue;
            }
            else if (parameter is string stringValue &&
                     double.TryParse(stringValue.Replace(',', '.'),
                     NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed))
            {

                presetValue = parsed;
            }
            else if (parameter is ViewportPreset preset)
            {
                presetValue = preset.ValueSeconds;
            }

            if (presetValue > 0)
            {
                ViewportEditValue = presetValue.ToString("F0");
                ExecuteApplyViewport(null);
            }
        }

        private void ExecuteSetUnitMinutes(object parameter)
        {
            // FFT utilise Hz, pas d'unité à changer
        }

        private void ExecuteSetUnitHours(object parameter)
        {
            // FFT utilise Hz, pas d'unité à changer
        }

        private void OnXAxisDoubleClicked(object sender, AxisDoubleClickEventArgs e)
        {
            // Opens the end-frequency popup, prefilled with the current end and offset 100 to the
            // left of and 10 below the click.
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                ViewportEditValue = ViewportEndFreq.ToString("F0");
                ViewportPopupX = e.ClickX - 100;
                ViewportPopupY = e.ClickY + 10;
                IsViewportPopupOpen = true;
            });
        }

        private void OnYAxisDoubleClicked(object sender, AxisDoubleClickEventArgs e)
        {
        }

        private ObservableCollection<ViewportPreset> CreateDefaultFrequencyPresets()
        {
            // Presets set only the end frequency. Any preset above Nyquist, such as 10 kHz at a
            // 10000 Hz sample rate, is clamped to Nyquist when applied. "Full" is fixed at
            // construction time.
            return new ObservableCollection<ViewportPreset>
            {
                new() { Label = "Full", ValueSeconds = _fullRangeEndFreq },
                new() { Label = "0-100 Hz", ValueSeconds = 100 },
                new() { Label = "0-200 Hz", ValueSeconds = 200 },
                new() { Label = "0-500 Hz", ValueSeconds = 500 },
                new() { Label = "0-1 kHz", ValueSeconds = 1000 },
                new() { Label = "0-2 kHz", ValueSeconds = 2000 },
                new() { Label = "0-5 kHz", ValueSeconds = 5000 },
                new() { Label = "0-10 kHz", ValueSeconds = 10000 }
            };
        }

        private void OnRendererMouseClicked(object sender, ChartMouseEventArgs e)
        {
            // Clicks outside the plot area move no cursor. With only cursor 1 on, the click moves
            // cursor 1; whenever cursor 2 is on, the click moves cursor 2. Every plot-area click
            // is followed by a redraw.
            if (!e.IsInPlotArea)
                return;

            if (IsCursor1Enabled && !IsCursor2Enabled)
            {
                UpdateCursorPosition(1, e.DataX);
            }
            else if (IsCursor2Enabled)
            {
                UpdateCursorPosition(2, e.DataX);
            }
            UpdateChart();
        }

        private void OnRendererMouseDoubleClicked(object sender, ChartMouseEventArgs e)
        {
            // Resets both the frequency properties and the ChartDirector viewer's viewport to the
            // full range.
            ViewportStartFreq = 0;
            ViewportEndFreq = _fullRangeEndFreq;

            if (_chartViewer != null)
            {
                _chartViewer.ViewPortLeft = 0;
                _chartViewer.ViewPortWidth = 1;
                _chartViewer.updateViewPort(true, false);
            }
        }


        #endregion

        protected override void OnBeforeResume()
        {
            // Before resuming, trigger state is reset, every processor is reset and stored spectra
            // are discarded, so the first spectra after a pause hold no pre-pause samples.
            base.OnBeforeResume();
            ResetTriggerState();
            lock (_fftLock)
            {
                foreach (var proc in _fftProcessors.Values)
                    proc.Reset();
                _lastResults.Clear();
            }
        }
        #region Dispose

        public override void Dispose()
        {
            // Detaches every event handler before anything is released. It then disposes the
            // renderer, stops and disposes the timer, and disposes the processors under the lock,
            // finishing with the base class.
            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "🗑️ Dispose démarré");

            // Étape 1 : UNSUBSCRIBE

            if (_renderer is DataAcquisition.Services.Charts.ChartDirector.FFTChartDirectorRenderer fftRenderer)
            {
                fftRenderer.ViewportChanged -= OnRendererViewportChanged;
                fftRenderer.CursorDeltasChanged -= OnFFTCursorDeltasChanged;
            }
            // LegendItems
            foreach (var legendItem in LegendItems)
                legendItem.PropertyChanged -= OnLegendItemPropertyChanged;
            LegendItems.Clear();

            // Settings → DataGridItems
            var settings = SettingsViewModel;
            if (settings != null)
            {
                settings.DataGridItems.CollectionChanged -= OnDataGridItemsChanged;

                // Désabonner les PropertyChanged des éléments de configuration
                foreach (var item in settings.DataGridItems)
                {
                    item.PropertyChanged -= OnSettingsItemChanged;
                }
            }

            if (_signalBroadcaster != null)
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;

            // Renderer
            if (_renderer != null)
            {
                _renderer.MouseClicked -= OnRendererMouseClicked;
                _renderer.MouseDoubleClicked -= OnRendererMouseDoubleClicked;
                _renderer.XAxisDoubleClicked -= OnXAxisDoubleClicked;
                _renderer.YAxisDoubleClicked -= OnYAxisDoubleClicked;
                _renderer.Dispose();
                _renderer = null;
                // The base Renderer property is cleared too, since it refers to the same renderer
                // object.
                Renderer = null;
            }

            // Timers
            _renderThrottleTimer?.Stop();
            // A timer callback already running can still finish, but its dispatcher post checks
            // IsDisposed before drawing.
            _renderThrottleTimer?.Dispose();

            // Scrollbar
            if (_scrollBar != null)
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;

            // FFT Processors
            lock (_fftLock)
            {
                foreach (var proc in _fftProcessors.Values)
                    proc.Dispose();
                _fftProcessors.Clear();
                _lastResults.Clear();
                _syncAvgBuffers.Clear();
                _zeroCrossingBuffers.Clear();
            }

            _selectedChannels.Clear();

            DebugHelper.Log(DebugLevel.Info, "FFTChartViewModel", "✅ Dispose terminé");
            base.Dispose();
        }

        private void OnDataGridItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Ne fait rien : handler utilisé uniquement pour le nettoyage dans Dispose()
        }
        #endregion
    }
}
