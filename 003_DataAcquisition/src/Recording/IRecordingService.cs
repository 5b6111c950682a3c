/*
 * Declares the contract for a disposable recorder that runs two recording kinds, periodic and
 * continuous, each with a synchronous start and stop call plus asynchronous ones, with and without
 * a cancellation token. Callers read progress through the state properties and receive start,
 * stop, timer tick and error notifications through the events.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Services.Recording;

namespace DataAcquisition.Recording
{
    public interface IRecordingService : IDisposable
    {
        bool IsRecording { get; }
        bool IsContinuousRecording { get; }
        TimeSpan ElapsedTime { get; }
        /// <summary>
        /// Nullable, unlike ElapsedTime, so an implementation can report that no remaining time
        /// applies.
        /// </summary>
        TimeSpan? RemainingTime { get; }
        long SamplesRecorded { get; }
        /// <summary>
        /// Periodic and continuous recordings each expose their own current file path.
        /// </summary>
        string CurrentPeriodicFilePath { get; }
        string CurrentContinuousFilePath { get; }

        event EventHandler<RecordingEventArgs> RecordingStarted;
        event EventHandler<RecordingEventArgs> RecordingStopped;
        event EventHandler<RecordingTimerEventArgs> TimerTick;
        event EventHandler<RecordingErrorEventArgs> RecordingError;

        void StartPeriodicRecording(RecordingConfig config);
        Task StartPeriodicRecordingAsync(RecordingConfig config);
        Task StartPeriodicRecordingAsync(RecordingConfig config, CancellationToken cancellationToken);
        void StopPeriodicRecording();
        Task StopPeriodicRecordingAsync();
        Task StopPeriodicRecordingAsync(CancellationToken cancellationToken);
        void StartContinuousRecording(RecordingConfig config);
        Task StartContinuousRecordingAsync(RecordingConfig config);
        Task StartContinuousRecordingAsync(RecordingConfig config, CancellationToken cancellationToken);
        void StopContinuousRecording();
        Task StopContinuousRecordingAsync();
        Task StopContinuousRecordingAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Covers both recording kinds, unlike the type-specific stop methods above.
        /// </summary>
        void StopAllRecordings();
        Task StopAllRecordingsAsync();
        Task StopAllRecordingsAsync(CancellationToken cancellationToken);
        /// <summary>
        /// Takes a RecordingType so the returned path can depend on which kind of recording the
        /// file belongs to.
        /// </summary>
        string GetTdmsFilePath(string fileName, RecordingType type);
        void ConfigureAutoStop(TimeSpan duration);
    }
}
