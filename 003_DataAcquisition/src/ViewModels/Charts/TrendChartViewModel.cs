/*
 * Drives a live trend chart that plots, over wall-clock time, one chosen statistic per configured
 * channel, computed from acquired signal snapshots. Snapshots arrive through the SignalBroadcaster
 * event and pass through a StatisticsProcessor. The newest ChannelStatistics per channel wait in a
 * concurrent buffer until a two-second timer moves them into per-series history buffers and queues
 * a ChartDirector redraw on the dispatcher. Channel lists come from the unified cache's chart
 * settings for the current task, and are rebuilt on task, settings, filter or virtual-channel
 * changes. Nothing is drawn until InitializeRenderer has been given the view's chart control.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using DataAcquisition.Constants;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Charts;
using DataAcquisition.Services.Charts.ChartDirector;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Export;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.Processing;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Themes;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Charts.Settings;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Statistics;
using ChartDirector;
using Microsoft.Win32;

namespace DataAcquisition.ViewModels.Charts
{
    public class TrendChartViewModel : BaseChartViewModel, ISuspendable
    {
        private const int DEBOUNCE_MS = 200;
        /// <summary>
        /// Capacity of each per-series buffer. At one point every 2 s this holds 24 h, the largest
        /// history a viewport selection allows, so the time trim usually applies before the count
        /// limit.
        /// </summary>
        private const int MAX_HISTORY_POINTS = (int)(DEFAULT_MAX_HISTORY_SECONDS * 24 / 2);
        /// <summary>
        /// Default visible window of five minutes. Used when no viewport configuration exists, when
        /// the task changes or settings are fully reloaded, and by the zoom reset.
        /// </summary>
        private const double DEFAULT_VIEWPORT_SECONDS = 300;
        /// <summary>
        /// Default retained history of one hour. The same value also serves as the number of
        /// seconds in an hour: in the duration text, the 'h' input unit, ParseDuration and the 24 h
        /// clamp (3600 × 24 = 86400). It is also the base of MAX_HISTORY_POINTS (3600 × 24 / 2 =
        /// 43200).
        /// </summary>
        private const double DEFAULT_MAX_HISTORY_SECONDS = 3600;

        private readonly IDataAcquisitionService _dataService;
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IChannelCacheService _channelCache;
        private readonly IDialogService _dialogService;
        private readonly IPauseManagerService _pauseManagerService;
        /// <summary>
        /// Source of signal snapshots. Suspend and Dispose remove the SignalSnapshotReady
        /// subscription, and Resume adds it back.
        /// </summary>
        private readonly SignalBroadcaster _signalBroadcaster;
        private readonly VirtualSignalCalculator _virtualCalculator;
        /// <summary>
        /// Turns each snapshot into per-channel statistics. It is built once in the constructor and
        /// reconfigured from chart settings whenever channels or filters are reloaded.
        /// </summary>
        private readonly StatisticsProcessor _statisticsProcessor;

        /// <summary>
        /// Theme last passed to ApplyChartTheme and forwarded to the renderer. Render requests read
        /// their colours from ThemeManager's current theme, not from this field.
        /// </summary>
        private DataAcquisition.Services.Themes.ChartTheme _currentTheme = DataAcquisition.Services.Themes.ThemeManager.Instance.CurrentChartTheme;
        private TrendChartDirectorRenderer _trendRenderer;
        /// <summary>
        /// Set once InitializeRenderer succeeds and cleared by Dispose. Every rendering, zoom,
        /// command-availability and export path checks it together with a non-null renderer.
        /// </summary>
        private bool _isRendererInitialized;
        /// <summary>
        /// The ChartDirector WPF viewer handed to InitializeRenderer, if the container was one. Its
        /// ViewPortLeft and ViewPortWidth fractions define the time window whenever auto-scroll is
        /// off.
        /// </summary>
        private WPFChartViewer _chartViewer;
        private ScrollBar _scrollBar;
        private bool _isUpdatingScrollbar;
        /// <summary>
        /// Holds the visible window length, the history length kept in memory and whether the view
        /// follows the newest data. It is created in the constructor, so most methods below use it
        /// without a null check.
        /// </summary>
        private ViewportConfiguration _viewportConfig;
        /// <summary>
        /// Unit in which the viewport popup edits its value. "h" means hours; any other value is
        /// treated as minutes.
        /// </summary>
        private string _viewportInputUnit = "min";
        private bool _isViewportPopupOpen;
        private string _viewportEditValue;
        private double _viewportPopupX;
        private double _viewportPopupY;
        private ObservableCollection<ViewportPreset> _viewportPresets;
        public override string ViewportInputUnit
        {
            get => _viewportInputUnit;
            set => SetProperty(ref _viewportInputUnit, value);
        }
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
        /// <summary>
        /// Falls back to the five-minute default only while no configuration exists.
        /// </summary>
        public double CurrentViewportDuration => _viewportConfig?.ViewportDurationSeconds ?? DEFAULT_VIEWPORT_SECONDS;
        public override string ViewportUnit => "secondes (ou XXmin, XXh)";
        /// <summary>
        /// Settings view model attached through SetChartSettings. Only its filter-related property
        /// changes are observed, and the subscription is released on replacement and in Dispose.
        /// </summary>
        private BaseChartSettingsViewModel _chartSettings;
        private bool _isLoading;
        private string _currentTask;
        private bool _isUpdatingFromSettings;  // ✅ Anti-feedback

        /// <summary>
        /// Timer that calls FlushStatsToUI on a thread-pool thread. It is created stopped and
        /// started with a 2000 ms period by OnAcquisitionStarted and Resume. Task changes, full
        /// settings reloads, OnAcquisitionStopped and Suspend stop it.
        /// </summary>
        private readonly Timer _updateTimer;
        private bool _updatePending = false;
        /// <summary>
        /// Render count and cumulative render time. UpdateChart uses them for the average it logs
        /// on every hundredth successful render.
        /// </summary>
        private long _totalUpdates;
        private long _totalTimeMs;

        /// <summary>
        /// Working list of series configurations: one per raw channel plus one per filtered
        /// variant. It is guarded by _dataLock on the rebuild and snapshot paths, and copied into
        /// the bindable ChannelConfigs during a full rebuild.
        /// </summary>
        private readonly List<TrendChannelConfig> _channelConfigs = new List<TrendChannelConfig>();
        /// <summary>
        /// History buffers keyed by GetSeriesKey, that is "{ChannelName}_{statistic}". A filtered
        /// config's ChannelName carries the " (filtered)" suffix, so its series never share a key
        /// with the raw channel's.
        /// </summary>
        private readonly Dictionary<string, TrendSeriesBuffer> _trendData = new Dictionary<string, TrendSeriesBuffer>();
        /// <summary>
        /// Guards _trendData and the reads of _channelConfigs made from the timer and snapshot
        /// threads. It is a Monitor lock, so the same thread can take it again without blocking, as
        /// when InitializeChannelTrendData runs inside a full rebuild.
        /// </summary>
        private readonly object _dataLock = new object();
        private DateTime _acquisitionStartTime = DateTime.MinValue;
        /// <summary>
        /// Latest statistics per config ChannelName since the last flush. Each snapshot overwrites
        /// the previous entry, so a flush adds at most one point per channel and statistic, however
        /// many snapshots arrived in the two seconds.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChannelStatistics> _statsBuffer = new();
        private readonly object _updateLock = new object();

        private ObservableCollection<LegendItemViewModel> _legendItems;
        /// <summary>
        /// Progress window shown during an Excel export. ShowProgressDialog sets it and
        /// CloseProgressDialog clears it.
        /// </summary>
        private Window _progressWindow;
        /// <summary>
        /// Reused by UpdateChart to time each render.
        /// </summary>
        private readonly Stopwatch _updateStopwatch = new Stopwatch();

        /// <summary>
        /// Created on first access. CreateLegendItems rebuilds it wholesale and first detaches the
        /// old items' event handlers.
        /// </summary>
        public ObservableCollection<LegendItemViewModel> LegendItems => _legendItems ??= new ObservableCollection<LegendItemViewModel>();

        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public string CurrentTask { get => _currentTask; private set => SetProperty(ref _currentTask, value); }

        /// <summary>
        /// Window presets from 5 minutes to 24 hours, in seconds. ExecuteSetViewportPreset accepts
        /// these HistoryPreset objects as its parameter.
        /// </summary>
        public ObservableCollection<HistoryPreset> ViewportPresets { get; } = new ObservableCollection<HistoryPreset>
        {
            new HistoryPreset { Label = "5 min", Seconds = 300 },
            new HistoryPreset { Label = "30 min", Seconds = 1800 },
            new HistoryPreset { Label = "1 h", Seconds = 3600 },
            new HistoryPreset { Label = "2 h", Seconds = 7200 },
            new HistoryPreset { Label = "4 h", Seconds = 14400 },
            new HistoryPreset { Label = "10 h", Seconds = 36000 },
            new HistoryPreset { Label = "24 h", Seconds = 86400 }
        };

        /// <summary>
        /// The setter raises a change notification. The methods below mostly change the existing
        /// instance in place and raise the dependent property notifications themselves.
        /// </summary>
        public ViewportConfiguration ViewportConfig { get => _viewportConfig; protected set => SetProperty(ref _viewportConfig, value); }

        /// <summary>
        /// Picks the largest unit the duration reaches: 5400 s gives "1.5 h", 600 s gives "10 min"
        /// and 45 s gives "45 s". The chart title embeds this text, so UpdateTitle has to run after
        /// any duration change.
        /// </summary>
        public string ViewportDurationText
        {
            get
            {
                if (_viewportConfig == null) return "N/A";
                double seconds = _viewportConfig.ViewportDurationSeconds;
                if (seconds >= DEFAULT_MAX_HISTORY_SECONDS) return $"{seconds / DEFAULT_MAX_HISTORY_SECONDS:F1} h";
                if (seconds >= 60) return $"{seconds / 60:F0} min";
                return $"{seconds:F0} s";
            }
        }

        /// <summary>
        /// Uses the same one-hour and one-minute thresholds as ViewportDurationText. It only labels
        /// the axis; the timestamps sent to the renderer are not rescaled.
        /// </summary>
        public string XAxisTitle
        {
            get
            {
                if (_viewportConfig == null) return "Time (s)";
                double seconds = _viewportConfig.ViewportDurationSeconds;
                if (seconds >= DEFAULT_MAX_HISTORY_SECONDS) return "Time (h)";
                if (seconds >= 60) return "Time (min)";
                return "Time (s)";
            }
        }

        /// <summary>
        /// Bindable copy of _channelConfigs. It is refilled only on a full rebuild; the fast reload
        /// path updates the shared config objects in place.
        /// </summary>
        public ObservableCollection<TrendChannelConfig> ChannelConfigs { get; } = new ObservableCollection<TrendChannelConfig>();
        /// <summary>
        /// One entry per statistic type, all selected by default. Toggling IsSelected rebuilds the
        /// legend and redraws. The series plotted for each channel is chosen by that channel's
        /// FunctionType.
        /// </summary>
        public ObservableCollection<StatisticSelection> SelectedStatistics { get; } = new ObservableCollection<StatisticSelection>();

        public bool IsRendererReady => _isRendererInitialized && _trendRenderer != null;
        /// <summary>
        /// Counts visible series configurations, so a filtered variant counts separately from its
        /// raw channel.
        /// </summary>
        public int ActiveChannelCount => _channelConfigs.Count(c => c.IsVisible);
        /// <summary>
        /// Sums every buffer, including the statistics that are stored but not plotted. Each
        /// channel holds up to nine buffers, and all of them count, not only the displayed one.
        /// </summary>
        public int TotalHistoryPoints { get { lock (_dataLock) return _trendData.Values.Sum(s => s.Count); } }

        /// <summary>
        /// The nine statistic series kept per channel. InitializeChannelTrendData creates buffers
        /// in this order, and InitializeDefaultStatistics builds its selections in this order.
        /// </summary>
        public static readonly string[] StatisticTypes = { "Mean", "RMS", "P-P", "Min", "Max", "1X", "Φ1X", "2X", "Φ2X" };

        /// <summary>
        /// Colour for each statistic in the SelectedStatistics entries. A type missing from this
        /// table gets gray.
        /// </summary>
        private static readonly Dictionary<string, Color> DefaultStatColors = new Dictionary<string, Color>
        {
            { "Mean", Color.FromRgb(0, 120, 215) },
            { "RMS", Color.FromRgb(0, 180, 80) },
            { "P-P", Color.FromRgb(255, 140, 0) },
            { "Min", Color.FromRgb(148, 0, 211) },
            { "Max", Color.FromRgb(220, 60, 60) },
            { "1X", Color.FromRgb(0, 150, 136) },
            { "Φ1X", Color.FromRgb(121, 134, 134) },
            { "2X", Color.FromRgb(233, 30, 99) },
            { "Φ2X", Color.FromRgb(158, 100, 120) }
        };

        /// <summary>
        /// Palette cycled by colorIndex in LoadChannelsFromSettings. With seven colours, the eighth
        /// series reuses the first, and filtered variants also take a slot.
        /// </summary>
        private static readonly Color[] DefaultChannelColors = new Color[]
        {
            Color.FromRgb(0, 100, 200),
            Color.FromRgb(220, 60, 60),
            Color.FromRgb(60, 180, 60),
            Color.FromRgb(255, 140, 0),
            Color.FromRgb(148, 0, 211),
            Color.FromRgb(0, 206, 209),
            Color.FromRgb(255, 20, 147)
        };

        // Cache global pour éviter de reparser les couleurs à chaque fois
        private static readonly ConcurrentDictionary<string, Color> _colorCache = new ConcurrentDictionary<string, Color>();

        /// <summary>
        /// Takes two IDataAcquisitionService arguments: dataService is kept here, and
        /// acquisitionService goes to the base class. The statistics sample rate falls back to
        /// 10000 when the cache has no task configuration. Event subscriptions come last.
        /// InitializeAsync contains no await, so it runs to completion synchronously before the
        /// constructor's final log line.
        /// </summary>
        public TrendChartViewModel(
        IDataAcquisitionService dataService,
    IUnifiedCacheService unifiedCache,           
    IChannelCacheService channelCache,           
    IDialogService dialogService,                
    IDataAcquisitionService acquisitionService,  
    WorkspaceViewModel workspaceViewModel,
    SignalBroadcaster signalBroadcaster,
    VirtualSignalCalculator virtualCalculator,
    IProjectManagerService projectManager,
    IPauseManagerService pauseManagerService,
    string chartId = null)
    : base(
        title: string.Empty,
        chartType: ChartType.Trend,
        acquisitionService: acquisitionService,
        workspaceViewModel: workspaceViewModel,
        dialogService: dialogService,
        projectManager: projectManager,
        unifiedCache: unifiedCache,
        pauseManagerService: pauseManagerService,
        chartId: chartId)
        {

            _pauseManagerService = pauseManagerService ?? throw new ArgumentNullException(nameof(pauseManagerService));
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _channelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _signalBroadcaster = signalBroadcaster ?? throw new ArgumentNullException(nameof(signalBroadcaster));
            _virtualCalculator = virtualCalculator ?? throw new ArgumentNullException(nameof(virtualCalculator));

            double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
            _statisticsProcessor = new StatisticsProcessor(ChartId, _virtualCalculator, sampleRate, _unifiedCache);

            // Created with an infinite due time and period, so no flush happens until acquisition
            // starts or the chart resumes.
            _updateTimer = new Timer(_ => FlushStatsToUI(), null, Timeout.Infinite, Timeout.Infinite);

            // The viewport must exist before anything reads ViewportDurationText, including
            // UpdateTitle inside the channel load that InitializeAsync triggers below.
            InitializeViewport();
            InitializeDefaultStatistics();

            ApplyViewportCommand = new RelayCommand(ExecuteApplyViewport, CanApplyViewport);
            CancelViewportCommand = new RelayCommand(ExecuteCancelViewport);
            SetViewportPresetCommand = new RelayCommand(ExecuteSetViewportPreset);

            // Commandes de basculement d'unité
            SetUnitMinutesCommand = new RelayCommand(_ =>
            {
                // Switching unit re-expresses the current duration before notifying. For 5400 s
                // the popup then shows 90 in minutes or 1.5 in hours. The field is written
                // directly, so the notification is raised by hand.
                if (_viewportInputUnit != "min")
                {
                    _viewportInputUnit = "min";
                    RefreshViewportEditValue();
                    OnPropertyChanged(nameof(ViewportInputUnit));
                }
            });

            SetUnitHoursCommand = new RelayCommand(_ =>
            {
                if (_viewportInputUnit != "h")
                {
                    _viewportInputUnit = "h";
                    RefreshViewportEditValue();
                    OnPropertyChanged(nameof(ViewportInputUnit));
                }
            });
            // These subscriptions are undone in Dispose. VirtualChannelEventAggregator and
            // ThemeManager.Instance are static or singleton sources that keep a reference to this
            // instance until then.
            _unifiedCache.TaskAndSampleRateChanged += OnTaskChanged;
            _unifiedCache.ChartSettingsChanged += OnChartSettingsChanged;
            _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
        VirtualChannelEventAggregator.VirtualChannelChanged += OnVirtualChannelChanged;
        ThemeManager.Instance.ThemeChanged += OnThemeChanged;

            // The returned task is discarded; InitializeAsync catches and logs its own exceptions.
            _ = InitializeAsync();

            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                $"✅ ViewModel créé: {Title} (ID: {ChartId})");
        }


/// <summary>
/// Zoom, zoom reset and image export stay disabled until InitializeRenderer succeeds.
/// InitializeRenderer then calls InvalidateRequerySuggested so bound buttons re-evaluate these
/// checks.
/// </summary>
protected override bool CanExecuteZoom(object parameter)
{
    return _trendRenderer != null && _isRendererInitialized;
}

protected override bool CanExecuteResetZoom(object parameter)
{
    return _trendRenderer != null && _isRendererInitialized;
}

protected override bool CanExecuteExportToImage(object parameter)
{
    return _trendRenderer != null && _isRendererInitialized;
}

/// <summary>
/// Puts the viewer in horizontal-only zoom-in mouse mode and clears the other two mode flags.
/// ExecuteZoomOut follows the same steps with zoom-out.
/// </summary>
protected override void ExecuteZoomIn(object parameter)
{
    IsZoomInMode = true;
    IsZoomOutMode = false;
    IsPointerMode = false;
    
    // Activer l'état du renderer avant d'appliquer les modes
    _trendRenderer?.SetZoomModeActive(true);
    
    if (_chartViewer != null)
    {
        _chartViewer.MouseUsage = WinChartMouseUsage.ZoomIn;
        _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
    }
}

protected override void ExecuteZoomOut(object parameter)
{
    IsZoomOutMode = true;
    IsZoomInMode = false;
    IsPointerMode = false;
    
    // Activer l'état du renderer avant d'appliquer les modes
    _trendRenderer?.SetZoomModeActive(true);
    
    if (_chartViewer != null)
    {
        _chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
        _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
    }
}

/// <summary>
/// Restores the full viewport in both directions, returns the mouse to scroll-on-drag and turns
/// auto-scroll back on. The renderer is given the 300 s default window. CreateRenderRequest still
/// takes the auto-scroll window length from _viewportConfig.ViewportDurationSeconds.
/// </summary>
protected override void ExecuteResetZoom(object parameter)
{
    IsZoomInMode = false;
    IsZoomOutMode = false;
    IsPointerMode = true;
    
    // Désactiver l'état du renderer lors de la réinitialisation
    _trendRenderer?.SetZoomModeActive(false);
    
    _trendRenderer?.SetAutoScroll(true, DEFAULT_VIEWPORT_SECONDS);
    
    if (_chartViewer != null)
    {
        _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
        _chartViewer.ViewPortLeft = 0;
        _chartViewer.ViewPortTop = 0;
        _chartViewer.ViewPortWidth = 1;
        _chartViewer.ViewPortHeight = 1;
        // updateViewPort applies the reset fractions to the viewer. Because auto-scroll is set
        // just below, the following UpdateChart anchors the window at the newest data.
        _chartViewer.updateViewPort(true, false);
    }
    
    _viewportConfig.AutoScroll = true;
    UpdateChart();
}

        public ICommand ApplyViewportCommand { get; private set; }
        public ICommand CancelViewportCommand { get; private set; }
        public ICommand SetViewportPresetCommand { get; private set; }
        public ICommand SetUnitMinutesCommand { get; private set; }
        public ICommand SetUnitHoursCommand { get; private set; }

        /// <summary>
        /// Converts the configured duration into the popup's unit. Whole values print without
        /// decimals, others with one invariant decimal: 5400 s gives "90" in minutes and "1.5" in
        /// hours, and 450 s gives "7.5" in minutes.
        /// </summary>
        private void RefreshViewportEditValue()
        {
            double seconds = _viewportConfig?.ViewportDurationSeconds ?? DEFAULT_VIEWPORT_SECONDS;

            if (_viewportInputUnit == "h")
            {
                // Mode heures
                double hours = seconds / 3600.0;
                ViewportEditValue = (hours % 1 == 0) ? ((int)hours).ToString() : hours.ToString("F1", CultureInfo.InvariantCulture);
            }
            else
            {
                // Mode minutes (défaut)
                double minutes = seconds / 60.0;
                ViewportEditValue = (minutes % 1 == 0) ? ((int)minutes).ToString() : minutes.ToString("F1", CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Builds a second preset list of ViewportPreset objects, from 30 s to 10 h.
        /// ExecuteSetViewportPreset also accepts this type, and its 60 s minimum raises the 30 s
        /// entry to one minute.
        /// </summary>
        private ObservableCollection<ViewportPreset> CreateTrendViewportPresets()
        {
            return new ObservableCollection<ViewportPreset>
            {
                new ViewportPreset { Label = "30s", ValueSeconds = 30 },
                new ViewportPreset { Label = "1min", ValueSeconds = 60 },
                new ViewportPreset { Label = "5min", ValueSeconds = 300 },
                new ViewportPreset { Label = "10min", ValueSeconds = 600 },
                new ViewportPreset { Label = "30min", ValueSeconds = 1800 },
                new ViewportPreset { Label = "1h", ValueSeconds = 3600 },
                new ViewportPreset { Label = "2h", ValueSeconds = 7200 },
                new ViewportPreset { Label = "5h", ValueSeconds = 18000 },
                new ViewportPreset { Label = "10h", ValueSeconds = 36000 }
            };
        }

        /// <summary>
        /// Enables Apply only for a positive number. A comma is accepted as the decimal separator,
        /// so "1,5" and "1.5" both parse. The unit is chosen separately, so a typed "min" or "h"
        /// suffix makes the parse fail.
        /// </summary>
        private bool CanApplyViewport(object parameter)
        {
            if (string.IsNullOrWhiteSpace(ViewportEditValue)) return false;
            string normalized = ViewportEditValue.Replace(',', '.');
            return double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0;
        }

        /// <summary>
        /// Parses the text again on its own and returns silently on invalid input. For example,
        /// "1,5" in hours gives 5400 s; "0.5" in minutes gives 30 s, which the clamp raises to 60
        /// s; "30" in hours gives 108000 s, which is cut to 86400 s.
        /// </summary>
        private void ExecuteApplyViewport(object parameter)
        {
            string normalized = ViewportEditValue?.Replace(',', '.');
            if (!double.TryParse(normalized, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0)
                return;

            // Convertir selon l'unité actuelle
            double seconds = _viewportInputUnit == "h" ? value * DEFAULT_MAX_HISTORY_SECONDS : value * 60.0;

            // Limites : 1 min à 24h
            seconds = Math.Max(60, Math.Min(seconds, DEFAULT_MAX_HISTORY_SECONDS * 24));

            // ApplyNewViewportDuration also turns auto-scroll back on, so applying a duration
            // always jumps back to the newest data.
            ApplyNewViewportDuration(seconds);
            IsViewportPopupOpen = false;

            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                $"✅ Viewport: {value} {_viewportInputUnit} → {seconds}s");
        }

        private void ExecuteCancelViewport(object parameter)
        {
            IsViewportPopupOpen = false;
        }

        /// <summary>
        /// Accepts a raw double, either preset type or a numeric string in seconds; anything else
        /// leaves the value at 0 and returns. Durations under an hour switch the input unit to
        /// minutes and longer ones to hours. A 7200 s preset therefore shows as "2" in hours the
        /// next time the popup opens, because RefreshViewportEditValue runs on opening.
        /// </summary>
        private void ExecuteSetViewportPreset(object parameter)
        {
            double value = 0;

            if (parameter is double d)
                value = d;
            else if (parameter is HistoryPreset preset)
                value = preset.Seconds;
            else if (parameter is ViewportPreset vp)
                value = vp.ValueSeconds;
            else if (parameter is string s && double.TryParse(s.Replace(',', '.'),
                NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                value = parsed;

            if (value <= 0) return;

            // Basculer automatiquement l'unité selon la durée
            _viewportInputUnit = (value < DEFAULT_MAX_HISTORY_SECONDS) ? "min" : "h";
            OnPropertyChanged(nameof(ViewportInputUnit));

            // Clamp : 1 min à 24h
            double clamped = Math.Max(60, Math.Min(value, 86400));

            ApplyNewViewportDuration(clamped);
            IsViewportPopupOpen = false;


            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                $"✅ Preset: {clamped}s ({ViewportDurationText})");
        }

       
        

        /// <summary>
        /// Does nothing without a configuration. Retained history only grows here: if it is under
        /// 1.5× the new window, it becomes 2× the window, capped at 24 h. For example, a 7200 s
        /// window with 3600 s of history (under 10800) raises history to 14400 s, and a 24 h window
        /// gives min(172800, 86400) = 86400 s. Shortening the window never reduces history.
        /// </summary>
        private void ApplyNewViewportDuration(double seconds)
        {
            if (_viewportConfig == null) return;

            double previousDuration = _viewportConfig.ViewportDurationSeconds;
            _viewportConfig.ViewportDurationSeconds = seconds;
            // MaxHistory proportionnel
            if (_viewportConfig.MaxHistorySeconds < seconds * 1.5)
                _viewportConfig.MaxHistorySeconds = Math.Min(seconds * 2, DEFAULT_MAX_HISTORY_SECONDS * 24);

            // Auto-scroll is forced so the new window is anchored at the newest sample, not at an
            // earlier manual scroll position.
            _viewportConfig.AutoScroll = true;
            _trendRenderer?.SetAutoScroll(true, seconds);
            UpdateViewPortForDurationChange();
            UpdateTitle();

            // The configuration object does not raise these three derived properties, so bindings
            // refresh only through these calls.
            OnPropertyChanged(nameof(CurrentViewportDuration));
            OnPropertyChanged(nameof(ViewportDurationText));
            OnPropertyChanged(nameof(XAxisTitle));

            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                $"✅ Viewport modifié: {previousDuration}s → {seconds}s ({ViewportDurationText})");
        }


        /// <summary>
        /// Met a jour le ViewPort du viewer après un changement de viewport.
        /// </summary>
        private void UpdateViewPortForDurationChange()
        {
            // Needs both the viewer and an initialised renderer. It scans only visible configs, at
            // their selected FunctionType, to find the data span. With no data yet it just
            // redraws.
            if (_chartViewer == null || !_isRendererInitialized) return;

            try
            {
                double minTime = double.MaxValue;
                double maxTime = double.MinValue;

                lock (_dataLock)
                {
                    foreach (var channel in _channelConfigs.Where(c => c.IsVisible))
                    {
                        string funcType = channel.FunctionType ?? "Mean";
                        string seriesKey = GetSeriesKey(channel.ChannelName, funcType);
                        if (_trendData.TryGetValue(seriesKey, out var buffer) && buffer.Count > 0)
                        {
                            if (buffer.FirstTimestamp < minTime) minTime = buffer.FirstTimestamp;
                            if (buffer.LastTimestamp > maxTime) maxTime = buffer.LastTimestamp;
                        }
                    }
                }

                if (minTime == double.MaxValue || maxTime == double.MinValue)
                {
                    UpdateChart();
                    return;
                }

                // Chart.NTime converts ChartDirector chart time back to a DateTime. The viewer's
                // full horizontal range becomes the last ViewportDurationSeconds before the newest
                // point, but never starts before the oldest point. With 120 s of data and a 300 s
                // window, the range is those 120 s.
                DateTime dtEnd = Chart.NTime(maxTime);
                DateTime dtStart = dtEnd.AddSeconds(-_viewportConfig.ViewportDurationSeconds);
                DateTime dtFullStart = Chart.NTime(minTime);
                if (dtStart < dtFullStart) dtStart = dtFullStart;

                _chartViewer.updateFullRangeH("x", dtStart, dtEnd, 2);
                // Resetting to the full width over that range shows the whole new window. The
                // viewer is left in scroll-on-drag with both zoom modes off.
                _chartViewer.ViewPortWidth = 1.0;
                _chartViewer.ViewPortLeft = 0.0;
                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                IsZoomInMode = false;
                IsZoomOutMode = false;

                // S'assurer que le mode zoom soit inactif après update viewport
                _trendRenderer?.SetZoomModeActive(false);

                _chartViewer.updateViewPort(true, false);

                DebugHelper.Log(DebugLevel.Debug, "TrendChartViewModel",
                    $"📐 Viewport adapté: {dtStart:HH:mm:ss} → {dtEnd:HH:mm:ss} " +
                    $"({_viewportConfig.ViewportDurationSeconds}s)");
            }
            catch (Exception ex)
            {
                // On any failure the viewer range stays as it was, and a plain redraw is
                // attempted.
                DebugHelper.LogException("TrendChartViewModel", ex,
                    "Erreur UpdateViewPortForDurationChange");
                UpdateChart();
            }
        }

        /// <summary>
        /// Parses text such as "90", "2 min" or "1,5h" into seconds, case-insensitively. No unit or
        /// an s-unit means seconds, m/min/minute(s) means ×60, and h/hr/hour(s) means ×3600, so
        /// "1,5h" gives 5400. Text that does not match the pattern returns 0, and so does a
        /// digits-and-dots string that double.TryParse rejects, such as "1.2.3".
        /// </summary>
        private double ParseDuration(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return 0;
            text = text.Trim().ToLower().Replace(',', '.');

            var match = System.Text.RegularExpressions.Regex.Match(text,
                @"^([\d\.]+)\s*(s|sec|seconds?|m|min|minutes?|h|hr|hours?)?$");
            if (!match.Success) return 0;

            if (!double.TryParse(match.Groups[1].Value, NumberStyles.Float,
                CultureInfo.InvariantCulture, out double value)) return 0;

            string unit = match.Groups[2].Value;
            return unit switch
            {
                "m" or "min" or "minute" or "minutes" => value * 60,
                "h" or "hr" or "hour" or "hours" => value * DEFAULT_MAX_HISTORY_SECONDS,
                _ => value
            };
        }

        /// <summary>
        /// Does its work through Dispatcher.Invoke, so the bound properties change on the UI thread
        /// whichever thread raises the event. The edit text is refreshed in the current unit before
        /// the popup opens 100 px left of and 10 px below the click.
        /// </summary>
        private void OnXAxisDoubleClicked(object sender, AxisDoubleClickEventArgs e)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
            {
                RefreshViewportEditValue();
                ViewportPopupX = e.ClickX - 100;  // Centrer popup sous le clic
                ViewportPopupY = e.ClickY + 10;
                IsViewportPopupOpen = true;
            });
        }
        /// <summary>
        /// Base-class hook for a task switch. It clears the configs, detaches the legend, empties
        /// and removes every history buffer, drops pending statistics, stops the flush timer and
        /// draws an empty chart. The viewport goes back to 300 s with auto-scroll. Channels are
        /// rebuilt by LoadChannelsFromSettings, which the cache-event handler further down calls.
        /// </summary>
        protected override void OnTaskChanged(string oldTaskName, string newTaskName)
        {
            base.OnTaskChanged(oldTaskName, newTaskName);

            DebugHelper.Log(DebugLevel.Warning, "TrendChartViewModel",
                $"🔄 OnTaskChanged: '{oldTaskName}' → '{newTaskName}'");

            var filterDetails = GetFilterDetails();

            lock (_dataLock) { _channelConfigs.Clear(); }
            ChannelConfigs.Clear();

            // Old legend items are detached before clearing so they no longer call back into this
            // view model.
            foreach (var item in LegendItems)
            {
                item.VisibilityChanged -= OnLegendItemVisibilityChanged;
                item.YAxisChanged -= OnLegendItemYAxisChanged;
            }
            LegendItems.Clear();

            lock (_dataLock)
            {
                // Buffers are emptied and then removed from the dictionary. New keys are created
                // later by InitializeChannelTrendData or on demand by AddStatToHistory.
                foreach (var buffer in _trendData.Values)
                    buffer.Clear();
                _trendData.Clear();
            }

            _statsBuffer.Clear();
            _acquisitionStartTime = DateTime.MinValue;

            lock (_updateLock) { _updatePending = false; }
            // The timer is stopped and not restarted here. Flushing resumes only through
            // OnAcquisitionStarted or Resume.
            _updateTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            if (_trendRenderer != null && _isRendererInitialized)
            {
                _trendRenderer.Clear();
                // Rendering an empty request with a 0–1 time range replaces the old plot, so no
                // stale series stay on screen.
                var emptyRequest = CreateEmptyRenderRequest();
                _trendRenderer.Render(emptyRequest);
            }

            // ✅ NE PAS recréer les canaux ici
            // Juste reset le viewport

            if (_viewportConfig != null)
            {
                _viewportConfig.ViewportDurationSeconds = DEFAULT_VIEWPORT_SECONDS;
                _viewportConfig.AutoScroll = true;
                OnPropertyChanged(nameof(CurrentViewportDuration));
                OnPropertyChanged(nameof(ViewportDurationText));
                OnPropertyChanged(nameof(XAxisTitle));
            }

            UpdateTitle();

            foreach (var channel in _channelConfigs)
            {
                channel.FilterDetails = channel.IsFiltered ? filterDetails : null;
            }

            OnPropertyChanged(nameof(TotalHistoryPoints));
            OnPropertyChanged(nameof(ActiveChannelCount));

            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel", "✅ Données vidées après changement de tâche");
        }
        /// <summary>
        /// Performs the same reset as the task-change override, with two differences: the renderer
        /// is only cleared, with no empty render, and the viewport notifications are not raised.
        /// CreateLegendItems then runs over the emptied configuration list. This leaves the legend
        /// empty and refreshes the ActiveChannelCount and LegendItems bindings.
        /// </summary>
        protected override void OnFullSettingsLoadedReload()
        {
            base.OnFullSettingsLoadedReload();

            DebugHelper.Log(DebugLevel.Warning, "TrendChartViewModel",
                $"🔄 OnFullSettingsLoadedReload: {ChartId}");

            var filterDetails = GetFilterDetails();

            lock (_dataLock) { _channelConfigs.Clear(); }
            ChannelConfigs.Clear();

            foreach (var item in LegendItems)
            {
                item.VisibilityChanged -= OnLegendItemVisibilityChanged;
                item.YAxisChanged -= OnLegendItemYAxisChanged;
            }
            LegendItems.Clear();

            lock (_dataLock)
            {
                foreach (var buffer in _trendData.Values)
                    buffer.Clear();
                _trendData.Clear();
            }

            _statsBuffer.Clear();
            _acquisitionStartTime = DateTime.MinValue;

            lock (_updateLock) { _updatePending = false; }
            _updateTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            if (_trendRenderer != null && _isRendererInitialized)
            {
                _trendRenderer.Clear();
            }

            // ✅ NE PAS recréer les canaux (ils seront rechargés au startup)
            // Juste reset l'état minimal

            if (_viewportConfig != null)
            {
                _viewportConfig.ViewportDurationSeconds = DEFAULT_VIEWPORT_SECONDS;
                _viewportConfig.AutoScroll = true;
            }

            UpdateTitle();

            // ✅ Ré-appliquer FilterDetails seulement
            foreach (var channel in _channelConfigs)
            {
                channel.FilterDetails = channel.IsFiltered ? filterDetails : null;
            }

            CreateLegendItems();
            OnPropertyChanged(nameof(TotalHistoryPoints));
            OnPropertyChanged(nameof(ActiveChannelCount));
        }

        /// <summary>
        /// Placeholder request with no series. The 0–1 time and full ranges give the renderer a
        /// non-empty axis span, and the current theme colours are still applied.
        /// </summary>
        private TrendRenderRequest CreateEmptyRenderRequest()
        {
            var theme = ThemeManager.Instance.CurrentChartTheme;
            return new TrendRenderRequest
            {
                Title = Title ?? "Trend Chart",
                XAxisTitle = "Time",
                YAxisTitle = "Value",
                Series = new List<TrendSeriesData>(),
                ViewportDurationSeconds = _viewportConfig?.ViewportDurationSeconds ?? DEFAULT_VIEWPORT_SECONDS,
                AutoScrollX = true,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                ShowCursor1 = false,
                ShowCursor2 = false,
                MaxHistorySeconds = _viewportConfig?.MaxHistorySeconds ?? DEFAULT_MAX_HISTORY_SECONDS,
                TimeStart = 0,
                TimeEnd = 1,
                FullRangeStart = 0,
                FullRangeEnd = 1,
                BackgroundColor = theme.BackgroundColor,
                PlotAreaColor = theme.PlotAreaColor,
                AxisColor = theme.AxisColor,
                GridColor = theme.GridColor,
                TextColor = theme.TextColor,
                Cursor1Color = theme.Cursor1Color,
                Cursor2Color = theme.Cursor2Color
            };
        }

        /// <summary>
        /// Starts with a 300 s window, one hour of retained history and auto-scroll on. It assigns
        /// through the ViewportConfig setter, so a change notification is raised.
        /// </summary>
        private void InitializeViewport()
        {
            ViewportConfig = new ViewportConfiguration
            {
                ChartType = ChartType.Trend,
                ViewportDurationSeconds = DEFAULT_VIEWPORT_SECONDS,
                MaxHistorySeconds = DEFAULT_MAX_HISTORY_SECONDS,
                AutoScroll = true
            };
        }
        /// <summary>
        /// A null theme falls back to the theme manager's current theme. The renderer gets the
        /// theme at once. The redraw is queued on the dispatcher, and only when the renderer is
        /// ready and this instance is not disposed.
        /// </summary>
        public void ApplyChartTheme(DataAcquisition.Services.Themes.ChartTheme theme)
        {
            _currentTheme = theme ?? DataAcquisition.Services.Themes.ThemeManager.Instance.CurrentChartTheme;

            _trendRenderer?.ApplyChartTheme(_currentTheme);

            if (_isRendererInitialized && !IsDisposed)
            {
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        UpdateChart();
                    }));
            }
        }

/// <summary>
/// Defers ApplyChartTheme to the dispatcher. The theme is therefore applied, and its redraw queued,
/// on the UI thread after the event handler returns.
/// </summary>
private void OnThemeChanged(object sender, DataAcquisition.Services.Themes.ChartTheme theme)
{
    System.Windows.Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
    {
        ApplyChartTheme(theme);
    }));
}

        /// <summary>
        /// Creates one selected entry per statistic type, with its default colour, and listens to
        /// each entry for IsSelected changes. Dispose detaches these handlers.
        /// </summary>
        private void InitializeDefaultStatistics()
        {
            SelectedStatistics.Clear();
            foreach (var statType in StatisticTypes)
            {
                var stat = new StatisticSelection
                {
                    StatisticType = statType,
                    DisplayName = GetStatisticDisplayName(statType),
                    IsSelected = true,
                    Color = DefaultStatColors.TryGetValue(statType, out var color) ? color : Colors.Gray
                };
                stat.PropertyChanged += OnStatisticSelectionChanged;
                SelectedStatistics.Add(stat);
            }
        }

        /// <summary>
        /// Maps each of the nine known types to itself and passes unknown text through. Display
        /// names therefore equal the statistic keys.
        /// </summary>
        private string GetStatisticDisplayName(string statType)
        {
            return statType switch
            {
                "Mean" => "Mean",
                "RMS" => "RMS",
                "P-P" => "P-P",
                "Min" => "Min",
                "Max" => "Max",
                "1X" => "1X",
                "Φ1X" => "Φ1X",
                "2X" => "2X",
                "Φ2X" => "Φ2X",
                _ => statType
            };
        }

        /// <summary>
        /// Contains no await, so despite its async signature it runs synchronously inside the
        /// constructor. Without a current task name it only logs; otherwise it records the task and
        /// loads channels. The finally block resets IsLoading on every path.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                IsLoading = true;
                string currentTask = _unifiedCache.GetCurrentTaskName();
                if (string.IsNullOrEmpty(currentTask))
                {
                    DebugHelper.Log(DebugLevel.Warning, "TrendChartViewModel", "⚠️ Aucune tâche disponible");
                    return;
                }
                CurrentTask = currentTask;
                LoadChannelsFromSettings();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur initialisation");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Central load and reload of the channel list for the current task. It is called at
        /// startup, on settings, filter and task changes, on acquisition start and from
        /// ApplySettingsAndSubscriptions. Without chart settings or task channels it only refreshes
        /// legend and title. Otherwise it builds candidate configs, then either patches the
        /// existing ones in place or replaces them together with their history. Exceptions are
        /// logged, not rethrown.
        /// </summary>
        private void LoadChannelsFromSettings()
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                if (chartSettings == null)
                {
                    CreateLegendItems();
                    UpdateTitle();
                    return;
                }

                string taskName = _unifiedCache.GetCurrentTaskName();
                if (string.IsNullOrEmpty(taskName)) return;

                CurrentTask = taskName;

                // ✅ Détails de filtrage si actif
                var filterDetails = GetFilterDetails();

                // ✅ Récupérer les Y-axis overrides AVANT de construire la liste
                var filteredYAxisOverrides = new Dictionary<string, string>();
                // Y-axis choices for filtered items are stored under "FilteredYAxis_{itemId}"
                // keys, which SaveYAxisToSettings writes. Stripping the prefix yields, for
                // example, "7_filtered", which matches the filteredItemId built below.
                if (chartSettings.TypeSpecificSettings != null)
                {
                    foreach (var kv in chartSettings.TypeSpecificSettings)
                    {
                        if (kv.Key.StartsWith("FilteredYAxis_"))
                        {
                            if (kv.Value is string filteredYAxis)
                            {
                                string filteredItemId = kv.Key.Replace("FilteredYAxis_", "");
                                filteredYAxisOverrides[filteredItemId] = filteredYAxis;
                            }
                        }
                    }
                }

                // ✅ Récupérer les canaux depuis le cache
                if (chartSettings.ChannelsByTask == null ||
                    !chartSettings.ChannelsByTask.TryGetValue(taskName, out var channelList) ||
                    channelList == null)
                {
                    CreateLegendItems();
                    UpdateTitle();
                    return;
                }

                // ✅ Séparation ORIGINAUX vs VIRTUELS (seulement si IsEnabled)
                var channels = channelList
                    .Where(c => !string.IsNullOrEmpty(c.ChannelName)
                             && c.ChannelName != "None"
                             && c.IsEnabled)
                    .ToList();
                // Entries with no name, the name "None" or IsEnabled false were removed just
                // above, so they produce no series at all.
                var newConfigs = new List<TrendChannelConfig>();

                // ✅ TOUS les canaux (originaux + virtuels) avec couleur/yAxis de settings
                int colorIndex = 0;
                foreach (var channel in channels)
                {
                    // colorIndex advances once per config, filtered ones included. With channel A
                    // filtered and channel B raw, A takes palette colour 0, its filtered variant
                    // derives from that colour, and B gets palette colour 2. A colour string in
                    // settings overrides the palette entry.
                    var color = DefaultChannelColors[colorIndex % DefaultChannelColors.Length];
                    if (!string.IsNullOrEmpty(channel.Color))
                        color = ParseColorSafe(channel.Color, color);

                    // ✅ CRITICAL: FunctionType par défaut = Mean
                    string functionType = channel.FunctionType ?? "Mean";
                    // A function type not listed in ApplicationConstants.FunctionTypes.AllTypes
                    // falls back to Mean, so every config plots one of the known series.
                    string safeFunctionType = ApplicationConstants.FunctionTypes.AllTypes.Contains(functionType)
                        ? functionType
                        : "Mean";

                    // ✅ Raw signal (non-filtré)
                    string rawItemId = $"{channel.ChannelId}_raw";
                    // ItemId "{ChannelId}_raw" is the stable identity used for legend lookups and
                    // settings writes. ChannelName is the prefix of the series keys.
                    newConfigs.Add(new TrendChannelConfig
                    {
                        ItemId = rawItemId,
                        ChannelName = channel.ChannelName,
                        RealChannelName = channel.ChannelName,
                        Color = color,
                        IsVisible = true,
                        IsFiltered = false,
                        IsVirtual = VirtualChannelHelper.IsVirtualChannel(channel.ChannelName),
                        YAxis = channel.YAxis ?? "y1",  // ✅ Utilise yAxis de settings
                        FunctionType = safeFunctionType,  // ✅ Utilise functionType de settings
                        FilterDetails = null
                    });
                    colorIndex++;

                    // ✅ Filtered signal si actif
                    if (channel.IsFilterSelected)
                    {
                        string filteredItemId = $"{channel.ChannelId}_filtered";

                        // A stored override for this filtered item wins. Otherwise it shares the
                        // raw channel's axis, which defaults to y1.
                        string filteredYAxis = filteredYAxisOverrides.TryGetValue(filteredItemId, out var override_)
                            ? override_
                            : (channel.YAxis ?? "y1");

                        // The filtered colour is shifted towards red: R + 60 capped at 255, and G
                        // and B − 30 floored at 0. So (0, 100, 200) becomes (60, 70, 170).
                        var filteredColor = Color.FromRgb(
                            (byte)Math.Min(255, color.R + 60),
                            (byte)Math.Max(0, color.G - 30),
                            (byte)Math.Max(0, color.B - 30)
                        );

                        newConfigs.Add(new TrendChannelConfig
                        {
                            ItemId = filteredItemId,
                            ChannelName = $"{channel.ChannelName} (filtered)",
                            RealChannelName = channel.ChannelName,
                            Color = filteredColor,
                            IsVisible = true,
                            IsFiltered = true,
                            IsVirtual = VirtualChannelHelper.IsVirtualChannel(channel.ChannelName),
                            YAxis = filteredYAxis,
                            FunctionType = safeFunctionType,  // ✅ Utilise functionType de settings
                            FilterDetails = filterDetails
                        });
                        colorIndex++;
                    }
                }

                // ✅ Comparaison: si identiques → ne pas recréer
                if (newConfigs.Count == _channelConfigs.Count &&
                    newConfigs.All(n => _channelConfigs.Any(e => e.ItemId == n.ItemId)))
                {
                    // Rechargement: juste mettre à jour les configurations existantes
                    foreach (var newConfig in newConfigs)
                    {
                        // An equal count with every new ItemId already present counts as an
                        // unchanged channel set. The existing config objects, their history and
                        // the bound ChannelConfigs entries are kept, and only their properties are
                        // overwritten from the new configs.
                        var existing = _channelConfigs.FirstOrDefault(c => c.ItemId == newConfig.ItemId);
                        if (existing != null)
                        {
                            // A changed display name changes the series keys. The old name's nine
                            // buffers are discarded and empty ones are created under the new name.
                            if (existing.ChannelName != newConfig.ChannelName)
                            {
                                lock (_dataLock)
                                {
                                    foreach (string statType in StatisticTypes)
                                    {
                                        string seriesKey = GetSeriesKey(existing.ChannelName, statType);
                                        _trendData.Remove(seriesKey);
                                    }
                                }
                                existing.ChannelName = newConfig.ChannelName;
                                InitializeChannelTrendData(newConfig.ChannelName);
                            }
                            // Y axis and function type are overwritten from settings here. Values
                            // set on a live config but not saved to settings are replaced on the
                            // next reload.
                            existing.Color = newConfig.Color;
                            existing.IsFiltered = newConfig.IsFiltered;
                            existing.YAxis = newConfig.YAxis;
                            existing.FunctionType = newConfig.FunctionType;
                            existing.IsVirtual = newConfig.IsVirtual;
                            existing.FilterDetails = newConfig.FilterDetails;
                        }
                    }

                    // Legend, statistics processor and title are refreshed on this path too,
                    // because colours, axes or filters can change while the channel set stays the
                    // same.
                    CreateLegendItems();
                    ConfigureStatisticsProcessor(taskName);
                    UpdateTitle();
                    return;
                }

                // ✅ Première init ou changement réel de canaux
                lock (_dataLock)
                {
                    // Full rebuild: all history is dropped, including the buffers of channels that
                    // remain. Fresh empty buffers are then created for the nine statistics of
                    // every config.
                    _channelConfigs.Clear();
                    ChannelConfigs.Clear();
                    _trendData.Clear();

                    foreach (var config in newConfigs)
                    {
                        _channelConfigs.Add(config);
                        ChannelConfigs.Add(config);
                        InitializeChannelTrendData(config.ChannelName);
                    }
                }

                CreateLegendItems();
                ConfigureStatisticsProcessor(taskName);
                UpdateTitle();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur LoadChannelsFromSettings");
            }
        }

        /// <summary>
        /// Parses any string WPF's ColorConverter accepts, such as a named colour or #RRGGBB,
        /// through a process-wide cache keyed by the text. For a string that fails to parse, the
        /// cache keeps the default passed on its first lookup, and later lookups of that text
        /// return that cached value.
        /// </summary>
        private Color ParseColorSafe(string colorString, Color defaultColor)
        {
            if (string.IsNullOrEmpty(colorString)) return defaultColor;

            // Utiliser le cache pour éviter de reparser la même couleur
            return _colorCache.GetOrAdd(colorString, key =>
            {
                try
                {
                    return (Color)ColorConverter.ConvertFromString(key);
                }
                catch
                {
                    return defaultColor;
                }
            });
        }

        /// <summary>
        /// Creates only the missing buffers, each with MAX_HISTORY_POINTS capacity (43200).
        /// Repeated calls for the same name keep the existing history.
        /// </summary>
        private void InitializeChannelTrendData(string channelName)
        {
            lock (_dataLock)
            {
                foreach (string statType in StatisticTypes)
                {
                    string seriesKey = GetSeriesKey(channelName, statType);
                    if (!_trendData.ContainsKey(seriesKey))
                    {
                        _trendData[seriesKey] = new TrendSeriesBuffer(MAX_HISTORY_POINTS);
                    }
                }
            }
        }

        /// <summary>
        /// For example, channel "Ch1" with "RMS" gives "Ch1_RMS", and the filtered config of that
        /// channel gives "Ch1 (filtered)_RMS".
        /// </summary>
        private string GetSeriesKey(string channelName, string statisticType)
            => $"{channelName}_{statisticType}";

        /// <summary>
        /// Reads the sample rate again on each call and falls back to 10000, as the constructor
        /// does. Without chart settings it returns, and the processor keeps its previous
        /// configuration.
        /// </summary>
        private void ConfigureStatisticsProcessor(string taskName)
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                if (chartSettings == null) return;

                double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
                _statisticsProcessor.ConfigureFromSettings(chartSettings, taskName, sampleRate);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur ConfigureStatisticsProcessor");
            }
        }

        /// <summary>
        /// Title formats with a 300 s window: "Trend (5 min) - No channels", "Trend (5 min): Ch1"
        /// and "Trend (5 min): 3 channels". A filtered variant counts as a channel.
        /// </summary>
        private void UpdateTitle()
        {
            string durationStr = ViewportDurationText;

            if (_channelConfigs.Count == 0)
                Title = $"Trend ({durationStr}) - No channels";
            else if (_channelConfigs.Count == 1)
                Title = $"Trend ({durationStr}): {_channelConfigs[0].ChannelName}";
            else
                Title = $"Trend ({durationStr}): {_channelConfigs.Count} channels";

            OnPropertyChanged(nameof(Title));
        }

        /// <summary>
        /// After the base reload, each virtual channel still active in the cache is passed again to
        /// the settings view model's add methods. Errors are logged for this chart.
        /// </summary>
        protected override void ReloadChannelsAfterFullSettingsLoaded()
        {
            try
            {
                base.ReloadChannelsAfterFullSettingsLoaded();
                ReAddAllVirtualChannelsToSettings();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex,
                    $"Erreur ReloadChannelsAfterFullSettingsLoaded pour {ChartId}");
            }
        }

        /// <summary>
        /// Returns when both active-virtual lists are null or empty, and does nothing when the
        /// settings view model is not a TrendChartSettingsViewModel. Trigger-type virtual channels
        /// go through AddVirtualChannel with their signal type. Balance-angle channels also pass
        /// their reference channel, signal channel and phase offset.
        /// </summary>
        private void ReAddAllVirtualChannelsToSettings()
        {
            try
            {
                var activeVirtualTriggers = _unifiedCache.GetActiveVirtualTriggerChannels();
                var activeVirtualBalance = _unifiedCache.GetActiveVirtualBalanceAngleChannels();

                // Surveiller les DEUX types de virtuels
                if ((activeVirtualTriggers == null || activeVirtualTriggers.Count == 0) &&
                    (activeVirtualBalance == null || activeVirtualBalance.Count == 0))
                {
                    return;
                }

                var settingsViewModel = this.SettingsViewModel as TrendChartSettingsViewModel;
                if (settingsViewModel != null)
                {
                    // ✅ Cas 1: Trigger virtuels
                    if (activeVirtualTriggers != null)
                    {
                        foreach (var cachedVirtual in activeVirtualTriggers)
                        {
                            settingsViewModel.AddVirtualChannel(cachedVirtual.VirtualChannelName, cachedVirtual.SignalType);
                        }
                    }

                    // ✅ Cas 2: BalanceAngle virtuels
                    if (activeVirtualBalance != null)
                    {
                        foreach (var cachedVirtual in activeVirtualBalance)
                        {
                            settingsViewModel.AddVirtualBalanceAngleChannel(
                                cachedVirtual.VirtualChannelName,
                                cachedVirtual.ReferenceChannel,
                                cachedVirtual.SignalChannel,
                                cachedVirtual.PhaseOffsetDegrees);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur ReAddAllVirtualChannelsToSettings");
            }
        }
        /// <summary>
        /// Must be called with the view's chart control before anything is drawn. Null containers
        /// are ignored, and so are repeat calls after a success. The renderer and its event wiring
        /// are created only once and are kept if a later step fails. A WPFChartViewer container
        /// also becomes the viewer that the zoom, viewport and export code use.
        /// </summary>
        public void InitializeRenderer(FrameworkElement chartContainer)
        {
            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel", "🎨 InitializeRenderer");
            if (_isRendererInitialized) return;
            if (chartContainer == null) return;

            try
            {
                if (_trendRenderer == null)
                {
                    _trendRenderer = new TrendChartDirectorRenderer();
                    _trendRenderer.MouseClicked += OnRendererMouseClicked;
                    _trendRenderer.MouseMoved += OnRendererMouseMoved;
                    _trendRenderer.MouseDoubleClicked += OnRendererMouseDoubleClicked;
                    _trendRenderer.ViewPortChanged += OnRendererViewPortChanged;
                    _trendRenderer.CursorDeltasChanged += OnCursorDeltasChanged;
                    _trendRenderer.XAxisDoubleClicked += OnXAxisDoubleClicked;
                    Renderer = _trendRenderer;
                }

                _trendRenderer.Initialize(chartContainer);
                _trendRenderer.SetChartId(ChartId);

                if (chartContainer is WPFChartViewer chartViewer)
                {
                    _chartViewer = chartViewer;
                    _chartViewer.MouseWheelZoomRatio = 1.1;  // ✅ Plus lent et fluide
                    SetChartViewer(chartViewer);
                }

                // The current auto-scroll state and window are pushed before the renderer is
                // marked ready, so the first render uses the configured window.
                _trendRenderer.SetAutoScroll(_viewportConfig.AutoScroll, _viewportConfig.ViewportDurationSeconds);
                _isRendererInitialized = true;
                OnPropertyChanged(nameof(IsRendererReady));

                // Command availability depends on the renderer being ready, so WPF is asked to
                // re-query CanExecute. The first render is queued at Background priority, behind
                // pending input, layout and rendering work.
                Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() => System.Windows.Input.CommandManager.InvalidateRequerySuggested()));

                Application.Current?.Dispatcher?.BeginInvoke(
                    DispatcherPriority.Background, new Action(() => UpdateChart()));

                DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel", "✅ TrendRenderer initialisé");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur InitializeRenderer");
            }
        }

        /// <summary>
        /// Moves the ValueChanged handler from any previous scrollbar to the new one; passing null
        /// only detaches. The scrollbar is also handed to the renderer.
        /// </summary>
        public void ConfigureScrollbar(ScrollBar scrollbar)
        {
            if (_scrollBar != null)
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;

            _scrollBar = scrollbar;

            if (_scrollBar != null)
                _scrollBar.ValueChanged += OnScrollbarValueChanged;

            _trendRenderer?.ConfigureScrollbar(scrollbar);
        }

        /// <summary>
        /// Called for each broadcast snapshot. It only computes statistics and keeps the latest
        /// value per series config; history and rendering are left to FlushStatsToUI on the timer.
        /// It returns early when disposed, paused, given an empty snapshot or without configured
        /// channels. The config list is copied under _dataLock, so a reload cannot change it during
        /// the loop.
        /// </summary>
        private void OnSignalSnapshotReceived(object sender, SignalSnapshotEventArgs e)
        {
            if (IsDisposed || IsPaused || e?.Signals == null || e.Signals.Count == 0) return;
            if (_channelConfigs.Count == 0) return;

            try
            {
                // The first accepted snapshot records the acquisition start, unless
                // OnAcquisitionStarted already did.
                if (_acquisitionStartTime == DateTime.MinValue)
                    _acquisitionStartTime = DateTime.Now;

                var stats = _statisticsProcessor.ProcessSnapshot(e.Signals);
                if (stats == null || stats.Count == 0) return;

                List<TrendChannelConfig> configsSnapshot;
                lock (_dataLock) { configsSnapshot = _channelConfigs.ToList(); }

                foreach (var channelConfig in configsSnapshot)
                {
                    string lookupKey = channelConfig.RealChannelName ?? channelConfig.ChannelName;
                    ChannelStatistics chStats;

                    // A filtered config first looks for "{name}_filtered" statistics and falls
                    // back to the raw channel's. A config with neither in this snapshot keeps
                    // whatever was buffered for it before.
                    if (channelConfig.IsFiltered)
                    {
                        string filteredKey = $"{lookupKey}_filtered";
                        if (!stats.TryGetValue(filteredKey, out chStats) &&
                            !stats.TryGetValue(lookupKey, out chStats))
                            continue;
                    }
                    else
                    {
                        if (!stats.TryGetValue(lookupKey, out chStats))
                            continue;
                    }

                    // Keyed by the config's ChannelName, which is also what FlushStatsToUI and the
                    // series keys use. For a filtered config that name is "Name (filtered)".
                    _statsBuffer[channelConfig.ChannelName] = chStats;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur OnSignalSnapshotReceived");
            }
        }

        /// <summary>
        /// Timer callback that runs on a thread-pool thread every 2000 ms while the timer is
        /// active. It takes the latest statistics, stamps them all with one chart time from
        /// Chart.CTime of the local time, appends them to history and trims old points, all under
        /// _dataLock. It then queues the legend and chart refresh on the dispatcher. It returns
        /// early while disposed, paused or when nothing is buffered.
        /// </summary>
        private void FlushStatsToUI()
        {
            if (IsDisposed || IsPaused) return;
            if (_statsBuffer.IsEmpty) return;

            var batch = _statsBuffer.ToArray();
            _statsBuffer.Clear();

            double currentTime = Chart.CTime(DateTime.Now);

            lock (_dataLock)
            {
                foreach (var entry in batch)
                {
                    string channelName = entry.Key;
                    var channelStats = entry.Value;

                    // Statistics for a channel removed since they were buffered are dropped.
                    if (!_channelConfigs.Any(c => c.ChannelName == channelName))
                        continue;

                    // The five amplitude statistics are appended on every flush. Harmonic
                    // amplitudes and phases are appended only when the processor reports
                    // harmonics, so those series can hold fewer points.
                    AddStatToHistory(channelName, "Mean", currentTime, channelStats.Mean);
                    AddStatToHistory(channelName, "RMS", currentTime, channelStats.RMS);
                    AddStatToHistory(channelName, "P-P", currentTime, channelStats.PeakToPeak);
                    AddStatToHistory(channelName, "Min", currentTime, channelStats.Min);
                    AddStatToHistory(channelName, "Max", currentTime, channelStats.Max);

                    if (channelStats.HasHarmonics)
                    {
                        AddStatToHistory(channelName, "1X", currentTime, channelStats.Amplitude1X);
                        AddStatToHistory(channelName, "Φ1X", currentTime, channelStats.Phase1X);
                        AddStatToHistory(channelName, "2X", currentTime, channelStats.Amplitude2X);
                        AddStatToHistory(channelName, "Φ2X", currentTime, channelStats.Phase2X);
                    }
                }

                // Trims against the newest timestamp, so each series keeps MaxHistorySeconds of
                // data. With the default 3600 s and a 2 s flush, that is about 1800 points, well
                // under the 43200-point capacity.
                TrimOldData(currentTime);
            }

            // The UI work is queued with BeginInvoke, so the timer thread does not wait for the
            // dispatcher. The queued action checks disposal again, since the instance may be
            // disposed before it runs.
            Application.Current?.Dispatcher?.BeginInvoke(
                DispatcherPriority.Background,
                new Action(() =>
                {
                    if (!IsDisposed && _isRendererInitialized)
                    {
                        UpdateLegendLastValues();
                        UpdateChart();
                        OnPropertyChanged(nameof(TotalHistoryPoints));
                    }
                }));
        }
        /// <summary>
        /// Callers must hold _dataLock, as FlushStatsToUI does. A buffer is created for an unknown
        /// key, for example one removed by a full rebuild. NaN and infinite values are skipped, so
        /// a series can have fewer points than its siblings.
        /// </summary>
        private void AddStatToHistory(string channelName, string statType, double timestamp, double value)
        {
            string seriesKey = GetSeriesKey(channelName, statType);
            if (!_trendData.TryGetValue(seriesKey, out var buffer))
            {
                buffer = new TrendSeriesBuffer(MAX_HISTORY_POINTS);
                _trendData[seriesKey] = buffer;
            }

            if (!double.IsNaN(value) && !double.IsInfinity(value))
            {
                buffer.Add(timestamp, value);
            }
        }

        /// <summary>
        /// Callers hold _dataLock. For example, now = 10000 with MaxHistorySeconds = 3600 drops
        /// every point before 6400 from all buffers, plotted or not.
        /// </summary>
        private void TrimOldData(double currentTime)
        {
            double minTime = currentTime - _viewportConfig.MaxHistorySeconds;
            foreach (var buffer in _trendData.Values)
            {
                buffer.TrimBefore(minTime);
            }
        }

        /// <summary>
        /// Builds a request from the current history and renders it on the calling thread. Both
        /// counters include failed renders. The average is logged only when the count is a multiple
        /// of 100 and that render succeeded; for example, 100 renders totalling 450 ms log 4.50 ms.
        /// </summary>
        protected override void UpdateChart()
        {
            if (_trendRenderer == null || !_isRendererInitialized) return;

            try
            {
                _updateStopwatch.Restart();

                var request = CreateRenderRequest();
                var result = _trendRenderer.Render(request);

                _updateStopwatch.Stop();
                _totalUpdates++;
                _totalTimeMs += _updateStopwatch.ElapsedMilliseconds;

                // Log periodique des performances
                if (result.Success && (_totalUpdates % 100) == 0)
                {
                    double avgMs = (double)_totalTimeMs / _totalUpdates;
                    DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                        $"📊 Perf: {avgMs:F2}ms/update, {result.PointsRendered} pts, {result.SeriesCount} séries");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur UpdateChart");
            }
        }

        /// <summary>
        /// Finds the data span of the visible configs at their selected statistic, then chooses the
        /// time window. With auto-scroll, the window is the last ViewportDurationSeconds ending at
        /// the newest point. Without auto-scroll, the viewer's viewport fractions are mapped onto
        /// the span. With no viewer, the window is left null.
        /// </summary>
        private TrendRenderRequest CreateRenderRequest()
        {
            double minTime = double.MaxValue, maxTime = double.MinValue;
            var theme = ThemeManager.Instance.CurrentChartTheme;

            lock (_dataLock)
            {
                foreach (var channel in _channelConfigs.Where(c => c.IsVisible))
                {
                    string funcType = channel.FunctionType ?? "Mean";
                    string seriesKey = GetSeriesKey(channel.ChannelName, funcType);

                    if (_trendData.TryGetValue(seriesKey, out var buffer) && buffer.Count > 0)
                    {
                        if (buffer.FirstTimestamp < minTime) minTime = buffer.FirstTimestamp;
                        if (buffer.LastTimestamp > maxTime) maxTime = buffer.LastTimestamp;
                    }
                }
            }

            // Without data the span is 0–1, and equal ends are widened by one second, so the span
            // is never zero.
            if (minTime == double.MaxValue) minTime = 0;
            if (maxTime == double.MinValue) maxTime = 1;
            if (maxTime <= minTime) maxTime = minTime + 1;

            double fullRange = maxTime - minTime;
            if (fullRange < 0.001) fullRange = 1;

            double? timeStart = null, timeEnd = null;

            // Example: data from 1000 to 2000 with a 300 s window gives 1700–2000. In manual mode
            // with ViewPortLeft 0.25 and ViewPortWidth 0.5, the same data gives 1250–1750.
            if (_viewportConfig.AutoScroll)
            {
                timeEnd = maxTime;
                timeStart = Math.Max(minTime, maxTime - _viewportConfig.ViewportDurationSeconds);
            }
            else if (_chartViewer != null)
            {
                timeStart = minTime + _chartViewer.ViewPortLeft * fullRange;
                timeEnd = minTime + (_chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth) * fullRange;
            }

            var request = new TrendRenderRequest
            {
                Title = Title,
                XAxisTitle = XAxisTitle,
                YAxisTitle = $"Value",  // ✅ Générique, l'unité est dans les tooltips
                ViewportDurationSeconds = _viewportConfig.ViewportDurationSeconds,
                AutoScrollX = _viewportConfig.AutoScroll,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled,
                MaxHistorySeconds = _viewportConfig.MaxHistorySeconds,
                TimeStart = timeStart,
                TimeEnd = timeEnd,
                FullRangeStart = minTime,
                FullRangeEnd = maxTime,
                // ✅ Couleurs du thème appliquées au rendu
                BackgroundColor = theme.BackgroundColor,
                PlotAreaColor = theme.PlotAreaColor,
                AxisColor = theme.AxisColor,
                GridColor = theme.GridColor,
                TextColor = theme.TextColor,
                Cursor1Color = theme.Cursor1Color,
                Cursor2Color = theme.Cursor2Color
            };

            // Only each visible config's FunctionType series is sent; the other eight statistics
            // stay in memory. Each series passes the arrays returned by GetTimestamps and
            // GetValues, the config's colour and its Y axis (y1 by default).
            lock (_dataLock)
            {
                foreach (var channel in _channelConfigs.Where(c => c.IsVisible))
                {
                    string funcType = channel.FunctionType ?? "Mean";
                    string seriesKey = GetSeriesKey(channel.ChannelName, funcType);

                    if (_trendData.TryGetValue(seriesKey, out var buffer) && buffer.Count > 0)
                    {
                        // ✅ Display name = ChannelName_FonctionType (sans unité dans le nom)
                        string displayName = $"{channel.ChannelName}_{GetStatisticDisplayName(funcType)}";

                        request.Series.Add(new TrendSeriesData
                        {
                            ChannelName = channel.ChannelName,
                            StatisticType = funcType,
                            DisplayName = displayName,
                            Timestamps = buffer.GetTimestamps(),
                            Values = buffer.GetValues(),
                            Color = channel.Color,
                            LineWidth = 1,
                            LineStyle = TrendLineStyle.Solid,
                            IsVisible = true,
                            IsFiltered = channel.IsFiltered,
                            IsVirtual = channel.IsVirtual,
                            YAxis = channel.YAxis ?? "y1"  // ✅ Passe le Y-axis du canal
                        });
                    }
                }
            }

            return request;
        }

        /// <summary>
        /// Gives Mean and Max a solid line, RMS dashes, P-P dots and Min dot-dash; any other type
        /// gets solid. The render requests built above set Solid directly.
        /// </summary>
        private TrendLineStyle GetLineStyleForStatistic(string statType)
        {
            return statType switch
            {
                "Mean" => TrendLineStyle.Solid,
                "RMS" => TrendLineStyle.Dashed,
                "P-P" => TrendLineStyle.Dotted,
                "Min" => TrendLineStyle.DotDash,
                "Max" => TrendLineStyle.Solid,
                _ => TrendLineStyle.Solid
            };
        }

        /// <summary>
        /// Weighted 75/25 mix per component, truncated to a byte. Channel (0, 100, 200) with
        /// statistic (220, 60, 60) gives (55, 90, 165).
        /// </summary>
        private Color BlendColors(Color channelColor, Color statColor)
        {
            return Color.FromRgb(
                (byte)(channelColor.R * 0.75 + statColor.R * 0.25),
                (byte)(channelColor.G * 0.75 + statColor.G * 0.25),
                (byte)(channelColor.B * 0.75 + statColor.B * 0.25));
        }

        /// <summary>
        /// Rebuilds the legend from _channelConfigs, in order, with one entry per config. Old items
        /// are detached first so stale entries cannot call back. Each entry gets its series key,
        /// which UpdateLegendLastValues uses, and the unit looked up by real channel name.
        /// LegendItems is a bound collection, so this has to run on the UI thread.
        /// </summary>
        private void CreateLegendItems()
        {
            foreach (var item in LegendItems)
            {
                item.VisibilityChanged -= OnLegendItemVisibilityChanged;
                item.YAxisChanged -= OnLegendItemYAxisChanged;
            }
            LegendItems.Clear();

            foreach (var channel in _channelConfigs)
            {
                // ✅ CRITICAL: Récupérer l'unité depuis le cache unifié via RealChannelName
                string realChannelName = channel.RealChannelName ?? channel.ChannelName.Replace(" (filtered)", "");
                string unit = _unifiedCache.GetChannelUnit(realChannelName);

                // ✅ CRITICAL: Récupérer la functionType DIRECTEMENT du canal
                string functionType = channel.FunctionType ?? "Mean";
                if (!ApplicationConstants.FunctionTypes.AllTypes.Contains(functionType))
                    functionType = "Mean";  // Fallback sûr

                // ✅ Display name = ChannelName_Function (sans unité)
                string displayNameOverride = $"{channel.ChannelName}_{GetStatisticDisplayName(functionType)}";
                string seriesKey = GetSeriesKey(channel.ChannelName, functionType);

                var legendItem = new LegendItemViewModel
                {
                    ItemId = channel.ItemId,
                    ChannelName = channel.ChannelName,
                    DisplayNameOverride = displayNameOverride,  // ✅ Séparé du nom/unité
                    SeriesKey = seriesKey,
                    Color = channel.Color,
                    IsVisible = channel.IsVisible,
                    IsVirtual = channel.IsVirtual,
                    IsFiltered = channel.IsFiltered,
                    YAxis = channel.YAxis ?? "y1",
                    FilterDetails = channel.FilterDetails
                };

                // ✅ CRITICAL: Passer l'unité depuis le cache unifié
                legendItem.Unit = unit;

                legendItem.VisibilityChanged += OnLegendItemVisibilityChanged;
                legendItem.YAxisChanged += OnLegendItemYAxisChanged;
                LegendItems.Add(legendItem);
            }

            OnPropertyChanged(nameof(ActiveChannelCount));
            OnPropertyChanged(nameof(LegendItems));
        }

        /// <summary>
        /// Hiding a series removes it from the next render request and from the data-span
        /// calculation, so the auto-scroll window can move.
        /// </summary>
        private void OnLegendItemVisibilityChanged(object sender, bool isVisible)
        {
            if (sender is LegendItemViewModel legendItem)
            {
                var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
                if (config != null)
                {
                    config.IsVisible = isVisible;
                    OnPropertyChanged(nameof(ActiveChannelCount));
                    UpdateChart();
                }
            }
        }

        /// <summary>
        /// Updates the live config, stores the choice in chart settings, then redraws. The item's
        /// ItemId decides where the setting is stored.
        /// </summary>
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

                    UpdateChart();
                }
            }
        }

        /// <summary>
        /// Filtered items are stored in TypeSpecificSettings as "FilteredYAxis_{itemId}", for
        /// example "FilteredYAxis_7_filtered", which LoadChannelsFromSettings reads back. For raw
        /// items, "_raw" is removed ("7_raw" becomes "7") and the current task's entry is matched
        /// by ChannelId or ChannelName. The settings are then written back through
        /// UpdateChartSettings, whether or not a channel matched.
        /// </summary>
        private void SaveYAxisToSettings(string itemId, string yAxis)
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                if (chartSettings == null) return;

                if (chartSettings.TypeSpecificSettings == null)
                    chartSettings.TypeSpecificSettings = new Dictionary<string, object>();

                if (itemId.Contains("_filtered"))
                {
                    // Pour les filtered items, créer une clé séparée
                    chartSettings.TypeSpecificSettings[$"FilteredYAxis_{itemId}"] = yAxis;
                }
                else
                {
                    var taskName = _unifiedCache.GetCurrentTaskName();
                    if (string.IsNullOrEmpty(taskName)) return;

                    if (chartSettings.ChannelsByTask != null &&
                        chartSettings.ChannelsByTask.TryGetValue(taskName, out var channelList))
                    {
                        string channelName = itemId.Replace("_raw", "");
                        var channelConfig = channelList.FirstOrDefault(c =>
                            c.ChannelId == channelName || c.ChannelName == channelName);
                        if (channelConfig != null)
                            channelConfig.YAxis = yAxis;
                    }
                }

                // Sauvegarder les changements
                _unifiedCache.UpdateChartSettings(ChartId, chartSettings);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur SaveYAxisToSettings");
            }
        }

        /// <summary>
        /// Runs on the dispatcher after each flush. It reads each legend item's buffer under
        /// _dataLock and keeps the previous value when the series is missing or empty.
        /// </summary>
        private void UpdateLegendLastValues()
        {
            lock (_dataLock)
            {
                foreach (var item in LegendItems)
                {
                    // ✅ OPTIMISED: Only update value, SeriesKey already correct from init
                    if (!string.IsNullOrEmpty(item.SeriesKey) &&
                        _trendData.TryGetValue(item.SeriesKey, out var buffer) &&
                        buffer.Count > 0)
                    {
                        item.LastValue = buffer.LastValue;
                    }
                }
            }
        }

        /// <summary>
        /// Only IsSelected changes trigger a rebuild; other property notifications from the
        /// selection entries are ignored.
        /// </summary>
        private void OnStatisticSelectionChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(StatisticSelection.IsSelected))
            {
                CreateLegendItems();
                UpdateChart();
            }
        }

        /// <summary>
        /// Ignores changes made while the viewer is raising its own viewport event. A right edge
        /// below 0.99 of the full range means the user scrolled back, so auto-scroll stops.
        /// Scrolling back to the end does not turn it on again here.
        /// </summary>
        private void OnScrollbarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingScrollbar || _chartViewer == null || _chartViewer.IsInViewPortChangedEvent)
                return;

            if (_chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth < 0.99)
                _viewportConfig.AutoScroll = false;
        }

        /// <summary>
        /// Any zoom (width under 0.999) or offset (left over 0.001) switches to manual mode, where
        /// CreateRenderRequest maps the viewer fractions instead of following new data. The chart
        /// is redrawn only when the event requests it.
        /// </summary>
        private void OnRendererViewPortChanged(object sender, ViewPortChangedEventArgs e)
        {
            if (_chartViewer == null) return;
            try
            {
                if (_chartViewer.ViewPortWidth < 0.999 || _chartViewer.ViewPortLeft > 0.001)
                    _viewportConfig.AutoScroll = false;

                if (e.NeedUpdateChart) UpdateChart();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur OnRendererViewPortChanged");
            }
        }

        /// <summary>
        /// Clicks outside the plot area are ignored. With only cursor 1 enabled, a click places
        /// cursor 1. Whenever cursor 2 is enabled, a click places cursor 2, whether or not cursor 1
        /// is on.
        /// </summary>
        private void OnRendererMouseClicked(object sender, ChartMouseEventArgs e)
        {
            if (!e.IsInPlotArea) return;
            if (IsCursor1Enabled && !IsCursor2Enabled) UpdateCursorPosition(1, e.DataX);
            else if (IsCursor2Enabled) UpdateCursorPosition(2, e.DataX);
        }

        private void OnRendererMouseMoved(object sender, ChartMouseEventArgs e) { }

        /// <summary>
        /// Double-clicking the plot returns to auto-scroll over the full viewer width with the
        /// configured window. The next render then follows the newest data.
        /// </summary>
        private void OnRendererMouseDoubleClicked(object sender, ChartMouseEventArgs e)
        {
            _viewportConfig.AutoScroll = true;
            if (_chartViewer != null)
            {
                _chartViewer.ViewPortLeft = 0;
                _chartViewer.ViewPortWidth = 1;
                _chartViewer.updateViewPort(true, false);
            }
            _trendRenderer?.SetAutoScroll(true, _viewportConfig.ViewportDurationSeconds);
            OnPropertyChanged(nameof(ViewportConfig));
        }

        /// <summary>
        /// Applies cursor positions, formatted times and per-channel values synchronously on the UI
        /// thread. Position and time update only for an enabled cursor with a valid X. A value list
        /// is replaced by a new collection when values arrive, cleared when its cursor is disabled,
        /// and otherwise left unchanged. The delta list is cleared unless both cursors are enabled
        /// and deltas arrived.
        /// </summary>
        private void OnCursorDeltasChanged(object sender, CursorDeltaData e)
        {
            if (e == null) return;

            Application.Current?.Dispatcher?.Invoke(() =>
            {
                // ✅ Cursor 1 position + tooltips
                if (IsCursor1Enabled && !double.IsNaN(e.Cursor1X))
                {
                    Cursor1XFormatted = TimeHelper.FormatCTimeAsLocalTime(e.Cursor1X);
                    if (Cursor1 != null) Cursor1.XPosition = e.Cursor1X;
                    // Notifier la propriété Tooltip dérivée
                    OnPropertyChanged(nameof(Cursor1Tooltip));
                }

                // ✅ Cursor 2 position + tooltips
                if (IsCursor2Enabled && !double.IsNaN(e.Cursor2X))
                {
                    Cursor2XFormatted = TimeHelper.FormatCTimeAsLocalTime(e.Cursor2X);
                    if (Cursor2 != null) Cursor2.XPosition = e.Cursor2X;
                    // Notifier la propriété Tooltip dérivée
                    OnPropertyChanged(nameof(Cursor2Tooltip));
                }

                // ✅ Delta temps
                if (IsCursor1Enabled && IsCursor2Enabled && !double.IsNaN(e.DeltaX))
                    DeltaXFormatted = TimeHelper.FormatDeltaCTime(e.DeltaX);
                else
                    DeltaXFormatted = "--";

                // ✅ Cursor 1 values
                if (IsCursor1Enabled && e.Cursor1Values != null && e.Cursor1Values.Count > 0)
                {
                    var legendValues = new ObservableCollection<KeyValuePair<string, double>>();
                    foreach (var kvp in e.Cursor1Values)
                    {
                        legendValues.Add(new KeyValuePair<string, double>(kvp.Key, kvp.Value));
                    }
                    Cursor1ChannelValues = legendValues;
                }
                else if (!IsCursor1Enabled)
                {
                    Cursor1ChannelValues.Clear();
                }

                // ✅ Cursor 2 values
                if (IsCursor2Enabled && e.Cursor2Values != null && e.Cursor2Values.Count > 0)
                {
                    var legendValues = new ObservableCollection<KeyValuePair<string, double>>();
                    foreach (var kvp in e.Cursor2Values)
                    {
                        legendValues.Add(new KeyValuePair<string, double>(kvp.Key, kvp.Value));
                    }
                    Cursor2ChannelValues = legendValues;
                }
                else if (!IsCursor2Enabled)
                {
                    Cursor2ChannelValues.Clear();
                }

                // ✅ Delta values
                if (IsCursor1Enabled && IsCursor2Enabled && e.ChannelDeltas != null && e.ChannelDeltas.Count > 0)
                {
                    var legendValues = new ObservableCollection<KeyValuePair<string, double>>();
                    foreach (var kvp in e.ChannelDeltas)
                    {
                        legendValues.Add(new KeyValuePair<string, double>(kvp.Key, kvp.Value));
                    }
                    DeltaChannelValues = legendValues;
                }
                else
                {
                    DeltaChannelValues.Clear();
                }

                // ✅ Visibility summary
                AnyCursorActive = IsCursor1Enabled || IsCursor2Enabled;
                BothCursorsActive = IsCursor1Enabled && IsCursor2Enabled;
            });
        }
        /// <summary>
        /// Forwards to the renderer only. The view model's zoom-mode flags and the viewer's mouse
        /// usage are left unchanged.
        /// </summary>
        public override void SetZoomModeActive(bool isActive)
        {
            _trendRenderer?.SetZoomModeActive(isActive);
        }
        /// <summary>
        /// Calls itself again on the UI thread when invoked from another thread, because it shows a
        /// save dialog and uses the viewer's chart. It needs a chart the viewer has already
        /// produced. The default file name is "{Title}_yyyyMMdd_HHmmss". makeChart writes the
        /// current chart to the chosen path, and any exception is shown through the dialog service.
        /// </summary>
        protected override void ExecuteExportToImage(object parameter)
        {
            if (Application.Current?.Dispatcher?.CheckAccess() == false)
            {
                Application.Current.Dispatcher.Invoke(() => ExecuteExportToImage(parameter));
                return;
            }

            if (_chartViewer?.Chart == null) return;

            try
            {
                var saveDialog = new SaveFileDialog
                {
                    Filter = "PNG Image|*.png|JPEG Image|*.jpg|PDF Document|*.pdf",
                    FilterIndex = 1,
                    FileName = $"{Title}_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".png"
                };

                var owner = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                if (saveDialog.ShowDialog(owner) == true)
                {
                    _chartViewer.Chart.makeChart(saveDialog.FileName);
                    _dialogService.ShowInfo($"Image saved!\n\n{saveDialog.FileName}", "Success");
                }
            }
            catch (Exception ex)
            {
                _dialogService.ShowError($"Error:\n{ex.Message}", "Error");
            }
        }

/// <summary>
/// True once the renderer is ready, at least one config exists and some buffer holds a point,
/// whether that statistic is plotted or not.
/// </summary>
protected override bool CanExportToExcel()
{
    if (_isRendererInitialized && _channelConfigs.Count > 0 && _trendData != null)
        return _trendData.Values.Any(b => b.Count > 0);
    return false;
}

/// <summary>
/// Steps: builds the default name "{project}_{title}_{yyyyMMdd_HHmmss}.xlsx" from sanitised parts,
/// shows the save dialog, opens a progress window, takes the data snapshot on the dispatcher,
/// writes the workbook on a thread-pool task, then offers to open the file. The inner catch closes
/// the progress window and rethrows, so the outer catch logs the error and shows it.
/// </summary>
protected override async Task ExecuteExportToExcelAsync()
{
    try
    {
        // Générer un nom de fichier par défaut
        string safeProject = GetSafeProjectName();
        string safeTitle = GetSafeFileName(Title);
        string dateStr = DateTime.Now.ToString("yyyyMMdd_HHmmss");
        string defaultFileName = $"{safeProject}_{safeTitle}_{dateStr}.xlsx";

        DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel", $"📊 Export Excel - Nom fichier: {defaultFileName}");

        var saveDialog = new SaveFileDialog
        {
            Title = "Exporter les données vers Excel",
            Filter = "Fichier Excel (*.xlsx)|*.xlsx",
            DefaultExt = ".xlsx",
            FileName = defaultFileName
        };

        if (saveDialog.ShowDialog() != true) return;

        string filePath = saveDialog.FileName;

        // ✅ Afficher dialogue de progression pendant l'export
        var progressWindow = ShowProgressDialog("Export en cours...", "Préparation des données...");

        try
        {
            // ✅ Récupérer les données sur le thread UI avec retry automatique
            ChartExportData exportData = null;
            // The snapshot is taken on the dispatcher because it reads the viewer's viewport.
            // PrepareExportDataWithRetry's sleeps between attempts therefore also run on that
            // thread.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                exportData = PrepareExportDataWithRetry(10);
            });
            
            // A null result or an empty channel list means no selected series had finite points
            // inside the exported time range.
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

            // ✅ Exporter sur un thread background
            var result = await System.Threading.Tasks.Task.Run(() =>
            {
                // The export service runs off the UI thread on exportData, a local object that
                // nothing else holds meanwhile.
                var exportService = new ChartExcelExportService();
                return exportService.ExportToExcel(exportData, filePath);
            });

            CloseProgressDialog(progressWindow);

            if (result.Success)
            {
                var openResult = MessageBox.Show(
                    $"Export réussi !\n\nFichier: {result.FilePath}\n" +
                    $"Points exportés: {result.PointsExported:N0}\n\n" +
                    $"Ouvrir le fichier ?",
                    "Export Excel",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Information);

                if (openResult == MessageBoxResult.Yes)
                {
                    try
                    {
                        // UseShellExecute lets the operating system open the .xlsx with its
                        // associated application. A failure to open is only logged.
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = result.FilePath,
                            UseShellExecute = true
                        });
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "TrendChartViewModel", $"⚠️ Impossible d'ouvrir le fichier: {ex.Message}");
                    }
                }
            }
            else
            {
                MessageBox.Show($"Erreur lors de l'export:\n{result.ErrorMessage}", "Erreur",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        catch
        {
            CloseProgressDialog(progressWindow);
            throw;
        }
    }
    catch (Exception ex)
    {
        DebugHelper.LogException("TrendChartViewModel", ex, "Erreur export Excel");
        MessageBox.Show($"Erreur: {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
    }
}

/// <summary>
/// Prépare les données avec retry automatique pour éviter NULL
/// </summary>
private ChartExportData PrepareExportDataWithRetry(int maxRetries = 10)
{
    // Retries until a snapshot contains at least one series with timestamps. Waits grow by 100 ms
    // per attempt, 100 + 200 + … + 900 = 4500 ms in total for ten attempts, and run on the calling
    // thread. Returns null after the last attempt.
    for (int attempt = 1; attempt <= maxRetries; attempt++)
    {
        try
        {
            var data = PrepareExportDataSnapshot();
            
            if (data != null && data.Channels.Any() && 
                data.Channels.Any(ch => ch.Timestamps?.Length > 0))
            {
                DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                    $"✅ Données préparées: {data.Channels.Count} séries, " +
                    $"{data.TotalPoints} points (tentative {attempt})");
                return data;
            }
            
            // Attendre avant retry
            if (attempt < maxRetries)
                System.Threading.Thread.Sleep(100 * attempt);
        }
        catch (Exception ex)
        {
            DebugHelper.Log(DebugLevel.Warning, "TrendChartViewModel",
                $"⚠️ Tentative {attempt} échouée: {ex.Message}");
            
            if (attempt < maxRetries)
                System.Threading.Thread.Sleep(100 * attempt);
        }
    }
    
    DebugHelper.Log(DebugLevel.Error, "TrendChartViewModel",
        $"❌ Échec après {maxRetries} tentatives");
    
    return null;
}

/// <summary>
/// Prépare les données d'export sur le thread UI
/// </summary>
private ChartExportData PrepareExportDataSnapshot()
{
    // Récupérer le viewport sur le thread UI
    double viewportStart = 0;
    // The defaults, 0 to double.MaxValue, export every point. With a ready viewer, the bounds
    // become the x values at the left and right edges of its current viewport, whether
    // auto-scrolling or zoomed. Any failure reverts to the full range.
    double viewportEnd = double.MaxValue;

    try
    {
        if (_chartViewer != null && _isRendererInitialized)
        {
            viewportStart = _chartViewer.getValueAtViewPort("x", _chartViewer.ViewPortLeft);
            viewportEnd = _chartViewer.getValueAtViewPort("x", _chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth);
        }
    }
    catch
    {
        viewportStart = 0;
        viewportEnd = double.MaxValue;
    }

    // A missing ChartId is replaced by a new GUID for this export only.
    var exportData = new ChartExportData
    {
        ChartTitle = this.Title ?? "Trend Chart",
        ChartType = this.ChartType.ToString(),
        ChartId = this.ChartId ?? Guid.NewGuid().ToString(),
        ViewportStart = viewportStart,
        ViewportEnd = viewportEnd
    };

    // Every config is considered, hidden ones included, each with only its selected statistic and
    // only the points inside the viewport bounds. Configs with no points in range are skipped.
    lock (_dataLock)
    {
        foreach (var channelConfig in _channelConfigs)
        {
            string funcType = channelConfig.FunctionType ?? "Mean";
            string seriesKey = GetSeriesKey(channelConfig.ChannelName, funcType);

            if (!_trendData.TryGetValue(seriesKey, out var buffer) || buffer.Count == 0)
                continue;

            // Copie rapide des données
            double[] ctimes = buffer.GetTimestamps();
            double[] values = buffer.GetValues();

            if (ctimes == null || values == null || ctimes.Length == 0)
                continue;

            // Colour is written as #RRGGBB with alpha dropped, so (0, 100, 200) becomes "#0064C8".
            string colorHex = $"#{channelConfig.Color.R:X2}{channelConfig.Color.G:X2}{channelConfig.Color.B:X2}";
            string displayName = $"{channelConfig.ChannelName}_{GetStatisticDisplayName(funcType)}";

            var filteredData = FilterDataToViewport(ctimes, values, exportData.ViewportStart, exportData.ViewportEnd);

            if (filteredData.ctimes.Length > 0)
            {
                exportData.Channels.Add(new ChannelExportData
                {
                    Name = displayName,
                    Unit = "",
                    Color = colorHex,
                    Timestamps = filteredData.ctimes,
                    DateTimeTimestamps = filteredData.dates,
                    Values = filteredData.values
                });
                
                DebugHelper.Log(DebugLevel.Debug, "TrendChartViewModel",
                    $"📊 Série {displayName}: {filteredData.ctimes.Length} points dans viewport");
            }
        }
    }

    return exportData;
}

        /// <summary>
        /// Keeps samples whose time lies within the bounds widened by 0.001 on each side and whose
        /// value is finite. Each kept chart time is paired with its DateTime from Chart.NTime. When
        /// the arrays differ in length, only the shorter length is read. Null input yields three
        /// empty arrays.
        /// </summary>
        private (double[] ctimes, DateTime[] dates, double[] values) FilterDataToViewport(
            double[] ctimes, double[] values, double viewportStart, double viewportEnd)
        {
            if (ctimes == null || values == null)
                return (Array.Empty<double>(), Array.Empty<DateTime>(), Array.Empty<double>());
            var filteredCTimes = new List<double>();
            var filteredDates = new List<DateTime>();
            var filteredValues = new List<double>();

            int count = Math.Min(ctimes.Length, values.Length);

            for (int i = 0; i < count; i++)
            {
                double ctime = ctimes[i];

                if (ctime >= viewportStart - 0.001 && ctime <= viewportEnd + 0.001)
                {
                    if (!double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                    {
                        filteredCTimes.Add(ctime);
                        filteredDates.Add(Chart.NTime(ctime));
                        filteredValues.Add(values[i]);
                    }
                }
            }

            return (filteredCTimes.ToArray(), filteredDates.ToArray(), filteredValues.ToArray());
        }
        /// <summary>
        /// Builds a small topmost tool window holding the message and an indeterminate progress
        /// bar, and records it in _progressWindow. It has to run on the UI thread.
        /// </summary>
        private Window ShowProgressDialog(string title, string message)
        {
            var progressWindow = new Window
            {
                Title = title,
                Width = 350,
                Height = 120,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };

            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Center
            };

            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = message,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var progressBar = new System.Windows.Controls.ProgressBar
            {
                IsIndeterminate = true,
                Height = 20,
                Width = 280
            };

            panel.Children.Add(textBlock);
            panel.Children.Add(progressBar);
            progressWindow.Content = panel;

            _progressWindow = progressWindow;

            progressWindow.Show();
            // Dispatcher.Invoke with an empty Background-priority action returns only after
            // higher-priority work, including layout and rendering, has run. The window is
            // therefore painted before the export continues.
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() => { }));

            return progressWindow;
        }

        /// <summary>
        /// Replaces the text of the first TextBlock in the window's StackPanel. Windows with other
        /// content are left unchanged.
        /// </summary>
        private void UpdateProgressDialog(Window window, string message)
        {
            if (window == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                if (window.Content is System.Windows.Controls.StackPanel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        if (child is System.Windows.Controls.TextBlock textBlock)
                        {
                            textBlock.Text = message;
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Exceptions from closing are swallowed, and the stored reference is cleared afterwards.
        /// </summary>
        private void CloseProgressDialog(Window window)
        {
            if (window == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                try { window.Close(); } catch { }
            });

            _progressWindow = null;
        }

        /// <summary>
        /// Falls back to "Projet" when the cache returns no name or throws.
        /// </summary>
        private string GetSafeProjectName()
        {
            try
            {
                var projectName = _unifiedCache.GetCurrentProjectName() ?? "Projet";
                return GetSafeFileName(projectName);
            }
            catch
            {
                return "Projet";
            }
        }

        /// <summary>
        /// Replaces invalid file-name characters and common punctuation, space included, with "_".
        /// It then collapses runs of underscores, trims them from both ends and cuts the result to
        /// 100 characters. "Trend (5 min): A" becomes "Trend_5_min_A". Blank input gives
        /// "Sans_Nom", and input made only of replaced characters gives "Export".
        /// </summary>
        private string GetSafeFileName(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return "Sans_Nom";

            char[] invalidChars = System.IO.Path.GetInvalidFileNameChars();

            // Autres caractères à remplacer
            char[] additionalInvalidChars = new char[]
            {
        ' ', '.', ',', ';', ':', '!', '?', '\'', '"',
        '(', ')', '[', ']', '{', '}', '/', '\\', '|',
        '<', '>', '*', '&', '%', '$', '#', '@', '=', '+',
        '`', '~', '^'
            };
            char[] allInvalidChars = invalidChars.Concat(additionalInvalidChars).Distinct().ToArray();

            var sb = new System.Text.StringBuilder(input.Length);
            foreach (char c in input)
            {
                sb.Append(allInvalidChars.Contains(c) ? '_' : c);
            }

            string result = sb.ToString();
            while (result.Contains("__")) result = result.Replace("__", "_");
            result = result.Trim('_');
            if (result.Length > 100) result = result.Substring(0, 100);

            return string.IsNullOrWhiteSpace(result) ? "Export" : result;
        }
        /// <summary>
        /// Handler for the cache's task and sample-rate event. A null, empty or unchanged task name
        /// is ignored, so a change of sample rate alone does not reload. Otherwise it empties the
        /// history buffers, keeping their keys, and reloads channels for the new task. It is
        /// declared async void but awaits nothing, so it finishes before returning to the code that
        /// raised the event.
        /// </summary>
        private async void OnTaskChanged(object sender, ConfigurationChangedEventArgs<TaskAndSampleRateConfig> e)
        {
            var newTaskName = e.NewValue?.SelectedTask;
            if (string.IsNullOrEmpty(newTaskName) || newTaskName == CurrentTask) return;

            CurrentTask = newTaskName;

            try
            {
                IsLoading = true;
                ClearAllData();
                LoadChannelsFromSettings();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur OnTaskChanged");
            }
            finally
            {
                IsLoading = false;
            }
        }

        /// <summary>
        /// Reacts only to this chart's settings. The reload is posted at ApplicationIdle priority,
        /// so it runs after pending input and rendering. The flag makes any settings change raised
        /// during that reload return immediately, which prevents a reload loop.
        /// </summary>
        private void OnChartSettingsChanged(object sender, ChartSettingsChangedEventArgs e)
        {
            if (e.ChartId != ChartId || _isUpdatingFromSettings) return;

            // Débounce: attendre la fin de la modif
            System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _isUpdatingFromSettings = true;
                try
                {
                    LoadChannelsFromSettings();
                }
                finally
                {
                    _isUpdatingFromSettings = false;
                }
            }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }
    /// <summary>
    /// Posts the change to the dispatcher and applies it to the settings view model if it is a
    /// TrendChartSettingsViewModel. Added balance-angle channels pass their reference channel,
    /// signal channel and phase offset. Added UnitVectorX and UnitVectorY channels use the generic
    /// method, and other added types are ignored. Every removal goes through RemoveVirtualChannel.
    /// </summary>
    private void OnVirtualChannelChanged(object sender, VirtualChannelEventArgs e)
{
    try
    {
        Application.Current.Dispatcher.InvokeAsync(() =>
        {
            try
            {
                if (SettingsViewModel is TrendChartSettingsViewModel trendSettings)
                {
                    if (e.IsAdded)
                    {
                        // Router vers la bonne méthode selon le type
                        if (e.SignalType == VirtualSignalType.BalanceAngle)
                        {
                            trendSettings.AddVirtualBalanceAngleChannel(
                                e.VirtualChannelName,
                                e.ReferenceChannel,
                                e.SignalChannel,
                                e.PhaseOffsetDegrees);
                        }
                        else if (e.SignalType == VirtualSignalType.UnitVectorX ||
                                 e.SignalType == VirtualSignalType.UnitVectorY)
                        {
                            // UnitVectorX/Y - utiliser la méthode existante
                            trendSettings.AddVirtualChannel(e.VirtualChannelName, e.SignalType);
                        }
                    }
                    else
                        trendSettings.RemoveVirtualChannel(e.VirtualChannelName);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur dans Dispatcher");
            }
        });
    }
    catch (Exception ex)
    {
        DebugHelper.LogException("TrendChartViewModel", ex, "Erreur OnVirtualChannelChanged");
    }
}
        
        /// <summary>
        /// Public redraw entry point. Like UpdateChart, it does nothing until the renderer is
        /// ready.
        /// </summary>
        public void RefreshChart() => UpdateChart();

        /// <summary>
        /// Empties every buffer but keeps the dictionary keys and the channel configs, so plotting
        /// resumes under the same series keys. Statistics already waiting in _statsBuffer are kept.
        /// </summary>
        public void ClearAllData()
        {
            lock (_dataLock)
            {
                foreach (var buffer in _trendData.Values)
                {
                    buffer.Clear();
                }
            }
            _acquisitionStartTime = DateTime.MinValue;
            OnPropertyChanged(nameof(TotalHistoryPoints));
        }

        /// <summary>
        /// Resets history and the start time, and loads channels if none are configured yet,
        /// ignoring any error from that load. It then starts flushing, with the first tick after
        /// 2000 ms and then every 2000 ms. A disposed instance does not restart the timer.
        /// </summary>
        public void OnAcquisitionStarted()
        {
            _acquisitionStartTime = DateTime.Now;

            lock (_dataLock)
            {
                foreach (string key in _trendData.Keys.ToList())
                {
                    if (_trendData[key] != null)
                    {
                        _trendData[key].Clear();
                    }
                }
            }

            lock (_updateLock) { _updatePending = false; }

            if (_channelConfigs.Count == 0)
            {
                try { LoadChannelsFromSettings(); }
                catch { }
            }

            if (!IsDisposed)
                _updateTimer.Change(2000, 2000);

            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                $"✅ OnAcquisitionStarted: {_channelConfigs.Count} canaux, timer démarré");
        }

        /// <summary>
        /// Stops flushing but keeps all history, so the chart can still be scrolled and exported
        /// after a stop. Statistics buffered after the last tick stay in _statsBuffer.
        /// </summary>
        public void OnAcquisitionStopped()
        {
            _updateTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_updateLock) { _updatePending = false; }

            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel",
                $"⏹️ Acquisition arrêtée - {TotalHistoryPoints} points");
        }

        /// <summary>
        /// Channels are loaded before the base class applies its own settings and subscriptions. An
        /// exception from either step is logged.
        /// </summary>
        public override void ApplySettingsAndSubscriptions()
        {
            try
            {
                LoadChannelsFromSettings();
                base.ApplySettingsAndSubscriptions();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur ApplySettingsAndSubscriptions");
            }
        }

        #region ISuspendable Implementation
        /// <summary>
        /// Reports the pause manager's global pause state, not whether Suspend was called on this
        /// chart.
        /// </summary>
        public bool IsSuspended => _pauseManagerService.IsGlobalPaused;

        /// <summary>
        /// Stops receiving snapshots and flushing. History and renderer are kept, so Resume can
        /// redraw at once.
        /// </summary>
        public void Suspend()
        {
            if (_signalBroadcaster != null)
            {
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
            }
            _updateTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            lock (_updateLock) { _updatePending = false; }
            
            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel", $"💤 Trend suspendu: {Title} (ID: {ChartId})");
        }

        /// <summary>
        /// Counterpart of Suspend. The flush timer restarts here unless the instance is disposed,
        /// whether or not acquisition is running.
        /// </summary>
        public void Resume()
        {
            // 1. ABONNEMENT INCONDITIONNEL
            if (_signalBroadcaster != null)
            {
                // Removing before adding leaves exactly one subscription, even when Resume runs
                // without an earlier Suspend.
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
            }
            
            // 2. Nettoyer les buffers
            lock (_updateLock) { _updatePending = false; }
            
            // 3. Réarmer le timer AVANT le rendu
            if (!IsDisposed)
                _updateTimer.Change(2000, 2000);
            
            // 4. Premier rendu
            if (_isRendererInitialized && _channelConfigs.Count > 0)
            {
                Application.Current?.Dispatcher?.BeginInvoke(DispatcherPriority.Background, new Action(() => UpdateChart()));
            }
            
            DebugHelper.Log(DebugLevel.Info, "TrendChartViewModel", $"▶️ Trend repris: {Title} (ID: {ChartId})");
        }
        #endregion

        protected override void OnPaused()
        {
            base.OnPaused();
        }

        protected override void OnResumed()
        {
            base.OnResumed();
        }

        /// <summary>
        /// Returns at once if already disposed. Otherwise it detaches from every event source this
        /// instance subscribed to, disposes the timer and the renderer, and drops history and
        /// configs. The timer is disposed first, which stops further scheduled ticks. Errors are
        /// logged, and base.Dispose runs in every case.
        /// </summary>
        public override void Dispose()
        {
            if (IsDisposed) return;
            try
            {
                ThemeManager.Instance.ThemeChanged -= OnThemeChanged;
                _updateTimer?.Dispose();
                _statsBuffer?.Clear();

                if (_chartSettings != null)
                    _chartSettings.PropertyChanged -= ChartSettings_PropertyChanged;

                if (_signalBroadcaster != null)
                    _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;

                if (_unifiedCache != null)
                {
                    _unifiedCache.TaskAndSampleRateChanged -= OnTaskChanged;
                    _unifiedCache.ChartSettingsChanged -= OnChartSettingsChanged;
                }

                VirtualChannelEventAggregator.VirtualChannelChanged -= OnVirtualChannelChanged;

                foreach (var stat in SelectedStatistics)
                    stat.PropertyChanged -= OnStatisticSelectionChanged;

                foreach (var item in LegendItems)
                {
                    item.VisibilityChanged -= OnLegendItemVisibilityChanged;
                    item.YAxisChanged -= OnLegendItemYAxisChanged;
                }
                LegendItems.Clear();

                if (_trendRenderer != null)
                {
                    _trendRenderer.MouseClicked -= OnRendererMouseClicked;
                    _trendRenderer.MouseMoved -= OnRendererMouseMoved;
                    _trendRenderer.MouseDoubleClicked -= OnRendererMouseDoubleClicked;
                    _trendRenderer.ViewPortChanged -= OnRendererViewPortChanged;
                    _trendRenderer.CursorDeltasChanged -= OnCursorDeltasChanged;
                    _trendRenderer.XAxisDoubleClicked -= OnXAxisDoubleClicked;
                    _trendRenderer.Dispose();
                    _trendRenderer = null;
                }

                if (_scrollBar != null)
                    _scrollBar.ValueChanged -= OnScrollbarValueChanged;

                lock (_dataLock) { _trendData.Clear(); _channelConfigs.Clear(); }
                _isRendererInitialized = false;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur dispose");
            }
            base.Dispose();
        }

        /// <summary>
        /// Null is ignored and the current settings are kept. Otherwise the filter-property
        /// subscription moves from the old settings object to the new one.
        /// </summary>
        public void SetChartSettings(BaseChartSettingsViewModel settings)
        {
            if (settings == null) return;
            if (_chartSettings != null)
                _chartSettings.PropertyChanged -= ChartSettings_PropertyChanged;

            _chartSettings = settings;
            _chartSettings.PropertyChanged += ChartSettings_PropertyChanged;
        }

        /// <summary>
        /// Only the three filter-related property names trigger ReconfigureFilters; all other
        /// settings changes are ignored here.
        /// </summary>
        private void ChartSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "FilterAllChannels" ||
                e.PropertyName == "IsFilterActive" ||
                e.PropertyName == "Filter")
            {
                try { ReconfigureFilters(); }
                catch (Exception ex)
                {
                    DebugHelper.LogException("TrendChartViewModel", ex, "Erreur ChartSettings_PropertyChanged");
                }
            }
        }

        /// <summary>
        /// Reconfigures the statistics processor with the sample rate read at this moment,
        /// refreshes FilterDetails on the filtered configs and restores each config's Y axis from
        /// the current legend by ItemId. It then calls LoadChannelsFromSettings, which compares
        /// those configs with the stored settings and patches or rebuilds them.
        /// </summary>
        public void ReconfigureFilters()
        {
            try
            {
                var chartSettings = _unifiedCache.GetChartSettings(ChartId);
                if (chartSettings == null)
                    return;

                // Recalculer le SampleRate au moment du changement de filtre
                // (pas au démarrage, car on peut ne pas être connecté à ce moment)
                double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
                _statisticsProcessor.ConfigureFromSettings(chartSettings, this.CurrentTask, sampleRate);

                // ✅ Préserver les Y-axis overrides AVANT recréation
                var preservedYAxis = new Dictionary<string, string>();
                foreach (var item in LegendItems)
                {
                    preservedYAxis[item.ItemId] = item.YAxis;
                }

                // ✅ Recréer les FilterDetails
                var filterDetails = GetFilterDetails();
                foreach (var channel in _channelConfigs)
                {
                    channel.FilterDetails = channel.IsFiltered ? filterDetails : null;

                    // Restaurer le Y-axis préservé
                    if (preservedYAxis.TryGetValue(channel.ItemId, out var yAxis))
                    {
                        channel.YAxis = yAxis;
                    }
                }

                LoadChannelsFromSettings();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartViewModel", ex, "Erreur ReconfigureFilters");
            }
        }
    }
}
