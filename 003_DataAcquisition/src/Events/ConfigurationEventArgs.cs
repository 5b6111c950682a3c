/*
 * Event argument types for configuration changes, project switches, task channel changes and chart
 * viewport moves. Most take their values through the constructor and expose them read-only; the
 * viewport type is a plain settable bag instead. Only the chart-settings and task-channel types
 * guard their inputs, so handlers of the other types must expect null values.
 */
using System;
using System.Collections.Generic;

namespace DataAcquisition.Events
{
    /// <summary>
    /// 任务和采样率配置变更事件参数
    /// </summary>
    public class TaskAndSampleRateConfigChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Neither side is checked, so either config may be null and handlers should test both
        /// before comparing them.
        /// </summary>
        public DataAcquisition.Services.Configuration.TaskAndSampleRateConfig? OldConfig { get; }
        public DataAcquisition.Services.Configuration.TaskAndSampleRateConfig? NewConfig { get; }

        public TaskAndSampleRateConfigChangedEventArgs(DataAcquisition.Services.Configuration.TaskAndSampleRateConfig? oldConfig, DataAcquisition.Services.Configuration.TaskAndSampleRateConfig? newConfig)
        {
            OldConfig = oldConfig;
            NewConfig = newConfig;
        }
    }

    /// <summary>
    /// 图表设置变更事件参数
    /// </summary>
    public class ChartSettingsChangedEventArgs : EventArgs
    {
        public string ChartId { get; }
        public DataAcquisition.Services.Configuration.AppSettings.ChartSettings? OldSettings { get; }
        public DataAcquisition.Services.Configuration.AppSettings.ChartSettings NewSettings { get; }

        public ChartSettingsChangedEventArgs(string chartId, DataAcquisition.Services.Configuration.AppSettings.ChartSettings? oldSettings, DataAcquisition.Services.Configuration.AppSettings.ChartSettings newSettings)
        {
            // ChartId and NewSettings are required and throw ArgumentNullException on null.
            // OldSettings is stored as given and may be null.
            ChartId = chartId ?? throw new ArgumentNullException(nameof(chartId));
            OldSettings = oldSettings;
            NewSettings = newSettings ?? throw new ArgumentNullException(nameof(newSettings));
        }
    }

    /// <summary>
    /// 通用配置变更事件参数
    /// </summary>
    public class ConfigurationChangedEventArgs<T> : EventArgs
    {
        /// <summary>
        /// T may be a value or a reference type. Nothing is validated, so for reference types
        /// either value can be null.
        /// </summary>
        public T OldValue { get; }
        public T NewValue { get; }

        public ConfigurationChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
    }

    /// <summary>
    /// 项目切换事件参数
    /// </summary>
    public class ProjectSwitchedEventArgs : EventArgs
    {
        public string OldProjectName { get; }
        public string NewProjectName { get; }

        /// <summary>
        /// Unlike the chart arguments, there is no null check here, so either project name may
        /// arrive as null.
        /// </summary>
        public ProjectSwitchedEventArgs(string oldProjectName, string newProjectName)
        {
            OldProjectName = oldProjectName;
            NewProjectName = newProjectName;
        }
    }

    /// <summary>
    /// 任务通道变更事件参数
    /// </summary>
    public class TaskChannelsChangedEventArgs : EventArgs
    {
        public string OldTaskName { get; }
        public string NewTaskName { get; }
        public IReadOnlyList<string> Channels { get; }

        public TaskChannelsChangedEventArgs(string oldTaskName, string newTaskName, IReadOnlyList<string> channels)
        {
            OldTaskName = oldTaskName;
            NewTaskName = newTaskName;
            // A null list becomes an empty array, so handlers can enumerate Channels directly. A
            // non-null list is kept by reference, not copied.
            Channels = channels ?? Array.Empty<string>();
        }
    }

    /// <summary>
    /// 视口变更事件参数
    /// </summary>
    public class ViewPortChangedEventArgs : EventArgs
    {
        /// <summary>
        /// All five properties are settable and unchecked, so nothing enforces a positive width or
        /// height.
        /// </summary>
        public double ViewPortLeft { get; set; }
        public double ViewPortWidth { get; set; }
        public double ViewPortTop { get; set; }
        public double ViewPortHeight { get; set; }
        public bool NeedUpdateChart { get; set; }
    }
}
