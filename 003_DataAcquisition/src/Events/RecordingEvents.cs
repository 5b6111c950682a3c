/*
 * Event argument types for settings loading, recording start and stop, timer ticks, recording
 * errors and signal snapshots, plus a static hub for virtual-channel changes.
 * VirtualChannelEventAggregator builds a VirtualChannelEventArgs through one of its constructors.
 * For the balance-angle and SMax cases it then fills the reference, signal and phase fields by
 * hand, and it raises the static VirtualChannelChanged event with a null sender. Because the event
 * is static, each subscriber stays referenced until it unsubscribes.
 */
using System;
using DataAcquisition.DataStructures;
using DataAcquisition.Services.Processing;
using DataAcquisition.Services.Recording;

namespace DataAcquisition.Events
{
    public class FullSettingsLoadedEventArgs : EventArgs
    {
        public string TaskName { get; }
        public System.Collections.Generic.IReadOnlyList<string> Channels { get; }
        public bool HasValidTask { get; }

        public FullSettingsLoadedEventArgs(string taskName, System.Collections.Generic.IReadOnlyList<string> channels)
        {
            // TaskName and Channels are never null after construction, but HasValidTask is
            // computed from the raw arguments. It is true only for a non-empty name with at least
            // one channel; for example, "Task1" with an empty list gives false.
            TaskName = taskName ?? string.Empty;
            Channels = channels ?? new System.Collections.Generic.List<string>();
            HasValidTask = !string.IsNullOrEmpty(taskName) && channels != null && channels.Count > 0;
        }
    }

    public class RecordingEventArgs : EventArgs
    {
        public RecordingType Type { get; set; }
        public string? FileName { get; set; }
        public string? FilePath { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime StopTime { get; set; }
        public TimeSpan Duration { get; set; }
        public long SamplesRecorded { get; set; }
    }

    public class RecordingTimerEventArgs : EventArgs
    {
        public TimeSpan Elapsed { get; set; }
        public TimeSpan? Remaining { get; set; }
        public bool AutoStopEnabled { get; set; }
        public long SamplesRecorded { get; set; }
    }

    public class RecordingErrorEventArgs : EventArgs
    {
        public RecordingType Type { get; set; }
        public string Message { get; set; }
        public Exception? Exception { get; set; }
        public bool IsFatal { get; set; }
    }

    public class SignalSnapshotEventArgs : EventArgs
    {
        public System.Collections.Generic.Dictionary<string, DataAcquisition.DataStructures.SignalSegment>? Signals { get; set; }
        public System.Collections.Generic.Dictionary<string, ChannelStatistics>? Statistics { get; set; }
        public DateTime Timestamp { get; set; }
        public long BroadcastNumber { get; set; }
        /// <summary>
        /// An empty Statistics dictionary counts the same as a missing one, so this is false for
        /// both.
        /// </summary>
        public bool HasStatistics => Statistics != null && Statistics.Count > 0;
    }

    public class VirtualChannelEventArgs : EventArgs
    {
        public string VirtualChannelName { get; set; }
        public string OriginalChannel { get; set; }
        public bool IsAdded { get; set; }
        public VirtualSignalType SignalType { get; set; }
        public string ReferenceChannel { get; set; }
        public string SignalChannel { get; set; }
        public double PhaseOffsetDegrees { get; set; }
        public string[]? SourceChannels { get; set; }
        /// <summary>
        /// Defaults to BalanceAngle. This overload leaves ReferenceChannel and SignalChannel null
        /// and PhaseOffsetDegrees zero.
        /// </summary>
        public VirtualChannelEventArgs(string virtualChannelName, string originalChannel, bool isAdded, VirtualSignalType signalType = VirtualSignalType.BalanceAngle)
        {
            VirtualChannelName = virtualChannelName;
            OriginalChannel = originalChannel;
            IsAdded = isAdded;
            SignalType = signalType;
            SourceChannels = null;
        }

        /// <summary>
        /// Always BalanceAngle. OriginalChannel mirrors the reference channel, so code that reads
        /// only OriginalChannel still gets a channel name.
        /// </summary>
        public VirtualChannelEventArgs(string virtualChannelName, string referenceChannel, string signalChannel, double phaseOffsetDegrees, bool isAdded)
        {
            VirtualChannelName = virtualChannelName;
            ReferenceChannel = referenceChannel;
            SignalChannel = signalChannel;
            PhaseOffsetDegrees = phaseOffsetDegrees;
            IsAdded = isAdded;
            SignalType = VirtualSignalType.BalanceAngle;
            OriginalChannel = referenceChannel;
            SourceChannels = null;
        }

        public VirtualChannelEventArgs(string virtualChannelName, string[] sourceChannels, bool isAdded)
        {
            VirtualChannelName = virtualChannelName;
            SourceChannels = sourceChannels;
            IsAdded = isAdded;
            SignalType = VirtualSignalType.PowerMeter;
            // OriginalChannel is the first source channel, or null when the array is null or
            // empty. SourceChannels keeps the array reference as passed, null included.
            OriginalChannel = sourceChannels != null && sourceChannels.Length > 0 ? sourceChannels[0] : null;
        }
    }

    /// <summary>
    /// 虚拟通道信息类
    /// </summary>
    public class VirtualChannelInfo
    {
        public string Name { get; set; }
        public VirtualSignalType Type { get; set; }
        public string OriginalChannel { get; set; }
        public DateTime CreationTime { get; set; }
    }

    public static class VirtualChannelEventAggregator
    {
        /// <summary>
        /// Static event raised with a null sender. The null-conditional invoke means nothing
        /// happens while there are no subscribers.
        /// </summary>
        public static event EventHandler<VirtualChannelEventArgs> VirtualChannelChanged;

        public static void NotifyVirtualChannelChanged(string virtualChannelName, VirtualSignalType signalType, string originalChannel, bool isAdded)
        {
            // Uses the single-channel constructor, so ReferenceChannel and SignalChannel stay null
            // on the raised arguments, whatever signalType is.
            VirtualChannelChanged?.Invoke(null, new VirtualChannelEventArgs(
                virtualChannelName, 
                originalChannel, 
                isAdded, 
                signalType));
        }

        public static void NotifyVirtualBalanceAngleChannelChanged(string virtualChannelName, string referenceChannel, string signalChannel, double phaseOffsetDegrees, bool isAdded)
        {
            // Built from the single-channel constructor with the signal channel as
            // OriginalChannel, so OriginalChannel here holds the signal channel. The five-argument
            // constructor would put the reference channel there instead. Reference, signal and
            // phase are then set afterwards.
            var eventArgs = new VirtualChannelEventArgs(virtualChannelName, signalChannel, isAdded, VirtualSignalType.BalanceAngle);
            eventArgs.ReferenceChannel = referenceChannel;
            eventArgs.SignalChannel = signalChannel;
            eventArgs.PhaseOffsetDegrees = phaseOffsetDegrees;
            VirtualChannelChanged?.Invoke(null, eventArgs);
        }

        public static void NotifyVirtualSMaxChannelChanged(string virtualChannelName, string channelX, string channelY, bool isAdded)
        {
            // SMax reuses the balance-angle fields. Channel X goes into both OriginalChannel and
            // ReferenceChannel, channel Y into SignalChannel, and the phase offset is fixed at
            // zero.
            var eventArgs = new VirtualChannelEventArgs(virtualChannelName, channelX, isAdded, VirtualSignalType.SMax);
            eventArgs.ReferenceChannel = channelX;
            eventArgs.SignalChannel = channelY;
            eventArgs.PhaseOffsetDegrees = 0;
            VirtualChannelChanged?.Invoke(null, eventArgs);
        }

        public static void NotifyVirtualPowerMeterChannelChanged(string virtualChannelName, string[] sourceChannels, bool isAdded)
        {
            // The array constructor sets SignalType to PowerMeter and takes OriginalChannel from
            // the first source channel.
            var eventArgs = new VirtualChannelEventArgs(virtualChannelName, sourceChannels, isAdded);
            VirtualChannelChanged?.Invoke(null, eventArgs);
        }
    }
}
