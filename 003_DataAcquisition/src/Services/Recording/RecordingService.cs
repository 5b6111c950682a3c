/*
 * Feeds snapshots from the signal broadcaster into two independent TDMS writers, one for
 * continuous recording and one for periodic recording, each with its own file, sample counter,
 * start time and per-channel record of the last sample sent. The start and stop methods for both
 * modes take one shared semaphore. A start fills the channel list from the cache, validates the
 * config, opens the writer on the thread pool and only then raises its flag. The snapshot handler
 * runs without the lock: it reads the volatile flags and enqueues only the samples newer than the
 * last ones sent. Only the periodic mode has the one-second UI timer and the optional auto-stop
 * task, and the auto-stop task ends the recording through the normal stop method.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Broadcasting;
using DataAcquisition.Services.Caching;

namespace DataAcquisition.Services.Recording
{
    /// <summary>
    /// Implémentation du service unifié d'enregistrement.
    /// Coordonne deux instances TdmsWriterService indépendantes (continu + périodique).
    /// </summary>
    public sealed class RecordingService : IRecordingService, IDisposable
    {
        // =====================================================================
        // DÉPENDANCES
        // =====================================================================
        
        private readonly SignalBroadcaster _broadcaster;
        /// <summary>
        /// Used only to fill in missing channel names and counts before a recording starts.
        /// </summary>
        private readonly IUnifiedCacheService _cache;

        // =====================================================================
        // ÉTAT — Continu
        // =====================================================================
        
        private TdmsWriterService _continuousWriter;
        /// <summary>
        /// Kept so that the stop method can report the file name and path; it is cleared when the
        /// recording stops.
        /// </summary>
        private RecordingConfig _continuousConfig;
        /// <summary>
        /// Read by the snapshot handler outside the lock, so it is volatile. It becomes true only
        /// after the writer has opened, and it is cleared before the writer closes.
        /// </summary>
        private volatile bool _isContinuousRecording = false;
        /// <summary>
        /// Held in UTC and used for durations. Converted to local time, it is also the first cutoff
        /// for samples on a channel that has no entry in the last-sent map yet.
        /// </summary>
        private DateTime _continuousStartTime;
        /// <summary>
        /// This is an estimate: each batch adds the length of one channel only. It is increased
        /// with Interlocked.Add from the broadcaster's thread and reset to zero at start.
        /// </summary>
        private long _continuousSamples;
        /// <summary>Per channel, the time of the last sample handed to the continuous writer.</summary>
        private Dictionary<string, DateTime> _continuousLastSent = new();

        // =====================================================================
        // ÉTAT — Périodique
        // =====================================================================
        
        private TdmsWriterService _periodicWriter;
        /// <summary>
        /// Same role as the continuous config, for the periodic file.
        /// </summary>
        private RecordingConfig _periodicConfig;
        private volatile bool _isPeriodicRecording = false;
        private DateTime _periodicStartTime;
        /// <summary>
        /// Reported through SamplesRecorded and the timer ticks, and added to the same way as the
        /// continuous count.
        /// </summary>
        private long _periodicSamples;
        /// <summary>Per channel, the time of the last sample handed to the periodic writer.</summary>
        private Dictionary<string, DateTime> _periodicLastSent = new();
        /// <summary>
        /// Exists only while a periodic recording runs; it is started after the writer opens and
        /// disposed on stop.
        /// </summary>
        private Timer _uiTimer;
        /// <summary>
        /// Used both as the first delay and as the repeat interval, so the first tick comes one
        /// second after the start.
        /// </summary>
        private const int UI_TIMER_MS = 1000;
        
        // AutoStop
        private TimeSpan? _autoStopDuration;
        /// <summary>
        /// Cancels the pending auto-stop delay; it is replaced on each schedule and set to null
        /// when cancelled.
        /// </summary>
        private CancellationTokenSource _autoStopCts;

        /// <summary>
        /// One slot serialises every start and stop of both modes, so a start and a stop never run
        /// at the same time. The slot is not reentrant, so a method holding it must not call
        /// another locked method.
        /// </summary>
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1, 1);
        private volatile bool _isDisposed = false;

        // =====================================================================
        // PROPRIÉTÉS PUBLIQUES
        // =====================================================================
        
        /// <summary>
        /// État du périodique (pour compatibilité avec code existant).
        /// </summary>
        public bool IsRecording => _isPeriodicRecording;
        
        /// <summary>
        /// État du continu (pour MainViewModel).
        /// </summary>
        public bool IsContinuousRecording => _isContinuousRecording;
        
        /// <summary>
        /// Counts the periodic recording only; the continuous count is not exposed here.
        /// </summary>
        public long SamplesRecorded => _periodicSamples;
        /// <summary>
        /// Null before the first start and after each stop, because the config reference is cleared
        /// then.
        /// </summary>
        public string CurrentPeriodicFilePath => _periodicConfig?.FullFilePath;
        public string CurrentContinuousFilePath => _continuousConfig?.FullFilePath;
        
        /// <summary>
        /// Measured from the UTC start time, so local clock changes do not affect it.
        /// </summary>
        public TimeSpan ElapsedTime =>
            _isPeriodicRecording ? (DateTime.UtcNow - _periodicStartTime) : TimeSpan.Zero;

        // Temps restant avant auto-stop (null si AutoStop désactivé)
        public TimeSpan? RemainingTime
        {
            get
            {
                // Null when no periodic recording runs or when auto-stop is off. TimeSpan.Zero
                // means the duration has been reached but the stop has not finished yet.
                if (!_isPeriodicRecording || !_autoStopDuration.HasValue)
                    return null;
                
                var elapsed = ElapsedTime;
                // Example: a 10-minute auto-stop with 12 minutes elapsed gives −2 minutes, which
                // is clamped to zero.
                var remaining = _autoStopDuration.Value - elapsed;
                return remaining > TimeSpan.Zero ? remaining : TimeSpan.Zero;
            }
        }

        // =====================================================================
        // ÉVÉNEMENTS
        // =====================================================================
        
        public event EventHandler<RecordingEventArgs> RecordingStarted;
        public event EventHandler<RecordingEventArgs> RecordingStopped;
        /// <summary>
        /// Raised once a second from the timer's thread-pool thread, not from the caller's thread.
        /// </summary>
        public event EventHandler<RecordingTimerEventArgs> TimerTick;
        /// <summary>
        /// Fatal for a failed start, where the exception is swallowed; not fatal for a failed stop,
        /// where the exception is also rethrown.
        /// </summary>
        public event EventHandler<RecordingErrorEventArgs> RecordingError;

        // =====================================================================
        // CONSTRUCTEUR
        // =====================================================================
        
        public RecordingService(SignalBroadcaster broadcaster, IUnifiedCacheService unifiedCache)
        {
            // Both dependencies are required; a null one throws at once, before the service
            // subscribes.
            _broadcaster = broadcaster ?? throw new ArgumentNullException(nameof(broadcaster));
            _cache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));

            // S'abonner aux snapshots du broadcaster
            _broadcaster.SignalSnapshotReady += OnSignalSnapshotReceived;

            DebugHelper.Log(DebugLevel.Info, nameof(RecordingService),
                "✅ Créé");
        }

        // =====================================================================
        // GESTION DES SNAPSHOTS (cache chaud direct)
        // =====================================================================
        
        private void OnSignalSnapshotReceived(object sender, SignalSnapshotEventArgs e)
        {
            // Snapshots with no signals are ignored before either writer is touched.
            if (e?.Signals == null || e.Signals.Count == 0)
                return;

            // The same statistics object goes unchanged to both writers.
            var stats = e.Statistics;

            // ─── CONTINU ───────────────────────────────────────────────────
            if (_isContinuousRecording && _continuousWriter != null && _continuousWriter.IsOpen)
            {
                // Converting to local time makes the start cutoff comparable with the segment
                // timestamps, which are tested against it directly.
                var fresh = TakeNewSamples(e.Signals, _continuousLastSent, _continuousStartTime.ToLocalTime());
                if (fresh.Count > 0)
                {
                    // The whole snapshot's timestamp goes with the batch, even though each channel
                    // slice covers its own time range.
                    _continuousWriter.EnqueueBatch(fresh, e.Timestamp, stats);
                    // Added atomically because the handler runs on the broadcaster's thread while
                    // the timer and the properties read the counter.
                    Interlocked.Add(ref _continuousSamples, EstimateSamples(fresh));
                }
            }

            // ─── PÉRIODIQUE ────────────────────────────────────────────────
            if (_isPeriodicRecording && _periodicWriter != null && _periodicWriter.IsOpen)
            {
                // Each writer keeps its own last-sample times, so each file gets every sample once.
                var fresh = TakeNewSamples(e.Signals, _periodicLastSent, _periodicStartTime.ToLocalTime());
                // A snapshot that holds no new samples for this writer enqueues nothing and leaves
                // the count unchanged.
                if (fresh.Count > 0)
                {
                    _periodicWriter.EnqueueBatch(fresh, e.Timestamp, stats);
                    Interlocked.Add(ref _periodicSamples, EstimateSamples(fresh));
                }
            }
        }

        /// <summary>
        /// The snapshot holds each channel's whole display window, so only the samples newer than
        /// the last one already handed on (or than the recording's start) are kept, and that time
        /// moves on. The channels are written one after another, so a snapshot can catch some a
        /// block ahead: each is cut at the newest time that all have reached, and a channel ahead
        /// keeps its extra samples for the next snapshot.
        /// </summary>
        private static Dictionary<string, global::DataAcquisition.DataStructures.SignalSegment> TakeNewSamples(
            Dictionary<string, global::DataAcquisition.DataStructures.SignalSegment> signals,
            Dictionary<string, DateTime> lastSent, DateTime recordingStart)
        {
            // Only channels with at least one new sample get an entry, so the result can be a
            // subset of the snapshot's channels.
            var fresh = new Dictionary<string, global::DataAcquisition.DataStructures.SignalSegment>();
            // This becomes the earliest "last timestamp" among the non-empty channels. If every
            // segment is empty it stays at MaxValue and nothing is trimmed. Example: channel A
            // ends at 10.0 and B at 9.9, so reached is 9.9.
            var reached = DateTime.MaxValue;
            foreach (var segment in signals.Values)
                if (segment.Length > 0 && segment.Timestamps[segment.Length - 1] < reached)
                    reached = segment.Timestamps[segment.Length - 1];
            foreach (var (channel, segment) in signals)
            {
                // A channel seen for the first time is cut at the recording's start rather than at
                // a previous send.
                var after = lastSent.TryGetValue(channel, out var last) ? last : recordingStart;
                int end = segment.Length;
                // The loop walks back over trailing samples later than reached, which assumes the
                // timestamps rise within a segment. Channel A above loses its samples after 9.9,
                // and they come again in the next snapshot.
                while (end > 0 && segment.Timestamps[end - 1] > reached)
                    end--;
                int first = end;
                // The loop walks back to the first sample strictly newer than the cutoff. Example:
                // timestamps [1,2,3,4,5], after = 3, reached = 4.5. The end moves to 4, first
                // moves to 3, and the slice is [4].
                while (first > 0 && segment.Timestamps[first - 1] > after)
                    first--;
                // An equal index means there is nothing new; the last-sent time is then left as it
                // was.
                if (first == end)
                    continue;
                fresh[channel] = segment.Slice(first, end - first);
                // The next snapshot starts after the last sample kept, so overlapping display
                // windows are not written twice.
                lastSent[channel] = segment.Timestamps[end - 1];
            }
            return fresh;
        }

        /// <summary>
        /// Estime le nombre d'échantillons dans un snapshot en prenant la longueur
        /// du premier signal.
        /// </summary>
        private static long EstimateSamples(
            System.Collections.Generic.Dictionary<string, global::DataAcquisition.DataStructures.SignalSegment> signals)
        {
            // Returns on the first entry, so only one channel's length is counted. Example: three
            // slices of 100 samples add 100, not 300, and the slices may differ in length.
            foreach (var kvp in signals)
            {
                var seg = kvp.Value;
                return seg.Length;
            }
            // Reached only for an empty dictionary.
            return 0;
        }

        // =====================================================================
        // CONTRÔLE — PÉRIODIQUE
        // =====================================================================
        
        public Task StartPeriodicRecordingAsync(RecordingConfig config)
            => StartPeriodicRecordingAsync(config, CancellationToken.None);

        public async Task StartPeriodicRecordingAsync(RecordingConfig config, CancellationToken cancellationToken)
        {
            // Checked before waiting on the semaphore, which Dispose also disposes.
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(RecordingService));

            // A cancelled wait throws to the caller before the try, so the finally never releases
            // a slot this call did not take.
            await _lock.WaitAsync(cancellationToken);
            try
            {
                // A second start while a periodic recording is active is logged and ignored; its
                // config is not used.
                if (_isPeriodicRecording)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(RecordingService),
                        "Enregistrement périodique déjà actif");
                    return;
                }

                // Enrichir config avec les canaux actuels depuis le cache
                EnrichConfigChannels(config);

                // The ArgumentException raised below is caught by this method's own catch. The
                // caller therefore sees a fatal RecordingError event rather than a faulted task.
                var validationError = config?.Validate();
                if (!string.IsNullOrEmpty(validationError))
                    throw new ArgumentException($"Config invalide : {validationError}");

                _periodicConfig = config;
                _periodicWriter = new TdmsWriterService(config);
                _periodicSamples = 0;
                // A fresh map makes the first snapshot cut every channel at this recording's start
                // time.
                _periodicLastSent = new();
                _periodicStartTime = DateTime.UtcNow;
                // Null when auto-stop is off; RemainingTime and the timer ticks use this to report
                // no countdown.
                _autoStopDuration = config.AutoStop ? config.AutoStopDuration : null;

                // Ouverture du fichier TDMS
                await Task.Run(() => _periodicWriter.Open(), cancellationToken);

                // The flag is set only after Open has returned, so the snapshot handler never
                // enqueues to a writer that has not opened.
                _isPeriodicRecording = true;
                StartUiTimer();

                // Schedule auto-stop si configuré
                if (config.AutoStop && config.AutoStopDuration.HasValue)
                {
                    // Scheduled only after the flag is set, because the auto-stop task checks the
                    // flag before it stops.
                    ScheduleAutoStop(config.AutoStopDuration.Value);
                }

                // A handler error is caught inside RaiseStarted, so it cannot reach the catch
                // below and dispose a writer that opened.
                RaiseStarted(RecordingType.Periodic, config);
                DebugHelper.Log(DebugLevel.Info, nameof(RecordingService),
                    $"✅ Périodique démarré : {Path.GetFileName(config.FullFilePath)} | AutoStop : {(config.AutoStop ? config.AutoStopDuration.ToString() : "non")}");
            }
            catch (Exception ex)
            {
                // Undoes a partly finished start: the flag is cleared and the writer is disposed
                // and dropped. The exception is not rethrown.
                _isPeriodicRecording = false;
                _periodicWriter?.Dispose();
                _periodicWriter = null;
                DebugHelper.LogException(nameof(RecordingService), ex, "Erreur démarrage périodique");
                RaiseError(RecordingType.Periodic, ex, isFatal: true);
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task StopPeriodicRecordingAsync()
            => StopPeriodicRecordingAsync(CancellationToken.None);

        public async Task StopPeriodicRecordingAsync(CancellationToken cancellationToken)
        {
            // This is a quick check without the lock. It is repeated under the lock because
            // another stop, such as the auto-stop task, may finish while this one waits.
            if (!_isPeriodicRecording)
                return;

            await _lock.WaitAsync(cancellationToken);
            try
            {
                if (!_isPeriodicRecording)
                    return;

                // Cleared first, so the snapshot handler and the timer stop sending before the
                // writer is closed.
                _isPeriodicRecording = false;
                // When the auto-stop task itself calls this, its delay has already ended, so
                // cancelling its source has no effect on it.
                CancelAutoStop();
                StopUiTimer();

                // The duration and sample count are captured before the close, so the time spent
                // flushing is not counted.
                var duration = DateTime.UtcNow - _periodicStartTime;
                long samples = _periodicSamples;

                // Fermeture propre du TDMS
                if (_periodicWriter != null)
                {
                    // The writer is closed asynchronously before it is disposed; a failure here
                    // skips the Stopped event and goes to the catch.
                    await _periodicWriter.CloseAsync();
                    _periodicWriter.Dispose();
                    _periodicWriter = null;
                }

                var config = _periodicConfig;
                _periodicConfig = null;

                // Uses the config captured above, because the field has already been cleared.
                RaiseStopped(RecordingType.Periodic, config, duration, samples);
                DebugHelper.Log(DebugLevel.Info, nameof(RecordingService),
                    $"✅ Périodique arrêté — durée : {duration:hh\\:mm\\:ss}" +
                    $" | {samples:N0} samples");
            }
            catch (Exception ex)
            {
                // The error is reported as non-fatal and then rethrown; the finally still releases
                // the lock.
                RaiseError(RecordingType.Periodic, ex, isFatal: false);
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        // =====================================================================
        // CONTRÔLE — CONTINU
        // =====================================================================
        
        public Task StartContinuousRecordingAsync(RecordingConfig config)
            => StartContinuousRecordingAsync(config, CancellationToken.None);

        /// <summary>
        /// Follows the same sequence as the periodic start, but with no UI timer and no auto-stop.
        /// </summary>
        public async Task StartContinuousRecordingAsync(RecordingConfig config, CancellationToken cancellationToken)
        {
            if (_isDisposed)
                throw new ObjectDisposedException(nameof(RecordingService));

            await _lock.WaitAsync(cancellationToken);
            try
            {
                if (_isContinuousRecording)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(RecordingService),
                        "Enregistrement continu déjà actif");
                    return;
                }

                // Enrichir config avec les canaux actuels depuis le cache
                EnrichConfigChannels(config);

                var validationError = config?.Validate();
                if (!string.IsNullOrEmpty(validationError))
                    throw new ArgumentException($"Config invalide : {validationError}");

                _continuousConfig = config;
                _continuousWriter = new TdmsWriterService(config);
                _continuousSamples = 0;
                // A fresh map keeps the continuous cutoffs independent of any periodic recording
                // already running.
                _continuousLastSent = new();
                _continuousStartTime = DateTime.UtcNow;

                await Task.Run(() => _continuousWriter.Open(), cancellationToken);

                // Set after Open, for the same reason as the periodic flag.
                _isContinuousRecording = true;

                RaiseStarted(RecordingType.Continuous, config);
                DebugHelper.Log(DebugLevel.Info, nameof(RecordingService),
                    $"✅ Continu démarré : {Path.GetFileName(config.FullFilePath)}" +
                    $" | Décimation ×{config.DecimationFactor}");
            }
            catch (Exception ex)
            {
                // Undoes a partly finished start. As with the periodic start, the caller is told
                // through a fatal RecordingError event, not through an exception.
                _isContinuousRecording = false;
                _continuousWriter?.Dispose();
                _continuousWriter = null;
                DebugHelper.LogException(nameof(RecordingService), ex, "Erreur démarrage continu");
                RaiseError(RecordingType.Continuous, ex, isFatal: true);
            }
            finally
            {
                _lock.Release();
            }
        }

        public Task StopContinuousRecordingAsync()
            => StopContinuousRecordingAsync(CancellationToken.None);

        public async Task StopContinuousRecordingAsync(CancellationToken cancellationToken)
        {
            // This is a quick check without the lock; it is repeated under the lock below.
            if (!_isContinuousRecording)
                return;

            await _lock.WaitAsync(cancellationToken);
            try
            {
                if (!_isContinuousRecording)
                    return;

                // Cleared before the close, so the snapshot handler stops enqueuing to this
                // writer.
                _isContinuousRecording = false;

                var duration = DateTime.UtcNow - _continuousStartTime;
                long samples = _continuousSamples;

                if (_continuousWriter != null)
                {
                    // The writer is closed before it is disposed, as in the periodic stop.
                    await _continuousWriter.CloseAsync();
                    _continuousWriter.Dispose();
                    _continuousWriter = null;
                }

                var config = _continuousConfig;
                _continuousConfig = null;

                RaiseStopped(RecordingType.Continuous, config, duration, samples);
                DebugHelper.Log(DebugLevel.Info, nameof(RecordingService),
                    $"✅ Continu arrêté — durée : {duration:hh\\:mm\\:ss}" +
                    $" | {samples:N0} samples");
            }
            catch (Exception ex)
            {
                // The error is reported as non-fatal and then rethrown to the caller.
                RaiseError(RecordingType.Continuous, ex, isFatal: false);
                throw;
            }
            finally
            {
                _lock.Release();
            }
        }

        // =====================================================================
        // CONTRÔLE — TOUS (méthode de commodité pour MainViewModel)
        // =====================================================================
        
        public Task StopAllRecordingsAsync()
            => StopAllRecordingsAsync(CancellationToken.None);

        /// <summary>
        /// The periodic recording is stopped first and then the continuous one, each in its own
        /// locked call. An exception from the first stop leaves this method before the second stop
        /// runs.
        /// </summary>
        public async Task StopAllRecordingsAsync(CancellationToken cancellationToken)
        {
            if (_isPeriodicRecording)
                await StopPeriodicRecordingAsync(cancellationToken);
            
            if (_isContinuousRecording)
                await StopContinuousRecordingAsync(cancellationToken);
        }

        // =====================================================================
        // TIMER UI (périodique seulement)
        // =====================================================================
        
        private void StartUiTimer()
        {
            // Disposing any earlier timer first means a restart never leaves two timers running.
            StopUiTimer();
            // A System.Threading.Timer calls back on thread-pool threads, so tick handlers do not
            // run on a UI thread.
            _uiTimer = new Timer(OnUiTimerTick, null, UI_TIMER_MS, UI_TIMER_MS);
        }

        private void StopUiTimer()
        {
            _uiTimer?.Dispose();
            _uiTimer = null;
        }

        private void OnUiTimerTick(object state)
        {
            // A tick can arrive just after a stop has cleared the flag; it is dropped here.
            if (!_isPeriodicRecording) return;

            try
            {
                var elapsed = DateTime.UtcNow - _periodicStartTime;
                
                TimeSpan? remaining = null;
                if (_autoStopDuration.HasValue)
                {
                    // Computed the same way as RemainingTime: a negative value is clamped to zero.
                    var calcRemaining = _autoStopDuration.Value - elapsed;
                    remaining = calcRemaining > TimeSpan.Zero ? calcRemaining : TimeSpan.Zero;
                }

                TimerTick?.Invoke(this, new RecordingTimerEventArgs
                {
                    Elapsed           = elapsed,
                    Remaining         = remaining,
                    AutoStopEnabled   = _autoStopDuration.HasValue,
                    SamplesRecorded   = _periodicSamples
                });
            }
            catch (Exception ex)
            {
                // Errors from handlers are logged so the timer keeps ticking.
                DebugHelper.LogException(nameof(RecordingService), ex, "Erreur timer tick");
            }
        }

        // =====================================================================
        // AUTO-STOP
        // =====================================================================
        
        private void ScheduleAutoStop(TimeSpan duration)
        {
            // Any earlier countdown is cancelled, so only one auto-stop is ever pending.
            CancelAutoStop();
            _autoStopCts = new CancellationTokenSource();
            // The token is captured locally, because the field may be replaced or set to null
            // while the task waits.
            var token = _autoStopCts.Token;
            
            Task.Run(async () =>
            {
                try
                {
                    // A cancelled token makes the delay throw OperationCanceledException, which is
                    // caught below as the normal path.
                    await Task.Delay(duration, token);
                    
                    // This guards against a stop that cleared the flag without cancelling in time.
                    if (!token.IsCancellationRequested && _isPeriodicRecording)
                    {
                        DebugHelper.Log(DebugLevel.Info, nameof(RecordingService),
                            $"⏰ Auto-stop après {duration:hh\\:mm\\:ss}");
                        
                        // Goes through the public stop, which takes the lock. It must not run
                        // while this code holds the lock, and here it never does.
                        await StopPeriodicRecordingAsync(CancellationToken.None);
                    }
                }
                catch (OperationCanceledException) { /* Annulé normalement */ }
                catch (Exception ex)
                {
                    DebugHelper.LogException(nameof(RecordingService), ex, "Erreur auto-stop");
                }
            }, token);
        }

        private void CancelAutoStop()
        {
            try
            {
                // Cancellation and disposal errors are ignored, so a stop is never blocked by the
                // auto-stop source.
                _autoStopCts?.Cancel();
                _autoStopCts?.Dispose();
                _autoStopCts = null;
            }
            catch
            {
                // Ignore
            }
        }

        // =====================================================================
        // ÉVÉNEMENTS
        // =====================================================================
        
        private void RaiseStarted(RecordingType type, RecordingConfig config)
        {
            try
            {
                // The start time is local DateTime.Now, while the service measures its own
                // durations from a UTC start.
                RecordingStarted?.Invoke(this, new RecordingEventArgs
                {
                    Type       = type,
                    FileName   = config.FileName,
                    FilePath   = config.FullFilePath,
                    StartTime  = DateTime.Now
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(RecordingService), ex, "Erreur event RecordingStarted");
            }
        }

        private void RaiseStopped(RecordingType type, RecordingConfig config,
            TimeSpan duration, long samples)
        {
            try
            {
                // The config may be null here, in which case the file name and path are reported
                // as null.
                RecordingStopped?.Invoke(this, new RecordingEventArgs
                {
                    Type             = type,
                    FileName         = config?.FileName,
                    FilePath         = config?.FullFilePath,
                    StartTime        = DateTime.Now - duration,
                    StopTime         = DateTime.Now,
                    Duration         = duration,
                    SamplesRecorded  = samples
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(RecordingService), ex, "Erreur event RecordingStopped");
            }
        }

        private void RaiseError(RecordingType type, Exception ex, bool isFatal)
        {
            try
            {
                // Any handler exception is swallowed, because this method is called from catch
                // blocks that must not throw again.
                RecordingError?.Invoke(this, new RecordingErrorEventArgs
                {
                    Type      = type,
                    Message   = ex.Message,
                    Exception = ex,
                    IsFatal   = isFatal
                });
            }
            catch
            {
                // Jamais throw depuis un handler d'erreur
            }
        }

        // =====================================================================
        // ENRICHISSEMENT CONFIG
        // =====================================================================
        
        /// <summary>
        /// Enrichit la config avec les vrais canaux depuis le cache
        /// si le config initial a NumberOfChannels = 0 (cas courant depuis MainViewModel).
        /// </summary>
        private void EnrichConfigChannels(RecordingConfig config)
        {
            // A null config returns here unchanged; what happens to it is decided later in the
            // start method.
            if (config == null)
                return;

            try
            {
                // Si la config n'a pas de canaux, prendre ceux du cache
                if (config.NumberOfChannels <= 0 || config.ChannelNames == null)
                {
                    // Filling in happens when the count is not positive or the names are missing.
                    // Example: count 0, names null and four cached channels give count 4 and the
                    // four names copied.
                    var cachedChannels = _cache.GetCurrentTaskChannels();
                    
                    // An empty or null cache leaves the config as it was.
                    if (cachedChannels != null && cachedChannels.Count > 0)
                    {
                        // The count is replaced with the cache's count even when names are already
                        // set, so the two can disagree.
                        config.NumberOfChannels = cachedChannels.Count;
                        
                        // Aussi enrichir ChannelNames si absent
                        if (config.ChannelNames == null || config.ChannelNames.Length == 0)
                        {
                            // The names are copied into a new array, so the config does not share
                            // the cache's list.
                            string[] names = new string[cachedChannels.Count];
                            for (int i = 0; i < cachedChannels.Count; i++)
                            {
                                names[i] = cachedChannels[i];
                            }
                            config.ChannelNames = names;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are only logged, and the start goes on with the config in whatever state
                // it reached.
                DebugHelper.LogException(nameof(RecordingService), ex,
                    "Erreur enrichissement config depuis cache");
            }
        }

        // =====================================================================
        // DISPOSE
        // =====================================================================
        
        public void Dispose()
        {
            if (_isDisposed) return;
            // The flag is set first, so a second Dispose returns at once, and later starts throw
            // ObjectDisposedException.
            _isDisposed = true;

            // Se désabonner du broadcaster
            _broadcaster.SignalSnapshotReady -= OnSignalSnapshotReceived;

            // The timer and the auto-stop are stopped before the writers are released.
            StopUiTimer();
            CancelAutoStop();
            // The writers are disposed directly, without CloseAsync, and no Stopped event is
            // raised for a recording still running.
            _continuousWriter?.Dispose();
            _periodicWriter?.Dispose();
            _lock?.Dispose();

            DebugHelper.Log(DebugLevel.Info, nameof(RecordingService), "✅ Disposé");
        }
    }
}
