/*
 * Runs the configuration window. Each navigation tag maps to a page view type. The view is
 * resolved from the service provider on first request and cached for the life of this view model.
 * Apply and Cancel act only on cached pages whose view model reports unsaved changes. Apply
 * validates all of them before storing any, then applies them one at a time and stops at the first
 * failure; ConfigurationApplied is raised only when every page succeeded. Cancel reverts the
 * changed pages and always raises ConfigurationCancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Views.Configurations;
using Microsoft.Extensions.DependencyInjection;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// The configuration window: the page chosen in its navigation panel, and Apply / Cancel over
    /// every page shown since it opened.
    /// </summary>
    public class ConfigurationViewModel : BaseViewModel
    {
        /// <summary>The page view shown for each navigation tag.</summary>
        private static readonly Dictionary<string, Type> PageTypes = new Dictionary<string, Type>
        {
            ["ProjectPath"] = typeof(ProjectSetup),
            ["TaskAndSampleRate"] = typeof(TaskAndSampleRate),
            ["Trigger"] = typeof(TriggerSetup),
            ["Balancing"] = typeof(PhaseAngle),
            ["Smax"] = typeof(SMax),
            ["PowerMeter"] = typeof(PowerMeterSettings),
            ["DeviceChannelManager"] = typeof(DeviceChannelManager),
            ["ApplicationSettings"] = typeof(ApplicationSettings),
            ["License"] = typeof(LicenseSettings),
        };

        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Only pages created through GetPageContent take part in Apply and Cancel; pages never
        /// opened are never validated or stored.
        /// </summary>
        private readonly Dictionary<string, object> _pages = new Dictionary<string, object>();
        private string _selectedPage;
        private bool _isShaftVibrationsSubMenuOpen;

        public event EventHandler ConfigurationApplied;
        public event EventHandler ConfigurationCancelled;
        public event EventHandler<string> SelectionChanged;

        public ConfigurationViewModel(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider;
            ApplyCommand = new RelayCommand(async () => await ApplyAsync());
            CancelCommand = new RelayCommand(Cancel);
            ToggleShaftVibrationsSubMenuCommand = new RelayCommand(() => IsShaftVibrationsSubMenuOpen = !IsShaftVibrationsSubMenuOpen);
        }

        public ICommand ApplyCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ToggleShaftVibrationsSubMenuCommand { get; }

        public string SelectedPage
        {
            get => _selectedPage;
            private set => SetProperty(ref _selectedPage, value);
        }

        public bool IsShaftVibrationsSubMenuOpen
        {
            get => _isShaftVibrationsSubMenuOpen;
            set => SetProperty(ref _isShaftVibrationsSubMenuOpen, value);
        }

        public void SelectPage(string tag)
        {
            SelectedPage = tag;
            // SelectionChanged is raised even when the tag equals the current one, although
            // SelectedPage then sends no notification.
            SelectionChanged?.Invoke(this, tag);
        }

        public void CloseShaftVibrationsSubMenu() => IsShaftVibrationsSubMenuOpen = false;

        /// <summary>The page view for the tag, created once per window; its view model reads the store when first shown.</summary>
        public object GetPageContent(string tag)
        {
            // A null or unknown tag returns null without touching the cache.
            if (tag == null || !PageTypes.TryGetValue(tag, out var viewType)) return null;
            if (!_pages.TryGetValue(tag, out var page))
            {
                // GetRequiredService throws when the view type is not registered. The page is then
                // not cached, and the next request tries again.
                page = _serviceProvider.GetRequiredService(viewType);
                (PageViewModel(page))?.LoadFromCache();
                _pages[tag] = page;
            }
            return page;
        }

        private static IConfigurationViewModel PageViewModel(object page)
            => (page as System.Windows.FrameworkElement)?.DataContext as IConfigurationViewModel;

        /// <summary>
        /// Materialized with ToList so that the set of changed pages is fixed before any of them is
        /// validated or applied.
        /// </summary>
        private IEnumerable<IConfigurationViewModel> ChangedPages()
            => _pages.Values.Select(PageViewModel).Where(vm => vm != null && vm.HasUnsavedChanges).ToList();

        /// <summary>
        /// Validates every page with changes, then applies them; one invalid page applies nothing,
        /// and the pages that have no error box of their own say why through the dialog service.
        /// </summary>
        private async Task ApplyAsync()
        {
            var changed = ChangedPages().ToList();
            // Validate runs on every changed page rather than stopping at the first failure, so
            // each page that shows its own box does so during this call.
            var invalid = changed.Where(vm => !vm.Validate()).ToList();
            if (invalid.Count > 0)
            {
                // Only the pages that ValidationMessage knows add text. When all invalid pages
                // show their own box, no extra dialog appears.
                var reasons = invalid.Select(ValidationMessage).Where(m => m != null).ToList();
                if (reasons.Count > 0)
                    _serviceProvider.GetRequiredService<IDialogService>().ShowError(string.Join(Environment.NewLine, reasons), "Validation Error");
                return;
            }
            foreach (var page in changed)
            {
                // Pages applied before a failing one stay applied, and ConfigurationApplied is not
                // raised.
                if (!await page.ApplyChangesAsync())
                {
                    DebugHelper.Log(DebugLevel.Warning, "ConfigurationViewModel", $"Échec de l'application de {page.GetType().Name}");
                    return;
                }
            }
            ConfigurationApplied?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>What a page that failed validation tells; the pages built on ConfigurationPageBase and SMax show their own box.</summary>
        private static string ValidationMessage(IConfigurationViewModel page) => page switch
        {
            TaskAndSampleRateViewModel => "Task and sample rate: check the sample rate, the buffer size and the backup frequency.",
            ApplicationSettingsViewModel application => $"Application: {application.StatusMessage}",
            ProjectSetupViewModel project => $"Project: {project.StatusMessage}",
            DeviceChannelManagerViewModel devices => $"Devices and channels: {devices.StatusMessage}",
            _ => null,
        };

        private void Cancel()
        {
            // The event is raised even when no page had changes.
            foreach (var page in ChangedPages()) page.CancelChanges();
            ConfigurationCancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
