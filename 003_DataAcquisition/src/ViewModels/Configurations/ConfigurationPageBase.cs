/*
 * Edits one stored configuration through a working copy. The stored object is serialized to a JSON
 * snapshot, and a clone deserialized from it becomes Config, so edits never touch the stored
 * instance before Apply. Comparing a fresh serialization of Config with the snapshot detects
 * unsaved changes, and Cancel restores a clone of the snapshot. Subclasses supply reading, storing
 * and validation. After a successful store, the page reloads so the snapshot matches the store
 * again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// A configuration page over one of the store's configurations, edited in a working copy
    /// (Config) until Apply. Pages with unsaved changes are those whose copy differs from the
    /// stored one.
    /// </summary>
    public abstract class ConfigurationPageBase<TConfig> : BaseViewModel, IConfigurationViewModel where TConfig : class
    {
        protected readonly IUnifiedCacheService UnifiedCache;
        protected readonly IChannelCacheService ChannelCache;
        protected readonly IDialogService DialogService;
        private TConfig _config;
        private string _originalJson;

        protected ConfigurationPageBase(IUnifiedCacheService unifiedCache, IChannelCacheService channelCache, IDialogService dialogService)
        {
            UnifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            ChannelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            DialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            // The handler stays attached until Cleanup runs, so each live page reloads on every
            // project switch.
            UnifiedCache.ProjectSwitched += OnProjectSwitched;
            LoadFromCache();
        }

        /// <summary>The working copy the page edits.</summary>
        public TConfig Config
        {
            get => _config;
            private set => SetProperty(ref _config, value);
        }

        private ObservableCollection<string> _availableChannels = new ObservableCollection<string>();

        /// <summary>
        /// Replaced by a new list, never cleared, so that the selections bound to Config keep their
        /// channel while the list is refilled.
        /// </summary>
        public ObservableCollection<string> AvailableChannels
        {
            get => _availableChannels;
            private set => SetProperty(ref _availableChannels, value);
        }

        /// <summary>
        /// Editing a value and then setting it back counts as no change, because only the
        /// serialized text is compared.
        /// </summary>
        public bool HasUnsavedChanges => Config != null && JsonSerializer.Serialize(Config) != _originalJson;

        protected abstract TConfig ReadStored();
        protected abstract void Store(TConfig config);
        protected abstract IEnumerable<string> Errors(TConfig config);

        public void LoadFromCache()
        {
            var stored = ReadStored();
            _originalJson = JsonSerializer.Serialize(stored);
            // The JSON round trip is what makes Config a separate copy. Only properties the
            // serializer writes and reads survive it.
            Config = JsonSerializer.Deserialize<TConfig>(_originalJson);
            // The load is not awaited, so the channel list fills in later. Its failures are logged
            // inside the method and never reach this caller.
            _ = LoadAvailableChannelsAsync();
        }

        public bool Validate()
        {
            var errors = Errors(Config).ToList();
            if (errors.Count == 0) return true;
            // Every error is shown in one box, one per line, and the page reports itself invalid.
            DialogService.ShowError(string.Join(Environment.NewLine, errors), "Validation Error");
            return false;
        }

        public Task<bool> ApplyChangesAsync()
        {
            if (!Validate()) return Task.FromResult(false);
            try
            {
                Store(Config);
                // Reloading re-reads the store and takes a new snapshot, so HasUnsavedChanges
                // turns false.
                LoadFromCache();
                return Task.FromResult(true);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(GetType().Name, ex, "Apply");
                DialogService.ShowError($"Error applying settings: {ex.Message}", "Error");
                return Task.FromResult(false);
            }
        }

        /// <summary>
        /// Replaces Config with a new clone rather than restoring fields, so bindings to the old
        /// object must follow the PropertyChanged raised here.
        /// </summary>
        public void CancelChanges() => Config = JsonSerializer.Deserialize<TConfig>(_originalJson);

        /// <summary>The current task's channels, for the page's channel lists.</summary>
        private async Task LoadAvailableChannelsAsync()
        {
            try
            {
                string task = UnifiedCache.GetTaskAndSampleRateConfig()?.SelectedTask;
                // With no selected task, the previous channel list is left as it was.
                if (string.IsNullOrEmpty(task)) return;
                var channels = await ChannelCache.GetChannelsForTaskAsync(task);
                AvailableChannels = new ObservableCollection<string>(channels);
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, GetType().Name, $"Canaux indisponibles: {ex.Message}");
            }
        }

        /// <summary>
        /// A project switch discards unsaved edits in favour of the newly active project's stored
        /// values.
        /// </summary>
        private void OnProjectSwitched(object sender, ProjectSwitchedEventArgs e) => LoadFromCache();

        public override void Cleanup()
        {
            UnifiedCache.ProjectSwitched -= OnProjectSwitched;
            base.Cleanup();
        }
    }
}
