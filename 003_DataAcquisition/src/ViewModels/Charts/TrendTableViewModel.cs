using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.ObjectModel;
using DataAcquisition.Constants;
using DataAcquisition.DataStructures;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Harmonics;
using DataAcquisition.Processing.Statistics;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.Processing;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Views.CustomMessageWindows;
using ICommand = System.Windows.Input.ICommand;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// Table view model that implements ISuspendable. Suspend and Resume only detach or attach the
    /// snapshot handler and stop or start the timer; IsSuspended itself reflects the pause
    /// manager's global pause, not whether Suspend was called.
    /// </summary>
    public class TrendTableViewModel : BaseChartViewModel, ISuspendable
    {
        // === SERVICES ===
        private readonly IDataAcquisitionService _dataService;
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IChannelCacheService _channelCache;
        private readonly IDialogService _dialogService;
        private readonly IPauseManagerService _pauseManagerService;
        private BaseChartSettingsViewModel _chartSettings;
        /// <summary>
        /// Static, so parsed colours are shared by every TrendTable instance. The concurrent
        /// dictionary lets the timer thread and the UI thread parse colours through
        /// ParseColorOptimized without extra locking.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Color> _colorCache = new();
        private readonly SignalBroadcaster _signalBroadcaster;
        private readonly VirtualSignalCalculator _virtualCalculator;
        private readonly StatisticsProcessor _statisticsProcessor;

        // === TIMER ET VARIABLES ===
        private readonly Timer _updateTimer;
        private const int DEBOUNCE_MS = 500;

        // === VARIABLES DE CONTRÔLE ===
        private bool _isLoading;
        private string _currentTask;

        /// <summary>
        /// Holds up to 50 consolidated snapshots per statistics key between two UI flushes. It is
        /// written from the snapshot handler and read by the timer callback, so all of its members
        /// lock internally.
        /// </summary>
        private readonly StatsAccumulator _statsAccumulator = new(50);
        /// <summary>
        /// Set on the timer thread when a flush is queued and cleared on the UI thread when that
        /// flush ends. While it is true, later timer ticks return at once, so at most one flush
        /// waits in the dispatcher queue.
        /// </summary>
        private volatile bool _flushPending = false;
        private const int SNAPSHOT_PROCESS_EVERY = 5; // ~5 ms * 5 = toutes les 25 ms (~40 Hz)
        /// <summary>
        /// Counts incoming snapshots. At SNAPSHOT_PROCESS_EVERY it is reset to zero and the
        /// snapshot is processed. Task changes, acquisition start or stop, and Resume also reset it
        /// so that counting restarts cleanly.
        /// </summary>
        private int _snapshotCounter = 0;
        private const int PM_UPDATE_STEP = 3;
        private int _pmUpdateCounter = 0;
        /// <summary>
        /// True while settings from a ChartSettingsChanged event or RefreshFromCache are applied on
        /// the UI thread. OnChartSettingsChanged ignores events that arrive during that window.
        /// </summary>
        private bool _isUpdatingFromSettings = false;
        private readonly Stopwatch _updateStopwatch = new();
        /// <summary>
        /// True while UpdateAllChannelFilterStatus writes rows programmatically.
        /// ChannelRow_PropertyChanged and SaveFilterSelectionToCache check it, so writing
        /// IsFilterSelected from the settings is not saved back into the same settings.
        /// </summary>
        private volatile bool _isUpdatingFilterStatus = false;
        private int _decimalPlaces = 4;
        /// <summary>
        /// Cached answer from RefreshFilterCache. It decides in OnSignalSnapshotReceived whether
        /// filtered statistics must be computed locally and whether the accumulator keeps a window
        /// or only the latest snapshot. It is volatile because it is written on several threads and
        /// read on the snapshot thread.
        /// </summary>
        private volatile bool _hasActiveFilter;
        /// <summary>
        /// Cleared by OnAcquisitionStarted. The first flush after a start sets it again and logs
        /// forceRefresh as true.
        /// </summary>
        private bool _firstUpdateDone;

        // === PROPRIÉTÉS OBSERVABLES ===
        public bool IsSuspended => _pauseManagerService.IsGlobalPaused;
        /// <summary>
        /// Stops streaming without disposing anything. It unsubscribes from the broadcaster and
        /// parks the timer, because Change(-1, -1) is Timeout.Infinite for both due time and
        /// period. It also drops the pending flag so a flush is not left blocked after a later
        /// Resume.
        /// </summary>
        public void Suspend()
        {
            if (_signalBroadcaster != null)
            {
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
            }
            _updateTimer?.Change(-1, -1);
            _flushPending = false;
            DebugHelper.Log(DebugLevel.Info, "TrendTableViewModel", $"💤 TrendTable suspendu: {Title} (ID: {ChartId})");
        }
        /// <summary>
        /// Removes the handler before adding it again, so calling Resume twice or calling it
        /// without a Suspend never subscribes twice. The timer restarts with a 2000 ms delay and
        /// 2000 ms period unless the view model is disposed.
        /// </summary>
        public void Resume()
        {
            if (_signalBroadcaster != null)
            {
                _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
            }
            _flushPending = false;
            _snapshotCounter = 0;
            if (!IsDisposed) _updateTimer.Change(2000, 2000);
            DebugHelper.Log(DebugLevel.Info, "TrendTableViewModel", $"▶️ TrendTable repris: {Title} (ID: {ChartId})");
        }
        /// <summary>
        /// Display precision for every row. A real change is saved into
        /// TypeSpecificSettings["DecimalPlaces"], the two digit labels are refreshed, and every row
        /// is reformatted. Setting the same value does nothing, because SetProperty returns false.
        /// </summary>
        public int DecimalPlaces
        {
            get => _decimalPlaces;
            set
            {
                if (SetProperty(ref _decimalPlaces, value))
                {
                    SaveDecimalPlacesToSettings();
                    OnPropertyChanged(nameof(DigitsToolTip));
                    OnPropertyChanged(nameof(DigitsDisplayText));
                    UpdateAllRowsDisplay();
                }
            }
        }
        public string DigitsToolTip => $"Précision: {DecimalPlaces} décimale(s) - Cliquez pour modifier";
        public string DigitsDisplayText => DecimalPlaces.ToString();
        public ICommand EditDigitsCommand { get; private set; }
        public ObservableCollection<FunctionColumn> FunctionColumns { get; } = new();
        public ObservableCollection<ChannelRow> ChannelRows { get; } = new();
        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }
        public string CurrentTask
        {
            get => _currentTask;
            private set => SetProperty(ref _currentTask, value);
        }

        // === CONSTRUCTEUR ===
        public TrendTableViewModel(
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
            : base(string.Empty, ChartType.TrendTable, acquisitionService, workspaceViewModel,
                  dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            // Each dependency is checked here, and a null one throws ArgumentNullException before
            // any event subscription is made, so a failed construction leaves no handler attached.
            _pauseManagerService = pauseManagerService ?? throw new ArgumentNullException(nameof(pauseManagerService));
            // Services
            _dataService = dataService ?? throw new ArgumentNullException(nameof(dataService));
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _channelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _signalBroadcaster = signalBroadcaster ?? throw new ArgumentNullException(nameof(signalBroadcaster));
            _virtualCalculator = virtualCalculator ?? throw new ArgumentNullException(nameof(virtualCalculator));
            // The sample rate falls back to 10000 when the cache has no task and sample-rate
            // config. The processor is created with this chart's ChartId, so it can read this
            // chart's own settings later in ConfigureFromSettings.
            var sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
            _statisticsProcessor = new StatisticsProcessor(
                ChartId,
                _virtualCalculator,
                sampleRate,
                _unifiedCache
            );

            // Initialiser le timer
            _updateTimer = new Timer(_ => FlushStatsToUI(), null, Timeout.Infinite, Timeout.Infinite);

            // Événements
            _unifiedCache.TaskAndSampleRateChanged += OnTaskChanged;
            _unifiedCache.ChartSettingsChanged += OnChartSettingsChanged;
            // The snapshot handler is attached before any row exists. Snapshots that arrive early
            // still reach the accumulator, but the timer is not started until OnAcquisitionStarted
            // or Resume, so nothing is flushed yet.
            _signalBroadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;
            VirtualChannelEventAggregator.VirtualChannelChanged += OnVirtualChannelChanged;
            // Runs before InitializeAsync so that _hasActiveFilter has a value for the first
            // snapshots. CurrentTask is still null here, so only the FilterAllChannels case and
            // the no-filter case can give a firm answer; LoadChannelsAsync refreshes it again
            // later.
            RefreshFilterCache();
            // Initialisation
            InitializeCommands();
            InitializeFunctionColumns();
            // Not awaited. The constructor returns while channels load, and InitializeAsync
            // catches and logs its own exceptions, so a load failure leaves an empty table instead
            // of throwing out of the constructor.
            InitializeAsync();

            DebugHelper.Log(DebugLevel.Info, "TrendTable", $"ViewModel créé: {Title} ({ChartId})");
        }
        /// <summary>
        /// A null argument is ignored and the current settings view model stays attached. When the
        /// settings are replaced, the old handler is removed first so that one settings view model
        /// never drives two reconfigurations.
        /// </summary>
        public void SetChartSettings(BaseChartSettingsViewModel settings)
        {
            if (settings == null) return;
            if (_chartSettings != null)
            {
                _chartSettings.PropertyChanged -= ChartSettings_PropertyChanged;
            }
            _chartSettings = settings;
            _chartSettings.PropertyChanged += ChartSettings_PropertyChanged;
        }
        /// <summary>
        /// Reacts only to the four filter-related property names. It reconfigures the processor
        /// from the cached settings, recomputes _hasActiveFilter, and then rebuilds the filtered
        /// rows through Dispatcher.Invoke, which blocks the raising thread until the rows are done.
        /// </summary>
        private void ChartSettings_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Reconfigurer les filtres si FilterSettings ou FilterAllChannels changent
            if (e.PropertyName == "IsFilterActive" ||
                e.PropertyName == "Filter" ||
                e.PropertyName == "FilterAllChannels" ||
                e.PropertyName == "AllChannelsFilterColor")
            {
                try
                {
                    var settings = _unifiedCache.GetChartSettings(ChartId);
                    if (settings != null)
                    {
                        var sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
                        _statisticsProcessor.ConfigureFromSettings(settings, CurrentTask, sampleRate);
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("TrendTable", ex, "Erreur reconfiguration StatisticsProcessor");
                }
                RefreshFilterCache();
                Application.Current?.Dispatcher?.Invoke(() => ForceFilterColorUpdate());
            }
        }
        /// <summary>
        /// Public entry point to reapply filters. It does the same work as the settings handler,
        /// but calls InitializeChannelFilterStatus directly on the calling thread instead of
        /// through the dispatcher, so it expects to be called on the UI thread.
        /// </summary>
        public void ReconfigureFilters()
        {
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings == null) return;
                var sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
                _statisticsProcessor.ConfigureFromSettings(settings, CurrentTask, sampleRate);
                RefreshFilterCache();
                InitializeChannelFilterStatus();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur ReconfigureFilters");
            }
        }
        /// <summary>
        /// Decides whether any filter applies to this chart. It is false when there is no filter or
        /// the filter is inactive, true when FilterAllChannels is set, and otherwise true only when
        /// the current task's configs contain at least one selected channel. Any exception also
        /// gives false, so that case falls back to the broadcaster's unfiltered statistics.
        /// </summary>
        private void RefreshFilterCache()
        {
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings?.Filter == null || !settings.Filter.IsActive)
                {
                    _hasActiveFilter = false;
                    return;
                }
                if (settings.FilterAllChannels)
                {
                    _hasActiveFilter = true;
                    return;
                }
                // Example: with an active filter, FilterAllChannels off, and configs for task "T1"
                // where one of three channels has IsFilterSelected, the result is true. With no
                // entry for "T1", or with a null CurrentTask that finds no empty-string key, the
                // result is false.
                _hasActiveFilter = settings.ChannelsByTask != null
                    && settings.ChannelsByTask.TryGetValue(CurrentTask ?? string.Empty, out var configs)
                    && configs != null
                    && configs.Any(c => c.IsFilterSelected);
            }
            catch
            {
                _hasActiveFilter = false;
            }
        }
        /// <summary>
        /// The only command is the precision editor; EditDecimalPlaces validates the input before
        /// it is applied.
        /// </summary>
        protected void InitializeCommands()
        {
            // Pas de UpdateDataCommand (calcul continu)
            EditDigitsCommand = new RelayCommand(_ => EditDecimalPlaces());
        }
        /// <summary>
        /// Builds one column per name in ApplicationConstants.FunctionTypes.AllTypes, with the same
        /// text as key and caption. The list is cleared first, so calling this again never
        /// duplicates columns.
        /// </summary>
        private void InitializeFunctionColumns()
        {
            FunctionColumns.Clear();
            foreach (var functionType in ApplicationConstants.FunctionTypes.AllTypes)
            {
                FunctionColumns.Add(new FunctionColumn
                {
                    FunctionName = functionType,
                    DisplayName = functionType
                });
            }
        }
        /// <summary>
        /// Loads the current task's channels and then the saved precision. With no task name it
        /// returns early, leaving the table empty, and finally still clears IsLoading. The task
        /// found here becomes CurrentTask before LoadChannelsAsync, because filter lookups key on
        /// it.
        /// </summary>
        private async Task InitializeAsync()
        {
            try
            {
                IsLoading = true;
                string taskName = _unifiedCache.GetCurrentTaskName();
                if (string.IsNullOrEmpty(taskName))
                {
                    // SILENCIEUX - vue se charge sans taches
                    return;
                }
                CurrentTask = taskName;
                await LoadChannelsAsync(taskName);
                // Runs after the rows exist. Rows are first built with the default precision of 4,
                // then reformatted here if the settings hold a stored int.
                LoadDecimalPlacesFromSettings();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur initialisation");
            }
            finally
            {
                IsLoading = false;
                DebugHelper.Log(DebugLevel.Error, "TrendTableViewModel",
               $"✅ InitializeAsync terminé: {ChannelRows.Count} canaux ChartId={ChartId}");
            }
        }
        /// <summary>
        /// Gets the task's channel names from the channel cache off the UI thread, then rebuilds
        /// every row on the dispatcher. After that it configures the statistics processor,
        /// refreshes the filter flag, and updates the legend. Errors inside the dispatcher block
        /// are logged separately, so those later steps still run when the row rebuild fails.
        /// </summary>
        private async Task LoadChannelsAsync(string taskName)
        {
            try
            {
                // ✅ UTILISATION DE CHANNELCACHESERVICE (comme TimeHistory)
                var channels = await _channelCache.GetChannelsForTaskAsync(taskName);
                // ChannelRows is bound to the view, so the clear and all the adds happen on the UI
                // thread. The await resumes only after the whole block has finished.
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    try
                    {
                        // Captures the filter checkboxes shown in the settings grid before the
                        // rows are cleared. Entries with an empty name or the name "None" are
                        // skipped.
                        var selection = new Dictionary<string, bool>();
                        if (SettingsViewModel?.DataGridItems != null)
                        {
                            foreach (var item in SettingsViewModel.DataGridItems)
                            {
                                if (!string.IsNullOrEmpty(item.ChannelName) && item.ChannelName != "None")
                                {
                                    selection[item.ChannelName] = item.IsFilterSelected;
                                }
                            }
                        }
                        // Handlers are detached before Clear, because the removed rows would
                        // otherwise keep raising events into this view model if anything still
                        // held them.
                        foreach (var row in ChannelRows)
                            row.PropertyChanged -= ChannelRow_PropertyChanged;
                        ChannelRows.Clear();
                        var settings = _unifiedCache.GetChartSettings(ChartId);
                        // When the settings have no entry for this task, an empty list is used, so
                        // every config lookup below returns null instead of throwing.
                        List<ChannelConfig> channelConfigs = (settings != null && settings.ChannelsByTask?.ContainsKey(taskName) == true)
                            ? settings.ChannelsByTask[taskName]
                            : new List<ChannelConfig>();
                        foreach (var channelName in channels)
                        {
                            var config = channelConfigs.FirstOrDefault(c => c.ChannelName == channelName);
                            // IsFilterSelected comes from the settings grid first, then from the
                            // cached channel config, and is false otherwise. Example: a channel
                            // unchecked in the grid but selected in the cache shows unchecked.
                            var row = new ChannelRow(DecimalPlaces)
                            {
                                ChannelName = channelName,
                                IsFiltered = false,
                                FilterDescription = null,
                                FilterColor = Colors.Orange,
                                IsVirtual = false,
                                IsFilterSelected = selection.TryGetValue(channelName, out var sel) ? sel : config?.IsFilterSelected ?? false,
                                Unit = _unifiedCache.GetChannelUnit(channelName)
                            };
                            // Resets the numeric stats to zero and the display strings to zero at
                            // the row's precision, so a reloaded table starts blank.
                            row.SetDefaultValues();
                            ChannelRows.Add(row);
                        }
                        // TEST POINT PRINCIPAL - premier canal avec Unit
                        var testRow = ChannelRows.FirstOrDefault(r => !r.IsVirtual);
                        DebugHelper.Log(DebugLevel.Error, "TrendTableViewModel",
                            $"🔍 Unit test: '{testRow?.ChannelName}' → Unit='{testRow?.Unit}' UnitDisplay='{testRow?.UnitDisplay}' ChartId={ChartId.Substring(0, 8)}");
                        // Virtual and power-meter rows are appended after the physical ones. A
                        // name that already exists as a row is skipped.
                        LoadVirtualChannels();
                        // With cached settings, the full filter pass runs and inserts filtered
                        // copy rows. Without settings, only the existing rows are recoloured from
                        // the settings view model, and no copies are made.
                        if (settings != null)
                        {
                            UpdateAllChannelFilterStatus(settings);
                        }
                        else if (SettingsViewModel != null)
                        {
                            ApplyFiltersFromSettingsViewModel();
                        }
                        // Originals are subscribed only after the filter pass, so the
                        // IsFilterSelected writes made during that pass do not reach
                        // ChannelRow_PropertyChanged through these rows.
                        foreach (var row in ChannelRows)
                            row.PropertyChanged += ChannelRow_PropertyChanged;
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("TrendTable", ex, "Erreur chargement canaux (UI)");
                    }
                });
                // Configurer le processeur de statistiques APRÈS le chargement des canaux
                ConfigureStatisticsProcessor(taskName);
                RefreshFilterCache();
                UpdateLegendFromSettings();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur chargement canaux");
            }
        }
        /// <summary>
        /// Fallback when the cache holds no settings for this chart. When the filter is active and
        /// applies to all channels, every row is marked filtered with the all-channels colour.
        /// Otherwise, a row whose grid item is selected is marked filtered with that item's colour,
        /// and any other row is cleared to unfiltered orange.
        /// </summary>
        private void ApplyFiltersFromSettingsViewModel()
        {
            if (SettingsViewModel == null) return;
            try
            {
                bool filterAll = SettingsViewModel.FilterAllChannels;
                bool filterActive = SettingsViewModel.IsFilterActive;
                var allChannelsColor = SettingsViewModel.AllChannelsFilterColor;
                // Filter details are fetched only when the filter is active; their tooltip text
                // becomes the shared description for every filtered row.
                var filterDetails = filterActive ? GetFilterDetails() : null;
                string filterDesc = filterDetails?.TooltipText;
                foreach (var row in ChannelRows)
                {
                    bool isFiltered;
                    Color filterColor;
                    var itemsDataGrid = SettingsViewModel.DataGridItems;
                    var item = itemsDataGrid?.FirstOrDefault(item => item.ChannelName == row.ChannelName);
                    if (filterAll && filterActive)
                    {
                        isFiltered = true;
                        filterColor = allChannelsColor;
                    }
                    else if (item != null && filterActive && item.IsFilterSelected)
                    {
                        isFiltered = true;
                        filterColor = item.Color;
                    }
                    else
                    {
                        isFiltered = false;
                        filterColor = Colors.Orange;
                    }
                    row.UpdateFilterStatus(isFiltered, filterDesc, filterColor, filterDetails);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur ApplyFiltersFromSettingsViewModel");
            }
        }
        private void ConfigureStatisticsProcessor(string taskName)
        {
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings == null) return;
                var sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
                _statisticsProcessor.ConfigureFromSettings(settings, taskName, sampleRate);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur ConfigureStatisticsProcessor");
            }
        }
        /// <summary>
        /// Only a change to IsFilterSelected on a row matters, and it is ignored while filters are
        /// applied programmatically. The save runs on the thread pool because it marshals back to
        /// the UI thread with Dispatcher.Invoke.
        /// </summary>
        private void ChannelRow_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(ChannelRow.IsFilterSelected)) return;
            if (_isUpdatingFilterStatus) return;
            Task.Run(() => SaveFilterSelectionToCache());
        }
        /// <summary>
        /// Copies every original row's IsFilterSelected into the current task's ChannelConfig list
        /// in the cache and writes the settings back. It checks the programmatic-update flag again,
        /// because that flag may have been set between the event and the moment this task starts.
        /// </summary>
        private void SaveFilterSelectionToCache()
        {
            if (_isUpdatingFilterStatus) return;
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings == null) return;
                var taskName = _unifiedCache.GetCurrentTaskName();
                if (string.IsNullOrEmpty(taskName)) return;
                bool originalFilterAll = settings.FilterAllChannels;
                string originalColor = settings.AllChannelsFilterColor;
                FilterSettings originalFilter = settings.Filter;
                List<ChannelConfig> channelConfigs;
                if (settings.ChannelsByTask.TryGetValue(taskName, out var existingConfigs))
                {
                    // The save is abandoned when the cache has at least one selected channel but
                    // no row is selected. A state with no selection at all therefore never
                    // overwrites a cached selection; clearing the last checkbox does not reach the
                    // cache.
                    bool cacheHasFilteredChannels = existingConfigs.Any(c => c.IsFilterSelected);
                    bool rowsHaveFilteredChannels = false;
                    // Invoke blocks this pool thread until the UI thread has read the rows,
                    // because ChannelRows may only be enumerated there.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        rowsHaveFilteredChannels = ChannelRows.Any(r => r.IsFilterSelected);
                    });
                    if (cacheHasFilteredChannels && !rowsHaveFilteredChannels)
                    {
                        return;
                    }
                }
                // A task with no entry yet gets an empty list, which is filled from the rows
                // below.
                if (!settings.ChannelsByTask.ContainsKey(taskName))
                {
                    settings.ChannelsByTask[taskName] = new List<ChannelConfig>();
                }
                channelConfigs = settings.ChannelsByTask[taskName];
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A filtered copy shares its original's name and is always selected, so only
                    // the originals carry the selection.
                    foreach (var row in ChannelRows.Where(r => !r.IsFilteredCopy))
                    {
                        var config = channelConfigs.FirstOrDefault(c => c.ChannelName == row.ChannelName);
                        if (config != null)
                        {
                            config.IsFilterSelected = row.IsFilterSelected;
                        }
                        else
                        {
                            // A channel that has no config yet is added as enabled, with its
                            // current selection and a fixed default colour string.
                            channelConfigs.Add(new ChannelConfig
                            {
                                ChannelName = row.ChannelName,
                                IsEnabled = true,
                                IsFilterSelected = row.IsFilterSelected,
                                Color = "#FF6200EE"
                            });
                        }
                    }
                });
                // The three filter values read at the start are put back if they were cleared on
                // the settings object while the rows were being copied. A value that is still set
                // is left as it is.
                if (!settings.FilterAllChannels && originalFilterAll)
                    settings.FilterAllChannels = originalFilterAll;
                if (string.IsNullOrEmpty(settings.AllChannelsFilterColor) && !string.IsNullOrEmpty(originalColor))
                    settings.AllChannelsFilterColor = originalColor;
                if (settings.Filter == null && originalFilter != null)
                    settings.Filter = originalFilter;
                _unifiedCache.UpdateChartSettings(ChartId, settings);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur SaveFilterSelectionToCache");
            }
        }
        /// <summary>
        /// Adds a row for each existing virtual channel from the calculator, unless a row with the
        /// same name is already there, and then adds the power-meter channels. Virtual rows take
        /// their description and colour from the name prefix and their unit from the cache.
        /// </summary>
        private void LoadVirtualChannels()
        {
            try
            {
                // Virtual channels classiques (vitesse, balancement, etc.)
                foreach (var vc in _virtualCalculator.GetExistingVirtualChannels())
                {
                    if (!ChannelRows.Any(r => r.ChannelName == vc.Name))
                    {
                        var row = new ChannelRow(DecimalPlaces)
                        {
                            ChannelName = vc.Name,
                            IsFiltered = false,
                            FilterDescription = GetVirtualChannelDescription(vc.Name),
                            FilterColor = GetVirtualChannelColor(vc.Name),
                            IsVirtual = true,
                            VirtualSignalType = vc.Type.ToString(),
                            OriginalChannel = vc.OriginalChannel,
                            Unit = _unifiedCache.GetChannelUnit(vc.Name)
                        };
                        row.SetDefaultValues();
                        ChannelRows.Add(row);
                    }
                }
                // Power Meter channels — ajoutés seulement si la configuration est complète
                LoadPowerMeterVirtualChannels();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur LoadVirtualChannels");
            }
        }

        /// <summary>
        /// Does nothing without a power-meter config or when the wiring mode is None. Only names
        /// that GetExpectedPowerMeterChannelNames returns for the configured signals get rows.
        /// </summary>
        private void LoadPowerMeterVirtualChannels()
        {
            try
            {
                var config = _unifiedCache.GetPowerMeterConfig();
                if (config == null || config.PTWiringMode == PTWiringMode.None)
                    return;

                // Noms attendus selon la config : seuls les canaux calculables
                var expectedNames = GetExpectedPowerMeterChannelNames(config);

                foreach (var channelName in expectedNames)
                {
                    if (!ChannelRows.Any(r => r.ChannelName == channelName))
                    {
                        var row = new ChannelRow(DecimalPlaces)
                        {
                            ChannelName = channelName,
                            IsFiltered = false,
                            FilterDescription = GetPowerMeterDescription(channelName),
                            FilterColor = GetPowerMeterColor(channelName),
                            IsVirtual = true,
                            VirtualSignalType = VirtualSignalType.PowerMeter.ToString(),
                            OriginalChannel = string.Empty,
                            Unit = _unifiedCache.GetChannelUnit(channelName)
                        };
                        row.SetDefaultValues();
                        ChannelRows.Add(row);
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur LoadPowerMeterVirtualChannels");
            }
        }

        // Retourne la liste des noms de canaux Power Meter attendus selon la config
        private List<string> GetExpectedPowerMeterChannelNames(PowerMeterConfig config)
        {
            // Example: with VA, VN and VB signals set and only IA as a current signal, the list is
            // V_an, V_bn, V_cn, V_ab, V_bc, V_ca, P_a, Q_a, S_a, FP_a. There are no totals,
            // because phases B and C lack a current signal.
            var names = new List<string>();

            // V_xn : seulement si VA+VN et Y ou Delta avec 3 signaux
            if (config.PTWiringMode != PTWiringMode.None &&
                !string.IsNullOrEmpty(config.VASignal) &&
                !string.IsNullOrEmpty(config.VNSignal))
            {
                names.Add("V_an");
                names.Add("V_bn");
                names.Add("V_cn");
            }

            // V_xy : seulement si VA+VB (Y ou Delta avec 2 ou 3 signaux)
            if (!string.IsNullOrEmpty(config.VASignal) && !string.IsNullOrEmpty(config.VBSignal))
            {
                names.Add("V_ab");
                names.Add("V_bc");
                names.Add("V_ca");
            }

            // A phase yields power names only when both its voltage and its current signals are
            // configured.
            bool phaseA = !string.IsNullOrEmpty(config.VASignal) && !string.IsNullOrEmpty(config.IASignal);
            bool phaseB = !string.IsNullOrEmpty(config.VBSignal) && !string.IsNullOrEmpty(config.IBSignal);
            bool phaseC = !string.IsNullOrEmpty(config.VCSignal) && !string.IsNullOrEmpty(config.ICSignal);

            if (phaseA) { names.Add("P_a"); names.Add("Q_a"); names.Add("S_a"); names.Add("FP_a"); }
            if (phaseB) { names.Add("P_b"); names.Add("Q_b"); names.Add("S_b"); names.Add("FP_b"); }
            if (phaseC) { names.Add("P_c"); names.Add("Q_c"); names.Add("S_c"); names.Add("FP_c"); }

            // Totaux : seulement si 3 phases
            if (phaseA && phaseB && phaseC)
            {
                names.Add("P_total"); names.Add("Q_total"); names.Add("S_total"); names.Add("FP_total");
            }

            return names;
        }
        /// <summary>
        /// Matches on the name prefix in the order shown. An FP_ name does not start with P_, so it
        /// reaches its own branch. Unmatched names get the generic text.
        /// </summary>
        private string GetPowerMeterDescription(string n)
        {
            if (n.StartsWith("V_")) return "Tension (V)";
            if (n.StartsWith("P_")) return "Puissance active (W)";
            if (n.StartsWith("Q_")) return "Puissance réactive (VAR)";
            if (n.StartsWith("S_")) return "Puissance apparente (VA)";
            if (n.StartsWith("FP_")) return "Facteur de puissance";
            return "Power Meter";
        }
        /// <summary>
        /// Prefix-based colours used for both the row's filter colour and its brushes; unknown
        /// prefixes are gray.
        /// </summary>
        private Color GetPowerMeterColor(string n)
        {
            if (n.StartsWith("V_")) return Colors.DodgerBlue;
            if (n.StartsWith("P_")) return Colors.ForestGreen;
            if (n.StartsWith("Q_")) return Colors.Orange;
            if (n.StartsWith("S_")) return Colors.Purple;
            if (n.StartsWith("FP_")) return Colors.Crimson;
            return Colors.Gray;
        }
        /// <summary>
        /// Θ_, Speed_ and Frequency_ prefixes are tested before the SMax helper. Anything else is
        /// labelled as a generic virtual signal.
        /// </summary>
        private string GetVirtualChannelDescription(string n)
        {
            if (n.StartsWith("Θ_")) return "Angle de balancement";
            if (n.StartsWith("Speed_")) return "Vitesse (RPM)";
            if (n.StartsWith("Frequency_")) return "Fréquence (Hz)";
            if (VirtualChannelHelper.IsSMaxChannel(n)) return "Maximum (SMax)";
            return "Signal virtuel";
        }
        /// <summary>
        /// Same prefix order as the description, so a row's text and colour always come from the
        /// same branch.
        /// </summary>
        private Color GetVirtualChannelColor(string n)
        {
            if (n.StartsWith("Θ_")) return Colors.Purple;
            if (n.StartsWith("Speed_")) return Colors.Blue;
            if (n.StartsWith("Frequency_")) return Colors.Green;
            if (VirtualChannelHelper.IsSMaxChannel(n)) return Colors.DarkOrange;
            return Colors.Orange;
        }
        /// <summary>
        /// Used as the unit text for power-meter rows in GetVirtualUnit. FP_ names and unknown
        /// prefixes get no unit text.
        /// </summary>
        private static string GetPowerMeterUnit(string n)
        {
            if (n.StartsWith("V_")) return "V";
            if (n.StartsWith("P_")) return "W";
            if (n.StartsWith("Q_")) return "VAR";
            if (n.StartsWith("S_")) return "VA";
            return "";
        }
        /// <summary>
        /// Export is enabled at all times; a missing grid is reported when the export runs.
        /// </summary>
        protected override bool CanExecuteExportToImage(object parameter) => true;
        /// <summary>
        /// Looks for the DataGrid named TrendDataGrid in the active window, or in the main window
        /// when none is active. If the grid cannot be found, it reports an error and stops.
        /// Otherwise it asks for a file and renders the grid into it; any exception is logged and
        /// shown to the user.
        /// </summary>
        protected override void ExecuteExportToImage(object parameter)
        {
            try
            {
                var activeWindow = Application.Current.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.IsActive) ?? Application.Current.MainWindow;
                if (activeWindow == null) return;
                var dataGrid = FindVisualChild<System.Windows.Controls.DataGrid>(activeWindow, "TrendDataGrid");
                if (dataGrid == null)
                {
                    _dialogService.ShowError(
                        "Impossible de localiser le tableau à capturer.",
                        "Erreur");
                    return;
                }
                // The default name carries a timestamp, but the encoder is chosen later from the
                // extension of the path the user actually picked.
                var saveDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Exporter le tableau",
                    Filter = "PNG Image|*.png|JPEG Image|*.jpg|BMP Image|*.bmp",
                    FilterIndex = 1,
                    FileName = $"TrendTable_{DateTime.Now:yyyyMMdd_HHmmss}",
                    DefaultExt = ".png"
                };
                if (saveDialog.ShowDialog() == true)
                {
                    CaptureDataGridToFile(dataGrid, saveDialog.FileName);
                    _dialogService.ShowInfo(
                        $"Tableau exporté avec succès :\n{saveDialog.FileName}",
                        "Succès");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur capture image");
                _dialogService.ShowError(
                    $"Erreur lors de l'export : {ex.Message}",
                    "Erreur");
            }
        }
        /// <summary>
        /// Renders the grid to a bitmap at 96 DPI. Measuring with unlimited space and arranging at
        /// DesiredSize lays out the full content, so the bitmap size comes from ActualWidth and
        /// ActualHeight after that arrange. The invalidations at the end let the normal layout pass
        /// place the grid back in its container.
        /// </summary>
        private void CaptureDataGridToFile(System.Windows.Controls.DataGrid dataGrid, string filePath)
        {
            var width = dataGrid.ActualWidth;
            var height = dataGrid.ActualHeight;
            dataGrid.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            dataGrid.Arrange(new Rect(dataGrid.DesiredSize));
            RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                (int)dataGrid.ActualWidth,
                (int)dataGrid.ActualHeight,
                96,
                96,
                PixelFormats.Pbgra32);
            renderBitmap.Render(dataGrid);
            BitmapEncoder encoder = GetEncoderFromExtension(Path.GetExtension(filePath));
            encoder.Frames.Add(BitmapFrame.Create(renderBitmap));
            using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
            {
                encoder.Save(fileStream);
            }
            dataGrid.InvalidateMeasure();
            dataGrid.InvalidateArrange();
        }
        /// <summary>
        /// Only .jpg, .jpeg and .bmp get their own encoder, compared case-insensitively; every
        /// other extension, or none, is saved as PNG.
        /// </summary>
        private BitmapEncoder GetEncoderFromExtension(string extension)
        {
            string ext = (extension ?? "").ToLowerInvariant();
            if (ext == ".jpg" || ext == ".jpeg")
                return new JpegBitmapEncoder();
            else if (ext == ".bmp")
                return new BmpBitmapEncoder();
            else
                return new PngBitmapEncoder();
        }
        /// <summary>
        /// Depth-first search of the visual tree that returns the first element of type T whose
        /// Name matches. With a null or empty name, the first T of any name is returned. It gives
        /// null when nothing matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent, string name = null) where T : FrameworkElement
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T typedChild)
                {
                    if (string.IsNullOrEmpty(name) || typedChild.Name == name)
                        return typedChild;
                }
                var found = FindVisualChild<T>(child, name);
                if (found != null) return found;
            }
            return null;
        }
        /// <summary>
        /// Drops the snapshot when the view is suspended, disposed or paused, or when the snapshot
        /// carries no signals. Only the fifth snapshot of every five is processed. Example: calls 1
        /// to 4 raise the counter and return; call 5 resets it to 0 and processes.
        /// </summary>
        private void OnSignalSnapshotReceived(object sender, SignalSnapshotEventArgs e)
        {
            if (IsSuspended || IsDisposed || IsPaused || e?.Signals == null || e.Signals.Count == 0) return;
            _snapshotCounter++;
            if (_snapshotCounter < SNAPSHOT_PROCESS_EVERY) return;
            _snapshotCounter = 0;
            try
            {
                // The volatile flag is read once, so the choice of statistics and the choice
                // between Replace and Add below use the same value.
                bool hasFilter = _hasActiveFilter;
                Dictionary<string, ChannelStatistics> combinedStats;
                if (hasFilter)
                {
                    // ← process local : stats filtrées correctes
                    combinedStats = _statisticsProcessor.ProcessSnapshot(e.Signals);
                }
                else if (e.Statistics != null && e.Statistics.Count > 0)
                {
                    // ← stats pré-calculées : résultat identique, CPU partagé
                    combinedStats = e.Statistics;
                }
                else
                {
                    // ← Fallback : Statistics null (ne devrait plus arriver)
                    combinedStats = _statisticsProcessor.ProcessSnapshot(e.Signals);
                }
                if (combinedStats == null || combinedStats.Count == 0) return;
                // With a filter active, the accumulator keeps only this snapshot's keys and
                // values. Without one, each key gains one entry in its window of up to 50, which
                // TakeSnapshot later averages.
                if (hasFilter)
                {
                    _statsAccumulator.Replace(combinedStats); // mémoire auto-bornée
                }
                else
                {
                    _statsAccumulator.Add(combinedStats);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur OnSignalSnapshotReceived");
            }
        }
        /// <summary>
        /// Runs on the UI thread because it changes ChannelRows. An added channel gets a subscribed
        /// row unless its name is already present; a removed channel has the first row with that
        /// name unsubscribed and removed.
        /// </summary>
        private void OnVirtualChannelChanged(object sender, VirtualChannelEventArgs e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                if (e.IsAdded)
                {
                    if (ChannelRows.Any(r => r.ChannelName == e.VirtualChannelName)) return;
                    var description = e.SignalType == VirtualSignalType.PowerMeter
                        ? GetPowerMeterDescription(e.VirtualChannelName)
                        : GetVirtualChannelDescription(e.VirtualChannelName);
                    var color = e.SignalType == VirtualSignalType.PowerMeter
                        ? GetPowerMeterColor(e.VirtualChannelName)
                        : GetVirtualChannelColor(e.VirtualChannelName);
                    var row = new ChannelRow(DecimalPlaces)
                    {
                        ChannelName = e.VirtualChannelName,
                        IsFiltered = false,
                        FilterDescription = description,
                        FilterColor = color,
                        IsVirtual = true,
                        VirtualSignalType = e.SignalType.ToString(),
                        OriginalChannel = e.OriginalChannel,
                        Unit = _unifiedCache.GetChannelUnit(e.VirtualChannelName)
                    };
                    row.SetDefaultValues();
                    row.PropertyChanged += ChannelRow_PropertyChanged;
                    ChannelRows.Add(row);
                }
                else
                {
                    var row = ChannelRows.FirstOrDefault(r => r.ChannelName == e.VirtualChannelName);
                    if (row != null)
                    {
                        row.PropertyChanged -= ChannelRow_PropertyChanged;
                        ChannelRows.Remove(row);
                    }
                }
            });
        }

        // ============================================================
        // FLUSH STREAMING
        // ============================================================

        private void FlushStatsToUI()
        {
            // Timer callback, running on a thread-pool thread. TakeSnapshot does not empty the
            // buffers, so without new data every tick re-consolidates the same window. The UI
            // update is posted at Background priority and is skipped if the view model was
            // disposed in the meantime.
            if (IsDisposed || IsSuspended) return;
            if (_flushPending) return;
            if (!_statsAccumulator.HasData) return; // ← bypass queue/dict/lock si vide
            var combinedStats = _statsAccumulator.TakeSnapshot();
            if (combinedStats == null || combinedStats.Count == 0) return;
            _flushPending = true;
            Application.Current?.Dispatcher?.BeginInvoke(
                System.Windows.Threading.DispatcherPriority.Background,
                new Action(() =>
                {
                    try
                    {
                        if (!IsDisposed)
                        {
                            // Premier flush après démarrage → forcer refresh même si valeurs 0
                            bool forceRefresh = !_firstUpdateDone;
                            if (forceRefresh) _firstUpdateDone = true;
                            DebugHelper.Log(DebugLevel.Error, "TrendTableViewModel",
                            $"🔍 forceRefresh={forceRefresh} " +
                            $"ChannelRows={ChannelRows.Count} " +
                            $"combinedStats={combinedStats.Count} " +
                            $"firstKeys={string.Join(",", combinedStats.Keys.Take(3))} " +
                            $"ChartId={ChartId.Substring(0, 8)}");
                            // Counts how many rows find their key for the log line only; the
                            // actual lookup is repeated in UpdateUIFromCombinedStats.
                            int matchCount = 0;
                            foreach (var r in ChannelRows)
                            {
                                string key = r.IsFiltered ? r.ChannelName + "_filtered" : r.ChannelName;
                                if (combinedStats.ContainsKey(key)) matchCount++;
                            }
                            DebugHelper.Log(DebugLevel.Error, "TrendTableViewModel",
                                $"🔍 matchCount={matchCount}/{ChannelRows.Count} " +
                                $"ChartId={ChartId.Substring(0, 8)}");
                            UpdateUIFromCombinedStats(combinedStats);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("TrendTableViewModel", ex, "Erreur UpdateUI");
                    }
                    finally
                    {
                        _flushPending = false;
                    }
                })
            );
        }

        /// <summary>
        /// Ignores events without a task and events for the task already shown. CurrentTask and the
        /// counters are reset before loading, so filter lookups and snapshot counting start on the
        /// new task. Being async void, it catches its own exceptions.
        /// </summary>
        private async void OnTaskChanged(object sender, ConfigurationChangedEventArgs<TaskAndSampleRateConfig> e)
        {
            string newTask = e.NewValue?.SelectedTask;
            if (string.IsNullOrEmpty(newTask) || newTask == CurrentTask) return;
            CurrentTask = newTask;
            _snapshotCounter = 0;
            _pmUpdateCounter = 0;
            _flushPending = false;
            try
            {
                IsLoading = true;
                await LoadChannelsAsync(newTask);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur OnTaskChanged");
            }
            finally
            {
                IsLoading = false;
            }
        }
        /// <summary>
        /// Reacts only to this chart's settings, and not while those settings are being applied
        /// here. The filter flag is refreshed on the raising thread at once, and the row rebuild is
        /// queued at Background priority.
        /// </summary>
        private void OnChartSettingsChanged(object sender, ChartSettingsChangedEventArgs e)
        {
            if (e.ChartId != ChartId || _isUpdatingFromSettings) return;
            RefreshFilterCache();
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                _isUpdatingFromSettings = true;
                try
                {
                    UpdateAllChannelFilterStatus(e.NewSettings);
                    UpdateLegendFromSettings();
                }
                finally
                {
                    _isUpdatingFromSettings = false;
                }
            }, System.Windows.Threading.DispatcherPriority.Background); // ← plus throttle
        }
        /// <summary>
        /// Public variant of the settings handler that reads the settings itself and rebuilds the
        /// rows with a blocking Invoke. _isUpdatingFromSettings is set around the rebuild, so a
        /// settings event raised meanwhile is skipped.
        /// </summary>
        public void RefreshFromCache()
        {
            RefreshFilterCache();
            var settings = _unifiedCache.GetChartSettings(ChartId);
            if (settings == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                _isUpdatingFromSettings = true;
                try { UpdateAllChannelFilterStatus(settings); }
                finally { _isUpdatingFromSettings = false; }
            });
        }

        // ============================================================
        // BRIDGE — UpdateUIFromCombinedStats
        // ============================================================

        private void UpdateUIFromCombinedStats(
            Dictionary<string, ChannelStatistics> combinedStats)
        {
            // For every row, reads the statistics under its key. Filtered copy rows, whose
            // IsFiltered is true, read ChannelName plus "_filtered", and originals read the plain
            // name. Example: row Acc1 reads "Acc1" and its copy reads "Acc1_filtered". A row
            // without a key keeps its current values.
            if (combinedStats == null || combinedStats.Count == 0) return;

            try
            {
                // Example: with DecimalPlaces at 3 the format is "F3", so 1.23456 is shown as
                // 1.235.
                string fmt = "F" + DecimalPlaces.ToString();
                var targetRows = new List<ChannelRow>(ChannelRows.Count);

                foreach (var row in ChannelRows)
                {
                    string key = row.IsFiltered ? row.ChannelName + "_filtered" : row.ChannelName;

                    if (!combinedStats.TryGetValue(key, out var s))
                        continue;   // ← pas de stats = pas de changement

                    // Only rows whose stored values moved by more than 1e-6 get new strings and
                    // harmonic values, and are queued for notification. An unchanged row keeps its
                    // harmonic strings even if the harmonics changed.
                    if (row.UpdateValuesSilent(s.Mean, s.RMS, s.PeakToPeak, s.Min, s.Max))
                    {  // ← changement réel détecté
                        // Mettre à jour l'unité pour les canaux virtuels critiques
                        string unitForFormat = row.IsVirtual
                            ? GetVirtualUnit(row.ChannelName, fmt, s)
                            : null; // pour les autres, laisser la priorité existante

                        // Physical rows pass a null unit, so they always take the general format
                        // branch in RefreshDisplayStrings.
                        row.RefreshDisplayStrings(fmt, unitForFormat, s);
                        // Harmoniques si disponibles
                        if (s.HasHarmonics && row.Values != null)
                        {
                            var h = s.Harmonics;
                            // The Values dictionary carries the raw harmonic amplitudes and phases
                            // under the same keys that SetDefaultValues creates.
                            row.Values["1X"] = h.Amplitude1X;
                            row.Values["Φ1X"] = h.Phase1X;
                            row.Values["2X"] = h.Amplitude2X;
                            row.Values["Φ2X"] = h.Phase2X;
                            row.RefreshHarmonicDisplayStrings(fmt, h);
                        }
                        targetRows.Add(row);
                    }
                }

                // Déclencher les notifications UNE SEULE FOIS par ligne mise à jour
                foreach (var row in targetRows)
                    row.NotifyValuesChangedBatch();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTableViewModel", ex, "Erreur UpdateUI");
            }
        }

        /// <summary>
        /// Retourne l'unité d'affichage pour un canal virtuel selon son type.
        /// </summary>
        private string GetVirtualUnit(string channelName, string fmt, ChannelStatistics stats)
        {
            // The first three results are format markers that RefreshDisplayStrings matches, not
            // unit texts. Power-meter names return their real unit, which matches no marker and so
            // uses the general format. Other names return null.
            if (channelName.StartsWith("Θ_"))
                return "°_F1";

            if (channelName.StartsWith("Speed_"))
                return "RPM_F0";

            if (channelName.StartsWith("Frequency_"))
                return "Hz_F1";

            if (VirtualChannelHelper.IsPowerMeterChannel(channelName))
                return GetPowerMeterUnit(channelName);

            // _SMax : pas d'unité dédiée, on laisse GetChannelUnit résoudre via ChannelMetadata
            return null;
        }
        /// <summary>
        /// Does nothing when the cache has no settings for this chart; otherwise it runs the full
        /// filter pass.
        /// </summary>
        private void InitializeChannelFilterStatus()
        {
            var settings = _unifiedCache.GetChartSettings(ChartId);
            if (settings != null)
            {
                UpdateAllChannelFilterStatus(settings);
            }
        }

        /// <summary>
        /// Rebuilds the filter view from the settings. Every original row is reset to unfiltered
        /// and, while the filter is active, is followed by a new filtered copy when
        /// FilterAllChannels is set or its config is selected. Copies are new objects on every
        /// pass, so their values start at zero until the next flush. The flag set here keeps the
        /// IsFilterSelected writes below from being saved back.
        /// </summary>
        private void UpdateAllChannelFilterStatus(ChartSettings settings)
        {
            if (settings == null || ChannelRows == null) return;
            try
            {
                _isUpdatingFilterStatus = true;
                List<ChannelConfig> channelConfigs = null;
                // If there is no list for the current task, channelConfigs stays null, so without
                // FilterAllChannels every row ends up unselected and without a copy.
                settings.ChannelsByTask?.TryGetValue(CurrentTask ?? string.Empty, out channelConfigs);
                bool filterAll = settings.FilterAllChannels;
                bool filterActive = settings.Filter?.IsActive ?? false;
                string allChannelsColor = settings.AllChannelsFilterColor;
                var filterDetails = filterActive ? GetFilterDetails() : null;
                string filterDesc = filterDetails?.TooltipText;
                var originalRows = ChannelRows
                    .Where(r => !r.IsFilteredCopy)
                    .ToList();
                // Room for one copy per original, which is the most this pass can produce.
                var targetRows = new List<ChannelRow>(originalRows.Count * 2);
                foreach (var row in originalRows)
                {
                    row.UpdateFilterStatus(false, null, Colors.Orange, null);
                    targetRows.Add(row);
                    if (filterActive)
                    {
                        var config = channelConfigs?.FirstOrDefault(c => c.ChannelName == row.ChannelName);
                        bool isFiltered;
                        Color filterColor;
                        if (filterAll)
                        {
                            isFiltered = true;
                            filterColor = ParseColorOptimized(allChannelsColor);
                            // The row's checkbox is brought in line with the settings; the change
                            // event is ignored because _isUpdatingFilterStatus is set.
                            if (!row.IsFilterSelected) row.IsFilterSelected = true;
                        }
                        else if (config != null && config.IsFilterSelected)
                        {
                            isFiltered = true;
                            filterColor = ParseColorOptimized(config.Color);
                            if (!row.IsFilterSelected) row.IsFilterSelected = true;
                        }
                        else
                        {
                            isFiltered = false;
                            filterColor = Colors.Orange;
                            if (row.IsFilterSelected) row.IsFilterSelected = false;
                        }
                        if (isFiltered)
                        {
                            var copy = CreateFilteredCopyWithDetails(row, filterDesc, filterColor, filterDetails);
                            targetRows.Add(copy);
                        }
                    }
                }
                // Old copies lose their handler before ApplyRowListDiff removes them from the
                // collection.
                foreach (var kv in ChannelRows.Where(r => r.IsFilteredCopy).ToList())
                {
                    kv.PropertyChanged -= ChannelRow_PropertyChanged;
                }
                ApplyRowListDiff(targetRows);
                foreach (var row in ChannelRows.Where(r => r.IsFilteredCopy))
                {
                    row.PropertyChanged += ChannelRow_PropertyChanged;
                }
                DebugHelper.Log(DebugLevel.Info, "TrendTable",
                    $"🎨 Filtres mis à jour — {ChannelRows.Count(r => r.IsFilteredCopy)} copies, total: {ChannelRows.Count}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur UpdateAllChannelFilterStatus");
            }
            finally
            {
                _isUpdatingFilterStatus = false;
            }
        }

        /// <summary>
        /// Originals are never removed or reordered; only copies change. All current copies are
        /// removed, then the target list is walked backwards, and each copy is inserted right after
        /// the row that precedes it there. Example: with rows [A, B, C] and target [A, A', B, C,
        /// C'], C' goes to index 3 and A' to index 1, giving [A, A', B, C, C'].
        /// </summary>
        private void ApplyRowListDiff(List<ChannelRow> targetRows)
        {
            for (int i = ChannelRows.Count - 1; i >= 0; i--)
            {
                if (ChannelRows[i].IsFilteredCopy)
                    ChannelRows.RemoveAt(i);
            }
            for (int i = targetRows.Count - 1; i >= 0; i--)
            {
                if (targetRows[i].IsFilteredCopy)
                {
                    // If the preceding row is not in ChannelRows, IndexOf returns -1, so the copy
                    // goes to index 0; a copy first in the target list goes to the end.
                    var previousRow = i > 0 ? targetRows[i - 1] : null;
                    int insertIndex = previousRow != null
                        ? ChannelRows.IndexOf(previousRow) + 1
                        : ChannelRows.Count;
                    // Keeps the index within 0 and Count, which is what Insert accepts.
                    insertIndex = Math.Max(0, Math.Min(insertIndex, ChannelRows.Count));
                    ChannelRows.Insert(insertIndex, targetRows[i]);
                }
            }
        }
        // ChannelRow copie avec détails
        private ChannelRow CreateFilteredCopyWithDetails(ChannelRow original, string filterDesc,
                                                            Color filterColor, FilterDetails filterDetails)
        {
            // The copy shares the original's name, unit and virtual data, and is marked as a
            // selected, filtered copy. It starts with zeroed values until a "_filtered" key
            // arrives.
            var copy = new ChannelRow(DecimalPlaces)
            {
                ChannelName = original.ChannelName,
                IsFilteredCopy = true,
                IsFiltered = true,
                FilterDescription = filterDesc,
                FilterColor = filterColor,
                IsVirtual = original.IsVirtual,
                VirtualSignalType = original.VirtualSignalType,
                OriginalChannel = original.OriginalChannel,
                IsFilterSelected = true,
                FilterDetails = filterDetails,
                Unit = original.Unit
            };
            copy.SetDefaultValues();
            return copy;
        }
        /// <summary>
        /// Public, full rebuild of the filter rows from cached settings; it runs on the calling
        /// thread.
        /// </summary>
        public void ForceFilterColorUpdate()
        {
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings != null)
                {
                    UpdateAllChannelFilterStatus(settings);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur ForceFilterColorUpdate");
            }
        }
        /// <summary>
        /// A null or empty string gives orange without touching the cache. A string that
        /// ColorConverter cannot parse is cached as orange, so each bad string is parsed only once.
        /// </summary>
        private Color ParseColorOptimized(string colorString)
        {
            if (string.IsNullOrEmpty(colorString))
                return Colors.Orange;
            return _colorCache.GetOrAdd(colorString, key =>
            {
                try { return (Color)ColorConverter.ConvertFromString(key); }
                catch { return Colors.Orange; }
            });
        }
        /// <summary>
        /// Opens an integer input dialog owned by the active window. Only an accepted value from 0
        /// to 6 is applied, through the DecimalPlaces setter, which also saves it. Any other
        /// outcome, including cancelling the dialog, shows the range message.
        /// </summary>
        private void EditDecimalPlaces()
        {
            try
            {
                var inputDialog = new CustomInputWindow(
                    "Précision des valeurs",
                    "Nombre de décimales à afficher (0-6):",
                    _dialogService,
                    Views.CustomMessageWindows.InputType.Integer,
                    DecimalPlaces.ToString())
                {
                    Owner = Application.Current.Windows
                        .OfType<Window>()
                        .FirstOrDefault(w => w.IsActive)
                };
                if (inputDialog.ShowDialog() == true &&
                    int.TryParse(inputDialog.InputText, out int result) &&
                    result >= 0 && result <= 6)
                {
                    DecimalPlaces = result;
                }
                else
                {
                    _dialogService.ShowInfo(
                        "Veuillez entrer un nombre entier entre 0 et 6.",
                        "Information");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur modification précision");
            }
        }
        /// <summary>
        /// Reads the stored precision and applies it through the backing field, so loading does not
        /// write the same value back to the settings. A stored value of any type other than int is
        /// ignored, and the current precision stays.
        /// </summary>
        private void LoadDecimalPlacesFromSettings()
        {
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings?.TypeSpecificSettings == null) return;
                if (settings.TypeSpecificSettings.TryGetValue("DecimalPlaces", out var savedValue))
                {
                    if (savedValue is int intValue)
                    {
                        _decimalPlaces = intValue;
                        OnPropertyChanged(nameof(DecimalPlaces));
                        OnPropertyChanged(nameof(DigitsToolTip));
                        OnPropertyChanged(nameof(DigitsDisplayText));
                        UpdateAllRowsDisplay();
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "TrendTable", $"Erreur chargement précision: {ex.Message}");
            }
        }
        /// <summary>
        /// Pushes the precision into every row and reformats each one from its stored values with
        /// the general Fn format. Virtual rows therefore show Fn too until their next changed flush
        /// applies their own marker format again.
        /// </summary>
        private void UpdateAllRowsDisplay()
        {
            foreach (var row in ChannelRows)
            {
                row.DecimalPlaces = DecimalPlaces;
                row.NotifyAllValuesChanged();
            }
        }
        /// <summary>
        /// When the cache has no settings for this chart, a new ChartSettings object is created and
        /// written, so the precision is still saved.
        /// </summary>
        private void SaveDecimalPlacesToSettings()
        {
            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId) ?? new ChartSettings();
                if (settings.TypeSpecificSettings == null)
                    settings.TypeSpecificSettings = new Dictionary<string, object>();
                settings.TypeSpecificSettings["DecimalPlaces"] = DecimalPlaces;
                _unifiedCache.UpdateChartSettings(ChartId, settings);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur sauvegarde précision");
            }
        }
        /// <summary>
        /// Prepares a new run. It refreshes the filter flag, resets the keyphasors and counters,
        /// and re-arms the first-flush flag. Units of physical rows are refreshed from the cache on
        /// the UI thread, keeping the old unit when the cache returns none. The timer starts
        /// ticking after 2 s and then every 2 s.
        /// </summary>
        public void OnAcquisitionStarted()
        {
            RefreshFilterCache();
            _virtualCalculator?.ResetAllKeyphasors();
            _flushPending = false;
            _snapshotCounter = 0;
            // Forcer un rafraîchissement au premier flush après le démarrage
            _firstUpdateDone = false;
            // Rafraîchir units sur UI thread
            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                foreach (var row in ChannelRows)
                {
                    if (!row.IsVirtual)
                    {
                        var freshUnit = _unifiedCache.GetChannelUnit(row.ChannelName);
                        if (!string.IsNullOrEmpty(freshUnit))
                            row.Unit = freshUnit;
                    }
                }
            });
            // ✅ timer démarré pendant l'acquisition
            if (!IsDisposed)
                _updateTimer.Change(2000, 2000);
            DebugHelper.Log(DebugLevel.Info, "TrendTable",
                $"✅ OnAcquisitionStarted: {ChannelRows.Count} canaux, timer démarré");
        }

        /// <summary>
        /// Stops the timer and empties the accumulator, so nothing from this run reaches a later
        /// flush. Each row's stored values are reset on the UI thread.
        /// </summary>
        public void OnAcquisitionStopped()
        {
            _updateTimer.Change(-1, -1);

            _statsAccumulator.Clear();
            _snapshotCounter = 0;
            _pmUpdateCounter = 0;
            _flushPending = false;

            Application.Current?.Dispatcher?.InvokeAsync(() =>
            {
                foreach (var row in ChannelRows)
                    row.SetDefaultValues();
            });
        }
        protected override void OnPaused() => base.OnPaused();
        protected override void OnResumed() => base.OnResumed();
        /// <summary>
        /// Streaming updates go through FlushStatsToUI, so the base redraw hook has nothing to do
        /// here.
        /// </summary>
        protected override void UpdateChart() { }
        /// <summary>
        /// The timer is disposed first so that no new flush is queued while the handlers are
        /// detached. Rows and columns are cleared later at ApplicationIdle priority. base.Dispose
        /// runs even when the cleanup throws, because the exception is caught and logged.
        /// </summary>
        public override void Dispose()
        {
            if (IsDisposed) return;
            try
            {
                _updateTimer?.Dispose();
                _statsAccumulator?.Clear();

                // Nettoyage chartSettings
                if (_chartSettings != null)
                    _chartSettings.PropertyChanged -= ChartSettings_PropertyChanged;

                if (_signalBroadcaster != null)
                {
                    _signalBroadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;
                }

                if (_unifiedCache != null)
                {
                    _unifiedCache.TaskAndSampleRateChanged -= OnTaskChanged;
                    _unifiedCache.ChartSettingsChanged -= OnChartSettingsChanged;
                }

                VirtualChannelEventAggregator.VirtualChannelChanged -= OnVirtualChannelChanged;

                foreach (var row in ChannelRows)
                {
                    row.PropertyChanged -= ChannelRow_PropertyChanged;
                }

                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    try { ChannelRows?.Clear(); FunctionColumns?.Clear(); }
                    catch (Exception ex) { DebugHelper.LogException("TrendTable", ex, "Erreur nettoyage UI"); }
                }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendTable", ex, "Erreur dispose");
            }
            base.Dispose();
        }

        // ============================================================
        // CLASSES INTERNES
        // ============================================================

        public class FunctionColumn
        {
            /// <summary>
            /// Both properties receive the same function type string in InitializeFunctionColumns.
            /// </summary>
            public string FunctionName { get; set; }
            public string DisplayName { get; set; }
        }
        /// <summary>
        /// One row of the table. It holds the raw stats, their formatted strings and the filter
        /// appearance. The display string setters raise no notification; the view model updates
        /// strings silently and notifies once per row through NotifyValuesChangedBatch or
        /// NotifyAllValuesChanged.
        /// </summary>
        public class ChannelRow : BaseViewModel
        {
            private string _channelName;
            private bool _isFiltered;
            private string _filterDescription;
            private Color _filterColor = Colors.Orange;
            private int _decimalPlaces;
            private bool _isVirtual;
            private string _virtualSignalType;
            private string _originalChannel;
            private bool _isFilterSelected;
            private bool _isFilteredCopy;
            private FilterDetails _filterDetails;
            private double _meanValue;
            private double _rmsValue;
            private double _peakToPeakValue;
            private double _minValue;
            private double _maxValue;
            private string _unit = string.Empty;
            private string _meanDisplay = "0.0000";
            private string _rmsDisplay = "0.0000";
            private string _peakToPeakDisplay = "0.0000";
            private string _minDisplay = "0.0000";
            private string _maxDisplay = "0.0000";
            private string _amplitude1XDisplay = "0.0000";
            private string _phase1XDisplay = "---";
            private string _amplitude2XDisplay = "0.0000";
            private string _phase2XDisplay = "---";
            private Brush _filterIconBrush = Brushes.Transparent;
            private Brush _rowBackgroundBrush = Brushes.Transparent;
            /// <summary>
            /// Keys are Mean, RMS, P-P, Min, Max, 1X, Φ1X, 2X and Φ2X, all created by
            /// SetDefaultValues; the phases start as NaN.
            /// </summary>
            private readonly Dictionary<string, double> _values = new();
            public Dictionary<string, double> Values => _values;
            /// <summary>
            /// Example: a unit of "mm/s" is shown as "[mm/s]"; an empty unit shows nothing.
            /// </summary>
            public string UnitDisplay =>
                !string.IsNullOrEmpty(_unit) ? $"[{_unit}]" : string.Empty;
            public ChannelRow(int decimalPlaces = 4)
            {
                _decimalPlaces = decimalPlaces;
                SetDefaultValues();
            }
            public string ChannelName
            {
                get => _channelName;
                set => SetProperty(ref _channelName, value);
            }
            public bool IsVirtual
            {
                get => _isVirtual;
                set => SetProperty(ref _isVirtual, value);
            }
            public string VirtualSignalType
            {
                get => _virtualSignalType;
                set => SetProperty(ref _virtualSignalType, value);
            }
            public string OriginalChannel
            {
                get => _originalChannel;
                set => SetProperty(ref _originalChannel, value);
            }
            public string Unit
            {
                get => _unit;
                set { if (SetProperty(ref _unit, value)) OnPropertyChanged(nameof(UnitDisplay)); }
            }
            public bool IsFilterSelected
            {
                get => _isFilterSelected;
                set => SetProperty(ref _isFilterSelected, value);
            }
            /// <summary>
            /// Changing whether a row is a copy rebuilds its brushes, like IsFiltered and
            /// FilterColor do.
            /// </summary>
            public bool IsFilteredCopy
            {
                get => _isFilteredCopy;
                set
                {
                    if (SetProperty(ref _isFilteredCopy, value))
                    {
                        RebuildFilterBrushes();
                    }
                }
            }
            public FilterDetails FilterDetails
            {
                get => _filterDetails;
                set => SetProperty(ref _filterDetails, value);
            }
            public bool IsFiltered
            {
                get => _isFiltered;
                set
                {
                    if (SetProperty(ref _isFiltered, value))
                    {
                        RebuildFilterBrushes();
                    }
                }
            }
            public string FilterDescription
            {
                get => _filterDescription;
                set => SetProperty(ref _filterDescription, value);
            }
            public Color FilterColor
            {
                get => _filterColor;
                set
                {
                    if (SetProperty(ref _filterColor, value))
                    {
                        RebuildFilterBrushes();
                    }
                }
            }
            // Ces 2 propriétés ne changent quasi jamais → pas de rebuild à chaque tick
            public Brush FilterIconBrush => _filterIconBrush;
            public Brush RowBackground => _rowBackgroundBrush;
            /// <summary>
            /// Uses the filter details text when it exists; a filtered row without details shows
            /// "Filter active", and an unfiltered one shows none.
            /// </summary>
            public string FilterTooltip => _filterDetails?.TooltipText ?? (_isFiltered ? "Filter active" : null);

            /// <summary>
            /// Unfiltered rows get transparent brushes. Filtered rows get a solid icon brush and a
            /// background of the same colour at alpha 40 out of 255. Both brushes are frozen, so
            /// they can be shared across threads and are not tracked for changes.
            /// </summary>
            private void RebuildFilterBrushes()
            {
                if (!_isFiltered)
                {
                    _filterIconBrush = Brushes.Transparent;
                    _rowBackgroundBrush = Brushes.Transparent;
                }
                else
                {
                    var brush = new SolidColorBrush(_filterColor);
                    brush.Freeze();
                    _filterIconBrush = brush;

                    var bg = new SolidColorBrush(Color.FromArgb(40, _filterColor.R, _filterColor.G, _filterColor.B));
                    bg.Freeze();
                    _rowBackgroundBrush = bg;
                }
                OnPropertyChanged(nameof(FilterIconBrush));
                OnPropertyChanged(nameof(RowBackground));
            }
            /// <summary>
            /// A real change rewrites the five stat entries in Values and reformats and notifies
            /// all display strings.
            /// </summary>
            public int DecimalPlaces
            {
                get => _decimalPlaces;
                set
                {
                    if (SetProperty(ref _decimalPlaces, value))
                    {
                        UpdateValuesDictionary();
                        NotifyAllValuesChanged();
                    }
                }
            }
            public double MeanValue => _meanValue;
            public double RmsValue => _rmsValue;
            public double PeakToPeakValue => _peakToPeakValue;
            public double MinValue => _minValue;
            public double MaxValue => _maxValue;
            /// <summary>
            /// The private setters raise no notification; the batch methods announce these
            /// properties after all strings are set.
            /// </summary>
            public string MeanDisplay { get => _meanDisplay; private set => _meanDisplay = value; }
            public string RmsDisplay { get => _rmsDisplay; private set => _rmsDisplay = value; }
            public string PeakToPeakDisplay { get => _peakToPeakDisplay; private set => _peakToPeakDisplay = value; }
            public string MinDisplay { get => _minDisplay; private set => _minDisplay = value; }
            public string MaxDisplay { get => _maxDisplay; private set => _maxDisplay = value; }
            public string Amplitude1XDisplay { get => _amplitude1XDisplay; private set => _amplitude1XDisplay = value; }
            public string Phase1XDisplay { get => _phase1XDisplay; private set => _phase1XDisplay = value; }
            public string Amplitude2XDisplay { get => _amplitude2XDisplay; private set => _amplitude2XDisplay = value; }
            public string Phase2XDisplay { get => _phase2XDisplay; private set => _phase2XDisplay = value; }
            /// <summary>
            /// A new frozen brush of the filter colour is built on every read.
            /// </summary>
            public SolidColorBrush ColorBrush
            {
                get
                {
                    var brush = new SolidColorBrush(_filterColor);
                    brush.Freeze();
                    return brush;
                }
            }
            /// <summary>
            /// Mise à jour silencieuse des stats internes (pas de notifications UI).
            /// Retourne true si au moins une valeur a changé.
            /// </summary>
            public bool UpdateValuesSilent(double mean, double rms, double p2p,
                                            double min, double max, double epsilon = 1e-6)
            {
                // Treats a switch between NaN and a number as a change, and two NaNs as equal.
                // Example: old 1.0000000 and new 1.0000005 differ by 5e-7, which is not more than
                // the default 1e-6, so that value is kept.
                bool HasChanged(double oldVal, double newVal)
                {
                    if (double.IsNaN(oldVal) != double.IsNaN(newVal)) return true;
                    if (double.IsNaN(oldVal) && double.IsNaN(newVal)) return false;
                    return Math.Abs(oldVal - newVal) > epsilon;
                }
                bool changed = false;
                // Each value and its Values entry is written only when it changed, so an unchanged
                // column keeps its exact previous number.
                if (HasChanged(_meanValue, mean)) { _meanValue = mean; _values["Mean"] = mean; changed = true; }
                if (HasChanged(_rmsValue, rms)) { _rmsValue = rms; _values["RMS"] = rms; changed = true; }
                if (HasChanged(_peakToPeakValue, p2p)) { _peakToPeakValue = p2p; _values["P-P"] = p2p; changed = true; }
                if (HasChanged(_minValue, min)) { _minValue = min; _values["Min"] = min; changed = true; }
                if (HasChanged(_maxValue, max)) { _maxValue = max; _values["Max"] = max; changed = true; }
                return changed;
            }
            /// <summary>
            /// Met à jour uniquement les strings formatées depuis les valeurs internes.
            /// Gère les formats spéciaux par type de canal (°_F1, RPM_F0, etc.)
            /// </summary>
            public void RefreshDisplayStrings(string fmt, string unit, ChannelStatistics stats)
            {
                // The three markers format straight from the incoming stats; the degree and Hz
                // markers use one decimal. Any other unit, including null and real unit texts,
                // formats the stored values with fmt.
                if (unit == "°_F1")
                {
                    _meanDisplay = stats.Mean.ToString("F1"); _rmsDisplay = stats.RMS.ToString("F1");
                    _peakToPeakDisplay = stats.PeakToPeak.ToString("F1");
                    _minDisplay = stats.Min.ToString("F1"); _maxDisplay = stats.Max.ToString("F1");
                    return;
                }

                // RMS always shows "---" for this marker. NaN values show "---", and so do Min
                // left at double.MaxValue or Max left at double.MinValue. The other values are
                // shown as whole numbers.
                if (unit == "RPM_F0")
                {
                    _meanDisplay = double.IsNaN(stats.Mean) ? "---" : stats.Mean.ToString("F0");
                    _rmsDisplay = "---";
                    _peakToPeakDisplay = double.IsNaN(stats.PeakToPeak) ? "---" : stats.PeakToPeak.ToString("F0");
                    _minDisplay = double.IsNaN(stats.Min) || stats.Min == double.MaxValue ? "---" : stats.Min.ToString("F0");
                    _maxDisplay = double.IsNaN(stats.Max) || stats.Max == double.MinValue ? "---" : stats.Max.ToString("F0");
                    return;
                }

                if (unit == "Hz_F1")
                {
                    _meanDisplay = stats.Mean.ToString("F1"); _rmsDisplay = stats.RMS.ToString("F1");
                    _peakToPeakDisplay = stats.PeakToPeak.ToString("F1");
                    _minDisplay = stats.Min.ToString("F1"); _maxDisplay = stats.Max.ToString("F1");
                    return;
                }

                // Canal standard ou _SMax : format général
                _meanDisplay = _meanValue.ToString(fmt);
                _rmsDisplay = _rmsValue.ToString(fmt);
                _peakToPeakDisplay = _peakToPeakValue.ToString(fmt);
                _minDisplay = _minValue.ToString(fmt);
                _maxDisplay = _maxValue.ToString(fmt);
            }
            /// <summary>
            /// Met à jour uniquement les strings harmoniques formatées.
            /// </summary>
            public void RefreshHarmonicDisplayStrings(string fmt, HarmonicResult h)
            {
                // Amplitudes use the row format. Phases use one decimal plus a degree sign, and
                // NaN phases show "---".
                _amplitude1XDisplay = h.Amplitude1X.ToString(fmt);
                _phase1XDisplay = double.IsNaN(h.Phase1X) ? "---" : h.Phase1X.ToString("F1") + "°";
                _amplitude2XDisplay = h.Amplitude2X.ToString(fmt);
                _phase2XDisplay = double.IsNaN(h.Phase2X) ? "---" : h.Phase2X.ToString("F1") + "°";
            }
            /// <summary>
            /// Notifie en une passe les 5 colonnes de stats et les 4 harmoniques.
            /// </summary>
            public void NotifyValuesChangedBatch()
            {
                OnPropertyChanged(nameof(MeanDisplay));
                OnPropertyChanged(nameof(RmsDisplay));
                OnPropertyChanged(nameof(PeakToPeakDisplay));
                OnPropertyChanged(nameof(MinDisplay));
                OnPropertyChanged(nameof(MaxDisplay));
                OnPropertyChanged(nameof(Amplitude1XDisplay));
                OnPropertyChanged(nameof(Phase1XDisplay));
                OnPropertyChanged(nameof(Amplitude2XDisplay));
                OnPropertyChanged(nameof(Phase2XDisplay));
            }
            /// <summary>
            /// Rebuilds the five stat strings from the stored values at this row's precision, then
            /// announces all nine display strings and Values. The harmonic strings are announced
            /// but not reformatted.
            /// </summary>
            public void NotifyAllValuesChanged()
            {
                string fmt = "F" + _decimalPlaces.ToString();
                _meanDisplay = _meanValue.ToString(fmt);
                _rmsDisplay = _rmsValue.ToString(fmt);
                _peakToPeakDisplay = _peakToPeakValue.ToString(fmt);
                _minDisplay = _minValue.ToString(fmt);
                _maxDisplay = _maxValue.ToString(fmt);
                OnPropertyChanged(nameof(MeanDisplay));
                OnPropertyChanged(nameof(RmsDisplay));
                OnPropertyChanged(nameof(PeakToPeakDisplay));
                OnPropertyChanged(nameof(MinDisplay));
                OnPropertyChanged(nameof(MaxDisplay));
                OnPropertyChanged(nameof(Amplitude1XDisplay));
                OnPropertyChanged(nameof(Phase1XDisplay));
                OnPropertyChanged(nameof(Amplitude2XDisplay));
                OnPropertyChanged(nameof(Phase2XDisplay));
                // Notifier Values pour que le DataTrigger XAML voit IsNotActive
                OnPropertyChanged(nameof(Values));
            }
            /// <summary>
            /// Resets values, dictionary entries and strings without raising notifications.
            /// Example: at 2 decimals every stat string becomes "0.00", and the phases become
            /// "---".
            /// </summary>
            public void SetDefaultValues()
            {
                _meanValue = _rmsValue = _peakToPeakValue = _minValue = _maxValue = 0;
                _values["Mean"] = 0; _values["RMS"] = 0; _values["P-P"] = 0;
                _values["Min"] = 0; _values["Max"] = 0;
                _values["1X"] = 0; _values["Φ1X"] = double.NaN;
                _values["2X"] = 0; _values["Φ2X"] = double.NaN;
                string fmt = "F" + _decimalPlaces.ToString();
                _meanDisplay = _rmsDisplay = _peakToPeakDisplay = _minDisplay = _maxDisplay = 0.0.ToString(fmt);
                _amplitude1XDisplay = _amplitude2XDisplay = 0.0.ToString(fmt);
                _phase1XDisplay = _phase2XDisplay = "---";
            }
            /// <summary>
            /// Copies the five stored stats into Values and announces Values, so bindings that read
            /// through the dictionary refresh.
            /// </summary>
            private void UpdateValuesDictionary()
            {
                _values["Mean"] = _meanValue;
                _values["RMS"] = _rmsValue;
                _values["P-P"] = _peakToPeakValue;
                _values["Min"] = _minValue;
                _values["Max"] = _maxValue;
                OnPropertyChanged(nameof(Values));
            }
            /// <summary>
            /// Notifying variant of UpdateValuesSilent. It formats the values it is given with the
            /// row's own precision and announces them, but only when something changed.
            /// </summary>
            public bool UpdateValues(double mean, double rms, double p2p,
                                            double min, double max, double epsilon = 1e-6)
            {
                bool changed = UpdateValuesSilent(mean, rms, p2p, min, max, epsilon);
                if (changed)
                {
                    UpdateValuesDictionary();
                    // Strings formatées une seule fois
                    string fmt = "F" + _decimalPlaces.ToString();
                    _meanDisplay = mean.ToString(fmt);
                    _rmsDisplay = rms.ToString(fmt);
                    _peakToPeakDisplay = p2p.ToString(fmt);
                    _minDisplay = min.ToString(fmt);
                    _maxDisplay = max.ToString(fmt);
                    NotifyValuesChangedBatch();
                }
                return changed;
            }
            /// <summary>
            /// Writes the backing fields directly, so the four properties do not each rebuild
            /// brushes. The brushes are rebuilt once and the five filter properties are announced
            /// only when something differs. FilterDetails is compared by reference, so a new but
            /// equal object still counts as a change.
            /// </summary>
            public void UpdateFilterStatus(bool isFiltered, string filterDescription,
                                            Color filterColor, FilterDetails filterDetails = null)
            {
                bool changed = false;
                if (_isFiltered != isFiltered)
                {
                    _isFiltered = isFiltered; changed = true;
                }
                if (_filterDescription != filterDescription)
                {
                    _filterDescription = filterDescription; changed = true;
                }
                if (_filterColor != filterColor)
                {
                    _filterColor = filterColor; changed = true;
                }
                if (!ReferenceEquals(_filterDetails, filterDetails))
                {
                    _filterDetails = filterDetails; changed = true;
                }
                if (changed)
                {
                    RebuildFilterBrushes();
                    OnPropertyChanged(nameof(IsFiltered));
                    OnPropertyChanged(nameof(FilterDescription));
                    OnPropertyChanged(nameof(FilterColor));
                    OnPropertyChanged(nameof(FilterDetails));
                    OnPropertyChanged(nameof(FilterTooltip));
                }
            }
            /// <summary>
            /// Lets code outside the row raise a change for any property name.
            /// </summary>
            public void NotifyPropertyChanged(string propertyName)
            {
                OnPropertyChanged(propertyName);
            }
        }
        /// <summary>
        /// Accumule les stats streaming entre les flushes UI.
        /// Thread-safe. Buffer borné à maxSnapshots par canal.
        /// Au flush : consolide chaque canal en min/mean/max/rms.
        /// </summary>
        private class StatsAccumulator
        {
            /// <summary>
            /// Capacity given to every buffer this accumulator creates.
            /// </summary>
            private readonly int _maxSnapshots;
            private readonly Dictionary<string, DataStructures.CircularBuffer<ChannelStatistics>> _buffers;
            /// <summary>
            /// Guards the dictionary and its buffers; every public member takes it, so the snapshot
            /// thread and the timer thread never touch them at the same time.
            /// </summary>
            private readonly object _lock = new();

            public StatsAccumulator(int maxSnapshots = 50)
            {
                _maxSnapshots = maxSnapshots;
                _buffers = new Dictionary<string, DataStructures.CircularBuffer<ChannelStatistics>>();
            }

            /// <summary>
            /// Ajoute un snapshot au buffer de chaque canal.
            /// </summary>
            public void Add(Dictionary<string, ChannelStatistics> statistics)
            {
                // A key seen for the first time gets its own buffer; each call writes one entry
                // per key present in the snapshot.
                if (statistics == null) return;
                lock (_lock)
                {
                    foreach (var kv in statistics)
                    {
                        if (!_buffers.TryGetValue(kv.Key, out var buffer))
                        {
                            buffer = new DataStructures.CircularBuffer<ChannelStatistics>(_maxSnapshots);
                            _buffers[kv.Key] = buffer;
                        }
                        buffer.Write(kv.Value);
                    }
                }
            }

            /// <summary>
            /// Remplace le contenu de chaque buffer par les nouvelles stats du snapshot courant.
            /// Utilisé pour les canaux filtrés : on veut l'état courant, pas une moyenne historique.
            /// </summary>
            public void Replace(Dictionary<string, ChannelStatistics> statistics)
            {
                // Keys missing from the new snapshot disappear, and each remaining key holds
                // exactly one entry, so TakeSnapshot returns that snapshot's values unchanged.
                if (statistics == null) return;
                lock (_lock)
                {
                    _buffers.Clear();
                    foreach (var kv in statistics)
                    {
                        var buffer = new DataStructures.CircularBuffer<ChannelStatistics>(_maxSnapshots);
                        buffer.Write(kv.Value);
                        _buffers[kv.Key] = buffer;
                    }
                }
            }
            /// <summary>
            /// Vide tous les buffers.
            /// </summary>
            public void Clear()
            {
                // Clears each buffer and then drops all keys, so HasData becomes false.
                lock (_lock)
                {
                    foreach (var buffer in _buffers.Values)
                        buffer.Clear();
                    _buffers.Clear();
                }
            }

            /// <summary>
            /// Retourne les stats consolidées (min/mean/max) pour chaque canal.
            /// Retourne null si rien n'a été accumulé.
            /// </summary>
            public Dictionary<string, ChannelStatistics> TakeSnapshot()
            {
                // Consolidates without removing anything. Keys with Speed_ or Frequency_ prefixes,
                // compared case-insensitively, take the last entry as it is. The others average
                // Mean and combine RMS as the root of the mean square. Example: Mean 1 and 3 give
                // 2; RMS 3 and 4 give sqrt((9+16)/2) ≈ 3.536.
                lock (_lock)
                {
                    // Null when nothing was ever added; when every buffer is empty, an empty
                    // dictionary is returned instead, which FlushStatsToUI also treats as nothing
                    // to show.
                    if (_buffers.Count == 0) return null;
                    var combined = new Dictionary<string, ChannelStatistics>(_buffers.Count);
                    foreach (var kv in _buffers)
                    {
                        var buf = kv.Value;
                        if (buf.IsEmpty) continue;
                        // ReadAll retourne la fenêtre complète dans l'ordre chronologique
                        var snapshots = buf.ReadAll();
                        if (snapshots == null || snapshots.Length == 0) continue;
                        // Pour les canaux pré-calculés (Speed, Frequency) on prend le
                        // dernier snapshot : la moyenne/min/max de valeurs déjà calculées
                        // est mathématiquement incorrecte et peut faire disparaître N/A.
                        if (kv.Key.StartsWith("Speed_", StringComparison.OrdinalIgnoreCase) ||
                            kv.Key.StartsWith("Frequency_", StringComparison.OrdinalIgnoreCase))
                        {
                            var last = snapshots[snapshots.Length - 1];
                            combined[kv.Key] = new ChannelStatistics
                            {
                                Mean = last.Mean,
                                RMS = last.RMS,
                                PeakToPeak = last.PeakToPeak,
                                Min = last.Min,
                                Max = last.Max,
                                Harmonics = last.Harmonics
                            };
                            continue;
                        }
                        // Consolider : moyenne des means, min des mins, max des maxs
                        double sumMean = 0;
                        double sumRmsSq = 0;
                        // Starts at double.MinValue and keeps the largest peak-to-peak seen; Min
                        // keeps the smallest, Max keeps the largest, and the harmonics come from
                        // the last entry that has them.
                        double minPP = double.MinValue;
                        double minRms = double.MaxValue;
                        double maxVal = double.MinValue;
                        HarmonicResult lastHarmonics = null;
                        foreach (var s in snapshots)
                        {
                            sumMean += s.Mean;
                            // RMS total fenêtre = sqrt(moyenne des rms²)
                            sumRmsSq += s.RMS * s.RMS;
                            if (s.PeakToPeak > minPP) minPP = s.PeakToPeak;   // maximum
                            if (s.Min < minRms) minRms = s.Min;               // minimum
                            if (s.Max > maxVal) maxVal = s.Max;               // maximum
                            if (s.HasHarmonics) lastHarmonics = s.Harmonics;
                        }
                        // At least one entry is guaranteed by the length check above, so the
                        // divisions below never divide by zero.
                        int count = snapshots.Length;
                        combined[kv.Key] = new ChannelStatistics
                        {
                            Mean = sumMean / count,
                            RMS = Math.Sqrt(sumRmsSq / count),
                            PeakToPeak = minPP,
                            Min = minRms,
                            Max = maxVal,
                            Harmonics = lastHarmonics
                        };
                    }
                    return combined;
                }
            }

            /// <summary>
            /// Retourne true si au moins un buffer contient des données.
            /// </summary>
            public bool HasData
            {
                // True only when at least one key has a buffer holding an entry; it lets
                // FlushStatsToUI skip the consolidation entirely.
                get { lock (_lock) return _buffers.Count > 0 && _buffers.Values.Any(b => !b.IsEmpty); }
            }
        }
    }
}
