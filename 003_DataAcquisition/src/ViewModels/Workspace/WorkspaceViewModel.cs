/*
 * Holds the workspace's panels and their charts, keeps them in step with the layout stored in the
 * unified cache, and writes changes back to that cache. Loading starts 500 ms after construction
 * and again on each ProjectSwitched event. LoadProjectLayoutAsync reads the stored PanelSettings
 * and rebuilds panels and charts on the dispatcher through the chart factory, or creates a default
 * panel when nothing is stored, and then emits the virtual channels. Edits such as adding or
 * removing a panel, renaming a header, adding a chart or changing chart settings restart a 2 s
 * one-shot timer whose callback runs SaveCurrentLayoutAsync, which turns the view models into
 * PanelSettings and passes them to UpdatePanels. The _isLoading flag keeps reload-driven
 * collection changes from scheduling saves, and a one-slot semaphore lets only one save run at a
 * time. The _isDisposed flag, set first by CleanupAsync, turns most entry points into no-ops.
 */
using AvalonDock;
using AvalonDock.Layout;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.Factories;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts;
using DataAcquisition.ViewModels.Charts.Base;
using NationalInstruments.DAQmx;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;

namespace DataAcquisition.ViewModels.Workspace
{
    /// <summary>
    /// ViewModel pour le workspace avec sauvegarde debounce et cache unifié.
    /// </summary>
    public class WorkspaceViewModel : INotifyPropertyChanged
    {
        // Pool d'objets pour réduire les allocations mémoire
        private static readonly System.Collections.Generic.Stack<List<PanelSettings>> _panelSettingsPool =
            new System.Collections.Generic.Stack<List<PanelSettings>>();
        /// <summary>
        /// _panelSettingsPool and this lock are static, so every WorkspaceViewModel instance shares
        /// them, and every Push and Pop goes through this lock. The pool holds at most 5 cleared
        /// lists (see ReturnPanelSettingsToPool).
        /// </summary>
        private static readonly object _poolLock = new object();

        #region === CONSTANTES ===

        /// <summary>
        /// Backing field of SelectedPanel; RemovePanel, RestorePanels and ClearAllPanels write it
        /// directly and decide themselves when a notification is raised.
        /// </summary>
        private PanelViewModel _selectedPanel;

        /// <summary>
        /// Raised by RestorePanels on the dispatcher thread once all stored panels have been added
        /// and the first one selected; not raised when no layout is stored and a default panel is
        /// created instead.
        /// </summary>
        public event EventHandler LayoutRestored;

        #endregion

        #region === DÉPENDANCES ===

        /// <summary>
        /// All seven services are required, and the constructor throws ArgumentNullException for
        /// any null one. Six of them are also passed on to the chart settings view models built in
        /// CreateDedicatedSettingsViewModel.
        /// </summary>
        private readonly IChartViewModelFactory _chartFactory;
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IChannelCacheService _channelCache;
        private readonly IChartSettingsCacheService _chartSettingsCache;
        private readonly IProjectManagerService _projectManagerService;
        private readonly IPauseManagerService _pauseManagerService;
        private readonly ITaskCacheService _taskCache;

        /// <summary>
        /// One-shot delay that restarts on every TriggerDebouncedSave call; CleanupAsync also uses
        /// it as its limit when waiting for a running save.
        /// </summary>
        private const int SAVE_DEBOUNCE_MS = 2000;  // Délai debounce fixe
        /// <summary>
        /// How long SaveCurrentLayoutAsync waits for another save to finish before it gives up
        /// without saving.
        /// </summary>
        private const int SAVE_TIMEOUT_MS = 10000;  // Timeout pour attendre les sauvegardes en cours

        #endregion

        #region === THREADING ET SYNCHRONISATION ===

        /// <summary>
        /// Initial and maximum count of 1, so only one SaveCurrentLayoutAsync call is past the wait
        /// at a time, whether it came from the timer, SaveLayoutCommand or an external caller.
        /// </summary>
        private readonly SemaphoreSlim _saveSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Its token is passed only to timer-driven saves; SaveLayoutCommand and the parameterless
        /// overload use CancellationToken.None, so the Cancel in CleanupAsync reaches only saves
        /// the timer started.
        /// </summary>
        private CancellationTokenSource _saveCts;
        /// <summary>
        /// Created stopped (due time and period Timeout.Infinite), and TriggerDebouncedSave arms it
        /// for a single firing. Its callback runs on a thread-pool thread, so the save it starts
        /// begins off the UI thread.
        /// </summary>
        private Timer _saveDebounceTimer;
        /// <summary>
        /// True while panels are being rebuilt or cleared; collection and header changes seen
        /// meanwhile schedule no save. Volatile because it is written and read on different threads
        /// (dispatcher, timer and thread-pool continuations).
        /// </summary>
        private volatile bool _isLoading = false;
        /// <summary>
        /// Set once by CleanupAsync and not reset anywhere in this class; most handlers and public
        /// methods check it first.
        /// </summary>
        private volatile bool _isDisposed = false;
        #endregion

        #region === PROPRIÉTÉS PUBLIQUES ===

        /// <summary>
        /// Collection des panels ouverts dans le workspace.
        /// </summary>
        public ObservableCollection<PanelViewModel> Panels { get; } = new ObservableCollection<PanelViewModel>();

        /// <summary>
        /// Panel actuellement sélectionné.
        /// </summary>
        public PanelViewModel SelectedPanel
        {
            get => _selectedPanel;
            set
            {
                // Returns early on the same reference. SetProperty repeats the check with
                // EqualityComparer<T>.Default and raises PropertyChanged("SelectedPanel") only on
                // a change.
                if (_selectedPanel == value) return;
                SetProperty(ref _selectedPanel, value);
            }
        }

        /// <summary>
        /// Largeur configurée du workspace.
        /// </summary>
        public double WorkspaceWidth { get; set; } = 1920;

        /// <summary>
        /// Hauteur configurée du workspace.
        /// </summary>
        public double WorkspaceHeight { get; set; } = 1080;

        /// <summary>
        /// Commande pour ajouter un nouveau panel.
        /// </summary>
        public ICommand AddPanelCommand { get; }

        /// <summary>
        /// Commande pour sauvegarder le layout actuel.
        /// </summary>
        public ICommand SaveLayoutCommand { get; }

        #endregion

        #region === CONSTRUCTEUR ===

        /// <summary>
        /// Requires a running WPF Application, since Application.Current is dereferenced here. The
        /// first load is queued on the dispatcher at Background priority, so it starts only after
        /// the constructor has returned and higher-priority dispatcher work has run.
        /// </summary>
        public WorkspaceViewModel(
                   IChartViewModelFactory chartFactory,
                   IUnifiedCacheService unifiedCache,
                   IChannelCacheService channelCache,
                   IChartSettingsCacheService chartSettingsCache,
                   IProjectManagerService projectManagerService,
                   IPauseManagerService pauseManagerService,
                   ITaskCacheService taskCache)
        {
            _chartFactory = chartFactory ?? throw new ArgumentNullException(nameof(chartFactory));
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _channelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            _chartSettingsCache = chartSettingsCache ?? throw new ArgumentNullException(nameof(chartSettingsCache));
            _projectManagerService = projectManagerService ?? throw new ArgumentNullException(nameof(projectManagerService));
            _taskCache = taskCache ?? throw new ArgumentNullException(nameof(taskCache));
            _pauseManagerService = pauseManagerService ?? throw new ArgumentNullException(nameof(pauseManagerService));


            // Initialisation
            _saveCts = new CancellationTokenSource();

            // Commandes
            AddPanelCommand = new RelayCommand(AddNewPanel, () => Panels.Count < 10);
            // The lambda is async, so Execute returns at the first await inside the save. The save
            // runs with CancellationToken.None, which CleanupAsync cannot cancel.
            SaveLayoutCommand = new RelayCommand(async () => await SaveCurrentLayoutAsync(CancellationToken.None));

            // Timer debounce
            _saveDebounceTimer = new Timer(async _ =>
                await SaveCurrentLayoutAsync(_saveCts.Token),
                null, Timeout.Infinite, Timeout.Infinite);

            // Abonnements
            Panels.CollectionChanged += Panels_CollectionChanged;
            // Removed again in CleanupAsync; until then each project switch clears and reloads the
            // panels.
            _unifiedCache.ProjectSwitched += OnProjectSwitched;

            // Chargement initial asynchrone
            Application.Current.Dispatcher.BeginInvoke(new Action(async () =>
            {
                // ConfigureAwait(false) lets LoadProjectLayoutAsync continue on a thread-pool
                // thread after the 500 ms delay, which is why it sends its own UI work (restoring
                // or creating panels) back through the dispatcher.
                await Task.Delay(500).ConfigureAwait(false);
                await LoadProjectLayoutAsync(CancellationToken.None).ConfigureAwait(false);
            }), DispatcherPriority.Background);

            DebugHelper.Log(DebugLevel.Info,
                "WorkspaceViewModel",
                $"✅ WorkspaceViewModel initialisé");
        }

        #endregion

        #region === GESTION DES PANELS ===

        /// <summary>
        /// Gère les changements dans la collection des panels (debounced save).
        /// </summary>
        private void Panels_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // After disposal, added panels are not subscribed to PropertyChanged and no save is
            // scheduled. While loading, panels are subscribed but no save is scheduled.
            if (_isDisposed) return;

            // Gérer les nouveaux items
            if (e.NewItems != null)
            {
                foreach (PanelViewModel panel in e.NewItems)
                {
                    // Each handler added here is later removed, either by the OldItems branch
                    // below or explicitly by the method that empties or leaves the collection
                    // (ClearPanels, ClearAllPanels, RemovePanel, CleanupAsync).
                    panel.PropertyChanged += Panel_PropertyChanged;
                }
            }

            // Gérer les items supprimés
            if (e.OldItems != null)
            {
                foreach (PanelViewModel panel in e.OldItems)
                {
                    panel.PropertyChanged -= Panel_PropertyChanged;
                }
            }

            if (_isLoading) return;

            // Every change that gets this far restarts the debounce timer, including the Reset
            // raised by Clear.
            TriggerDebouncedSave();
        }

        /// <summary>
        /// Gère les changements de propriété d'un panel (debounced save).
        /// </summary>
        private void Panel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (_isLoading || _isDisposed) return;

            // Sauvegarder uniquement pour les propriétés qui comptent (pas Width/Height en temps réel)
            if (e.PropertyName == nameof(PanelViewModel.Header))
            {
                // CreatePanelSettings stores only a panel's header and its charts, so Header is
                // the only panel property whose change alters the saved panel data.
                TriggerDebouncedSave();
            }
        }

        /// <summary>
        /// Déclenche une sauvegarde avec debounce (2 secondes fixes).
        /// </summary>
        private void TriggerDebouncedSave()
        {
            if (_isDisposed) return;

            try
            {
                // Change re-arms the one-shot timer on each call and pushes the firing back. For
                // example, calls at 0 s, 1.0 s and 1.5 s produce one save at about 3.5 s. The
                // null-conditional and the catch cover CleanupAsync having nulled or disposed the
                // timer on another thread.
                _saveDebounceTimer?.Change(SAVE_DEBOUNCE_MS, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
                // Timer déjà disposé, ignorer
            }
        }

        /// <summary>
        /// Basculement de projet : charger le layout du nouveau projet directement.
        /// (La sauvegarde de l'ancien projet est gérée en amont par EtudeViewModel)
        /// </summary>
        private async void OnProjectSwitched(object sender, ProjectSwitchedEventArgs e)
        {
            if (_isDisposed) return;

            try
            {
                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"🔄 Changement de projet: {e.OldProjectName} → {e.NewProjectName}");

                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // Set before ClearPanels so that clearing, and the panels added by the reload,
                    // schedule no save.
                    _isLoading = true;
                    try
                    {
                        ClearPanels();
                        await LoadProjectLayoutAsync(CancellationToken.None).ConfigureAwait(false);
                    }
                    finally
                    {
                        // LoadProjectLayoutAsync also clears the flag in its own finally; this
                        // reset covers a throw from ClearPanels. Because of the
                        // ConfigureAwait(false) above, it may run off the UI thread.
                        _isLoading = false;
                    }
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur changement de projet");
            }
        }

        /// <summary>
        /// Efface tous les panels du workspace.
        /// </summary>
        private void ClearPanels()
        {
            foreach (var panel in Panels)
            {
                panel.PropertyChanged -= Panel_PropertyChanged;
            }
            // Handlers are detached first because Clear raises a Reset whose OldItems is null, so
            // Panels_CollectionChanged cannot detach them. That Reset still schedules a save
            // unless _isLoading is set, as it is for both callers.
            Panels.Clear();
        }

        #endregion

        #region === SAUVEGARDE DU LAYOUT ===

        /// <summary>
        /// Sauvegarde le layout actuel dans le cache unifié.
        /// </summary>
        public Task SaveCurrentLayoutAsync() =>
            SaveCurrentLayoutAsync(CancellationToken.None);

        /// <summary>
        /// Sauvegarde le layout actuel dans le cache unifié avec support d'annulation.
        /// </summary>
        public async Task SaveCurrentLayoutAsync(CancellationToken cancellationToken)
        {
            // Returns before touching the semaphore, which CleanupAsync may already have disposed.
            if (_isDisposed)
            {
                DebugHelper.Log(DebugLevel.Warning,
                    "WorkspaceViewModel",
                    $"⚠️ SaveCurrentLayout annulé: ViewModel disposé");
                return;
            }

            // Attendre le semaphore avec timeout
            if (!await _saveSemaphore.WaitAsync(SAVE_TIMEOUT_MS, cancellationToken).ConfigureAwait(false))
            {
                // Reached when another save held the semaphore for the full 10 s, so this call
                // gives up without saving. A cancellation during the wait instead throws out of
                // the method, before the try whose finally releases the semaphore.
                DebugHelper.Log(DebugLevel.Warning,
                    "WorkspaceViewModel",
                    $"⚠️ Timeout lors de l'attente du semaphore de sauvegarde");
                return;
            }

            try
            {
                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"║ SAVE CURRENT LAYOUT - DÉBUT ║");

                int panelCount = Panels?.Count ?? 0;
                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"📊 Panels à sauvegarder: {panelCount}");

                // With no panels nothing is sent, so the cache keeps its previous layout.
                // ClearAllPanels pushes its own one-panel layout directly for that reason.
                if (Panels == null || panelCount == 0)
                {
                    DebugHelper.Log(DebugLevel.Warning,
                        "WorkspaceViewModel",
                        $"❌ Aucun panel à sauvegarder!");
                    return;
                }

                // The token is checked here, by Task.Run before it starts, and before each panel
                // in CreatePanelSettings. A cancellation at any of these points ends in the
                // OperationCanceledException handler below, which only logs it.
                cancellationToken.ThrowIfCancellationRequested();

                // Créer les settings (déjà async pour l'opération IO)
                List<PanelSettings> panelSettings = await Task.Run(() =>
                    CreatePanelSettings(Panels, cancellationToken), cancellationToken).ConfigureAwait(false);

                // CreatePanelSettings adds exactly one entry per panel it enumerates, so an empty
                // result means Panels emptied after the count check above.
                if (panelSettings == null || panelSettings.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Warning,
                        "WorkspaceViewModel",
                        $"⚠️ Échec création PanelSettings");
                    return;
                }

                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"📤 Appel à UpdatePanels avec {panelSettings.Count} panels");

                // Mise à jour cache unifié
                _unifiedCache.UpdatePanels(panelSettings);

                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"✅ UpdatePanels() appelé - Panels envoyés: {panelSettings.Count}");

                // Runs only when UpdatePanels returns without throwing. The list is then cleared
                // and pushed back to the shared pool for a later CreatePanelSettings call.
                ReturnPanelSettingsToPool(panelSettings);
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning,
                    "WorkspaceViewModel",
                    $"⚠️ Sauvegarde annulée");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, $"ERREUR SaveCurrentLayout");
            }
            finally
            {
                // Reached on every path once the wait has succeeded, including the early returns
                // above, so the next save is not blocked.
                _saveSemaphore.Release();
            }
        }

        /// <summary>
        /// Compte total des charts dans les panels.
        /// </summary>
        private int CountTotalCharts()
        {
            // Used only for the log line after a restore; a panel whose Charts is null counts as
            // 0.
            int count = 0;
            foreach (var panel in Panels)
            {
                count += panel.Charts?.Count ?? 0;
            }
            return count;
        }

        /// <summary>
        /// Crée les PanelSettings à partir des VMs.
        /// </summary>
        private List<PanelSettings> CreatePanelSettings(
            ObservableCollection<PanelViewModel> panels,
            CancellationToken cancellationToken)
        {
            // Reuses a cleared list from the static pool when one is available. This method runs
            // under Task.Run, which is why the pool is guarded by a lock.
            var panelSettingsList = GetPanelSettingsFromPool();

            foreach (var panel in panels)
            {
                // Checked once per panel; the charts inside a panel are not checked individually.
                cancellationToken.ThrowIfCancellationRequested();

                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"📋 Panel: {panel.Header}");

                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"   - Charts: {panel.Charts?.Count ?? 0}");

                // Sized to the chart count up front. A null Charts still yields an empty list, so
                // the panel is saved with no charts rather than dropped.
                var chartsList = new List<ChartInstanceSettings>(panel.Charts?.Count ?? 0);
                if (panel.Charts != null)
                {
                    foreach (var chart in panel.Charts)
                    {
                        DebugHelper.Log(DebugLevel.Debug,
                            "WorkspaceViewModel",
                            $"      • {chart.Title} (ID: {chart.ChartId})");

                        // A chart without a SettingsViewModel is saved with a default
                        // ChartSettings instance rather than null.
                        ChartSettings chartStg = chart.SettingsViewModel?.CreateLocalSettings()
                            ?? new ChartSettings();

                        // A chart with a null ChartId is saved under a new GUID string. ChartType
                        // is stored as the enum member's name via ToString, and RestoreChart
                        // passes that string back to the chart factory.
                        chartsList.Add(new ChartInstanceSettings
                        {
                            ChartId = chart.ChartId ?? Guid.NewGuid().ToString(),
                            ChartType = chart.ChartType.ToString(),
                            Title = chart.Title,
                            X = chart.XPosition,
                            Y = chart.YPosition,
                            Width = chart.Width,
                            Height = chart.Height,
                            ZIndex = chart.ZIndex,
                            Settings = chartStg  // NOUVEAU: settings souples pour chaque chart
                        });
                    }
                }

                // A null header is saved as "Unnamed Panel", and RestorePanels later recreates the
                // panel under that name.
                panelSettingsList.Add(new PanelSettings
                {
                    PanelName = panel.Header ?? "Unnamed Panel",
                    Charts = chartsList
                });
            }

            return panelSettingsList;
        }

        // Méthodes d'aide pour le pool d'objets
        private static List<PanelSettings> GetPanelSettingsFromPool()
        {
            lock (_poolLock)
            {
                if (_panelSettingsPool.Count > 0)
                {
                    var list = _panelSettingsPool.Pop();
                    list.Clear();
                    return list;
                }
            }
            // Allocated outside the lock when the pool is empty, since creating a list touches no
            // shared state.
            return new List<PanelSettings>();
        }

        private static void ReturnPanelSettingsToPool(List<PanelSettings> list)
        {
            if (list == null) return;

            // Cleared before the lock is taken. The caller must not use the list after this call,
            // because a later save may pick it up again.
            list.Clear();
            lock (_poolLock)
            {
                // At most 5 lists are kept; any extra list is left to the garbage collector.
                if (_panelSettingsPool.Count < 5) // Limiter le pool
                {
                    _panelSettingsPool.Push(list);
                }
            }
        }

        /// <summary>
        /// Appellé quand un chart signal qu'il changé ses settings.
        /// Permet la sauvegarde debounced des paramètres.
        /// </summary>
        public void OnChartSettingsChanged(string chartId)
        {
            // Reports that arrive while _isLoading is set, after disposal, or with a null or empty
            // ID are dropped without saving anything.
            if (_isLoading || _isDisposed || string.IsNullOrEmpty(chartId)) return;

            try
            {
                // Trouver le chart dans tous les panels
                BaseChartViewModel targetChart = null;
                // Linear search over every panel. The first chart with a matching ID wins, and the
                // outer break stops at that panel.
                foreach (var panel in Panels)
                {
                    if (panel.Charts != null)
                    {
                        foreach (var chart in panel.Charts)
                        {
                            if (chart.ChartId == chartId)
                            {
                                targetChart = chart;
                                break;
                            }
                        }
                    }
                    if (targetChart != null) break;
                }

                // When no chart matches, or the match has no SettingsViewModel, no chart settings
                // are written, but the layout save below is still scheduled.
                if (targetChart?.SettingsViewModel != null)
                {
                    // Sauvegarder les settings locaux du chart, fusionnés dans l'entrée stockée
                    var chartSettings = targetChart.MergeIntoStoredSettings(targetChart.SettingsViewModel.CreateLocalSettings());
                    // Written to the cache at once, without debouncing. The debounced layout save
                    // that follows writes this chart's local settings again inside its
                    // ChartInstanceSettings.
                    _unifiedCache.UpdateChartSettings(chartId, chartSettings);

                    DebugHelper.Log(DebugLevel.Debug,
                        "WorkspaceViewModel",
                        $"💾 Chart settings sauvés: {targetChart.Title} (ID: {chartId})");
                }

                // Déclencher la sauvegarde globale du layout
                TriggerDebouncedSave();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur sauvegarde chart settings");
            }
        }

        /// <summary>
        /// Supprime un panel du workspace.
        /// </summary>
        public void RemovePanel(PanelViewModel panel)
        {
            // Panels reporting IsClosable false are left in place.
            if (panel == null || !panel.IsClosable || _isDisposed) return;

            // The tick count keeps the scope distinct from other removals of the same header. For
            // example, "RemovePanel_Panel 2_" is followed by the current ticks, so the PauseAll
            // and ResumeAll of this call share one scope string.
            string scope = $"RemovePanel_{panel.Header}_{DateTime.Now.Ticks}";

            try
            {
                // Acquisition is paused before the panel leaves the collection, and the finally
                // resumes it whether the removal succeeds or throws.
                _pauseManagerService.PauseAll(scope, $"Suppression panel {panel.Header}");

                // Blocks the calling thread for 50 ms after pausing and before the collection
                // changes.
                Thread.Sleep(50);

                panel.PropertyChanged -= Panel_PropertyChanged;
                Panels.Remove(panel);

                // Mettre à jour la sélection
                if (SelectedPanel == panel)
                {
                    var newSelection = Panels.Count > 0 ? Panels[0] : null;
                    // The backing field is cleared first so the setter sees a change from null to
                    // the new panel and raises PropertyChanged. When no panel is left, the field
                    // simply stays null.
                    _selectedPanel = null;
                    SelectedPanel = newSelection;
                }

                TriggerDebouncedSave();       // Un seul save (via debounce)

                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"✅ Panel supprimé: '{panel.Header}' - {Panels.Count} panels restants");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur suppression panel");
            }
            finally
            {
                _pauseManagerService.ResumeAll(scope);
            }
        }

        #endregion

        #region === CHARGEMENT DU LAYOUT ===

        /// <summary>
        /// Charge le layout du projet actif depuis le cache unifié.
        /// </summary>
        public Task LoadProjectLayoutAsync() =>
            LoadProjectLayoutAsync(CancellationToken.None);

        /// <summary>
        /// Charge le layout du projet actif depuis le cache unifié avec support d'annulation.
        /// </summary>
        public async Task LoadProjectLayoutAsync(CancellationToken cancellationToken)
        {
            // Set without checking _isDisposed. It keeps the collection changes made by
            // RestorePanels or by the default panel from scheduling a save, and the finally clears
            // it on every exit path.
            _isLoading = true;

            try
            {
                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"║ LOAD PROJECT LAYOUT - DÉBUT ║");

                // A null result is handled the same way as an empty list.
                var panels = _unifiedCache.GetAllPanels();
                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"🔍 GetAllPanels() retourné: {panels?.Count ?? 0} panels");

                if (panels != null)
                {
                    LogPanelDetails(panels);
                }

                cancellationToken.ThrowIfCancellationRequested();

                // Fallback si aucun panel
                if (panels == null || panels.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Info,
                        "WorkspaceViewModel",
                        $"ℹ️ Aucun layout sauvegardé - Création panel par défaut");

                    // The default panel is added while _isLoading is set, so it is not saved until
                    // a later edit schedules a save.
                    await CreateDefaultPanelAsync().ConfigureAwait(false);
                    // Called for both an empty and a restored layout. It returns at once and does
                    // its work on the thread pool 500 ms later.
                    EmitVirtualChannelsAfterDelay();
                    return;
                }

                // Restaurer les panels
                // InvokeAsync pour ne pas bloquer le thread async
                await Application.Current.Dispatcher.InvokeAsync(() =>
                    RestorePanels(panels, cancellationToken), DispatcherPriority.Background);

                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"✅ Layout restauré: {Panels.Count} panels, {CountTotalCharts()} charts");

                // Émettre les canaux virtuels et souscrire aux acquisitions
                // après un court délai pour laisser le cache se stabiliser
                EmitVirtualChannelsAfterDelay();
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning,
                    "WorkspaceViewModel",
                    $"⚠️ Chargement du layout annulé");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur chargement layout");
            }
            finally
            {
                _isLoading = false;
            }
        }

        /// <summary>
        /// Émet les canaux virtuels (balance) et souscrit aux acquisitions
        /// après un court délai pour laisser le cache et les charts se stabiliser.
        /// Nécessaire car les trigger/balance channels sont des canaux virtuels
        /// créés localement qui ne transitent pas par le cache TCP normal.
        /// </summary>
        private void EmitVirtualChannelsAfterDelay()
        {
            // The returned Task is not awaited, so LoadProjectLayoutAsync finishes and clears
            // _isLoading before the channels are emitted. Errors from the emission are only
            // logged.
            Task.Run(async () =>
            {
                try
                {
                    await Task.Delay(500); // Laisser le cache et les charts se stabiliser

                    DebugHelper.Log(DebugLevel.Info,
                        "WorkspaceViewModel",
                        $"📢 Émission des canaux virtuels...");

                    // Trigger channels are emitted before balance-angle channels, both on the same
                    // thread-pool thread.
                    _unifiedCache.EmitVirtualTriggerChannels();
                    _unifiedCache.EmitVirtualBalanceAngleChannels();

                    DebugHelper.Log(DebugLevel.Info,
                        "WorkspaceViewModel",
                        $"✅ Canaux virtuels émis");
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur émission canaux virtuels");
                }
            });
        }

        /// <summary>
        /// Log détaillé des panels (debug).
        /// </summary>
        private void LogPanelDetails(List<PanelSettings> panels)
        {
            // Returns before the loops when the configured minimum level is above Debug, so none
            // of the messages are built.
            if (DebugHelper.MinLevel > DebugLevel.Debug) return;

            foreach (var p in panels)
            {
                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"   📋 Panel: {p.PanelName}");
                DebugHelper.Log(DebugLevel.Debug,
                    "WorkspaceViewModel",
                    $"      - Charts: {p.Charts?.Count ?? 0}");

                if (p.Charts != null)
                {
                    foreach (var c in p.Charts)
                    {
                        DebugHelper.Log(DebugLevel.Debug,
                            "WorkspaceViewModel",
                            $"         • {c.Title} (ID: {c.ChartId})");
                    }
                }
            }
        }

        /// <summary>
        /// Crée un panel par défaut.
        /// </summary>
        private async Task CreateDefaultPanelAsync()
        {
            // Runs on the UI dispatcher because this method can be reached from a thread-pool
            // continuation of LoadProjectLayoutAsync.
            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // Named "Panel 1" with false as the second argument, matching what RestorePanels
                // passes for a stored panel with that name.
                var panel = new PanelViewModel("Panel 1", false);
                Panels.Add(panel);
                SelectedPanel = panel;
            });
        }

        /// <summary>
        /// Restaure les panels depuis les settings.
        /// </summary>
        private void RestorePanels(
            List<PanelSettings> panelSettingsList,
            CancellationToken cancellationToken)
        {
            // Any panels already present, from the previous project or an earlier load, are
            // replaced rather than merged.
            ClearPanels();

            foreach (var panelSettings in panelSettingsList)
            {
                // A cancellation here leaves the panels added so far in place, and LayoutRestored
                // is not raised.
                cancellationToken.ThrowIfCancellationRequested();

                // The second argument is false only for a panel named "Panel 1"; a null name
                // becomes "Panel" and gets true.
                var panel = new PanelViewModel(
                    panelSettings.PanelName ?? "Panel",
                    panelSettings.PanelName != "Panel 1");

                // A null Charts list restores an empty panel. Each chart has its own try, so a
                // chart that fails is logged and skipped without losing the rest of the panel.
                foreach (var chartSettings in panelSettings.Charts ?? new List<ChartInstanceSettings>())
                {
                    try
                    {
                        var chart = RestoreChart(chartSettings);
                        if (chart != null)
                        {
                            panel.AddChart(chart);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("WorkspaceViewModel",
                            ex,
                            $"Erreur restauration chart: {chartSettings.Title}");
                    }
                }

                // The panel joins Panels only after its charts are attached, so the collection's
                // Add notification already carries a filled panel.
                Panels.Add(panel);
            }

            // Sélection du premier panel
            if (Panels.Count > 0)
            {
                // The first stored panel becomes selected, with the notification raised directly
                // instead of through the setter.
                _selectedPanel = Panels[0];
                OnPropertyChanged(nameof(SelectedPanel));
            }

            LayoutRestored?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Restaure un chart depuis ses settings.
        /// </summary>
        private BaseChartViewModel RestoreChart(ChartInstanceSettings chartSettings)
        {
            DebugHelper.Log(DebugLevel.Debug,
                "WorkspaceViewModel",
                $"   📈 Restauration: {chartSettings.Title}");
            DebugHelper.Log(DebugLevel.Debug,
                "WorkspaceViewModel",
                $"      - ChartType: {chartSettings.ChartType}");

            // The stored type name and the saved ChartId are both handed to the factory; a null
            // result makes RestorePanels skip this chart.
            var chart = _chartFactory.CreateChart(chartSettings.ChartType, chartSettings.ChartId);

            if (chart == null)
            {
                DebugHelper.Log(DebugLevel.Error,
                    "WorkspaceViewModel",
                    $"      ❌ CreateChart retourné NULL!");
                return null;
            }

            // Appliquer les propriétés
            chart.Title = chartSettings.Title;
            chart.XPosition = chartSettings.X;
            chart.YPosition = chartSettings.Y;
            chart.Width = chartSettings.Width;
            chart.Height = chartSettings.Height;
            // A null ZIndex becomes 0.
            chart.ZIndex = chartSettings.ZIndex ?? 0;

            // NOUVEAU: Charger les settings des Charts si disponibles
            if (chartSettings.Settings != null)
            {
                var chartStgMdl = chart.SettingsViewModel; // Récupérer à partir du SettingsViewModel du chart
                if (chartStgMdl != null)
                {
                    DebugHelper.Log(DebugLevel.Debug,
                        "WorkspaceViewModel",
                        $"      📥 Chargement settings...");

                    // Settings are loaded only when both the stored settings and the chart's
                    // SettingsViewModel exist; otherwise the chart keeps whatever settings the
                    // factory gave it.
                    chartStgMdl.LoadFromChartSettings(chartSettings.Settings);
                }
            }

            DebugHelper.Log(DebugLevel.Debug,
                "WorkspaceViewModel",
                $"      ✅ Chart restauré");

            return chart;
        }

        /// <summary>
        /// Crée le ViewModel de settings dédié pour un chart selon son type.
        /// Les types de chart inconnus passent par CreateSettingsViewModelByChartType.
        /// </summary>
        private void CreateDedicatedSettingsViewModel(BaseChartViewModel chart)
        {
            try
            {
                BaseChartSettingsViewModel settingsVm;
                // Cases are tested from top to bottom against the chart's runtime type, and the
                // first match decides. Unlisted chart classes fall back to
                // CreateSettingsViewModelByChartType, which switches on the ChartType value
                // instead.
                switch (chart)
                {
                    case TimeHistoryChartViewModel _:
                        // TimeChartSettingsViewModel takes the task cache before the pause
                        // manager, while the other settings view models take them in the opposite
                        // order.
                        settingsVm = new DataAcquisition.ViewModels.Charts.Settings.TimeChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _taskCache, _pauseManagerService, chart);
                        break;
                    case TimeChartViewModel _:
                        settingsVm = new DataAcquisition.ViewModels.Charts.Settings.TimeChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _taskCache, _pauseManagerService, chart);
                        break;
                    case OrbitChartViewModel _:
                        settingsVm = new OrbitChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                        break;
                    case TrendChartViewModel _:
                        settingsVm = new DataAcquisition.ViewModels.Charts.Settings.TrendChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                        break;
                    case TrendTableViewModel _:
                        settingsVm = new DataAcquisition.ViewModels.Charts.Settings.TrendTableSettingsViewModel(
                            _unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                        break;
                    case FFTChartViewModel _:
                        settingsVm = new DataAcquisition.ViewModels.Charts.Settings.FFTChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                        break;
                    default:
                        settingsVm = CreateSettingsViewModelByChartType(chart);
                        break;
                }
                // Assigned only when construction succeeds. On an exception the chart keeps its
                // previous SettingsViewModel and the error is logged.
                chart.SettingsViewModel = settingsVm;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur création SettingsViewModel");
            }
        }

        /// <summary>
        /// Crée un ViewModel de settings basé sur le type de chart.
        /// </summary>
        private BaseChartSettingsViewModel CreateSettingsViewModelByChartType(BaseChartViewModel chart)
        {
            // Définir ce qui se situe dans le settings du chart
            switch (chart.ChartType)
            {
                case ChartType.TimeHistory:
                    return new DataAcquisition.ViewModels.Charts.Settings.TimeChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _taskCache, _pauseManagerService, chart);
                case ChartType.TrendTable:
                    return new DataAcquisition.ViewModels.Charts.Settings.TrendTableSettingsViewModel(
                        _unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                case ChartType.Trend:
                    return new DataAcquisition.ViewModels.Charts.Settings.TrendChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                case ChartType.Orbit:
                    return new OrbitChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                case ChartType.FFT:
                    return new DataAcquisition.ViewModels.Charts.Settings.FFTChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _pauseManagerService, _taskCache, chart);
                // ChartType.Time, and any value not listed above, gets a
                // TimeChartSettingsViewModel.
                case ChartType.Time:
                default:
                    return new DataAcquisition.ViewModels.Charts.Settings.TimeChartSettingsViewModel(_unifiedCache, _channelCache, _chartSettingsCache, _projectManagerService, _taskCache, _pauseManagerService, chart);
            }
        }

        #endregion

        #region === GESTION DES PANELS ET CHARTS ===

        /// <summary>
        /// Ajoute un nouveau panel vide au workspace.
        /// </summary>
        public void AddNewPanel()
        {
            // No panel limit is enforced here; the cap of ten exists only in the CanExecute of
            // AddPanelCommand (Panels.Count < 10).
            if (_isDisposed) return;

            try
            {
                // Déterminer le prochain numéro
                int nextNumber = 1;
                foreach (var panel in Panels)
                {
                    // The number is one more than the count of headers starting with "Panel ", not
                    // the highest number found. With "Panel 1" and "Panel 2" present, the new
                    // panel is "Panel 3"; a panel renamed to something else is not counted.
                    if (panel.Header.StartsWith("Panel "))
                    {
                        nextNumber++;
                    }
                }

                // New panels get true as the second argument, unlike the default "Panel 1".
                var newPanel = new PanelViewModel($"Panel {nextNumber}", true);
                Panels.Add(newPanel);
                SelectedPanel = newPanel;

                TriggerDebouncedSave();

                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"✅ Nouveau panel ajouté: '{newPanel.Header}'");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur ajout panel");
            }
        }

        /// <summary>
        /// Ajoute un chart au panel actuellement sélectionné.
        /// </summary>
        public void AddChartToSelectedPanel(string chartType)
        {
            DebugHelper.Log(DebugLevel.Debug,
                "WorkspaceViewModel",
                $"AddChartToSelectedPanel appelé: {chartType}");

            // The same warning is logged whether no panel is selected or the view model is
            // disposed.
            if (SelectedPanel == null || _isDisposed)
            {
                DebugHelper.Log(DebugLevel.Warning,
                    "WorkspaceViewModel",
                    $"⚠️ Aucun panel sélectionné");
                return;
            }

            try
            {
                // Created from the type name only, so the factory chooses the chart's ID. A null
                // chart adds nothing and schedules no save.
                var chart = _chartFactory.CreateChart(chartType);
                if (chart != null)
                {
                    SelectedPanel.AddChart(chart);
                    TriggerDebouncedSave();

                    DebugHelper.Log(DebugLevel.Info,
                        "WorkspaceViewModel",
                        $"✅ Chart ajouté: {chart.Title} ({chartType})");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur ajout chart");
            }
        }

        /// <summary>
        /// Supprime tous les panels du workspace.
        /// Appelé lors de la déconnexion de l'étude pour éviter l'écrasement des projets.
        /// </summary>
        public void ClearAllPanels()
        {
            if (_isDisposed) return;

            try
            {
                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"🧹 ClearAllPanels — suppression de tous les panels...");

                // Set so that clearing and re-adding schedule no debounced save; the cache is
                // instead updated directly below.
                _isLoading = true;

                // Déabonner les events avant de vider
                foreach (var p in Panels)
                {
                    p.PropertyChanged -= Panel_PropertyChanged;
                }

                Panels.Clear();

                // Créer un panel par défaut vide
                var defaultPanel = new PanelViewModel("Panel 1", false);
                Panels.Add(defaultPanel);
                // Selection is set through the field with an explicit notification, as in
                // RestorePanels.
                _selectedPanel = defaultPanel;
                OnPropertyChanged(nameof(SelectedPanel));

                // Notifier le cache que les panels sont vides
                // (écrase PendingPanels pour que la déconnexion ne les sauvegarde pas)
                try
                {
                    // Matches the local default panel: one "Panel 1" entry with an empty chart
                    // list.
                    var emptyPanels = new List<PanelSettings>
                    {
                        new PanelSettings { PanelName = "Panel 1", Charts = new List<ChartInstanceSettings>() }
                    };
                    // A failure here is logged as a warning and does not undo the local clear.
                    _unifiedCache.UpdatePanels(emptyPanels);
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning,
                        "WorkspaceViewModel",
                        $"⚠️ UpdatePanels après clear: {ex.Message}");
                }

                // Reset here on success and in the outer catch on failure; unlike
                // LoadProjectLayoutAsync, this method has no finally.
                _isLoading = false;

                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"✅ ClearAllPanels terminé — workspace vide avec 1 panel par défaut");
            }
            catch (Exception ex)
            {
                _isLoading = false;
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur ClearAllPanels");
            }
        }

        /// <summary>
        /// Dispose tous les charts de tous les panels.
        /// Appelé lors de la déconnexion de l'étude pour éviter les overlays statiques.
        /// </summary>
        public void DisposeAllCharts()
        {
            if (_isDisposed) return;

            DebugHelper.Log(DebugLevel.Info,
                "WorkspaceViewModel",
                $"🗑️ DisposeAllCharts - Nettoyage de tous les charts...");

            // Charts are disposed but the panels themselves stay in Panels; this method schedules
            // no save.
            foreach (var panel in Panels)
            {
                if (panel.Charts != null)
                {
                    // Créer une copie pour éviter les modifications de collection pendant l'itération
                    var chartsToDispose = new List<BaseChartViewModel>(panel.Charts);

                    // Each chart is disposed inside its own try, so one failing Dispose does not
                    // stop the others in the panel.
                    foreach (var chart in chartsToDispose)
                    {
                        try
                        {
                            DebugHelper.Log(DebugLevel.Debug,
                                "WorkspaceViewModel",
                                $"   🗑️ Disposing chart: {chart.Title} (ID: {chart.ChartId})");

                            chart.Dispose();
                        }
                        catch (Exception ex)
                        {
                            DebugHelper.LogException("WorkspaceViewModel",
                                ex, $"Erreur lors du Dispose du chart {chart.Title}");
                        }
                    }

                    // The panel's collection is emptied only after all its charts are disposed;
                    // the copy above keeps the loop independent of it.
                    panel.Charts?.Clear();
                }
            }

            DebugHelper.Log(DebugLevel.Info,
                "WorkspaceViewModel",
                $"✅ DisposeAllCharts terminé");
        }

        #endregion

        #region === DISPOSAL ===

        public Task CleanupAsync() =>
            CleanupAsync(CancellationToken.None);


        /// <summary>
        /// Nettoie les ressources utilisées par le ViewModel.
        /// </summary>
        public async Task CleanupAsync(CancellationToken cancellationToken)
        {
            // Repeated calls return at once. The flag is set before any await, so concurrent
            // callers and the members that check it see the disposal immediately.
            if (_isDisposed) return;

            _isDisposed = true;

            try
            {
                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"🧹 Cleanup WorkspaceViewModel...");

                // 1. Arrêter le timer debounce
                _saveDebounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
                // The timer is stopped, disposed and nulled before cancellation, so no new
                // timer-driven save can start. The null check and ObjectDisposedException catch in
                // TriggerDebouncedSave handle calls that race with this.
                _saveDebounceTimer?.Dispose();
                _saveDebounceTimer = null;

                // 2. Annuler les opérations en cours
                _saveCts?.Cancel();

                // 3. Désabonner les events
                _unifiedCache.ProjectSwitched -= OnProjectSwitched;

                // Panel handlers are detached here, but Panels itself is left populated.
                foreach (var panel in Panels)
                {
                    panel.PropertyChanged -= Panel_PropertyChanged;
                }

                // 4. Attendre les opérations de sauvegarde (avec timeout)
                bool saveIdle = await _saveSemaphore.WaitAsync(SAVE_DEBOUNCE_MS, cancellationToken).ConfigureAwait(false);
                // Waits up to SAVE_DEBOUNCE_MS (2000 ms), not SAVE_TIMEOUT_MS. Success means no
                // save holds the semaphore, and it is released at once because nothing else runs
                // under it.
                if (saveIdle)
                {
                    _saveSemaphore.Release();
                }

                // 5. Nettoyer les ressources
                _saveCts?.Dispose();
                _saveCts = null;

                // The semaphore is disposed only if the wait succeeded, so a save still running
                // can release it safely.
                if (saveIdle)
                {
                    _saveSemaphore?.Dispose();
                }

                DebugHelper.Log(DebugLevel.Info,
                    "WorkspaceViewModel",
                    $"✅ WorkspaceViewModel nettoyé");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WorkspaceViewModel", ex, "Erreur Cleanup WorkspaceViewModel");
            }
        }

        /// <summary>
        /// Version synchrone pour compatibilité (appelle CleanupAsync en interne).
        /// </summary>
        public void Cleanup()
        {
            try
            {
                // Wait returns false after 5 s without throwing, so a slow cleanup is abandoned
                // without notice. A fault would surface as AggregateException, although
                // CleanupAsync already catches and logs its own exceptions.
                CleanupAsync(CancellationToken.None).Wait(TimeSpan.FromSeconds(5));
            }
            catch (AggregateException)
            {
                // Ignorer les timeouts lors du cleanup
            }
            catch (OperationCanceledException)
            {
                // Cleanup interrompu, c'est normal
            }
        }

        #endregion

        #region === IMPLÉMENTATION INotifyPropertyChanged ===   

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills the name when called from a property; RestorePanels and
        /// ClearAllPanels pass nameof(SelectedPanel) explicitly.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string name = null)
        {
            // Returns false without notifying when the values are equal under
            // EqualityComparer<T>.Default, which is reference equality for classes that do not
            // override Equals. Otherwise it stores the value and raises PropertyChanged.
            if (EqualityComparer<T>.Default.Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(name);
            return true;
        }

        #endregion
    }
}
