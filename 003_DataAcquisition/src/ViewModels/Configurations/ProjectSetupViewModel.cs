/*
 * Edits the project, the global TDMS save folder and the automatic-export options in a settings
 * dialog, staging them locally and pushing them into the unified cache only when applied.
 * ApplyChangesAsync is the hub: it validates, switches the cache to the selected project if that
 * differs, writes the TDMS path if it changed, and stores the export flags in the cached project
 * setup config. OkAsync closes the window only when that apply succeeds, and SaveProjectAsync runs
 * it between a chart sync and the final disk write. The pending TDMS path is tracked by comparing
 * a working copy with the last applied value. The ProjectSwitched subscription made in the
 * constructor reloads the view and lasts until Cleanup runs.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using System.IO;
using System.Collections.ObjectModel;
using System.Windows.Media;
using System.Windows.Controls;
using System.Linq;
using System.Diagnostics;
using System.Threading.Tasks;
using DataAcquisition.Services.Recording;
using Application = System.Windows.Application;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// The public members Validate, ApplyChangesAsync, CancelChanges, LoadFromCache and
    /// GetExportConfig can be called from outside; everything else is reached through the commands
    /// or the bound properties.
    /// </summary>
    public class ProjectSetupViewModel : BaseViewModel, IConfigurationViewModel
    {
        // Services (all required)
        private readonly Services.Caching.IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// Used only to show the apply error dialog and the delete confirmation.
        /// </summary>
        private readonly Services.Dialogs.IDialogService _dialogService;
        /// <summary>
        /// Used only in SaveProjectAsync, to persist the chart settings before the disk write.
        /// </summary>
        private readonly Services.ProjectManagement.IProjectManagerService _projectManager;

        // EXPORT PROPERTIES
        private bool _exportFormatExcel;
        /// <summary>
        /// The format flags are independent booleans; selecting one never clears another.
        /// </summary>
        private bool _exportFormatCsv;
        /// <summary>
        /// The four include flags start as true and keep that default only when the cache holds no
        /// export settings.
        /// </summary>
        private bool _exportStatistics = true;
        private bool _exportHarmonics = true;
        private bool _exportVirtualChannels = true;
        private bool _exportRawSignals = true;
        private bool _autoExportEnabled;
        /// <summary>
        /// GetExportConfig folds this flag into both formats, so it behaves as Excel plus CSV.
        /// </summary>
        private bool _exportFormatBoth;

        // State
        private string _workingTdmsPath;
        /// <summary>
        /// Last TDMS path pushed to the cache. ApplyChangesAsync compares the working path against
        /// it to decide whether to write, UpdateHasUnsavedChanges uses the same comparison, and
        /// CancelChanges restores the working path from it.
        /// </summary>
        private string _originalTdmsPath;
        private string _projectName;
        private string _selectedProject;
        private string _statusMessage;
        private SolidColorBrush _statusColor = Brushes.Black;
        private bool _hasUnsavedChanges;
        private bool _isUpdatingFromCache;


        // Properties
        public ObservableCollection<string> AvailableProjects { get; } = new ObservableCollection<string>();

        /// <summary>
        /// Name typed for a new project; it exists only here until CreateProjectAsync hands it to
        /// the cache.
        /// </summary>
        public string ProjectName
        {
            get => _projectName;
            set
            {
                // Every change recomputes the unsaved flag and overwrites the status line,
                // including when CreateProjectAsync clears the name, which is why that method sets
                // its own status afterwards.
                if (SetProperty(ref _projectName, value))
                {
                    UpdateHasUnsavedChanges();
                    UpdateStatus("Prêt à créer un nouveau projet", Brushes.Blue);
                }
            }
        }

        /// <summary>
        /// Changing the selection does not switch projects; the cache switches only when
        /// ApplyChangesAsync runs with a selection different from CurrentProjectName.
        /// </summary>
        public string SelectedProject
        {
            get => _selectedProject;
            set
            {
                if (SetProperty(ref _selectedProject, value))
                {
                    UpdateHasUnsavedChanges();
                }
            }
        }

        /// <summary>
        /// Read live from the cache on every get, so nothing notifies the UI by itself;
        /// LoadInitialData and ApplyChangesAsync raise the change notification explicitly after the
        /// cache may have changed.
        /// </summary>
        public string CurrentProjectName => _unifiedCache.GetCurrentProjectName();

        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        public SolidColorBrush StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        /// <summary>
        /// Computed on each read from the cache's last save time, so it refreshes only when a
        /// notification is raised, which happens after loading and after a successful save.
        /// </summary>
        public string LastSavedInfo
        {
            get
            {
                var lastSaveTime = _unifiedCache.LastSaveTime;

                // DateTime.MinValue is treated as meaning no save has happened yet.
                if (lastSaveTime == DateTime.MinValue)
                    return "Jamais sauvegardé";

                // Otherwise the time is shown as year-month-day and 24-hour hours:minutes:seconds.
                return $"Dernière sauvegarde: {lastSaveTime:yyyy-MM-dd HH:mm:ss}";
            }
        }

        /// <summary>
        /// Only this class sets the flag; the UI can read it but not clear it.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => SetProperty(ref _hasUnsavedChanges, value);
        }

        /// <summary>
        /// Chemin TDMS de travail (appliqué au cache lors de l'application)
        /// </summary>
        public string TdmsSavePath
        {
            // Only the working copy is held here; the cache still holds the old path until
            // ApplyChangesAsync.
            get => _workingTdmsPath;
            set
            {
                // A plain comparison replaces SetProperty, so the notification is raised by hand
                // on the next lines.
                if (_workingTdmsPath != value)
                {
                    _workingTdmsPath = value;
                    OnPropertyChanged(nameof(TdmsSavePath));
                    UpdateHasUnsavedChanges();
                    UpdateStatus("Chemin TDMS mis à jour (pas encore sauvegardé)", Brushes.Blue);
                }
            }
        }

        // =====================================================================
        // EXPORT PROPERTIES
        // =====================================================================

        /// <summary>
        /// Exporter automatiquement les données de la session
        /// </summary>
        public bool AutoExportEnabled
        {
            // Unlike the TDMS path, each export flag marks the cache dirty as soon as it changes,
            // although the value itself reaches the cache only through ApplyChangesAsync.
            get => _autoExportEnabled;
            set
            {
                if (SetProperty(ref _autoExportEnabled, value))
                {
                    // The flag is forced to true instead of being recomputed; once the cache is
                    // dirty, a recompute would give true as well.
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Exporter en format Excel (.xlsx)
        /// </summary>
        public bool ExportFormatExcel
        {
            get => _exportFormatExcel;
            set
            {
                if (SetProperty(ref _exportFormatExcel, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Exporter en format CSV (.csv)
        /// </summary>
        public bool ExportFormatCsv
        {
            get => _exportFormatCsv;
            set
            {
                if (SetProperty(ref _exportFormatCsv, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Exporter en format Les deux (Excel + CSV)
        /// </summary>
        public bool ExportFormatBoth
        {
            get => _exportFormatBoth;
            set
            {
                // Setting this flag does not change the Excel or CSV flags; GetExportConfig is
                // what combines them.
                if (SetProperty(ref _exportFormatBoth, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Au moins un format d'export sélectionné
        /// </summary>
        public bool AnyExportEnabled => ExportFormatExcel || ExportFormatCsv;

        /// <summary>
        /// Inclure les statistiques
        /// </summary>
        public bool ExportStatistics
        {
            get => _exportStatistics;
            set
            {
                if (SetProperty(ref _exportStatistics, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Inclure les harmoniques
        /// </summary>
        public bool ExportHarmonics
        {
            get => _exportHarmonics;
            set
            {
                if (SetProperty(ref _exportHarmonics, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Inclure les canaux virtuels (P, Q, f, RMS)
        /// </summary>
        public bool ExportVirtualChannels
        {
            get => _exportVirtualChannels;
            set
            {
                if (SetProperty(ref _exportVirtualChannels, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Inclure les signaux bruts
        /// </summary>
        public bool ExportRawSignals
        {
            get => _exportRawSignals;
            set
            {
                if (SetProperty(ref _exportRawSignals, value))
                {
                    HasUnsavedChanges = true;
                    _unifiedCache.MarkAsDirty();
                }
            }
        }

        /// <summary>
        /// Obtenir le TdmsExportConfig actuel
        /// </summary>
        public TdmsExportConfig GetExportConfig()
        {
            // Returns null when automatic export is off or when no format is selected. For
            // example, with auto export on, Both true and Excel and CSV false, the result asks for
            // both Excel and CSV. The include flags are copied as they are.
            if (!_autoExportEnabled) return null;
            if (!_exportFormatExcel && !_exportFormatCsv && !_exportFormatBoth) return null;

            return new TdmsExportConfig
            {
                ExportExcel = _exportFormatExcel || _exportFormatBoth,
                ExportCsv = _exportFormatCsv || _exportFormatBoth,
                IncludeStatistics = _exportStatistics,
                IncludeHarmonics = _exportHarmonics,
                IncludeVirtualChannels = _exportVirtualChannels,
                IncludeRawSignals = _exportRawSignals
            };
        }


        // Commands
        public ICommand CreateProjectCommand { get; }
        /// <summary>
        /// The command handlers below catch their own exceptions and report them through the status
        /// line, so a failure does not leave a command with an unobserved error.
        /// </summary>
        public ICommand SwitchProjectCommand { get; }
        public ICommand DeleteProjectCommand { get; }
        public ICommand SaveProjectCommand { get; }
        public ICommand RefreshProjectsCommand { get; }
        public ICommand BrowseTdmsPathCommand { get; }
        public ICommand ApplyCommand { get; }
        public ICommand OkCommand { get; }
        public ICommand CancelCommand { get; }

        /// <summary>
        /// All three services are required. The fields and commands are set up before the cache
        /// subscription and the initial load, because LoadInitialData already reads the cache and
        /// raises notifications.
        /// </summary>
        public ProjectSetupViewModel(
            Services.Caching.IUnifiedCacheService unifiedCache,
            Services.ProjectManagement.IProjectManagerService projectManager,
            Services.Dialogs.IDialogService dialogService)
        {
            // A missing dependency fails construction immediately instead of failing later inside
            // a command.
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _projectManager = projectManager ?? throw new ArgumentNullException(nameof(projectManager));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            // Initialize with defaults
            _workingTdmsPath = string.Empty;
            _originalTdmsPath = string.Empty;

            // Initialize commands
            CreateProjectCommand = new RelayCommand(async () => await CreateProjectAsync());
            // SwitchProjectCommand does the same work as ApplyCommand; see SwitchProjectAsync.
            SwitchProjectCommand = new RelayCommand(async () => await SwitchProjectAsync());
            DeleteProjectCommand = new RelayCommand(async () => await DeleteProjectAsync());
            SaveProjectCommand = new RelayCommand(async () => await SaveProjectAsync());
            RefreshProjectsCommand = new RelayCommand(async () => await RefreshProjectsAsync());
            // The folder browser is modal, so this handler runs synchronously.
            BrowseTdmsPathCommand = new RelayCommand(BrowseTdmsPath);
            ApplyCommand = new RelayCommand(async () => await ApplyChangesAsync());
            OkCommand = new RelayCommand(async () => await OkAsync());
            CancelCommand = new RelayCommand(CancelChanges);

            // Subscribe to cache events
            _unifiedCache.ProjectSwitched += OnCacheProjectSwitched;

            // Load initial data
            LoadInitialData();
        }

        /// <summary>
        /// Loads the path and export flags from the cache into the backing fields without running
        /// the property setters, so loading neither marks the cache dirty nor sets the unsaved
        /// flag. It then starts a project refresh without awaiting it and selects the cache's
        /// current project. If any step throws, only the TDMS path is reset, through
        /// SetDefaultValues.
        /// </summary>
        private void LoadInitialData()
        {
            try
            {
                // Load TDMS save path from cache
                _originalTdmsPath = _unifiedCache.GetTdmsGlobalSavePath() ?? @"C:\DataAcquisition\TDMS";
                // The working copy starts equal to the applied value, so no path change is pending
                // after a load.
                _workingTdmsPath = _originalTdmsPath;

                // Charger les paramètres d'export
                var settings = _unifiedCache.GetAppSettings()?.ProjectSetup?.ExportSettings;
                // When the cache has no export settings, the fields keep whatever values they
                // already held: the defaults on first load, or the earlier values on a later
                // reload.
                if (settings != null)
                {
                    _autoExportEnabled = settings.AutoExportEnabled;
                    _exportFormatExcel = settings.ExportFormatExcel;
                    _exportFormatCsv = settings.ExportFormatCsv;
                    _exportFormatBoth = settings.ExportFormatBoth;
                    _exportStatistics = settings.ExportStatistics;
                    _exportHarmonics = settings.ExportHarmonics;
                    _exportVirtualChannels = settings.ExportVirtualChannels;
                    _exportRawSignals = settings.ExportRawSignals;

                    // Notifier les changements
                    OnPropertyChanged(nameof(AutoExportEnabled));
                    OnPropertyChanged(nameof(ExportFormatExcel));
                    OnPropertyChanged(nameof(ExportFormatCsv));
                    OnPropertyChanged(nameof(ExportFormatBoth));
                    OnPropertyChanged(nameof(ExportStatistics));
                    OnPropertyChanged(nameof(ExportHarmonics));
                    OnPropertyChanged(nameof(ExportVirtualChannels));
                    OnPropertyChanged(nameof(ExportRawSignals));
                }

                // Load projects
                _ = RefreshProjectsAsync();

                // Load current project
                var currentProject = _unifiedCache.GetCurrentProjectName();
                // This assignment runs the setter, so the unsaved flag is recomputed here. When
                // called on the UI thread, the refresh's dispatcher work is queued and runs after
                // this line, so it sees this value as the current selection.
                SelectedProject = currentProject;

                // Refresh all displayed properties
                OnPropertyChanged(nameof(TdmsSavePath));
                OnPropertyChanged(nameof(CurrentProjectName));
                OnPropertyChanged(nameof(LastSavedInfo));

                // No unsaved changes yet
                HasUnsavedChanges = false;

                // The refresh that was started above replaces this message once its queued work
                // runs.
                UpdateStatus("Configuration chargée", Brushes.Green);
            }
            catch (Exception)
            {
                // The export flags and the selection are left as they were; only the path falls
                // back.
                SetDefaultValues();
            }
        }

        /// <summary>
        /// The window stays open when ApplyChangesAsync returns false, so the status message that
        /// explains the failure is still visible.
        /// </summary>
        private async Task OkAsync()
        {
            try
            {
                // First apply changes
                var applied = await ApplyChangesAsync();

                if (!applied)
                {
                    // Validation failed or apply failed
                    return; // Don't close window
                }

                // Close the window ONLY if apply succeeded
                CloseWindow();
            }
            catch (Exception ex)
            {
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
            }
        }

        /// <summary>
        /// Picks the open window whose DataContext is this instance; when none is found, nothing
        /// happens.
        /// </summary>
        private void CloseWindow()
        {
            // Find and close the window
            var window = Application.Current.Windows
                .OfType<Window>()
                .FirstOrDefault(w => w.DataContext == this);

            if (window != null)
            {
                // WPF accepts DialogResult only on a window opened with ShowDialog; otherwise it
                // throws, and OkAsync's catch turns that into a status message.
                window.DialogResult = true;
                window.Close();
            }
        }

        /// <summary>
        /// The steps run in a fixed order: validate, switch the project, write the path, then store
        /// the export settings. Any failure returns false before the later steps run, so their
        /// edits stay pending. Success changes only the in-memory cache; SaveProjectAsync is what
        /// writes to disk.
        /// </summary>
        public async Task<bool> ApplyChangesAsync()
        {
            try
            {
                // Validate has already set the explanatory status, so no further message is
                // written here.
                if (!Validate())
                {
                    return false;
                }

                // Appliquer les changements de projet via le cache
                if (!string.IsNullOrEmpty(SelectedProject) && SelectedProject != CurrentProjectName)
                {
                    UpdateStatus($"Changement vers {SelectedProject}...", Brushes.Blue);

                    // If the cache raises ProjectSwitched during the switch,
                    // OnCacheProjectSwitched queues a reload of this view.
                    if (!await _unifiedCache.SwitchProjectAsync(SelectedProject))
                    {
                        UpdateStatus("❌ Échec du changement de projet", Brushes.Red);
                        return false;
                    }

                    OnPropertyChanged(nameof(CurrentProjectName));
                }

                // The path is written only when it differs from the last applied value. Updating
                // the applied value afterwards makes later comparisons, and CancelChanges, treat
                // the new path as the baseline.
                if (_workingTdmsPath != _originalTdmsPath)
                {
                    _unifiedCache.UpdateTdmsGlobalSavePath(_workingTdmsPath);
                    _originalTdmsPath = _workingTdmsPath;
                }

                // Sauvegarder les paramètres d'export
                var currentConfig = _unifiedCache.GetAppSettings()?.ProjectSetup?.Clone()
                    ?? new Services.Configuration.ProjectSetupConfig();

                // The config comes from the cached ProjectSetup through Clone, or is a new config
                // when none exists, and only its ExportSettings are replaced before it is handed
                // back through UpdateProjectSetupConfig.
                currentConfig.ExportSettings = new Services.Configuration.ExportSettings
                {
                    AutoExportEnabled = _autoExportEnabled,
                    ExportFormatExcel = _exportFormatExcel,
                    ExportFormatCsv = _exportFormatCsv,
                    ExportFormatBoth = _exportFormatBoth,
                    ExportStatistics = _exportStatistics,
                    ExportHarmonics = _exportHarmonics,
                    ExportVirtualChannels = _exportVirtualChannels,
                    ExportRawSignals = _exportRawSignals
                };

                _unifiedCache.UpdateProjectSetupConfig(currentConfig);

                var savedConfig = _unifiedCache.GetAppSettings()?.ProjectSetup?.ExportSettings;

                // Mark as no unsaved changes in ProjectSetup (modifications applied to cache)
                HasUnsavedChanges = false;
                UpdateStatus("✅ Modifications appliquées (en mémoire)", Brushes.Green);

                return true;
            }
            catch (Exception ex)
            {
                // Errors are reported twice, in a modal dialog and in the status line, and the
                // method returns false so that OkAsync keeps the window open.
                _dialogService.ShowError("Erreur", $"Impossible d'appliquer: {ex.Message}");
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
                return false;
            }
        }

        /// <summary>
        /// Only the working TDMS path is restored. The export flags, the selected project, the
        /// typed name and the cache's dirty mark all stay as they are, while the unsaved flag is
        /// still cleared.
        /// </summary>
        public void CancelChanges()
        {
            try
            {
                _workingTdmsPath = _originalTdmsPath;
                OnPropertyChanged(nameof(TdmsSavePath));

                HasUnsavedChanges = false;
                UpdateStatus("Modifications annulées", Brushes.Orange);
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// An empty project name is allowed; a name of one or two characters fails, for example
        /// "AB" fails and "ABC" passes. The path must be non-blank, must not make Path.GetFullPath
        /// throw, and must be rooted. "data\tdms" is rejected as relative, while "C:\data" and
        /// "\data" both count as rooted. Each failure sets a red status and returns false.
        /// </summary>
        public bool Validate()
        {
            // Validate Project Name if it has been entered
            if (!string.IsNullOrEmpty(ProjectName) && ProjectName.Length < 3)
            {
                UpdateStatus("Le nom du projet doit contenir au moins 3 caractères", Brushes.Red);
                return false;
            }

            if (string.IsNullOrWhiteSpace(TdmsSavePath))
            {
                UpdateStatus("Le chemin de sauvegarde TDMS est requis", Brushes.Red);
                return false;
            }

            try
            {
                // The result is discarded; the call is made only so that malformed paths throw and
                // reach the catch below.
                Path.GetFullPath(TdmsSavePath);

                if (!Path.IsPathRooted(TdmsSavePath))
                {
                    UpdateStatus("Le chemin TDMS doit être un chemin absolu", Brushes.Red);
                    return false;
                }
            }
            catch (Exception)
            {
                UpdateStatus("Le chemin de sauvegarde TDMS est invalide", Brushes.Red);
                return false;
            }

            // A successful check also overwrites the status, and ApplyChangesAsync later replaces
            // it again.
            UpdateStatus("Configuration validée", Brushes.Green);
            return true;
        }

        // =====================================================================
        // EVENT HANDLERS
        // =====================================================================

        private void OnCacheProjectSwitched(object sender, Events.ProjectSwitchedEventArgs e)
        {
            // The handler may be called from a thread other than the UI thread, so the reload is
            // posted to the dispatcher rather than run inline. The try block covers only the
            // posting of that work.
            try
            {
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Refresh the UI with new project info
                    LoadInitialData();
                    // LoadInitialData has already started a refresh, so the project list is
                    // rebuilt twice here.
                    _ = RefreshProjectsAsync();

                    UpdateStatus($"Projet changé: {e.NewProjectName}", Brushes.Green);
                });
            }
            catch (Exception)
            {
                // Silent fail
            }
        }

        /// <summary>
        /// The name is checked for blanks before its length, so whitespace-only input gets the
        /// "empty" message. The project is created only in the cache, and a false result from the
        /// cache is reported as a duplicate name.
        /// </summary>
        private async Task CreateProjectAsync()
        {
            if (string.IsNullOrWhiteSpace(ProjectName))
            {
                UpdateStatus("Le nom du projet ne peut pas être vide", Brushes.Red);
                return;
            }

            if (ProjectName.Length < 3)
            {
                UpdateStatus("Le nom doit contenir au moins 3 caractères", Brushes.Red);
                return;
            }

            try
            {
                if (_unifiedCache.CreateProject(ProjectName))
                {
                    // Refreshing before selecting ensures the new name is already in
                    // AvailableProjects when it becomes the selection.
                    await RefreshProjectsAsync();
                    SelectedProject = ProjectName;

                    // Clearing the name runs its setter, which writes its own status; the next
                    // line overwrites that status and uses SelectedProject because ProjectName is
                    // now empty.
                    ProjectName = string.Empty;
                    UpdateStatus($"Projet créé: {SelectedProject} (pas encore sur disque)", Brushes.Green);

                    // Project not yet saved
                    _unifiedCache.MarkAsDirty();
                    HasUnsavedChanges = true;
                }
                else
                {
                    UpdateStatus("Échec création: projet existe déjà", Brushes.Red);
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
            }
        }

        /// <summary>
        /// Switching has no separate path; it runs the full apply, so any pending TDMS path and
        /// export changes are committed at the same time.
        /// </summary>
        private async Task SwitchProjectAsync()
        {
            // Switching is performed by applying the pending changes
            await ApplyChangesAsync();
        }

        /// <summary>
        /// Rejects an empty selection and the literal "Default" project, then asks for confirmation
        /// before deleting. The deletion is made only in the cache, so the disk still holds the
        /// project until the next save.
        /// </summary>
        private async Task DeleteProjectAsync()
        {
            if (string.IsNullOrEmpty(SelectedProject))
            {
                UpdateStatus("Aucun projet sélectionné", Brushes.Red);
                return;
            }

            if (SelectedProject == "Default")
            {
                UpdateStatus("Impossible de supprimer le projet par défaut", Brushes.Red);
                return;
            }

            if (!_dialogService.ShowConfirm($"Supprimer le projet '{SelectedProject}'?\n\nCette action est irréversible.", "Confirmer la suppression"))
            {
                UpdateStatus("Suppression annulée", Brushes.Orange);
                return;
            }

            try
            {
                // The cache's current project is not changed here; the new selection takes effect
                // only at the next apply.
                if (_unifiedCache.DeleteProject(SelectedProject))
                {
                    await RefreshProjectsAsync();

                    // Switch back to first available project
                    if (AvailableProjects.Count > 0)
                    {
                        // The refresh has just sorted the list, so this is the alphabetically
                        // first remaining name; for example, with "Alpha" and "Beta" left, "Alpha"
                        // is selected.
                        SelectedProject = AvailableProjects.First();
                    }
                    else
                    {
                        // Fallback when the cache reports no projects at all.
                        SelectedProject = "Default";
                    }

                    UpdateStatus("Projet supprimé (pas encore sur disque)", Brushes.Green);

                    // Project list modified
                    _unifiedCache.MarkAsDirty();
                    HasUnsavedChanges = true;
                }
                else
                {
                    UpdateStatus("Échec de la suppression", Brushes.Red);
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
            }
        }

        /// <summary>
        /// Appliquer + sauvegarder dans la bonne séquence
        /// </summary>
        private async Task SaveProjectAsync()
        {
            // Runs in order: chart sync, apply, chart persistence, workspace layout, disk write.
            // Only a failed apply stops the sequence early. Failures in the chart or workspace
            // steps are swallowed so that the disk write still happens. The unsaved flag is
            // cleared only when SaveAsync succeeds.
            try
            {
                UpdateStatus("Sauvegarde complète en cours...", Brushes.Blue);

                // ÉTAPE 0: SYNCHRONISER les graphiques UI AVANT tout
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    // Runs inside a blocking Dispatcher.Invoke, so the chart state has been pushed
                    // into the view model before ApplyChangesAsync reads anything.
                    var mainView = Application.Current.Windows
                        .OfType<Views.MainWindow>()
                        .FirstOrDefault();

                    mainView?.SyncUIChartsToViewModel();
                });

                // ÉTAPE 1: Appliquer les changements (changement projet + TDMS + AutoExport)
                if (!await ApplyChangesAsync())
                {
                    // This replaces the more specific message that Validate or the apply step had
                    // just written.
                    UpdateStatus("Échec: validation échouée", Brushes.Red);
                    return;
                }

                // ÉTAPE 2: Sauvegarder les graphiques UI (maintenant que le bon projet est chargé)
                if (_projectManager != null)
                {
                    try
                    {
                        // Runs after the apply step, so the chart settings are persisted against
                        // whichever project the apply step left current.
                        await _projectManager.PersistChartSettingsCacheAsync();
                    }
                    catch (Exception)
                    {
                        // Chart persist failed - continue
                    }
                }

                // ÉTAPE 3: Sauvegarder le workspace
                var mainWindow = Application.Current.Windows
                    .OfType<Window>()
                    .FirstOrDefault(w => w.DataContext is MainWindowViewModel);

                // The workspace view model is reached through the window whose DataContext is the
                // main window view model; when no such window is open, this step is skipped.
                var mainVm = mainWindow?.DataContext as MainWindowViewModel;

                if (mainVm?._workspaceViewModel != null)
                {
                    try
                    {
                        await mainVm._workspaceViewModel.SaveCurrentLayoutAsync();
                    }
                    catch (Exception)
                    {
                        // Continue with save even if workspace fails
                    }
                }

                // ÉTAPE 4: Écrire TOUT sur disque
                if (await _unifiedCache.SaveAsync())
                {
                    // LastSavedInfo is computed from the cache, so it is notified here to show the
                    // new save time.
                    UpdateStatus("✅ Sauvegarde complète réussie", Brushes.Green);
                    OnPropertyChanged(nameof(LastSavedInfo));
                    HasUnsavedChanges = false;
                }
                else
                {
                    UpdateStatus("❌ Échec de la sauvegarde", Brushes.Red);
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
            }
        }

        /// <summary>
        /// The project names are read on the calling thread, and the bound ObservableCollection is
        /// then rebuilt on the dispatcher, because WPF bindings require changes on the UI thread.
        /// The selection is written through its backing field, so the setter's unsaved-flag
        /// recompute does not run. A single notification is raised at the end.
        /// </summary>
        private async Task RefreshProjectsAsync()
        {
            try
            {
                var projects = _unifiedCache.GetAllProjectNames();

                // Wait for UI update with consistent state
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    // Save current selection
                    var currentSelection = _selectedProject;

                    // Update collection
                    AvailableProjects.Clear();
                    // Names are sorted with the default string comparer, so the order is
                    // culture-sensitive and "first project" means the first in that order.
                    foreach (var project in projects.OrderBy(p => p))
                    {
                        AvailableProjects.Add(project);
                    }

                    // Validate selection - don't auto-switch during initialization
                    // Only restore if we had a valid selection before
                    if (!string.IsNullOrEmpty(currentSelection))
                    {
                        // A previous selection is kept when it still exists. For example, if
                        // "Beta" was selected and has disappeared, the cache's current project
                        // "Alpha" is used when it is listed; if neither is listed, the first
                        // sorted name is used.
                        if (AvailableProjects.Contains(currentSelection))
                        {
                            // User had a valid project selected, restore it
                            _selectedProject = currentSelection;
                        }
                        else
                        {
                            // Selection no longer valid, use cache's current project if available
                            var cacheCurrentProject = _unifiedCache.GetCurrentProjectName();
                            if (AvailableProjects.Contains(cacheCurrentProject))
                            {
                                _selectedProject = cacheCurrentProject;
                            }
                            else if (AvailableProjects.Count > 0)
                            {
                                // Last resort: pick first project
                                _selectedProject = AvailableProjects.First();
                            }
                        }
                    }
                    else if (AvailableProjects.Count > 0)
                    {
                        // No previous selection - use cache's current project if valid
                        var cacheCurrentProject = _unifiedCache.GetCurrentProjectName();
                        if (AvailableProjects.Contains(cacheCurrentProject))
                        {
                            _selectedProject = cacheCurrentProject;
                        }
                        else
                        {
                            // With no previous selection and an empty list, neither branch runs
                            // and the selection stays empty.
                            _selectedProject = AvailableProjects.First();
                        }
                    }

                    // Single notification with final value
                    OnPropertyChanged(nameof(SelectedProject));
                    // Writing this message replaces any status set before the queued work ran.
                    UpdateStatus($"{AvailableProjects.Count} projet(s) disponible(s)", Brushes.Green);
                });
            }
            catch (Exception ex)
            {
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
            }
        }

        private void BrowseTdmsPath()
        {
            try
            {
                // The dialog opens on the current working path, and cancelling it leaves
                // everything unchanged.
                var dialog = new FolderBrowserDialog
                {
                    Description = "Sélectionner le répertoire de sauvegarde TDMS (global pour tous les projets)",
                    ShowNewFolderButton = true,
                    SelectedPath = TdmsSavePath
                };

                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    // The setter already recomputes the unsaved flag and sets a status; the next
                    // two lines replace that message and force the flag to true.
                    TdmsSavePath = dialog.SelectedPath;
                    UpdateStatus("Chemin TDMS sélectionné (pas encore sauvegardé)", Brushes.Blue);
                    HasUnsavedChanges = true;
                }
            }
            catch (Exception ex)
            {
                UpdateStatus($"Erreur: {ex.Message}", Brushes.Red);
            }
        }

        /// <summary>
        /// Recomputes the flag instead of setting it. The flag is true when a project name is being
        /// typed, the selection differs from the cache's current project, the path is pending, or
        /// the cache is dirty. For example, an empty name, a matching selection, equal paths and a
        /// clean cache give false.
        /// </summary>
        private void UpdateHasUnsavedChanges()
        {
            if (_isUpdatingFromCache)
                return;

            // Check if anything has changed
            var hasChanges = !string.IsNullOrEmpty(ProjectName) ||
                    SelectedProject != CurrentProjectName ||
                    _workingTdmsPath != _originalTdmsPath ||
                    _unifiedCache.IsDirty;

            HasUnsavedChanges = hasChanges;
        }

        /// <summary>
        /// The view has a single status line, so the last call wins.
        /// </summary>
        private void UpdateStatus(string message, SolidColorBrush color)
        {
            StatusMessage = message;
            StatusColor = color;
        }

        /// <summary>
        /// Uses the same hard-coded folder as the fallback in LoadInitialData, for both the working
        /// and the applied path, so no change is reported as pending.
        /// </summary>
        private void SetDefaultValues()
        {
            _workingTdmsPath = @"C:\DataAcquisition\TDMS";
            _originalTdmsPath = @"C:\DataAcquisition\TDMS";
            OnPropertyChanged(nameof(TdmsSavePath));
        }

        public override void Cleanup()
        {
            // Unsubscribing matters because the cache's event holds a reference to this instance
            // and would keep calling LoadInitialData on it.
            _unifiedCache.ProjectSwitched -= OnCacheProjectSwitched;

            // Clear collections
            AvailableProjects?.Clear();

            base.Cleanup();
        }

        /// <summary>
        /// Reloads only the export flags from the cache, discarding any export edits that were not
        /// applied. The unsaved flag and the cache's dirty mark are left unchanged.
        /// </summary>
        public void LoadFromCache()
        {
            try
            {
                var settings = _unifiedCache.GetAppSettings()?.ProjectSetup?.ExportSettings;

                if (settings != null)
                {
                    // Charger les valeurs en mémoire SANS déclencher PropertyChanged
                    _autoExportEnabled = settings.AutoExportEnabled;
                    _exportFormatExcel = settings.ExportFormatExcel;
                    _exportFormatCsv = settings.ExportFormatCsv;
                    _exportFormatBoth = settings.ExportFormatBoth;
                    _exportStatistics = settings.ExportStatistics;
                    _exportHarmonics = settings.ExportHarmonics;
                    _exportVirtualChannels = settings.ExportVirtualChannels;
                    _exportRawSignals = settings.ExportRawSignals;

                    // NOTIFIER l'UI que les valeurs ont changé (pour rafraîchir le binding)
                    OnPropertyChanged(nameof(AutoExportEnabled));
                    OnPropertyChanged(nameof(ExportFormatExcel));
                    OnPropertyChanged(nameof(ExportFormatCsv));
                    OnPropertyChanged(nameof(ExportFormatBoth));
                    OnPropertyChanged(nameof(ExportStatistics));
                    OnPropertyChanged(nameof(ExportHarmonics));
                    OnPropertyChanged(nameof(ExportVirtualChannels));
                    OnPropertyChanged(nameof(ExportRawSignals));
                    // AnyExportEnabled is derived from the format flags, so it is notified here as
                    // well, whereas LoadInitialData does not notify it.
                    OnPropertyChanged(nameof(AnyExportEnabled));
                }

                // LOG pour vérifier
                Helpers.DebugHelper.Log(
                    Helpers.DebugLevel.Info,
                    "ProjectSetup",
                    $"✅ LoadFromCache: AutoExport={_autoExportEnabled} | " +
                    $"Excel={_exportFormatExcel} | Csv={_exportFormatCsv} | " +
                    $"Raw={_exportRawSignals}");
            }
            catch (Exception ex)
            {
                // Failures are only logged; unlike the command handlers, this method does not
                // touch the status line.
                Helpers.DebugHelper.LogException("ProjectSetup", ex, "Erreur LoadFromCache");
            }
        }
    }
}
