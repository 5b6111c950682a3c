/*
 * Backs the screen where a signed-in user picks one of the applications to start. The constructor
 * builds the application list from LicenseConstants.ALL_APPLICATIONS, fills in the user name from
 * the authentication service, then reads the license state from the license service and passes it
 * to each entry. CanLaunch combines the current selection with that entry's IsAvailable flag and
 * gates LaunchCommand. Going back and opening Data Acquisition are reported through events for a
 * subscriber to act on, while the exit command shuts the WPF application down.
 */
using DataAcquisition.Helpers;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Licensing;
using DataAcquisition.Services.Navigation;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;

namespace DataAcquisition.ViewModels
{
    public class AppSelectionViewModel : BaseViewModel, INotifyPropertyChanged
    {
        private readonly INavigationService _navigationService;
        private readonly IDialogService _dialogService;
        private readonly ILicenseService _licenseService;
        private readonly IAuthenticationService _authService;
        private ApplicationInfo _selectedApplication;

        /// <summary>
        /// These events are raised instead of navigating here; whoever subscribes decides what
        /// happens when the user goes back or launches Data Acquisition.
        /// </summary>
        public event EventHandler BackToLoginRequested;
        public event EventHandler LaunchDataAcquisitionRequested;

        /// <summary>
        /// Filled once in the constructor; RefreshLicenseStatus updates the existing entries in
        /// place rather than replacing the collection.
        /// </summary>
        public ObservableCollection<ApplicationInfo> AvailableApplications { get; private set; }

        public ApplicationInfo SelectedApplication
        {
            get => _selectedApplication;
            set
            {
                // The equality check skips notifications when the same item is set again;
                // CanLaunch is derived from the selection, so it is announced with every real
                // change.
                if (_selectedApplication != value)
                {
                    _selectedApplication = value;
                    OnPropertyChanged(nameof(SelectedApplication));
                    OnPropertyChanged(nameof(CanLaunch));
                }
            }
        }

        public string UserName { get; private set; }
        public string LicenseInfo { get; private set; }

        /// <summary>
        /// An entry is launchable only when it is selected and its IsAvailable flag is true.
        /// </summary>
        public bool CanLaunch => SelectedApplication != null && SelectedApplication.IsAvailable;

        public System.Windows.Input.ICommand BackToLoginCommand { get; }
        public System.Windows.Input.ICommand ExitCommand { get; }
        public System.Windows.Input.ICommand LaunchCommand { get; }

        public AppSelectionViewModel(
            INavigationService navigationService,
            ILicenseService licenseService,
            IDialogService dialogService,
            IAuthenticationService authService)
        {
            // Each dependency is required; a null argument throws before any state is built.
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));

            // Order matters: RefreshLicenseStatus iterates AvailableApplications, so the list must
            // exist first, otherwise the loop would throw and the catch would leave LicenseInfo as
            // "License Error".
            InitializeApplications();
            LoadUserInfo();
            RefreshLicenseStatus();

            BackToLoginCommand = new RelayCommand(() => BackToLoginRequested?.Invoke(this, EventArgs.Empty));
            ExitCommand = new RelayCommand(() => Application.Current.Shutdown());
            // The can-execute predicate re-reads CanLaunch, and LaunchSelectedApplication checks
            // it again before acting.
            LaunchCommand = new RelayCommand(LaunchSelectedApplication, () => CanLaunch);
        }

        private void InitializeApplications()
        {
            AvailableApplications = new ObservableCollection<ApplicationInfo>();

            var apps = LicenseConstants.ALL_APPLICATIONS;
            foreach (var app in apps)
            {
                // RequiredFeature reuses the application id, so the later license check passes
                // that same id to IsApplicationEnabled; every entry starts unselected.
                AvailableApplications.Add(new ApplicationInfo
                {
                    Id = app.Id,
                    Name = app.DisplayName,
                    Description = app.Description,
                    IconPath = GetIconPathForApp(app.Id),
                    Color = app.Color,
                    RequiredFeature = app.Id,
                    IsDeveloped = app.IsDeveloped,
                    IsSelected = false
                });
            }
        }

        /// <summary>
        /// Maps the three known ids to fixed path strings; any other id, including null, falls to
        /// the default string.
        /// </summary>
        private string GetIconPathForApp(string appId)
        {
            switch (appId)
            {
                case "App.DataAcquisition":
                    return "M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M16,13h-3v3h-2v-3H8v-2h3V8h2v3h3V13z";
                case "App.DataAnalysis":
                    return "M19,3H5C3.9,3,3,3.9,3,5v14c0,1.1,0.9,2,2,2h14c1.1,0,2-0.9,2-2V5C21,3.9,20.1,3,19,3z M19,19H5V5h14V19z M17,12h-3V9h-2v3H7v2h3v3h2v-3h3V12z";
                case "App.SCADA":
                    return "M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z M13,17h-2v-2h2V17z M13,13h-2V7h2V13z";
                default:
                    return "M12,2C6.48,2,2,6.48,2,12s4.48,10,10,10s10-4.48,10-10S17.52,2,12,2z";
            }
        }

        private void LoadUserInfo()
        {
            try
            {
                // Falls back to "User" when the user is not authenticated or when CurrentUser is
                // null or empty.
                if (_authService != null && _authService.IsAuthenticated)
                {
                    UserName = !string.IsNullOrEmpty(_authService.CurrentUser)
                        ? _authService.CurrentUser
                        : "User";
                }
                else
                {
                    UserName = "User";
                }
                OnPropertyChanged(nameof(UserName));
            }
            catch (Exception ex)
            {
                // An exception from the authentication service is logged and the name still falls
                // back to "User", so construction continues.
                DebugHelper.LogException("AppSelectionVM", ex, "Error loading user info");
                UserName = "User";
            }
        }

        public void RefreshLicenseStatus()
        {
            try
            {
                var licenseInfo = _licenseService.CurrentLicense;
                var isTrial = _licenseService.IsTrial;
                var isExpired = _licenseService.IsExpired;
                // With no current license, days remaining counts as 0.
                var daysRemaining = licenseInfo?.DaysRemaining ?? 0;

                UpdateLicenseInfoDisplay(isTrial, isExpired, daysRemaining);

                // Each entry is given its own licensed flag alongside the shared trial, expiry and
                // day values.
                foreach (var app in AvailableApplications)
                {
                    var isLicensed = _licenseService.IsApplicationEnabled(app.RequiredFeature);
                    app.UpdateLicenseStatus(isLicensed, isTrial, isExpired, daysRemaining);
                }

                // Entry availability may have changed, so CanLaunch is re-announced for the
                // current selection.
                OnPropertyChanged(nameof(CanLaunch));
                DebugLicenseStatus();
            }
            catch (Exception ex)
            {
                // Any failure from the license service is logged and replaces the status text
                // without rethrowing; entries already updated before the failure keep their new
                // state.
                DebugHelper.LogException("AppSelectionVM", ex, "Error refreshing license status");
                LicenseInfo = "License Error";
            }
        }

        /// <summary>
        /// Checks run in priority order: an active trial wins, then expiry, then a full license,
        /// else "No License". Example: isTrial true, isExpired false, daysRemaining 12 gives "Trial
        /// (12 days)"; an expired trial gives "Expired".
        /// </summary>
        private void UpdateLicenseInfoDisplay(bool isTrial, bool isExpired, int daysRemaining)
        {
            if (isTrial && !isExpired)
            {
                LicenseInfo = $"Trial ({daysRemaining} days)";
            }
            else if (isExpired)
            {
                LicenseInfo = "Expired";
            }
            else if (_licenseService.IsLicensed)
            {
                LicenseInfo = "Licensed";
            }
            else
            {
                LicenseInfo = "No License";
            }
        }

        /// <summary>
        /// Writes the license flags and each entry's availability and status to the debug log at
        /// Info level; it changes no state.
        /// </summary>
        private void DebugLicenseStatus()
        {
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", "═══════════════════════════════════════");
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", "       LICENSE STATUS DEBUG");
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", "═══════════════════════════════════════");

            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", $"IsLicensed: {_licenseService.IsLicensed}");
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", $"IsTrial: {_licenseService.IsTrial}");
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", $"IsExpired: {_licenseService.IsExpired}");
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", $"CanStartAcquisition: {_licenseService.CanStartAcquisition}");

            foreach (var app in AvailableApplications)
            {
                DebugHelper.Log(DebugLevel.Info, "AppSelectionVM",
                    $"  {app.Name}: Available={app.IsAvailable}, Licensed={app.IsLicensed}, Status={app.StatusText}");
            }
            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", "═══════════════════════════════════════");
        }

        private void LaunchSelectedApplication()
        {
            // Guarded again so a direct call without a launchable selection does nothing.
            if (SelectedApplication == null || !CanLaunch) return;

            DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", $"🚀 Launching application: {SelectedApplication.Name}");

            // Only Data Acquisition leads anywhere; the other two known ids show a coming-soon
            // message and unknown ids are only logged as a warning.
            switch (SelectedApplication.Id)
            {
                case "App.DataAcquisition":
                    LaunchDataAcquisition();
                    break;
                case "App.DataAnalysis":
                    _dialogService.ShowInfo($"{SelectedApplication.Name} is coming soon!", "Coming Soon");
                    break;
                case "App.SCADA":
                    _dialogService.ShowInfo($"{SelectedApplication.Name} is coming soon!", "Coming Soon");
                    break;
                default:
                    DebugHelper.Log(DebugLevel.Warning, "AppSelectionVM", $"Unknown application: {SelectedApplication.Id}");
                    break;
            }
        }

        private void LaunchDataAcquisition()
        {
            try
            {
                // An expired license does not block launch: the user is asked to confirm limited
                // mode, and declining returns without raising the launch event.
                if (_licenseService.IsExpired)
                {
                    var result = _dialogService.ShowConfirm(
                        "Your license has expired.\n\n" +
                        "You can still access Data Acquisition in limited mode:\n" +
                        "• View existing data and configurations\n" +
                        "• Data acquisition is DISABLED\n\n" +
                        "To restore full functionality, please renew your license.\n\n" +
                        "Continue in limited mode?",
                        "License Expired");

                    if (!result) return;
                }

                DebugHelper.Log(DebugLevel.Info, "AppSelectionVM", "🔗 Navigating to DataAcquisition MainWindow");
                // The view model only raises the event; with no subscriber attached nothing
                // further happens.
                LaunchDataAcquisitionRequested?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                // Exceptions from the dialogs or from a subscriber's handler are logged and shown
                // in an error dialog rather than propagated.
                DebugHelper.LogException("AppSelectionVM", ex, "Error launching DataAcquisition");
                _dialogService.ShowError($"Error launching application:\n{ex.Message}", "Launch Error");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises this class's PropertyChanged event; the selection setter, user info loading and
        /// license refresh use it to announce changed and derived values.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
