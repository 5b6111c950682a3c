using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.DataStructures;
using DataAcquisition.Models;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Processing;
using DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Services;

/// <summary>
/// Service principal pour l'acquisition et le traitement de données DAQ.
/// </summary>
public interface IDataAcquisitionService : IDisposable
{
    /// <summary>
    /// True after a start, even while paused; IsAcquiring also excludes the pause.
    /// </summary>
    bool IsRunning { get; }

    /// <summary>
    /// Indique si une acquisition est en cours (IsRunning ET pas en pause).
    /// </summary>
    bool IsAcquiring { get; }

    /// <summary>
    /// Nom de la tâche actuellement configurée dans NIDAQmx
    /// </summary>
    string? SelectedTaskName { get; }

    /// <summary>
    /// May be raised off the UI thread, so handlers that touch WPF must marshal.
    /// </summary>
    event EventHandler<DataEventArgs>? OnNewDataAvailable;

    /// <summary>
    /// Apply settings before calling StartAcquisitionAsync.
    /// </summary>
    void Configure(AppSettings settings);

    Task StartAcquisitionAsync();

    Task StartAcquisitionAsync(CancellationToken cancellationToken);

    Task StopAcquisitionAsync();

    Task StopAcquisitionAsync(CancellationToken cancellationToken);

    /// <summary>
    /// The same concurrent dictionary the service fills, so readers see live buffers.
    /// </summary>
    ConcurrentDictionary<string, SignalBuffer> GetSignalBuffers();

    List<string> GetChannels();

    List<string> GetChannelsForTask(string taskName);

    /// <summary>
    /// Same as GetChannelsForTask, but without user-facing messages.
    /// </summary>
    List<string> GetChannelsForTaskSilent(string taskName);

    List<string> GetAllDevicesName();

    List<string> GetAllTasksName();

    /// <summary>
    /// subscriptionId identifies the subscription for Unsubscribe.
    /// </summary>
    void Subscribe(string subscriptionId, SignalProcessingConfig config, Action<SignalData> callback);

    void Unsubscribe(string subscriptionId);

    /// <summary>
    /// Removes every subscription tied to one chart id, for use when the chart closes.
    /// </summary>
    void UnsubscribeAllForChart(string chartId);

    Task<Dictionary<string, ChannelStatistics>> GetAllChannelStatisticsAsync();

    bool IsChannelFiltered(string channelName);

    string GetChannelFilterDescription(string channelName);
}
