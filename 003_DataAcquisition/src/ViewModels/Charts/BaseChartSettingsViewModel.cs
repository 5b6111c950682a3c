/*
 * Holds one chart's editable settings: filter parameters, a grid of seven channel rows per
 * acquisition task, and a "filter all channels" mode with its own colour. Edits funnel into
 * OnSettingsChanged. Unless a guard flag is raised, it marks unsaved changes and rearms a 400 ms
 * timer whose callback runs SaveToCacheInternalAsync, which merges the current task's rows and the
 * filter into the stored ChartSettings. The handler on TaskAndSampleRateConfigChanged saves the
 * old task's rows, clears the grid and filter without saving, then reloads channels and saved rows
 * for the new task. Trend and TrendTable charts also list virtual trigger and balance-angle
 * channels.
 */
using DataAcquisition.Constants;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Configurations;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// Subclasses tune behaviour through the virtual members: DefaultFunctionType, the Show and
    /// Should flags, OnAvailableChannelsUpdated, SaveToCache, CreateLocalSettings and
    /// LoadFromChartSettings. Of the IConfigurationViewModel members, LoadFromCache and
    /// CancelChanges do nothing, ApplyChangesAsync reports false, and Validate forwards to
    /// ValidateConfiguration.
    /// </summary>
    public class BaseChartSettingsViewModel : BaseViewModel, IConfigurationViewModel
    {
        #region Services
        /// <summary>
        /// Supplies the current task name, the sample rate, the active virtual trigger and
        /// balance-angle channels, the shared shaft-vibration config and an in-memory ChartSettings
        /// store keyed by chart id. Its two task-change events are subscribed in the constructor
        /// and detached in Cleanup.
        /// </summary>
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// Gives the hardware channel names of a task, either from its cache (GetCachedChannels) or
        /// by fetching them (GetChannelsForTaskAsync), plus the last refresh time shown by
        /// LastChannelsRefreshInfo. It is protected so subclasses can query the same channel lists.
        /// </summary>
        protected readonly IChannelCacheService _channelCacheService;  // ← CHANGÉ: protected
        private readonly IPauseManagerService _pauseManagerService;
        private readonly ITaskCacheService _taskCacheService;
        private readonly IProjectManagerService _projectManager;
        /// <summary>
        /// Persistent per-chart store read with GetChartSettingsAsync and written with
        /// SaveChartSettingsAsync. The save paths write here and to the unified cache so both hold
        /// the same ChartSettings for a chart id.
        /// </summary>
        private readonly IChartSettingsCacheService _chartSettingsCache;
        private readonly ITaskChangeNotificationService _taskChangeNotification;
        #endregion
        #region Private Fields
        /// <summary>
        /// Serialises rearming of the debounce timer, because OnSettingsChanged runs from any code
        /// path that changes a setting.
        /// </summary>
        private readonly object _settingsChangedLock = new object();
        private bool _isAutoSelecting = false;
        private bool _isFilterActive;
        private string _filterName = string.Empty;
        private string _filterType = string.Empty;
        private string _frequency = string.Empty;
        private string _lowerFrequency = string.Empty;
        private string _upperFrequency = string.Empty;
        /// <summary>
        /// Order 4 is also the fallback used wherever a stored order is zero or outside the 2 to 20
        /// range that ValidateFilterSettings accepts.
        /// </summary>
        private int _filterOrder = 4;
        /// <summary>
        /// Created disarmed in the constructor. OnSettingsChanged arms it as a one-shot, and
        /// Cleanup disposes it. As a System.Threading.Timer, its callback runs on a thread-pool
        /// thread, not the UI thread.
        /// </summary>
        private Timer _onSettingsChangedTimer;
        private readonly object _debounceLock = new object();
        /// <summary>
        /// Set by LoadFromChartSettings. While it stays false, ReloadChannelsForNewTaskAsync may
        /// replace a grid that has no assigned channels with seven empty rows.
        /// </summary>
        private bool _settingsLoaded = false;
        private bool _isFrequencyEnabled;
        private bool _isLowerFrequencyEnabled;
        private bool _isUpperFrequencyEnabled;
        /// <summary>
        /// Task whose channels the grid currently shows. The task-change handlers and channel
        /// loaders set it, RefreshChannelsCommand can execute only when it is non-empty, and
        /// LastChannelsRefreshInfo reads it. CreateLocalSettings keys saved rows by the unified
        /// cache's current task name instead.
        /// </summary>
        private string _currentTask = null;
        private bool _isRefreshingChannels;
        private bool _hasUnsavedChanges;
        /// <summary>
        /// True from the start of the constructor until its finally block, so property setters run
        /// during construction do not schedule saves or react to collection changes.
        /// </summary>
        private bool _isInitializing = true;
        /// <summary>
        /// Raised while state is rebuilt from stored settings so that setters and row handlers do
        /// not schedule saves. Code that raises it temporarily keeps the previous value and
        /// restores it in a finally block, so a nested load does not lower the flag of an outer
        /// one.
        /// </summary>
        protected bool _isLoadingSettings = false; // ← CHANGÉ: protected

        // Champs de debug
        private string _previousTaskName;
        private Timer _settingsDebounceTimer;
        private const int SETTINGS_DEBOUNCE_MS = 500;
        /// <summary>
        /// Set around bulk Clear and Add calls on DataGridItems so the CollectionChanged handler
        /// does not schedule a save for each row that is removed or added.
        /// </summary>
        private bool _suspendCollectionChanged = false;
        /// <summary>
        /// Written by the save methods, which can run on a thread-pool thread, and read by
        /// OnSettingsChanged and the row handler; volatile keeps those reads current. While it is
        /// set, changes made during a save do not schedule another one.
        /// </summary>
        private volatile bool _isSaving = false;
        /// <summary>
        /// Raised by OnTaskAndSampleRateConfigChanged for the whole task switch; every save path
        /// and change handler returns early while it is set.
        /// </summary>
        private bool _isChangingTask = false;
        private bool _isResettingFilter = false;
        /// <summary>
        /// Built from a new GUID plus the current tick count, so each instance gets a distinct
        /// value; here it only appears in the open and close log lines.
        /// </summary>
        private string _pauseOwnerId;
        /// <summary>
        /// Makes OnSettingsOpened and OnSettingsClosed idempotent. While it is true,
        /// OnSettingsChanged marks unsaved changes without arming the timer, so only the dialog's
        /// OK path writes.
        /// </summary>
        private bool _isSettingsOpen = false;
        private string _integrationColumnHeader;
        private IReadOnlyList<string> _columnTypeList;
        /// <summary>
        /// Parent chart whose ChartId keys every cache read and write, and whose title and geometry
        /// are copied into the saved ChartSettings.
        /// </summary>
        private BaseChartViewModel _parentChart;
        #endregion

        #region Public Properties
        /// <summary>
        /// Read-only view of _currentTask for subclasses.
        /// </summary>
        protected string CurrentTask => _currentTask;
        /// <summary>
        /// Function type given to new empty rows and auto-selected virtual channels, and the
        /// fallback for saved rows that lack one. A subclass that returns an empty string makes
        /// ValidateConfiguration skip the function-type check.
        /// </summary>
        public virtual string DefaultFunctionType => "Mean";
        #endregion
        #region Filter Properties
        #region Filter Properties
        /// <summary>
        /// The setter does no range check. ValidateFilterSettings rejects values outside 2 to 20,
        /// and InitializeDefaultFilterValues resets such values to 4 when the filter is switched
        /// on.
        /// </summary>
        public int FilterOrder
        {
            get => _filterOrder;
            set
            {
                if (SetProperty(ref _filterOrder, value))
                {
                    OnPropertyChanged(nameof(FilterOrder));
                    OnSettingsChanged();
                }
            }
        }
        #endregion

        #endregion
        #region Column Configuration Properties

        /// <summary>
        /// Header de la colonne de type d'intégration/fonction (dynamique selon le type de chart)
        /// </summary>
        public virtual string IntegrationColumnHeader  // ← PUBLIC setter pour les classes dérivées
        {
            // Set once in the constructor by ConfigureIntegrationColumn, before the services are
            // assigned, so it must not depend on them.
            get => _integrationColumnHeader;
            set => SetProperty(ref _integrationColumnHeader, value);
        }

        /// <summary>
        /// Liste des types de colonnes (intégration ou fonction selon le type de chart)
        /// </summary>
        public IReadOnlyList<string> ColumnTypeList
        {
            // Holds the function-type list for Trend and TrendTable charts and the
            // integration-type list for every other chart type, matching IntegrationColumnHeader.
            get => _columnTypeList;
            set => SetProperty(ref _columnTypeList, value);
        }

        /// <summary>
        /// Type de chart actuel
        /// </summary>
        protected ChartType CurrentChartType { get; private set; }

        /// <summary>
        /// Référence au chart parent (BaseChartViewModel)
        /// </summary>
        public BaseChartViewModel ParentChart
        {
            // May be null. GetParentChartId then returns a "fallback-" id, and
            // SaveToCacheInternalAsync skips saving because it requires a parent with a ChartId.
            get => _parentChart;
            set => SetProperty(ref _parentChart, value);
        }

        /// <summary>
        /// Indique si la colonne Y Axis doit être visible
        /// </summary>
        public virtual bool ShowYAxisColumn => true;

        /// <summary>
        /// Indique si la colonne Function Type/Integration Type doit être visible
        /// </summary>
        public virtual bool ShowFunctionTypeColumn => true;

        /// <summary>
        /// Indique si le DataGrid doit être désactivé quand le filtre n'est pas actif
        /// </summary>
        public virtual bool ShouldDisableDataGridWhenFilterInactive => false;

        /// <summary>
        /// Indique si la checkbox du filtre doit être automatiquement cochée/décochée
        /// quand "Apply to all" est activé/désactivé.
        /// true = toutes les checkboxes sont cochées/décochées ensemble (comportement standard)
        /// false = l'utilisateur peut sélectionner manuellement les canaux (comportement Trend)
        /// </summary>
        public virtual bool ShouldAutoCheckFilterWhenFilterAll => true;
        #endregion
        #region Filter Channels Settings
        /// <summary>
        /// Cutoff frequency for Lowpass and Highpass, kept as text so an empty box stays distinct
        /// from zero. ParseFrequency turns empty or unreadable text into 0 for validation and into
        /// 700 for CreateLocalSettings.
        /// </summary>
        public string Frequency
        {
            get => _frequency;
            set
            {
                if (SetProperty(ref _frequency, value))
                {
                    OnSettingsChanged();
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"Frequency changé à {value} pour {ParentChart?.Title}");
                }
            }
        }

        /// <summary>
        /// Also raises SelectedFilterName, because the combo box binds to that alias, not to this
        /// property.
        /// </summary>
        public string FilterName
        {
            get => _filterName;
            set
            {
                if (SetProperty(ref _filterName, value))
                {
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"FilterName changé: {value}");
                    OnPropertyChanged(nameof(SelectedFilterName));
                    OnSettingsChanged();
                }
            }
        }
        /// <summary>
        /// Indique si le filtre est actif
        /// </summary>
        public virtual bool IsFilterActive
        {
            // Switching on fills any missing name or type (and other blanks) through
            // InitializeDefaultFilterValues; otherwise it only re-enables the frequency inputs for
            // the current type. Switching off disables the three inputs but keeps their values, so
            // switching back on restores what the user typed. Both ways then re-apply the row
            // checkbox rules.
            get => _isFilterActive;
            set
            {
                if (SetProperty(ref _isFilterActive, value))
                {
                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"IsFilterActive changé: {value} pour {ParentChart?.Title}");

                    if (value)
                    {
                        // ✅ QUAND ON CLIQUE "DÉFINIR": Initialiser les valeurs par défaut manquantes
                        if(string.IsNullOrEmpty(FilterName) 
                            || string.IsNullOrEmpty(FilterType))
                            InitializeDefaultFilterValues();
                        else
                            // Configurer la visibilité aussi pour synchroniser UI
                            UpdateFrequencyFieldsEnabled();
                    }
                    else
                    {
                        // ❌ QUAND "DÉFINIR" EST DÉSACTIVÉ: Garder TOUTES les valeurs existantes
                        // NE PAS réinitialiser les valeurs ici
                        IsFrequencyEnabled = false;
                        IsLowerFrequencyEnabled = false;
                        IsUpperFrequencyEnabled = false;
                    }

                    // Mettre à jour les checkboxes
                    UpdateFilterCheckboxesState();

                    // Notifier les changements
                    OnPropertyChanged(nameof(IsFilterActive));
                    OnSettingsChanged();
                }
            }
        }
        /// <summary>
        /// Initialise TOUTES les valeurs par défaut quand on clique sur "Définir"
        /// </summary>
        private void InitializeDefaultFilterValues()
        {
            // Each step touches a value only when it is empty or out of range, so user entries
            // survive. Example: name "Hamming", type empty, order 25, frequency empty gives type =
            // first list entry, order 4, Frequency "700", and the name is kept. The setters run
            // OnSettingsChanged, which collapses into one debounced save.
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                "InitializeDefaultFilterValues - Initialisation quand on active le filtre");

            // 1. FilterName → PREMIÈRE valeur de la liste
            if (string.IsNullOrEmpty(FilterName))
            {
                // "Hanning" is used only when FilterNameList is empty; otherwise its first entry
                // wins.
                FilterName = FilterNameList.FirstOrDefault() ?? "Hanning";
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"FilterName initialisé à première valeur: {FilterName}");
            }

            // 2. FilterType → PREMIÈRE valeur de la liste
            if (string.IsNullOrEmpty(FilterType))
            {
                FilterType = FilterTypeList.FirstOrDefault() ?? "Lowpass";
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"FilterType initialisé à première valeur: {FilterType}");
            }

            // 3. FilterOrder → TOUJOURS 4 selon demande
            if (FilterOrder < 2 || FilterOrder > 20)
            {
                // Order 1 or 21 both land here and become 4, the same range ValidateFilterSettings
                // enforces.
                FilterOrder = 4; // ✅ TOUJOURS 4, jamais de valeur aléatoire
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"FilterOrder initialisé à valeur FIXE: {FilterOrder}");
            }

            // 4. Frequency → 700 Hz si vide
            if (string.IsNullOrEmpty(Frequency))
            {
                // 700 for the cutoff and 100 and 1000 for the band match the defaults in
                // UpdateFrequencyFieldsEnabled, SetDefaultFilterValues and SaveConfiguration.
                Frequency = 700.ToString();
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"Frequency initialisé à: {Frequency}");
            }

            // 5. LowerFrequency → 100 Hz si vide
            if (string.IsNullOrEmpty(LowerFrequency))
            {
                LowerFrequency = 100.ToString();
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"LowerFrequency initialisé à: {LowerFrequency}");
            }

            // 6. UpperFrequency → 1000 Hz si vide
            if (string.IsNullOrEmpty(UpperFrequency))
            {
                UpperFrequency = 1000.ToString();
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"UpperFrequency initialisé à: {UpperFrequency}");
            }

            // 7. Forcer mise à jour UI
            UpdateFrequencyFieldsEnabled();

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"Valeurs après initialisation: " +
                $"Name='{FilterName}' (première liste), " +
                $"Type='{FilterType}' (première liste), " +
                $"Order={FilterOrder} (fixe)");
        }


        /// <summary>
        /// Goes through the property setters, so each change notifies the UI and calls
        /// OnSettingsChanged. FilterOrder returns to 4 rather than to a blank, since it is an int.
        /// Setting FilterType to empty first enables the cutoff input through
        /// UpdateFrequencyFieldsEnabled's default branch; the three flags are turned off
        /// afterwards.
        /// </summary>
        private void ClearFilterValues()
        {
            DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                "⚠️ Vidage COMPLET des valeurs du filtre (réinitialisation manuelle)");

            FilterName = string.Empty;
            FilterType = string.Empty;
            Frequency = string.Empty;
            LowerFrequency = string.Empty;
            UpperFrequency = string.Empty;
            FilterOrder = 4;

            IsFrequencyEnabled = false;
            IsLowerFrequencyEnabled = false;
            IsUpperFrequencyEnabled = false;

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "Toutes les valeurs du filtre ont été réinitialisées");
        }

        /// <summary>
        /// Manual reset: values are cleared, every filter property is raised again, and one
        /// debounced save is scheduled. Exceptions are logged, not rethrown.
        /// </summary>
        public void ResetFilter()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "Réinitialisation MANUELLE du filtre demandée");

                ClearFilterValues();

                // SetProperty skips values that did not change, so these explicit raises refresh
                // bindings even for properties that were already empty or already 4.
                OnPropertyChanged(nameof(FilterName));
                OnPropertyChanged(nameof(FilterType));
                OnPropertyChanged(nameof(Frequency));
                OnPropertyChanged(nameof(LowerFrequency));
                OnPropertyChanged(nameof(UpperFrequency));
                OnPropertyChanged(nameof(FilterOrder));

                OnSettingsChanged();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur réinitialisation filtre");
            }
        }

        /// <summary>
        /// Alias bound by the filter-name combo box. The setter delegates to FilterName, so
        /// notification and save scheduling happen once there.
        /// </summary>
        public string SelectedFilterName
        {
            get => FilterName;
            set
            {
                if (FilterName != value)
                {
                    FilterName = value;
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"SelectedFilterName changé à {value} pour {ParentChart?.Title}");
                }
            }
        }

        /// <summary>
        /// Alias bound by the filter-type combo box. The setter delegates to FilterType, which also
        /// updates which frequency inputs are enabled.
        /// </summary>
        public string SelectedFilterType
        {
            get => FilterType;
            set
            {
                if (FilterType != value)
                {
                    FilterType = value;
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"SelectedFilterType changé à {value} pour {ParentChart?.Title}");
                }
            }
        }

        /// <summary>
        /// Lower band edge for Bandpass and Bandstop. Setting it does not update
        /// LowerFrequencyNumeric; SyncFrequencyProperties copies the text into the numeric mirror
        /// when called.
        /// </summary>
        public string LowerFrequency
        {
            get => _lowerFrequency;
            set
            {
                if (SetProperty(ref _lowerFrequency, value))
                {
                    OnSettingsChanged();
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"LowerFrequency changé à {value} pour {ParentChart?.Title}");
                }
            }
        }

        /// <summary>
        /// Upper band edge for Bandpass and Bandstop. Like LowerFrequency, it is text parsed only
        /// when validated or saved.
        /// </summary>
        public string UpperFrequency
        {
            get => _upperFrequency;
            set
            {
                if (SetProperty(ref _upperFrequency, value))
                {
                    OnSettingsChanged();
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"UpperFrequency changé à {value} pour {ParentChart?.Title}");
                }
            }
        }
        #endregion

        #region Hardware & Refresh Properties
        /// <summary>
        /// OnSettingsChanged sets it to true. Successful saves, SaveSettings and
        /// LoadFromChartSettings reset it to false.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => SetProperty(ref _hasUnsavedChanges, value);
        }

        /// <summary>
        /// Lets subclasses set HasUnsavedChanges, whose setter is private, and logs the new value
        /// with the chart title.
        /// </summary>
        protected void SetHasUnsavedChanges(bool value)
        {
            HasUnsavedChanges = value;
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"HasUnsavedChanges setté à {value} pour {ParentChart?.Title}");
        }
        /// <summary>
        /// The setter is private and nothing here assigns it, so the instance from the field
        /// initializer is the one kept. Methods clear and refill that same collection, which keeps
        /// the CollectionChanged handler attached in the constructor valid.
        /// </summary>
        public ObservableCollection<ChannelConfigItem> DataGridItems
        {
            get => _dataGridItems;
            private set => SetProperty(ref _dataGridItems, value);
        }

        /// <summary>
        /// RefreshChannelsCommand cannot execute while this is true. Each loader sets it before its
        /// fetch and clears it in a finally block.
        /// </summary>
        public bool IsRefreshingChannels
        {
            get => _isRefreshingChannels;
            set => SetProperty(ref _isRefreshingChannels, value);
        }
        /// <summary>
        /// Computed on each read; callers raise PropertyChanged for it after loading. Example: task
        /// "TaskA" refreshed at 14:05:09 reads "Canaux pour 'TaskA' - 14:05:09".
        /// </summary>
        public string LastChannelsRefreshInfo => string.IsNullOrEmpty(_currentTask) ? "Aucune tâche sélectionnée" :
            $"Canaux pour '{_currentTask}' - {_channelCacheService.GetLastRefreshed(_currentTask):HH:mm:ss}";

        /// <summary>
        /// Valide les paramètres du filtre.
        /// Vérifie que les valeurs sont valides si le filtre est actif.
        /// </summary>
        public (bool isValid, string errorMessage) ValidateFilterSettings()
        {
            // Vérifier que le filtre est configuré si actif
            if (!IsFilterActive)
            {
                // An inactive filter is valid whatever its fields hold. The later checks run in
                // order and return the first failure only, so the user sees one problem at a time.
                return (true, null);
            }

            // Vérifier les fréquences si activées
            if (IsFrequencyEnabled && string.IsNullOrWhiteSpace(Frequency))
            {
                // Applies only when the cutoff input is enabled, which is the Lowpass and Highpass
                // layout or the fallback for an unknown type.
                return (false, "Please enter a cutoff frequency");
            }

            // Vérifier les paramètres du filtre
            if (string.IsNullOrWhiteSpace(_filterName))
            {
                // Reads the backing field, which holds the same value as FilterName.
                return (false, "Please select a filter name (Hanning, Hamming, etc.)");
            }

            if (string.IsNullOrWhiteSpace(FilterType))
            {
                return (false, "Please select a filter type (Lowpass, Highpass, etc.)");
            }

            // With manual selection, at least one row must be ticked. In "Filter All Channels"
            // mode, ticks are not required.
            if (!FilterAllChannels)
            {
                var selectedChannelsWithFilter = DataGridItems
                    .Where(item => item.IsFilterSelected)
                    .ToList();

                if (!selectedChannelsWithFilter.Any())
                {
                    return (false, "You have enabled filtering but no channels are selected.\n\n" +
                                  $"Please select at least one channel from the 'Local Settings' grid\n" +
                                  $"or enable 'Apply to all' in the 'Filter All Channels' section.");
                }
            }

            // The sample rate comes from the unified cache config, or 10000 when that config is
            // missing. The Nyquist limit is half of it, e.g. 10000 gives 5000 Hz.
            var sampleRate = _unifiedCache.GetTaskAndSampleRateConfig()?.SampleRate ?? 10000;
            var nyquistFreq = sampleRate / 2.0;

            // Récupérer les fréquences saisies
            var cutoffFreq = ParseFrequency(_frequency, 0);
            // Empty or unreadable text parses to 0, which then fails the greater-than-zero checks
            // below.
            var lowerFreq = ParseFrequency(LowerFrequency, 0);
            var upperFreq = ParseFrequency(UpperFrequency, 0);

            // Valider selon le type de filtre
            switch (FilterType)
            {
                // The cutoff must lie strictly between 0 and Nyquist. Example at 10000 Hz: a 6000
                // Hz cutoff is refused, and the message offers 4750 Hz as the maximum (0.95
                // times), 4000 Hz as a target (0.8 times) or a 15000 Hz sample rate (2.5 times the
                // cutoff). Exactly 5000 Hz is also refused because the test is greater-or-equal.
                case "Lowpass":
                    if (cutoffFreq <= 0)
                    {
                        return (false, "Lowpass filter: Cutoff frequency must be greater than 0 Hz");
                    }
                    if (cutoffFreq >= nyquistFreq)
                    {
                        return (false, $"Lowpass filter: Cutoff frequency ({cutoffFreq:F0} Hz) must be less than Nyquist frequency ({nyquistFreq:F0} Hz)\n\n" +
                            $"Current Sample Rate: {sampleRate:F0} Hz\n" +
                            $"Maximum allowed frequency: {nyquistFreq * 0.95:F0} Hz\n\n" +
                            $"Solutions:\n" +
                            $"• Reduce cutoff frequency to {nyquistFreq * 0.8:F0} Hz or less\n" +
                            $"• Increase sample rate to {cutoffFreq * 2.5:F0} Hz or more");
                    }
                    break;

                // Same limits as Lowpass: the cutoff must be above 0 and below Nyquist.
                case "Highpass":
                    if (cutoffFreq <= 0)
                    {
                        return (false, "Highpass filter: Cutoff frequency must be greater than 0 Hz");
                    }
                    if (cutoffFreq >= nyquistFreq)
                    {
                        return (false, $"Highpass filter: Cutoff frequency ({cutoffFreq:F0} Hz) must be less than Nyquist frequency ({nyquistFreq:F0} Hz)\n\n" +
                            $"Current Sample Rate: {sampleRate:F0} Hz\n" +
                            $"Maximum allowed frequency: {nyquistFreq * 0.95:F0} Hz\n\n" +
                            $"Solutions:\n" +
                            $"• Reduce cutoff frequency to {nyquistFreq * 0.8:F0} Hz or less\n" +
                            $"• Increase sample rate to {cutoffFreq * 2.5:F0} Hz or more");
                    }
                    break;

                // Both edges must be positive, the lower edge must be below the upper one, and the
                // upper edge must be below Nyquist. Example at 10000 Hz: 100 to 1000 passes; 1000
                // to 100 fails ordering; 100 to 6000 fails with a suggested range of 100 to 4000
                // Hz.
                case "Bandpass":
                case "Bandstop":
                    if (lowerFreq <= 0)
                    {
                        return (false, $"{FilterType} filter: Lower frequency must be greater than 0 Hz");
                    }
                    if (upperFreq <= 0)
                    {
                        return (false, $"{FilterType} filter: Upper frequency must be greater than 0 Hz");
                    }
                    if (lowerFreq >= upperFreq)
                    {
                        return (false, $"{FilterType} filter: Lower frequency ({lowerFreq:F0} Hz) must be less than upper frequency ({upperFreq:F0} Hz)");
                    }
                    if (upperFreq >= nyquistFreq)
                    {
                        return (false, $"{FilterType} filter: Upper frequency ({upperFreq:F0} Hz) must be less than Nyquist frequency ({nyquistFreq:F0} Hz)\n\n" +
                            $"Current Sample Rate: {sampleRate:F0} Hz\n" +
                            $"Maximum allowed frequency: {nyquistFreq * 0.95:F0} Hz\n\n" +
                            $"Solutions:\n" +
                            $"• Reduce upper frequency to {nyquistFreq * 0.8:F0} Hz or less\n" +
                            $"• Keep current range ({lowerFreq:F0}-{nyquistFreq * 0.8:F0} Hz)\n" +
                            $"• Increase sample rate to {upperFreq * 2.5:F0} Hz or more");
                    }
                    if (lowerFreq >= nyquistFreq)
                    {
                        return (false, $"{FilterType} filter: Lower frequency ({lowerFreq:F0} Hz) must be less than Nyquist frequency ({nyquistFreq:F0} Hz)");
                    }
                    break;

                // A string switch is case-sensitive, so "lowpass" or an empty type ends here and
                // is refused.
                default:
                    return (false, $"Unknown filter type: {FilterType}");
            }

            // Valider l'ordre du filtre (entre 2 et 20)
            if (FilterOrder < 2 || FilterOrder > 20)
            {
                // The order is checked only after the frequency checks pass.
                return (false, "Filter order must be between 2 and 20");
            }

            return (true, null);
        }
        #endregion

        #region Filter Properties
        /// <summary>
        /// Changing the type re-runs UpdateFrequencyFieldsEnabled, which may fill the newly
        /// relevant empty frequency. Example: switching to Bandpass with empty band fields sets
        /// them to 100 and 1000.
        /// </summary>
        public string FilterType
        {
            get => _filterType;
            set
            {
                if (SetProperty(ref _filterType, value))
                {
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"FilterType changé: {value}");
                    UpdateFrequencyFieldsEnabled();
                    OnPropertyChanged(nameof(SelectedFilterType));
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// These three flags drive which frequency inputs accept typing. They are computed, not
        /// saved: UpdateFrequencyFieldsEnabled sets them, and the off paths clear them.
        /// </summary>
        public bool IsFrequencyEnabled
        {
            get => _isFrequencyEnabled;
            set => SetProperty(ref _isFrequencyEnabled, value);
        }

        public bool IsLowerFrequencyEnabled
        {
            get => _isLowerFrequencyEnabled;
            set => SetProperty(ref _isLowerFrequencyEnabled, value);
        }

        public bool IsUpperFrequencyEnabled
        {
            get => _isUpperFrequencyEnabled;
            set => SetProperty(ref _isUpperFrequencyEnabled, value);
        }

        /// <summary>
        /// Maps the filter type to the enabled inputs: one cutoff for Lowpass and Highpass, two
        /// band edges for Bandpass and Bandstop. It does not consult IsFilterActive.
        /// </summary>
        private void UpdateFrequencyFieldsEnabled()
        {
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"UpdateFrequencyFieldsEnabled - FilterType={FilterType}");

            switch (FilterType)
            {
                case "Lowpass":
                case "Highpass":
                    IsFrequencyEnabled = true;
                    IsLowerFrequencyEnabled = false;
                    IsUpperFrequencyEnabled = false;
                    // Defaults are written through the setters, so filling them also calls
                    // OnSettingsChanged unless a guard is raised.
                    if (string.IsNullOrEmpty(Frequency))
                        Frequency = 700.ToString();

                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        "Mode: Cutoff actif, Lower/Upper désactivés");
                    break;

                case "Bandpass":
                case "Bandstop":
                    IsFrequencyEnabled = false;
                    IsLowerFrequencyEnabled = true;
                    IsUpperFrequencyEnabled = true;
                    if (string.IsNullOrEmpty(LowerFrequency))
                        LowerFrequency = 100.ToString();
                    if (string.IsNullOrEmpty(UpperFrequency))
                        UpperFrequency = 1000.ToString();

                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        "Mode: Lower/Upper actifs, Cutoff désactivé");
                    break;

                // An empty or unknown type falls back to the cutoff layout without filling a
                // default value.
                default:
                    IsFrequencyEnabled = true;
                    IsLowerFrequencyEnabled = false;
                    IsUpperFrequencyEnabled = false;
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"Type inconnu: {FilterType} - Mode par défaut");
                    break;
            }
        }

        /// <summary>
        /// Notifie explicitement toutes les propriétés UI requises après le chargement des settings.
        /// Cela permet de garantir que l'interface se met à jour immédiatement.
        /// </summary>
        private void NotifyAllPropertiesAfterLoad()
        {
            // Propriétés du filtre
            OnPropertyChanged(nameof(IsFilterActive));
            // Loaders write backing fields directly so setters cannot schedule saves, which leaves
            // bindings unaware of the new values. These raises publish them. The two calls at the
            // end then recompute input enabling and checkbox rules from the loaded state.
            OnPropertyChanged(nameof(SelectedFilterName));
            OnPropertyChanged(nameof(SelectedFilterType));
            OnPropertyChanged(nameof(Frequency));
            OnPropertyChanged(nameof(LowerFrequency));
            OnPropertyChanged(nameof(UpperFrequency));
            OnPropertyChanged(nameof(FilterOrder));

            // Propriétés "Filter All Channels"
            OnPropertyChanged(nameof(FilterAllChannels));
            OnPropertyChanged(nameof(AllChannelsFilterColor));
            OnPropertyChanged(nameof(AllChannelsFilterColorBrush));

            // Propriétés du DataGrid
            OnPropertyChanged(nameof(DataGridEnabled));

            // Mettre à jour les états UI
            UpdateFrequencyFieldsEnabled();
            UpdateFilterCheckboxesState();
        }
        #endregion

        #region Filter All Channels
        /// <summary>
        /// A change runs OnFilterAllChannelsChanged, which rearranges rows and saves, before the
        /// debounced save is scheduled.
        /// </summary>
        public bool FilterAllChannels
        {
            get => _filterAllChannels;
            set
            {
                if (SetProperty(ref _filterAllChannels, value))
                {
                    OnFilterAllChannelsChanged();
                    OnSettingsChanged();
                }
            }
        }
        /// <summary>
        /// Saved as "#AARRGGBB" text by CreateLocalSettings. Changing it also raises the brush
        /// property bound by the UI.
        /// </summary>
        public Color AllChannelsFilterColor
        {
            get => _allChannelsFilterColor;
            set
            {
                if (SetProperty(ref _allChannelsFilterColor, value))
                {
                    OnPropertyChanged(nameof(AllChannelsFilterColorBrush));
                    OnSettingsChanged();
                }
            }
        }

        /// <summary>
        /// A new frozen brush is built on each read; freezing makes it immutable and usable from
        /// any thread.
        /// </summary>
        public SolidColorBrush AllChannelsFilterColorBrush
        {
            get
            {
                var brush = new SolidColorBrush(_allChannelsFilterColor);
                brush.Freeze();
                return brush;
            }
        }
        /// <summary>
        /// Bound to the grid's enabled state. CreateEmptyDataGrid, UpdateFilterCheckboxesState and
        /// the "Filter All" switch set it.
        /// </summary>
        public bool DataGridEnabled
        {
            get => _dataGridEnabled;
            set => SetProperty(ref _dataGridEnabled, value);
        }

        /// <summary>
        /// Created on first read and reused afterwards.
        /// </summary>
        public ICommand SelectAllChannelsColorCommand
        {
            get
            {
                if (_selectAllChannelsColorCommand == null)
                {
                    _selectAllChannelsColorCommand = new RelayCommand(SelectAllChannelsColor);
                }
                return _selectAllChannelsColorCommand;
            }
        }
        /// <summary>
        /// SetProperty has already stored the new value when this runs, so the immediate
        /// SaveToCache in each branch writes the new mode. Switching on also forces the filter
        /// active if needed. The row layout then depends on ShouldAutoCheckFilterWhenFilterAll.
        /// NotifyTrendTableFilterAllChanged is queued at ApplicationIdle priority so it runs after
        /// pending UI work.
        /// </summary>
        private void OnFilterAllChannelsChanged()
        {
            if (_filterAllChannels)
            {
                // ✅ SAUVEGARDE LA COULEUR AVANT CHANGEMENT
                SaveToCache();

                // Activer le filtre si pas déjà activé
                if (!IsFilterActive)
                {
                    // The IsFilterActive setter fills its own defaults first;
                    // SetDefaultFilterValues then overwrites the name, the type and the band edges
                    // with its defaults.
                    IsFilterActive = true;
                    SetDefaultFilterValues();
                }

                // Standard mode keeps the grid enabled and ticks every row holding a channel.
                // Otherwise the grid and rows are disabled while their ticks stay, and the master
                // checkbox is cleared.
                if (ShouldAutoCheckFilterWhenFilterAll)
                {
                    // Comportement standard : auto-cocher toutes les checkboxes
                    DataGridEnabled = true;
                    AutoCheckFilterForSelectedChannels();

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"'Filter All Channels' activé - Mode AUTO-CHECK, couleur: {AllChannelsFilterColor}");
                }
                else
                {
                    // Mode Trend: DataGrid désactivé car checkbox principale contrôle tout
                    DataGridEnabled = false;
                    DisableIndividualChannelSelections();
                    IsAllFilterSelected = false;

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"'Filter All Channels' activé - Mode DISABLE DataGrid, couleur: {AllChannelsFilterColor}");
                }

                // Notifier TrendTableViewModel si c'est le cas
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    NotifyTrendTableFilterAllChanged();
                }), DispatcherPriority.ApplicationIdle);
            }
            else
            {
                // ✅ SAUVEGARDE AVANT CHANGEMENT
                SaveToCache();

                // Quand Filter All est désactivé, réactiver le DataGrid
                DataGridEnabled = true;

                // Switching off unticks every row in standard mode. Otherwise row enabling is
                // restored according to IsFilterActive, and the ticks are left for the user to
                // change.
                if (ShouldAutoCheckFilterWhenFilterAll)
                {
                    // Comportement standard : décocher toutes les checkboxes
                    UncheckAllFilterCheckboxes();

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        "'Filter All Channels' désactivé - Checkboxes décochées");
                }
                else
                {
                    // Mode Trend: Réactiver les checkboxes individuelles
                    EnableIndividualChannelSelections();

                    // L'utilisateur peut décocher manuellement s'il veut
                    IsAllFilterSelected = false;

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        "'Filter All Channels' désactivé - DataGrid réactivé");
                }

                // Notifier TrendTableViewModel
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    NotifyTrendTableFilterAllChanged();
                }), DispatcherPriority.ApplicationIdle);
            }

            // Raised explicitly so bindings refresh even when DataGridEnabled kept its previous
            // value.
            OnPropertyChanged(nameof(DataGridEnabled));
            OnSettingsChanged();
        }

        /// <summary>
        /// Coche automatiquement les checkboxes pour les canaux sélectionnés (comportement standard)
        /// </summary>
        private void AutoCheckFilterForSelectedChannels()
        {
            // Rows with a real channel are ticked; rows holding "None" or an empty name are
            // unticked, and all rows are enabled. Example: seven rows with three assigned channels
            // leave three ticked and log a count of 3.
            try
            {
                int checkedCount = 0;

                foreach (var item in DataGridItems)
                {
                    // Cocher seulement si le canal est sélectionné (pas "None" et pas vide)
                    if (!string.IsNullOrEmpty(item.ChannelName) && item.ChannelName != "None")
                    {
                        item.IsFilterSelected = true;
                        checkedCount++;
                    }
                    else
                    {
                        item.IsFilterSelected = false;
                    }

                    // ⚡ IMPORTANT: Toujours activer les checkboxes en mode Filter All
                    item.IsItemEnabled = true;
                    item.IsFilterCheckboxEnabled = true;
                }

                // With "Filter All" on, UpdateSelectAllCheckboxState sets the master checkbox to
                // false.
                UpdateSelectAllCheckboxState();

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"AutoCheckFilterForSelectedChannels: {checkedCount} checkbox(es) cochée(s)");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur AutoCheckFilterForSelectedChannels");
            }
        }

        /// <summary>
        /// Décoche toutes les checkboxes (comportement standard)
        /// </summary>
        private void UncheckAllFilterCheckboxes()
        {
            // Only ticks change; row and checkbox enabling stay as they were.
            try
            {
                foreach (var item in DataGridItems)
                {
                    item.IsFilterSelected = false;
                }

                IsAllFilterSelected = false;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"{DataGridItems.Count} checkbox(es) de filtre décochée(s)");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur UncheckAllFilterCheckboxes");
            }
        }

        /// <summary>
        /// Notifie TrendTableViewModel
        /// </summary>
        private void NotifyTrendTableFilterAllChanged()
        {
            // Runs from the dispatcher queue. It saves again, then asks a TrendTableViewModel
            // parent to refresh its filter colours. Failures are logged as warnings only.
            try
            {
                // ✅ FORCER SAUVEGARDE IMMÉDIATE
                SaveToCache();

                // Notification normale
                var parentChart = this.ParentChart;
                if (parentChart is TrendTableViewModel trendTable)
                {
                    // Already on the UI thread here, so Invoke runs the refresh synchronously.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Forcer mise à jour des couleurs
                        trendTable.ForceFilterColorUpdate();
                    });
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    $"Erreur notification TrendTable: {ex.Message}");
            }
        }

        /// <summary>
        /// Désactive les sélections individuelles (mode Trend quand Filter All est actif)
        /// </summary>
        private void DisableIndividualChannelSelections()
        {
            // Only row enabling changes; the ticks stay so those channels remain part of the
            // filter.
            foreach (var item in DataGridItems)
            {
                item.IsItemEnabled = false;
                // Note: IsFilterSelected reste à true pour que le canal soit inclus dans le filtre
            }
        }

        /// <summary>
        /// Réactive les sélections individuelles (mode Trend quand Filter All est désactivé)
        /// </summary>
        private void EnableIndividualChannelSelections()
        {
            // Enabling follows IsFilterActive, so with the filter off the rows stay disabled.
            foreach (var item in DataGridItems)
            {
                item.IsItemEnabled = IsFilterActive; // Respecter l'état du filtre principal
            }
        }

        /// <summary>
        /// Opens the Windows Forms colour dialog, seeded with the current colour converted channel
        /// by channel from WPF to System.Drawing. OK converts the result back and sets it through
        /// the property, which schedules a save. Cancel leaves the colour unchanged.
        /// </summary>
        private async void SelectAllChannelsColor()
        {
            try
            {
                var colorDialog = new System.Windows.Forms.ColorDialog
                {
                    Color = System.Drawing.Color.FromArgb(
                        AllChannelsFilterColor.A,
                        AllChannelsFilterColor.R,
                        AllChannelsFilterColor.G,
                        AllChannelsFilterColor.B),
                    FullOpen = true,
                    AnyColor = true
                };

                // ShowDialog is modal, so this line blocks until the dialog closes.
                if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var color = colorDialog.Color;
                    AllChannelsFilterColor = Color.FromArgb(color.A, color.R, color.G, color.B);

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Couleur 'Filter All Channels' changée: {AllChannelsFilterColor}");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"Erreur sélection couleur: {ex.Message}");
            }
        }
        #endregion

        #region Toggle checbox for Select All channels 
        /// <summary>
        /// The type allows a third state, but the code here only ever sets true or false.
        /// </summary>
        private bool? _isAllFilterSelected;
        public bool? IsAllFilterSelected
        {
            get => _isAllFilterSelected;
            set => SetProperty(ref _isAllFilterSelected, value);
        }

        // Commande pour le Toggle "Select All Channels for Filtering"
        public ICommand ToggleAllFilterCommand
        {
            // Created on first read, with CanToggleAllFilter as its enabling test.
            get
            {
                if (_toggleAllFilterCommand == null)
                {
                    _toggleAllFilterCommand = new RelayCommand(ToggleAllFilter, CanToggleAllFilter);
                }
                return _toggleAllFilterCommand;
            }
        }

        /// <summary>
        /// The command is usable only with an active filter, manual selection mode, and at least
        /// one row.
        /// </summary>
        private bool CanToggleAllFilter()
        {
            return IsFilterActive && !FilterAllChannels && DataGridItems.Any();
        }

        /// <summary>
        /// Acts on enabled rows (IsFilterEnabled mirrors IsItemEnabled), including enabled rows
        /// still set to "None". If every enabled row is ticked, all are unticked; otherwise all are
        /// ticked. Example: five enabled rows with three ticked end with all five ticked, and a
        /// second click unticks them.
        /// </summary>
        private void ToggleAllFilter()
        {
            try
            {
                // Récupérer les items avec un canal valide (pas "None")
                var enabledItems = DataGridItems.Where(i => i.IsFilterEnabled).ToList();

                if (!enabledItems.Any()) return;

                // Déterminer l'état actuel
                bool shouldSelectAll = !enabledItems.All(i => i.IsFilterSelected);

                // Appliquer le nouvel état
                foreach (var item in enabledItems)
                {
                    item.IsFilterSelected = shouldSelectAll;
                }

                IsAllFilterSelected = shouldSelectAll;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"ToggleAllFilter: {(shouldSelectAll ? "Tous sélectionnés" : "Tous désélectionnés")}");

                // Each row's tick change already reached OnSettingsChanged through the row
                // handler; this call only rearms the same timer, so everything collapses into one
                // save.
                OnSettingsChanged();
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"Erreur ToggleAllFilter: {ex.Message}");
            }
        }
        #endregion

        #region Select channels
        public ObservableCollection<ChannelConfig> SelectedChannels
        {
            get => _selectedChannels;
            set => SetProperty(ref _selectedChannels, value, OnSettingsChanged);
        }

        public string SelectedTask
        {
            get => _selectedTask;
            set => SetProperty(ref _selectedTask, value, OnSettingsChanged);
        }
        #endregion

        #region Come from Advanced
        /// <summary>
        /// Numeric mirror of LowerFrequency. Setting it writes the number back as text using the
        /// current culture's format.
        /// </summary>
        public double LowerFrequencyNumeric
        {
            get => _lowerFrequencyNumeric;
            set
            {
                if (SetProperty(ref _lowerFrequencyNumeric, value))
                {
                    LowerFrequency = value.ToString();
                    OnSettingsChanged();
                }
            }
        }

        public double UpperFrequencyNumeric
        {
            get => _upperFrequencyNumeric;
            set
            {
                if (SetProperty(ref _upperFrequencyNumeric, value))
                {
                    UpperFrequency = value.ToString();
                    OnSettingsChanged();
                }
            }
        }
        /// <summary>
        /// Writes the numeric backing fields without notification. Text that does not parse leaves
        /// the previous number in place.
        /// </summary>
        private void SyncFrequencyProperties()
        {
            // Synchroniser les propriétés numeriques avec les propriétés string
            if (double.TryParse(LowerFrequency, out double lower))
                _lowerFrequencyNumeric = lower;

            if (double.TryParse(UpperFrequency, out double upper))
                _upperFrequencyNumeric = upper;
        }
        #endregion
        #region Commandes
        /// <summary>
        /// RefreshChannelsCommand can execute only while no refresh is running and a current task
        /// is known. LoadChannelsCommand has no such condition.
        /// </summary>
        public ICommand RefreshChannelsCommand { get; }
        public ICommand LoadChannelsCommand { get; }

        #endregion

        #region Collectiones
        /// <summary>
        /// These lists are filled once from ApplicationConstants. The first entry of the name and
        /// type lists is the default used when filling blanks.
        /// </summary>
        public ObservableCollection<string> FilterNameList { get; } = new ObservableCollection<string>(
        ApplicationConstants.FilterConstants.Names.AllNames);
        public ObservableCollection<string> FilterTypeList { get; } = new ObservableCollection<string>(
            ApplicationConstants.FilterConstants.Types.AllTypes);
        public ObservableCollection<string> FunctionTypeList { get; } = new ObservableCollection<string>(
            ApplicationConstants.FunctionTypes.AllTypes);

        public ObservableCollection<string> YAxisList { get; } = new ObservableCollection<string>(
            ApplicationConstants.AxisConstants.YAxes);
        /// <summary>
        /// Rebuilt by UpdateAvailableChannels with "None" first. It is also appended to directly by
        /// the virtual-channel and restore paths so saved names stay selectable.
        /// </summary>
        public ObservableCollection<string> AvailableChannels { get; } = new ObservableCollection<string>();

        #endregion

        #region Local Fields
        private ObservableCollection<ChannelConfigItem> _dataGridItems = new ObservableCollection<ChannelConfigItem>();
        /// <summary>
        /// Blue is also the fallback when a stored colour string cannot be parsed.
        /// </summary>
        private Color _allChannelsFilterColor = Colors.Blue;
        private bool _dataGridEnabled = true;
        private ObservableCollection<ChannelConfig> _selectedChannels = new ObservableCollection<ChannelConfig>();
        private bool _filterAllChannels;
        private ICommand _selectAllChannelsColorCommand;
        private ICommand _toggleAllFilterCommand;
        private string _selectedTask;
        private double _lowerFrequencyNumeric;
        private double _upperFrequencyNumeric;
        #endregion

        /// <summary>
        /// Both guard flags are raised before anything else and lowered in finally even if a null
        /// service throws, so setters run during construction never schedule saves or react to
        /// collection changes.
        /// </summary>
        public BaseChartSettingsViewModel(ChartType chartType,
         IUnifiedCacheService unifiedCacheService,
         IChannelCacheService channelCacheService,
         IChartSettingsCacheService chartSettingsCache,
         IProjectManagerService projectManagerService,
         ITaskCacheService taskCacheService,
         IPauseManagerService pauseManagerService,
         BaseChartViewModel parentChart = null)
        {
            // Marquer le début de l'initialisation
            _isInitializing = true;
            _isLoadingSettings = true;

            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                "🔒 DÉBUT constructeur - _isInitializing=true, _isLoadingSettings=true");

            try
            {
                // Initialiser les propriétés de la colonne
                CurrentChartType = chartType;
                // Needs only CurrentChartType, which is why it can run before the services are
                // checked and stored.
                ConfigureIntegrationColumn();
                // Injecter les services
                _unifiedCache = unifiedCacheService ?? throw new ArgumentNullException(nameof(unifiedCacheService));
                _channelCacheService = channelCacheService ?? throw new ArgumentNullException(nameof(channelCacheService));
                _chartSettingsCache = chartSettingsCache ?? throw new ArgumentNullException(nameof(chartSettingsCache));
                _taskCacheService = taskCacheService ?? throw new ArgumentNullException(nameof(taskCacheService));
                _projectManager = projectManagerService ?? throw new ArgumentNullException(nameof(projectManagerService));
                ParentChart = parentChart;
                // Gives the instance an owner id for the open and close logs.
                _pauseOwnerId = $"Settings_{Guid.NewGuid()}_{DateTime.Now.Ticks}";

                // Initialiser les commandes
                RefreshChannelsCommand = new RelayCommand(async () => await RefreshChannelsAsync(),
                    () => !IsRefreshingChannels && !string.IsNullOrEmpty(_currentTask));
                LoadChannelsCommand = new RelayCommand(async () => await LoadChannelsForCurrentTaskAsync());

                // S'abonner à l'événement de changement (utilisé par les classes dérivées)
                _unifiedCache.TaskAndSampleRateChanged += OnTaskAndSampleRateChanged;

                // Both task-change events are handled, each by its own handler; Cleanup detaches
                // them.
                _unifiedCache.TaskAndSampleRateConfigChanged += OnTaskAndSampleRateConfigChanged;
                // The aggregator's event is static, so it keeps this instance reachable until
                // Cleanup removes the handler.
                VirtualChannelEventAggregator.VirtualChannelChanged += OnVirtualChannelChanged;

                // Runs while the guards are raised and before the timer exists, so the defaults it
                // assigns schedule nothing.
                InitializeIndependentValues();



                // S'abonner aux changements de la collection
                Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
                {
                    // Attached through the dispatcher at Loaded priority, which runs after the
                    // constructor's finally has lowered the guards. With no Application.Current,
                    // the handler is never attached. Later unguarded adds, removes or clears of
                    // rows schedule a save.
                    DataGridItems.CollectionChanged += (s, e) =>
                    {
                        // ✅ BLOQUER PENDANT TOUTE LA PHASE DE CHARGEMENT
                        if (_suspendCollectionChanged ||
                            _isLoadingSettings ||
                            _isInitializing ||
                            _isChangingTask)
                        {
                            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                                $"CollectionChanged BLOQUÉ pour {ParentChart?.Title} " +
                                $"(suspend={_suspendCollectionChanged}, loading={_isLoadingSettings}, " +
                                $"init={_isInitializing}, changing={_isChangingTask})");
                            return;
                        }

                        DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                            $"DataGridItems changé pour {ParentChart?.Title} - Action: {e.Action}");

                        OnSettingsChanged();
                    };
                }), DispatcherPriority.Loaded);

                // Enables the inputs that match the default filter type.
                UpdateFrequencyFieldsEnabled();

                // Channel preparation starts without being awaited, so the constructor returns
                // before the channels arrive. It also sets _currentTask to the unified cache's
                // current task.
                if(!string.IsNullOrEmpty(_unifiedCache.GetCurrentTaskName()))
                     PrepareAvailableChannelsAsync(_unifiedCache.GetCurrentTaskName());

                // The timer is created last and disarmed. Until then _onSettingsChangedTimer is
                // null, and the null-conditional call in OnSettingsChanged does nothing. Its
                // callback discards the returned task.
                _onSettingsChangedTimer = new Timer(_ =>
                    _ = SaveToCacheInternalAsync(),
                    null, Timeout.Infinite, Timeout.Infinite);

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"✅ BaseChartSettingsViewModel créé pour chart: {parentChart?.ChartId ?? "unknown"}");
            }
            finally
            {
                // Marquer la fin de l'initialisation
                _isLoadingSettings = false;
                _isInitializing = false;

                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    "🔓 FIN constructeur - _isInitializing=false, _isLoadingSettings=false");
            }
        }

        /// <summary>
        /// Ignores events whose old and new task names are equal ignoring case, e.g. "TaskA" to
        /// "taska". Otherwise the switch runs on the dispatcher with _isChangingTask and
        /// _isLoadingSettings raised. Exceptions are logged because an async void handler has no
        /// caller to receive them.
        /// </summary>
        private async void OnTaskAndSampleRateConfigChanged(object sender, TaskAndSampleRateConfigChangedEventArgs e)
        {
            try
            {
                var oldTask = e.OldConfig?.SelectedTask;
                var newTask = e.NewConfig?.SelectedTask;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"🔄 TaskAndSampleRateConfigChanged - {ParentChart?.Title}: '{oldTask ?? "(null)"}' → '{newTask ?? "(null)"}'");

                // Vérifier si la tâche a vraiment changé
                if (string.Equals(oldTask, newTask, StringComparison.OrdinalIgnoreCase))
                {
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        "La tâche n'a pas changé - Ignorer");
                    return;
                }

                // Utiliser le Dispatcher pour toutes les opérations UI
                await Application.Current.Dispatcher.InvokeAsync(async () =>
                {
                    // ✅ BLOQUER TOUTES LES SAUVEGARDES DURANT LE CHANGEMENT
                    _isChangingTask = true;
                    _isLoadingSettings = true;

                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        "🔒 Changement de tâche - sauvegardes BLOQUÉES");

                    try
                    {
                        // a) Sauvegarder les sélections de l'ancienne tâche SANS EVENT
                        if (!string.IsNullOrEmpty(oldTask))
                        {
                            // The old task's rows must be written before the grid is cleared
                            // below. The guards are lowered only for that write and raised again
                            // before any collection changes.
                            _isLoadingSettings = false;
                            _isChangingTask = false;
                            await SaveCurrentTaskConfigAsync(oldTask);
                            _isChangingTask = true;
                            _isLoadingSettings = true;
                        }

                        // b) Vider les collections SANS DÉCLENCHER CollectionChanged
                        _suspendCollectionChanged = true;
                        // Both _suspendCollectionChanged and _isChangingTask keep the
                        // CollectionChanged handler from scheduling a save for these clears.
                        AvailableChannels.Clear();
                        DataGridItems.Clear();
                        _suspendCollectionChanged = false;

                        // c) Vider les sélections
                        ClearAllSelectionsWithoutSave();

                        // d) Réinitialiser le filtre
                        ResetFilterForTaskChangeWithoutSave();

                        // e) Mettre à jour la tâche courante
                        _currentTask = newTask;

                        // f) Charger les canaux pour la nouvelle tâche
                        if (!string.IsNullOrEmpty(newTask))
                        {
                            // Restores the chart's saved filter and this task's saved rows, or
                            // builds seven empty rows.
                            await LoadChannelsForNewTaskAsync(newTask);
                        }
                        else
                        {
                            // With no new task, the grid gets seven empty rows so the view still
                            // has slots.
                            CreateEmptyDataGrid();
                        }

                        // g) Notifier SANS déclencher de sauvegarde
                        OnPropertyChanged(nameof(AvailableChannels));
                        OnPropertyChanged(nameof(DataGridItems));

                        DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                            $"✅ BaseChartSettingsViewModel mis à jour pour la nouvelle tâche: '{newTask ?? "(null)"}'");
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                            "Erreur OnTaskAndSampleRateConfigChanged");
                    }
                    finally
                    {
                        // ✅ RÉACTIVER LES SAUVEGARDES
                        _isLoadingSettings = false;
                        _isChangingTask = false;

                        DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                            "🔓 Changement de tâche terminé - sauvegardes DÉBLOQUÉES");
                    }
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur dans OnTaskAndSampleRateConfigChanged");
            }
        }

        /// <summary>
        /// Row changes reach ChannelConfigItem_PropertyChanged, which returns early while
        /// _isChangingTask is raised, so nothing is saved. Every row also ends disabled.
        /// </summary>
        private void ClearAllSelectionsWithoutSave()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "ClearAllSelectionsWithoutSave - Vidage sans sauvegarde");

                // Vider les sélections dans le DataGrid
                foreach (var item in DataGridItems)
                {
                    item.IsFilterSelected = false;
                    item.IsItemEnabled = false;
                }

                // Réinitialiser "All"
                _isAllFilterSelected = false;
                OnPropertyChanged(nameof(IsAllFilterSelected));

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "Toutes les sélections ont été vidées (sans sauvegarde)");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur ClearAllSelectionsWithoutSave");
            }
        }

        /// <summary>
        /// Writes backing fields directly, bypassing setters that would schedule saves, re-run
        /// UpdateFrequencyFieldsEnabled, or trigger OnFilterAllChannelsChanged's immediate save.
        /// Unlike ClearFilterValues, it also turns "Filter All" off and re-enables the grid. Every
        /// affected property is then raised.
        /// </summary>
        private void ResetFilterForTaskChangeWithoutSave()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "ResetFilterForTaskChangeWithoutSave - Réinitialisation SANS sauvegarde");

            // Réinitialiser les propriétés SANS DéCLENCHER OnSettingsChanged
            _isFilterActive = false;
            _filterAllChannels = false;
            _filterName = string.Empty;
            _filterType = string.Empty;
            _frequency = string.Empty;
            _lowerFrequency = string.Empty;
            _upperFrequency = string.Empty;
            _filterOrder = 4;

            _dataGridEnabled = true;

            // Réinitialiser les propriétés UI
            _isFrequencyEnabled = false;
            _isLowerFrequencyEnabled = false;
            _isUpperFrequencyEnabled = false;

            // Notifier TOUTES les propriétés concernées
            OnPropertyChanged(nameof(IsFilterActive));
            OnPropertyChanged(nameof(FilterAllChannels));
            OnPropertyChanged(nameof(FilterName));
            OnPropertyChanged(nameof(FilterType));
            OnPropertyChanged(nameof(Frequency));
            OnPropertyChanged(nameof(LowerFrequency));
            OnPropertyChanged(nameof(UpperFrequency));
            OnPropertyChanged(nameof(FilterOrder));
            OnPropertyChanged(nameof(DataGridEnabled));
            OnPropertyChanged(nameof(IsFrequencyEnabled));
            OnPropertyChanged(nameof(IsLowerFrequencyEnabled));
            OnPropertyChanged(nameof(IsUpperFrequencyEnabled));
            OnPropertyChanged(nameof(SelectedFilterName));
            OnPropertyChanged(nameof(SelectedFilterType));

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "Paramètres de filtre réinitialisés (sans sauvegarde)");
        }

        /// <summary>
        /// Fetches the task's channels and the chart's settings without returning to the UI
        /// context, then applies both on the dispatcher: choices, then the filter, then this task's
        /// rows. On any failure it builds seven empty rows.
        /// </summary>
        private async Task LoadChannelsForNewTaskAsync(string newTaskName)
        {
            if (string.IsNullOrEmpty(newTaskName)) return;

            IsRefreshingChannels = true;

            try
            {
                // Récupérer les canaux pour la nouvelle tâche
                var channels = await _channelCacheService.GetChannelsForTaskAsync(newTaskName).ConfigureAwait(false);
                // GetParentChartId may assign a new id to the parent if it has none.
                string chartId = GetParentChartId();
                var settings = await _chartSettingsCache.GetChartSettingsAsync(chartId).ConfigureAwait(false);

                // Mettre à jour UI sur Dispatcher
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Mettre à jour les canaux disponibles
                    UpdateAvailableChannels(channels);

                    // Restaurer filtre
                    if (settings?.Filter != null)
                    {
                        // The filter is restored before the rows so that OnFilterActiveChanged,
                        // called on each restored row, sees the restored IsFilterActive.
                        RestoreFilterFromSettings(settings.Filter);
                    }

                    // Restaurer les canaux de cette tâche
                    if (settings?.ChannelsByTask != null &&
                        settings.ChannelsByTask.TryGetValue(newTaskName, out var savedChannels) &&
                        savedChannels != null && savedChannels.Any())
                    {
                        // Rows come back only when the chart stored a non-empty list under this
                        // exact task name; otherwise the grid gets seven empty rows.
                        RestoreChannelsFromSettings(savedChannels);
                    }
                    else
                    {
                        CreateEmptyDataGrid();
                    }
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur LoadChannelsForNewTaskAsync");

                // Fallback
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    CreateEmptyDataGrid();
                });
            }
            finally
            {
                IsRefreshingChannels = false;
            }
        }

        /// <summary>
        /// Writes fields directly and then raises them. Non-positive frequencies become empty text
        /// and a non-positive order becomes 4. Example: a stored Frequency of 700.4 gives "700",
        /// and a stored 0 gives "". The input enabling and checkbox rules are then recomputed.
        /// </summary>
        private void RestoreFilterFromSettings(FilterSettings filter)
        {
            if (filter == null) return;

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"🔧 RestoreFilterFromSettings: Active={filter.IsActive}, Name='{filter.FilterName}'");

            _isFilterActive = filter.IsActive;
            _filterName = filter.FilterName ?? string.Empty;
            _filterType = filter.FilterType ?? string.Empty;
            // F0 formats with no decimals, so a fractional stored frequency comes back rounded.
            _frequency = filter.Frequency > 0 ? filter.Frequency.ToString("F0") : string.Empty;
            _filterOrder = filter.Order > 0 ? filter.Order : 4;
            _lowerFrequency = filter.LowerFrequency > 0 ? filter.LowerFrequency.ToString("F0") : string.Empty;
            _upperFrequency = filter.UpperFrequency > 0 ? filter.UpperFrequency.ToString("F0") : string.Empty;

            // Mettre à jour UI
            UpdateFrequencyFieldsEnabled();
            UpdateFilterCheckboxesState();

            OnPropertyChanged(nameof(IsFilterActive));
            OnPropertyChanged(nameof(FilterName));
            OnPropertyChanged(nameof(FilterType));
            OnPropertyChanged(nameof(Frequency));
            OnPropertyChanged(nameof(FilterOrder));
            OnPropertyChanged(nameof(LowerFrequency));
            OnPropertyChanged(nameof(UpperFrequency));
            OnPropertyChanged(nameof(SelectedFilterName));
            OnPropertyChanged(nameof(SelectedFilterType));

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"✅ Filtre restauré: Active={_isFilterActive}, Name='{_filterName}', " +
                $"Type='{_filterType}', Freq={_frequency}, Order={_filterOrder}");
        }

        /// <summary>
        /// Sets _currentTask before the fetch. The await resumes on the caller's context, and the
        /// choice list is updated on the dispatcher. Errors are logged only.
        /// </summary>
        private async Task PrepareAvailableChannelsAsync(string taskName)
        {
            if (string.IsNullOrEmpty(taskName)) return;

            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"PrepareAvailableChannelsAsync - Préparation des canaux pour task: {taskName}");

                _currentTask = taskName;

                // Charger les canaux depuis le cache/NI-DAQ
                var channels = await _channelCacheService.GetChannelsForTaskAsync(taskName);

                // Mettre à jour AvailableChannels AVANT que l'UI soit créée
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateAvailableChannels(channels);

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"AvailableChannels préparé avec {AvailableChannels.Count} canaux");
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur PrepareAvailableChannelsAsync");
            }
        }

        /// <summary>
        /// Trend and TrendTable charts get the "Function Type" header and function list; every
        /// other type gets "Integration Type" and the integration list. Both go through the
        /// property setters so bindings update.
        /// </summary>
        private void ConfigureIntegrationColumn()
        {
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"ConfigureIntegrationColumn appelée pour ChartType: {CurrentChartType}");

            if (CurrentChartType == ChartType.Trend || CurrentChartType == ChartType.TrendTable)
            {
                IntegrationColumnHeader = "Function Type";
                ColumnTypeList = ApplicationConstants.FunctionTypes.AllTypes;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Configuré en Function Type avec {ColumnTypeList?.Count ?? 0} options");
            }
            else
            {
                IntegrationColumnHeader = "Integration Type";
                ColumnTypeList = ApplicationConstants.IntegrationTypes.AllTypes;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Configuré en Integration Type avec {ColumnTypeList?.Count ?? 0} options");
            }
        }


        /// <summary>
        /// Marshals to the UI thread without waiting. Only Trend charts react, and only while no
        /// guard is raised. If the grid is empty, seven empty rows are created first so an added
        /// channel has a slot.
        /// </summary>
        private void OnVirtualChannelChanged(object sender, VirtualChannelEventArgs e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                try
                {
                    // Filtrer seulement pour TrendViewModel
                    if (CurrentChartType != ChartType.Trend)
                    {
                        DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                            $"🚫 Canal virtuel '{e.VirtualChannelName}' IGNORÉ - {CurrentChartType} != Trend");
                        return;
                    }

                    // Ignorer pendant le chargement
                    if (_isLoadingSettings || _isInitializing || _isChangingTask)
                    {
                        DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                            $"🚫 OnVirtualChannelChanged IGNORÉ (loading/init/changing) pour {ParentChart?.Title}");
                        return;
                    }

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"🔔 OnVirtualChannelChanged: '{e.VirtualChannelName}' pour {ParentChart?.Title}");

                    // Vérifier que DataGridItems est initialisé
                    if (DataGridItems == null || DataGridItems.Count == 0)
                    {
                        DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                            $"⚠️ DataGrid vide - Création automatique pour {ParentChart?.Title}");
                        CreateEmptyDataGrid();
                    }

                    // An added channel joins the choices. If a row already holds it, nothing else
                    // happens; otherwise the first "None" or empty row takes it with "Mean". When
                    // all seven rows are taken, only the choice list gains the name, but a save
                    // still runs.
                    if (e.IsAdded)
                    {
                        // === CANAL AJOUTÉ ===

                        // 1. Ajouter à la liste des canaux disponibles
                        if (!AvailableChannels.Contains(e.VirtualChannelName))
                        {
                            AvailableChannels.Add(e.VirtualChannelName);
                            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                $"   ✅ '{e.VirtualChannelName}' ajouté à AvailableChannels");
                        }

                        // 2. Vérifier si déjà sélectionné
                        var existingItem = DataGridItems.FirstOrDefault(item => item.ChannelName == e.VirtualChannelName);
                        if (existingItem != null)
                        {
                            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                                $"ℹ️ Canal '{e.VirtualChannelName}' déjà sélectionné");
                            return;
                        }

                        // 3. Chercher un slot vide (ChannelName = "None" ou vide)
                        bool oldLoading = _isLoadingSettings;
                        // The row edits happen with _isLoadingSettings raised so the row handler
                        // does not schedule a debounced save; the previous value is restored
                        // afterwards. The direct save below covers the change.
                        _isLoadingSettings = true;
                        try
                        {
                            var emptySlot = DataGridItems.FirstOrDefault(item => 
                                string.IsNullOrEmpty(item.ChannelName) || item.ChannelName == "None");

                            if (emptySlot != null)
                            {
                                emptySlot.ChannelName = e.VirtualChannelName;
                                emptySlot.FunctionType = "Mean";
                                emptySlot.OperationType = "Mean"; // Default
                                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                    $"✅ '{e.VirtualChannelName}' ajouté au DataGrid ({emptySlot.FunctionType})");
                            }
                            else
                            {
                                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                                    $"⚠️ Aucun slot vide disponible pour '{e.VirtualChannelName}'");
                            }
                        }
                        finally
                        {
                            _isLoadingSettings = oldLoading;
                        }

                        // Saves immediately rather than through the debounce timer.
                        SaveToCache();
                    }
                    else
                    {
                        // === CANAL RETIRÉ ===

                        if (AvailableChannels.Contains(e.VirtualChannelName))
                        {
                            // Removal applies only when the name is among the choices. Rows
                            // holding it go back to "None" and "Mean". These edits are not
                            // guarded, so the row handler also marks unsaved changes besides the
                            // direct save.
                            AvailableChannels.Remove(e.VirtualChannelName);

                            // Retirer du DataGrid
                            foreach (var item in DataGridItems)
                            {
                                if (item.ChannelName == e.VirtualChannelName)
                                {
                                    item.ChannelName = "None";
                                    item.FunctionType = "Mean";
                                }
                            }

                            // Sauvegarder
                            SaveToCache();

                            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                $"🗑️ '{e.VirtualChannelName}' supprimé");
                        }
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                        "Erreur OnVirtualChannelChanged");
                }
            });
        }
        /// <summary>
        /// Charge les canaux depuis le cache QUAND ON OUVRE LES PARAMÈTRES
        /// AVEC NOTIFICATION pour rafraîchir l'UI
        /// </summary>
        private void LoadChannelsFromCache()
        {
            // Uses only the channel cache, with no fetch. It returns unchanged when no task is
            // known or the cache is empty. Otherwise it rebuilds the choices and resets the grid
            // to seven empty rows, discarding current row assignments.
            try
            {
                // Récupérer la tâche actuelle
                var taskName = _unifiedCache?.GetCurrentTaskName();

                if (string.IsNullOrEmpty(taskName))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"LoadChannelsFromCache: Aucune tâche par défaut disponible");
                    return;
                }

                _currentTask = taskName;

                // Récupérer les canaux depuis le cache
                var channels = _channelCacheService.GetCachedChannels(taskName);

                if (channels == null || channels.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"LoadChannelsFromCache: Aucun canal en cache pour '{taskName}'");
                    return;
                }

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"LoadChannelsFromCache: {channels.Count} canaux trouvés en cache pour '{taskName}'");

                // ✅ METTRE À JOUR LES PROPRIÉTÉS
                UpdateAvailableChannels(channels);
                UpdateDataGridWithChannels(channels);

                // ✅ Les bindings WPF se mettent à jour automatiquement
                // car AvailableChannels et DataGridItems sont des ObservableCollection

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"LoadChannelsFromCache TERMINÉ - DataGrid: {DataGridItems.Count} items pré-remplis");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur LoadChannelsFromCache");
            }
        }
        /// <summary>
        /// Initialise les valeurs de manière COMPLÈTEMENT indépendante pour chaque instance
        /// </summary>
        private void InitializeIndependentValues()
        {
            // ✅ RÉINITIALISER COMPLÈTEMENT pour cette instance
            AvailableChannels.Clear();
            // Runs in the constructor under the guards. It empties both lists and replaces the
            // SelectedChannels backing field without notification. The filter starts inactive, its
            // default values are filled, and the frequency inputs remain disabled.
            DataGridItems.Clear();
            _selectedChannels = new ObservableCollection<ChannelConfig>();

            // ✅ FILTRE DÉSACTIVÉ PAR DÉFAUT (IsFilterActive = false)
            _isFilterActive = false;

            // ✅ CEPENDANT, on donne des valeurs par défaut aux PROPRIÉTÉS DU FILTRE
            // MAIS les champs ne sont PAS activés (RadioButtons désactivés)
            // On les active SEULEMENT quand IsFilterActive devient TRUE
            InitializeDefaultValuesForFirstLoad();

            // Mettre à jour l'état des checkboxes
            UpdateFilterCheckboxesState();

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "Filtre DÉSACTIVÉ par défaut pour: " + ParentChart?.Title +
                " avec valeurs par défaut");

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "Valeurs indépendantes initialisées pour: " + ParentChart?.Title);
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"Vérification indépendance:");
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"   - Chart: {ParentChart?.Title}");
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"   - Chart ID: {ParentChart?.ChartId}");
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"   - IsFilterActive: {IsFilterActive}"); // Devrait être false
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"   - FilterName: '{FilterName}' (première valeur)");
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"   - FilterType: '{FilterType}' (première valeur)");
            DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                $"   - FilterOrder: {FilterOrder} (toujours 4)");
        }

        /// <summary>
        /// Differs from InitializeDefaultFilterValues in two ways: the order is written to its
        /// field and raised once at the end, and an inactive filter gets its inputs disabled after
        /// the defaults. That order matters, because the FilterType setter above has just enabled
        /// inputs through UpdateFrequencyFieldsEnabled.
        /// </summary>
        private void InitializeDefaultValuesForFirstLoad()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "InitializeDefaultValuesForFirstLoad - Initialisation des valeurs par défaut " +
                "au premier chargement");

            // 1. FilterName → PREMIÈRE valeur de la liste
            if (string.IsNullOrEmpty(FilterName))
            {
                FilterName = FilterNameList.FirstOrDefault() ?? "Hanning";
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"FilterName initialisé à première valeur: {FilterName}");
            }

            // 2. FilterType → PREMIÈRE valeur de la liste
            if (string.IsNullOrEmpty(FilterType))
            {
                FilterType = FilterTypeList.FirstOrDefault() ?? "Lowpass";
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"FilterType initialisé à première valeur: {FilterType}");
            }

            // 3. FilterOrder → TOUJOURS 4 (sauf si invalide)
            if (_filterOrder <= 0 || _filterOrder < 2 || _filterOrder > 20)
            {
                // A direct field write, so the order change alone schedules no save.
                _filterOrder = 4; // ✅ TOUJOURS 4 au premier chargement
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"FilterOrder initialisé à valeur FIXE: {_filterOrder} (toujours 4 au premier chargement)");
            }

            // 4. Frequency → 700 Hz si vide
            if (string.IsNullOrEmpty(Frequency))
            {
                Frequency = 700.ToString();
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Frequency initialisé à: {Frequency}");
            }

            // 5. LowerFrequency → 100 Hz si vide
            if (string.IsNullOrEmpty(LowerFrequency))
            {
                LowerFrequency = 100.ToString();
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"LowerFrequency initialisé à: {LowerFrequency}");
            }

            // 6. UpperFrequency → 1000 Hz si vide
            if (string.IsNullOrEmpty(UpperFrequency))
            {
                UpperFrequency = 1000.ToString();
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"UpperFrequency initialisé à: {UpperFrequency}");
            }

            // 7. MAIS les RadioButtons restent DÉSACTIVÉS (IsFilterActive = false)
            // Ils seront activés SEULEMENT quand IsFilterActive = true
            // On met juste à jour l'état des visuels mais PAS les activer
            if (!IsFilterActive)
            {
                // Forcer les RadioButtons à être désactivés
                IsFrequencyEnabled = false;
                // Together with the line above, this undoes the input enabling that the FilterType
                // setter performed earlier in this method.
                IsLowerFrequencyEnabled = false;
                IsUpperFrequencyEnabled = false;
            }
            else
            {
                // Si le filtre est actif (cas possible quand settings chargés), activer
                UpdateFrequencyFieldsEnabled();
            }

            // Notifier les changements
            OnPropertyChanged(nameof(FilterOrder));

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"Valeurs par défaut initialisées (filtre {(IsFilterActive ? "ACTIF" : "DÉSACTIVÉ")}): " +
                $"Name='{FilterName}', Type='{FilterType}', Order={FilterOrder}");
        }
        /// <summary>
        /// Charge les paramètres depuis ChartSettings
        /// </summary>
        public virtual void LoadFromChartSettings(ChartSettings settings)
        {
            #region  Phase de chargement

            // Applies a stored ChartSettings: filter fields written directly, the "Filter All"
            // mode and colour, then this task's rows or seven empty rows, then auto-selected
            // virtual channels. A null or mismatched settings object only yields seven empty rows
            // and returns before the final notification and save.
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🔥🔥🔥 BASE.LoadFromChartSettings APPELÉ:");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   Chart: {ParentChart?.Title}");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   ChartId: {ParentChart?.ChartId}");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   settings=" + (settings == null ? "NULL" : $"EXISTS (ChartId={settings.ChartId})"));

            // ✅ VALIDATION AVANT CHARGEMENT
            if (settings != null)
            {
                // Settings saved for another chart are treated as missing. Example: parent "A1"
                // with settings "B2" ends with an empty grid.
                if (settings.ChartId != ParentChart?.ChartId)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        "❌❌❌ MISMATCH DÉTECTÉ!");
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   Settings.ChartId: {settings.ChartId}");
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   ParentChart.ChartId: {ParentChart?.ChartId}");
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   → FORCER settings à NULL!");

                    // Forcer création DataGrid vide
                    settings = null;
                }
            }

            // Sauvegarder état de chargement
            bool oldLoading = _isLoadingSettings;

            // ✅ CRÉER DATAGRID VIDE SI SETTINGS NULL
            if (settings == null)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    "   ⚠️ Settings NULL - Création DataGrid vide");

                _isLoadingSettings = true;
                try
                {
                    CreateEmptyDataGrid();
                    _settingsLoaded = true;

                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        "   🔄 Appel AutoSelectVirtualChannels()...");
                }
                finally
                {
                    _isLoadingSettings = oldLoading;
                }
                return;
            }

            _isLoadingSettings = true;
            try
            {
                _settingsLoaded = true;

                #endregion

                #region  Filter settings
                // 1. FILTRE
                if (settings.Filter != null)
                {
                    // Direct field writes. Unlike RestoreFilterFromSettings, a zero frequency
                    // becomes "0" rather than empty, and the order is taken as stored.
                    _isFilterActive = settings.Filter.IsActive;
                    _filterName = settings.Filter.FilterName ?? string.Empty;
                    _filterType = settings.Filter.FilterType ?? string.Empty;
                    _frequency = settings.Filter.Frequency.ToString("F0");
                    _filterOrder = settings.Filter.Order;
                    _lowerFrequency = settings.Filter.LowerFrequency.ToString("F0");
                    _upperFrequency = settings.Filter.UpperFrequency.ToString("F0");

                }
                else
                {
                    // No stored filter means defaults are filled. The setters run, but
                    // OnSettingsChanged returns because _isLoadingSettings is raised.
                    InitializeDefaultValuesForFirstLoad();
                }
                // Runs before _filterAllChannels is loaded at the next step;
                // NotifyAllPropertiesAfterLoad repeats both calls in the finally block with the
                // loaded mode.
                UpdateFrequencyFieldsEnabled();
                UpdateFilterCheckboxesState();

                // 1.2 MODE "FILTER ALL CHANNELS"
                _filterAllChannels = settings.FilterAllChannels;

                // An empty string keeps the current colour. A parseable one such as "#FF00FF00"
                // gives green. Anything ColorConverter rejects falls back to Blue.
                if (!string.IsNullOrEmpty(settings.AllChannelsFilterColor))
                {
                    try
                    {
                        _allChannelsFilterColor = (Color)ColorConverter.ConvertFromString(settings.AllChannelsFilterColor);
                    }
                    catch
                    {
                        _allChannelsFilterColor = Colors.Blue;
                    }
                }
                #endregion

                #region Load Channels settings
                // Rows are looked up under the unified cache's current task, not under
                // _currentTask.
                var taskName = _unifiedCache?.GetCurrentTaskName() ?? string.Empty;
                bool channelsLoadedFromSettings = false;

                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   CurrentTask = '{taskName}'");
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   ChannelsByTask = " + (settings.ChannelsByTask == null ? "NULL" :
                        $"{settings.ChannelsByTask.Count} tasks"));

                if (!string.IsNullOrEmpty(taskName) && settings.ChannelsByTask != null)
                {
                    if (settings.ChannelsByTask.TryGetValue(taskName, out var savedChannels)
                        && savedChannels != null && savedChannels.Any())
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ✅ {savedChannels.Count} canaux trouvés pour '{taskName}':");

                        foreach (var ch in savedChannels)
                        {
                            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                $"      → '{ch.ChannelName}' ({ch.FunctionType})");
                        }

                        RestoreChannelsFromSettings(savedChannels);
                        channelsLoadedFromSettings = true;
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ⚠️ Aucun canal pour '{taskName}'");
                    }
                }

                if (!channelsLoadedFromSettings)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   📋 Création DataGrid vide");
                    CreateEmptyDataGrid();
                }
                #endregion

                #region Auto Select channels
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   🔄 Appel AutoSelectVirtualChannels()...");
                // Fills free rows with active virtual channels for Trend charts; other types
                // return at once.
                AutoSelectVirtualChannels();
                #endregion

            }
            catch (Exception ex)
            {
                // On failure the grid is reset to seven empty rows and auto-selection still runs.
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   ❌ EXCEPTION: {ex.Message}");

                DebugHelper.LogException(nameof(BaseChartSettingsViewModel),
                    ex, "ERREUR LoadFromChartSettings");

                // En cas d'erreur, créer DataGrid vide
                CreateEmptyDataGrid();

                // ✅ AUTO-SÉLECTION EN CAS D'ERREUR
                AutoSelectVirtualChannels();
            }
            finally
            {
                // Restores the caller's loading flag, clears the unsaved mark, and raises every
                // bound property, since the loaders above wrote backing fields.
                _isLoadingSettings = oldLoading;
                HasUnsavedChanges = false;
                #region Pahse de chargement
                // ✅ NOTIFIER EXPLICITEMENT TOUTES LES PROPRIÉTÉS APRÈS LE CHARGEMENT
                NotifyAllPropertiesAfterLoad();
            }
            #endregion
            #region Save After CHANGEMENT
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   💾 Appel ForceSaveAfterAutoSelect()...");
            // Runs after the guard is restored. If the caller already had _isLoadingSettings
            // raised, the save inside returns at its own guard.
            ForceSaveAfterAutoSelect();
            #endregion

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🟢🟢🟢 LoadFromChartSettings TERMINÉ");
        }

        // ✅ MÉTHODE UTILITAIRE: Forcer sauvegarde immédiate
        private void ForceSaveAfterAutoSelect()
        {
            // Saves only when at least one row holds a real channel, so a grid with seven "None"
            // rows never overwrites this task's stored rows with an empty list.
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🔥🔥🔥 ForceSaveAfterAutoSelect APPELÉ pour {ParentChart?.Title}");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   DataGridItems.Count = {DataGridItems.Count}");

            // Lister ce qu'il y a dans DataGridItems avant sauvegarde
            for (int i = 0; i < DataGridItems.Count; i++)
            {
                var item = DataGridItems[i];
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"      [{i}] Name='{item.ChannelName}', " +
                    $"ItemId={item.ItemId}, " +
                    $"IsFilterSelected={item.IsFilterSelected}");
            }

            int selectedChannels = DataGridItems.Count(i => !string.IsNullOrEmpty(i.ChannelName) && i.ChannelName != "None");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   Canaux valides: {selectedChannels}");

            if (selectedChannels > 0)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   → Appel SaveToCache()...");
                SaveToCache();
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   → SaveToCache() TERMINÉ");
            }
        }
        // ✅ MÉTHODE UTILITAIRE: Créer DataGrid vide de façon sécurisée
        private void CreateEmptyDataGrid()
        {
            // Detaches the row handler from the old rows before clearing them so discarded rows
            // stop reaching it. It then adds seven "None" rows, unticked, with the default Y axis,
            // DefaultFunctionType and palette colours Red, Blue, Green, Orange, Purple, Brown and
            // Pink in order.
            try
            {
                _suspendCollectionChanged = true;

                // Se désabonner des anciens événements
                foreach (var item in DataGridItems)
                {
                    UnsubscribeFromItemPropertyChanged(item);
                }

                DataGridItems.Clear();

                // ✅ LOGIQUE EXPLICITE POUR LE DataGrid
                bool enabled;
                // With ShouldDisableDataGridWhenFilterInactive true, rows are enabled only when
                // the filter is active and "Filter All" is off. With it false, the base value,
                // rows are enabled unless "Filter All" is on.
                if (ShouldDisableDataGridWhenFilterInactive)
                {
                    // Pour FFT/Order : DataGrid actif SEULEMENT si filtre actif
                    enabled = IsFilterActive && !FilterAllChannels;
                }
                else // ✅ Pour Trend/TrendTable
                {
                    // Pour Trend/TrendTable, le DataGrid reste actif
                    // pour permettre de sélectionner les canaux
                    // Il peut être désactivé seulement si "Filter All Channels" est actif
                    enabled = !FilterAllChannels;
                }

                DataGridEnabled = enabled; // ✅ FORCER explicitement

                // Seven is the grid size; RestoreChannelsFromSettings pads to it and
                // CreateLocalSettings saves at most seven rows.
                for (int i = 0; i < 7; i++)
                {
                    var itemEnabled = enabled;

                    var item = new ChannelConfigItem
                    {
                        ChannelName = "None",
                        IsFilterSelected = false,
                        IsItemEnabled = itemEnabled,
                        YAxis = ApplicationConstants.AxisConstants.GetDefaultYAxis(),
                        FunctionType = DefaultFunctionType, // ✅ Utilise la valeur par défaut de la classe dérivée
                        Color = GetDefaultColor(i)
                    };

                    SubscribeToItemPropertyChanged(item);
                    DataGridItems.Add(item);
                }

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"✅ CreateEmptyDataGrid: {DataGridItems.Count} items, " +
                    $"enabled={enabled}, ShouldDisable={ShouldDisableDataGridWhenFilterInactive}");
            }
            finally
            {
                _suspendCollectionChanged = false;
            }
        }


        /// <summary>
        /// Restaure les canaux depuis une liste de configurations
        /// et ajoute les canaux virtuels aux canaux disponibles
        /// </summary>
        private void RestoreChannelsFromSettings(
            List<ChannelConfig> savedChannels)
        {
            // Rebuilds the grid from a saved list. Trend and TrendTable first get active virtual
            // channels added to the choices, then up to seven saved rows are added, then "None"
            // rows pad the grid to seven. A null list makes Take throw, and the catch falls back
            // to seven empty rows.
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🟡🟡🟡 RestoreChannelsFromSettings APPELÉ");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   savedChannels.Count = {savedChannels?.Count ?? 0}");

            try
            {
                _suspendCollectionChanged = true;

                // Désabonner des anciens événements
                foreach (var item in DataGridItems)
                {
                    UnsubscribeFromItemPropertyChanged(item);
                }

                DataGridItems.Clear();

                
                // ✅ ÉTAPE 1: Ajouter les canaux virtuels à AvailableChannels AVANT de restaurer
                if (CurrentChartType == ChartType.Trend ||
                    CurrentChartType == ChartType.TrendTable)
                {
                    var triggerChannels = _unifiedCache.GetActiveVirtualTriggerChannels();
                    var balanceChannels = _unifiedCache.GetActiveVirtualBalanceAngleChannels();

                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   📋 Trigger channels: {triggerChannels?.Count ?? 0}");
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   📋 Balance channels: {balanceChannels?.Count ?? 0}");

                    if (triggerChannels != null)
                    {
                        foreach (var tc in triggerChannels)
                        {
                            if (!string.IsNullOrEmpty(tc.VirtualChannelName) &&
                                !AvailableChannels.Contains(tc.VirtualChannelName))
                            {
                                AvailableChannels.Add(tc.VirtualChannelName);
                                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                    $"      ✅ Trigger ajouté: '{tc.VirtualChannelName}'");
                            }
                        }
                    }

                    if (balanceChannels != null)
                    {
                        foreach (var bc in balanceChannels)
                        {
                            if (!string.IsNullOrEmpty(bc.VirtualChannelName) &&
                                !AvailableChannels.Contains(bc.VirtualChannelName))
                            {
                                AvailableChannels.Add(bc.VirtualChannelName);
                                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                    $"      ✅ Balance ajouté: '{bc.VirtualChannelName}'");
                            }
                        }
                    }
                }

          

                // ✅ ÉTAPE 2 : Restaurer les canaux
                var channelsToLoad = savedChannels.Take(7).ToList();
                int loadedCount = 0;

                foreach (var savedChannel in channelsToLoad)
                {
                    try
                    {
                        System.Windows.Media.Color channelColor;
                        try
                        {
                            // A missing colour string is read as red.
                            channelColor = (System.Windows.Media.Color)
                                System.Windows.Media.ColorConverter.ConvertFromString(
                                    savedChannel.Color ?? "#FF0000");
                        }
                        catch
                        {
                            // An unreadable colour takes the palette colour at the count of rows
                            // restored so far, e.g. Green for a third good row.
                            channelColor = GetDefaultColor(loadedCount);
                        }

                        var channelName = savedChannel.ChannelName ?? "None";

                        // A saved channel that the hardware list lacks is added to the choices so
                        // its row can still show it.
                        if (!string.IsNullOrEmpty(channelName) &&
                            channelName != "None" &&
                            !AvailableChannels.Contains(channelName))
                        {
                            AvailableChannels.Add(channelName);
                            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                $"      ✅ '{channelName}' ajouté à AvailableChannels");
                        }

                        var item = new ChannelConfigItem
                        {
                            ChannelName = channelName,
                            Color = channelColor,
                            IsFilterSelected = savedChannel.IsFilterSelected
                        };

                        // ✅ Utilisation unifiée de YAxis
                        item.YAxis = savedChannel.YAxis
                                  ?? ApplicationConstants.AxisConstants.GetDefaultYAxis();

                        // ✅ Assigner selon le type de chart
                        if (CurrentChartType != ChartType.Trend &&
                            CurrentChartType != ChartType.TrendTable)
                        {
                            // Non-Trend charts keep their integration type in OperationType, which
                            // is empty when none was saved. Trend and TrendTable charts mirror the
                            // function type there.
                            item.OperationType = savedChannel.IntegrationType ?? "";
                        }
                        else
                        {
                            item.OperationType = !string.IsNullOrEmpty(savedChannel.FunctionType)
                                ? savedChannel.FunctionType
                                : DefaultFunctionType;
                        }
                        item.FunctionType = !string.IsNullOrEmpty(savedChannel.FunctionType)
                            ? savedChannel.FunctionType
                            : DefaultFunctionType;

                        // Reusing the saved ChannelId keeps the row's identity across saves;
                        // without one, the row keeps the new GUID from its constructor.
                        if (!string.IsNullOrEmpty(savedChannel.ChannelId))
                        {
                            item.ItemId = savedChannel.ChannelId;
                        }

                        // Syncs the tick box with the chart filter; an inactive filter also
                        // unticks the row.
                        item.OnFilterActiveChanged(IsFilterActive);
                        SubscribeToItemPropertyChanged(item);
                        DataGridItems.Add(item);

                        loadedCount++;

                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ✅ Restauré [{loadedCount}]: '{item.ChannelName}' ({item.FunctionType})");
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ❌ Erreur restauration: {ex.Message}");
                    }
                }

                // ✅ ÉTAPE 3 : Compléter avec des slots vides
                var emptySlotsNeeded = 7 - DataGridItems.Count;
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 Complétion avec {emptySlotsNeeded} slots 'None'");

                // Pads to seven rows. Example: three restored rows get four "None" rows with
                // palette colours 3 to 6: Orange, Purple, Brown and Pink.
                for (int i = 0; i < emptySlotsNeeded; i++)
                {
                    var item = new ChannelConfigItem
                    {
                        ChannelName = "None",
                        Color = GetDefaultColor(DataGridItems.Count),
                        IsFilterSelected = false,
                        YAxis = ApplicationConstants.AxisConstants.GetDefaultYAxis(),
                        FunctionType = "Mean"
                    };
                    item.OnFilterActiveChanged(IsFilterActive);
                    SubscribeToItemPropertyChanged(item);
                    DataGridItems.Add(item);
                }

                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📊 ÉTAT FINAL DataGrid ({DataGridItems.Count} items):");
                for (int i = 0; i < DataGridItems.Count; i++)
                {
                    var item = DataGridItems[i];
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"      [{i}] = '{item.ChannelName}' ({item.FunctionType})");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   ❌ EXCEPTION: {ex.Message}");

                CreateEmptyDataGrid();
            }
            finally
            {
                _suspendCollectionChanged = false;

                OnPropertyChanged(nameof(DataGridItems));

                foreach (var item in DataGridItems)
                {
                    // Re-raising ChannelName on every row makes the combo boxes re-select their
                    // value now that the choices are complete.
                    item.NotifyPropertyChanged(nameof(ChannelConfigItem.ChannelName));
                }
            }

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🟡🟡🟡 RestoreChannelsFromSettings TERMINÉ");
        }
        /// <summary>
        /// Rafraîchit la liste des canaux depuis NI-DAQ
        /// </summary>
        private async Task RefreshChannelsAsync()
        {
            // Forces the channel service to refresh this task, reads the refreshed cache, and
            // rebuilds the choices. The grid is replaced by empty rows only if it has no real
            // channel. Example: seven "None" rows are rebuilt, while a grid holding "AI0" is kept.
            if (string.IsNullOrEmpty(_currentTask)) return;

            try
            {
                IsRefreshingChannels = true;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Rafraîchissement manuel des canaux pour: {_currentTask}");

                // Forcer le rafraîchissement depuis NI-DAQ
                await _channelCacheService.RefreshChannelsAsync(_currentTask);

                // Récupérer les nouveaux canaux
                var channels = _channelCacheService.GetCachedChannels(_currentTask);

                // Mettre à jour l'UI
                UpdateAvailableChannels(channels);
                if (DataGridItems.Count == 0 || DataGridItems.All(x => x.ChannelName == "None"))
                {
                    UpdateDataGridWithChannels(channels);
                }

                OnPropertyChanged(nameof(LastChannelsRefreshInfo));

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "Rafraîchissement manuel des canaux terminé");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur rafraîchissement manuel");
            }
            finally
            {
                IsRefreshingChannels = false;
            }
        }

        /// <summary>
        /// Appelé quand l'utilisateur ouvre FFTSettingsWindow
        /// </summary>
        public virtual void OnSettingsOpened()
        {
            // Calling it twice has no further effect. While open, OnSettingsChanged marks changes
            // without arming the timer.
            if (_isSettingsOpen)
                return;

            _isSettingsOpen = true;

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"🔓 Paramètres ouverts - Owner: {_pauseOwnerId}");
        }

        /// <summary>
        /// Appelé quand l'utilisateur ferme FFTSettingsWindow
        /// </summary>
        /// <param name="settingsSaved">True si l'utilisateur a cliqué sur Save, False si Cancel</param>
        public virtual void OnSettingsClosed(bool settingsSaved)
        {
            // Only OK writes anything. After Cancel, the edited values stay in this object but
            // nothing is saved.
            if (!_isSettingsOpen)
                return;

            _isSettingsOpen = false;

            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"🔒 Paramètres fermés (saved={settingsSaved}) - Owner: {_pauseOwnerId}");

            // ✅ Sauvegarder SEULEMENT si Save (OK) a été cliqué
            if (settingsSaved)
            {
                SaveSettings();
            }
        }

        /// <summary>
        /// Sauvegarde les paramètres dans le cache et le projet
        /// </summary>
        public virtual void SaveSettings()
        {
            // Starts the cache save without waiting for it, asks the parent chart to apply and
            // announce the new settings, and clears the unsaved mark at once.
            DebugHelper.Log(DebugLevel.Info, GetType().Name,
                $"💾 Sauvegarde des paramètres pour {ParentChart?.Title}");

            // 1. Sauvegarder dans le cache
            SaveToCacheInternalAsync();

            // 2. Notifier BaseChartViewModel pour appliquer immédiatement
            if (ParentChart != null)
            {
                ParentChart.ApplySettingsAndSubscriptions();
                ParentChart.SafeNotifySettingsChanged();
            }

            // 3. Marquer comme sauvegardé
            HasUnsavedChanges = false;
        }

        /// <summary>
        /// The handler for TaskAndSampleRateChanged. It writes the old task's rows, switches
        /// _currentTask, and then either applies the chart's stored settings on the UI thread or,
        /// when none exist, reloads channels for the new task. It raises no guard of its own.
        /// </summary>
        private async void OnTaskAndSampleRateChanged(object sender, ConfigurationChangedEventArgs<TaskAndSampleRateConfig> e)
        {
            var oldTask = e.OldValue?.SelectedTask;
            var newTaskName = e.NewValue?.SelectedTask;

            if (string.Equals(oldTask, newTaskName, StringComparison.OrdinalIgnoreCase))
                return;

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"[{ParentChart?.Title}] Changement de tâche détecté: '{oldTask}' → '{newTaskName}'");

            try
            {
                // 1. Sauvegarder config de l'ancienne tâche
                if (!string.IsNullOrEmpty(oldTask))
                {
                    await SaveCurrentTaskConfigAsync(oldTask);
                }

                // 2. Mettre à jour tâche courante
                _currentTask = newTaskName;

                // 3. Charger config de la nouvelle tâche
                var chartId = GetParentChartId();
                var settings = await _chartSettingsCache.GetChartSettingsAsync(chartId);

                // Dispatcher.Invoke blocks this handler until LoadFromChartSettings has finished
                // on the UI thread.
                if (settings != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        LoadFromChartSettings(settings);
                    });
                }
                else
                {
                    await ReloadChannelsForNewTaskAsync(newTaskName);
                }

                OnPropertyChanged(nameof(LastChannelsRefreshInfo));
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur dans OnTaskAndSampleRateChanged");
            }
        }

        /// <summary>
        /// No task leaves an empty grid with zero rows. Otherwise it refreshes the choices,
        /// restores this task's saved rows or builds seven empty rows, then records the task as
        /// LastUsedTask and writes the settings back.
        /// </summary>
        private async Task LoadConfigForTaskAsync(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                ClearDataGridChannels();
                return;
            }

            IsRefreshingChannels = true;

            try
            {
                // 1. Récupérer les canaux depuis le cache partagé
                var channels = await _channelCacheService.GetChannelsForTaskAsync(taskName);

                // UpdateAvailableChannels sur le Dispatcher
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateAvailableChannels(channels);
                });

                // 2. Charger la config spécifique de CE chart pour CETTE tâche
                var chartId = GetParentChartId();
                var settings = await _chartSettingsCache.GetChartSettingsAsync(chartId);

                if (settings != null && settings.ChannelsByTask.TryGetValue(taskName, out var savedChannels)
                    && savedChannels.Any())
                {
                    // RestoreChannelsFromSettings sur le Dispatcher
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        RestoreChannelsFromSettings(savedChannels);
                    });

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Configuration restaurée pour '{taskName}' : {savedChannels.Count} canaux");
                }
                else
                {
                    // UpdateDataGridWithChannels sur le Dispatcher
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateDataGridWithChannels(channels.ToList());
                    });
                }

                // 3. Marquer comme dernière tâche utilisée
                if (settings != null)
                {
                    settings.LastUsedTask = taskName;
                    await _chartSettingsCache.SaveChartSettingsAsync(chartId, settings);
                }
            }
            finally
            {
                IsRefreshingChannels = false;
            }
        }

        /// <summary>
        /// Recharge les channels quand la tâche change
        /// </summary>
        private async Task ReloadChannelsForNewTaskAsync(string newTaskName)
        {
            // Skipped while settings are loading. It refreshes the choices for the new task and
            // replaces the grid with seven empty rows only when the chart was never loaded from
            // settings and no row holds a channel.
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"ReloadChannelsForNewTaskAsync APPELÉ pour task: {newTaskName}");

            if (string.IsNullOrEmpty(newTaskName))
            {
                return;
            }

            // VÉRIFICATION: Ne pas recharger si on est en train de charger des settings
            if (_isLoadingSettings)
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    "ReloadChannelsForNewTaskAsync ignoré - settings en cours de chargement");
                return;
            }

            // IMPORTANT: Mettre à jour _currentTask avant le chargement
            _currentTask = newTaskName;

            IsRefreshingChannels = true;

            try
            {
                // 1. CHARGER L'UI DIRECTEMENT DEPUIS NI-DAQ (rapide)
                var channels = await _channelCacheService.GetChannelsForTaskAsync(newTaskName);

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"{channels.Count} canaux récupérés depuis NI-DAQ");

                // S'exécuter sur le thread UI
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // 2. Mettre à jour la liste des canaux disponibles
                    UpdateAvailableChannels(channels);

                    // 3. Vérifier si on a des canaux configurés
                    var hasConfiguredChannels = DataGridItems.Any(item =>
                        !string.IsNullOrEmpty(item.ChannelName) && item.ChannelName != "None");

                    // 4. Créer DataGrid vide si :
                    // - _settingsLoaded = false (nouveau chart)
                    // - ET pas de canaux configurés
                    if (!_settingsLoaded && !hasConfiguredChannels)
                    {
                        DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                            "🔄 Création DataGrid vide (nouveau chart sans settings)");
                        CreateEmptyDataGrid();
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                            $"⚠️ DataGrid préservé - " +
                            $"settingsLoaded={_settingsLoaded}, hasConfigured={hasConfiguredChannels}");
                    }
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "ERREUR ReloadChannelsForNewTaskAsync");
            }
            finally
            {
                IsRefreshingChannels = false;
            }
        }


        /// <summary>
        /// Vide les canaux du DataGrid SANS déclencher de sauvegarde
        /// </summary>
        private void ClearDataGridChannels()
        {
            // Unlike CreateEmptyDataGrid, this leaves zero rows, with each old row detached from
            // the handler first.
            try
            {
                _suspendCollectionChanged = true;

                // Se désabonner de tous les items
                foreach (var item in DataGridItems)
                {
                    UnsubscribeFromItemPropertyChanged(item);
                }

                DataGridItems.Clear();

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"[{ParentChart?.Title}] DataGrid vidé");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    $"[{ParentChart?.Title}] Erreur vidage DataGrid");
            }
            finally
            {
                _suspendCollectionChanged = false;
            }
        }

        /// <summary>
        /// Sélectionne automatiquement les canaux virtuels pour TrendViewModel
        /// Ne coche pas FilterAllChannels, seulement les slots individuels
        /// </summary>
        private void AutoSelectVirtualChannels()
        {
            // ✅ FILTRE PRINCIPAL - IGNORER POUR LES AUTRES TYPES
            if (CurrentChartType != ChartType.Trend)
            {
                // Only Trend charts take part. Trigger names, then balance-angle names, that no
                // row holds yet are placed into the first free rows in order, stopping when none
                // remain. Example: rows "AI0", "Spd1" and five "None" with virtual "Spd1" and
                // "Ang1" put "Ang1" into row 2.
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🚫 AutoSelectVirtualChannels IGNORÉ - {CurrentChartType} != Trend");
                return;
            }

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🔴🔴🔴 AutoSelectVirtualChannels APPELÉ pour {ParentChart?.Title}");

            // The previous value returns in finally, which the early returns inside the try also
            // pass through.
            bool oldLoading = _isLoadingSettings;
            _isLoadingSettings = true;
            int channelsAdded = 0; // ✅ DÉCLARATION EN DEHORS DU try POUR Y ACCÉDER APRÈS

            try
            {
                // ✅ GARDE SUPPLÉMENTAIRE - Seulement pour Trend/TrendTable
                if (CurrentChartType != ChartType.Trend && CurrentChartType != ChartType.TrendTable)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   ❌ SKIP - ChartType n'est pas Trend/TrendTable");
                    return;
                }

                // Récupérer les canaux virtuels du cache
                var triggerChannels = _unifiedCache.GetActiveVirtualTriggerChannels();
                var balanceChannels = _unifiedCache.GetActiveVirtualBalanceAngleChannels();

                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 Trigger channels: {triggerChannels?.Count ?? 0}");
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 Balance channels: {balanceChannels?.Count ?? 0}");

                // ✅ CONSTRUIRE LA LISTE DES CANAUX VIRTUELS À AJOUTER
                var virtualChannelNamesToAdd = new List<string>();

                if (triggerChannels != null)
                {
                    foreach (var trigger in triggerChannels)
                    {
                        if (!string.IsNullOrEmpty(trigger.VirtualChannelName))
                        {
                            virtualChannelNamesToAdd.Add(trigger.VirtualChannelName);
                            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                $"      → Trigger: '{trigger.VirtualChannelName}'");
                        }
                    }
                }

                if (balanceChannels != null)
                {
                    foreach (var balance in balanceChannels)
                    {
                        if (!string.IsNullOrEmpty(balance.VirtualChannelName))
                        {
                            virtualChannelNamesToAdd.Add(balance.VirtualChannelName);
                            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                $"      → Balance: '{balance.VirtualChannelName}'");
                        }
                    }
                }

                if (virtualChannelNamesToAdd.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        "   ❌ AUCUN canal virtuel - RETURN");
                    return;
                }

                // ✅ FILTRER: Ne pas ajouter les canaux déjà sélectionnés
                var alreadySelected = DataGridItems
                    .Where(item => !string.IsNullOrEmpty(item.ChannelName) && item.ChannelName != "None")
                    .Select(item => item.ChannelName)
                    .ToHashSet();

                // Names already in a row are left out so no channel is assigned twice by this
                // pass.
                var actuallyNewChannels = virtualChannelNamesToAdd
                    .Where(name => !alreadySelected.Contains(name))
                    .ToList();

                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 Déjà sélectionnés: {alreadySelected.Count}");
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 À ajouter: {actuallyNewChannels.Count}");

                if (actuallyNewChannels.Count == 0)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        "   ✅ Tous les canaux virtuels sont déjà sélectionnés");
                    return; // Tout est OK, pas besoin de faire quoi que ce soit
                }

                // ✅ AJOUTER LES CANAUX VIRTUELS - SANS RENDRE FilterAllChannels ACTIF
                foreach (var virtualChannelName in actuallyNewChannels)
                {
                    // Trouver le premier slot vide
                    var emptySlot = DataGridItems.FirstOrDefault(item =>
                        string.IsNullOrEmpty(item.ChannelName) || item.ChannelName == "None");

                    if (emptySlot == null)
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ⚠️ Plus de slots vides pour '{virtualChannelName}'");
                        break; // Plus de slots libres
                    }

                    // ✅ AJOUTER À AVAILABLE CHANNELS si pas déjà présent
                    if (!AvailableChannels.Contains(virtualChannelName))
                    {
                        AvailableChannels.Add(virtualChannelName);
                    }

                    // ✅ ASSIGNER AU SLOT
                    int index = DataGridItems.IndexOf(emptySlot);
                    // The row is edited in place, so its ItemId and colour are kept.
                    emptySlot.ChannelName = virtualChannelName;
                    emptySlot.FunctionType = DefaultFunctionType;
                    emptySlot.OperationType = DefaultFunctionType; // Default OperationType

                    channelsAdded++;

                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   ✅ AUTO-SÉLECTIONNÉ [{index}]: '{virtualChannelName}' ({DefaultFunctionType})");
                }

                // ✅ DEBUG FINAL
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📊 ÉTAT FINAL DataGrid ({channelsAdded} ajoutés):");
                for (int i = 0; i < DataGridItems.Count; i++)
                {
                    var item = DataGridItems[i];
                    if (item.ChannelName != "None")
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"      [{i}] = '{item.ChannelName}' ({item.FunctionType})");
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   ❌ EXCEPTION: {ex.Message}");
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur AutoSelectVirtualChannels");
            }
            finally
            {
                _isLoadingSettings = oldLoading;
            }

            // ✅ SAUVEGARDE SI NÉCESSAIRE (EN DEHORS DU finally)
            if (channelsAdded > 0)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   💾 Sauvegarde de {channelsAdded} canaux...");
                // Runs after the guard is restored so the save is not blocked by this method's own
                // flag. It is still blocked when the caller had the flag raised, as
                // LoadFromChartSettings does; that method saves afterwards.
                SaveToCache();
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   ✅ Sauvegarde terminée");
            }

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                "🔴🔴🔴 AutoSelectVirtualChannels TERMINÉ");
        }
        /// <summary>
        /// Sauvegarde la configuration pour une tâche spécifique
        /// </summary>
        private async Task SaveCurrentTaskConfigAsync(string taskName)
        {
            // Reads the stored settings, or a new object, and replaces this task's list with rows
            // holding a real channel, then writes to the chart settings cache only. Colours become
            // "#AARRGGBB", e.g. opaque red gives "#FFFF0000". Trend rows save an empty integration
            // type.
            if (string.IsNullOrEmpty(taskName)) return;

            var chartId = GetParentChartId();

            // Charger la config existante
            var settings = await _chartSettingsCache.GetChartSettingsAsync(chartId)
                          ?? new ChartSettings();

            // Créer la liste des sélections
            var channelsToSave = DataGridItems
                .Where(i => !string.IsNullOrEmpty(i.ChannelName) && i.ChannelName != "None")
                .Select(i => new ChannelConfig
                {
                    ChannelName = i.ChannelName,
                    Color = $"#{i.Color.A:X2}{i.Color.R:X2}{i.Color.G:X2}{i.Color.B:X2}",
                    IsFilterSelected = i.IsFilterSelected,
                    YAxis = i.YAxis,
                    FunctionType = i.FunctionType,
                    IntegrationType = CurrentChartType != ChartType.Trend
                        ? (i.OperationType ?? "")
                        : "",
                    ChannelId = i.ItemId
                })
                .ToList();

            // Only this task's entry is replaced; lists stored for other tasks stay as they were.
            settings.ChannelsByTask[taskName] = channelsToSave;
            settings.LastUsedTask = taskName;

            await _chartSettingsCache.SaveChartSettingsAsync(chartId, settings);
        }

        /// <summary>
        /// Charge la configuration d'un chart
        /// Charge TOUTES les valeurs du filtre y compris IsFilterActive
        /// </summary>
        public void LoadConfiguration(AppSettings config)
        {
            // AppSettings values are applied first through the setters. The cache load then starts
            // without being awaited, and its values, applied after its own await, override the
            // AppSettings ones wherever the cache holds a filter.
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "═══════════════════════════════════════════════════════");
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "LoadConfiguration - DÉBUT pour " + ParentChart?.Title);
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "Paramètre config reçu: " + (config == null ? "NULL" : "NON NULL"));

                // ✅ ÉTAPE 1: Charger depuis AppSettings si disponible
                if (config != null)
                {
                    LoadFromAppSettings(config);
                }

                // ✅ ÉTAPE 2: Charger depuis le cache aussi
                var chartId = GetParentChartId();
                if (!string.IsNullOrEmpty(chartId))
                {
                    // The returned task is not awaited, so LoadConfiguration returns before the
                    // cached values arrive.
                    LoadFromCacheAsync(chartId);
                }

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "LoadConfiguration - FIN pour " + ParentChart?.Title);
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "═══════════════════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur LoadConfiguration");
            }
        }
        /// <summary>
        /// Charge les configurations depuis AppSettings
        /// </summary>
        private void LoadFromAppSettings(AppSettings config)
        {
            // Goes through the setters, so each value notifies the UI and schedules a save unless
            // a guard is raised. Zero frequencies become "0", and a non-positive order becomes 4.
            // Setting IsFilterActive first may fill defaults that the following lines then
            // overwrite with the stored name and type.
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "LoadFromAppSettings - config.ShaftVibration = " +
                    (config.ShaftVibration == null ? "NULL" : "NON NULL"));

                if (config.ShaftVibration == null)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"AppSettings.ShaftVibration est null");
                    return;
                }

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Valeurs dans AppSettings: " +
                    $"FilterEnabled={config.ShaftVibration.FilterEnabled}, " +
                    $"Frequency={config.ShaftVibration.Frequency}, " +
                    $"FilterOrder={config.ShaftVibration.FilterOrder}");

                // 🔴 CRITIQUE: Utiliser directement les valeurs sauvegardées sans modification
                IsFilterActive = config.ShaftVibration.FilterEnabled;
                FilterName = config.ShaftVibration.FilterName ?? string.Empty;
                FilterType = config.ShaftVibration.FilterType ?? string.Empty;
                Frequency = config.ShaftVibration.Frequency.ToString("F0");
                FilterOrder = config.ShaftVibration.FilterOrder > 0 ? config.ShaftVibration.FilterOrder : 4;
                LowerFrequency = config.ShaftVibration.LowerFrequency.ToString("F0");
                UpperFrequency = config.ShaftVibration.UpperFrequency.ToString("F0");

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"✅ Chargé depuis AppSettings: Frequency='{Frequency}', FilterOrder={FilterOrder}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur LoadFromAppSettings");
            }
        }

        /// <summary>
        /// Charge les données depuis le cache pour cette instance
        /// </summary>
        private async Task LoadFromCacheAsync(string chartId)
        {
            // Fetches the chart's settings without returning to the UI context, then applies the
            // filter on the UI thread through the aliases and setters. Non-positive cutoff or
            // order values keep the current ones, while the band edges are taken as stored. Saved
            // rows are copied in afterwards.
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Tentative chargement cache pour ChartId={chartId}");

                var cachedSettings = await _chartSettingsCache.GetChartSettingsAsync(chartId).ConfigureAwait(false);

                if (cachedSettings != null)
                {
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        if (cachedSettings.Filter != null)
                        {
                            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                $"Chargement depuis cache: " +
                                $"Frequency={cachedSettings.Filter.Frequency}, " +
                                $"Order={cachedSettings.Filter.Order}");

                            IsFilterActive = cachedSettings.Filter.IsActive;
                            SelectedFilterName = cachedSettings.Filter.FilterName;
                            SelectedFilterType = cachedSettings.Filter.FilterType;
                            LowerFrequency = cachedSettings.Filter.LowerFrequency.ToString("F0");
                            UpperFrequency = cachedSettings.Filter.UpperFrequency.ToString("F0");
                            // Seulement mettre à jour si la valeur est valide
                            Frequency = cachedSettings.Filter.Frequency > 0 ?
                                cachedSettings.Filter.Frequency.ToString("F0") : Frequency;
                            FilterOrder = cachedSettings.Filter.Order > 0 ?
                                cachedSettings.Filter.Order : FilterOrder;

                            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                $"Valeurs après chargement cache: " +
                                $"Frequency='{Frequency}', FilterOrder={FilterOrder}");
                        }
                    });
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"Aucun settings en cache pour ChartId={chartId}");
                }

                await LoadSavedChannelsIntoDataGridAsync();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur silencieuse LoadFromCacheAsync");
            }
        }

        /// <summary>
        /// Copies saved rows into the existing rows by position without rebuilding the grid. Rows
        /// beyond the saved count are untouched, and saved entries named "None", "Aucun" or empty
        /// leave their row as it was. Example: three saved entries over seven rows update rows 0 to
        /// 2. An empty grid receives nothing.
        /// </summary>
        private async Task LoadSavedChannelsIntoDataGridAsync()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"🔍 LoadSavedChannelsIntoDataGridAsync - DÉBUT");

            try
            {
                var chartId = ParentChart?.ChartId;
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 ChartId = '{chartId}'");

                if (string.IsNullOrEmpty(chartId))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"❌ Pas de ChartId disponible");
                    return;
                }

                var cachedSettings = await _chartSettingsCache.GetChartSettingsAsync(chartId);
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 cachedSettings = {(cachedSettings == null ? "NULL" : "EXISTS")}");

                if (cachedSettings == null)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"❌ Pas de settings en cache");
                    return;
                }

                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 ChannelsByTask = {(cachedSettings.ChannelsByTask == null ? "NULL" : $"{cachedSettings.ChannelsByTask.Count} tasks")}");

                if (cachedSettings.ChannelsByTask != null)
                {
                    foreach (var kvp in cachedSettings.ChannelsByTask)
                    {
                        DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                            $"🔍 Task '{kvp.Key}' → {kvp.Value?.Count ?? 0} canaux");
                    }
                }

                string taskName = _currentTask;
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 _currentTask = '{taskName}'");

                if (string.IsNullOrEmpty(taskName))
                {
                    taskName = _unifiedCache?.GetCurrentTaskName();
                    DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                        $"🔍 taskName from unifiedCache = '{taskName}'");
                }

                if (string.IsNullOrEmpty(taskName))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"❌ Pas de taskName disponible");
                    return;
                }

                if (!cachedSettings.ChannelsByTask.TryGetValue(taskName, out var savedChannels))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"❌ Pas de canaux pour la tâche '{taskName}'");
                    return;
                }

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"✅ {savedChannels.Count} canaux trouvés pour '{taskName}'");

                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 DataGridItems.Count = {DataGridItems.Count}");
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 AvailableChannels.Count = {AvailableChannels.Count}");

                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 AvailableChannels AVANT: [{string.Join(", ", AvailableChannels)}]");

                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    // The loop bound uses both counts, so a longer saved list cannot write past
                    // the last row.
                    for (int i = 0; i < savedChannels.Count && i < DataGridItems.Count; i++)
                    {
                        var savedChannel = savedChannels[i];
                        var currentItem = DataGridItems[i];

                        DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                            $"🔍 Slot {i}: saved='{savedChannel.ChannelName}', " +
                            $"inAvailable={AvailableChannels.Contains(savedChannel.ChannelName)}, " +
                            $"current='{currentItem.ChannelName}'");

                        if (!string.IsNullOrEmpty(savedChannel.ChannelName) &&
                           savedChannel.ChannelName != "None" &&
                           savedChannel.ChannelName != "Aucun")
                        {
                            if (!AvailableChannels.Contains(savedChannel.ChannelName))
                            {
                                AvailableChannels.Add(savedChannel.ChannelName);
                                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                    $"✅ Canal '{savedChannel.ChannelName}' AJOUTÉ à AvailableChannels (manquant)");
                            }

                            currentItem.ChannelName = savedChannel.ChannelName;
                            currentItem.IsFilterSelected = savedChannel.IsFilterSelected;
                            currentItem.YAxis = savedChannel.YAxis ?? "y1";
                            currentItem.FunctionType = savedChannel.FunctionType ?? "Mean";

                            if (!string.IsNullOrEmpty(savedChannel.Color))
                            {
                                try
                                {
                                    currentItem.Color = (Color)ColorConverter.ConvertFromString(savedChannel.Color);
                                }
                                catch { }
                            }

                            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                                $"✅ Slot {i} restauré → '{savedChannel.ChannelName}'");
                        }
                    }

                    foreach (var item in DataGridItems)
                    {
                        item.NotifyPropertyChanged(nameof(ChannelConfigItem.ChannelName));
                    }
                });

                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"🔍 AvailableChannels APRÈS: [{string.Join(", ", AvailableChannels)}]");
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"🔍 LoadSavedChannelsIntoDataGridAsync - FIN");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur LoadSavedChannelsIntoDataGridAsync");
            }
        }

        /// <summary>
        /// Charge les canaux pour la tâche actuelle
        /// N'écrase PAS les canaux virtuels existants !
        /// </summary>
        private async Task LoadChannelsForCurrentTaskAsync()
        {
            // Uses the cached channels when there are any, otherwise fetches them. The grid is
            // rebuilt only when it has no rows or every row is "None"; otherwise just the choices
            // change, so channels already placed, virtual ones included, survive. On failure the
            // choices are emptied.
            var taskName = _unifiedCache?.GetCurrentTaskName();

            if (string.IsNullOrEmpty(taskName))
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    $"LoadChannelsForCurrentTaskAsync: Aucune tâche disponible");
                return;
            }

            _currentTask = taskName;

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"LoadChannelsForCurrentTaskAsync: Chargement pour '{_currentTask}'");

            try
            {
                IsRefreshingChannels = true;

                // 1. Récupérer les canaux depuis le cache ou NI-DAQ
                var cachedChannels = _channelCacheService.GetCachedChannels(_currentTask);

                IReadOnlyList<string> channels;

                if (cachedChannels.Count > 0)
                {
                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Canaux trouvés en cache: {cachedChannels.Count} pour '{_currentTask}'");
                    channels = cachedChannels;
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"Cache vide - chargement depuis NI-DAQ pour '{_currentTask}'");

                    channels = await _channelCacheService.GetChannelsForTaskAsync(_currentTask);

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Canaux chargés depuis NI-DAQ: {channels.Count} pour '{_currentTask}'");
                }

                // ✅ CRITIQUE : NE JAMAIS ÉCRASER LE DATAGRID SI DÉJÀ RENSEIGNÉ
                // Cela préserve les canaux virtuels créés dynamiquement
                if (DataGridItems.Count == 0 || DataGridItems.All(x => x.ChannelName == "None"))
                {
                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Mise à jour du DataGrid avec {channels.Count} canaux");
                    UpdateAvailableChannels(channels);
                    UpdateDataGridWithChannels(channels);
                }
                else
                {
                    // Juste mettre à jour la liste des canaux disponibles
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"DataGrid déjà rempli ({DataGridItems.Count} items) - mise à jour AvailableChannels seulement");
                    UpdateAvailableChannels(channels);
                }

                OnPropertyChanged(nameof(LastChannelsRefreshInfo));

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"LoadChannelsForCurrentTaskAsync TERMINÉ - DataGrid: {DataGridItems.Count} items");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur LoadChannelsForCurrentTaskAsync");

                // En cas d'erreur, initialiser avec liste vide
                AvailableChannels.Clear();
            }
            finally
            {
                IsRefreshingChannels = false;
            }
        }

        /// <summary>
        /// Starts a save right away, bypassing the debounce, and does not wait for it.
        /// </summary>
        public virtual void SaveToCache()
        {
            _ = SaveToCacheInternalAsync();
        }
        /// <summary>
        /// Sauvegarde DataGridItems et le filtre dans les caches
        /// </summary>
        private async Task SaveToCacheInternalAsync()
        {
            // Returns at once while any loading guard is raised, and needs a parent with a
            // ChartId. It merges into the unified cache's entry: this task's list, the filter, the
            // "Filter All" mode and the colour are replaced, and other tasks' lists are kept.
            // Example: stored lists for "A" and "B" with current task "B" replace only "B".
            if (_isLoadingSettings || _isInitializing || _isChangingTask)
                return;

            _isSaving = true;

            try
            {
                if (ParentChart == null || string.IsNullOrEmpty(ParentChart.ChartId))
                    return;

                // ✅ Récupérer settings existants
                var currentSettings = _unifiedCache.GetChartSettings(ParentChart.ChartId)
                                      ?? new ChartSettings();

                // ✅ Créer settings locaux avec les canaux actuels
                var localSettings = CreateLocalSettings();
                // The key is the unified cache's current task, as stamped by CreateLocalSettings.
                var currentTask = localSettings.LastUsedTask;

                // ✅ MERGER au lieu d'écraser
                if (currentSettings.ChannelsByTask == null)
                {
                    currentSettings.ChannelsByTask = new Dictionary<string, List<ChannelConfig>>();
                }

                // ✅ Mettre à jour SEULEMENT la tâche courante
                currentSettings.ChannelsByTask[currentTask] =
                    localSettings.ChannelsByTask.ContainsKey(currentTask)
                        ? localSettings.ChannelsByTask[currentTask]
                        : new List<ChannelConfig>();

                // ✅ Préserver les autres propriétés
                currentSettings.LastUsedTask = currentTask;
                currentSettings.Filter = localSettings.Filter;
                currentSettings.FilterAllChannels = localSettings.FilterAllChannels;
                currentSettings.AllChannelsFilterColor = localSettings.AllChannelsFilterColor;

                // The base CreateLocalSettings does not assign TypeSpecificSettings. An override
                // that fills them replaces the stored ones, while an empty set keeps what was
                // stored.
                if (localSettings.TypeSpecificSettings != null &&
                    localSettings.TypeSpecificSettings.Count > 0)
                {
                    currentSettings.TypeSpecificSettings = localSettings.TypeSpecificSettings;
                }

                // ✅ Sauvegarder dans UnifiedCache
                _unifiedCache.UpdateChartSettings(ParentChart.ChartId, currentSettings);

                // ✅ Sauvegarder dans ChartSettingsCache en arrière-plan
                await _chartSettingsCache.SaveChartSettingsAsync(
                    ParentChart.ChartId,
                    currentSettings).ConfigureAwait(false);

                HasUnsavedChanges = false;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur SaveToCacheInternalAsync");
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Met à jour les canaux disponibles dans la ComboBox
        /// PRÉSERVE LES CANAUX DÉJÀ SÉLECTIONNÉS
        /// </summary>
        private void UpdateAvailableChannels(IReadOnlyList<string> channels)
        {
            // Rebuilds the choices in a fixed order: "None", hardware channels, active trigger
            // names, active balance-angle names, then any channel a row holds that is still
            // missing. Duplicates are skipped. Example: hardware "AI0" and "AI1", trigger "Spd1",
            // and a row holding "Vib9" give None, AI0, AI1, Spd1, Vib9. Subclasses are notified
            // even after an exception.
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🔵🔵🔵 UpdateAvailableChannels APPELÉ pour {ParentChart?.Title}");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   CurrentChartType = {CurrentChartType}");
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   Channels reçus: {channels?.Count ?? 0}");

            try
            {
                // ✅ ÉTAPE 1 : Sauvegarder les canaux DÉJÀ SÉLECTIONNÉS
                var selectedChannels = DataGridItems
                    ?.Where(item => !string.IsNullOrEmpty(item.ChannelName) && item.ChannelName != "None")
                    .Select(item => item.ChannelName)
                    .Distinct()
                    .ToList() ?? new List<string>();

                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   🔒 Canaux à préserver: {selectedChannels.Count}");
                foreach (var selected in selectedChannels)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"      → '{selected}'");
                }

                // ✅ ÉTAPE 2 : Vider AvailableChannels SEULEMENT
                AvailableChannels.Clear();

                // ✅ ÉTAPE 3 : Ajouter "None" en PREMIER
                AvailableChannels.Add("None");

                // ✅ ÉTAPE 4 : Ajouter les canaux HARDWARE depuis NI-DAQ
                int hardwareChannelsAdded = 0;
                // For Trend charts, names the helper classes as virtual are skipped here; active
                // ones come back from the virtual caches below.
                if (channels != null && channels.Count > 0)
                {
                    foreach (var channel in channels)
                    {
                        // Exclure les canaux virtuels du hardware pour TrendVM
                        if (CurrentChartType == ChartType.Trend && VirtualChannelHelper.IsVirtualChannel(channel))
                            continue;

                        if (!AvailableChannels.Contains(channel))
                        {
                            AvailableChannels.Add(channel);
                            hardwareChannelsAdded++;
                        }
                    }
                }

                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 Hardware channels ajoutés: {hardwareChannelsAdded}");

                // ✅ ÉTAPE 5 : Pour Trend/TrendTable, ajouter les canaux virtuels depuis le cache
                if (CurrentChartType == ChartType.Trend ||
                    CurrentChartType == ChartType.TrendTable)
                {
                    int virtualChannelsAdded = 0;
                    try
                    {
                        // Charger depuis cache
                        var triggerChannels = _unifiedCache.GetActiveVirtualTriggerChannels();
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   📋 Trigger channels depuis cache: {triggerChannels?.Count ?? 0}");

                        if (triggerChannels != null)
                        {
                            foreach (var triggerChannel in triggerChannels)
                            {
                                if (!string.IsNullOrEmpty(triggerChannel.VirtualChannelName) &&
                                    !AvailableChannels.Contains(triggerChannel.VirtualChannelName))
                                {
                                    AvailableChannels.Add(triggerChannel.VirtualChannelName);
                                    virtualChannelsAdded++;

                                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                        $"      ✅ Trigger ajouté: '{triggerChannel.VirtualChannelName}'");
                                }
                            }
                        }

                        var balanceChannels = _unifiedCache.GetActiveVirtualBalanceAngleChannels();
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   📋 Balance channels depuis cache: {balanceChannels?.Count ?? 0}");

                        if (balanceChannels != null)
                        {
                            foreach (var balanceChannel in balanceChannels)
                            {
                                if (!string.IsNullOrEmpty(balanceChannel.VirtualChannelName) &&
                                    !AvailableChannels.Contains(balanceChannel.VirtualChannelName))
                                {
                                    AvailableChannels.Add(balanceChannel.VirtualChannelName);
                                    virtualChannelsAdded++;

                                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                                        $"      ✅ Balance ajouté: '{balanceChannel.VirtualChannelName}'");
                                }
                            }
                        }

                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   📋 Virtual channels ajoutés: {virtualChannelsAdded}");
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ❌ Erreur chargement virtuels: {ex.Message}");
                    }
                }

                // ✅ ÉTAPE 6 : RÉINJECTER LES CANAUX DÉJÀ SÉLECTIONNÉS
                // (au cas où ils auraient disparu)
                int preservedCount = 0;
                // Re-adding names held by rows keeps their combo boxes from losing the selected
                // value when the hardware list drops them.
                foreach (var selectedChannel in selectedChannels)
                {
                    if (!AvailableChannels.Contains(selectedChannel))
                    {
                        AvailableChannels.Add(selectedChannel);
                        preservedCount++;

                        DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                            $"   ⚠️ PRÉSERVÉ: '{selectedChannel}' (manquait)");
                    }
                }

                if (preservedCount > 0)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"   ⚠️ {preservedCount} canal(aux) préservé(s)");
                }

                // ✅ DEBUG FINAL
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 TOTAL AvailableChannels: {AvailableChannels.Count}");
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   📋 Liste complète:");
                foreach (var channel in AvailableChannels)
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"      → '{channel}'");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"   ❌ EXCEPTION: {ex.Message}");
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur UpdateAvailableChannels");
            }

            // Notifier les classes dérivées
            OnAvailableChannelsUpdated();

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                "🔵🔵🔵 UpdateAvailableChannels TERMINÉ");
        }
        // Méthode virtuelle pour notifier les classes dérivées
        protected virtual void OnAvailableChannelsUpdated()
        {
            // Implémenté dans les classes dérivées si besoin
        }
        /// <summary>
        /// Réinitialise le DataGrid avec des slots vides
        /// </summary>
        private void UpdateDataGridWithChannels(IReadOnlyList<string> channels)
        {
            // The channel list is not used; the grid is reset to seven empty rows.
            CreateEmptyDataGrid();
        }
        /// <summary>
        /// Charge les paramètres de filtre depuis les paramètres globaux
        /// </summary>
        private void LoadFilterSettings(AppSettings config)
        {
            // An inactive stored filter blanks the name, type and band edges. An active one loads
            // the name, type and band edges, with non-positive edges becoming empty, and syncs the
            // numeric mirrors. The cutoff and order are not read here.
            if (config?.ShaftVibration == null) return;

            try
            {
                // Charger l'état du filtre
                IsFilterActive = config.ShaftVibration.FilterEnabled;

                if (IsFilterActive)
                {
                    SelectedFilterName = config.ShaftVibration.FilterName;
                    SelectedFilterType = config.ShaftVibration.FilterType;

                    LowerFrequency = config.ShaftVibration.LowerFrequency > 0 ?
                        config.ShaftVibration.LowerFrequency.ToString() : string.Empty;
                    UpperFrequency = config.ShaftVibration.UpperFrequency > 0 ?
                        config.ShaftVibration.UpperFrequency.ToString() : string.Empty;

                    // Synchroniser les propriétés numeriques
                    SyncFrequencyProperties();
                }
                else
                {
                    ClearFilterFields();
                }

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Filtre chargé: Active={IsFilterActive}, Name={SelectedFilterName} pour {ParentChart?.Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur chargement paramètres filtre");
            }
        }

        /// <summary>
        /// Writes the shared shaft-vibration config. With an active filter, a name or type missing
        /// from the constant lists is replaced by the first entry, in the UI too, and unreadable
        /// frequencies are stored as 100, 1000 and 700. An inactive filter clears those fields. The
        /// chart save then starts without being awaited.
        /// </summary>
        public virtual void SaveConfiguration()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Début sauvegarde configuration pour: {ParentChart?.Title} (Filtre: {IsFilterActive})");

                // 🔴 1. FORCER FilterEnabled selon l'état visible du bouton
                var shaftVibration = _unifiedCache.GetShaftVibrationConfig();
                
                if (shaftVibration == null)
                {
                    shaftVibration = new ShaftVibrationConfig();
                }

                // 🔴 2. MÊME LOGIQUE QUE SaveFilterToShaftVibration()
                shaftVibration.FilterEnabled = IsFilterActive;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"État filtre sauvegardé: {IsFilterActive}");

                // 🔴 3. SI FILTRE ACTIF : Sauvegarder les paramètres détaillés
                if (IsFilterActive)
                {
                    // Replacing through the alias changes the visible selection as well as the
                    // value written.
                    if (!ApplicationConstants.FilterConstants.Names.AllNames.Contains(SelectedFilterName))
                    {
                        SelectedFilterName = ApplicationConstants.FilterConstants.Names.AllNames.First();
                    }

                    if (!ApplicationConstants.FilterConstants.Types.AllTypes.Contains(SelectedFilterType))
                    {
                        SelectedFilterType = ApplicationConstants.FilterConstants.Types.AllTypes.First();
                    }

                    // Nom du filtre
                    shaftVibration.FilterName = SelectedFilterName;
                    shaftVibration.FilterType = SelectedFilterType;

                    if (double.TryParse(LowerFrequency, out double lowerFreq))
                        shaftVibration.LowerFrequency = lowerFreq;
                    else
                        shaftVibration.LowerFrequency = 100.0;

                    if (double.TryParse(UpperFrequency, out double upperFreq))
                        shaftVibration.UpperFrequency = upperFreq;
                    else
                        shaftVibration.UpperFrequency = 1000.0;

                    if (double.TryParse(Frequency, out double mainFreq))
                        shaftVibration.Frequency = mainFreq;
                    else
                        shaftVibration.Frequency = 700.0;

                    shaftVibration.FilterOrder = FilterOrder;
                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Paramètres filtre sauvegardés: {SelectedFilterName} ({SelectedFilterType})");
                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"Fréquences: {shaftVibration.LowerFrequency} - {shaftVibration.UpperFrequency} Hz, " +
                        $"Frequency: {shaftVibration.Frequency} Hz, Order: {shaftVibration.FilterOrder}");
                }
                else
                {
                    shaftVibration.FilterName = null;
                    shaftVibration.FilterType = null;
                    shaftVibration.LowerFrequency = 0;
                    shaftVibration.UpperFrequency = 0;
                    shaftVibration.Frequency = 0;
                    shaftVibration.FilterOrder = 4;

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        "Filtre désactivé - champs vidés dans sauvegarde");
                }

                // 🔴 4. MARQUER COMME MODIFIÉ ET SAUVEGARDER
                _unifiedCache.UpdateShaftVibrationConfig(shaftVibration);
                _unifiedCache.MarkAsDirty();
                
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"ShaftVibration sauvegardé dans UnifiedCache");

                // 🔴 5. SAUVEGARDER LES SETTINGS DU CHART
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "Sauvegarde des settings du chart dans le cache...");
                // The returned task is not awaited, so HasUnsavedChanges is cleared before the
                // write finishes.
                SaveToCacheAsync();

                HasUnsavedChanges = false;

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Configuration COMPLÈTEMENT sauvegardée pour: {ParentChart?.Title} (Filtre: {IsFilterActive})");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur sauvegarde configuration");
            }
        }
        /// <summary>
        /// Sauvegarde les paramètres dans un objet AppSettings existant
        /// SURCHARGE pour compatibilité avec le code existant qui passe un paramètre
        /// </summary>
        public void SaveConfiguration(AppSettings config)
        {
            // Writes only into the caller's object; no cache is touched.
            SaveConfigurationToAppSettings(config);
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "✅ Configuration sauvegardée dans AppSettings (sauvegarde projet à faire séparément)");
        }

        /// <summary>
        /// Copies every filter value regardless of the active flag. Empty or unreadable frequencies
        /// are stored as 0, unlike SaveConfiguration's 700, 100 and 1000. A missing ShaftVibration
        /// section is created first.
        /// </summary>
        private void SaveConfigurationToAppSettings(AppSettings config)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "═══════════════════════════════════════════════════════");
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "SaveConfigurationToAppSettings - DÉBUT");
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Valeurs actuelles: Frequency='{Frequency}' → {ParseFrequency(Frequency, 0)}, " +
                    $"FilterOrder={FilterOrder}");

                if (config.ShaftVibration == null)
                {
                    config.ShaftVibration = new ShaftVibrationConfig();
                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        "ShaftVibration créé car null");
                }

                // ✅ Sauvegarder TOUTES les valeurs
                config.ShaftVibration.FilterEnabled = IsFilterActive;
                config.ShaftVibration.Frequency = ParseFrequency(Frequency, 0);
                config.ShaftVibration.FilterOrder = FilterOrder;
                config.ShaftVibration.FilterName = FilterName ?? string.Empty;
                config.ShaftVibration.FilterType = FilterType ?? string.Empty;
                config.ShaftVibration.LowerFrequency = ParseFrequency(LowerFrequency, 0);
                config.ShaftVibration.UpperFrequency = ParseFrequency(UpperFrequency, 0);

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"✅ AppSettings sauvegardé - Frequency: {config.ShaftVibration.Frequency}, " +
                    $"FilterOrder: {config.ShaftVibration.FilterOrder}");
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "SaveConfigurationToAppSettings - FIN");
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "═══════════════════════════════════════════════════════");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur sauvegarde configuration dans AppSettings");
            }
        }



        /// <summary>
        /// Initialise les valeurs par défaut
        /// </summary>
        private void InitializeDefaultValues()
        {
            // Blanks the name, type and band edges through ClearFilterFields.
            ClearFilterFields();
        }

        /// <summary>
        /// Goes through the aliases and setters, so each change notifies and schedules a save. A
        /// null type lands in UpdateFrequencyFieldsEnabled's default branch. The cutoff and order
        /// are left unchanged.
        /// </summary>
        protected void ClearFilterFields()
        {
            SelectedFilterName = null;
            SelectedFilterType = null;
            LowerFrequency = string.Empty;
            UpperFrequency = string.Empty;
        }



        #region Filter All Channels Methods

        /// <summary>
        /// Met à jour l'état des checkboxes de filtre selon "Filter All Channels"
        /// Gère 3 cas :
        /// 1. FilterAllChannels + ShouldAutoCheckFilter=true → comportement standard
        /// 2. FilterAllChannels + ShouldAutoCheckFilter=false → Trend spécial
        /// 3. !FilterAllChannels → normal
        /// </summary>
        protected void UpdateFilterCheckboxesState() // ← CHANGÉ: protected
        {
            // "Filter All" with auto-check enables tick boxes and rows. "Filter All" without it
            // disables both but keeps ticks. Manual mode enables tick boxes only when the filter
            // is active, and rows are disabled only when a subclass ties them to the filter.
            // Example: manual mode with the filter off unticks every row.
            try
            {
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"UpdateFilterCheckboxesState - IsFilterActive: {IsFilterActive}, " +
                    $"FilterAllChannels: {FilterAllChannels}, " +
                    $"ShouldDisableWhenInactive: {ShouldDisableDataGridWhenFilterInactive}, " +
                    $"ShouldAutoCheck: {ShouldAutoCheckFilterWhenFilterAll}");

                bool checkboxEnabled;
                bool dataGridItemsDisabled;

                // === LOGIQUE SELON LES 3 CAS ===

                if (FilterAllChannels)
                {
                    // CAS 1 & 2: FilterAllChannels est ACTIF
                    if (ShouldAutoCheckFilterWhenFilterAll)
                    {
                        // CAS 1: Comportement standard (FFT, Order)
                        checkboxEnabled = true;
                        dataGridItemsDisabled = false;
                    }
                    else
                    {
                        // CAS 2: Comportement Trend (quand AutoCheck = false)
                        checkboxEnabled = false;
                        dataGridItemsDisabled = true;
                    }
                }
                else
                {
                    // CAS 3: FilterAllChannels = false
                    // Utiliser la logique standard IsFilterActive
                    checkboxEnabled = IsFilterActive;

                    // The base value is false, so in manual mode rows stay enabled for choosing
                    // channels even with the filter off.
                    if (ShouldDisableDataGridWhenFilterInactive)
                    {
                        dataGridItemsDisabled = !IsFilterActive;
                    }
                    else
                    {
                        dataGridItemsDisabled = false;
                    }
                }

                // === APPLIQUER L'ÉTAT ===

                // DataGrid principal (WPF)
                DataGridEnabled = !dataGridItemsDisabled;

                // Applique à TOUS les items du DataGrid
                foreach (var item in DataGridItems)
                {
                    item.IsFilterCheckboxEnabled = checkboxEnabled;
                    item.IsItemEnabled = !dataGridItemsDisabled;

                    // Ne PAS décocher quand FilterAllChannels=true
                    if (!checkboxEnabled && !FilterAllChannels)
                    {
                        // Ticks are cleared only in manual mode with the filter off; in "Filter
                        // All" mode they are kept.
                        item.IsFilterSelected = false;
                    }
                }

                UpdateSelectAllCheckboxState();
                OnPropertyChanged(nameof(DataGridEnabled));

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"État final - FilterCheckboxEnabled: {checkboxEnabled}, " +
                    $"DataGridEnabled: {DataGridEnabled}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur mise à jour checkbox");
            }
        }
        /// <summary>
        /// The master checkbox is true only when every enabled row is ticked. Example: four enabled
        /// rows with four ticked give true, and with three ticked give false. "Filter All", an
        /// inactive filter, an empty grid or no enabled rows give false.
        /// </summary>
        private void UpdateSelectAllCheckboxState()
        {
            if (FilterAllChannels || !IsFilterActive || DataGridItems.Count == 0)
            {
                IsAllFilterSelected = false;
                return;
            }

            // Compter seulement les items activés
            var enabledItems = DataGridItems.Where(i => i.IsFilterEnabled).ToList();

            if (!enabledItems.Any())
            {
                IsAllFilterSelected = false;
                return;
            }

            int selectedCount = enabledItems.Count(i => i.IsFilterSelected);
            IsAllFilterSelected = (selectedCount == enabledItems.Count);
        }
        #endregion

        #region Settings Changed Notification

        /// <summary>
        /// Debounce entry point. Each call pushes the save 400 ms further; a call made while any
        /// guard is raised does not mark changes or schedule anything, and one made while the
        /// settings dialog is open marks changes only.
        /// </summary>
        protected virtual void OnSettingsChanged()
        {
            if (_isLoadingSettings || _isSaving || _isInitializing || _isChangingTask || _isResettingFilter || _isAutoSelecting)
            {
                return;
            }

            // The mark is set before the dialog check so an open dialog can still show unsaved
            // changes.
            HasUnsavedChanges = true;

            // While the settings dialog is open, its OK button saves and Cancel keeps the stored
            // settings as they were.
            if (_isSettingsOpen)
                return;

            lock (_settingsChangedLock)
            {
                // Change with a 400 ms due time and no period restarts a one-shot countdown.
                // Example: edits at 0, 150 and 300 ms produce a single save near 700 ms.
                _onSettingsChangedTimer?.Change(400, Timeout.Infinite);
            }
        }

        /// <summary>
        /// Copies every filter value to the shared shaft-vibration config regardless of the active
        /// flag. Unreadable frequencies become 700, 100 and 1000, and the unified cache is marked
        /// dirty. Errors are logged only.
        /// </summary>
        private void SaveFilterToShaftVibration()
        {
            try
            {
                var shaftVibration = _unifiedCache.GetShaftVibrationConfig();
                if (shaftVibration == null)
                {
                    shaftVibration = new ShaftVibrationConfig();
                }

                shaftVibration.FilterEnabled = IsFilterActive;
                shaftVibration.FilterName = FilterName ?? string.Empty;
                shaftVibration.FilterType = FilterType ?? string.Empty;
                shaftVibration.Frequency = ParseFrequency(Frequency, 700.0);
                shaftVibration.FilterOrder = FilterOrder;
                shaftVibration.LowerFrequency = ParseFrequency(LowerFrequency, 100.0);
                shaftVibration.UpperFrequency = ParseFrequency(UpperFrequency, 1000.0);

                _unifiedCache.UpdateShaftVibrationConfig(shaftVibration);
                _unifiedCache.MarkAsDirty();

                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"✅ Filtre synchronisé vers ShaftVibration: Enabled={IsFilterActive}, " +
                    $"Name={FilterName}, Type={FilterType}, Freq={Frequency}, Order={FilterOrder}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur SaveFilterToShaftVibration");
            }
        }

        /// <summary>
        /// Sauvegarde en cache les settings du chart pour la tâche courante
        /// </summary>
        protected async Task SaveToCacheAsync()
        {
            // Unlike SaveToCacheInternalAsync, it checks no loading guard and merges through the
            // parent chart's MergeIntoStoredSettings, or uses the local settings alone when there
            // is no parent. It writes the chart settings cache first, then the unified cache.
            _isSaving = true;

            try
            {
                string chartId = GetParentChartId();
                if (string.IsNullOrEmpty(chartId))
                {
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        "❌ ChartId vide!");
                    return;
                }

                // ✅ 1. RÉCUPÉRER LES CANAUX ACTUELS DE LA TÂCHE COURANTE
                var channelsToSave = DataGridItems
                    .Where(i => !string.IsNullOrEmpty(i.ChannelName) && i.ChannelName != "None")
                    .ToList();

                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    $"🔵 SaveToCacheAsync pour {ParentChart?.Title}");
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    $"   📋 {channelsToSave.Count} canaux à sauvegarder:");

                foreach (var ch in channelsToSave)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"      → '{ch.ChannelName}' ({ch.FunctionType})");
                }

                // ✅ 2. CRÉER LES SETTINGS, fusionnés dans l'entrée stockée du chart
                var localSettings = CreateLocalSettings();
                // Without a parent, the local snapshot is saved as it is, holding only the current
                // task's list.
                var settings = ParentChart?.MergeIntoStoredSettings(localSettings) ?? localSettings;

                // ✅ 3. DEBUG FINAL - Vérifier les canaux de la tâche courante
                string taskName = _unifiedCache.GetCurrentTaskName();
                if (settings.ChannelsByTask.TryGetValue(taskName, out var channelsForTask))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        $"   📋 ChannelsByTask[{taskName}] = {channelsForTask.Count} canaux");
                }

                // ✅ 4. SAUVEGARDER
                await _chartSettingsCache.SaveChartSettingsAsync(chartId, settings);
                _unifiedCache.UpdateChartSettings(chartId, settings);

                HasUnsavedChanges = false;

                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    $"   ✅ Sauvegardé dans cache pour ChartId={chartId}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur SaveToCacheAsync");
            }
            finally
            {
                _isSaving = false;
            }
        }

        /// <summary>
        /// Récupère le ChartId parent
        /// </summary>
        protected string GetParentChartId() // ← CHANGÉ: protected
        {
            // Returns the parent's id. A parent without one gets a new GUID assigned, so later
            // calls return the same id. With no parent, the id is "fallback-" plus this instance's
            // hash code.
            if (ParentChart != null && !string.IsNullOrEmpty(ParentChart.ChartId))
            {
                return ParentChart.ChartId;
            }

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                "ERREUR CRITIQUE: ParentChart ou ChartId est null pour " + ParentChart?.Title);

            if (ParentChart != null)
            {
                // The parent keeps this id, so later reads and saves for the chart use it.
                ParentChart.ChartId = Guid.NewGuid().ToString();
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    $"ChartId assigné en urgence: {ParentChart.ChartId}");
                return ParentChart.ChartId;
            }

            return "fallback-" + GetHashCode();
        }

        /// <summary>
        /// Crée des settings locaux pour ce chart
        /// </summary>
        public virtual ChartSettings CreateLocalSettings()
        {
            // Takes a snapshot keyed by the unified cache's current task. Frequencies are parsed
            // with defaults of 700, 100 and 1000, so an empty box is saved as its default rather
            // than as zero. Geometry is taken from the parent, or defaults to 800 by 600 and chart
            // type FFT when there is none.
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                "CreateLocalSettings - DÉBUT");

            var taskName = _unifiedCache.GetCurrentTaskName();

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"🔴🔴🔴 CreateLocalSettings APPELÉ pour {ParentChart?.Title}");

            // ✅ DEBUG: Lister TOUS les items avant filtrage
            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   📊 DataGridItems COMPLET ({DataGridItems?.Count ?? 0} items):");

            if (DataGridItems != null)
            {
                for (int i = 0; i < DataGridItems.Count; i++)
                {
                    var item = DataGridItems[i];
                    DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                        $"      [{i}] ChannelName='{item.ChannelName}', FunctionType='{item.FunctionType}'");
                }
            }

            // Take(7) runs before the filter, so rows after the seventh are never saved, while
            // "None" rows among the first seven simply drop out. Example: rows AI0, None, AI1 give
            // two entries. The colour is the brush's string form, such as "#FFFF0000". Because
            // only Trend is excluded, TrendTable rows also carry IntegrationType from
            // OperationType.
            var channelsToSave = DataGridItems
                ?.Take(7)
                .Where(item => !string.IsNullOrWhiteSpace(item.ChannelName) && item.ChannelName != "None")
                .Select(item => new ChannelConfig
                {
                    ChannelName = item.ChannelName,
                    YAxis = item.YAxis ?? "Y1",
                    Color = item.ColorBrush?.ToString() ?? "#FF0000",
                    IsFilterSelected = item.IsFilterSelected,
                    IsEnabled = true,
                    FunctionType = CurrentChartType == ChartType.Trend ||
                                   CurrentChartType == ChartType.TrendTable
                        ? (!string.IsNullOrEmpty(item.FunctionType) ? item.FunctionType
                            : !string.IsNullOrEmpty(item.OperationType) ? item.OperationType
                            : DefaultFunctionType)
                        : (item.FunctionType ?? DefaultFunctionType),
                    IntegrationType = CurrentChartType != ChartType.Trend
                        ? (item.OperationType ?? "")
                        : "",
                    ChannelId = item.ItemId
                })
                .ToList() ?? new List<ChannelConfig>();

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"   💾 Canaux à SAUVEGARDER ({channelsToSave.Count}):");
            foreach (var ch in channelsToSave)
            {
                DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                    $"      → '{ch.ChannelName}', Id={ch.ChannelId}, " +
                    $"IsFilterSelected={ch.IsFilterSelected}");
            }

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"Sauvegarde de {channelsToSave.Count} canaux (limite: {7}) pour la tâche {taskName}");

            // Empty or unreadable text falls back to these defaults, so the stored filter always
            // holds usable numbers.
            double frequency = ParseFrequency(Frequency, 700.0);
            double lowerFreq = ParseFrequency(LowerFrequency, 100.0);
            double upperFreq = ParseFrequency(UpperFrequency, 1000.0);

            DebugHelper.Log(DebugLevel.Error, nameof(BaseChartSettingsViewModel),
                $"💾 SAUVEGARDE FILTRE: " +
                $"Type={FilterType}, " +
                $"Frequency={Frequency}, " +
                $"Parsed Frequency={frequency}, " +
                $"IsActive={IsFilterActive}");

            var filterSettings = new FilterSettings
            {
                IsActive = IsFilterActive,
                FilterName = FilterName ?? string.Empty,
                FilterType = FilterType ?? string.Empty,
                LowerFrequency = lowerFreq,
                UpperFrequency = upperFreq,
                Frequency = frequency,
                Order = FilterOrder
            };

            // The colour is written as "#AARRGGBB", e.g. Blue gives "#FF0000FF", which
            // LoadFromChartSettings parses back with ColorConverter.
            var localSettings = new ChartSettings
            {
                LastUsedTask = taskName,
                ChannelsByTask = new Dictionary<string, List<ChannelConfig>>
                {
                    { taskName, channelsToSave }
                },
                Filter = filterSettings,
                FilterAllChannels = FilterAllChannels,
                AllChannelsFilterColor = $"#{AllChannelsFilterColor.A:X2}{AllChannelsFilterColor.R:X2}{AllChannelsFilterColor.G:X2}{AllChannelsFilterColor.B:X2}",
                ChartId = ParentChart?.ChartId,
                ChartType = ParentChart?.ChartType ?? ChartType.FFT,
                Title = ParentChart?.Title,
                X = ParentChart?.XPosition ?? 0,
                Y = ParentChart?.YPosition ?? 0,
                Width = ParentChart?.Width ?? 800,
                Height = ParentChart?.Height ?? 600,
                ZIndex = ParentChart?.ZIndex ?? 0,
                IsMaximized = ParentChart?.IsMaximized ?? false
            };

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"✅ FilterSettings créé: Frequency={filterSettings.Frequency}, Order={filterSettings.Order}");

            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"✅ Coordonnées sauvegardées: X={localSettings.X}, Y={localSettings.Y}, W={localSettings.Width}, H={localSettings.Height}");

            return localSettings;
        }

        /// <summary>
        /// Marks unsaved changes without arming the timer or checking the guards.
        /// </summary>
        private void MarkSettingsAsChanged()
        {
            // Marquer comme modifié sans sauvegarder immédiatement
            HasUnsavedChanges = true;
        }

        /// <summary>
        /// Sélectionne automatiquement les valeurs du filtre pour la première utilisation
        /// </summary>
        private void SetDefaultFilterValues()
        {
            // Sets the default name and type through the aliases and overwrites the band edges
            // with 100 and 1000 even when they hold values. The numeric mirrors are then synced.
            // The cutoff and order are not touched.
            var (defaultName, defaultType) = ApplicationConstants.FilterConstants.GetDefaultFilter();

            SelectedFilterName = defaultName;
            SelectedFilterType = defaultType;
            LowerFrequency = 100.ToString();
            UpperFrequency = 1000.ToString();

            SyncFrequencyProperties();
        }

        /// <summary>
        /// Twelve colours that wrap around. Example: index 13 gives 13 % 12 = 1, Blue, and index 9
        /// gives DarkRed.
        /// </summary>
        private static Color GetDefaultColor(int index)
        {
            var colors = new[]
            {
                Colors.Red, Colors.Blue, Colors.Green, Colors.Orange, Colors.Purple,
                Colors.Brown, Colors.Pink, Colors.Teal, Colors.DarkRed, Colors.DarkBlue,
                Colors.DarkGreen, Colors.DarkOrange
            };
            return colors[index % colors.Length];
        }

        /// <summary>
        /// Sauvegarde les configurations des canaux - MAX 7 CANAUX
        /// </summary>
        private void SaveChannelConfigurations(AppSettings config)
        {
            // Ne sauvegarde plus dans AppSettings, utilise seulement le cache
        }

        /// <summary>
        /// Valide les fréquences de filtre
        /// </summary>
        public bool ValidateFrequencies()
        {
            // Checks only the band edges, whatever the filter type. Both must parse and pass
            // IsValidFrequency, and lower must stay below upper. The first failure is recorded
            // through Refused and ends the check. Example: "100" and "1000" pass, while "1000" and
            // "100" are refused.
            if (!double.TryParse(LowerFrequency, out double lowerFreq) ||
                !ApplicationConstants.Validation.IsValidFrequency(lowerFreq))
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    Refused("Fréquence inférieure invalide: " + LowerFrequency));
                return false;
            }

            if (!double.TryParse(UpperFrequency, out double upperFreq) ||
                !ApplicationConstants.Validation.IsValidFrequency(upperFreq))
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    Refused("Fréquence supérieure invalide: " + UpperFrequency));
                return false;
            }

            if (lowerFreq >= upperFreq)
            {
                DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                    Refused($"Fréquence inférieure ({lowerFreq}) doit être < supérieure ({upperFreq})"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Valide toute la configuration
        /// </summary>
        public bool ValidateConfiguration()
        {
            // Clears earlier errors, then keeps checking after a failure so ValidationErrors lists
            // every problem found, except that ValidateFrequencies stops at its own first failure.
            var isValid = true;
            ValidationErrors.Clear();

            if (IsFilterActive)
            {
                if (!ValidateFrequencies())
                    isValid = false;

                if (!ApplicationConstants.FilterConstants.Names.AllNames.Contains(SelectedFilterName))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        Refused("Nom de filtre invalide: " + SelectedFilterName));
                    isValid = false;
                }

                if (!ApplicationConstants.FilterConstants.Types.AllTypes.Contains(SelectedFilterType))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        Refused("Type de filtre invalide: " + SelectedFilterType));
                    isValid = false;
                }
            }

            // Only ticked rows are checked against the known function types and Y axes; a chart
            // without function types (Time, TimeHistory) has none to check.
            var selectedChannels = DataGridItems.Where(item => item.IsFilterSelected);
            foreach (var channelConfig in selectedChannels)
            {
                if (!string.IsNullOrEmpty(DefaultFunctionType) &&
                    !ApplicationConstants.FunctionTypes.AllTypes.Contains(channelConfig.FunctionType))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        Refused($"Type de fonction invalide pour le canal {channelConfig.ChannelName}: {channelConfig.FunctionType}"));
                    isValid = false;
                }

                if (!ApplicationConstants.AxisConstants.YAxes.Contains(channelConfig.YAxis))
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(BaseChartSettingsViewModel),
                        Refused($"Axe Y invalide pour le canal {channelConfig.ChannelName}: {channelConfig.YAxis}"));
                    isValid = false;
                }
            }

            return isValid;
        }

        /// <summary>Why the last validation refused, for the settings dialog to say.</summary>
        public List<string> ValidationErrors { get; } = new List<string>();

        /// <summary>
        /// Records the reason and returns the same text so it can be logged in the same expression.
        /// </summary>
        private string Refused(string reason)
        {
            ValidationErrors.Add(reason);
            return reason;
        }

        /// <summary>
        /// Valide la configuration (pour IConfigurationViewModel)
        /// </summary>
        public bool Validate()
        {
            // Same result and side effects as ValidateConfiguration.
            return ValidateConfiguration();
        }

        #endregion

        #region Event Handlers

        /// <summary>
        /// S'abonne aux changements de propriété d'un item
        /// </summary>
        private void SubscribeToItemPropertyChanged(ChannelConfigItem item)
        {
            // Every row built by CreateEmptyDataGrid or RestoreChannelsFromSettings is attached
            // here, and the matching Unsubscribe runs before those rows are discarded.
            if (item == null) return;

            item.PropertyChanged += ChannelConfigItem_PropertyChanged;
        }

        /// <summary>
        /// Se désabonne des changements de propriété d'un item
        /// </summary>
        private void UnsubscribeFromItemPropertyChanged(ChannelConfigItem item)
        {
            if (item == null) return;

            item.PropertyChanged -= ChannelConfigItem_PropertyChanged;
        }

        /// <summary>
        /// Gère les changements de propriété des items
        /// </summary>
        private void ChannelConfigItem_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Ne pas sauvegarder pendant le chargement, l'initialisation, le changement de tâche ou la sauvegarde
            if (_isLoadingSettings || _isInitializing || _isChangingTask || _isSaving)
            {
                return;
            }

            // Ignored while any guard is raised. In "Filter All" mode with auto-check, a row's
            // tick is made to follow its channel: a real name ticks it and "None" unticks it.
            // Changes to the five listed properties schedule a save; other row properties, such as
            // enabling or OperationType, do not.
            var sourceItem = sender as ChannelConfigItem;

            // Si FilterAllChannels activé ET autocheck activé : forcer checkboxes selon nom canal
            if (e.PropertyName == nameof(ChannelConfigItem.ChannelName) &&
                FilterAllChannels && ShouldAutoCheckFilterWhenFilterAll && sourceItem != null)
            {
                // The tick change made here re-enters this handler as an IsFilterSelected change,
                // which also schedules a save.
                bool shouldBeChecked = !string.IsNullOrEmpty(sourceItem.ChannelName) &&
                                       sourceItem.ChannelName != "None";

                if (sourceItem.IsFilterSelected != shouldBeChecked)
                {
                    sourceItem.IsFilterSelected = shouldBeChecked;

                    DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                        $"FilterAllChannels AUTO-{(shouldBeChecked ? "COCHE" : "DECOCHE")}: '{sourceItem.ChannelName}'");
                }
            }

            // Notifier pour changements qui affectent le filtre/couleur
            if (e.PropertyName == nameof(ChannelConfigItem.IsFilterSelected) ||
                e.PropertyName == nameof(ChannelConfigItem.Color) ||
                e.PropertyName == nameof(ChannelConfigItem.YAxis) ||
                e.PropertyName == nameof(ChannelConfigItem.FunctionType) ||
                e.PropertyName == nameof(ChannelConfigItem.ChannelName))
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(BaseChartSettingsViewModel),
                    $"Item property changed: {e.PropertyName} pour {ParentChart?.Title}");
                OnSettingsChanged();
            }
        }

        /// <summary>
        /// Detaches the cache events, the static aggregator event and every row handler, disposes
        /// the timer, then empties both lists before calling the base cleanup.
        /// </summary>
        public override void Cleanup()
        {
            if (_unifiedCache != null)
            {
                _unifiedCache.TaskAndSampleRateChanged -= OnTaskAndSampleRateChanged;
                _unifiedCache.TaskAndSampleRateConfigChanged -= OnTaskAndSampleRateConfigChanged;
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    $"Désabonné de TaskAndSampleRateChanged et TaskAndSampleRateConfigChanged pour {ParentChart?.Title}");
            }

            _onSettingsChangedTimer?.Dispose();

            // ✅ Se désabonner de VirtualChannelEventAggregator
            VirtualChannelEventAggregator.VirtualChannelChanged -= OnVirtualChannelChanged;

            // Rows are detached before the clear because Clear drops them without removing their
            // handlers.
            foreach (var item in DataGridItems)
            {
                UnsubscribeFromItemPropertyChanged(item);
            }
            AvailableChannels?.Clear();
            DataGridItems?.Clear();
            DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                $"BaseChartSettingsViewModel nettoyé pour {ParentChart?.Title}");
            base.Cleanup();
        }
        /// <summary>
        /// Vide toutes les sélections du DataGrid
        /// </summary>
        private void ClearAllSelections()
        {
            // Unlike ClearAllSelectionsWithoutSave, it goes through the IsAllFilterSelected setter
            // and raises no guard, so the row changes schedule a save when nothing else blocks it.
            try
            {
                #region Filter  Settings  
                // Vider les sélections dans le DataGrid
                foreach (var item in DataGridItems)
                {
                    item.IsFilterSelected = false;
                    item.IsItemEnabled = false;
                }

                // Réinitialiser "All"
                IsAllFilterSelected = false;
                #endregion
                DebugHelper.Log(DebugLevel.Info, nameof(BaseChartSettingsViewModel),
                    "Toutes les sélections ont été vidées");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(BaseChartSettingsViewModel), ex,
                    "Erreur ClearAllSelections");
            }
        }


        #endregion

        #region IConfigurationViewModel Methods

        /// <summary>
        /// Chargement depuis le cache (IConfigurationViewModel) - aucune action
        /// </summary>
        public void LoadFromCache()
        {
        }

        /// <summary>
        /// Application des changements (IConfigurationViewModel) - aucune action
        /// </summary>
        /// <returns>False : aucun changement appliqué</returns>
        public Task<bool> ApplyChangesAsync()
        {
            // Reports that no changes were applied.
            return Task.FromResult(false);
        }

        /// <summary>
        /// Annulation des changements (IConfigurationViewModel) - aucune action
        /// </summary>
        public void CancelChanges()
        {
        }

        #endregion

        #region ChannelConfigItem Class
        /// <summary>
        /// Classe pour représenter un canal dans le DataGrid - VERSION MAX 7
        /// </summary>
        public class ChannelConfigItem : BaseViewModel
        {
            /// <summary>
            /// One grid row. Each property raises PropertyChanged through SetProperty, and the
            /// parent view model listens with ChannelConfigItem_PropertyChanged. "None" in
            /// ChannelName marks an empty slot throughout the parent's logic.
            /// </summary>
            private string _channelName;
            private bool _isFilterSelected;
            private Color _color;
            /// <summary>
            /// A new row starts on the default Y axis and with "Mean" as its function type until
            /// the parent assigns others.
            /// </summary>
            private string _yAxis = ApplicationConstants.AxisConstants.GetDefaultYAxis();
            private string _functionType = "Mean";
            private bool _isItemEnabled = true;
            /// <summary>
            /// The integration type for non-Trend charts; for Trend and TrendTable the parent
            /// stores the function type here too.
            /// </summary>
            private string _operationType = "";
            private bool _isFilterCheckboxEnabled = true;
            private string _displayName; // Nom d'affichage
            private bool _isVirtual;

            public string OperationType
            {
                get => _operationType;
                set => SetProperty(ref _operationType, value);
            }
            public bool IsFilterCheckboxEnabled
            {
                get => _isFilterCheckboxEnabled;
                set => SetProperty(ref _isFilterCheckboxEnabled, value);
            }
            /// <summary>
            /// "None", null or empty all count as an empty slot for the parent's save and
            /// auto-select logic.
            /// </summary>
            public string ChannelName
            {
                get => _channelName;
                set => SetProperty(ref _channelName, value);
            }
            // Nom d'affichage
            public string DisplayName
            {
                // Falls back to the channel name when no display name was set, e.g. "AI0".
                get
                {
                    if (!string.IsNullOrEmpty(_displayName))
                        return _displayName;
                    return _channelName;
                }
                set => SetProperty(ref _displayName, value);
            }

            // Indicateur de canal virtuel
            public bool IsVirtual
            {
                get => _isVirtual;
                set => SetProperty(ref _isVirtual, value);
            }

            // Méthode pour notifier changement de propriété
            public void NotifyPropertyChanged(string propertyName)
            {
                // Exposes the protected raise so the parent can re-announce ChannelName after bulk
                // restores.
                OnPropertyChanged(propertyName);
            }
            public bool IsFilterSelected
            {
                get => _isFilterSelected;
                set => SetProperty(ref _isFilterSelected, value);
            }

            /// <summary>
            /// Contrôle l'activation des contrôles dans cette ligne
            /// </summary>
            public bool IsItemEnabled
            {
                // The three derived flags and the IsEnabled alias all read this backing field.
                get => _isItemEnabled;
                set
                {
                    if (SetProperty(ref _isItemEnabled, value))
                    {
                        DebugHelper.Log(DebugLevel.Debug, nameof(ChannelConfigItem),
                            $"IsItemEnabled changé: {value} pour {ChannelName}");
                    }
                }
            }

            /// <summary>
            /// Alias pour IsItemEnabled pour compatibilité
            /// </summary>
            public bool IsEnabled
            {
                // Alias that reads the same field and routes writes through IsItemEnabled so they
                // are logged.
                get => _isItemEnabled;
                set => IsItemEnabled = value;
            }
            /// <summary>
            /// Read-only views of the row's enabled state for the tick box, the channel combo box
            /// and the colour picker.
            /// </summary>
            public bool IsFilterEnabled => _isItemEnabled;  // ← Cochable si la ligne est enabled
            public bool IsChannelEnabled => _isItemEnabled; // ← Combo actif si enabled
            public bool IsColorEnabled => _isItemEnabled;   // ← Couleur cliquable si enabled

            /// <summary>
            /// Axe Y à utiliser pour ce canal
            /// </summary>
            public string YAxis
            {
                get => _yAxis;
                set => SetProperty(ref _yAxis, value);
            }

            /// <summary>
            /// Type de fonction/intégration selon la position
            /// </summary>
            public string FunctionType
            {
                get => _functionType;
                set
                {
                    if (SetProperty(ref _functionType, value))
                    {
                        OnPropertyChanged(nameof(FunctionType));
                    }
                }
            }

            /// <summary>
            /// A new frozen brush is built on each read, and the Color setter raises this property
            /// so the bound brush updates.
            /// </summary>
            public SolidColorBrush ColorBrush
            {
                get
                {
                    var brush = new SolidColorBrush(_color);
                    brush.Freeze();
                    return brush;
                }
            }

            /// <summary>
            /// A change also raises ColorBrush, which CreateLocalSettings reads to produce the
            /// saved colour string.
            /// </summary>
            public Color Color
            {
                get => _color;
                set
                {
                    if (SetProperty(ref _color, value))
                        OnPropertyChanged(nameof(ColorBrush));
                }
            }

            /// <summary>
            /// Identifiant UNIQUE et PERMANENT pour ce slot dans le DataGrid
            /// Sert à cibler les mises à jour même quand le canal change
            /// </summary>
            public string ItemId { get; set; } = Guid.NewGuid().ToString();

            /// <summary>
            /// Starts red, from index 0 of this class's palette. ItemId gets a new GUID per row
            /// unless a restore overwrites it.
            /// </summary>
            public ChannelConfigItem()
            {
                _color = GetDefaultColor(0);
            }

            /// <summary>
            /// Appelée quand le filtre est activé/désactivé pour synchroniser la checkbox
            /// </summary>
            public void OnFilterActiveChanged(bool isFilterActive)
            {
                // Synchroniser avec l'état du filtre global du chart
                IsFilterCheckboxEnabled = isFilterActive;

                // Si le filtre est désactivé, décocher aussi la checkbox
                if (!isFilterActive)
                {
                    // An inactive filter also unticks the row. The checkbox's enabled state, set
                    // just above, follows the flag either way.
                    IsFilterSelected = false;
                }

                DebugHelper.Log(DebugLevel.Debug, nameof(ChannelConfigItem),
                    $"OnFilterActiveChanged({isFilterActive}) pour {ChannelName} - IsFilterCheckboxEnabled={IsFilterCheckboxEnabled}");
            }
            /// <summary>
            /// Met à jour le nom d'affichage pour un canal virtuel
            /// </summary>
            public void UpdateDisplayNameForVirtualChannel(string virtualChannelName, VirtualSignalType signalType)
            {
                // Has an effect only on rows marked virtual. Example: "Spd1" with Speed becomes
                // "Spd1 (Speed)".
                if (_isVirtual)
                {
                    DisplayName = $"{virtualChannelName} ({GetSignalTypeDisplayName(signalType)})";
                }
            }

            /// <summary>
            /// Met à jour le nom d'affichage pour un canal Balance Angle
            /// </summary>
            public void UpdateDisplayNameForBalanceAngle(string virtualChannelName, string referenceChannel, string signalChannel)
            {
                // Has an effect only on rows marked virtual. Example: "Ang1" with "AI0" and "AI1"
                // becomes "Ang1 (Balance: AI0→AI1)".
                if (_isVirtual)
                {
                    DisplayName = $"{virtualChannelName} (Balance: {referenceChannel}→{signalChannel})";
                }
            }

            /// <summary>
            /// Obtient le nom d'affichage du type de canal virtuel
            /// </summary>
            private string GetSignalTypeDisplayName(VirtualSignalType signalType)
            {
                // Other enum values fall back to their enum name.
                switch (signalType)
                {
                    case VirtualSignalType.Speed:
                        return "Speed";
                    case VirtualSignalType.Frequency:
                        return "Frequency";
                    case VirtualSignalType.BalanceAngle:
                        return "Balance Angle";
                    default:
                        return signalType.ToString();
                }
            }
            /// <summary>
            /// An eight-colour palette, unlike the parent's twelve. Example: index 9 gives 9 % 8 =
            /// 1, Blue.
            /// </summary>
            private static Color GetDefaultColor(int index)
            {
                var colors = new[]
                {
                    Colors.Red, Colors.Blue, Colors.Green, Colors.Orange, Colors.Purple,
                    Colors.Brown, Colors.Pink, Colors.Teal
                };
                return colors[index % colors.Length];
            }
        }
        #endregion
        #region  Helper Methode
        /// <summary>
        /// Empty or whitespace text and unreadable text both give the default; "700" gives 700.
        /// Parsing follows the current culture, so the decimal separator typed must match it.
        /// </summary>
        private double ParseFrequency(string freqString, double defaultValue)
        {
            if (string.IsNullOrWhiteSpace(freqString))
                return defaultValue;

            if (double.TryParse(freqString, out double result))
                return result;

            return defaultValue;
        }
        #endregion
    }
}
