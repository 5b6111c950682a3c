using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Contracts.Charts;
using DataAcquisition.Events;
using DataAcquisition.Models.Charts;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.DataAcquisition;
using DataAcquisition.Services.Database;
using Microsoft.Extensions.DependencyInjection;
using AppSettings = DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Services.Caching;

/// <summary>
/// Unified cache service that consolidates all cache operations into a single service
/// </summary>
public interface IUnifiedCacheService : IDisposable
{
    #region State Properties

    /// <summary>
    /// Set by the Update and Set methods and by MarkAsDirty; SaveAsync writes only while this is
    /// true.
    /// </summary>
    bool IsDirty { get; }
    /// <summary>
    /// True after InitializeAsync, even before LoadFullSettingsAsync completes.
    /// </summary>
    bool IsInitialized { get; }
    /// <summary>
    /// Time of the last write to the database.
    /// </summary>
    DateTime LastSaveTime { get; }

    #endregion

    #region Core Operations

    /// <summary>
    /// Initialize the unified cache by loading lightweight settings only.
    /// Full load (tasks, DAQ discovery, virtual channels) is deferred to LoadFullSettingsAsync.
    /// </summary>
    Task InitializeAsync();

    /// <summary>
    /// Initialize the unified cache with cancellation support
    /// </summary>
    Task InitializeAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Synchronize the current task's channels with DaqService after application restart.
    /// This method should be called when DaqService is fully initialized.
    /// </summary>
    Task SynchronizeChannelsWithDaqService(string taskName);

    /// <summary>
    /// Synchronize the current task's channels with DaqService with cancellation support
    /// </summary>
    Task SynchronizeChannelsWithDaqService(string taskName, CancellationToken cancellationToken);

    #endregion

    #region Getters

    /// <summary>
    /// Get the unified task and sample rate configuration
    /// </summary>
    TaskAndSampleRateConfig GetTaskAndSampleRateConfig();

    /// <summary>
    /// Get the unified trigger configuration
    /// </summary>
    TriggerConfig GetTriggerConfig();

    /// <summary>
    /// Get the power meter configuration
    /// </summary>
    PowerMeterConfig GetPowerMeterConfig();
    /// <summary>
    /// Shaft vibration settings, paired with UpdateShaftVibrationConfig and ShaftVibrationChanged.
    /// </summary>
    ShaftVibrationConfig GetShaftVibrationConfig();

    /// <summary>
    /// Get the application configuration
    /// </summary>
    ApplicationConfig GetApplicationConfig();

    /// <summary>
    /// Get settings for a specific chart
    /// </summary>
    AppSettings.ChartSettings GetChartSettings(string chartId);

    /// <summary>
    /// Get all panels
    /// </summary>
    List<AppSettings.PanelSettings> GetAllPanels();

    /// <summary>
    /// Get the list of active (display-enabled) virtual trigger channels from settings.
    /// Returns VirtualTriggerSignalInfo for each enabled BalanceAngle channel.
    /// Used for lazy creation of virtual channel providers.
    /// </summary>
    List<VirtualTriggerSignalInfo> GetActiveVirtualTriggerChannels();

    /// <summary>
    /// Emit VirtualTriggerChannelsChanged event with current virtual trigger channels from cache (lightweight, no DAQmx scan).
    /// </summary>
    void EmitVirtualTriggerChannels();

    /// <summary>
    /// Returns active BalanceAngle virtual channel info (AllocationId | DisplayName | IsEnabled) — for UI only
    /// </summary>
    List<VirtualBalanceAngleChannelInfo> GetActiveVirtualBalanceAngleChannels();

    /// <summary>
    /// Emit VirtualBalanceAngleChannelsChanged event with current BalanceAngle channels
    /// </summary>
    void EmitVirtualBalanceAngleChannels();

    /// <summary>
    /// Emit VirtualSMaxChannelsChanged event with current SMax channels
    /// </summary>
    void EmitVirtualSMaxChannels();

    /// <summary>
    /// Get current project name
    /// </summary>
    string GetCurrentProjectName();

    /// <summary>
    /// Get current task name
    /// </summary>
    string GetCurrentTaskName();

    /// <summary>
    /// Get unit for a channel
    /// </summary>
    string GetChannelUnit(string channelName);

    /// <summary>
    /// Get channels for the current task
    /// </summary>
    IReadOnlyList<string> GetCurrentTaskChannels();

    /// <summary>
    /// Get the TDMS global save path
    /// </summary>
    string GetTdmsGlobalSavePath();

    /// <summary>
    /// Get all project names
    /// </summary>
    List<string> GetAllProjectNames();

    /// <summary>
    /// Get all application settings
    /// </summary>
    AppSettings.AppSettings GetAppSettings();

    /// <summary>
    /// Get settings for a specific project
    /// </summary>
    AppSettings.ProjectSettings GetProjectSettings(string projectName);

    /// <summary>
    /// SMax settings, paired with UpdateSMaxConfig.
    /// </summary>
    SMaxConfig GetSMaxConfig();

    #endregion

    #region Setters

    /// <summary>
    /// Set the current task and channels
    /// </summary>
    void SetCurrentTask(string taskName, IReadOnlyList<string> channels);

    /// <summary>
    /// Set unit for a channel
    /// </summary>
    void SetChannelUnit(string channelName, string unit);

    /// <summary>
    /// Update the task and sample rate configuration
    /// </summary>
    void UpdateTaskAndSampleRateConfig(TaskAndSampleRateConfig config);

    /// <summary>
    /// Update the trigger configuration
    /// </summary>
    void UpdateTriggerConfig(TriggerConfig config);

    /// <summary>
    /// Update the power meter configuration
    /// </summary>
    void UpdatePowerMeterConfig(PowerMeterConfig config);
    /// <summary>
    /// ShaftVibrationChanged carries the change.
    /// </summary>
    void UpdateShaftVibrationConfig(ShaftVibrationConfig config);

    /// <summary>
    /// Update the application configuration
    /// </summary>
    void UpdateApplicationConfig(ApplicationConfig config);

    /// <summary>
    /// Update the project setup configuration
    /// </summary>
    void UpdateProjectSetupConfig(ProjectSetupConfig config);

    /// <summary>
    /// Update settings for a specific chart
    /// </summary>
    void UpdateChartSettings(string chartId, AppSettings.ChartSettings settings);

    /// <summary>
    /// Update the TDMS global save path
    /// </summary>
    void UpdateTdmsGlobalSavePath(string path);

    /// <summary>
    /// Update all panels
    /// </summary>
    void UpdatePanels(List<AppSettings.PanelSettings> panels);

    /// <summary>
    /// Update the SMax configuration
    /// </summary>
    void UpdateSMaxConfig(SMaxConfig config);

    /// <summary>
    /// Mark cache as dirty to force a save on next save operation
    /// </summary>
    void MarkAsDirty();

    #endregion

    #region Project Management

    /// <summary>
    /// Switch to a different project.
    /// After this call returns, Get* methods return data from the new project (not yet loaded by other services).
    /// Callers must explicitly reload the needed settings or await LoadFullSettingsAsync.
    /// </summary>
    Task<bool> SwitchProjectAsync(string projectName);

    /// <summary>
    /// Switch to a different project with cancellation support.
    /// After this call returns, Get* methods return data from the new project (not yet loaded by other services).
    /// Callers must explicitly reload the needed settings or await LoadFullSettingsAsync.
    /// </summary>
    Task<bool> SwitchProjectAsync(string projectName, CancellationToken cancellationToken);

    /// <summary>
    /// Create a new project
    /// </summary>
    bool CreateProject(string projectName);

    /// <summary>
    /// Delete a project
    /// </summary>
    bool DeleteProject(string projectName);

    /// <summary>
    /// Check if a project exists
    /// </summary>
    bool ProjectExists(string projectName);

    #endregion

    #region Save Operations

    /// <summary>
    /// Save cache to database if dirty
    /// </summary>
    Task<bool> SaveAsync();

    /// <summary>
    /// Save cache to database if dirty with cancellation support
    /// </summary>
    Task<bool> SaveAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous version of SaveAsync for compatibility
    /// </summary>
    bool Save();

    /// <summary>
    /// Force save to database regardless of dirty state
    /// </summary>
    Task<bool> ForceSaveAsync();

    /// <summary>
    /// Force save to database regardless of dirty state with cancellation support
    /// </summary>
    Task<bool> ForceSaveAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Synchronous version of ForceSaveAsync for compatibility
    /// </summary>
    bool ForceSave();

    #endregion

    #region Lazy Full Load

    /// <summary>
    /// Indicates whether the full settings load has been completed.
    /// False immediately after InitializeAsync() (fast startup path).
    /// </summary>
    bool IsFullyLoaded { get; }

    /// <summary>
    /// Loads deferred settings: DAQ channel discovery, task discovery, virtual channel providers,
    /// and chart settings. Fires FullSettingsLoaded on completion. Idempotent (second call is no-op).
    /// Timed — logs elapsed time at Info level.
    /// Call this after the splash loading screen has dismissed so the user interacts with a
    /// pre-configured system from the first frame.
    /// </summary>
    Task LoadFullSettingsAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Loads deferred settings with no cancellation support (legacy overload).
    /// </summary>
    Task LoadFullSettingsAsync();

    #endregion

    #region Events

    /// <summary>
    /// Configuration events are raised by the matching Update methods.
    /// </summary>
    event EventHandler<ConfigurationChangedEventArgs<TaskAndSampleRateConfig>>? TaskAndSampleRateChanged;
    /// <summary>
    /// Raised when SetCurrentTask replaces the current task's channel list.
    /// </summary>
    event EventHandler<TaskChannelsChangedEventArgs>? TaskChannelsChanged;
    event EventHandler<ConfigurationChangedEventArgs<TriggerConfig>>? TriggerChanged;
    event EventHandler<ConfigurationChangedEventArgs<ShaftVibrationConfig>>? ShaftVibrationChanged;
    event EventHandler<ConfigurationChangedEventArgs<ApplicationConfig>>? ApplicationChanged;
    /// <summary>
    /// Carries the id of the chart whose settings changed.
    /// </summary>
    event EventHandler<ChartSettingsChangedEventArgs>? ChartSettingsChanged;
    /// <summary>
    /// Raised by SwitchProjectAsync. Handlers still have to reload their settings, since other
    /// services have not reloaded yet.
    /// </summary>
    event EventHandler<ProjectSwitchedEventArgs>? ProjectSwitched;
    /// <summary>
    /// Raised after settings are written to the database.
    /// </summary>
    event EventHandler<EventArgs>? ConfigurationSaved;
    /// <summary>
    /// Distinct from TaskAndSampleRateChanged and uses its own argument type; subscribe to the one
    /// the handler expects.
    /// </summary>
    event EventHandler<TaskAndSampleRateConfigChangedEventArgs>? TaskAndSampleRateConfigChanged;
    /// <summary>
    /// Raised once, when LoadFullSettingsAsync completes; later calls do nothing.
    /// </summary>
    event EventHandler<FullSettingsLoadedEventArgs>? FullSettingsLoaded;

    #endregion
}
