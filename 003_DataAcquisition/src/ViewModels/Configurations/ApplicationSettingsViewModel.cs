/*
 * Backs the application settings page: each editable setting reads and writes a working copy of
 * ApplicationConfig, and a second copy taken at load or apply time lets CancelChanges restore the
 * last saved state. LoadFromCache fills both copies from the unified cache, creating defaults when
 * it holds none, and runs again whenever the cache reports an application change or a project
 * switch. ApplyChangesAsync validates the settings, pushes the working copy back into the cache,
 * then applies the theme, chart layout and logging. The same class also checks a remote server for
 * a newer version, asks the user through the dialog service, and can start an elevated updater
 * before shutting the application down.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.IO;
using System.Net.Http;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;
using DataAcquisition.Constants;
using DataAcquisition.Events;
using DataAcquisition.Infrastructure; // ✅ Ajouté pour AppInfo
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Localization;
using DataAcquisition.Services.Themes;
using DataAcquisition.Services.Update;
using DataAcquisition.Helpers;

// ✅ Alias pour résoudre Brush ambigu
using WpfBrush = System.Windows.Media.Brush;
using Application = System.Windows.Application;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// Change tracking rests on two things: each setter raises HasUnsavedChanges unless a cache
    /// reload is running, and the event subscriptions made in the constructor are removed again in
    /// Cleanup.
    /// </summary>
    public class ApplicationSettingsViewModel : BaseViewModel, IConfigurationViewModel
    {
        /// <summary>
        /// Both source and destination of the ApplicationConfig. Its ApplicationChanged and
        /// ProjectSwitched events are subscribed in the constructor and unsubscribed in Cleanup.
        /// </summary>
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// The copy that the bound properties edit directly. Load, cancel and defaults replace it
        /// rather than change it, so each of those paths raises PropertyChanged again for every
        /// delegated property.
        /// </summary>
        private ApplicationConfig _workingConfig;
        /// <summary>
        /// Snapshot of the last loaded or applied settings. CancelChanges clones it back into the
        /// working copy, and ApplyChangesAsync clones it again from the working copy after a
        /// successful save.
        /// </summary>
        private ApplicationConfig _originalConfig;
        /// <summary>
        /// True only while LoadFromCache runs, including its fallback to SetDefaultValues. The
        /// ChartsPerPanel setter reads it so that a reload is not flagged as a user edit.
        /// </summary>
        private bool _isUpdatingFromCache;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// The language is kept here, not in the working config, until ApplyChangesAsync copies its
        /// Code across.
        /// </summary>
        private CultureInfoItem _selectedLanguage;
        private bool _hasUnsavedChanges;
        private bool _isApplying;
        /// <summary>
        /// True for the whole of ApplyChangesAsync. Its finally block clears it after success,
        /// validation failure or an exception.
        /// </summary>
        public bool IsApplying
        {
            get => _isApplying;
            private set => SetProperty(ref _isApplying, value);
        }
        /// <summary>
        /// Set for the duration of a check started through CheckForUpdates and cleared in that
        /// method's finally block.
        /// </summary>
        private bool _userRequestedCheck = false;

        // Limites pour ChartsPerPanel
        private const int MIN_CHARTS_PER_PANEL = 2;
        private const int MAX_CHARTS_PER_PANEL = 6;
        private const int DEFAULT_CHARTS_PER_PANEL = 6;

        /// <summary>
        /// The choices offered to the view. The setter accepts any whole number from 2 to 6, so a
        /// stored 3 or 5 is kept as it is.
        /// </summary>
        public ObservableCollection<int> AvailableChartsPerPanel { get; } = new ObservableCollection<int> { 2, 4, 6 };

        /// <summary>
        /// Order matters here. Load, cancel and defaults fall back to the first entry when the
        /// stored code matches none, so a stored "de-DE" selects English.
        /// </summary>
        public List<CultureInfoItem> AvailableLanguages { get; } = new List<CultureInfoItem>
        {
            new CultureInfoItem("English", "en-US"),
            new CultureInfoItem("Français", "fr-CA"),
            new CultureInfoItem("Español", "es-ES")
        };

        /// <summary>
        /// These names are passed unchanged to ThemeManager.ApplyTheme when settings are applied or
        /// cancelled.
        /// </summary>
        public List<string> AvailableThemes { get; } = new List<string> { "Light", "Dark", "Blue" };
        public List<string> SpeedUnits { get; } = new List<string> { "RPM", "Hz", "m/s" };
        public List<int> DecimalPlacesOptions { get; } = new List<int> { 0, 1, 2, 3, 4 };

        /// <summary>
        /// StatusColor calls Contains on this text, so it is expected never to be null.
        /// </summary>
        private string _statusMessage = "Ready";
        /// <summary>
        /// Mirrors _workingConfig.ChartsPerPanel but survives replacement of the working copy.
        /// ApplyChangesAsync writes it back into the working copy before saving.
        /// </summary>
        private int _chartsPerPanel = 6;
        /// <summary>
        /// Holds the UpdateInfo of the newest version found. It is set by SetUpdateAvailable and by
        /// any check that finds a newer version, and the silent check clears it when none is found.
        /// </summary>
        private UpdateInfo _availableUpdate;
        private bool _updateAvailable;

        // Propriétés
        public int ChartsPerPanel
        {
            get => _chartsPerPanel;
            set
            {
                // Validation et clamping
                var validValue = value;
                // Clamps to the 2 to 6 range before storing. For example 1 becomes 2, 8 becomes 6,
                // and 4 passes unchanged.
                if (validValue < MIN_CHARTS_PER_PANEL) validValue = MIN_CHARTS_PER_PANEL;
                if (validValue > MAX_CHARTS_PER_PANEL) validValue = MAX_CHARTS_PER_PANEL;

                // The working copy is written and the change flagged only when SetProperty returns
                // true. Assigning the current value again therefore leaves HasUnsavedChanges as it
                // was.
                if (SetProperty(ref _chartsPerPanel, validValue))
                {
                    // ✅ Mise à jour du working config
                    if (_workingConfig != null && _workingConfig.ChartsPerPanel != validValue)
                    {
                        _workingConfig.ChartsPerPanel = validValue;
                    }

                    // During a cache reload the value comes from stored settings, not from the
                    // user, so it must not mark the page dirty.
                    if (!_isUpdatingFromCache)
                        HasUnsavedChanges = true;
                }
            }
        }

        public bool UpdateAvailable
        {
            get => _updateAvailable;
            private set => SetProperty(ref _updateAvailable, value);
        }

        public CultureInfoItem SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // This setter does not check _isUpdatingFromCache. Load, cancel and defaults
                // therefore mark the page dirty here, then clear HasUnsavedChanges at their end,
                // so that reset must stay after their language assignment.
                if (_selectedLanguage != value)
                {
                    _selectedLanguage = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public string SelectedTheme
        {
            // Every setting from here through DecimalPlaces reads and writes _workingConfig
            // directly. The constructor creates that object before any binding can read it. Each
            // setter raises PropertyChanged and marks the page dirty only when the value really
            // differs.
            get => _workingConfig.Theme;
            set
            {
                if (_workingConfig.Theme != value)
                {
                    _workingConfig.Theme = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public bool RemoteMonitoring
        {
            get => _workingConfig.RemoteMonitoring;
            set
            {
                if (_workingConfig.RemoteMonitoring != value)
                {
                    _workingConfig.RemoteMonitoring = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public bool RestoreWindowLayout
        {
            get => _workingConfig.RestoreWindowLayout;
            set
            {
                if (_workingConfig.RestoreWindowLayout != value)
                {
                    _workingConfig.RestoreWindowLayout = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public bool EnableFileLogging
        {
            get => _workingConfig.EnableFileLogging;
            set
            {
                if (_workingConfig.EnableFileLogging != value)
                {
                    _workingConfig.EnableFileLogging = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public bool EnableDetailedLogging
        {
            get => _workingConfig.EnableDetailedLogging;
            set
            {
                if (_workingConfig.EnableDetailedLogging != value)
                {
                    _workingConfig.EnableDetailedLogging = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Set either by binding or by BrowseLogPath. It may be empty while file logging is off,
        /// and UpdateLoggingFromWorkingConfig uses the default directory whenever it is empty.
        /// </summary>
        public string LogPath
        {
            get => _workingConfig.LogPath;
            set
            {
                if (_workingConfig.LogPath != value)
                {
                    _workingConfig.LogPath = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public bool AutoSaveEnabled
        {
            get => _workingConfig.AutoSaveEnabled;
            set
            {
                if (_workingConfig.AutoSaveEnabled != value)
                {
                    _workingConfig.AutoSaveEnabled = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// The setter does no range check. Validate rejects values outside 1 to 60, and only when
        /// changes are applied.
        /// </summary>
        public int AutoSaveInterval
        {
            get => _workingConfig.AutoSaveInterval;
            set
            {
                if (_workingConfig.AutoSaveInterval != value)
                {
                    _workingConfig.AutoSaveInterval = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        public string SelectedSpeedUnit
        {
            get => _workingConfig.SpeedUnit;
            set
            {
                if (_workingConfig.SpeedUnit != value)
                {
                    _workingConfig.SpeedUnit = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Validate limits this to 0 to 4, the same values DecimalPlacesOptions offers.
        /// </summary>
        public int DecimalPlaces
        {
            get => _workingConfig.DecimalPlaces;
            set
            {
                if (_workingConfig.DecimalPlaces != value)
                {
                    _workingConfig.DecimalPlaces = value;
                    OnPropertyChanged();
                    HasUnsavedChanges = true;
                }
            }
        }

        /// <summary>
        /// Built from AppInfo.Version, the same string the update checks parse with System.Version.
        /// </summary>
        public string AppVersion => $"Version {AppInfo.Version}";
        public string StatusMessage
        {
            get => _statusMessage;
            set
            {
                // StatusColor depends on this text, so its change is raised together with it.
                // Every place that changes UpdateAvailable sets StatusMessage afterwards, and that
                // is what refreshes the colour.
                if (SetProperty(ref _statusMessage, value))
                    OnPropertyChanged(nameof(StatusColor));
            }
        }

        /// <summary>
        /// Orange whenever an update is flagged, otherwise red if the message contains Erreur or
        /// Error, otherwise green. For example "Error during cancellation" shows red, while "Check
        /// failed" and "Server unavailable" show green.
        /// </summary>
        public WpfBrush StatusColor
        {
            get
            {
                if (_updateAvailable)
                    return System.Windows.Media.Brushes.Orange;
                if (_statusMessage.Contains("Erreur") || _statusMessage.Contains("Error"))
                    return System.Windows.Media.Brushes.Red;
                return System.Windows.Media.Brushes.Green;
            }
        }

        /// <summary>
        /// The private setter means only the property setters and the load, apply, cancel and
        /// default paths change this flag.
        /// </summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => SetProperty(ref _hasUnsavedChanges, value);
        }

        // Commandes
        public ICommand ApplyLanguageCommand { get; }
        public ICommand BrowseLogPathCommand { get; }
        public ICommand CheckForUpdatesCommand { get; }
        public ICommand OpenLogDirectoryCommand { get; }

        /// <summary>
        /// The order here matters. Both config copies exist before any binding reads them, and the
        /// cache events are hooked before the first load so that no change is missed.
        /// </summary>
        public ApplicationSettingsViewModel(
            IUnifiedCacheService unifiedCache,
            IDialogService dialogService)
        {
            _unifiedCache = unifiedCache;
            _dialogService = dialogService;

            _workingConfig = new ApplicationConfig();
            _originalConfig = new ApplicationConfig();

            _unifiedCache.ApplicationChanged += OnCacheChanged;
            _unifiedCache.ProjectSwitched += OnProjectSwitched;

            // Communes
            ApplyLanguageCommand = new RelayCommand(ApplyLanguage);
            // Each command wraps a private method through RelayCommand. CheckForUpdatesCommand
            // targets the async void CheckForUpdates, so the command returns before the check
            // finishes.
            BrowseLogPathCommand = new RelayCommand(BrowseLogPath);
            CheckForUpdatesCommand = new RelayCommand(CheckForUpdates);
            OpenLogDirectoryCommand = new RelayCommand(OpenLogDirectory);

            LoadFromCache();

            // When App.GetStartupUpdateInfo returns null, the flag is cleared and Ready is shown.
            // Any other value is treated as an available update, with no version comparison here.
            var updateInfo = App.GetStartupUpdateInfo();
            SetUpdateAvailable(updateInfo);

            DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "ApplicationSettingsViewModel initialisé");
        }

        // Vérification silencieuse (ne montre pas de popup)
        private async Task CheckForUpdatesSilentAsync()
        {
            // Same version comparison as CheckForUpdates, but with no dialogs. A newer remote
            // version flags the update and an equal or older one clears it. Any failure also
            // clears the flag and shows Ready, including a null or malformed version string that
            // System.Version cannot parse.
            try
            {
                DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "🔍 Vérification silencieuse des mises à jour...");

                var client = new UpdateService();
                var latest = await client.GetLatestVersionAsync("http://updates.example");

                var localVersion = new System.Version(AppInfo.Version);
                var remoteVersion = new System.Version(latest.Version);

                DebugHelper.Log(DebugLevel.Info, "ApplicationSettings",
                    $"📊 Version locale : {localVersion} | Version distante : {remoteVersion}");

                if (remoteVersion > localVersion)
                {
                    _availableUpdate = latest;
                    // State changes go through the dispatcher, so they run on the UI thread
                    // whichever thread the await resumes on.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateAvailable = true;
                        StatusMessage = $"🔄 Update available: v{latest.Version}";
                        DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "⬆ Nouvelle version détectée : " + latest.Version);
                    });
                }
                else
                {
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        UpdateAvailable = false;
                        _availableUpdate = null;
                        StatusMessage = "Ready";
                        DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "✅ Application à jour");
                    });
                }
            }
            catch (HttpRequestException ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "ApplicationSettings", $"⚠ Serveur inaccessible : {ex.Message}");
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateAvailable = false;
                    StatusMessage = "Ready";
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "ApplicationSettings", $"❌ Erreur vérification silencieuse : {ex.Message}");
                await Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateAvailable = false;
                    StatusMessage = "Ready";
                });
            }
        }

        /// <summary>
        /// Public entry point for an update found elsewhere. It trusts the caller and compares no
        /// versions; null resets the flag and the message.
        /// </summary>
        public void SetUpdateAvailable(UpdateInfo updateInfo)
        {
            if (updateInfo == null)
            {
                UpdateAvailable = false;
                StatusMessage = "Ready";
                return;
            }

            _availableUpdate = updateInfo;
            UpdateAvailable = true;
            StatusMessage = $"🔄 Update available: v{updateInfo.Version}";
        }

        public void LoadFromCache()
        {
            try
            {
                // The flag is raised first so that the ChartsPerPanel assignment below counts as a
                // reload. The finally block lowers it even when loading fails.
                _isUpdatingFromCache = true;

                var app = _unifiedCache.GetApplicationConfig();

                // Création par défaut si null
                if (app == null)
                {
                    // An empty cache is seeded with defaults, so later loads read the same values
                    // back instead of building them again.
                    app = CreateDefaultApplicationConfig();
                    _unifiedCache.UpdateApplicationConfig(app);
                }

                // Two separate clones are needed. Editing the working copy must change neither the
                // snapshot used by CancelChanges nor the object the cache returned.
                _originalConfig = CloneApplicationConfig(app);
                _workingConfig = CloneApplicationConfig(app);

                // ✅ Validation explicite avec limites BORNEES
                var configValue = _workingConfig.ChartsPerPanel;
                // A second clamp to the same 2 to 6 range the setter applies. For example a stored
                // 10 becomes 6 before it is assigned.
                if (configValue < 2) configValue = 2;
                else if (configValue > 6) configValue = 6;

                // This goes through the setter so the field, the working copy and the bindings
                // agree. Because _isUpdatingFromCache is set, no dirty flag is raised.
                ChartsPerPanel = configValue;

                // Charger la culture - si pas trouvée, utiliser la première (English)
                SelectedLanguage = AvailableLanguages.Find(l => l.Code == _workingConfig.Language)
                                 ?? AvailableLanguages[0];

                // Notifier les changements
                OnPropertyChanged(nameof(SelectedTheme));
                // The delegated properties have no fields of their own. After _workingConfig is
                // replaced, each one must be raised again so the view reads it anew.
                OnPropertyChanged(nameof(RemoteMonitoring));
                OnPropertyChanged(nameof(RestoreWindowLayout));
                OnPropertyChanged(nameof(EnableFileLogging));
                OnPropertyChanged(nameof(EnableDetailedLogging));
                OnPropertyChanged(nameof(LogPath));
                OnPropertyChanged(nameof(AutoSaveEnabled));
                OnPropertyChanged(nameof(AutoSaveInterval));
                OnPropertyChanged(nameof(SelectedSpeedUnit));
                OnPropertyChanged(nameof(DecimalPlaces));

                // Mettre à jour la disposition globale
                ChartLayoutConstants.UpdateChartsPerPanel(ChartsPerPanel);

                // Cleared last because assigning SelectedLanguage above set it. It is raised again
                // explicitly so the view refreshes even when SetProperty sees no change.
                HasUnsavedChanges = false;
                OnPropertyChanged(nameof(HasUnsavedChanges));
            }
            catch (Exception ex)
            {
                // Any failure, including one thrown by the cache, falls back to built-in defaults
                // without writing them to the cache.
                DebugHelper.LogException("ApplicationSettings", ex, "Erreur LoadFromCache");
                // En cas d'erreur, utiliser les valeurs par défaut
                SetDefaultValues();
            }
            finally
            {
                _isUpdatingFromCache = false;
            }
        }

        // Méthode pour créer une configuration par défaut
        private ApplicationConfig CreateDefaultApplicationConfig()
        {
            // RemoteServerUrl and RemoteSiteId are not set here, so they keep whatever
            // ApplicationConfig initialises them to.
            return new ApplicationConfig
            {
                Language = "en-US",
                Theme = "Light",
                RemoteMonitoring = false,
                RestoreWindowLayout = false,
                ChartsPerPanel = 6,
                EnableFileLogging = true,
                EnableDetailedLogging = false,
                LogPath = GetDefaultLogDirectory(),
                AutoSaveEnabled = true,
                AutoSaveInterval = 5,
                SpeedUnit = "RPM",
                DecimalPlaces = 2
            };
        }

        /// <summary>
        /// Returns true only when validation passes and every step completes. Invalid input and
        /// exceptions both return false, and StatusMessage tells them apart. Task.Yield makes the
        /// rest of the method run as a later continuation.
        /// </summary>
        public async Task<bool> ApplyChangesAsync()
        {
            try
            {
                IsApplying = true;

                if (!Validate())
                {
                    StatusMessage = "Validation failed";
                    return false;
                }

                // Sauvegarder dans working config d'abord
                _workingConfig.ChartsPerPanel = _chartsPerPanel;
                // Language and chart count are kept outside the working copy during editing, so
                // they are written into it here before it goes to the cache. A null selection is
                // saved as en-US.
                _workingConfig.Language = SelectedLanguage?.Code ?? "en-US";

                // ✅ Mettre à jour le cache EXPLICITEMENT
                _unifiedCache.UpdateApplicationConfig(_workingConfig);

                // ✅ Attendre un instant pour que le cache se propage
                await Task.Yield();

                // Appliquer thème
                ApplyThemeFromWorkingConfig();

                // Mettre à jour constantes
                ChartLayoutConstants.UpdateChartsPerPanel(_chartsPerPanel);

                // Mettre à jour originale
                _originalConfig = CloneApplicationConfig(_workingConfig);

                // The snapshot taken just above is a clone, not a shared object, so later edits
                // leave the cancel point intact. Logging is reconfigured after that, and a logging
                // error is only logged, so it does not fail the apply.
                UpdateLoggingFromWorkingConfig();
                HasUnsavedChanges = false;
                OnPropertyChanged(nameof(HasUnsavedChanges));

                StatusMessage = "Settings applied successfully";
                return true;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ApplicationSettings", ex, "Erreur ApplyChangesAsync");
                StatusMessage = "Erreur: " + ex.Message;
                return false;
            }
            finally
            {
                IsApplying = false;
            }
        }

        /// <summary>
        /// A null or empty theme keeps the current theme, and ThemeManager is not called.
        /// </summary>
        private void ApplyThemeFromWorkingConfig()
        {
            if (!string.IsNullOrEmpty(_workingConfig.Theme))
            {
                ThemeManager.Instance.ApplyTheme(_workingConfig.Theme);
            }
        }

        /// <summary>
        /// Replaces the working copy with a fresh clone of the snapshot. It then pushes the
        /// snapshot's chart count, theme and logging settings to their global owners and refreshes
        /// every binding. The cache is not touched.
        /// </summary>
        public void CancelChanges()
        {
            try
            {
                // Restaurer depuis original
                _workingConfig = CloneApplicationConfig(_originalConfig);

                // _isUpdatingFromCache is false here, so this setter call can mark the page dirty.
                // The reset further down clears it again.
                ChartsPerPanel = _workingConfig.ChartsPerPanel;
                ChartLayoutConstants.UpdateChartsPerPanel(_chartsPerPanel);

                if (!string.IsNullOrEmpty(_originalConfig.Theme))
                {
                    ThemeManager.Instance.ApplyTheme(_originalConfig.Theme);
                }

                // Recharger sans reset
                SelectedLanguage = AvailableLanguages.Find(l => l.Code == _workingConfig.Language)
                                 ?? AvailableLanguages[0];
                OnPropertyChanged(nameof(SelectedTheme));
                OnPropertyChanged(nameof(RemoteMonitoring));
                OnPropertyChanged(nameof(RestoreWindowLayout));
                OnPropertyChanged(nameof(EnableFileLogging));
                OnPropertyChanged(nameof(EnableDetailedLogging));
                OnPropertyChanged(nameof(LogPath));
                OnPropertyChanged(nameof(AutoSaveEnabled));
                OnPropertyChanged(nameof(AutoSaveInterval));
                OnPropertyChanged(nameof(SelectedSpeedUnit));
                OnPropertyChanged(nameof(DecimalPlaces));

                // Must come after the SelectedLanguage assignment, which sets the flag.
                HasUnsavedChanges = false;
                OnPropertyChanged(nameof(HasUnsavedChanges));

                UpdateLoggingFromWorkingConfig();

                StatusMessage = "Changes cancelled";
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ApplicationSettings", ex, "Erreur CancelChanges");
                StatusMessage = "Error during cancellation";
            }
        }

        /// <summary>
        /// Checks run in order and stop at the first failure, whose message stays in StatusMessage.
        /// The rules are an auto-save interval of 1 to 60, a log path whenever file logging is on,
        /// and 0 to 4 decimal places. The interval is checked even when auto-save is off.
        /// </summary>
        public bool Validate()
        {
            if (AutoSaveInterval < 1 || AutoSaveInterval > 60)
            {
                StatusMessage = "The auto-save interval must be 1 to 60 minutes.";
                DebugHelper.Log(DebugLevel.Warning, "ApplicationSettings",
                    $"Intervalle de sauvegarde automatique invalide: {AutoSaveInterval}");
                return false;
            }

            if (EnableFileLogging && string.IsNullOrEmpty(LogPath))
            {
                StatusMessage = "A log folder is needed to log to file.";
                DebugHelper.Log(DebugLevel.Warning, "ApplicationSettings",
                    $"Chemin de log non spécifié alors que le logging fichier est activé");
                return false;
            }

            if (DecimalPlaces < 0 || DecimalPlaces > 4)
            {
                StatusMessage = "Decimal places must be 0 to 4.";
                DebugHelper.Log(DebugLevel.Warning, "ApplicationSettings",
                    $"Nombre de décimales invalide: {DecimalPlaces}");
                return false;
            }

            DebugHelper.Log(DebugLevel.Debug, "ApplicationSettings",
                "✅ Validation ApplicationSettings réussie");
            return true;
        }

        /// <summary>
        /// Three outcomes. With file logging off, the file sink is shut down and the method
        /// returns. Otherwise the detail level is set first, then file logging starts at the
        /// configured path, or at the default directory when that path is empty.
        /// </summary>
        private void UpdateLoggingFromWorkingConfig()
        {
            try
            {
                if (!_workingConfig.EnableFileLogging)
                {
                    DebugHelper.ShutdownFileLogging();
                    DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "⛔ File logging DISABLED (console only)");
                    return;
                }

                string logPath = string.IsNullOrEmpty(_workingConfig.LogPath)
                    ? GetDefaultLogDirectory()
                    : _workingConfig.LogPath;

                if (_workingConfig.EnableDetailedLogging)
                {
                    DebugHelper.EnableDetailedLogging();
                    DebugHelper.InitializeFileLogging(logPath);
                    DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "✅ Detailed file logging ENABLED - Path: " + logPath);
                }
                else
                {
                    DebugHelper.DisableDetailedLogging();
                    DebugHelper.InitializeFileLogging(logPath);
                    DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "✅ Normal file logging - Path: " + logPath + " (Error/Critical only)");
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, so a bad log path does not stop ApplyChangesAsync or
                // CancelChanges.
                DebugHelper.LogException("ApplicationSettings", ex, "Erreur configuration logging");
            }
        }

        /// <summary>
        /// The per-user roaming application data folder plus DataAcquisition\Logs. On a typical
        /// Windows setup that is C:\Users\&lt;name&gt;\AppData\Roaming\DataAcquisition\Logs.
        /// </summary>
        private string GetDefaultLogDirectory()
        {
            string baseDir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(baseDir, "DataAcquisition", "Logs");
        }

        /// <summary>
        /// The reload is queued on the UI dispatcher and not awaited, so it and its property
        /// notifications run on the UI thread whichever thread raised the event. A reload replaces
        /// the working copy, so unapplied edits on this page are lost.
        /// </summary>
        private void OnCacheChanged(object sender, ConfigurationChangedEventArgs<ApplicationConfig> e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LoadFromCache();
            });
        }

        /// <summary>
        /// A project switch reloads the same way; the event arguments are not read.
        /// </summary>
        private void OnProjectSwitched(object sender, ProjectSwitchedEventArgs e)
        {
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LoadFromCache();
            });
        }

        /// <summary>
        /// Only sets a message and logs. The selected language reaches the stored config through
        /// ApplyChangesAsync alone.
        /// </summary>
        private void ApplyLanguage()
        {
            StatusMessage = "Language applied. Restart required.";
            DebugHelper.Log(DebugLevel.Info, "ApplicationSettings",
                "Langue appliquée: " + SelectedLanguage?.DisplayName);
        }

        /// <summary>
        /// Opens the Windows Forms folder dialog at the current LogPath. Cancelling changes
        /// nothing, while a chosen folder goes through the LogPath setter and so marks the page
        /// dirty.
        /// </summary>
        private void BrowseLogPath()
        {
            try
            {
                var folderBrowser = new FolderBrowserDialog
                {
                    Description = "Sélectionner le répertoire de logs",
                    SelectedPath = LogPath,
                    ShowNewFolderButton = true
                };

                if (folderBrowser.ShowDialog() == DialogResult.OK)
                {
                    LogPath = folderBrowser.SelectedPath;
                    StatusMessage = "Log path updated";
                    DebugHelper.Log(DebugLevel.Info, "ApplicationSettings",
                        "Chemin de logs mis à jour: " + LogPath);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ApplicationSettings", ex, "Erreur sélection chemin de logs");
                StatusMessage = "Error selecting log path";
            }
        }

        /// <summary>
        /// Hands the work to DebugHelper. Any exception becomes a status message and does not reach
        /// the command.
        /// </summary>
        private void OpenLogDirectory()
        {
            try
            {
                DebugHelper.OpenLogDirectory();
                StatusMessage = "Log directory opened";
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ApplicationSettings", ex, "Erreur ouverture répertoire logs");
                StatusMessage = "Error opening log directory";
            }
        }

        /// <summary>
        /// Declared async void because it is bound to a RelayCommand action. All failures are
        /// caught inside, since an exception escaping an async void method cannot be observed by
        /// its caller.
        /// </summary>
        private async void CheckForUpdates()
        {
            StatusMessage = "Checking for updates...";
            _userRequestedCheck = true;

            try
            {
                var client = new UpdateService();
                var updateInfo = await client.GetLatestVersionAsync("http://updates.example");

                // System.Version compares component by component, and a missing component ranks
                // below zero. With a local 1.2.0 and a remote 1.2, the remote is lower, so the
                // last branch reports a development version.
                var localVersion = new System.Version(AppInfo.Version);
                var remoteVersion = new System.Version(updateInfo.Version);

                if (remoteVersion > localVersion)
                {
                    _availableUpdate = updateInfo;
                    UpdateAvailable = true;
                    StatusMessage = $"🔄 Update available: v{updateInfo.Version}";

                    // The prompt shows the date, the size formatted by FormatFileSize, and the
                    // release notes. Only a yes launches the updater; otherwise the flag stays set
                    // and StatusColor stays orange.
                    bool confirm = _dialogService.ShowConfirm(
                        $"A new version is available ({updateInfo.Version}).\n\n" +
                        $"Release date: {updateInfo.ReleaseDate:dd MMMM yyyy}\n" +
                        $"Size: {FormatFileSize(updateInfo.Size)}\n\n" +
                        $"Release notes:\n{updateInfo.ReleaseNotes ?? "No release notes"}\n\n" +
                        $"Would you like to update now?",
                        "Update available"
                    );

                    if (confirm)
                    {
                        // On success LaunchUpdater shuts the application down, so nothing after
                        // this call should rely on the app staying alive.
                        LaunchUpdater("http://updates.example", updateInfo.Package);
                    }
                    return;
                }
                else if (remoteVersion == localVersion)
                {
                    UpdateAvailable = false;
                    StatusMessage = "Application up to date";
                    _dialogService.ShowInfo(
                        $"You have the latest version ({AppInfo.Version}).",
                        "No update available"
                    );
                    return;
                }
                else
                {
                    UpdateAvailable = false;
                    StatusMessage = "Development version detected";
                    return;
                }
            }
            catch (HttpRequestException)
            {
                // Network errors get their own warning. Any other error, such as a version string
                // that cannot be parsed, falls to the general handler below.
                UpdateAvailable = false;
                StatusMessage = "Server unavailable";
                _dialogService.ShowWarning(
                    "Unable to contact update server.\n\n" +
                    "Please check:\n" +
                    "1. Your internet connection\n" +
                    "2. Server status\n" +
                    "3. Firewall/antivirus settings",
                    "Connection error"
                );
            }
            catch (Exception ex)
            {
                UpdateAvailable = false;
                StatusMessage = "Check failed";
                _dialogService.ShowError($"Update check failed: {ex.Message}", "Error");
            }
            finally
            {
                // Runs once the awaited check completes, not when the command returns.
                _userRequestedCheck = false;
            }
        }

        /// <summary>
        /// Returns at the first await inside CheckForUpdates. The flag set here is set again there
        /// and cleared by that method's finally block.
        /// </summary>
        public void CheckForUpdatesManual()
        {
            _userRequestedCheck = true;
            CheckForUpdates();
        }

        /// <summary>
        /// Vérifie si la mise à jour peut être démarrée (espace disque, droits admin, etc.)
        /// </summary>
        private bool CanProceedWithUpdate(UpdateInfo updateInfo)
        {
            // 1. Vérifier que l'updater existe
            var updaterPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.exe");
            // Checks run in a fixed order and the first failure stops the rest: updater present,
            // disk space, minimum version, then the mandatory confirmation. The minimum-version
            // branch returns the user's answer directly, so a yes there skips the mandatory
            // prompt.
            if (!File.Exists(updaterPath))
            {
                DebugHelper.Log(DebugLevel.Error, "ApplicationSettings", "❌ Updater.exe introuvable dans le dossier de l'application");
                _dialogService.ShowError(
                    "Updater.exe not found. Please reinstall the application.",
                    "Updater missing"
                );
                return false;
            }

            // 2. Vérifier l'espace disque disponible
            if (!HasEnoughDiskSpace(updateInfo.Size))
            {
                DebugHelper.Log(DebugLevel.Error, "ApplicationSettings", "❌ Espace disque insuffisant pour la mise à jour");
                // The message doubles the package size to match the rule in HasEnoughDiskSpace,
                // but leaves out that method's extra 100 Mo margin.
                _dialogService.ShowError(
                    $"Insufficient disk space.\nRequired: approximately {FormatFileSize(updateInfo.Size * 2)} free.",
                    "Insufficient disk space"
                );
                return false;
            }

            // 3. Vérifier la version minimale de l'application (optionnel)
            if (!string.IsNullOrEmpty(updateInfo.MinAppVersion))
            {
                var currentVersion = new System.Version(AppInfo.Version);
                // Both strings must parse as System.Version; a malformed MinAppVersion throws out
                // of this method.
                var minVersion = new System.Version(updateInfo.MinAppVersion);

                if (currentVersion < minVersion)
                {
                    DebugHelper.Log(DebugLevel.Warning, "ApplicationSettings",
                        $"⚠ Version minimale requise : {updateInfo.MinAppVersion} (actuelle : {AppInfo.Version})");
                    return _dialogService.ShowConfirm(
                        $"This update requires at least version {updateInfo.MinAppVersion}.\n" +
                        $"You are running {AppInfo.Version}.\n\n" +
                        "Do you want to try anyway? (may fail)",
                        "Minimum version required"
                    );
                }
            }

            // 4. Confirmation obligatoire si mandatory = true
            if (updateInfo.Mandatory)
            {
                bool confirm = _dialogService.ShowConfirm(
                    "⚠ MANDATORY UPDATE\n\n" +
                    "You must update to continue using the application.\n\n" +
                    "Do you want to proceed now?",
                    "Mandatory update"
                );

                if (!confirm)
                {
                    _dialogService.ShowWarning(
                        "The update is required. The application will now close.",
                        "Mandatory update"
                    );
                    // Declining a mandatory update closes the application, and false is still
                    // returned to the caller.
                    Application.Current.Shutdown();
                }

                return confirm;
            }

            return true;
        }

        /// <summary>
        /// Vérifie l'espace disque disponible
        /// </summary>
        private bool HasEnoughDiskSpace(long requiredSizeBytes)
        {
            try
            {
                // Measures the drive that holds the application's base directory.
                var drive = new DriveInfo(Path.GetPathRoot(AppDomain.CurrentDomain.BaseDirectory));
                // Requires twice the package size plus 100 Mo. A 50 Mo package (52,428,800 bytes)
                // needs more than 209,715,200 bytes free, and exactly that amount fails because
                // the comparison is strict.
                long marginBytes = requiredSizeBytes * 2 + (100 * 1024 * 1024); // 100 Mo de marge

                bool hasSpace = drive.AvailableFreeSpace > marginBytes;

                DebugHelper.Log(DebugLevel.Info, "ApplicationSettings",
                    $"💾 Espace disque → Disponible : {FormatFileSize(drive.AvailableFreeSpace)} | " +
                    $"Requis : {FormatFileSize(marginBytes)} → {hasSpace}");

                return hasSpace;
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "ApplicationSettings",
                    $"⚠ Impossible de vérifier l'espace disque : {ex.Message}");
                // If the drive cannot be read the check passes, so an unknown amount of free space
                // never blocks the update.
                return true; // En cas d'erreur, on continue par sécurité
            }
        }

        // Formatage de la taille
        private string FormatFileSize(long bytes)
        {
            // Divides by 1024 until the value is under 1024 or the largest unit is reached, then
            // prints up to two decimals with the current culture's separator. So 1536 gives 1.5
            // Ko, 1,073,741,824 gives 1 Go, and 2 TiB stays in Go as 2048 Go; negative sizes skip
            // the loop and print in B.
            string[] suffix = { "B", "Ko", "Mo", "Go" };
            double len = bytes;
            int order = 0;
            while (len >= 1024 && order < suffix.Length - 1)
            {
                order++;
                len = len / 1024;
            }
            return string.Format("{0:0.##} {1}", len, suffix[order]);
        }

        private void LaunchUpdater(string serverUrl, string packageName)
        {
            try
            {
                // UpdaterGUI.exe must sit in the application's base directory. Without it the user
                // sees an error and the application keeps running.
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                string updaterGuiPath = Path.Combine(appDir, "UpdaterGUI.exe");

                if (!File.Exists(updaterGuiPath))
                {
                    DebugHelper.Log(DebugLevel.Error, "ApplicationSettings", "❌ UpdaterGUI.exe introuvable");
                    _dialogService.ShowError("UpdaterGUI.exe non trouvé.", "Erreur");
                    return;
                }

                // ✅ Récupérer le nom de l'exécutable
                string exeName = Path.GetFileName(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName
                );

                // ✅ 3 arguments : serverUrl, channel, exeName
                var args = $"\"{serverUrl}\" \"latest\" \"{exeName}\"";

                // The updater receives the server URL, the fixed channel latest and this
                // executable's file name, each quoted. UseShellExecute with the runas verb asks
                // Windows for elevation. If the user refuses, Process.Start throws, the catch
                // shows the error, and the shutdown below is skipped.
                var startInfo = new System.Diagnostics.ProcessStartInfo
                {
                    FileName = updaterGuiPath,
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                System.Diagnostics.Process.Start(startInfo);
                // Shutdown happens only after the updater process has started.
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "ApplicationSettings",
                    $"❌ Échec lancement updater : {ex.Message}");
                _dialogService.ShowError($"Échec du lancement de la mise à jour : {ex.Message}", "Erreur");
            }
        }

        /// <summary>
        /// Copies each property, including RemoteServerUrl and RemoteSiteId, which nothing here
        /// edits but which must survive load, apply and cancel. Any new ApplicationConfig property
        /// has to be added here too, or every clone drops it. Null yields a fresh default config.
        /// </summary>
        private ApplicationConfig CloneApplicationConfig(ApplicationConfig source)
        {
            if (source == null) return CreateDefaultApplicationConfig();

            return new ApplicationConfig
            {
                Language = source.Language,
                Theme = source.Theme,
                RemoteMonitoring = source.RemoteMonitoring,
                RemoteServerUrl = source.RemoteServerUrl,
                RemoteSiteId = source.RemoteSiteId,
                RestoreWindowLayout = source.RestoreWindowLayout,
                ChartsPerPanel = source.ChartsPerPanel,
                EnableFileLogging = source.EnableFileLogging,
                EnableDetailedLogging = source.EnableDetailedLogging,
                LogPath = source.LogPath,
                AutoSaveEnabled = source.AutoSaveEnabled,
                AutoSaveInterval = source.AutoSaveInterval,
                SpeedUnit = source.SpeedUnit,
                DecimalPlaces = source.DecimalPlaces
            };
        }

        /// <summary>
        /// Both copies become defaults and every binding is refreshed, but the cache keeps whatever
        /// it already held.
        /// </summary>
        private void SetDefaultValues()
        {
            _workingConfig = CreateDefaultApplicationConfig();
            _originalConfig = CloneApplicationConfig(_workingConfig);

            // When this runs from LoadFromCache's catch, _isUpdatingFromCache is still true, so
            // this assignment does not flag a change.
            ChartsPerPanel = _workingConfig.ChartsPerPanel;
            SelectedLanguage = AvailableLanguages[0];

            OnPropertyChanged(nameof(SelectedTheme));
            OnPropertyChanged(nameof(RemoteMonitoring));
            OnPropertyChanged(nameof(RestoreWindowLayout));
            OnPropertyChanged(nameof(EnableFileLogging));
            OnPropertyChanged(nameof(EnableDetailedLogging));
            OnPropertyChanged(nameof(LogPath));
            OnPropertyChanged(nameof(AutoSaveEnabled));
            OnPropertyChanged(nameof(AutoSaveInterval));
            OnPropertyChanged(nameof(SelectedSpeedUnit));
            OnPropertyChanged(nameof(DecimalPlaces));

            HasUnsavedChanges = false;
            OnPropertyChanged(nameof(HasUnsavedChanges));

            DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "Valeurs par défaut appliquées");
        }

        public override void Cleanup()
        {
            // Unsubscribing removes the cache's references to this instance's handlers, so after
            // Cleanup cache events no longer trigger reloads here. base.Cleanup runs last.
            _unifiedCache.ApplicationChanged -= OnCacheChanged;
            _unifiedCache.ProjectSwitched -= OnProjectSwitched;

            DebugHelper.Log(DebugLevel.Info, "ApplicationSettings", "ApplicationSettingsViewModel nettoyé");

            base.Cleanup();
        }
    }
}
