/*
 * Drives the main acquisition window: it starts and stops the DAQ acquisition, the signal
 * broadcaster, periodic and continuous TDMS recordings and the export after a recording, and feeds
 * 24 display tiles with live statistics. Channel names come from the unified and channel caches
 * and become 24 lists of "<channel>_<function>" entries; these lists are rebuilt whenever the task
 * or its functions change, and virtual channels are added to them. Broadcaster snapshots are
 * reduced to per-channel statistics, then rounded into the enabled tiles on the UI dispatcher.
 * CleanupAsync stops a running acquisition and removes the event subscriptions made during
 * construction.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using DataAcquisition.Constants;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models.UI;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Factories;
using DataAcquisition.Services.Memory;
using DataAcquisition.Services.Navigation;
using DataAcquisition.Services.Performance;
using DataAcquisition.Services.PowerManagement;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Recording;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.ViewModels.Charts;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Views;
using NationalInstruments;
using DataAcquisition.Processing.Statistics;
using DataAcquisition.Services.Licensing;
using ILicenseService = DataAcquisition.Services.Licensing.ILicenseService;

namespace DataAcquisition.ViewModels
{
    /// <summary>
    /// The view model implements INotifyPropertyChanged itself, through OnPropertyChanged and
    /// SetProperty, instead of deriving from a base class. Most handlers for service events switch
    /// to Application.Current.Dispatcher before they touch bound collections or properties, because
    /// those events can be raised on worker threads.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private readonly IProjectManagerService _projectManager;
        private readonly INavigationService _navigationService;
        private readonly IDataAcquisitionService _acquisitionService;
        private readonly IRecordingService _recordingService;
        private readonly IPerformanceMonitor _performanceMonitor;
        private readonly MemoryManager _memoryManager;
        private readonly IDialogService _dialogService;
        private readonly IChartViewModelFactory _chartFactory;
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IChannelCacheService _channelCache;
        private readonly IPowerManagementService _powerManagement;
        private readonly ILicenseService _licenseService;
        /// <summary>
        /// The guard is built here from the injected licence and dialog services rather than
        /// injected. StartAcquisitionAsync uses it as a second licence check, after
        /// CanStartAcquisition.
        /// </summary>
        private readonly LicenseGuard _licenseGuard;
        /// <summary>
        /// These fields back IsAcquisitionRunning and IsRecording. Change them only through those
        /// properties so that the dependent notifications and the command requery still fire.
        /// </summary>
        private bool _isAcquisitionRunning;
        private bool _isRecording;
        private bool _autoStopEnabled;
        private bool _isReportSubMenuVisible;
        private bool _isDisplaySubMenuVisible;
        /// <summary>
        /// Unlike the other services, the broadcaster is stored without a null check. The
        /// constructor and CleanupAsync test it for null before they subscribe or unsubscribe.
        /// </summary>
        private SignalBroadcaster _signalBroadcaster;
        /// <summary>
        /// The export service is created once per view model and reused by OnRecordingStopped for
        /// every periodic recording that has an active export format.
        /// </summary>
        private readonly TdmsExportService _exportService;
        /// <summary>
        /// The timer is created lazily by StartRecordBlinking and then reused. It toggles
        /// _isRecordButtonVisible every RECORD_BLINK_MS milliseconds.
        /// </summary>
        private DispatcherTimer _recordBlinkTimer;
        private const int RECORD_BLINK_MS = 500;
        /// <summary>
        /// Holds the last remaining time reported by the recording service's timer. It is null when
        /// auto-stop is off, and RemainingPercent reads it.
        /// </summary>
        private TimeSpan? _remainingTime;
        /// <summary>
        /// These initial values never reach the UI unchanged: InitializeRecordingService sets the
        /// name to "waveformRecordBkp" and the rate to 2000 during construction.
        /// </summary>
        private string _recordingFileName = "file.tdms";
        private int _recordingSampleRate = 2000;
        /// <summary>
        /// The default of 4 decimal places is used until LoadGlobalDecimalPlaces reads the
        /// configured value. UpdateDisplayChannelsUI passes it to Math.Round, which throws for
        /// counts outside 0 to 15.
        /// </summary>
        private int _globalDecimalPlaces = 4;
        private string _recordingElapsedTime;
        private string _recordingRemainingTime;
        /// <summary>
        /// When this is true the record button shows at full opacity. While a periodic recording
        /// runs, the blink timer flips it.
        /// </summary>
        private bool _isRecordButtonVisible = true;
        private bool _isSleepPrevented;
        /// <summary>
        /// Computes tile statistics when a broadcaster snapshot arrives without precomputed
        /// statistics. It is reconfigured for the selected task at start-up and on every task
        /// change.
        /// </summary>
        private readonly StatisticsProcessor _displayChannelsProcessor;
        private readonly Processing.Core.VirtualSignalCalculator _virtualCalculator;
        /// <summary>
        /// This one source lives as long as the view model. Its token goes to acquisition start and
        /// to the recording commands, and CleanupAsync cancels it and then disposes it, so no start
        /// can run after cleanup.
        /// </summary>
        private readonly CancellationTokenSource _cleanupCancellation;
        /// <summary>
        /// Replaced on every StartAutoStopTimer call. StopAcquisitionAsync and CleanupAsync cancel
        /// it, dispose it and set it to null, which turns any pending auto-stop continuation into a
        /// no-op.
        /// </summary>
        private CancellationTokenSource _autoStopCts;
        /// <summary>
        /// Base names of virtual channels added through AddVirtualChannelToAllDisplays.
        /// UpdateSuffixLists clears the per-tile lists and re-adds these names, so virtual channels
        /// survive a rebuild. Being a HashSet, it ignores repeated adds.
        /// </summary>
        private readonly HashSet<string> _activeVirtualChannels = new HashSet<string>();
        /// <summary>
        /// Entry i is the option list for DisplayChannels[i]. All 24 are created in the constructor
        /// and never replaced, only cleared and refilled, so the ChannelsForDisplayN bindings keep
        /// the same collection.
        /// </summary>
        private readonly ObservableCollection<string>[] _channelsForDisplays = new ObservableCollection<string>[24];
        /// <summary>
        /// InitializeRecordingService sets this to zero during construction, so the one-minute
        /// start value is never seen by bindings.
        /// </summary>
        private TimeSpan _duration = TimeSpan.FromMinutes(1);
        public MainWindowViewModel(
            INavigationService navigationService,
            IDataAcquisitionService acquisitionService,
            IRecordingService recordingService,
            IPerformanceMonitor performanceMonitor,
            MemoryManager memoryManager,
            IDialogService dialogService,
            IChartViewModelFactory chartFactory,
            IProjectManagerService projectManager,
            WorkspaceViewModel workspaceViewModel,
            IUnifiedCacheService unifiedCache,
            IChannelCacheService channelCache,
            SignalBroadcaster signalBroadcaster,
            Processing.Core.VirtualSignalCalculator virtualCalculator,
            IPowerManagementService powerManagement,
            ILicenseService licenseService)
        {
            // Every dependency except signalBroadcaster is null-checked here. A null dependency
            // throws ArgumentNullException before any subscription is made, so a failed
            // construction leaves no handlers attached to the services.
            this._navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            this._acquisitionService = acquisitionService ?? throw new ArgumentNullException(nameof(acquisitionService));
            this._recordingService = recordingService ?? throw new ArgumentNullException(nameof(recordingService));
            this._performanceMonitor = performanceMonitor ?? throw new ArgumentNullException(nameof(performanceMonitor));
            this._memoryManager = memoryManager ?? throw new ArgumentNullException(nameof(memoryManager));
            this._dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            this._chartFactory = chartFactory ?? throw new ArgumentNullException(nameof(chartFactory));
            this._projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
            this._workspaceViewModel = workspaceViewModel ?? throw new ArgumentNullException(nameof(workspaceViewModel));
            this._unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            this._channelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            this._powerManagement = powerManagement ?? throw new ArgumentNullException(nameof(powerManagement));
            this._licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            // The guard and the export service are the only collaborators this view model builds
            // itself. Everything else comes from the container.
            this._licenseGuard = new LicenseGuard(licenseService, dialogService);
            this._exportService = new TdmsExportService();
            this._signalBroadcaster = signalBroadcaster;
            // The virtual calculator must be assigned before TryInjectBroadcasterStatsProcessor
            // runs, because the broadcaster's StatisticsProcessor is built with it.
            _virtualCalculator = virtualCalculator ?? throw new ArgumentNullException(nameof(virtualCalculator));

            // Option B — injecter un StatisticsProcessor "Broadcaster" dans le SignalBroadcaster.
            TryInjectBroadcasterStatsProcessor();

            // Récupérer le sample rate depuis le cache pour initialiser le processeur
            double sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
            // The tile processor is named "DisplayChannels" and starts with the cached sample
            // rate, or 10000 Hz when there is no config. LoadInitialConfiguration and
            // OnTaskAndSampleRateConfigChanged later configure it for the selected task.
            _displayChannelsProcessor = new StatisticsProcessor("DisplayChannels", _virtualCalculator, sampleRate, _unifiedCache);
            _cleanupCancellation = new CancellationTokenSource();
            // Snapshots reach the tiles through this subscription. CleanupAsync removes it under
            // the same null check.
            if(this._signalBroadcaster != null)
            {
                this._signalBroadcaster.SignalSnapshotReady += OnDisplayChannelsSnapshotReceived;
            }
            if(this._projectManager != null)
            {
                this._projectManager.PropertyChanged += OnProjectServicePropertyChanged;
            }
            // These cache, acquisition and virtual-channel subscriptions are removed again in
            // CleanupAsync. Any new subscription added here needs a matching removal there.
            _unifiedCache.ProjectSwitched += OnProjectSwitched;
            _unifiedCache.TaskAndSampleRateConfigChanged += OnTaskAndSampleRateConfigChanged;
            this._acquisitionService.OnNewDataAvailable += OnDataReceived;
            // S'abonner aux événements de virtual channels
            VirtualChannelEventAggregator.VirtualChannelChanged += OnVirtualChannelChanged;
            // The collections are created after the subscriptions above.
            // InitializeDisplayChannels, UpdateSuffixLists and the ChannelsForDisplayN getters all
            // assume they are non-null.
            DisplayChannels = new ObservableCollection<DisplayChannelViewModel>();
            AvailableChannels = new ObservableCollection<string>();
            // One empty option list is created per tile, so the UpdateSuffixLists loop and the
            // ChannelsForDisplayN getters can index 0 to 23 without null checks.
            for(int i = 0; i < 24; i++)
            {
                _channelsForDisplays[i] = new ObservableCollection<string>();
            }
            // The order matters. The 24 DisplayChannels must exist before LoadInitialConfiguration
            // indexes them in UpdateSuffixLists. InitializeRecordingService runs after
            // InitializeCommands, so its ToggleRecordingCommand replaces the one built there, and
            // it also resets Duration and AutoStopEnabled.
            InitializeDisplayChannels();
            InitializeCommands();
            LoadGlobalDecimalPlaces();
            // LoadInitialConfiguration is async void, so the constructor returns before the
            // channels are loaded. The option lists may still be empty right after construction.
            LoadInitialConfiguration();
            InitializeRecordingService();
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Initialisé avec optimisations");
        }

        /// <summary>
        /// Option B — Charge les canaux du task depuis le cache et injecte un StatisticsProcessor
        /// "Broadcaster" dans le SignalBroadcaster.
        /// </summary>
        /// <remarks>
        /// FilterEnabled est forcé à false pour tous les canaux.
        /// </remarks>
        private void TryInjectBroadcasterStatsProcessor()
        {
            try
            {
                // With no task config the method returns without calling SetStatisticsProcessor,
                // so whatever processor the broadcaster already holds stays in place.
                var config    = _unifiedCache?.GetTaskAndSampleRateConfig();
                if(config == null)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        "TryInjectBroadcasterStatsProcessor : taskConfig null — stats désactivées");
                    return;
                }

                // A sample rate of zero or less is replaced by 10000 Hz. For example, a config
                // with SampleRate 0 gives a processor configured at 10000.
                double sampleRate  = config.SampleRate > 0 ? config.SampleRate : 10000;
                // A null task name becomes the empty string, so the ChannelsByTask dictionary
                // below still gets a valid key.
                string taskName    = config.SelectedTask ?? "";
                var    allChannels = _unifiedCache.GetCurrentTaskChannels();

                // One enabled, unfiltered ChannelConfig is built for each channel of the current
                // task; a null channel list gives an empty list. For example, a task with channels
                // ai0, ai1 and ai2 produces three configs.
                var channelConfigs = new List<ChannelConfig>();
                if(allChannels != null)
                {
                    foreach(string ch in allChannels)
                    {
                        channelConfigs.Add(new ChannelConfig
                        {
                            ChannelName     = ch,
                            IsEnabled       = true,
                            IsFilterSelected = false,   // FilterEnabled = false partout pour TDMS/DisplayChannels
                            IntegrationType  = ""
                        });
                    }
                }

                // A synthetic TrendTable chart setting with filtering off carries the channel list
                // into ConfigureFromSettings, which takes chart settings as its input.
                var singleChartSettings = new ChartSettings
                {
                    ChartId              = "Broadcaster",
                    ChartType            = ChartType.TrendTable,
                    FilterAllChannels    = false,
                    Filter               = new FilterSettings { IsActive = false },
                    ChannelsByTask       = new Dictionary<string, List<ChannelConfig>>
                    {
                        { taskName, channelConfigs }
                    }
                };

                // A new processor is built on every call. Because StartAcquisitionAsync calls this
                // method again after each start, the broadcaster picks up the task and sample rate
                // current at that moment.
                var broadcastProcessor = new StatisticsProcessor(
                    "Broadcaster", _virtualCalculator, sampleRate, _unifiedCache);

                broadcastProcessor.ConfigureFromSettings(singleChartSettings, taskName, sampleRate);

                _signalBroadcaster.SetStatisticsProcessor(broadcastProcessor);

                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"✅ Broadcaster StatisticsProcessor injecté | task={taskName}" +
                    $" | {channelConfigs.Count} canaux" +
                    $" | {sampleRate} Hz" 
                    );
            }
            catch(Exception ex)
            {
                // Any failure, including a null broadcaster, is logged and swallowed, so
                // construction and acquisition start carry on without broadcaster statistics.
                DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                    "TryInjectBroadcasterStatsProcessor — non fatal, stats TDMS désactivées");
            }
        }
        /// <summary>
        /// Handles the broadcaster's periodic snapshots and turns them into tile values. Only the
        /// final UI write is marshalled to the dispatcher.
        /// </summary>
        private void OnDisplayChannelsSnapshotReceived(object sender, SignalSnapshotEventArgs e)
        {
            // An empty or missing snapshot returns at once, which leaves the tiles showing their
            // previous values.
            if(e?.Signals == null || e.Signals.Count == 0) return;
            try
            {
                // The broadcaster's processor, configured with the task's channels and trigger,
                // computes the harmonics too; its statistics are used when the snapshot carries
                // them. Otherwise they are computed on the caller's thread, and only the UI update
                // is marshalled. An empty result skips the dispatch.
                var statistics = e.Statistics is { Count: > 0 } ? e.Statistics : _displayChannelsProcessor.ProcessSnapshot(e.Signals);
                if(statistics == null || statistics.Count == 0) return;
                // InvokeAsync returns without waiting, so the broadcaster thread is never blocked
                // by the UI. Background priority lets input and rendering run first. When
                // Application.Current is null, the update is silently dropped.
                Application.Current?.Dispatcher?.InvokeAsync(() =>
                {
                    UpdateDisplayChannelsUI(statistics);
                }, DispatcherPriority.Background);
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                    "Erreur OnDisplayChannelsSnapshotReceived");
            }
        }
        private void LoadGlobalDecimalPlaces()
        {
            try
            {
                // Only a non-null config overrides the default. An exception is logged, and the
                // current GlobalDecimalPlaces value stays.
                var config = _unifiedCache.GetTaskAndSampleRateConfig();
                if(config != null)
                {
                    GlobalDecimalPlaces = config.GlobalDecimalPlaces;
                }
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur chargement GlobalDecimalPlaces");
            }
        }
        /// <summary>
        /// CurrentProjectName has no backing field and re-reads the cache each time. Raising the
        /// change on the UI thread makes bindings fetch the new name.
        /// </summary>
        private void OnProjectSwitched(object sender, ProjectSwitchedEventArgs e)
        {
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                $"Projet changé {e.OldProjectName} → {e.NewProjectName}");
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                OnPropertyChanged(nameof(CurrentProjectName));
            });
        }
        private void OnTaskAndSampleRateConfigChanged(
            object sender, TaskAndSampleRateConfigChangedEventArgs e)
        {
            // A null new config is logged and ignored, so neither the channels nor the suffix
            // lists change.
            if(e.NewConfig == null)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel), "NewConfig est NULL");
                return;
            }
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                $"Configuration changée - Tâche: {e.NewConfig.SelectedTask}");
            // Channels and the processor are reloaded only when the task name differs. A null
            // OldConfig counts as a change: null compared with "TaskA" is unequal, so the first
            // config event always reloads.
            if(e.OldConfig?.SelectedTask != e.NewConfig.SelectedTask)
            {
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"Tâche changée → Rechargement des canaux");
                // The reload is not awaited. It fills AvailableChannels and calls
                // UpdateSuffixLists itself once the channel cache answers, possibly after the
                // dispatch below has already run.
                _ = LoadAvailableChannelsForTaskAsync(e.NewConfig.SelectedTask);

                // Reconfigurer le StatisticsProcessor pour la nouvelle tâche (canaux peuvent avoir changé)
                try
                {
                    // The settings carry no channels, only filter off, so ConfigureFromSettings
                    // receives just the task name and sample rate. The same pattern is used in
                    // LoadInitialConfiguration.
                    var dummySettings = new ChartSettings
                    {
                        Filter = new FilterSettings { IsActive = false },
                        FilterAllChannels = false,
                        ChannelsByTask = new Dictionary<string, List<ChannelConfig>>()
                    };
                    // A sample rate of zero or less is replaced by 10000 Hz, as in the
                    // constructor.
                    var sr = e.NewConfig.SampleRate > 0 ? e.NewConfig.SampleRate : 10000;
                    _displayChannelsProcessor.ConfigureFromSettings(dummySettings, e.NewConfig.SelectedTask, sr);
                }
                catch(Exception ex)
                {
                    DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                        "Erreur reconfiguration StatisticsProcessor");
                }
            }
            // The suffix lists are rebuilt even when the task is unchanged, because Function1 to
            // Function24 may have changed and they decide every suffix.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                UpdateSuffixLists(e.NewConfig);
            }, System.Windows.Threading.DispatcherPriority.Normal);
        }
        private void OnProjectServicePropertyChanged(
            object sender, PropertyChangedEventArgs e)
        {
            // Only a CurrentProjectName change is forwarded, and it is raised on whatever thread
            // the project service used.
            if(e.PropertyName == nameof(IProjectManagerService.CurrentProjectName))
                OnPropertyChanged(nameof(CurrentProjectName));
        }
        private void OnChannelPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only DisplayChannelViewModel senders are handled. InitializeDisplayChannels
            // subscribes this handler to all 24 tiles.
            var displayChannel = sender as DisplayChannelViewModel;
            if(displayChannel == null) return;
            if(e.PropertyName == nameof(DisplayChannelViewModel.IsEnabled))
            {
                // Disabling a tile clears its selection and zeroes its value. Because
                // UpdateDisplayChannelsUI skips disabled tiles, the value stays at 0 until the
                // tile is re-enabled.
                if(!displayChannel.IsEnabled)
                {
                    displayChannel.SelectedChannel = null;
                    displayChannel.Value = 0.0;
                }
                else
                {
                    // The tile's position in DisplayChannels, 0 based, selects its option list.
                    // ChannelIndex is 1 based, so the tile with ChannelIndex 3 uses
                    // _channelsForDisplays[2].
                    var index = DisplayChannels.IndexOf(displayChannel);
                    if(index >= 0 && index < _channelsForDisplays.Length)
                    {
                        var availableForDisplay = _channelsForDisplays[index];
                        // An empty option list leaves the newly enabled tile with no selection.
                        // UpdateSuffixLists picks the first option later, once channels arrive.
                        if(availableForDisplay.Any())
                            displayChannel.SelectedChannel = availableForDisplay.First();
                    }
                }
            }
            // A selection change is only logged here. The new selection takes effect on the next
            // snapshot, which UpdateDisplayChannelsUI reads.
            if(e.PropertyName == nameof(DisplayChannelViewModel.SelectedChannel))
            {
                try
                {
                    DebugHelper.Log(DebugLevel.Debug, nameof(MainWindowViewModel),
                        $"Changement UI → Canal {displayChannel.ChannelIndex}" +
                        $", Propriété: {e.PropertyName}");
                }
                catch(Exception ex)
                {
                    DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                        "Erreur mise à jour cache depuis UI");
                }
            }
        }
        private void OnDataReceived(object sender, DataEventArgs e)
        {
        }
        /// <summary>
        /// Met à jour les listes suffixées de tous les DisplayChannels
        /// </summary>
        private async Task UpdateSuffixListsAsync()
        {
            try
            {
                // The method contains no await, so it completes synchronously on the calling
                // thread. UpdateSuffixLists touches bound collections, so the caller must already
                // be on the UI thread.
                var config = _unifiedCache.GetTaskAndSampleRateConfig();
                if(config != null)
                    UpdateSuffixLists(config);
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                    "Erreur mise à jour listes suffixées");
            }
        }
        private void UpdateSuffixLists(TaskAndSampleRateConfig config)
        {
            // With no config or no physical channels the method returns early, and every tile
            // keeps its current options and selection.
            if(config == null || AvailableChannels == null || AvailableChannels.Count == 0)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                    "Config ou canaux manquants");
                return;
            }
            // A snapshot of the physical channel names is taken once, so all 24 tiles are built
            // from the same list.
            var physicalChannels = AvailableChannels.ToArray();
            // Entry i is the function of tile i+1. Unset functions default in a repeating Mean,
            // RMS, P-P pattern, so tile 4 falls back to Mean and tile 5 to RMS.
            // GetFunctionForDisplay keeps the same defaults so that virtual-channel suffixes
            // match.
            var functions = new[]
            {
                config.Function1 ?? "Mean",  config.Function2  ?? "RMS",   config.Function3  ?? "P-P",
                config.Function4 ?? "Mean",  config.Function5  ?? "RMS",   config.Function6  ?? "P-P",
                config.Function7 ?? "Mean",  config.Function8  ?? "RMS",   config.Function9  ?? "P-P",
                config.Function10 ?? "Mean",  config.Function11 ?? "RMS",   config.Function12 ?? "P-P",
                config.Function13 ?? "Mean",  config.Function14 ?? "RMS",   config.Function15 ?? "P-P",
                config.Function16 ?? "Mean",  config.Function17 ?? "RMS",   config.Function18 ?? "P-P",
                config.Function19 ?? "Mean",  config.Function20 ?? "RMS",   config.Function21 ?? "P-P",
                config.Function22 ?? "Mean",  config.Function23 ?? "RMS",   config.Function24 ?? "P-P",
            };
            if(_activeVirtualChannels.Count > 0)
            {
                DebugHelper.Log(
                    DebugLevel.Info,
                    nameof(MainWindowViewModel),
                    "🔄 UpdateSuffixLists - Canaux virtuels à préserver: " +
                    string.Join(", ", _activeVirtualChannels));
            }
            // The loop indexes DisplayChannels[0] to [23] and relies on InitializeDisplayChannels
            // having added exactly 24 tiles.
            for(int i = 0; i < 24; i++)
            {
                // The base name is taken before the list is cleared so that the selection can be
                // carried to the new suffix. Example: "Dev1/ai1_Mean" should map back to
                // "Dev1/ai1" and become "Dev1/ai1_RMS" if tile 1's function changes to RMS.
                string previousSelection = DisplayChannels[i].SelectedChannel;
                string previousBaseChannel = !string.IsNullOrEmpty(previousSelection)
                    ? DisplayChannels[i].GetBaseChannelName(previousSelection)
                    : null;
                _channelsForDisplays[i].Clear();

                // ✅ Étape 1 : Ajouter tous les canaux physiques
                foreach(var channel in physicalChannels)
                {
                    // Example: for physical channels ai0 and ai1 and a tile whose function is RMS,
                    // the list becomes "ai0_RMS", "ai1_RMS".
                    var suffixedName = $"{channel}_{functions[i]}";
                    _channelsForDisplays[i].Add(suffixedName);
                }

                // ✅ Étape 2 : Re-ajouter TOUS les canaux virtuels actifs
                // (tracking séparé pour ne pas les perdre)
                foreach(var virtualChannelName in _activeVirtualChannels)
                {
                    var suffixedName = $"{virtualChannelName}_{functions[i]}";
                    // The Contains check stops a virtual channel that shares a physical channel's
                    // name from appearing twice.
                    if(!_channelsForDisplays[i].Contains(suffixedName))
                    {
                        _channelsForDisplays[i].Add(suffixedName);
                    }
                }

                // Restaurer la sélection précédente si possible
                if(DisplayChannels[i].IsEnabled)
                {
                    if(!string.IsNullOrEmpty(previousBaseChannel))
                    {
                        // If the previous base channel still exists under the new suffix, it is
                        // kept; otherwise the first option is chosen. Example: previous "ai7_Mean"
                        // with no ai7 left falls back to "ai0_Mean".
                        var previousSuffixed = $"{previousBaseChannel}_{functions[i]}";
                        if(_channelsForDisplays[i].Contains(previousSuffixed))
                            DisplayChannels[i].SelectedChannel = previousSuffixed;
                        else if(_channelsForDisplays[i].Count > 0)
                            DisplayChannels[i].SelectedChannel = _channelsForDisplays[i][0];
                    }
                    else if(_channelsForDisplays[i].Count > 0)
                    {
                        DisplayChannels[i].SelectedChannel = _channelsForDisplays[i][0];
                    }
                }
                // The property name is built from i+1 so that it matches ChannelsForDisplay1 to
                // ChannelsForDisplay24.
                OnPropertyChanged($"ChannelsForDisplay{i + 1}");
            }
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                $"✅ Listes suffixées mises à jour ({physicalChannels.Length} physiques + {_activeVirtualChannels.Count} virtuels)");
        }
        /// <summary>
        /// Starts data acquisition
        /// </summary>
        private async Task StartAcquisitionAsync()
        {
            // Check if acquisition is allowed
            if(!_licenseService.CanStartAcquisition)
            {
                // The service supplies the reason text shown in the warning. When acquisition is
                // blocked, no acquisition or broadcaster state is touched.
                var reason = _licenseService.AcquisitionBlockedReason;
                _dialogService.ShowWarning(
                    reason,
                    "Acquisition Blocked");
                return;
            }
            // Check license before starting acquisition
            if(!_licenseGuard.CheckAndNotify("DataAcquisition", "Acquisition de données"))
                return;
            // The token comes from _cleanupCancellation, so CleanupAsync cancels a start that is
            // still in progress. The cancellation lands in the OperationCanceledException catch
            // below.
            var cancellationToken = _cleanupCancellation.Token;
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Démarrage acquisition globale");
                cancellationToken.ThrowIfCancellationRequested();
                var taskConfig = _unifiedCache.GetTaskAndSampleRateConfig();
                string taskName = taskConfig?.SelectedTask;
                // Without a selected task the start stops here, after an error dialog, and no
                // flags change.
                if(string.IsNullOrEmpty(taskName))
                {
                    await _dialogService.ShowErrorAsync("Aucune tâche DAQmx configurée", "Error");
                    return;
                }
                cancellationToken.ThrowIfCancellationRequested();
                var availableChannels = _unifiedCache.GetCurrentTaskChannels();
                // The channels are resynchronised with the DAQ service when the cache holds
                // another task or no channels for this one. Example: the cache still on "TaskA"
                // while the config says "TaskB" forces a sync.
                if(_unifiedCache.GetCurrentTaskName() != taskName || availableChannels.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Synchronisation nécessaire");
                    await _unifiedCache.SynchronizeChannelsWithDaqService(taskName, cancellationToken);
                    availableChannels = _unifiedCache.GetCurrentTaskChannels();
                }
                // Even after synchronisation the task may expose no channels. Starting then shows
                // an error, and the acquisition service is never configured.
                if(availableChannels.Count == 0)
                {
                    await _dialogService.ShowErrorAsync(
                        $"Aucun canal disponible pour '{taskName}'", "Error");
                    return;
                }
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // The app settings get the config read above, so the service is configured
                    // with the same task that was validated here.
                    var settings = _unifiedCache.GetAppSettings();
                    settings.TaskAndSampleRate = taskConfig;
                    _acquisitionService.Configure(settings);
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Service configuré");
                }
                catch(Exception ex)
                {
                    // A configuration failure shows the message and returns before
                    // StartAcquisitionAsync on the service is called.
                    DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur configuration acquisition");
                    await _dialogService.ShowErrorAsync(
                        $"Erreur configuration: {ex.Message}", "Error");
                    return;
                }
                cancellationToken.ThrowIfCancellationRequested();
                // An exception from the service start skips everything below and reaches the
                // generic catch, which resets the sleep and running flags.
                await _acquisitionService.StartAcquisitionAsync(cancellationToken);
                try
                {
                    // A broadcaster failure is logged but does not stop the start. The acquisition
                    // still runs, without tile snapshots.
                    _signalBroadcaster.Start();
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "✅ SignalBroadcaster démarré (broadcast 500ms)");
                }
                catch(Exception ex)
                {
                    DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur démarrage SignalBroadcaster");
                }
                // S'assurer que le processor est bien en place après chaque redémarrage
                TryInjectBroadcasterStatsProcessor();

                // Sleep prevention is switched on before the running flag. StopAcquisitionAsync
                // reverses both.
                _powerManagement.PreventSleep();
                IsSleepPrevented = true;
                IsAcquisitionRunning = true;
                // The 100 ms pause comes before the charts are notified, and it also observes the
                // cancellation token.
                await Task.Delay(100, cancellationToken);
                // The charts are notified, then the continuous backup starts, then the channels
                // are reloaded. A backup failure is logged inside StartContinuousBackupAsync and
                // does not abort the start.
                NotifyChartsAcquisitionStarted();
                await StartContinuousBackupAsync();
                await LoadAvailableChannelsAsync(cancellationToken);
                // Auto-stop is armed only if Duration is positive; StartAutoStopTimer checks it
                // again.
                if(AutoStopEnabled)
                {
                    if(Duration.TotalSeconds > 0)
                        StartAutoStopTimer();
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "✅ Acquisition démarrée");
            }
            catch(OperationCanceledException)
            {
                // A cancelled start clears only the running flag; the other state set before the
                // cancellation is left as it was.
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel), "Démarrage acquisition annulé");
                IsAcquisitionRunning = false;
            }
            catch(Exception ex)
            {
                // A failed start shows the error and clears both flags, so the Start command's
                // CanExecute, which tests !IsAcquisitionRunning, becomes true again.
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur démarrage acquisition");
                await _dialogService.ShowErrorAsync($"Erreur démarrage: {ex.Message}", "Error");
                IsSleepPrevented = false;
                IsAcquisitionRunning = false;
            }
        }
        private void NotifyChartsAcquisitionStarted()
        {
            try
            {
                // A missing workspace or panel list skips the notification without error, and a
                // null panel is skipped alone.
                if(_workspaceViewModel?.Panels == null)
                    return;
                foreach(var panel in _workspaceViewModel.Panels)
                {
                    if(panel?.Charts == null)
                        continue;
                    foreach(var chart in panel.Charts)
                    {
                        // Every chart re-evaluates its acquisition commands. Only TrendTable and
                        // Trend charts also get the start hook.
                        chart.InvalidateAcquisitionCommands();
                        if(chart is TrendTableViewModel trendTableChart)
                            trendTableChart.OnAcquisitionStarted();
                        if(chart is TrendChartViewModel trendChart)
                            trendChart.OnAcquisitionStarted();
                    }
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Charts notifiés (démarrage)");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur notification charts (start)");
            }
        }
        private void NotifyChartsAcquisitionStopped()
        {
            try
            {
                // On stop only TrendTable charts get a stop hook; every chart still re-evaluates
                // its commands.
                if(_workspaceViewModel?.Panels == null)
                    return;
                foreach(var panel in _workspaceViewModel.Panels)
                {
                    if(panel?.Charts == null)
                        continue;
                    foreach(var chart in panel.Charts)
                    {
                        chart.InvalidateAcquisitionCommands();
                        if(chart is TrendTableViewModel trendTableChart)
                            trendTableChart.OnAcquisitionStopped();
                    }
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Charts notifiés (arrêt)");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur notification charts (stop)");
            }
        }
        private void InitializeRecordingService()
        {
            // These values override the field initializers, so a new view model always starts with
            // this file name, 2000 Hz, auto-stop off and a zero Duration.
            _recordingFileName = "waveformRecordBkp";
            _recordingSampleRate = 2000;
            _autoStopEnabled = false;
            Duration = TimeSpan.FromSeconds(0);
            // This assignment replaces the AsyncRelayCommand that InitializeCommands created for
            // ToggleRecordingCommand, because this method runs later in the constructor.
            ToggleRecordingCommand = new RelayCommand(async () => await ToggleRecordingAsync());
            // The CanExecute predicates read CanStartRecording and CanStopRecording. The
            // IsRecording setter calls CommandManager.InvalidateRequerySuggested so that these are
            // re-evaluated.
            StartRecordingCommand = new RelayCommand(
                async () => await StartRecordingAsync(_cleanupCancellation.Token),
                () => CanStartRecording);
            StopRecordingCommand = new RelayCommand(
                async () => await StopRecordingAsync(_cleanupCancellation.Token),
                () => CanStopRecording);
            // The recording service's events drive IsRecording, the timers and the export.
            // CleanupAsync removes all four handlers.
            if(_recordingService != null)
            {
                _recordingService.RecordingStarted += OnRecordingStarted;
                _recordingService.RecordingStopped += OnRecordingStopped;
                _recordingService.TimerTick += OnRecordingTimerTick;
                _recordingService.RecordingError += OnRecordingError;
            }
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Recording service initialisé");
        }
        private async Task ToggleRecordingAsync()
        {
            // Toggles on IsRecording, which OnRecordingStarted sets only when the service reports
            // that a periodic recording has begun.
            if(!IsRecording)
                await StartRecordingAsync(_cleanupCancellation.Token);
            else
                await StopRecordingAsync(_cleanupCancellation.Token);
        }
        private async Task StartRecordingAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Recording requires a running acquisition. Otherwise a warning is shown and the
            // service is not called.
            if(!IsAcquisitionRunning)
            {
                _dialogService.ShowWarning(
                    "L'acquisition doit être démarrée avant de pouvoir enregistrer.",
                    "Acquisition requise");
                return;
            }
            // A second start while recording is only logged, so a double click does not open a
            // second file.
            if(IsRecording)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                    "Enregistrement déjà en cours");
                return;
            }
            try
            {
                string globalSavePath = _unifiedCache.GetTdmsGlobalSavePath();
                string projectName = _unifiedCache.GetCurrentProjectName();
                var taskConfig = _unifiedCache.GetTaskAndSampleRateConfig();
                // An empty global path falls back to the user's Personal folder plus
                // DataAcquisition\TDMS. StartContinuousBackupAsync uses the same fallback.
                if(string.IsNullOrEmpty(globalSavePath))
                {
                    globalSavePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "DataAcquisition", "TDMS");
                }
                // The recording rate is RecordingSampleRate when positive, otherwise the task
                // rate. Example: 2000 with the task at 10000 records at 2000 while the acquisition
                // runs at 10000. A null channel list counts as 0 channels, and the auto-stop
                // duration is passed only when auto-stop is on.
                var config = RecordingConfig.CreatePeriodicConfig(
                    saveDirectory: globalSavePath,
                    fileName: RecordingFileName,
                    projectName: projectName,
                    sampleRate: RecordingSampleRate > 0 ? RecordingSampleRate : taskConfig.SampleRate,
                    numberOfChannels: _unifiedCache.GetCurrentTaskChannels()?.Count ?? 0,
                    autoStop: AutoStopEnabled,
                    autoStopDuration: AutoStopEnabled ? Duration : (TimeSpan?)null,
                    acquisitionSampleRate: taskConfig.SampleRate);

                // IsRecording is not set here; OnRecordingStarted sets it when the service raises
                // RecordingStarted for a periodic recording.
                await _recordingService.StartPeriodicRecordingAsync(config);
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"✅ Enregistrement démarré: {config.FullFilePath}");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur démarrage enregistrement");
                _dialogService.ShowError(
                    $"Impossible de démarrer l'enregistrement:\n\n{ex.Message}", "Erreur d'enregistrement");
                // After a failure the flag is forced off, so Start stays available and Stop is
                // disabled.
                IsRecording = false;
            }
        }
        public async Task StopAcquisitionAsync()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "Arrêt acquisition globale");
                // The pending auto-stop is cancelled first, so a delayed continuation cannot run a
                // second stop while this one is in progress.
                if(_autoStopCts != null)
                {
                    _autoStopCts.Cancel();
                    _autoStopCts.Dispose();
                    _autoStopCts = null;
                }
                if(IsRecording)
                {
                    // The recording stop gets a source that cancels after 2 seconds. An
                    // OperationCanceledException from it is logged and the acquisition stop
                    // continues.
                    using(var cts = new CancellationTokenSource(TimeSpan.FromSeconds(2)))
                    {
                        try
                        {
                            await StopRecordingAsync(cts.Token);
                        }
                        catch(OperationCanceledException)
                        {
                            DebugHelper.Log(DebugLevel.Warning,
                                nameof(MainWindowViewModel), "Timeout arrêt enregistrement (2s)");
                        }
                    }
                }
                // Arrêter le SignalBroadcaster avant l'acquisition service
                try
                {
                    // The broadcaster is stopped before the acquisition service, and a failure
                    // here is logged without blocking the remaining steps.
                    _signalBroadcaster.Stop();
                    DebugHelper.Log(DebugLevel.Info,
                        nameof(MainWindowViewModel), "✅ SignalBroadcaster arrêté");
                }
                catch(Exception ex)
                {
                    DebugHelper.LogException(
                        nameof(MainWindowViewModel), ex, "Erreur arrêt SignalBroadcaster");
                }
                // The service gets 3 seconds. A timeout is logged, and the method still stops the
                // backup and clears the flags below.
                using(var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3)))
                {
                    try
                    {
                        await _acquisitionService.StopAcquisitionAsync(cts.Token);
                    }
                    catch(OperationCanceledException)
                    {
                        DebugHelper.Log(DebugLevel.Warning,
                            nameof(MainWindowViewModel), "Timeout arrêt acquisition (3s)");
                    }
                }
                // After the backup stops, the state is restored in this order: running flag off,
                // sleep allowed, charts told to stop, tiles zeroed. Tiles reset here stay at 0
                // because UpdateDisplayChannelsUI needs new snapshots to change them.
                await StopContinuousBackupAsync();
                IsAcquisitionRunning = false;
                _powerManagement.AllowSleep();
                IsSleepPrevented = false;
                NotifyChartsAcquisitionStopped();
                ResetChannelValues();
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "✅ Acquisition arrêtée");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur arrêt acquisition");
                await _dialogService.ShowErrorAsync($"Erreur arrêt: {ex.Message}", "Error");
            }
        }
        private async Task StopRecordingAsync(CancellationToken cancellationToken)
        {
            // A token that is already cancelled throws before anything is done.
            // StopAcquisitionAsync catches that throw when its 2-second source has expired.
            cancellationToken.ThrowIfCancellationRequested();
            // Stopping when nothing is recording is a logged no-op, which makes
            // StopAcquisitionAsync's call harmless.
            if(!IsRecording)
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(MainWindowViewModel),
                    "Aucun enregistrement en cours");
                return;
            }
            try
            {
                await _recordingService.StopPeriodicRecordingAsync();
                // Duration and AutoStopEnabled are cleared together with the recording, so the
                // next recording starts without auto-stop unless the user sets it again.
                Duration = TimeSpan.Zero;
                AutoStopEnabled = false;
                IsRecording = false;
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel), "✅ Enregistrement arrêté");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur arrêt enregistrement");
                _dialogService.ShowError(
                    $"Erreur lors de l'arrêt de l'enregistrement:\n\n{ex.Message}", "Erreur");
            }
            finally
            {
                // The finally clears IsRecording even when the service throws, so the UI never
                // stays stuck in recording mode.
                IsRecording = false;
            }
        }
        private async Task StartContinuousBackupAsync()
        {
            var taskConfig = _unifiedCache.GetTaskAndSampleRateConfig();
            // The backup runs only when the task config exists and SaveBackupFile is set;
            // otherwise the method logs and returns.
            if(taskConfig == null || !taskConfig.SaveBackupFile)
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(MainWindowViewModel), "Backup automatique désactivé");
                return;
            }
            try
            {
                string globalSavePath = _unifiedCache.GetTdmsGlobalSavePath();
                string projectName = _unifiedCache.GetCurrentProjectName();
                if(string.IsNullOrEmpty(globalSavePath))
                {
                    globalSavePath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                        "DataAcquisition", "TDMS");
                }
                // The save rate is BackupFrequency when positive, otherwise the acquisition rate.
                // Example: BackupFrequency 100 with SampleRate 10000 saves at 100; BackupFrequency
                // 0 saves at 10000.
                var config = RecordingConfig.CreateContinuousConfig(
                    saveDirectory: globalSavePath,
                    projectName: projectName,
                    sampleRate: taskConfig.SampleRate,
                    numberOfChannels: _unifiedCache.GetCurrentTaskChannels()?.Count ?? 0,
                    saveSampleRate: taskConfig.BackupFrequency > 0 ? taskConfig.BackupFrequency : taskConfig.SampleRate);

                await _recordingService.StartContinuousRecordingAsync(config);
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"✅ Backup continu démarré: {config.FullFilePath}");
            }
            catch(Exception ex)
            {
                // A backup failure is logged only, so the acquisition keeps running without a
                // backup file.
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur démarrage backup continu");
            }
        }
        private async Task StopContinuousBackupAsync()
        {
            try
            {
                // The stop is called only when the service reports a continuous recording, so
                // calling this without a backup is a no-op.
                if(_recordingService.IsContinuousRecording)
                {
                    await _recordingService.StopContinuousRecordingAsync();
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                        "✅ Backup continu arrêté");
                }
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur arrêt backup continu");
            }
        }
        private void StartRecordBlinking()
        {
            // The timer is created on the first use on the current dispatcher and reused
            // afterwards. OnRecordingStarted calls this inside Dispatcher.Invoke, so the timer
            // belongs to the UI thread.
            if(_recordBlinkTimer == null)
            {
                _recordBlinkTimer = new DispatcherTimer(DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(RECORD_BLINK_MS)
                };
                // Each 500 ms tick flips visibility, which moves RecordButtonOpacity between 1.0
                // and 0.15.
                _recordBlinkTimer.Tick += (s, e) =>
                {
                    _isRecordButtonVisible = !_isRecordButtonVisible;
                    OnPropertyChanged(nameof(RecordButtonOpacity));
                };
            }
            // Blinking always starts from full opacity, whatever state the previous blink left.
            _isRecordButtonVisible = true;
            OnPropertyChanged(nameof(RecordButtonOpacity));
            _recordBlinkTimer.Start();
        }
        private void StopRecordBlinking()
        {
            _recordBlinkTimer?.Stop();
            // After stopping, the flag is forced visible so the button rests at full opacity.
            _isRecordButtonVisible = true;
            OnPropertyChanged(nameof(RecordButtonOpacity));
        }
        private void OnRecordingStarted(object sender, RecordingEventArgs e)
        {
            // Dispatcher.Invoke blocks the service's thread until the UI updates finish. A
            // continuous backup start is only logged and changes no recording state.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if(e.Type == RecordingType.Periodic)
                {
                    IsRecording = true;
                    RecordingElapsedTime = "00:00:00";
                    // The remaining-time label starts at the full Duration when auto-stop is on.
                    // Example: 90 seconds shows "00:01:30"; otherwise it shows "--:--:--".
                    RecordingRemainingTime = AutoStopEnabled
                        ? Duration.ToString(@"hh\:mm\:ss")
                        : "--:--:--";
                    StartRecordBlinking();
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"🎬 Enregistrement {e.Type} démarré: {e.FileName}");
            });
        }
        /// <summary>
        /// The handler is async void because it awaits the export. The UI reset below finishes
        /// synchronously before the export starts.
        /// </summary>
        private async void OnRecordingStopped(object sender, RecordingEventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                if(e.Type == RecordingType.Periodic)
                {
                    IsRecording = false;
                    StopRecordBlinking();
                    Duration = TimeSpan.Zero;
                    AutoStopEnabled = false;
                    // The elapsed label shows the final duration reported by the service, and the
                    // remaining label shows zero.
                    RecordingElapsedTime = e.Duration.ToString(@"hh\:mm\:ss");
                    RecordingRemainingTime = "00:00:00";
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"⏹️ Recording {e.Type} stopped - Duration: {e.Duration:hh\\:mm\\:ss}");
            });
            // Try TDMS export
            if(e.Type == RecordingType.Periodic)
            {
                // The export flags are logged before BuildExportConfigFromCache reads the same
                // settings again to decide whether to export.
                var exportSettings = _unifiedCache.GetAppSettings()?.ProjectSetup?.ExportSettings;
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"Export check: ExportSettings null={exportSettings == null} | " +
                    $"AutoExport={exportSettings?.AutoExportEnabled} | " +
                    $"Excel={exportSettings?.ExportFormatExcel} | " +
                    $"Csv={exportSettings?.ExportFormatCsv} | " +
                    $"Both={exportSettings?.ExportFormatBoth} | " +
                    $"RawSignals={exportSettings?.ExportRawSignals}");
                var exportConfig = BuildExportConfigFromCache();

                // With no export configured, only the recording summary dialog is shown.
                if(exportConfig == null)
                    Application.Current?.Dispatcher.Invoke(() =>
                    {
                        _dialogService.ShowInfo(
                            $"Recording complete.\n\nFile: {e.FileName}\n" +
                            $"Duration: {e.Duration:hh\\:mm\\:ss}\n" +
                            $"Samples: {e.SamplesRecorded:N0}",
                            "Recording Complete");
                    });
                else
                {
                    // The progress handler is attached just for this export and detached in
                    // finally, so handlers do not pile up across recordings.
                    _exportService.ProgressChanged += OnExportProgress;
                    try
                    {
                        await _exportService.ExportAsync(e.FilePath, exportConfig);
                        // The format list joins only the enabled formats. Example:
                        // ExportFormatBoth sets both flags, giving "Excel + CSV"; Excel alone
                        // gives "Excel".
                        var formats = string.Join(" + ", new[]
                        {
                        exportConfig.ExportExcel ? "Excel" : null,
                        exportConfig.ExportCsv ? "CSV" : null
                        }.Where(f => f != null));
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            _dialogService.ShowInfo(
                                $"Recording complete.\n\nFile: {e.FileName}\n" +
                                $"Duration: {e.Duration:hh\\:mm\\:ss}\n" +
                                $"Samples: {e.SamplesRecorded:N0}\n\n" +
                                $"✅ Export generated: {formats}",
                                "Recording Complete");
                        });
                    }
                    catch(Exception ex)
                    {
                        DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                            "TDMS auto-export failed");
                        // An export failure still shows the recording summary, with the error
                        // added. The export works from the recorded file's path, and that file is
                        // not deleted.
                        Application.Current?.Dispatcher.Invoke(() =>
                        {
                            _dialogService.ShowInfo(
                                $"Recording complete.\n\nFile: {e.FileName}\n" +
                                $"Duration: {e.Duration:hh\\:mm\\:ss}\n" +
                                $"Samples: {e.SamplesRecorded:N0}\n\n" +
                                $"⚠️ Export failed: {ex.Message}\n" +
                                $"(TDMS file is intact)",
                                "Recording Complete");
                        });
                    }
                    finally
                    {
                        _exportService.ProgressChanged -= OnExportProgress;
                    }
                }
            }
        }
        /// <summary>
        /// Builds a TdmsExportConfig from current project settings.
        /// Returns null if no export format is active (nothing to export).
        /// </summary>
        private TdmsExportConfig BuildExportConfigFromCache()
        {
            var exportSettings = _unifiedCache
                .GetAppSettings()?.ProjectSetup?.ExportSettings;

            // A null export section or disabled auto-export returns null, which OnRecordingStopped
            // takes to mean no export.
            if(exportSettings == null || !exportSettings.AutoExportEnabled)
                return null;

            // Auto-export with no format selected also returns null.
            if(!exportSettings.ExportFormatExcel &&
               !exportSettings.ExportFormatCsv &&
               !exportSettings.ExportFormatBoth)
                return null;

            // ExportFormatBoth turns on both outputs. Example: Excel false, CSV true and Both
            // false give ExportExcel false and ExportCsv true.
            return new TdmsExportConfig
            {
                ExportExcel = exportSettings.ExportFormatExcel ||
                                      exportSettings.ExportFormatBoth,
                ExportCsv = exportSettings.ExportFormatCsv ||
                                      exportSettings.ExportFormatBoth,
                IncludeStatistics = exportSettings.ExportStatistics,
                IncludeHarmonics = exportSettings.ExportHarmonics,
                IncludeVirtualChannels = exportSettings.ExportVirtualChannels,
                IncludeRawSignals = exportSettings.ExportRawSignals
            };
        }
        private void OnExportProgress(object sender, TdmsExportProgressEventArgs e)
        {
            // Log only
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                $"Export [{e.Percent}%] {e.Message}");
        }
        private void OnRecordingTimerTick(object sender, RecordingTimerEventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // The elapsed time is formatted as hours, minutes and seconds. Example: 65 seconds
                // gives "00:01:05".
                RecordingElapsedTime = e.Elapsed.ToString(@"hh\:mm\:ss");
                // A remaining time is shown only when the service reports auto-stop with a value.
                // RemainingPercent is raised only in that branch, because it returns 0 otherwise.
                if(e.AutoStopEnabled && e.Remaining.HasValue)
                {
                    _remainingTime = e.Remaining.Value;
                    RecordingRemainingTime = _remainingTime.Value.ToString(@"hh\:mm\:ss");
                    OnPropertyChanged(nameof(RemainingPercent));
                }
                else
                {
                    _remainingTime = null;
                    RecordingRemainingTime = "--:--:--";
                }
            });
        }
        private void OnRecordingError(object sender, RecordingErrorEventArgs e)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                    $"❌ Erreur enregistrement {e.Type}: {e.Message}");
                // Only fatal errors clear IsRecording and show a dialog; non-fatal ones are just
                // logged.
                if(e.IsFatal)
                {
                    IsRecording = false;
                    _dialogService.ShowError(
                        $"Erreur d'enregistrement:\n\n{e.Message}", "Erreur fatale");
                }
            });
        }
        /// <summary>
        /// Récupère les canaux disponibles pour un display spécifique
        /// </summary>
        public ObservableCollection<string> GetChannelsForDisplay(int displayIndex)
        {
            if(displayIndex >= 0 && displayIndex < 9)
                return _channelsForDisplays[displayIndex];
            return null;
        }
        /// <summary>
        /// Ajoute un canal d'angle Θ virtuel à TOUTES les listes suffixées des 24 DisplayChannels
        /// </summary>
        public void AddVirtualBalanceAngleChannelToAllDisplays(string virtualChannelName)
        {
            // The new name is not added to _activeVirtualChannels, so the next UpdateSuffixLists
            // rebuild, which clears each list, does not restore it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                for(int i = 0; i < 24; i++)
                {
                    // The suffix comes from GetFunctionForDisplay, which uses the same defaults as
                    // UpdateSuffixLists, so the name matches the one a rebuild would produce.
                    string function = GetFunctionForDisplay(i);
                    var suffixedName = $"{virtualChannelName}_{function}";
                    // Adding twice leaves a single entry, and a change is raised only for lists
                    // that actually changed.
                    if(!_channelsForDisplays[i].Contains(suffixedName))
                    {
                        _channelsForDisplays[i].Add(suffixedName);
                        OnPropertyChanged($"ChannelsForDisplay{i + 1}");
                    }
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"Canal d'angle Θ ajouté aux 9 DisplayChannels: {virtualChannelName}");
            });
        }
        /// <summary>
        /// Retire un canal d'angle Θ virtuel de TOUTES les listes suffixées des 24 DisplayChannels
        /// </summary>
        public void RemoveVirtualBalanceAngleChannelFromAllDisplays(string virtualChannelName)
        {
            // Lists without the name are left untouched and raise no change notification.
            Application.Current.Dispatcher.Invoke(() =>
            {
                for(int i = 0; i < 24; i++)
                {
                    string function = GetFunctionForDisplay(i);
                    var suffixedName = $"{virtualChannelName}_{function}";
                    if(_channelsForDisplays[i].Contains(suffixedName))
                    {
                        _channelsForDisplays[i].Remove(suffixedName);
                        OnPropertyChanged($"ChannelsForDisplay{i + 1}");
                    }
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"Canal d'angle Θ retiré des 9 DisplayChannels: {virtualChannelName}");
            });
        }
        /// <summary>
        /// S'abonner aux événements de création/suppression de canaux virtuels
        /// </summary>
        private void SubscribeToVirtualChannelEvents()
        {
            VirtualChannelEventAggregator.VirtualChannelChanged += OnVirtualChannelChanged;
        }
        /// <summary>
        /// Gestionnaire pour les changements de canaux virtuels
        /// </summary>
        private void OnVirtualChannelChanged(object sender, VirtualChannelEventArgs e)
        {
            DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                $"🔔🔔🔔 OnVirtualChannelChanged REÇU: {e.VirtualChannelName}, " +
                $"SignalType={e.SignalType}, IsAdded={e.IsAdded}");
            // The handler blocks the raising thread until the UI thread has updated the lists. The
            // nested Dispatcher.Invoke calls in the add and remove methods run inline, because
            // they are already on the dispatcher thread.
            Application.Current.Dispatcher.Invoke(() =>
            {
                DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                    $"🔔 DANS Dispatcher pour: {e.VirtualChannelName}");
                // IsAdded decides between adding and removing; the signal type appears only in the
                // log.
                if(e.IsAdded)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                        $"🔔 AVANT AddVirtualChannelToAllDisplays: {e.VirtualChannelName}");
                    AddVirtualChannelToAllDisplays(e.VirtualChannelName);
                    DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                        $"✅ Canal virtuel ajouté: {e.VirtualChannelName} (Type: {e.SignalType})");
                }
                else
                {
                    RemoveVirtualChannelFromAllDisplays(e.VirtualChannelName);
                    DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                        $"✅ Canal virtuel retiré: {e.VirtualChannelName} (Type: {e.SignalType})");
                }
            });
        }

        /// <summary>
        /// Ajoute un canal virtuel aux 24 listes suffixées des DisplayChannels
        /// </summary>
        public void AddVirtualChannelToAllDisplays(string virtualChannelName)
        {
            // The name is recorded in _activeVirtualChannels before the lists change, so a rebuild
            // triggered afterwards by UpdateSuffixLists keeps it.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // ✅ Tracker le canal virtuel pour survivre à UpdateSuffixLists
                _activeVirtualChannels.Add(virtualChannelName);
                DebugHelper.Log(DebugLevel.Debug, nameof(MainWindowViewModel),
                    $"📌 Canal virtuel tracké: {virtualChannelName} (Total: {_activeVirtualChannels.Count})");
                for(int i = 0; i < 24; i++)
                {
                    // Example: virtual channel "V1" on tile 2 with Function2 unset becomes
                    // "V1_RMS".
                    string function = GetFunctionForDisplay(i);
                    var suffixedName = $"{virtualChannelName}_{function}";
                    // Ajouter SEULEMENT s'il n'est pas déjà present
                    if(!_channelsForDisplays[i].Contains(suffixedName))
                    {
                        _channelsForDisplays[i].Add(suffixedName);
                        OnPropertyChanged($"ChannelsForDisplay{i + 1}");
                    }
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"✅ Canal virtuel ajouté aux 9 DisplayChannels: {virtualChannelName}");
            });
        }
        /// <summary>
        /// Retire un canal virtuel des 24 listes suffixées des DisplayChannels
        /// </summary>
        public void RemoveVirtualChannelFromAllDisplays(string virtualChannelName)
        {
            // Removing the name from tracking also keeps the next UpdateSuffixLists rebuild from
            // bringing it back.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // ✅ Retirer du tracking
                _activeVirtualChannels.Remove(virtualChannelName);
                DebugHelper.Log(DebugLevel.Debug, nameof(MainWindowViewModel),
                    $"📌 Canal virtuel retiré du tracking: {virtualChannelName} (Restants: {_activeVirtualChannels.Count})");
                for(int i = 0; i < 24; i++)
                {
                    string function = GetFunctionForDisplay(i);
                    var suffixedName = $"{virtualChannelName}_{function}";
                    // Retirer s'il est present
                    if(_channelsForDisplays[i].Contains(suffixedName))
                    {
                        _channelsForDisplays[i].Remove(suffixedName);
                        OnPropertyChanged($"ChannelsForDisplay{i + 1}");
                    }
                }
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"✅ Canal virtuel retiré des 9 DisplayChannels: {virtualChannelName}");
            });
        }
        /// <summary>
        /// Retourne la fonction configurée pour un index de display
        /// </summary>
        private string GetFunctionForDisplay(int displayIndex)
        {
            // Display indexes 0 to 23 read the configured function. Every other index, and a
            // missing config, returns "Mean".
            if(displayIndex < 0 || displayIndex >= 24)
                return "Mean";
            // The config is read from the cache on every call, so each of the 24 loop iterations
            // in the callers reads it again.
            var config = _unifiedCache.GetTaskAndSampleRateConfig();
            if(config == null)
                return "Mean";
            // Case n returns Function(n+1) with the same Mean, RMS, P-P fallback pattern as the
            // array in UpdateSuffixLists. The two must stay in step, or virtual-channel suffixes
            // will not match the rebuilt lists.
            switch(displayIndex)
            {
                case 0: return config.Function1 ?? "Mean";
                case 1: return config.Function2 ?? "RMS";
                case 2: return config.Function3 ?? "P-P";
                case 3: return config.Function4 ?? "Mean";
                case 4: return config.Function5 ?? "RMS";
                case 5: return config.Function6 ?? "P-P";
                case 6: return config.Function7 ?? "Mean";
                case 7: return config.Function8 ?? "RMS";
                case 8: return config.Function9 ?? "P-P";
                case 9: return config.Function10 ?? "Mean";
                case 10: return config.Function11 ?? "RMS";
                case 11: return config.Function12 ?? "P-P";
                case 12: return config.Function13 ?? "Mean";
                case 13: return config.Function14 ?? "RMS";
                case 14: return config.Function15 ?? "P-P";
                case 15: return config.Function16 ?? "Mean";
                case 16: return config.Function17 ?? "RMS";
                case 17: return config.Function18 ?? "P-P";
                case 18: return config.Function19 ?? "Mean";
                case 19: return config.Function20 ?? "RMS";
                case 20: return config.Function21 ?? "P-P";
                case 21: return config.Function22 ?? "Mean";
                case 22: return config.Function23 ?? "RMS";
                case 23: return config.Function24 ?? "P-P";
                default: return "Mean";
            }
        }
        private void UpdateChannelValues(AnalogWaveform<double>[] waveformData)
        {
            if(waveformData == null)
                return;
            try
            {
                var activeChannels = DisplayChannels.Where(c => c.IsEnabled).ToList();
                foreach(var displayChannel in activeChannels)
                {
                    var baseChannelName = displayChannel.GetBaseChannelName(displayChannel.SelectedChannel);
                    var index = AvailableChannels.IndexOf(baseChannelName);
                    if(index >= 0 && index < waveformData.Length)
                    {
                        var waveform = waveformData[index];
                        if(waveform?.Samples != null && waveform.Samples.Count > 0)
                        {
                            var lastSample = waveform.Samples[waveform.Samples.Count - 1];
                            displayChannel.Value = Math.Round(lastSample.Value, 3);
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur UpdateChannelValues");
            }
        }
        private void UpdateDisplayChannelsUI(Dictionary<string, Services.Processing.ChannelStatistics> allStats)
        {
            // Only enabled tiles with a selection are updated. The others keep their value, which
            // is 0 after ResetChannelValues or after being disabled.
            var activeChannels = DisplayChannels.Where(c => c.IsEnabled).ToList();
            int updatedCount = 0;
            foreach(var displayChannel in activeChannels)
            {
                if(string.IsNullOrEmpty(displayChannel.SelectedChannel))
                    continue;
                string baseChannelName = displayChannel.GetBaseChannelName(displayChannel.SelectedChannel);
                string functionName = GetFunctionFromChannelName(displayChannel.SelectedChannel);
                // Statistics are looked up by base channel name, so the dictionary keys must match
                // the unsuffixed names. A missing key leaves the tile unchanged.
                if(allStats.TryGetValue(baseChannelName, out var stats))
                {
                    double value = GetStatisticValue(stats, functionName);
                    // A NaN statistic is skipped, so the tile keeps its last valid value instead
                    // of showing NaN.
                    if(!double.IsNaN(value))
                    {
                        // Example: with 4 decimal places, 1.234567 is shown as 1.2346.
                        displayChannel.Value = Math.Round(value, GlobalDecimalPlaces);
                        updatedCount++;
                    }
                }
            }
            DebugHelper.Log(DebugLevel.Debug, nameof(MainWindowViewModel),
                $"{updatedCount} DisplayChannels mis à jour");
        }
        private string GetFunctionFromChannelName(string channelName)
        {
            // An empty name defaults to Mean, as does a name that ends with none of the known
            // suffixes.
            if(string.IsNullOrEmpty(channelName))
                return "Mean";
            // The first entry of AllTypes whose "_" + name ends the channel name wins, compared
            // without regard to case. If one type name ends with another, the order of AllTypes
            // decides which is returned.
            foreach(var func in ApplicationConstants.FunctionTypes.AllTypes)
            {
                var suffix = "_" + func;
                if(channelName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return func;
            }
            return "Mean";
        }
        private double GetStatisticValue(Services.Processing.ChannelStatistics stats, string functionName)
        {
            // Spaces and hyphens are removed and the rest is upper-cased before matching. Example:
            // "P-P" becomes "PP" and "Phase 1X" becomes "PHASE1X". Unknown names fall back to
            // Mean.
            var normalized = functionName.Replace(" ", "").Replace("-", "").ToUpper();
            switch(normalized)
            {
                case "MEAN": return stats.Mean;
                case "RMS": return stats.RMS;
                case "PP":
                case "PEAKTOPEAK": return stats.PeakToPeak;
                case "MIN": return stats.Min;
                case "MAX": return stats.Max;
                case "1X":
                case "AMPLITUDE1X": return stats.Amplitude1X;
                case "Φ1X":
                case "PHASE1X": return stats.Phase1X;
                case "2X":
                case "AMPLITUDE2X": return stats.Amplitude2X;
                case "Φ2X":
                case "PHASE2X": return stats.Phase2X;
                default: return stats.Mean;
            }
        }
        private void ResetChannelValues()
        {
            // Every tile is zeroed, enabled or not, and the selections are kept.
            foreach(var displayChannel in DisplayChannels)
                displayChannel.Value = 0.0;
        }
        private void NavigateToDashboard()
        {
            // Both submenus are closed; no navigation call is made for the dashboard.
            IsReportSubMenuVisible = false;
            IsDisplaySubMenuVisible = false;
        }
        /// <summary>
        /// This parameterless overload lets a plain RelayCommand bind to the configuration window;
        /// a null tag opens its first page.
        /// </summary>
        private void NavigateToConfiguration() => NavigateToConfiguration(null);
        /// <summary>Opens the configuration window on the page with this tag (its first page when null).</summary>
        private void NavigateToConfiguration(string pageTag)
        {
            IsReportSubMenuVisible = false;
            IsDisplaySubMenuVisible = false;
            _navigationService.NavigateTo(NavigationPage.Configuration, NavigationMode.Modal, pageTag);
        }
        private void LockApplication()
        {
            try
            {
                IsReportSubMenuVisible = false;
                IsDisplaySubMenuVisible = false;
                // The lock screen uses Replace mode, while configuration opens as a modal.
                // Failures are reported in a dialog.
                _navigationService.NavigateTo(NavigationPage.LockScreen, NavigationMode.Replace);
            }
            catch(Exception ex)
            {
                _dialogService.ShowError($"Erreur verrouillage: {ex.Message}", "Error");
            }
        }
        private void ExitApplication()
        {
            if(_dialogService.ShowConfirm(
                "Voulez-vous vraiment quitter l'application?",
                "Confirmation"))
            {
                // The application closes only if the user confirms and Application.Current is an
                // App; otherwise nothing happens.
                var app = Application.Current as App;
                if(app != null)
                {
                    app.CloseApplication();
                }
            }
        }
        private void ShowAbout()
        {
            _dialogService.ShowAbout();
        }
        private void ToggleReportSubMenu()
        {
            // The two submenus are mutually exclusive: opening one closes the other, and closing
            // one leaves the other as it is.
            IsReportSubMenuVisible = !IsReportSubMenuVisible;
            if(IsReportSubMenuVisible)
                IsDisplaySubMenuVisible = false;
        }
        private void ToggleDisplaySubMenu()
        {
            IsDisplaySubMenuVisible = !IsDisplaySubMenuVisible;
            if(IsDisplaySubMenuVisible)
                IsReportSubMenuVisible = false;
        }
        private void TakeSnapshot()
        {
            var saveDialog = new Microsoft.Win32.SaveFileDialog
            {
                Filter = "PNG Image|*.png", Title = "Enregistrer la capture d'écran",
                FileName = $"Snapshot_{DateTime.Now:yyyyMMdd_HHmmss}.png"
            };
            // Nothing is captured if the dialog is cancelled. The default name follows the pattern
            // Snapshot_yyyyMMdd_HHmmss.png in local time.
            if(saveDialog.ShowDialog() == true)
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if(mainWindow != null)
                {
                    mainWindow.CaptureCurrentPanelSnapshot(saveDialog.FileName);
                }
                else
                {
                    _dialogService.ShowError("Impossible d'accéder à la fenêtre principale.", "Erreur");
                }
            }
        }
        private void OpenTdmsFile()
        {
            string filePath = _dialogService.ShowOpenFileDialog("TDMS Files|*.tdms|All files|*.*");
            if(string.IsNullOrEmpty(filePath))
                return;
            // The viewer is a single shared window. It is shown if hidden, restored if minimised,
            // then activated before the file is opened in it.
            var window = ReadTDMSFile.Instance;
            if(!window.IsVisible)
                window.Show();
            else if(window.WindowState == WindowState.Minimized)
                window.WindowState = WindowState.Normal;
            window.Activate();
            window.OpenFile(filePath);
        }
        private void MinimizeWindow()
        {
            Application.Current.MainWindow.WindowState = WindowState.Minimized;
        }
        private void RestoreWindow()
        {
            var window = Application.Current.MainWindow;
            // This toggles between maximised and normal; a minimised window becomes maximised.
            window.WindowState = window.WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;
        }
        private void AddChart(string chartType)
        {
            DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                $"🔧 AddChart appelé: {chartType} " +
                $"IsAcquisitionRunning={IsAcquisitionRunning}");
            try
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if(mainWindow != null)
                {
                    // The factory builds the chart view model and the main window places it in the
                    // current panel. A factory exception is caught and shown in a dialog.
                    var chart = _chartFactory.CreateChart(chartType);
                    mainWindow.AddChartToCurrentPanel(chart);
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                        $"Chart '{chartType}' ajouté");
                }
                else
                {
                    _dialogService.ShowError("Fenêtre principale non trouvée", "Error");
                }
            }
            catch(Exception ex)
            {
                _dialogService.ShowError($"Erreur ajout chart: {ex.Message}", "Error");
                DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                    $"Erreur ajout chart '{chartType}'");
            }
        }
        public void AddChartToQuadrant(string chartType, int quadrant)
        {
            DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                $"🔧 AddChart appelé: {chartType} " +
                $"IsAcquisitionRunning={IsAcquisitionRunning}");
            try
            {
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if(mainWindow != null)
                {
                    // Here the main window receives the chart type string and builds the chart
                    // itself. A missing main window is silently ignored, unlike in AddChart.
                    mainWindow.AddChartToQuadrant(chartType, quadrant);
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                        $"Chart '{chartType}' ajouté au quadrant {quadrant}");
                }
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur AddChartToQuadrant");
            }
        }
        public BaseChartViewModel CreateChartViewModel(string chartType)
        {
            return _chartFactory.CreateChart(chartType);
        }
        private void StartAutoStopTimer()
        {
            // Nothing is armed when auto-stop is off or Duration is zero or negative.
            if(!AutoStopEnabled || Duration.TotalSeconds <= 0)
                return;
            try
            {
                // A previous timer is cancelled and disposed before replacing it, so only the
                // newest delay can stop the acquisition.
                if(_autoStopCts != null)
                {
                    _autoStopCts.Cancel();
                    _autoStopCts.Dispose();
                }
                _autoStopCts = new CancellationTokenSource();
                // The continuation runs on the thread pool after Duration elapses. Example:
                // Duration 30 seconds stops the acquisition 30 seconds after this call unless it
                // is cancelled first.
                Task.Delay(Duration, _autoStopCts.Token).ContinueWith(async task =>
                {
                    // A cancelled delay or an acquisition that is already stopped makes the
                    // continuation do nothing.
                    if(!task.IsCanceled && IsAcquisitionRunning)
                    {
                        try
                        {
                            await StopAcquisitionAsync();
                            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                                $"Auto-stop déclenché après {Duration.TotalSeconds}s");
                        }
                        catch(Exception ex)
                        {
                            DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur auto-stop");
                        }
                    }
                }, TaskScheduler.Default);
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    $"Auto-stop programmé dans {Duration.TotalSeconds}s");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur StartAutoStopTimer");
            }
        }
        public bool IsSleepPrevented
        {
            get { return _isSleepPrevented; }
            set { SetProperty(ref _isSleepPrevented, value); }
        }

        private void CleanupUICollections()
        {
            try
            {
                DisplayChannels?.Clear();
                AvailableChannels?.Clear();
                for(int i = 0; i < 24; i++)
                {
                    _channelsForDisplays[i]?.Clear();
                }
                _activeVirtualChannels?.Clear();
            }
            catch(Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                    $"Erreur nettoyage collections UI: {ex.Message}");
            }
        }
        public string CurrentProjectName
        {
            get
            {
                // The name is read from the cache on each access; "Default" is shown when the
                // cache has none.
                return _unifiedCache.GetCurrentProjectName() ?? "Default";
            }
        }
        /// <summary>
        /// The workspace supplies the panels and charts that the notify methods walk. CleanupAsync
        /// cleans it up under a 3-second limit.
        /// </summary>
        public WorkspaceViewModel _workspaceViewModel { get; private set; }
        public ObservableCollection<DisplayChannelViewModel> DisplayChannels { get; }
        public ObservableCollection<string> AvailableChannels { get; private set; }
        // Propriété DisplayColumns pour le binding XAML
        private ObservableCollection<DisplayColumnViewModel> _displayColumns;
        public ObservableCollection<DisplayColumnViewModel> DisplayColumns
        { get { return _displayColumns; } set { SetProperty(ref _displayColumns, value); } }
        /// <summary>
        /// Each ChannelsForDisplayN getter returns the same fixed collection from
        /// _channelsForDisplays. Change notifications for these names are raised by hand after each
        /// list edit.
        /// </summary>
        public ObservableCollection<string> ChannelsForDisplay1
        {
            get { return _channelsForDisplays[0]; }
        }
        public ObservableCollection<string> ChannelsForDisplay2
        {
            get { return _channelsForDisplays[1]; }
        }
        public ObservableCollection<string> ChannelsForDisplay3
        {
            get { return _channelsForDisplays[2]; }
        }
        public ObservableCollection<string> ChannelsForDisplay4
        {
            get { return _channelsForDisplays[3]; }
        }
        public ObservableCollection<string> ChannelsForDisplay5
        {
            get { return _channelsForDisplays[4]; }
        }
        public ObservableCollection<string> ChannelsForDisplay6
        {
            get { return _channelsForDisplays[5]; }
        }
        public ObservableCollection<string> ChannelsForDisplay7
        {
            get { return _channelsForDisplays[6]; }
        }
        public ObservableCollection<string> ChannelsForDisplay8
        {
            get { return _channelsForDisplays[7]; }
        }
        public ObservableCollection<string> ChannelsForDisplay9
        {
            get { return _channelsForDisplays[8]; }
        }
        public ObservableCollection<string> ChannelsForDisplay10
        {
            get { return _channelsForDisplays[9]; }
        }
        public ObservableCollection<string> ChannelsForDisplay11
        {
            get { return _channelsForDisplays[10]; }
        }
        public ObservableCollection<string> ChannelsForDisplay12
        {
            get { return _channelsForDisplays[11]; }
        }
        public ObservableCollection<string> ChannelsForDisplay13
        {
            get { return _channelsForDisplays[12]; }
        }
        public ObservableCollection<string> ChannelsForDisplay14
        {
            get { return _channelsForDisplays[13]; }
        }
        public ObservableCollection<string> ChannelsForDisplay15
        {
            get { return _channelsForDisplays[14]; }
        }
        public ObservableCollection<string> ChannelsForDisplay16
        {
            get { return _channelsForDisplays[15]; }
        }
        public ObservableCollection<string> ChannelsForDisplay17
        {
            get { return _channelsForDisplays[16]; }
        }
        public ObservableCollection<string> ChannelsForDisplay18
        {
            get { return _channelsForDisplays[17]; }
        }
        public ObservableCollection<string> ChannelsForDisplay19
        {
            get { return _channelsForDisplays[18]; }
        }
        public ObservableCollection<string> ChannelsForDisplay20
        {
            get { return _channelsForDisplays[19]; }
        }
        public ObservableCollection<string> ChannelsForDisplay21
        {
            get { return _channelsForDisplays[20]; }
        }
        public ObservableCollection<string> ChannelsForDisplay22
        {
            get { return _channelsForDisplays[21]; }
        }
        public ObservableCollection<string> ChannelsForDisplay23
        {
            get { return _channelsForDisplays[22]; }
        }
        public ObservableCollection<string> ChannelsForDisplay24
        {
            get { return _channelsForDisplays[23]; }
        }
        /// <summary>Décimales globales pour affichage DisplayChannels</summary>
        public int GlobalDecimalPlaces
        {
            get { return _globalDecimalPlaces; }
            // The new value applies from the next snapshot, when UpdateDisplayChannelsUI rounds
            // with it; values already shown are not re-rounded.
            set { SetProperty(ref _globalDecimalPlaces, value); }
        }
        /// <summary>Met à jour les décimales (appelé depuis ProjectSetupViewModel)</summary>
        public void UpdateGlobalDecimalPlaces(int decimalPlaces)
        {
            GlobalDecimalPlaces = decimalPlaces;
        }
        /// <summary>
        /// Retourne la liste des canaux suffixés pour un index de display (0-23).
        /// Utilisé par ProjectSetupViewModel pour synchroniser les ChannelsForDisplays
        /// lors du chargement d'un projet — sans dupliquer la logique de construction.
        /// </summary>
        public ObservableCollection<string> GetChannelsForIndex(int index)
        {
            // Valid indexes are 0 to 23, the length of _channelsForDisplays; any other index
            // returns null.
            if(index >= 0 && index < _channelsForDisplays.Length)
                return _channelsForDisplays[index];
            return null;
        }
        public bool IsAcquisitionRunning
        {
            get { return _isAcquisitionRunning; }
            // Only IsAcquisitionRunning itself is raised here; the AsyncRelayCommand predicates
            // that read it are re-queried elsewhere.
            set
            { SetProperty(ref _isAcquisitionRunning, value); }
        }
        public bool IsCountdownVisible
        {
            // The countdown needs both recording and auto-stop, which is why both setters raise
            // this property.
            get { return IsRecording && AutoStopEnabled; }
        }
        public bool IsRecording
        {
            get { return _isRecording; }
            set
            {
                // The extra notifications fire only on a real change, because SetProperty returns
                // false when the value is equal.
                if(SetProperty(ref _isRecording, value))
                {
                    OnPropertyChanged(nameof(IsCountdownVisible));
                    OnPropertyChanged(nameof(CanStartRecording));
                    OnPropertyChanged(nameof(CanStopRecording));
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }
        public string RecordingFileName
        {
            get { return _recordingFileName; }
            set { SetProperty(ref _recordingFileName, value); }
        }
        public int RecordingSampleRate
        {
            get { return _recordingSampleRate; }
            set { SetProperty(ref _recordingSampleRate, value); }
        }
        public bool AutoStopEnabled
        {
            get { return _autoStopEnabled; }
            set
            {
                // Raising IsCountdownVisible keeps the countdown in step when auto-stop is
                // switched during a recording.
                if(SetProperty(ref _autoStopEnabled, value))
                    OnPropertyChanged(nameof(IsCountdownVisible));
            }
        }
        public TimeSpan Duration
        {
            get { return _duration; }
            set
            {
                // The setter notifies even when the value is unchanged, unlike the
                // SetProperty-based properties.
                _duration = value;
                OnPropertyChanged(nameof(Duration));
            }
        }
        public double RemainingPercent
        {
            get
            {
                // A zero Duration or no remaining time gives 0 and avoids division by zero.
                // Example: 15 seconds left of 60 gives 25.
                if(Duration.TotalSeconds == 0 || !_remainingTime.HasValue)
                    return 0;
                return (_remainingTime.Value.TotalSeconds / Duration.TotalSeconds) * 100;
            }
        }
        public string RecordingElapsedTime
        {
            get { return _recordingElapsedTime; }
            set { SetProperty(ref _recordingElapsedTime, value); }
        }
        public string RecordingRemainingTime
        {
            get { return _recordingRemainingTime; }
            set { SetProperty(ref _recordingRemainingTime, value); }
        }
        public bool CanStartRecording
        {
            get { return IsAcquisitionRunning && !IsRecording; }
        }
        public bool CanStopRecording
        {
            get { return IsRecording; }
        }
        public double RecordButtonOpacity
        {
            // The blink alternates between fully visible and 15% opacity.
            get { return _isRecordButtonVisible ? 1.0 : 0.15; }
        }
        public bool IsReportSubMenuVisible
        {
            get { return _isReportSubMenuVisible; }
            set { SetProperty(ref _isReportSubMenuVisible, value); }
        }
        public bool IsDisplaySubMenuVisible
        {
            get { return _isDisplaySubMenuVisible; }
            set { SetProperty(ref _isDisplaySubMenuVisible, value); }
        }
        public IDialogService DialogService
        { get { return _dialogService; } }
        public IChartViewModelFactory ChartFactory
        { get { return _chartFactory; } }

        // Trigger mode state
        private bool _isTriggerModeEnabled;
        public bool IsTriggerModeEnabled
        {
            get { return _isTriggerModeEnabled; }
            set { SetProperty(ref _isTriggerModeEnabled, value); }
        }
        public ICommand ConfigureTriggersCommand { get; private set; }
        // License-aware acquisition control properties
        public bool CanStartAcquisition => _licenseService?.CanStartAcquisition ?? false;
        /// <summary>
        /// The tooltip text depends on the licence: allowed, expired, or blocked for another
        /// reason.
        /// </summary>
        public string StartAcquisitionTooltip
        {
            get
            {
                if(CanStartAcquisition)
                    return "Start data acquisition";
                if(_licenseService?.IsExpired ?? false)
                    return "🔒 Trial/License expired - Acquisition disabled\nActivate a license to resume.";
                return "🔒 Acquisition not available";
            }
        }
        /// <summary>
        /// A missing licence service counts as not expired, so the banner is hidden.
        /// </summary>
        public bool ShowExpirationBanner => _licenseService?.IsExpired ?? false;
        public string ExpirationBannerMessage
        {
            get
            {
                if(!ShowExpirationBanner)
                    return null;
                var license = _licenseService?.CurrentLicense;
                if(license == null)
                    return "License status unknown.";
                // Two trial licence ids get the trial wording; any other expired licence gets the
                // renewal wording.
                return (license.LicenseId == "TRIAL_EXPIRED" || license.LicenseId == "TRIAL")
                    ? "Your trial period has expired. Data acquisition is disabled. Activate a license to continue."
                    : "Your license has expired. Data acquisition is disabled. Renew your license to continue.";
            }
        }
        public ICommand StartAcquisitionCommand { get; private set; }
        public ICommand BackToAppSelectionCommand { get; private set; }
        public ICommand ReturnToAppSelectionCommand { get; private set; }
        public ICommand StopAcquisitionCommand { get; private set; }
        public ICommand ToggleRecordingCommand { get; private set; }
        public ICommand StartRecordingCommand { get; private set; }
        public ICommand StopRecordingCommand { get; private set; }
        public ICommand NavigateToDashboardCommand { get; private set; }
        public ICommand NavigateToConfigCommand { get; private set; }
        public ICommand LockApplicationCommand { get; private set; }
        public ICommand LockCommand { get; private set; }
        public ICommand AboutCommand { get; private set; }
        public ICommand ToggleReportSubMenuCommand { get; private set; }
        public ICommand ToggleDisplaySubMenuCommand { get; private set; }
        public ICommand SnapshotCommand { get; private set; }
        public ICommand OpenTdmsFileCommand { get; private set; }
        public ICommand AddTimeChartCommand { get; private set; }
        public ICommand AddTimeHistoryChartCommand { get; private set; }
        public ICommand AddTrendChartCommand { get; private set; }
        public ICommand AddTrendTableChartCommand { get; private set; }
        public ICommand AddRunnerUnbalanceChartCommand { get; private set; }
        public ICommand AddOrbitChartCommand { get; private set; }
        public ICommand AddFFTChartCommand { get; private set; }
        public ICommand AddTIFWaveformChartCommand { get; private set; }
        public ICommand AddPowerMeterChartCommand { get; private set; }
        public ICommand MinimizeWindowCommand { get; private set; }
        public ICommand RestoreWindowCommand { get; private set; }
        public ICommand ExitApplicationCommand { get; private set; }
        public ICommand OpenLicenseSettingsCommand { get; private set; }
        /// <summary>
        /// Acquisition and recording commands get CanExecute predicates tied to
        /// IsAcquisitionRunning; the navigation and chart commands always run.
        /// </summary>
        private void InitializeCommands()
        {
            ConfigureTriggersCommand = new RelayCommand(() => ConfigureTriggers(), () => true);
            BackToAppSelectionCommand = new RelayCommand(OnBackToAppSelection);
            ReturnToAppSelectionCommand = new RelayCommand(async () => await ReturnToAppSelectionAsync());
            OpenLicenseSettingsCommand = new RelayCommand(ExecuteOpenLicenseSettings);
            // Start is enabled only while stopped and Stop only while running. A failed or
            // cancelled start resets the flag so that Start becomes enabled again.
            StartAcquisitionCommand = new AsyncRelayCommand(StartAcquisitionAsync, () => !IsAcquisitionRunning);
            StopAcquisitionCommand = new AsyncRelayCommand(StopAcquisitionAsync, () => IsAcquisitionRunning);
            ToggleRecordingCommand = new AsyncRelayCommand(ToggleRecordingAsync, () => IsAcquisitionRunning);
            NavigateToDashboardCommand = new RelayCommand(NavigateToDashboard);
            // This binds to the parameterless overload; the licence page uses the tagged overload
            // through ExecuteOpenLicenseSettings.
            NavigateToConfigCommand = new RelayCommand(NavigateToConfiguration);
            LockApplicationCommand = new RelayCommand(LockApplication);
            LockCommand = new RelayCommand(LockApplication);
            AboutCommand = new RelayCommand(ShowAbout);
            ToggleReportSubMenuCommand = new RelayCommand(ToggleReportSubMenu);
            ToggleDisplaySubMenuCommand = new RelayCommand(ToggleDisplaySubMenu);
            SnapshotCommand = new RelayCommand(TakeSnapshot);
            OpenTdmsFileCommand = new RelayCommand(OpenTdmsFile);
            // Each Add command passes a fixed type string to AddChart, which the chart factory
            // turns into a chart view model.
            AddTimeChartCommand = new RelayCommand(() => AddChart("Time"));
            AddTimeHistoryChartCommand = new RelayCommand(() => AddChart("TimeHistory"));
            AddTrendChartCommand = new RelayCommand(() => AddChart("Trend"));
            AddTrendTableChartCommand = new RelayCommand(() => AddChart("TrendTable"));
            AddRunnerUnbalanceChartCommand = new RelayCommand(() => AddChart("RunnerUnbalance"));
            AddOrbitChartCommand = new RelayCommand(() => AddChart("Orbit"));
            AddFFTChartCommand = new RelayCommand(() => AddChart("FFT"));
            AddTIFWaveformChartCommand = new RelayCommand(() => AddChart("TIFWaveform"));
            AddPowerMeterChartCommand = new RelayCommand(() => AddChart("PowerMeter"));
            MinimizeWindowCommand = new RelayCommand(MinimizeWindow);
            RestoreWindowCommand = new RelayCommand(RestoreWindow);
            ExitApplicationCommand = new RelayCommand(ExitApplication);
        }

        private void ConfigureTriggers()
        {
            _dialogService.ShowInfo(
                "La configuration des triggers sera disponible dans une prochaine version.",
                "Information");
        }

        private void ExecuteOpenLicenseSettings()
        {
            // The licence page is one of the configuration window's pages.
            NavigateToConfiguration("License");
        }
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raised by OnBackToAppSelection; the subscriber performs the actual navigation.
        /// CleanupAsync sets it to null, which drops every subscriber.
        /// </summary>
        public event EventHandler BackToAppSelectionRequested;
        private void OnBackToAppSelection()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    "🔄 Déclenchement du retour à AppSelection depuis MainWindow");
                // Only the event is raised here, with no save or stop. ReturnToAppSelectionAsync
                // is the path that stops the acquisition and saves state first.
                BackToAppSelectionRequested?.Invoke(this, EventArgs.Empty);
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    "✅ Événement BackToAppSelectionRequested déclenché");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(
                    nameof(MainWindowViewModel), ex,
                    "❌ Erreur lors du déclenchement de BackToAppSelectionRequested");
                _dialogService.ShowError($"Erreur: {ex.Message}", "Erreur");
            }
        }
        /// <summary>
        /// Retour à la sélection d'application avec sauvegarde
        /// </summary>
        private async Task ReturnToAppSelectionAsync()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "MainWindowVM",
                    "🔄 Returning to application selection...");
                // 1. Vérifier s'il y a une acquisition en cours
                var acquisitionService =
                    Application.Current?.TryFindResource("DataAcquisitionService")
                    as IDataAcquisitionService;
                // The acquisition service is looked up in the application resources under the key
                // "DataAcquisitionService", not taken from the injected field. A missing resource
                // skips the confirmation and the stop.
                if(acquisitionService != null && acquisitionService.IsRunning)
                {
                    // Demander confirmation pour arrêter l'acquisition
                    var confirm = _dialogService.ShowConfirm(
                        "Data acquisition is currently running. Do you really want to return to application selection?\n\n" +
                        "The acquisition will be stopped and unsaved data will be lost.",
                        "Confirmation");
                    if(!confirm)
                        return;
                }
                // 2. Arrêter l'acquisition si nécessaire
                if(acquisitionService != null && acquisitionService.IsRunning)
                {
                    DebugHelper.Log(
                        DebugLevel.Info, "MainWindowVM", "⏸️ Stopping acquisition...");
                    // The acquisition is stopped through the resource-found service, and the steps
                    // in StopAcquisitionAsync, such as stopping the broadcaster and the backup, do
                    // not run here.
                    await acquisitionService.StopAcquisitionAsync();
                }
                // 3. Sauvegarder l'état avant de partir
                await SaveCurrentStateAsync();
                // 4. Déclencher la navigation vers AppSelectionWindow
                _navigationService.ShowAppSelection();
                DebugHelper.Log(DebugLevel.Info, "MainWindowVM",
                                "✅ Navigation to AppSelectionWindow");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException("MainWindowVM", ex,
                                         "Error returning to application selection");
                _dialogService.ShowError($"Error while returning: {ex.Message}", "Error");
            }
        }
        /// <summary>
        /// Sauvegarder l'état actuel avant de retourner à AppSelection
        /// </summary>
        private async Task SaveCurrentStateAsync()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "MainWindowVM",
                    "💾 Sauvegarde de l'état...");
                // Sauvegarder le projet courant
                var projectManager =
                    Application.Current?.TryFindResource("IProjectManagerService")
                    as IProjectManagerService;
                // The services are looked up in the application resources by key. A missing key
                // skips that save step, and the remaining steps still run.
                if(projectManager != null)
                {
                    await projectManager.PersistChartSettingsCacheAsync();
                    DebugHelper.Log(DebugLevel.Info, "MainWindowVM",
                                    "✅ Chart settings sauvegardés");
                }
                // Sauvegarder le layout
                var workspaceVM =
                    Application.Current?.TryFindResource("WorkspaceViewModel")
                    as WorkspaceViewModel;
                if(workspaceVM != null)
                {
                    await workspaceVM.SaveCurrentLayoutAsync();
                    DebugHelper.Log(DebugLevel.Info, "MainWindowVM",
                                    "✅ Layout sauvegardé");
                }
                // Sauvegarder le cache
                var cacheService =
                    Application.Current?.TryFindResource("IUnifiedCacheService")
                    as IUnifiedCacheService;
                if(cacheService != null)
                {
                    // The cache is saved last, after the chart settings and the layout.
                    cacheService.ForceSave();
                    DebugHelper.Log(DebugLevel.Info, "MainWindowVM", "✅ Cache sauvegardé");
                }
                DebugHelper.Log(DebugLevel.Info, "MainWindowVM",
                                "💾 État sauvegardé avec succès");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException("MainWindowVM", ex,
                                         "Erreur sauvegarde état");
            }
        }
        protected virtual void OnPropertyChanged(
            [CallerMemberName] string propertyName = null)
        {
            // OnPropertyChanged raises on the calling thread; callers on worker threads go through
            // the dispatcher first.
            PropertyChanged?.Invoke(
                this, new PropertyChangedEventArgs(propertyName));
        }
        protected bool SetProperty<T>(
            ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            // SetProperty returns false without notifying when the values are equal under
            // EqualityComparer<T>.Default. Callers use the return value to raise dependent
            // properties only on a real change.
            if(EqualityComparer<T>.Default.Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        private void InitializeDisplayChannels()
        {
            for(int i = 1; i <= 24; i++)
            {
                // ChannelIndex runs from 1 to 24 while the list position runs from 0 to 23. The
                // properties are set before the handler is attached, so setup raises no
                // OnChannelPropertyChanged calls.
                var channel = new DisplayChannelViewModel
                {
                    ChannelIndex = i,
                    IsEnabled = false,
                    SelectedChannel = null,
                    Value = 0.0
                };
                channel.PropertyChanged += OnChannelPropertyChanged;
                DisplayChannels.Add(channel);
            }
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                "24 DisplayChannels initialisés");
        }
        private void SubscribeToConfigurationEvents()
        {_unifiedCache.ProjectSwitched
                += OnProjectSwitched;
            _unifiedCache.TaskAndSampleRateConfigChanged
                += OnTaskAndSampleRateConfigChanged;
            DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                "Abonné aux événements de configuration");

        }
        private async void LoadInitialConfiguration()
        {
            try
            {
                // Channels are loaded before the suffix lists are rebuilt; the load path already
                // calls UpdateSuffixLists once channels arrive.
                await LoadAvailableChannelsAsync(CancellationToken.None);
                await UpdateSuffixListsAsync();

                // Configurer le StatisticsProcessor avec la config réelle du cache
                try
                {
                    var taskConfig = _unifiedCache.GetTaskAndSampleRateConfig();
                    // The tile processor is configured only when a task is selected. Without one
                    // it keeps the rate given in the constructor.
                    if(taskConfig != null && !string.IsNullOrEmpty(taskConfig.SelectedTask))
                    {
                        var dummySettings = new ChartSettings
                        {
                            Filter = new FilterSettings { IsActive = false },
                            FilterAllChannels = false,
                            ChannelsByTask = new Dictionary<string, List<ChannelConfig>>()
                        };
                        var sr = taskConfig.SampleRate > 0 ? taskConfig.SampleRate : 10000;
                        _displayChannelsProcessor.ConfigureFromSettings(dummySettings, taskConfig.SelectedTask, sr);

                        DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                            $"✅ StatisticsProcessor configuré pour DisplayChannels");
                    }
                }
                catch(Exception ex)
                {
                    DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                        "Erreur configuration StatisticsProcessor");
                }

                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    "Configuration initiale chargée");
            }
            catch(Exception ex)
            {
                // The method is async void, so every failure must be caught here; an escaping
                // exception could not be observed by the constructor.
                DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                    "Erreur chargement configuration initiale");
            }
        }
        private async Task LoadAvailableChannelsAsync(CancellationToken cancellationToken)
        {
            try
            {
                var taskConfig = _unifiedCache.GetTaskAndSampleRateConfig();
                string taskName = taskConfig?.SelectedTask;
                // With a task name the channel cache is used. Without one the acquisition service
                // supplies the channels, and that path does not rebuild the suffix lists.
                if(!string.IsNullOrEmpty(taskName))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var cachedChannels =
                        await _channelCache.GetChannelsForTaskAsync(taskName);
                    cancellationToken.ThrowIfCancellationRequested();
                    // The channels are replaced and the suffix lists rebuilt in one dispatcher
                    // call, so bindings never see the new channels with old suffixes.
                    Application.Current.Dispatcher.Invoke(() =>
                   {
                       AvailableChannels.Clear();
                       foreach(var channel in cachedChannels)
                           AvailableChannels.Add(channel);
                       UpdateSuffixLists(taskConfig);
                   });
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                                    $"{cachedChannels.Count()} canaux chargés pour '{taskName}'");
                }
                else
                {
                    await LoadChannelsFromAcquisitionService(cancellationToken);
                }
            }
            catch(OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                    "LoadAvailableChannelsAsync annulé");
                // Cancellation is rethrown so that StartAcquisitionAsync's cancellation catch sees
                // it. Other errors fall back to the acquisition service.
                throw;
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel),
                    ex, "Erreur chargement canaux");
                await LoadChannelsFromAcquisitionService(cancellationToken);
            }
        }
        private async Task LoadAvailableChannelsForTaskAsync(string taskName)
        {
            // An empty task name is logged and ignored, which leaves the current channels in
            // place.
            if(string.IsNullOrEmpty(taskName))
            {
                DebugHelper.Log(DebugLevel.Warning,
                    nameof(MainWindowViewModel), "Nom de tâche vide, impossible de charger les canaux");
                return;
            }
            try
            {
                var channels = await _channelCache.GetChannelsForTaskAsync(taskName);
                Application.Current.Dispatcher.Invoke(() =>
                {
                    AvailableChannels.Clear();
                    foreach(var channel in channels)
                    {
                        AvailableChannels.Add(channel);
                    }
                    // The config is read again inside the dispatcher call, so the suffixes use the
                    // latest functions, not those of the event that triggered the load.
                    var config = _unifiedCache.GetTaskAndSampleRateConfig();
                    if(config != null)
                    {
                        UpdateSuffixLists(config);
                    }
                });
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                                $"{channels.Count()} canaux chargés pour '{taskName}'");
            }
            catch(Exception ex)
            {
                DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                                         $"Erreur chargement canaux pour '{taskName}'");
                // A failed cache load falls back to the acquisition service without cancellation.
                await LoadChannelsFromAcquisitionService(CancellationToken.None);
            }
        }
        private async Task LoadChannelsFromAcquisitionService(CancellationToken cancellationToken)
        {
            // The service call runs on the thread pool; only the collection updates are marshalled
            // to the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    var channels = _acquisitionService.GetChannels();
                    cancellationToken.ThrowIfCancellationRequested();
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AvailableChannels.Clear();
                        foreach(var channel in channels)
                            AvailableChannels.Add(channel);
                    });
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                                    $"{channels.Count} canaux chargés depuis service");
                }
                catch(OperationCanceledException)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        "LoadChannelsFromAcquisitionService annulé");
                    throw;
                }
                catch(Exception ex)
                {
                    DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                        "Erreur chargement canaux depuis service");

                    // If the service fails, eight placeholder channels Dev1/ai0 to Dev1/ai7 are
                    // listed, so the selectors are not left empty.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        AvailableChannels.Clear();
                        for(int i = 0; i < 8; i++)
                            AvailableChannels.Add($"Dev1/ai{i}");
                    });
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        "Canaux par défaut créés");
                }
            }, cancellationToken);
        }
        public async Task CleanupAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The blink timer is stopped and released first, so no tick can raise
                // RecordButtonOpacity during teardown.
                _recordBlinkTimer?.Stop();
                if(_recordBlinkTimer != null)
                    _recordBlinkTimer = null;
                DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                    "Nettoyage MainWindowViewModel...");
                // Clearing the event drops every subscriber before teardown.
                BackToAppSelectionRequested = null;
                // An already cancelled token makes the method return before any service is
                // touched, leaving the subscriptions in place.
                if(cancellationToken.IsCancellationRequested)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        "Cleanup déjà annulé avant de commencer");
                    return;
                }
                // A running acquisition goes through the full StopAcquisitionAsync sequence, and
                // its failures are logged without ending the cleanup.
                if(IsAcquisitionRunning)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(TimeSpan.FromSeconds(3));
                    try
                    {
                        await StopAcquisitionAsync();
                    }
                    catch(Exception stopEx)
                    {
                        DebugHelper.LogException(nameof(MainWindowViewModel),
                            stopEx, "Erreur arrêt acquisition");
                    }
                }
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    // Cancelling the shared token aborts any start or recording command that is
                    // still waiting on it.
                    _cleanupCancellation?.Cancel();
                }
                catch(Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        $"Erreur cancel: {ex.Message}");
                }
                try
                {
                    if(_autoStopCts != null)
                    {
                        _autoStopCts.Cancel();
                        _autoStopCts.Dispose();
                        _autoStopCts = null;
                    }
                }
                catch(Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        $"Erreur cancel auto-stop: {ex.Message}");
                }
                try
                {
                    // Every subscription made in the constructor and in InitializeRecordingService
                    // is removed here, including the handler on each of the 24 tiles.
                    _unifiedCache.ProjectSwitched -= OnProjectSwitched;
                    _unifiedCache.TaskAndSampleRateConfigChanged -= OnTaskAndSampleRateConfigChanged;
                    _acquisitionService.OnNewDataAvailable -= OnDataReceived;
                    if(_signalBroadcaster != null)
                    {
                        _signalBroadcaster.SignalSnapshotReady -= OnDisplayChannelsSnapshotReceived;
                    }
                    VirtualChannelEventAggregator.VirtualChannelChanged -= OnVirtualChannelChanged;
                    _recordingService.RecordingStarted -= OnRecordingStarted;
                    _recordingService.RecordingStopped -= OnRecordingStopped;
                    _recordingService.RecordingError -= OnRecordingError;
                    _recordingService.TimerTick -= OnRecordingTimerTick;
                    if(_projectManager != null)
                        _projectManager.PropertyChanged -= OnProjectServicePropertyChanged;
                    foreach(var channel in DisplayChannels)
                        channel.PropertyChanged -= OnChannelPropertyChanged;
                }
                catch(Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        $"Erreur désabonnements: {ex.Message}");
                }
                cancellationToken.ThrowIfCancellationRequested();
                // Workspace cleanup waits at most 3 seconds. If the delay finishes first, the
                // timeout is logged and teardown goes on without awaiting the cleanup task.
                if(_workspaceViewModel != null)
                {
                    using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                    cts.CancelAfter(TimeSpan.FromSeconds(3));
                    try
                    {
                        var cleanupTask = _workspaceViewModel.CleanupAsync(cts.Token);
                        var completedTask = await Task.WhenAny(cleanupTask, Task.Delay(3000, cts.Token));
                        if(completedTask == cleanupTask)
                        {
                            await cleanupTask;
                        }
                        else
                        {
                            DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                                "Timeout cleanup WorkspaceViewModel (3s)");
                        }
                    }
                    catch(OperationCanceledException)
                    {
                        DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                            "Cleanup WorkspaceViewModel annulé");
                    }
                    catch(Exception ex)
                    {
                        DebugHelper.LogException(nameof(MainWindowViewModel), ex,
                            "Erreur cleanup workspace");
                    }
                }
                // If cancellation arrived during the workspace step, the collections are left
                // filled and the source is not disposed.
                if(cancellationToken.IsCancellationRequested)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        "Cleanup annulé avant nettoyage collections");
                    return;
                }
                // The collections are cleared on the UI thread because they are bound. A null
                // Application.Current skips this step.
                Application.Current?.Dispatcher?.Invoke(() =>
                {
                    try
                    {
                        DisplayChannels?.Clear();
                        AvailableChannels?.Clear();
                        for(int i = 0; i < 24; i++)
                        {
                            _channelsForDisplays[i]?.Clear();
                        }
                        _activeVirtualChannels?.Clear();
                    }
                    catch(Exception ex)
                    {
                        DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                            $"Erreur nettoyage collections UI: {ex.Message}");
                    }
                });
                try
                {
                    // The source is disposed only after it was cancelled above and every use in
                    // this method is done.
                    _cleanupCancellation?.Dispose();
                }
                catch(Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                        $"Erreur dispose CancellationTokenSource: {ex.Message}");
                }
                if(!cancellationToken.IsCancellationRequested)
                {
                    // Two forced, compacting full collections run with pending finalizers in
                    // between. The difference is logged in megabytes of 1,000,000 bytes. Example:
                    // 250,000,000 bytes before and 180,000,000 after log 70.00 MB.
                    var memoryBefore = GC.GetTotalMemory(false);
                    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                    GC.WaitForPendingFinalizers();
                    GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                    var memoryAfter = GC.GetTotalMemory(true);
                    DebugHelper.Log(DebugLevel.Info, nameof(MainWindowViewModel),
                        $"✅ Nettoyage terminé - Mémoire libérée: {(memoryBefore - memoryAfter) / 1_000_000.0:F2} MB");
                }
            }
            catch(OperationCanceledException)
            {
                // Cancellation from any ThrowIfCancellationRequested check ends the cleanup
                // quietly; the steps already done are not undone.
                DebugHelper.Log(DebugLevel.Warning, nameof(MainWindowViewModel),
                    "Cleanup MainWindowViewModel annulé par token");
            }
            catch(Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(MainWindowViewModel),
                    "❌ Erreur critique cleanup");
                DebugHelper.LogException(nameof(MainWindowViewModel), ex, "Erreur critique cleanup");
            }
        }
    }
}
