/*
 * Shows the application's license state on a settings page and lets the user import, remove or
 * refresh a license, copy the machine ID, or start a support email. The constructor wires five
 * commands and then calls LoadFromCache, which reads the machine ID and current license from the
 * license service, fills trial defaults when no license exists, and rebuilds the Features list.
 * Each handler that changes license state calls the service first and LoadFromCache second, then
 * sets its own message, so the final status text comes from the handler rather than from the
 * reload. LicenseStatus is the one string that drives the badge text, the three badge brushes and
 * CanRemoveLicense. The configuration-interface members save nothing: apply only clears the flag,
 * validation passes, and cancel reloads.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Licensing;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// ViewModel for License Settings configuration section
    /// Implements IConfigurationViewModel for integration with ConfigurationViewModel
    /// </summary>
    public class LicenseSettingsViewModel : BaseViewModel, IConfigurationViewModel
    {
        /// <summary>
        /// All three services are required; the constructor throws ArgumentNullException for any
        /// null, so the methods below use them without null checks.
        /// </summary>
        private readonly ILicenseService _licenseService;
        private readonly IDialogService _dialogService;
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// Set only to false here, by LoadFromCache and ApplyChangesAsync, because no property on
        /// this page is edited directly.
        /// </summary>
        private bool _hasUnsavedChanges;

        #region License Information Properties

        /// <summary>
        /// Starts as "Trial" so the badge shows trial styling before LoadFromCache replaces it in
        /// the constructor.
        /// </summary>
        private string _licenseStatus = "Trial";
        /// <summary>License status (Trial, Active, Expired, Invalid)</summary>
        public string LicenseStatus
        {
            get => _licenseStatus;
            set
            {
                // When SetProperty reports a change, every property computed from the status is
                // re-announced; a new derived property that reads LicenseStatus needs a line here
                // too, or bound views keep its old value.
                if (SetProperty(ref _licenseStatus, value))
                {
                    OnPropertyChanged(nameof(CanRemoveLicense));
                    OnPropertyChanged(nameof(StatusBadgeBackground));
                    OnPropertyChanged(nameof(StatusBadgeForeground));
                    OnPropertyChanged(nameof(StatusBadgeBorder));
                    OnPropertyChanged(nameof(StatusBadgeText));
                }
            }
        }

        private string _licenseEdition = "Trial Edition";
        /// <summary>License edition name</summary>
        public string LicenseEdition
        {
            get => _licenseEdition;
            set => SetProperty(ref _licenseEdition, value);
        }

        private string _licensedTo = "Not registered";
        /// <summary>Licensed client/company name</summary>
        public string LicensedTo
        {
            get => _licensedTo;
            set => SetProperty(ref _licensedTo, value);
        }

        private string _licenseId = "";
        /// <summary>Unique license identifier</summary>
        public string LicenseId
        {
            get => _licenseId;
            set => SetProperty(ref _licenseId, value);
        }

        /// <summary>
        /// This start value is replaced by LoadFromCache in the constructor, which sets the date
        /// from the license or from its own trial default.
        /// </summary>
        private DateTime _expirationDate = DateTime.Now.AddDays(14);
        /// <summary>License expiration date</summary>
        public DateTime ExpirationDate
        {
            get => _expirationDate;
            set
            {
                // DaysRemaining and ExpirationText are computed from this date, so both are
                // re-announced when it changes.
                if (SetProperty(ref _expirationDate, value))
                {
                    OnPropertyChanged(nameof(DaysRemaining));
                    OnPropertyChanged(nameof(ExpirationText));
                }
            }
        }

        /// <summary>Days remaining until expiration</summary>
        public int DaysRemaining
        {
            get
            {
                // TimeSpan.Days keeps only whole days, so 2 days 20 hours left gives 2; a date
                // already past gives a negative span, clamped to 0 below.
                var days = (ExpirationDate - DateTime.Now).Days;
                return days > 0 ? days : 0;
            }
        }

        /// <summary>Expiration display text</summary>
        public string ExpirationText
        {
            // Computed on each read; for an expiry 10.5 days away this reads "yyyy-MM-dd (10
            // day(s) remaining)" with the date filled in.
            get => $"{ExpirationDate:yyyy-MM-dd} ({DaysRemaining} day(s) remaining)";
        }

        private string _machineId = "";
        /// <summary>Machine ID for license activation</summary>
        public string MachineId
        {
            get => _machineId;
            set => SetProperty(ref _machineId, value);
        }

        /// <summary>Status badge text based on current status</summary>
        public string StatusBadgeText
        {
            get
            {
                // Only the exact strings "Active", "Expired" and "Invalid" get their own text;
                // "Trial", and any other status string from the service, falls to the trial badge.
                switch (LicenseStatus)
                {
                    case "Active": return "✓ ACTIVE";
                    case "Expired": return "⚠ EXPIRED";
                    case "Invalid": return "✗ INVALID";
                    default: return "◷ TRIAL";
                }
            }
        }

        /// <summary>Status badge background color based on current status</summary>
        public Brush StatusBadgeBackground
        {
            get
            {
                // A new brush is created on each read; the same three status strings are matched
                // as in StatusBadgeText, and anything else gets the trial colour.
                switch (LicenseStatus)
                {
                    case "Active": 
                        return new SolidColorBrush(Color.FromRgb(232, 245, 233)); // Light green
                    case "Expired": 
                        return new SolidColorBrush(Color.FromRgb(255, 243, 224)); // Light orange
                    case "Invalid": 
                        return new SolidColorBrush(Color.FromRgb(255, 235, 238)); // Light red
                    default: 
                        return new SolidColorBrush(Color.FromRgb(227, 242, 253)); // Light blue (Trial)
                }
            }
        }

        /// <summary>Status badge text color</summary>
        public Brush StatusBadgeForeground
        {
            get
            {
                // Same matching as the background; the trial colour is again the fallback for any
                // unmatched status.
                switch (LicenseStatus)
                {
                    case "Active": 
                        return new SolidColorBrush(Color.FromRgb(46, 125, 50)); // Dark green
                    case "Expired": 
                        return new SolidColorBrush(Color.FromRgb(230, 81, 0)); // Dark orange
                    case "Invalid": 
                        return new SolidColorBrush(Color.FromRgb(198, 40, 40)); // Dark red
                    default: 
                        return new SolidColorBrush(Color.FromRgb(21, 101, 192)); // Dark blue (Trial)
                }
            }
        }

        /// <summary>Status badge border color</summary>
        public Brush StatusBadgeBorder
        {
            get
            {
                // Same matching as the other two brushes, so the badge's background, text and
                // border change together when LicenseStatus changes.
                switch (LicenseStatus)
                {
                    case "Active": 
                        return new SolidColorBrush(Color.FromRgb(76, 175, 80)); // Green
                    case "Expired": 
                        return new SolidColorBrush(Color.FromRgb(255, 152, 0)); // Orange
                    case "Invalid": 
                        return new SolidColorBrush(Color.FromRgb(244, 67, 54)); // Red
                    default: 
                        return new SolidColorBrush(Color.FromRgb(33, 150, 243)); // Blue (Trial)
                }
            }
        }

        /// <summary>Available features list</summary>
        public ObservableCollection<FeatureItem> Features { get; private set; }

        #endregion

        #region Status Properties

        /// <summary>
        /// Written only through SetStatus, which sets the text and StatusColor together.
        /// </summary>
        private string _statusMessage = "Ready";
        /// <summary>Current status message</summary>
        public string StatusMessage
        {
            get => _statusMessage;
            set => SetProperty(ref _statusMessage, value);
        }

        private Brush _statusColor = Brushes.Gray;
        /// <summary>Status message color</summary>
        public Brush StatusColor
        {
            get => _statusColor;
            set => SetProperty(ref _statusColor, value);
        }

        /// <summary>Check if there are unsaved changes (for IConfigurationViewModel)</summary>
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            set => SetProperty(ref _hasUnsavedChanges, value);
        }

        /// <summary>Check if license can be removed (Active or Expired only)</summary>
        public bool CanRemoveLicense
        {
            // Only these two statuses allow removal; the remove command uses this as its
            // can-execute check.
            get => LicenseStatus == "Active" || LicenseStatus == "Expired";
        }

        #endregion

        #region Commands

        /// <summary>Command to import license file</summary>
        public ICommand ImportLicenseCommand { get; private set; }

        /// <summary>Command to remove current license</summary>
        public ICommand RemoveLicenseCommand { get; private set; }

        /// <summary>Command to copy machine ID to clipboard</summary>
        public ICommand CopyMachineIdCommand { get; private set; }

        /// <summary>Command to contact support</summary>
        public ICommand ContactSupportCommand { get; private set; }

        /// <summary>Command to refresh license status</summary>
        public ICommand RefreshLicenseCommand { get; private set; }

        #endregion

        #region Constructor

        public LicenseSettingsViewModel(
            ILicenseService licenseService,
            IDialogService dialogService,
            IUnifiedCacheService unifiedCache)
        {
            // These guards come first, so a bad argument fails before any command is created or
            // the service is called.
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));

            // Initialize collections
            Features = new ObservableCollection<FeatureItem>();

            // Initialize commands
            ImportLicenseCommand = new RelayCommand(ExecuteImportLicense);
            // Only the remove command has a can-execute check; the other four can always run.
            RemoveLicenseCommand = new RelayCommand(ExecuteRemoveLicense, CanExecuteRemoveLicense);
            CopyMachineIdCommand = new RelayCommand(ExecuteCopyMachineId);
            ContactSupportCommand = new RelayCommand(ExecuteContactSupport);
            RefreshLicenseCommand = new RelayCommand(ExecuteRefreshLicense);

            // Load license info
            LoadFromCache();

            // Runs after LoadFromCache, which catches its own exceptions, so this is logged even
            // when loading failed.
            DebugHelper.Log(DebugLevel.Info, "LicenseSettingsViewModel", 
                "✅ LicenseSettingsViewModel initialized");
        }

        #endregion

        #region IConfigurationViewModel Implementation

        /// <summary>
        /// Load license information from license service
        /// </summary>
        public void LoadFromCache()
        {
            // Any exception is caught and shown as a red status; properties set before the failing
            // step keep their new values, and Features may be partly rebuilt.
            try
            {
                DebugHelper.Log(DebugLevel.Info, "LicenseSettingsViewModel", "📥 Loading license info...");
                
                // Get machine ID
                MachineId = _licenseService.GetCurrentMachineId();

                // Get license info
                var licenseInfo = _licenseService.CurrentLicense;
                
                // A null CurrentLicense means no license is installed, and the page falls back to
                // fixed trial values.
                if (licenseInfo != null)
                {
                    // The status is stored as the string form of the service's value, and the
                    // badge switches and CanRemoveLicense compare that string.
                    LicenseStatus = licenseInfo.Status.ToString();
                    LicenseEdition = licenseInfo.EditionName;
                    LicensedTo = licenseInfo.LicensedTo;
                    LicenseId = licenseInfo.LicenseId;
                    ExpirationDate = licenseInfo.ExpirationDate;
                }
                else
                {
                    // Trial mode
                    LicenseStatus = "Trial";
                    LicenseEdition = "Trial Edition";
                    LicensedTo = "Not registered";
                    // Trial mode has no real identifier, so a fixed placeholder ID is shown.
                    LicenseId = "TRIAL";
                    // The trial expiry is recomputed from the current time on each reload, so it
                    // moves forward whenever the page reloads.
                    ExpirationDate = DateTime.Now.AddDays(15);
                }

                // Load features
                LoadFeatures();

                // Reloading discards any pending state, so the flag is cleared after the
                // properties are set.
                HasUnsavedChanges = false;
                // Callers that reload and then call SetStatus overwrite this message, which is why
                // the handlers set their status after LoadFromCache.
                SetStatus("License information loaded", Brushes.Green);
                
                DebugHelper.Log(DebugLevel.Info, "LicenseSettingsViewModel", 
                    $"✅ License loaded: {LicenseStatus} - {LicenseEdition}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LicenseSettingsViewModel", ex, "Error loading license");
                SetStatus("Error loading license", Brushes.Red);
            }
        }

        /// <summary>
        /// Apply changes (License doesn't have save)
        /// </summary>
        public System.Threading.Tasks.Task<bool> ApplyChangesAsync()
        {
            // License doesn't have save functionality
            // It's changed through Import/Remove commands
            // Just reset the flag
            HasUnsavedChanges = false;
            // Nothing runs asynchronously here; an already completed task reporting success is
            // returned.
            return System.Threading.Tasks.Task.FromResult(true);
        }

        /// <summary>
        /// Cancel changes and reload from cache
        /// </summary>
        public void CancelChanges()
        {
            // Reloading is the whole cancel, since nothing is edited locally; the status then
            // replaces whatever LoadFromCache set, including its error message if loading failed.
            LoadFromCache();
            SetStatus("Changes cancelled", Brushes.Gray);
        }

        /// <summary>
        /// Validate before saving
        /// </summary>
        public bool Validate()
        {
            // License validation is done during import
            return true;
        }

        #endregion

        #region Command Handlers

        /// <summary>
        /// Flow: choose a file, let the service validate and install it, reload the page, then
        /// confirm or report the service's message.
        /// </summary>
        private void ExecuteImportLicense()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "LicenseSettingsViewModel", "📂 Opening import dialog...");

                // Open file dialog
                var filePath = _dialogService.ShowOpenFileDialog(
                    "License files (*.lic)|*.lic|All files (*.*)|*.*");
                
                // A closed dialog returns null or an empty path, handled here as a cancel before
                // the service is called.
                if (string.IsNullOrEmpty(filePath))
                {
                    SetStatus("Import cancelled", Brushes.Gray);
                    return;
                }

                SetStatus("Importing license...", Brushes.Blue);

                // Import license
                var validation = _licenseService.ImportLicenseFile(filePath);

                // The page is reloaded before the info dialog so the edition, client, date and
                // days it shows come from the newly imported license and not the previous one.
                if (validation.IsValid)
                {
                    // Reload from cache
                    LoadFromCache();
                    
                    SetStatus("✓ License imported successfully!", Brushes.Green);
                    
                    _dialogService.ShowInfo(
                        $"License activated successfully!\n\n" +
                        $"Edition: {LicenseEdition}\n" +
                        $"Client: {LicensedTo}\n" +
                        $"Valid until: {ExpirationDate:yyyy-MM-dd}\n" +
                        $"Days remaining: {DaysRemaining}",
                        "Activation Successful");
                }
                else
                {
                    SetStatus("✗ Import failed", Brushes.Red);
                    // The service's validation message is shown as-is; the page keeps whatever it
                    // showed before, since no reload happens on failure.
                    _dialogService.ShowError(validation.Message, "Activation Failed");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LicenseSettingsViewModel", ex, "Error importing license");
                SetStatus("✗ Import error", Brushes.Red);
                _dialogService.ShowError($"Unable to import license:\n{ex.Message}", "Error");
            }
        }

        /// <summary>
        /// Delegates to CanRemoveLicense so the command and the property use one rule.
        /// </summary>
        private bool CanExecuteRemoveLicense()
        {
            return CanRemoveLicense;
        }

        /// <summary>
        /// Removal asks for confirmation first; declining returns at once without touching the
        /// service or changing the status.
        /// </summary>
        private void ExecuteRemoveLicense()
        {
            try
            {
                // Confirm removal
                if (!_dialogService.ShowConfirm(
                    "Are you sure you want to remove this license?\n\n" +
                    "The application will return to trial mode.\n" +
                    "You can re-import the license later.",
                    "Remove License"))
                {
                    return;
                }

                DebugHelper.Log(DebugLevel.Info, "LicenseSettingsViewModel", "🗑️ Removing license...");

                // The page reloads whatever the outcome, so it reflects the service's state after
                // the attempt even when removal reports a problem.
                var validation = _licenseService.RemoveLicense();

                // Reload from cache
                LoadFromCache();

                if (validation.IsValid)
                {
                    SetStatus("✓ License removed", Brushes.Green);
                    
                    _dialogService.ShowInfo(
                        "License has been removed.\n" +
                        "The application is now in trial mode.",
                        "License Removed");
                }
                else
                {
                    // A result that is not valid is treated as a warning, in orange, not as an
                    // error; the service's message is shown both in the status line and in a
                    // dialog.
                    SetStatus("⚠ " + validation.Message, Brushes.Orange);
                    _dialogService.ShowWarning(validation.Message, "License Status");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LicenseSettingsViewModel", ex, "Error removing license");
                SetStatus("✗ Error", Brushes.Red);
                _dialogService.ShowError($"Unable to remove license:\n{ex.Message}", "Error");
            }
        }

        private void ExecuteCopyMachineId()
        {
            try
            {
                // A null MachineId makes Clipboard.SetText throw ArgumentNullException, and
                // clipboard access can also fail; both end in the red status below.
                Clipboard.SetText(MachineId);
                SetStatus("✓ Machine ID copied to clipboard", Brushes.Green);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LicenseSettingsViewModel", ex, "Error copying Machine ID");
                SetStatus("✗ Copy error", Brushes.Red);
            }
        }

        /// <summary>
        /// Builds a mailto URI with a prefilled subject and body and asks the shell to open it; if
        /// that throws, the same details go to the clipboard instead.
        /// </summary>
        private void ExecuteContactSupport()
        {
            try
            {
                // EscapeDataString percent-encodes spaces, newlines and the hyphen separator's
                // surroundings so the text survives inside the URI query string.
                var subject = Uri.EscapeDataString("License Request - " + Environment.MachineName);
                var body = Uri.EscapeDataString(
                    $"Hello,\n\n" +
                    $"I would like to obtain a license for the application.\n\n" +
                    $"Information:\n" +
                    $"- Machine ID: {MachineId}\n" +
                    $"- Machine Name: {Environment.MachineName}\n" +
                    $"- Desired Edition: [Basic/Professional/Enterprise]\n\n" +
                    $"Best regards");

                string mailto = $"mailto:support@licensing.example?subject={subject}&body={body}";
                
                // UseShellExecute must be true so the operating system hands the mailto URI to its
                // registered handler; without it Process.Start would try to run the URI as a
                // program file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = mailto,
                    UseShellExecute = true
                });

                SetStatus("Email client opened", Brushes.Blue);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LicenseSettingsViewModel", ex, "Error opening email");
                
                // Fallback: copy information to clipboard
                var info = $"Machine ID: {MachineId}\nName: {Environment.MachineName}";
                // A second try is needed because the clipboard can fail too; its failure is
                // swallowed and only a red status is left, with no dialog.
                try
                {
                    Clipboard.SetText(info);
                    SetStatus("Information copied (email unavailable)", Brushes.Orange);
                    _dialogService.ShowInfo(
                        $"Unable to open email client.\n\n" +
                        $"Information has been copied to clipboard:\n\n" + info,
                        "Contact Support");
                }
                catch
                {
                    SetStatus("✗ Error", Brushes.Red);
                }
            }
        }

        /// <summary>
        /// The service revalidates first and the page reloads second, so the displayed fields come
        /// from the revalidated license.
        /// </summary>
        private void ExecuteRefreshLicense()
        {
            try
            {
                SetStatus("Refreshing...", Brushes.Blue);

                // Revalidate license
                var validation = _licenseService.LoadAndValidateLicense();

                // Reload from cache
                LoadFromCache();

                // An invalid result is shown as an orange warning with the service's message,
                // while the page still shows the reloaded state.
                if (validation.IsValid)
                {
                    SetStatus("✓ License refreshed", Brushes.Green);
                }
                else
                {
                    SetStatus("⚠ " + validation.Message, Brushes.Orange);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LicenseSettingsViewModel", ex, "Error refreshing");
                SetStatus("✗ Refresh error", Brushes.Red);
            }
        }

        #endregion

        #region Helper Methods

        /// <summary>
        /// Features is cleared and refilled in place rather than replaced, because its setter
        /// raises no change notification and bound lists keep the original instance.
        /// </summary>
        private void LoadFeatures()
        {
            Features.Clear();
            
            // Load all available features from constants
            foreach (var feature in LicenseConstants.ALL_FEATURES)
            {
                // Each feature's enabled state is asked of the license service one id at a time,
                // so the list follows the license loaded just before.
                var isEnabled = _licenseService.IsFeatureEnabled(feature.Id);
                Features.Add(new FeatureItem(feature.DisplayName, isEnabled, feature.Category));
            }
        }

        /// <summary>
        /// The only place the status text and colour are set, keeping the two in step.
        /// </summary>
        private void SetStatus(string message, Brush color)
        {
            StatusMessage = message;
            StatusColor = color;
        }

        /// <summary>
        /// Cleanup resources
        /// </summary>
        public override void Cleanup()
        {
            // Clear collections
            Features.Clear();
            
            // Call base cleanup
            base.Cleanup();
        }

        #endregion
    }

    #region FeatureItem Model

    /// <summary>
    /// Feature item for display in License settings
    /// </summary>
    public class FeatureItem
    {
        /// <summary>
        /// All three values are set once in the constructor; a changed license produces new items
        /// through LoadFeatures rather than updating these.
        /// </summary>
        public string Name { get; private set; }
        public bool IsEnabled { get; private set; }
        public string Category { get; private set; }

        /// <summary>
        /// Category defaults to an empty string when the caller leaves it out.
        /// </summary>
        public FeatureItem(string name, bool isEnabled, string category = "")
        {
            Name = name;
            IsEnabled = isEnabled;
            Category = category;
        }
    }

    #endregion
}
