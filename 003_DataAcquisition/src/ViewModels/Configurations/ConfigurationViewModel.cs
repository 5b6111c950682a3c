using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;
using DataAcquisition.Helpers;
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
            SelectionChanged?.Invoke(this, tag);
        }

        public void CloseShaftVibrationsSubMenu() => IsShaftVibrationsSubMenuOpen = false;

        /// <summary>The page view for the tag, created once per window; its view model reads the store when first shown.</summary>
        public object GetPageContent(string tag)
        {
            if (tag == null || !PageTypes.TryGetValue(tag, out var viewType)) return null;
            if (!_pages.TryGetValue(tag, out var page))
            {
                page = _serviceProvider.GetRequiredService(viewType);
                (PageViewModel(page))?.LoadFromCache();
                _pages[tag] = page;
            }
            return page;
        }

        private static IConfigurationViewModel PageViewModel(object page)
            => (page as System.Windows.FrameworkElement)?.DataContext as IConfigurationViewModel;

        private IEnumerable<IConfigurationViewModel> ChangedPages()
            => _pages.Values.Select(PageViewModel).Where(vm => vm != null && vm.HasUnsavedChanges).ToList();

        /// <summary>Validates every page with changes, then applies them; one invalid page applies nothing.</summary>
        private async Task ApplyAsync()
        {
            var changed = ChangedPages().ToList();
            if (!changed.All(vm => vm.Validate())) return;
            foreach (var page in changed)
            {
                if (!await page.ApplyChangesAsync())
                {
                    DebugHelper.Log(DebugLevel.Warning, "ConfigurationViewModel", $"Échec de l'application de {page.GetType().Name}");
                    return;
                }
            }
            ConfigurationApplied?.Invoke(this, EventArgs.Empty);
        }

        private void Cancel()
        {
            foreach (var page in ChangedPages()) page.CancelChanges();
            ConfigurationCancelled?.Invoke(this, EventArgs.Empty);
        }
    }
}
