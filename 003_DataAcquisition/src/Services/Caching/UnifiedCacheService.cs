/*
 * Keeps every setting in one in-memory store guarded by a single lock, and writes it whole as JSON
 * to one file. Getters run their reads under the lock through Read, and most hand out JSON
 * round-trip copies. Setters go through Replace, which swaps the stored value, stamps the current
 * project's LastModified and sets IsDirty; the events are raised afterwards, outside the lock.
 * InitializeAsync replaces the whole store with the file's contents, so anything set before it is
 * lost when a file loads. LoadFullSettingsAsync then refreshes the task channels and announces the
 * virtual channels. Save writes only when dirty, and Dispose calls it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Contracts.Charts;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.NI;
using Microsoft.Extensions.DependencyInjection;
using DaqSystem = NationalInstruments.DAQmx.DaqSystem;
using DaqException = NationalInstruments.DAQmx.DaqException;
using AppSettings = DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Services.Caching;

/// <summary>
/// The program's settings and project store. Everything lives in memory and is written, whole,
/// to one JSON file (settings.json) in the application's data folder: by default
/// %APPDATA%\DataAcquisition (on Linux, $XDG_CONFIG_HOME or ~/.config). The application settings,
/// channel units and TDMS save path are shared; the task, trigger, power meter, shaft vibration,
/// SMax, project setup, panels and chart settings belong to the current project.
/// </summary>
public class UnifiedCacheService : IUnifiedCacheService
{
    /// <summary>
    /// This project always exists: the constructor and InitializeAsync create it when it is
    /// missing, and DeleteProject refuses it. Whenever the current project disappears or is
    /// unknown, CurrentProject falls back to it.
    /// </summary>
    public const string DefaultProjectName = "Default";
    /// <summary>
    /// ForceSave writes first to this name plus ".tmp" in the same folder, then moves that file
    /// over this one.
    /// </summary>
    private const string FileName = "settings.json";

    /// <summary>
    /// The same options serve both the file and Copy, so a copy passes through exactly the form the
    /// file stores.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// A single lock guards _store and every project in it. Monitor locks are reentrant, so a Read
    /// inside a Replace (as in UpdateChartSettings) does not deadlock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// May be null; DaqService and RecordChannelUnits then return without doing anything.
    /// </summary>
    private readonly IServiceProvider _serviceProvider;
    private readonly string _filePath;
    /// <summary>
    /// Replaced as a whole by InitializeAsync, never merged.
    /// </summary>
    private StoreData _store = new();

    public UnifiedCacheService(IServiceProvider serviceProvider, string dataFolder = null)
    {
        _serviceProvider = serviceProvider;
        dataFolder ??= Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DataAcquisition");
        _filePath = Path.Combine(dataFolder, FileName);
        // Makes Current resolvable before any file is read.
        EnsureProject(DefaultProjectName);
    }

    /// <summary>What settings.json holds.</summary>
    private sealed class StoreData
    {
        /// <summary>
        /// Must name a key of Projects, or Current throws KeyNotFoundException.
        /// </summary>
        public string CurrentProject { get; set; } = DefaultProjectName;
        public ApplicationConfig Application { get; set; } = new();
        public string TdmsGlobalSavePath { get; set; }
        /// <summary>
        /// Deserialization builds a new dictionary with the default comparer, which is why
        /// InitializeAsync rebuilds it as case-insensitive.
        /// </summary>
        public Dictionary<string, string> ChannelUnits { get; set; } = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys use the default, case-sensitive comparer, so "Default" and "default" are two
        /// projects.
        /// </summary>
        public Dictionary<string, ProjectData> Projects { get; set; } = new();
    }

    /// <summary>One project's part of the store.</summary>
    private sealed class ProjectData
    {
        /// <summary>
        /// Replace stamps this on every update, including updates to the shared Application config
        /// and the TDMS path.
        /// </summary>
        public DateTime LastModified { get; set; } = DateTime.Now;
        public TaskAndSampleRateConfig TaskAndSampleRate { get; set; } = new();
        /// <summary>
        /// Written together with SelectedTask by SetCurrentTask.
        /// </summary>
        public List<string> TaskChannels { get; set; } = new();
        public TriggerConfig Trigger { get; set; } = new();
        public PowerMeterConfig PowerMeter { get; set; } = new();
        public ShaftVibrationConfig ShaftVibration { get; set; } = new();
        public SMaxConfig SMax { get; set; } = new();
        public ProjectSetupConfig ProjectSetup { get; set; } = new();
        /// <summary>
        /// Keyed by chart id; values are stored as given, not copied.
        /// </summary>
        public Dictionary<string, AppSettings.ChartSettings> Charts { get; set; } = new();
        public List<AppSettings.PanelSettings> Panels { get; set; } = new();
    }

    #region State

    /// <summary>
    /// Every setter sets it; a successful ForceSave and InitializeAsync clear it.
    /// </summary>
    public bool IsDirty { get; private set; }
    public bool IsInitialized { get; private set; }
    public DateTime LastSaveTime { get; private set; }
    /// <summary>
    /// Set by the first LoadFullSettingsAsync that runs to the end.
    /// </summary>
    public bool IsFullyLoaded { get; private set; }

    /// <summary>
    /// Throws if CurrentProject names no project; the loading and project methods keep it pointing
    /// at an existing one.
    /// </summary>
    private ProjectData Current => _store.Projects[_store.CurrentProject];

    /// <summary>
    /// Returns the existing project or adds a default one. Callers other than the constructor hold
    /// the lock.
    /// </summary>
    private ProjectData EnsureProject(string name)
    {
        if (!_store.Projects.TryGetValue(name, out var project))
            _store.Projects[name] = project = new ProjectData();
        return project;
    }

    /// <summary>
    /// Only the delegate runs under the lock; what it returns is shared unless the getter copies
    /// it.
    /// </summary>
    private T Read<T>(Func<T> read)
    {
        lock (_lock) return read();
    }

    /// <summary>
    /// A copy through the store's own JSON form: configurations are handed out and kept as
    /// copies, so only an Update… call changes the store.
    /// </summary>
    private static T Copy<T>(T value) where T : class
        => value == null ? null : JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, JsonOptions), JsonOptions);

    /// <summary>Replaces a value under the lock, marks the store dirty and returns the old value.</summary>
    private T Replace<T>(Func<T> get, Action set)
    {
        // Reads before writing so that the previous value can be returned, and the events can
        // report it.
        lock (_lock)
        {
            T old = get();
            set();
            // This is the current project even when the value replaced is shared by all projects.
            Current.LastModified = DateTime.Now;
            IsDirty = true;
            return old;
        }
    }

    /// <summary>
    /// Marks the store for the next Save without changing any value.
    /// </summary>
    public void MarkAsDirty() => IsDirty = true;

    #endregion

    #region Core operations

    public Task InitializeAsync() => InitializeAsync(CancellationToken.None);

    /// <summary>Reads settings.json when it exists; a missing or unreadable file leaves the defaults.</summary>
    public async Task InitializeAsync(CancellationToken cancellationToken)
    {
        // With no file, the defaults stay and the service still counts as initialized.
        if (File.Exists(_filePath))
        {
            try
            {
                await using var stream = File.OpenRead(_filePath);
                // An OperationCanceledException is not caught by the filter below: it propagates,
                // and IsInitialized stays false.
                var loaded = await JsonSerializer.DeserializeAsync<StoreData>(stream, JsonOptions, cancellationToken);
                // A file that holds only JSON null gives null here, and the defaults stay.
                if (loaded != null)
                {
                    lock (_lock)
                    {
                        _store = loaded;
                        // Restores case-insensitive lookup, so "AI0" finds the unit stored for
                        // "ai0".
                        _store.ChannelUnits = new Dictionary<string, string>(_store.ChannelUnits, StringComparer.OrdinalIgnoreCase);
                        // Covers both the charts kept directly on each project and the charts
                        // inside each project's panels.
                        foreach (var project in _store.Projects.Values)
                            foreach (var chart in project.Charts.Values.Concat(project.Panels.SelectMany(p => p.Charts ?? new()).Select(c => c.Settings)))
                                ReadPlainTypeSpecificSettings(chart);
                        // Recreates Default if the file lacks it.
                        EnsureProject(DefaultProjectName);
                        // A null or unknown CurrentProject in the file is reset to Default.
                        if (!_store.Projects.ContainsKey(_store.CurrentProject ?? ""))
                            _store.CurrentProject = DefaultProjectName;
                    }
                    // The file's write time stands for the last save.
                    LastSaveTime = File.GetLastWriteTime(_filePath);
                }
            }
            catch (Exception ex) when (ex is JsonException or IOException)
            {
                // The previous store is kept, which after construction means the defaults.
                DebugHelper.LogException("UnifiedCacheService", ex, $"Lecture de {_filePath} impossible, valeurs par défaut");
            }
        }
        // Cleared whether or not loading succeeded.
        IsDirty = false;
        IsInitialized = true;
    }

    /// <summary>
    /// A chart's type-specific settings come back from the file as JSON values; the charts read
    /// them as the string, bool and number they saved.
    /// </summary>
    private static void ReadPlainTypeSpecificSettings(AppSettings.ChartSettings settings)
    {
        // The key list is copied first so that entries can be rewritten during the loop. Numbers
        // become int when they fit Int32 and double otherwise: 5 gives 5, 2.5 gives 2.5, and
        // 3000000000 gives 3E9. Objects and arrays stay JsonElement.
        if (settings?.TypeSpecificSettings == null) return;
        foreach (var (key, value) in settings.TypeSpecificSettings.ToList())
        {
            if (value is JsonElement element)
                settings.TypeSpecificSettings[key] = element.ValueKind switch
                {
                    JsonValueKind.String => element.GetString(),
                    JsonValueKind.True => true,
                    JsonValueKind.False => false,
                    JsonValueKind.Number => element.TryGetInt32(out int number) ? (object)number : element.GetDouble(),
                    JsonValueKind.Null => null,
                    _ => element,
                };
        }
    }

    public Task SynchronizeChannelsWithDaqService(string taskName) => SynchronizeChannelsWithDaqService(taskName, CancellationToken.None);

    /// <summary>Takes the task's channels from the acquisition service and records them, with their units.</summary>
    public Task SynchronizeChannelsWithDaqService(string taskName, CancellationToken cancellationToken)
    {
        // A blank name does nothing and completes at once.
        if (string.IsNullOrWhiteSpace(taskName)) return Task.CompletedTask;
        // The service is queried on a thread pool thread. A token that is already cancelled
        // cancels the task before it starts.
        return Task.Run(() =>
        {
            var channels = DaqService()?.GetChannelsForTaskSilent(taskName);
            // Cancellation after the fetch discards the channels that were fetched.
            cancellationToken.ThrowIfCancellationRequested();
            // A null or empty list leaves the current task, its channels and the dirty flag
            // unchanged, and raises no event.
            if (channels != null && channels.Count > 0)
                SetCurrentTask(taskName, channels);
        }, cancellationToken);
    }

    /// <summary>
    /// Null when there is no provider or the service is not registered.
    /// </summary>
    private IDataAcquisitionService DaqService() => _serviceProvider?.GetService<IDataAcquisitionService>();

    /// <summary>The units of the task's channels, which the charts read through GetChannelUnit.</summary>
    private void RecordChannelUnits(string taskName)
    {
        // Without the NI device service, no unit is recorded.
        var niDevices = _serviceProvider?.GetService<INIDeviceService>();
        if (niDevices == null) return;
        try
        {
            // Loads the DAQmx task saved under that name and disposes it when the loop ends.
            using var task = DaqSystem.Local.LoadTask(taskName);
            // Each unit goes through SetChannelUnit, which takes the lock and marks the store
            // dirty.
            foreach (var (channel, unit) in niDevices.GetChannelUnitsFromTask(task))
                SetChannelUnit(channel, unit);
        }
        catch (DaqException ex)
        {
            // Units recorded before the failure are kept.
            DebugHelper.LogException("UnifiedCacheService", ex, $"Unités des canaux de '{taskName}'");
        }
    }

    #endregion

    #region Getters

    /// <summary>
    /// Callers receive copies, so changing a returned config does not change the store until it is
    /// passed back to an Update method.
    /// </summary>
    public TaskAndSampleRateConfig GetTaskAndSampleRateConfig() => Read(() => Copy(Current.TaskAndSampleRate));
    public TriggerConfig GetTriggerConfig() => Read(() => Copy(Current.Trigger));
    public PowerMeterConfig GetPowerMeterConfig() => Read(() => Copy(Current.PowerMeter));
    public ShaftVibrationConfig GetShaftVibrationConfig() => Read(() => Copy(Current.ShaftVibration));
    public SMaxConfig GetSMaxConfig() => Read(() => Copy(Current.SMax));
    public ApplicationConfig GetApplicationConfig() => Read(() => Copy(_store.Application));
    /// <summary>
    /// Returns the stored object itself, not a copy; null for a null or unknown id.
    /// </summary>
    public AppSettings.ChartSettings GetChartSettings(string chartId)
        => Read(() => chartId != null && Current.Charts.TryGetValue(chartId, out var settings) ? settings : null);
    /// <summary>
    /// A new list, but it holds the stored PanelSettings objects.
    /// </summary>
    public List<AppSettings.PanelSettings> GetAllPanels() => Read(() => Current.Panels.ToList());
    public string GetCurrentProjectName() => Read(() => _store.CurrentProject);
    public string GetCurrentTaskName() => Read(() => Current.TaskAndSampleRate.SelectedTask);
    /// <summary>
    /// An unknown or null channel gives "" rather than null.
    /// </summary>
    public string GetChannelUnit(string channelName)
        => Read(() => channelName != null && _store.ChannelUnits.TryGetValue(channelName, out var unit) ? unit : "");
    /// <summary>
    /// A snapshot; later task changes do not alter it.
    /// </summary>
    public IReadOnlyList<string> GetCurrentTaskChannels() => Read(() => Current.TaskChannels.ToList());
    /// <summary>Null while unset, so that the project page offers its default folder.</summary>
    public string GetTdmsGlobalSavePath() => Read(() => string.IsNullOrEmpty(_store.TdmsGlobalSavePath) ? null : _store.TdmsGlobalSavePath);
    /// <summary>
    /// Sorted by name with the default string comparer.
    /// </summary>
    public List<string> GetAllProjectNames() => Read(() => _store.Projects.Keys.OrderBy(n => n).ToList());
    /// <summary>
    /// A null name gives false.
    /// </summary>
    public bool ProjectExists(string projectName) => Read(() => projectName != null && _store.Projects.ContainsKey(projectName));

    /// <summary>The current state as one AppSettings; its configuration sections are copies.</summary>
    public AppSettings.AppSettings GetAppSettings() => Read(() =>
    {
        var settings = new AppSettings.AppSettings
        {
            Application = Copy(_store.Application),
            ProjectSetup = Copy(Current.ProjectSetup),
            ShaftVibration = Copy(Current.ShaftVibration),
            TaskAndSampleRate = Copy(Current.TaskAndSampleRate),
        };
        // Display.Charts is a new list, but the ChartSettings in it are the stored objects.
        settings.General.LastOpenedProject = _store.CurrentProject;
        settings.Display.Theme = _store.Application.Theme;
        settings.Display.Charts = Current.Charts.Values.ToList();
        settings.DataSettings.CurrentTask = Current.TaskAndSampleRate.SelectedTask;
        return settings;
    });

    /// <summary>
    /// Works for any project, not only the current one. Panels and TaskAndSampleRate are the stored
    /// instances; null for a null or unknown name.
    /// </summary>
    public AppSettings.ProjectSettings GetProjectSettings(string projectName) => Read(() =>
        projectName != null && _store.Projects.TryGetValue(projectName, out var project)
            ? new AppSettings.ProjectSettings
            {
                ProjectName = projectName,
                LastModified = project.LastModified,
                Panels = project.Panels,
                TaskAndSampleRate = project.TaskAndSampleRate,
            }
            : null);

    #endregion

    #region Setters

    /// <summary>
    /// Sets the current task and its channels, with their units; the event's old task is the one
    /// current before.
    /// </summary>
    public void SetCurrentTask(string taskName, IReadOnlyList<string> channels)
    {
        // A snapshot, so later changes to the caller's list do not reach the store; null becomes
        // an empty list.
        var list = channels?.ToList() ?? new List<string>();
        string oldTask = Replace(() => Current.TaskAndSampleRate.SelectedTask, () =>
        {
            // A null task is stored as "". The event below still carries the name as it was
            // passed.
            Current.TaskAndSampleRate.SelectedTask = taskName ?? "";
            Current.TaskChannels = list;
        });
        // Runs after the lock is released, because it loads the DAQmx task. Each unit then takes
        // the lock again on its own.
        if (!string.IsNullOrWhiteSpace(taskName)) RecordChannelUnits(taskName);
        // Raised on the caller's thread, which is a thread pool thread when called from
        // SynchronizeChannelsWithDaqService.
        TaskChannelsChanged?.Invoke(this, new TaskChannelsChangedEventArgs(oldTask, taskName, list));
    }

    public void SetChannelUnit(string channelName, string unit)
    {
        // Empty names are ignored. A null unit is stored as "". The project's LastModified is not
        // touched.
        if (string.IsNullOrEmpty(channelName)) return;
        lock (_lock)
        {
            _store.ChannelUnits[channelName] = unit ?? "";
            IsDirty = true;
        }
    }

    public void UpdateTaskAndSampleRateConfig(TaskAndSampleRateConfig config)
    {
        // The store keeps a copy, and null resets to defaults. Both events below receive the
        // previous stored object and the caller's own config, which may be null.
        var old = Replace(() => Current.TaskAndSampleRate, () => Current.TaskAndSampleRate = Copy(config) ?? new TaskAndSampleRateConfig());
        TaskAndSampleRateChanged?.Invoke(this, new ConfigurationChangedEventArgs<TaskAndSampleRateConfig>(old, config));
        TaskAndSampleRateConfigChanged?.Invoke(this, new TaskAndSampleRateConfigChangedEventArgs(old, config));
    }

    public void UpdateTriggerConfig(TriggerConfig config)
    {
        var old = Replace(() => Current.Trigger, () => Current.Trigger = Copy(config) ?? new TriggerConfig());
        TriggerChanged?.Invoke(this, new ConfigurationChangedEventArgs<TriggerConfig>(old, config));
    }

    /// <summary>
    /// No event is raised for this section, nor for the project setup, TDMS path, panels or SMax.
    /// </summary>
    public void UpdatePowerMeterConfig(PowerMeterConfig config)
        => Replace(() => Current.PowerMeter, () => Current.PowerMeter = Copy(config) ?? new PowerMeterConfig());

    public void UpdateShaftVibrationConfig(ShaftVibrationConfig config)
    {
        var old = Replace(() => Current.ShaftVibration, () => Current.ShaftVibration = Copy(config) ?? new ShaftVibrationConfig());
        ShaftVibrationChanged?.Invoke(this, new ConfigurationChangedEventArgs<ShaftVibrationConfig>(old, config));
    }

    public void UpdateApplicationConfig(ApplicationConfig config)
    {
        // Shared by all projects, but the current project's LastModified is still stamped.
        var old = Replace(() => _store.Application, () => _store.Application = Copy(config) ?? new ApplicationConfig());
        ApplicationChanged?.Invoke(this, new ConfigurationChangedEventArgs<ApplicationConfig>(old, config));
    }

    public void UpdateProjectSetupConfig(ProjectSetupConfig config)
        => Replace(() => Current.ProjectSetup, () => Current.ProjectSetup = Copy(config) ?? new ProjectSetupConfig());

    public void UpdateChartSettings(string chartId, AppSettings.ChartSettings settings)
    {
        // A null or empty id, or null settings, is ignored.
        if (string.IsNullOrEmpty(chartId) || settings == null) return;
        // Stored without copying, so later changes to the caller's object show in the store
        // without marking it dirty.
        var old = Replace(() => GetChartSettings(chartId), () => Current.Charts[chartId] = settings);
        ChartSettingsChanged?.Invoke(this, new ChartSettingsChangedEventArgs(chartId, old, settings));
    }

    public void UpdateTdmsGlobalSavePath(string path)
        => Replace(() => _store.TdmsGlobalSavePath, () => _store.TdmsGlobalSavePath = path);

    public void UpdatePanels(List<AppSettings.PanelSettings> panels)
        => Replace(() => Current.Panels, () => Current.Panels = panels?.ToList() ?? new List<AppSettings.PanelSettings>());

    public void UpdateSMaxConfig(SMaxConfig config)
        => Replace(() => Current.SMax, () => Current.SMax = Copy(config) ?? new SMaxConfig());

    #endregion

    #region Virtual channels

    /// <summary>The speed and frequency channels of the trigger's active keyphasor channels.</summary>
    public List<VirtualTriggerSignalInfo> GetActiveVirtualTriggerChannels() => Read(() =>
    {
        var trigger = Current.Trigger;
        // A disabled trigger gives an empty list even when it has virtual signals.
        if (trigger == null || !trigger.Enabled || trigger.VirtualTriggerSignals == null)
            return new List<VirtualTriggerSignalInfo>();
        // Active channel names, compared case-insensitively; a null name counts as "".
        var active = new HashSet<string>(trigger.Channels.Where(c => c.IsActive).Select(c => c.ChannelName ?? ""), StringComparer.OrdinalIgnoreCase);
        // Keeps each named virtual signal whose source channel is active. Its type comes from the
        // name, and is Speed when the helper finds none.
        return trigger.VirtualTriggerSignals
            .Where(v => !string.IsNullOrEmpty(v.VirtualChannelName) && active.Contains(v.OriginalChannel ?? ""))
            .Select(v => new VirtualTriggerSignalInfo
            {
                VirtualChannelName = v.VirtualChannelName,
                SignalType = VirtualChannelHelper.GetVirtualSignalType(v.VirtualChannelName) ?? VirtualSignalType.Speed,
            })
            .ToList();
    });

    public void EmitVirtualTriggerChannels()
    {
        // Maps each virtual channel to its source channel; GetValueOrDefault below gives null for
        // a name that is not in the map.
        var sources = Read(() => Current.Trigger.VirtualTriggerSignals?.ToDictionary(v => v.VirtualChannelName ?? "", v => v.OriginalChannel) ?? new());
        // The notifications run after the lock is released.
        foreach (var channel in GetActiveVirtualTriggerChannels())
            VirtualChannelEventAggregator.NotifyVirtualChannelChanged(channel.VirtualChannelName, channel.SignalType, sources.GetValueOrDefault(channel.VirtualChannelName), true);
    }

    /// <summary>The active balance-angle channels, while the keyphasor is enabled.</summary>
    public List<VirtualBalanceAngleChannelInfo> GetActiveVirtualBalanceAngleChannels() => Read(() =>
    {
        var shaft = Current.ShaftVibration;
        // A disabled keyphasor gives an empty list.
        if (shaft == null || !shaft.KeyphasorEnabled || shaft.VirtualBalanceSignals == null)
            return new List<VirtualBalanceAngleChannelInfo>();
        return shaft.VirtualBalanceSignals
            .Where(v => v.IsActive && !string.IsNullOrEmpty(v.VirtualChannelName))
            .Select(v => new VirtualBalanceAngleChannelInfo
            {
                VirtualChannelName = v.VirtualChannelName,
                ReferenceChannel = string.IsNullOrEmpty(v.KeyphaserChannel) ? shaft.KeyphasorChannel : v.KeyphaserChannel,
                SignalChannel = v.OriginalChannel,
                PhaseOffsetDegrees = v.PhaseOffsetDegrees,
            })
            .ToList();
    });

    public void EmitVirtualBalanceAngleChannels()
    {
        // The notifications run after the lock is released.
        foreach (var channel in GetActiveVirtualBalanceAngleChannels())
            VirtualChannelEventAggregator.NotifyVirtualBalanceAngleChannelChanged(
                channel.VirtualChannelName, channel.ReferenceChannel, channel.SignalChannel, channel.PhaseOffsetDegrees, true);
    }

    /// <summary>One SMax channel for each active row that names both its channels.</summary>
    public void EmitVirtualSMaxChannels()
    {
        // The rows are copied under the lock, and the notifications run after the lock is
        // released.
        var rows = Read(() => Current.SMax.Rows
            .Where(r => r.IsActive && !string.IsNullOrEmpty(r.ChannelX) && !string.IsNullOrEmpty(r.ChannelY))
            .ToList());
        foreach (var row in rows)
            VirtualChannelEventAggregator.NotifyVirtualSMaxChannelChanged(
                VirtualChannelHelper.GenerateVirtualChannelName(row.ChannelX, row.ChannelY), row.ChannelX, row.ChannelY, true);
    }

    #endregion

    #region Projects

    /// <summary>A new project with default settings, kept in memory until the next save; false for a blank or existing name.</summary>
    public bool CreateProject(string projectName)
    {
        if (string.IsNullOrWhiteSpace(projectName)) return false;
        lock (_lock)
        {
            // The name check is case-sensitive. The new project does not become current.
            if (_store.Projects.ContainsKey(projectName)) return false;
            EnsureProject(projectName);
            IsDirty = true;
            return true;
        }
    }

    /// <summary>Removes a project other than Default; deleting the current one switches to Default.</summary>
    public bool DeleteProject(string projectName)
    {
        bool wasCurrent;
        lock (_lock)
        {
            // Default and unknown names give false, and nothing changes.
            if (projectName == null || projectName == DefaultProjectName || !_store.Projects.Remove(projectName))
                return false;
            wasCurrent = _store.CurrentProject == projectName;
            if (wasCurrent)
                _store.CurrentProject = DefaultProjectName;
            IsDirty = true;
        }
        // Only deleting the current project raises the event, after the lock is released.
        if (wasCurrent)
            ProjectSwitched?.Invoke(this, new ProjectSwitchedEventArgs(projectName, DefaultProjectName));
        return true;
    }

    public Task<bool> SwitchProjectAsync(string projectName) => SwitchProjectAsync(projectName, CancellationToken.None);

    public Task<bool> SwitchProjectAsync(string projectName, CancellationToken cancellationToken)
    {
        // Cancellation is checked only here, and it throws rather than returning a cancelled task;
        // the switch itself is synchronous.
        cancellationToken.ThrowIfCancellationRequested();
        string oldProject;
        lock (_lock)
        {
            if (projectName == null || !_store.Projects.ContainsKey(projectName)) return Task.FromResult(false);
            oldProject = _store.CurrentProject;
            // Switching to the current project gives true, with no event and no dirty flag.
            if (oldProject == projectName) return Task.FromResult(true);
            _store.CurrentProject = projectName;
            // CurrentProject is saved in the file, so a switch needs a save.
            IsDirty = true;
        }
        // Raised after the lock is released, so handlers can call the service's getters.
        ProjectSwitched?.Invoke(this, new ProjectSwitchedEventArgs(oldProject, projectName));
        return Task.FromResult(true);
    }

    #endregion

    #region Save

    public Task<bool> SaveAsync() => SaveAsync(CancellationToken.None);
    /// <summary>
    /// Nothing to write counts as success.
    /// </summary>
    public Task<bool> SaveAsync(CancellationToken cancellationToken) => IsDirty ? ForceSaveAsync(cancellationToken) : Task.FromResult(true);
    public bool Save() => !IsDirty || ForceSave();
    public Task<bool> ForceSaveAsync() => ForceSaveAsync(CancellationToken.None);
    /// <summary>
    /// The token can only stop the work before it starts.
    /// </summary>
    public Task<bool> ForceSaveAsync(CancellationToken cancellationToken) => Task.Run(ForceSave, cancellationToken);

    /// <summary>Writes the whole store to settings.json (through a temporary file).</summary>
    public bool ForceSave()
    {
        try
        {
            lock (_lock)
            {
                // Creates the data folder on first save.
                Directory.CreateDirectory(Path.GetDirectoryName(_filePath));
                string temp = _filePath + ".tmp";
                // Serializes every project, not only the current one.
                File.WriteAllText(temp, JsonSerializer.Serialize(_store, JsonOptions));
                // Replaces the file in one step, so a failure while writing the temporary file
                // leaves the previous settings.json intact.
                File.Move(temp, _filePath, overwrite: true);
                // Cleared only after the move succeeds; on failure the store stays dirty.
                IsDirty = false;
                LastSaveTime = DateTime.Now;
            }
            // Raised outside the lock.
            ConfigurationSaved?.Invoke(this, EventArgs.Empty);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // Other exception types propagate to the caller.
            DebugHelper.LogException("UnifiedCacheService", ex, $"Écriture de {_filePath} impossible");
            return false;
        }
    }

    #endregion

    #region Full load

    public Task LoadFullSettingsAsync() => LoadFullSettingsAsync(CancellationToken.None);

    /// <summary>
    /// Refreshes the current task's channels from the acquisition service, announces the virtual
    /// channels and raises FullSettingsLoaded; only the first call does anything.
    /// </summary>
    public async Task LoadFullSettingsAsync(CancellationToken cancellationToken)
    {
        // The flag is set only at the end, so a call that was cancelled or threw leaves it false,
        // and the next call runs again.
        if (IsFullyLoaded) return;
        string task = GetCurrentTaskName();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // This can replace the current task's channels and raise TaskChannelsChanged before the
        // virtual channels are announced.
        await SynchronizeChannelsWithDaqService(task, cancellationToken);
        EmitVirtualTriggerChannels();
        EmitVirtualBalanceAngleChannels();
        EmitVirtualSMaxChannels();
        IsFullyLoaded = true;
        DebugHelper.Log(DebugLevel.Info, "UnifiedCacheService", $"Chargement complet en {stopwatch.ElapsedMilliseconds} ms");
        // Carries the channels as they are after synchronization.
        FullSettingsLoaded?.Invoke(this, new FullSettingsLoadedEventArgs(task, GetCurrentTaskChannels()));
    }

    #endregion

    #region Events

    /// <summary>
    /// Each event is raised after the lock is released, on the thread that made the change.
    /// </summary>
    public event EventHandler<ConfigurationChangedEventArgs<TaskAndSampleRateConfig>> TaskAndSampleRateChanged;
    public event EventHandler<TaskChannelsChangedEventArgs> TaskChannelsChanged;
    public event EventHandler<ConfigurationChangedEventArgs<TriggerConfig>> TriggerChanged;
    public event EventHandler<ConfigurationChangedEventArgs<ShaftVibrationConfig>> ShaftVibrationChanged;
    public event EventHandler<ConfigurationChangedEventArgs<ApplicationConfig>> ApplicationChanged;
    public event EventHandler<ChartSettingsChangedEventArgs> ChartSettingsChanged;
    public event EventHandler<ProjectSwitchedEventArgs> ProjectSwitched;
    public event EventHandler<EventArgs> ConfigurationSaved;
    public event EventHandler<TaskAndSampleRateConfigChangedEventArgs> TaskAndSampleRateConfigChanged;
    public event EventHandler<FullSettingsLoadedEventArgs> FullSettingsLoaded;

    #endregion

    /// <summary>Writes what is not saved yet.</summary>
    public void Dispose() => Save();
}
