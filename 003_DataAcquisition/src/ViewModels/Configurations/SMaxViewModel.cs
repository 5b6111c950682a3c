/*
 * Edits a fixed grid of nine rows, each pairing an X and a Y channel, and announces one virtual
 * channel for each active, complete pair. The constructor subscribes to cache events, builds the
 * rows, then loads from the unified cache. Row property changes run a duplicate check, mark
 * unsaved changes and reconcile the announced virtual signals through
 * VirtualChannelEventAggregator. Edits live in the rows until ApplyChangesAsync validates them,
 * copies them into the working clone, pushes it to the cache and re-clones it as the original,
 * which CancelChanges later restores. Cleanup unsubscribes and withdraws every tracked virtual
 * signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;
using System.Collections.ObjectModel;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// One editable row of the grid; RowNumber is 1-based while its position in the parent's Rows
    /// is 0-based.
    /// </summary>
    public class SMaxRowViewModel : BaseViewModel
    {
        private int _rowNumber;
        private bool _isActive;
        private string _channelX;
        private string _channelY;

        public SMaxRowViewModel(int rowNumber)
        {
            _rowNumber = rowNumber;
        }

        public int RowNumber
        {
            get => _rowNumber;
            set => SetProperty(ref _rowNumber, value);
        }

        public bool IsActive
        {
            get => _isActive;
            set => SetProperty(ref _isActive, value);
        }

        public string ChannelX
        {
            get => _channelX;
            // An empty string is stored as null, so a cleared selection and an unset one compare
            // equal in the duplicate check and in validation.
            set => SetProperty(ref _channelX, (string.IsNullOrEmpty(value) ? null : value));
        }

        public string ChannelY
        {
            get => _channelY;
            set => SetProperty(ref _channelY, (string.IsNullOrEmpty(value) ? null : value));
        }

        public string DisplayName => "";
    }

    public class SMaxViewModel : BaseViewModel, IConfigurationViewModel
    {
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IChannelCacheService _channelCache;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// Working copy that edits are written into on apply; both configs are clones, so neither
        /// shares an object with the cache.
        /// </summary>
        private SMaxConfig _workingConfig;
        /// <summary>
        /// Last loaded or applied state, restored by CancelChanges.
        /// </summary>
        private SMaxConfig _originalConfig;

        private ObservableCollection<string> _availableChannels;
        public ObservableCollection<string> AvailableChannels
        {
            get => _availableChannels;
            set => SetProperty(ref _availableChannels, value);
        }

        private ObservableCollection<SMaxRowViewModel> _rows;
        public ObservableCollection<SMaxRowViewModel> Rows
        {
            get => _rows;
            set => SetProperty(ref _rows, value);
        }

        private bool _hasUnsavedChanges;
        public bool HasUnsavedChanges
        {
            get => _hasUnsavedChanges;
            private set => SetProperty(ref _hasUnsavedChanges, value);
        }

        /// <summary>
        /// Keyed by the generated virtual channel name; holds what has been announced as active so
        /// later updates send only the differences.
        /// </summary>
        private readonly Dictionary<string, VirtualSMaxSignal> _virtualSignals = new Dictionary<string, VirtualSMaxSignal>();
        private class VirtualSMaxSignal
        {
            public string VirtualChannelName { get; set; }
            public string ChannelX { get; set; }
            public string ChannelY { get; set; }
            public bool IsActive { get; set; }
        }

        /// <summary>
        /// Throws ArgumentNullException for any missing service. Rows must exist before
        /// LoadFromCache, which indexes into them.
        /// </summary>
        public SMaxViewModel(IUnifiedCacheService unifiedCache, IChannelCacheService channelCache, IDialogService dialogService)
        {
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _channelCache = channelCache ?? throw new ArgumentNullException(nameof(channelCache));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));

            _workingConfig = new SMaxConfig();
            _originalConfig = new SMaxConfig();

            _unifiedCache.FullSettingsLoaded += OnFullSettingsLoaded;
            _unifiedCache.ProjectSwitched += OnProjectSwitched;
            _unifiedCache.TaskAndSampleRateChanged += OnTaskChanged;

            InitializeCollections();
            InitializeRows();
            LoadFromCache();
        }

        private void InitializeCollections()
        {
            AvailableChannels = new ObservableCollection<string>();
        }

        private void InitializeRows()
        {
            var rows = new ObservableCollection<SMaxRowViewModel>();
            // Exactly nine rows, numbered 1 to 9.
            for (int i = 1; i <= 9; i++)
            {
                var row = new SMaxRowViewModel(i);
                // The handler closes over its own row, so each subscription knows which row
                // changed.
                row.PropertyChanged += (s, e) =>
                {
                    // The duplicate check runs only when a row is switched on. Setting IsActive
                    // back to false re-enters this handler with IsActive false, which skips the
                    // check and runs the update branch below; the return then stops the outer call
                    // from updating twice. Two active rows with no channels also match, since null
                    // equals null.
                    if (e.PropertyName == nameof(SMaxRowViewModel.IsActive) && row.IsActive)
                    {
                        if (IsDuplicatePair(row, out var existingRowIndex))
                        {
                            _dialogService.ShowWarning(
                                $"The combination ({row.ChannelX}, {row.ChannelY}) is already used in row {existingRowIndex}. Please choose different channels.",
                                "Duplicate SMax");
                            row.IsActive = false;
                            return;
                        }
                    }

                    // RowNumber changes neither mark unsaved changes nor touch virtual signals.
                    if (e.PropertyName == nameof(SMaxRowViewModel.IsActive) ||
                        e.PropertyName == nameof(SMaxRowViewModel.ChannelX) ||
                        e.PropertyName == nameof(SMaxRowViewModel.ChannelY))
                    {
                        HasUnsavedChanges = true;
                        UpdateVirtualSMaxChannels();
                    }
                };
                rows.Add(row);
            }
            Rows = rows;
        }

        /// <summary>
        /// Returns the first other active row with the same ordered pair, so (A, B) and (B, A) do
        /// not match; existingRowNumber stays -1 when nothing matches.
        /// </summary>
        private bool IsDuplicatePair(SMaxRowViewModel currentRow, out int existingRowNumber)
        {
            existingRowNumber = -1;
            foreach (var row in Rows)
            {
                if (row != currentRow && row.IsActive && row.ChannelX == currentRow.ChannelX && row.ChannelY == currentRow.ChannelY)
                {
                    existingRowNumber = row.RowNumber;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reloading rows goes through the row handlers, which set HasUnsavedChanges and reconcile
        /// signals along the way, so the flag is reset at the end and LoadVirtualSignals rebuilds
        /// the signals from the config. The channel list load is started without awaiting it, so
        /// rows load while channels are still being fetched.
        /// </summary>
        public void LoadFromCache()
        {
            try
            {
                var cachedConfig = _unifiedCache.GetSMaxConfig();
                _originalConfig = cachedConfig.Clone();
                _workingConfig = cachedConfig.Clone();

                LoadAvailableChannelsAsync();

                // Bounded by both counts, so a config with fewer rows leaves the extra grid rows
                // untouched.
                for (int i = 0; i < Rows.Count && i < _workingConfig.Rows.Count; i++)
                {
                    var configRow = _workingConfig.Rows[i];
                    var viewModelRow = Rows[i];
                    // Rows are first deactivated and given their new channels; the second loop
                    // then activates them, so the duplicate check compares only loaded values.
                    viewModelRow.IsActive = false;
                    viewModelRow.ChannelX = configRow.ChannelX;
                    viewModelRow.ChannelY = configRow.ChannelY;
                }
                for (int i = 0; i < Rows.Count && i < _workingConfig.Rows.Count; i++)
                    Rows[i].IsActive = _workingConfig.Rows[i].IsActive;

                LoadVirtualSignals(_workingConfig.Rows);
                HasUnsavedChanges = false;
            }
            catch (Exception)
            {
                // Any failure, including from the cache call, leaves every row inactive with no
                // channels.
                SetDefaultValues();
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread. Returns false both when validation fails (its dialog lists
        /// the errors) and when an exception occurs (an error dialog shows its message).
        /// </summary>
        public async Task<bool> ApplyChangesAsync()
        {
            return await Task.Run(() =>
            {
                try
                {
                    if (!Validate()) return false;

                    SaveRowsToConfig();
                    _unifiedCache.UpdateSMaxConfig(_workingConfig);
                    // The original becomes a clone of what was applied, so a later cancel returns
                    // to the applied state rather than the first load.
                    _originalConfig = _workingConfig.Clone();
                    HasUnsavedChanges = false;

                    return true;
                }
                catch (Exception ex)
                {
                    _dialogService.ShowError($"Error applying SMax settings: {ex.Message}", "Error");
                    return false;
                }
            });
        }

        /// <summary>
        /// Uses the same two-pass deactivate-then-activate order as LoadFromCache, for the same
        /// reason, then rebuilds the signals from the restored config.
        /// </summary>
        public void CancelChanges()
        {
            _workingConfig = _originalConfig.Clone();
            for (int i = 0; i < Rows.Count && i < _workingConfig.Rows.Count; i++)
            {
                var configRow = _workingConfig.Rows[i];
                var viewModelRow = Rows[i];
                viewModelRow.IsActive = false;
                viewModelRow.ChannelX = configRow.ChannelX;
                viewModelRow.ChannelY = configRow.ChannelY;
            }
            for (int i = 0; i < Rows.Count && i < _workingConfig.Rows.Count; i++)
                Rows[i].IsActive = _workingConfig.Rows[i].IsActive;
            LoadVirtualSignals(_workingConfig.Rows);
            HasUnsavedChanges = false;
        }

        /// <summary>
        /// Checks active rows only and gathers every error into one dialog. Example: rows 2 and 5
        /// both active with (A, B) report only row 5, because row 2 put "A|B" into the set first. A
        /// row with X equal to Y gets its own error and still enters the set.
        /// </summary>
        public bool Validate()
        {
            var errors = new List<string>();
            var activeChannelPairs = new HashSet<string>();

            foreach (var row in Rows)
            {
                if (row.IsActive)
                {
                    if (string.IsNullOrEmpty(row.ChannelX))
                        errors.Add($"Row {row.RowNumber}: Channel X must be selected when active.");
                    
                    if (string.IsNullOrEmpty(row.ChannelY))
                        errors.Add($"Row {row.RowNumber}: Channel Y must be selected when active.");
                    
                    if (!string.IsNullOrEmpty(row.ChannelX) && !string.IsNullOrEmpty(row.ChannelY) && row.ChannelX == row.ChannelY)
                        errors.Add($"Row {row.RowNumber}: Channel X and Channel Y must be different.");

                    if (!string.IsNullOrEmpty(row.ChannelX) && !string.IsNullOrEmpty(row.ChannelY))
                    {
                        var pairKey = $"{row.ChannelX}|{row.ChannelY}";
                        if (activeChannelPairs.Contains(pairKey))
                            errors.Add($"Row {row.RowNumber}: The combination ({row.ChannelX}, {row.ChannelY}) is already used in another active row.");
                        else
                            activeChannelPairs.Add(pairKey);
                    }
                }
            }

            if (errors.Any())
            {
                _dialogService.ShowError(string.Join(Environment.NewLine, errors), "Validation Error");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when no task is selected, leaving the list as it was; any exception is
        /// swallowed with the same result.
        /// </summary>
        private async Task LoadAvailableChannelsAsync()
        {
            IReadOnlyList<string> channels;
            try
            {
                var task = _unifiedCache.GetTaskAndSampleRateConfig()?.SelectedTask;
                if (!string.IsNullOrEmpty(task))
                {
                    channels = await _channelCache.GetChannelsForTaskAsync(task);
                    // The list is replaced on the UI thread because the await may resume on
                    // another thread.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // The task's own channel names (e.g. "Dev1/ai0"), which the statistics look
                        // the X/Y pair up by, without the virtual channels.
                        var names = channels.Where(c => !string.IsNullOrEmpty(c) && !c.StartsWith("Θ_") && !c.StartsWith("Speed_") && !c.StartsWith("Frequency_"))
                                            .ToList();
                        AvailableChannels = new ObservableCollection<string>(names);
                    });
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Builds the wanted set from active rows with both channels chosen, then sends a remove
        /// for names no longer wanted and an add for new names. Example: with (A, B) and (C, D)
        /// active, deactivating (C, D) withdraws only its name; (A, B) is not announced again. Two
        /// active rows with the same pair collapse into one entry.
        /// </summary>
        private void UpdateVirtualSMaxChannels()
        {
            var activeRows = Rows.Where(r => r.IsActive && !string.IsNullOrEmpty(r.ChannelX) && !string.IsNullOrEmpty(r.ChannelY)).ToList();
            var newSignals = new Dictionary<string, VirtualSMaxSignal>();

            foreach (var row in activeRows)
            {
                var virtualChannelName = VirtualChannelHelper.GenerateVirtualChannelName(row.ChannelX, row.ChannelY);
                newSignals[virtualChannelName] = new VirtualSMaxSignal
                {
                    VirtualChannelName = virtualChannelName,
                    ChannelX = row.ChannelX,
                    ChannelY = row.ChannelY,
                    IsActive = true
                };
            }

            // Key snapshots let the loops below modify _virtualSignals while enumerating, which
            // iterating its Keys directly would not allow.
            var existingKeys = _virtualSignals.Keys.ToHashSet();
            var newKeys = newSignals.Keys.ToHashSet();
            foreach (var key in existingKeys.Except(newKeys))
            {
                RemoveVirtualSignal(_virtualSignals[key].VirtualChannelName);
                _virtualSignals.Remove(key);
            }

            foreach (var key in existingKeys.Intersect(newKeys).Where(k => _virtualSignals[k].VirtualChannelName != newSignals[k].VirtualChannelName))
            {
                RemoveVirtualSignal(_virtualSignals[key].VirtualChannelName);
                _virtualSignals[key] = newSignals[key];
                AddVirtualSignal(_virtualSignals[key]);
            }

            foreach (var key in newKeys.Except(existingKeys))
            {
                _virtualSignals[key] = newSignals[key];
                AddVirtualSignal(_virtualSignals[key]);
            }
        }

        private void AddVirtualSignal(VirtualSMaxSignal signal)
        {
            // Announces the signal as active along with its source X and Y channels.
            VirtualChannelEventAggregator.NotifyVirtualSMaxChannelChanged(signal.VirtualChannelName, signal.ChannelX, signal.ChannelY, true);
        }

        private void RemoveVirtualSignal(string virtualChannelName)
        {
            // Withdrawal sends only the name; channels are null and the flag is false.
            VirtualChannelEventAggregator.NotifyVirtualSMaxChannelChanged(virtualChannelName, null, null, false);
        }

        /// <summary>
        /// Full reset: withdraws every tracked signal, then announces one per active config row
        /// with both channels set. It reads the config rows, not the grid rows.
        /// </summary>
        private void LoadVirtualSignals(List<SMaxRowSettings> rows)
        {
            foreach (var signal in _virtualSignals.Values)
            {
                RemoveVirtualSignal(signal.VirtualChannelName);
            }
            _virtualSignals.Clear();

            foreach (var row in rows.Where(r => r.IsActive && !string.IsNullOrEmpty(r.ChannelX) && !string.IsNullOrEmpty(r.ChannelY)))
            {
                var virtualChannelName = VirtualChannelHelper.GenerateVirtualChannelName(row.ChannelX, row.ChannelY);
                var signal = new VirtualSMaxSignal
                {
                    VirtualChannelName = virtualChannelName,
                    ChannelX = row.ChannelX,
                    ChannelY = row.ChannelY,
                    IsActive = true
                };
                _virtualSignals[virtualChannelName] = signal;
                AddVirtualSignal(signal);
            }
        }

        /// <summary>
        /// Copies by position, so the working config must hold at least as many rows as the grid.
        /// </summary>
        private void SaveRowsToConfig()
        {
            for (int i = 0; i < Rows.Count; i++)
            {
                var viewModelRow = Rows[i];
                var configRow = _workingConfig.Rows[i];
                configRow.IsActive = viewModelRow.IsActive;
                configRow.ChannelX = viewModelRow.ChannelX;
                configRow.ChannelY = viewModelRow.ChannelY;
            }
        }

        private void OnFullSettingsLoaded(object sender, FullSettingsLoadedEventArgs e)
        {
            // Work is moved to the UI thread since the rows are bound to the view. After
            // reloading, an add notification is sent again for every tracked signal.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                LoadFromCache();
                foreach (var signal in _virtualSignals.Values)
                {
                    AddVirtualSignal(signal);
                }
            });
        }

        private void OnProjectSwitched(object sender, ProjectSwitchedEventArgs e)
        {
            // Reloads rows, configs and signals for the new project on the UI thread.
            Application.Current.Dispatcher.InvokeAsync(LoadFromCache);
        }

        /// <summary>
        /// An async void event handler; only the channel list is refreshed, the rows keep their
        /// selections.
        /// </summary>
        private async void OnTaskChanged(object sender, ConfigurationChangedEventArgs<TaskAndSampleRateConfig> e)
        {
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                await LoadAvailableChannelsAsync();
            });
        }

        /// <summary>
        /// Each assignment passes through the row setters and their change handlers.
        /// </summary>
        private void SetDefaultValues()
        {
            foreach (var row in Rows)
            {
                row.IsActive = false;
                row.ChannelX = null;
                row.ChannelY = null;
            }
        }

        /// <summary>
        /// Unsubscribing drops the cache's references to this instance's handlers; withdrawing the
        /// signals tells listeners the virtual channels are gone before the collections are
        /// emptied.
        /// </summary>
        public override void Cleanup()
        {
            _unifiedCache.FullSettingsLoaded -= OnFullSettingsLoaded;
            _unifiedCache.ProjectSwitched -= OnProjectSwitched;
            _unifiedCache.TaskAndSampleRateChanged -= OnTaskChanged;
            foreach (var signal in _virtualSignals.Values)
            {
                RemoveVirtualSignal(signal.VirtualChannelName);
            }
            _virtualSignals.Clear();
            Rows?.Clear();
            AvailableChannels?.Clear();
            base.Cleanup();
        }
    }
}
