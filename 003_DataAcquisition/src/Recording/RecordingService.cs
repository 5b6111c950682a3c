/*
 * Defines the event argument types that the recording contract raises: one for start and stop, one
 * for timer ticks and one for errors.
 */
using System;
using DataAcquisition.Services.Recording;

namespace DataAcquisition.Recording
{
    /// <summary>
    /// Event arguments for recording events
    /// </summary>
    public class RecordingEventArgs : EventArgs
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public RecordingType Type { get; set; }
        public DateTime StartTime { get; set; }
        /// <summary>
        /// Nullable, so an event can carry a start time with no stop time.
        /// </summary>
        public DateTime? StopTime { get; set; }
        public long SamplesRecorded { get; set; }
        public TimeSpan Duration { get; set; }
    }

    /// <summary>
    /// Event arguments for recording timer events
    /// </summary>
    public class RecordingTimerEventArgs : EventArgs
    {
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// Nullable, so a tick can carry no remaining time; AutoStopEnabled travels alongside it.
        /// </summary>
        public TimeSpan? Remaining { get; set; }
        public bool AutoStopEnabled { get; set; }
        public long SamplesRecorded { get; set; }
    }

    /// <summary>
    /// Event arguments for recording errors
    /// </summary>
    public class RecordingErrorEventArgs : EventArgs
    {
        public string Message { get; set; }
        public Exception Exception { get; set; }
        public RecordingType Type { get; set; }
        /// <summary>
        /// Separates errors flagged as fatal from the rest; Type tells which recording kind failed.
        /// </summary>
        public bool IsFatal { get; set; }
    }
}
