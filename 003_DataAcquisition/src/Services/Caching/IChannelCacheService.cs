using DataAcquisition.Services.DataAcquisition;
using DataAcquisition.Services.Dialogs;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataAcquisition.Services.Caching;

/// <summary>
/// Cache service for DAQ channels to eliminate UI freezes and improve performance
/// </summary>
public interface IChannelCacheService
{
    /// <summary>
    /// Get cached channels for a task (instant, no DAQ calls) - pure cache getter
    /// </summary>
    IReadOnlyList<string> GetCachedChannels(string taskName);

    /// <summary>
    /// Get when task was last refreshed
    /// </summary>
    DateTime GetLastRefreshed(string taskName);

    /// <summary>
    /// Get channels for a task with smart caching:
    /// - Returns cached channels instantly if available
    /// - Refreshes automatically in background if cache is stale or empty
    /// - No blocking DAQ calls on UI thread
    /// </summary>
    Task<IReadOnlyList<string>> GetChannelsForTaskAsync(string taskName);

    /// <summary>
    /// Get channels for a task with smart caching (silent, no popups) - for batch operations
    /// - Returns cached channels instantly if available
    /// - Refreshes automatically in background if cache is stale or empty
    /// - No blocking DAQ calls on UI thread
    /// - No user popups or notifications
    /// </summary>
    Task<IReadOnlyList<string>> GetChannelsForTaskAsync_Silent(string taskName);

    /// <summary>
    /// Force refresh channels for a task via DAQmx service
    /// Respects the user's configured timeout — never cancels mid-read
    /// </summary>
    Task RefreshChannelsAsync(string taskName);

    /// <summary>
    /// Preload channels for a list of common tasks in background (fire-and-forget)
    /// </summary>
    Task PreloadCommonTasksAsync(IEnumerable<string> commonTaskNames);

    /// <summary>
    /// Check if task has cached channels
    /// </summary>
    bool HasCachedChannels(string taskName);

    /// <summary>
    /// Preload channels with automatic trigger detection (eliminates static property timing issue)
    /// Used when we know the task will be current but the static property isn't set yet
    /// </summary>
    Task<bool> PreloadTaskChannelsAsync(string taskName);

    /// <summary>
    /// Force refresh channels with proper DAQmx calls (bypasses cache)
    /// Used when user explicitly requests fresh channel list
    /// </summary>
    Task<IReadOnlyList<string>> ForceRefreshChannelsAsync(string taskName);
}
