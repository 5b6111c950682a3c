/*
 * Configure must run before StartAcquisitionAsync, which takes its own reference to the stored
 * config; start and stop are serialised by one semaphore and each returns at once when already in
 * the state it would reach. The background loop writes into the buffer and subscription
 * dictionaries while callers on other threads read or change them, which is why both are
 * concurrent. Buffers outlive a stop and are reused at the next start when their capacity and rate
 * still match, and Dispose stops acquisition before releasing them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.Processing;
using NationalInstruments.DAQmx;
using DaqTask = NationalInstruments.DAQmx.Task;
using Task = System.Threading.Tasks.Task;

namespace DataAcquisition.Services
{
    /// <summary>
    /// Acquisition from the configured NI-DAQmx task: the loop reads every channel continuously at
    /// the task's sample rate, writes each block into the channel's SignalBuffer, hands it to the
    /// subscribers (through their processing pipeline) and raises OnNewDataAvailable. The
    /// processing pipeline that feeds the charts is started and stopped with it
    /// (DataAcquisitionService.Pipeline.cs).
    /// </summary>
    public partial class DataAcquisitionService : IDataAcquisitionService
    {
        /// <summary>The processing pipeline shows up to 10 s, so each buffer holds at least that much.</summary>
        private const int BufferSeconds = 10;

        private readonly IStatisticsService _statisticsService;
        private readonly SignalProcessorFactory _processorFactory;
        /// <summary>
        /// Keyed by channel name; the same instance goes to the pipeline and to GetSignalBuffers
        /// callers, so they see entries that a start replaces or removes.
        /// </summary>
        private readonly ConcurrentDictionary<string, SignalBuffer> _signalBuffers = new ConcurrentDictionary<string, SignalBuffer>();
        /// <summary>
        /// Keyed by subscription id; subscribing again with an id replaces the earlier entry.
        /// </summary>
        private readonly ConcurrentDictionary<string, (SignalProcessingConfig Config, Action<SignalData> Callback)> _subscriptions =
            new ConcurrentDictionary<string, (SignalProcessingConfig, Action<SignalData>)>();
        /// <summary>
        /// One slot, so only one start or stop runs at a time; waiting is asynchronous and can be
        /// cancelled.
        /// </summary>
        private readonly SemaphoreSlim _startStopLock = new SemaphoreSlim(1, 1);

        private TaskAndSampleRateConfig _config;
        private List<string> _channels = new List<string>();
        private DaqTask _daqTask;
        private CancellationTokenSource _loopCts;
        private Task _loopTask;
        /// <summary>
        /// Blocks read since the last start, raised with Interlocked in the loop and logged by
        /// stop.
        /// </summary>
        private int _frameNumber;

        public DataAcquisitionService(IStatisticsService statisticsService, SignalProcessorFactory processorFactory)
        {
            _statisticsService = statisticsService;
            _processorFactory = processorFactory;
        }

        public bool IsRunning { get; private set; }
        public bool IsAcquiring => IsRunning;
        public string SelectedTaskName => _config?.SelectedTask;

        public event EventHandler<DataEventArgs> OnNewDataAvailable;

        /// <summary>Takes the task, sample rate and block size to acquire with; applies at the next start.</summary>
        public void Configure(AppSettings settings)
        {
            var config = settings?.TaskAndSampleRate;
            // Both checks throw before _config is touched, so a rejected call keeps the previous
            // configuration.
            if (config == null || string.IsNullOrWhiteSpace(config.SelectedTask))
                throw new ArgumentException("Aucune tâche DAQmx configurée");
            if (config.SampleRate <= 0 || config.SamplesPerChannel <= 0)
                throw new ArgumentException($"Taux d'échantillonnage ({config.SampleRate}) ou échantillons par canal ({config.SamplesPerChannel}) invalides");
            // Cloned so later edits to the settings object reach neither the running acquisition
            // nor the next start.
            _config = config.Clone();
        }

        public Task StartAcquisitionAsync() => StartAcquisitionAsync(CancellationToken.None);

        /// <summary>Loads and starts the configured task, then runs the acquisition loop in the background.</summary>
        public async Task StartAcquisitionAsync(CancellationToken cancellationToken)
        {
            // Checked before the lock is taken, so it throws at once rather than waiting.
            if (_config == null) throw new InvalidOperationException("Configure doit être appelé avant le démarrage");
            await _startStopLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (IsRunning) return;
                // The loop gets this local reference, so a Configure call during acquisition does
                // not change the running loop.
                var config = _config;
                List<string> channels;
                var daqTask = DaqSystem.Local.LoadTask(config.SelectedTask);
                try
                {
                    daqTask.Timing.ConfigureSampleClock("", config.SampleRate, SampleClockActiveEdge.Rising,
                        SampleQuantityMode.ContinuousSamples, config.SamplesPerChannel);
                    channels = ChannelNames(daqTask);
                    // Room for two blocks of every channel: 1000 samples per channel and 4
                    // channels give 8000; Math.Max keeps it nonzero for a task with no named
                    // channel.
                    daqTask.Stream.Buffer.InputBufferSize = config.SamplesPerChannel * Math.Max(1, channels.Count) * 2;

                    // Buffers of channels the task no longer has are removed and disposed; ToList
                    // takes a snapshot of the keys before removal.
                    foreach (var stale in _signalBuffers.Keys.Except(channels).ToList())
                        if (_signalBuffers.TryRemove(stale, out var removed)) removed.Dispose();
                    // At least BufferSeconds of samples: at 2000 Hz with BufferSize 5000, capacity
                    // is max(5000, 20000) = 20000.
                    int capacity = Math.Max(config.BufferSize, config.SampleRate * BufferSeconds);
                    foreach (var channel in channels)
                    {
                        var buffer = _signalBuffers.GetOrAdd(channel, _ => new SignalBuffer(capacity, config.SampleRate));
                        // A buffer whose capacity or rate changed is replaced, otherwise cleared,
                        // so a new run never shows the previous run's samples.
                        if (buffer.Capacity != capacity || buffer.SampleRate != config.SampleRate)
                            _signalBuffers[channel] = new SignalBuffer(capacity, config.SampleRate);
                        else
                            buffer.Clear();
                    }

                    daqTask.Start();
                }
                catch
                {
                    // On any failure the loaded task is released and the exception rethrown; none
                    // of the fields below is assigned and IsRunning stays false, though buffers
                    // may already have been changed.
                    daqTask.Dispose();
                    throw;
                }

                // Fields are set only after the task has started successfully.
                _daqTask = daqTask;
                _channels = channels;
                _frameNumber = 0;
                _loopCts = new CancellationTokenSource();
                var reader = new AnalogMultiChannelReader(daqTask.Stream);
                // The loop receives channels and config as arguments rather than reading the
                // fields on each pass.
                _loopTask = Task.Run(() => AcquisitionLoopAsync(reader, channels, config, _loopCts.Token));
                IsRunning = true;
                // Starts the processing pipeline, still inside the lock.
                OnAcquisitionStarted();
                DebugHelper.Log(DebugLevel.Info, "DataAcquisitionService",
                    $"▶️ Acquisition '{config.SelectedTask}' : {_signalBuffers.Count} canaux @ {config.SampleRate} Hz");
            }
            finally
            {
                _startStopLock.Release();
            }
        }

        public Task StopAcquisitionAsync() => StopAcquisitionAsync(CancellationToken.None);

        /// <summary>Ends the loop and releases the task; the buffers keep the last samples.</summary>
        public async Task StopAcquisitionAsync(CancellationToken cancellationToken)
        {
            await _startStopLock.WaitAsync(cancellationToken).ConfigureAwait(false);
            try
            {
                if (!IsRunning) return;
                // IsRunning is cleared first, then the loop is cancelled and awaited, so no read
                // is in progress when the task is stopped and disposed.
                IsRunning = false;
                _loopCts.Cancel();
                // The loop ends by checking its token; the catch covers an
                // OperationCanceledException should the task end that way.
                try { await _loopTask.ConfigureAwait(false); }
                catch (OperationCanceledException) { }
                _daqTask.Stop();
                _daqTask.Dispose();
                _daqTask = null;
                _loopCts.Dispose();
                // Stops the processing pipeline once the task has been released.
                OnAcquisitionStopped();
                DebugHelper.Log(DebugLevel.Info, "DataAcquisitionService", $"⏹️ Acquisition arrêtée après {_frameNumber} blocs");
            }
            finally
            {
                _startStopLock.Release();
            }
        }

        /// <summary>Reads one block per channel at a time until stopped; a driver error ends the acquisition.</summary>
        private async Task AcquisitionLoopAsync(AnalogMultiChannelReader reader, List<string> channels, TaskAndSampleRateConfig config, CancellationToken token)
        {
            // The token is checked once per block, so a cancel takes effect only after the read in
            // progress returns.
            while (!token.IsCancellationRequested)
            {
                NationalInstruments.AnalogWaveform<double>[] waveforms;
                try
                {
                    waveforms = reader.ReadWaveform(config.SamplesPerChannel);
                }
                catch (DaqException ex)
                {
                    // A driver error clears IsRunning and returns without stopping or disposing
                    // the task or the pipeline.
                    DebugHelper.LogException("DataAcquisitionService", ex, $"Lecture DAQmx [{ex.Error}]");
                    IsRunning = false;
                    return;
                }

                // When a waveform carries no precise timing, the previous channel's start is used,
                // beginning with the clock time; the event below therefore carries the last
                // channel's start.
                DateTime blockStart = DateTime.Now;
                // Bounded by both counts, so surplus waveforms or channel names are ignored.
                for (int ch = 0; ch < waveforms.Length && ch < channels.Count; ch++)
                {
                    var wave = waveforms[ch];
                    var samples = new double[wave.SampleCount];
                    // Copies the values into a plain array that both the buffer and the
                    // subscribers receive.
                    for (int i = 0; i < samples.Length; i++) samples[i] = wave.Samples[i].Value;
                    DateTime start = wave.PrecisionTiming?.TimeStamp.ToDateTime() ?? blockStart;
                    blockStart = start;

                    // A channel without a buffer is still dispatched to its subscribers.
                    if (_signalBuffers.TryGetValue(channels[ch], out var buffer))
                        buffer.WriteBatch(samples, start);
                    Dispatch(channels[ch], samples, start, config.SampleRate);
                }

                // One event per block, after every channel; SampleCount is the requested block
                // size rather than each waveform's own count.
                OnNewDataAvailable?.Invoke(this, new DataEventArgs
                {
                    FrameNumber = Interlocked.Increment(ref _frameNumber),
                    Timestamp = blockStart,
                    SampleCount = config.SamplesPerChannel,
                    ChannelCount = waveforms.Length,
                });
                // Returns control to the scheduler between blocks, so the rest of the loop runs as
                // a queued continuation.
                await Task.Yield();
            }
        }

        /// <summary>Hands a channel's block to its subscribers, through each one's processing pipeline.</summary>
        private void Dispatch(string channel, double[] samples, DateTime start, double sampleRate)
        {
            // Built only once a subscriber for this channel is found, then shared by all of them
            // for this block.
            DateTime[] timestamps = null;
            foreach (var (id, subscription) in _subscriptions)
            {
                if (!string.Equals(subscription.Config?.ChannelName, channel, StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    // Sample i is at start plus i/sampleRate seconds, rounded to ticks: at 1000 Hz
                    // sample 3 falls 30,000 ticks (3 ms) after start.
                    timestamps ??= Enumerable.Range(0, samples.Length)
                        .Select(i => start.AddTicks((long)Math.Round(i / sampleRate * TimeSpan.TicksPerSecond))).ToArray();
                    var data = new SignalData(channel, samples, timestamps, sampleRate);
                    // CreatePipeline is called again for every block and every subscriber.
                    subscription.Callback(_processorFactory.CreatePipeline(subscription.Config).Process(data));
                }
                catch (Exception ex)
                {
                    // A failing subscriber is logged and the remaining ones still receive the
                    // block.
                    DebugHelper.LogException("DataAcquisitionService", ex, $"Abonné '{id}'");
                }
            }
        }

        /// <summary>
        /// Returns the live dictionary itself, not a copy.
        /// </summary>
        public ConcurrentDictionary<string, SignalBuffer> GetSignalBuffers() => _signalBuffers;

        /// <summary>The channels acquired last, in task order, else those of the configured task.</summary>
        public List<string> GetChannels()
            => _channels.Count > 0 ? _channels.ToList()
             : SelectedTaskName != null ? GetChannelsForTaskSilent(SelectedTaskName)
             : new List<string>();

        public List<string> GetChannelsForTask(string taskName)
        {
            // The task is loaded only to read its channel names and is disposed on return.
            using var daqTask = DaqSystem.Local.LoadTask(taskName);
            return ChannelNames(daqTask);
        }

        public List<string> GetChannelsForTaskSilent(string taskName)
        {
            try
            {
                return GetChannelsForTask(taskName);
            }
            catch (DaqException)
            {
                // Only driver errors become an empty list; any other exception propagates.
                return new List<string>();
            }
        }

        public List<string> GetAllDevicesName() => DaqSystem.Local.Devices.ToList();

        public List<string> GetAllTasksName() => DaqSystem.Local.Tasks.ToList();

        /// <summary>The analog inputs' names: the virtual name, else the physical one.</summary>
        private static List<string> ChannelNames(DaqTask daqTask)
            => daqTask.AIChannels.Select(c => string.IsNullOrWhiteSpace(c.VirtualName) ? c.PhysicalName : c.VirtualName)
                .Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

        public void Subscribe(string subscriptionId, SignalProcessingConfig config, Action<SignalData> callback)
            => _subscriptions[subscriptionId] = (config, callback);

        public void Unsubscribe(string subscriptionId) => _subscriptions.TryRemove(subscriptionId, out _);

        /// <summary>Removes the chart's subscriptions (its config's ChartId, or ids "chartId-...").</summary>
        public void UnsubscribeAllForChart(string chartId)
        {
            // Removing while enumerating a ConcurrentDictionary is allowed; the prefix match means
            // chart "A" removes "A-1" but not "AB-1".
            foreach (var (id, subscription) in _subscriptions)
                if (subscription.Config?.ChartId == chartId || id.StartsWith(chartId + "-", StringComparison.Ordinal))
                    _subscriptions.TryRemove(id, out _);
        }

        public Task<Dictionary<string, ChannelStatistics>> GetAllChannelStatisticsAsync()
            => _statisticsService.CalculateAllStatisticsAsync(_signalBuffers);

        public bool IsChannelFiltered(string channelName) => FilteredSubscription(channelName) != null;

        public string GetChannelFilterDescription(string channelName)
            => FilteredSubscription(channelName) is SignalProcessingConfig c
                ? $"{c.FilterType} {c.FilterName} {c.LowerFrequency}-{c.UpperFrequency} Hz"
                : "";

        /// <summary>
        /// Channel names match ignoring case; with several filtered subscriptions on one channel,
        /// which one is returned follows the dictionary's enumeration order, which is not defined.
        /// </summary>
        private SignalProcessingConfig FilteredSubscription(string channelName)
            => _subscriptions.Values.Select(s => s.Config)
                .FirstOrDefault(c => c != null && c.ApplyFilter && string.Equals(c.ChannelName, channelName, StringComparison.OrdinalIgnoreCase));

        partial void OnAcquisitionStarted();
        partial void OnAcquisitionStopped();

        public void Dispose()
        {
            // Blocks until any running acquisition has stopped; when none is running, stop returns
            // at once.
            StopAcquisitionAsync().GetAwaiter().GetResult();
            foreach (var buffer in _signalBuffers.Values) buffer.Dispose();
            _startStopLock.Dispose();
        }
    }
}
