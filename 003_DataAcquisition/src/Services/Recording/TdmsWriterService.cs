/*
 * Streams acquisition batches into a TDMS file on a dedicated background thread. Open creates the
 * file and its fixed groups (raw signals, per-channel statistics, harmonics) and starts the
 * thread. EnqueueBatch hands batches to a bounded queue without blocking, and drops them when the
 * queue is full. The thread drains the queue and appends each batch: raw signals decimated first,
 * then statistics, harmonics and a virtual-channel group created on first need, each group with
 * its own Timestamp column getting one row per batch written to it. CloseAsync stops intake, lets
 * the thread drain the queue, then saves and closes, while Dispose cancels instead of draining; a
 * closed or disposed instance cannot be reopened.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using NationalInstruments;
using NationalInstruments.Tdms;

using DataAcquisition.Services.Processing;
using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Recording
{
    /// <summary>
    /// Service d'écriture des fichiers TDMS en mode Streaming.
    /// 
    /// - Canal Timestamp dans "Statistics" et "Harmonics"
    /// - Groupe "Virtual Channels" (Speed_r, SMax_rotor, Frequency_r, FP_AB, etc.)
    /// - Décimation dans BuildWaveforms()
    /// - CloseAsync() : utilise Join()
    /// </summary>
    public sealed class TdmsWriterService : IDisposable
    {
        // ==================== CONSTANTES ====================

        private const int QUEUE_CAPACITY = 128;
        /// <summary>
        /// How long CloseAsync waits for a normal drain before it cancels the writer thread; 5000
        /// ms.
        /// </summary>
        private const int CLOSE_TIMEOUT_MS = 5000;
        /// <summary>
        /// The writer thread calls Save once every 50 written batches, for example after batches
        /// 50, 100 and 150, so the header is refreshed during long recordings and not only on
        /// close.
        /// </summary>
        private const int FLUSH_EVERY_N = 50;

        // ==================== INTERNES ====================

        private TdmsFile _file;
        /// <summary>
        /// Receives the decimated waveforms; built in Open by SetupRawGroup.
        /// </summary>
        private TdmsChannelGroup _rawGroup;
        /// <summary>
        /// One column per configured channel, NumberOfChannels long; index i pairs with
        /// ChannelNames[i] in BuildWaveforms, or gets an empty waveform when the name list is
        /// shorter.
        /// </summary>
        private TdmsChannel[] _rawChannels;

        // Canal Timestamp pour le groupe Raw Signals
        private TdmsChannel _rawTsChannel;

        // Groupe par canal : colonnes = Mean, Min, Max, PeakToPeak, RMS
        private TdmsChannelGroup _statsGroup;
        /// <summary>
        /// Gets one row per batch that carries statistics, whether or not any key matched a
        /// configured channel.
        /// </summary>
        private TdmsChannel _statsTsChannel;
        /// <summary>
        /// Keyed by the unsanitized channel name as it appears in the batch statistics; each array
        /// holds five columns in the fixed order below, which WriteStatistics uses by index.
        /// </summary>
        private Dictionary<string, TdmsChannel[]> _statsChannels;
        // [0]=Mean  [1]=Min  [2]=Max  [3]=PeakToPeak  [4]=RMS

        // Groupe séparé pour harmoniques
        private TdmsChannelGroup _harmonicsGroup;
        /// <summary>
        /// Gets a row only when at least one channel in the batch has harmonics.
        /// </summary>
        private TdmsChannel _harmonicsTsChannel;
        /// <summary>
        /// Keyed by the unsanitized name; four columns per channel in the order below, used by
        /// index in WriteHarmonics.
        /// </summary>
        private Dictionary<string, TdmsChannel[]> _harmonicsChannels;
        // [0]=Amp1X  [1]=Phase1X  [2]=Amp2X  [3]=Phase2X

        // Groupe pour canaux virtuels (vitesse, fréquence, etc.)
        private TdmsChannelGroup _virtualGroup;
        /// <summary>
        /// Null until EnsureVirtualGroupReady succeeds.
        /// </summary>
        private TdmsChannel _virtualTsChannel;
        /// <summary>
        /// Filled once, from the virtual names in the first batch that has any; names that appear
        /// only in later batches get no column.
        /// </summary>
        private Dictionary<string, TdmsChannel> _virtualChannels;
        /// <summary>
        /// Stays false until the virtual group is built; a failed build leaves it false, so the
        /// next batch with virtual values tries again.
        /// </summary>
        private bool _virtualGroupReady;

        // Configuration
        private readonly RecordingConfig _config;
        /// <summary>
        /// Keep one raw sample out of this many; a value of 1 or less writes every sample.
        /// </summary>
        private readonly int _decimationFactor;

        // Streaming writer
        private readonly BlockingCollection<WriteBatch> _queue;
        /// <summary>
        /// Sole consumer of _queue; every TDMS append runs on this thread, so the write methods do
        /// not race each other.
        /// </summary>
        private Thread _writerThread;
        /// <summary>
        /// CloseAsync cancels it only after the drain timeout, while Dispose cancels it at once.
        /// </summary>
        private CancellationTokenSource _writerCts;
        /// <summary>
        /// Volatile because EnqueueBatch reads it on producer threads while Open, CloseAsync and
        /// Dispose write it.
        /// </summary>
        private volatile bool _isOpen;
        private volatile bool _isDisposed;

        // Compteurs
        private bool _firstBatch;
        private DateTime _initialTimestamp;
        /// <summary>
        /// Counts batches that reached WriteBatchToTdms with the file open, including those with
        /// nothing to write; drives the periodic Save.
        /// </summary>
        private long _batchesWritten;
        /// <summary>
        /// Sum, over batches, of the longest decimated waveform in each batch, not a total across
        /// channels.
        /// </summary>
        private long _samplesWritten;
        /// <summary>
        /// Batches refused because the queue was full; updated with Interlocked since several
        /// producers may call EnqueueBatch at once.
        /// </summary>
        private long _droppedBatches;

        // ==================== PROPRIÉTÉS ====================

        public bool IsOpen => _isOpen;
        /// <summary>
        /// Read from the config on every access; the file only exists once Open has run.
        /// </summary>
        public string FilePath => _config.FullFilePath;
        /// <summary>
        /// Counts decimated samples, as added in WriteRawSignals.
        /// </summary>
        public long TotalSamplesWritten => _samplesWritten;
        public long DroppedBatches => _droppedBatches;

        // ==================== CONSTRUCTEUR ====================

        public TdmsWriterService(RecordingConfig config)
        {
            // A null config throws at once; the decimation factor is fixed here for the life of
            // the service.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _decimationFactor = config.DecimationFactor;
            _firstBatch = true;

            // Bounded to 128 batches; once it is full, TryAdd in EnqueueBatch fails instead of
            // blocking.
            _queue = new BlockingCollection<WriteBatch>(QUEUE_CAPACITY);

            // The dictionaries exist from construction, so lookups in the write methods never meet
            // null even when groups are not built.
            _statsChannels = new Dictionary<string, TdmsChannel[]>();
            _harmonicsChannels = new Dictionary<string, TdmsChannel[]>();
            _virtualChannels = new Dictionary<string, TdmsChannel>();
        }

        // ==================== OUVERTURE ====================

        public void Open()
        {
            // Open is a no-op when already open, closed or disposed, so a closed or disposed
            // instance cannot be reopened.
            if (_isOpen || _isDisposed || _queue.IsAddingCompleted) return;

            // Any failure is logged and rethrown; _isOpen stays false, so EnqueueBatch keeps
            // refusing batches.
            try
            {
                // Creates the target folder when it is missing; a bare file name has no directory
                // part and skips this.
                string dir = Path.GetDirectoryName(_config.FullFilePath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);

                var options = new TdmsFileOptions
                {
                    Access = TdmsFileAccess.ReadWrite,
                    FileFormat = TdmsFileFormat.Version20,
                    BufferingDisabled = false
                };

                _file = new TdmsFile(_config.FullFilePath, options)
                {
                    Author = _config.Author,
                    Description = $"{_config.RecordingType} recording — {_config.ProjectName}",
                    Title = $"BrilaVel Energy — {_config.RecordingType}",
                    AutoSave = true
                };

                // The file must be open before groups and channels are added to it.
                _file.Open();

                // Fixed groups are built before the thread starts, so the first batch finds its
                // channels; Statistics and Harmonics are skipped when no channel names are
                // configured.
                SetupRawGroup();
                SetupStatisticsGroup();
                SetupHarmonicsGroup();

                _writerCts = new CancellationTokenSource();
                // A background thread, so it does not keep the process alive; it runs below normal
                // priority and is named after the recording type and start time.
                _writerThread = new Thread(WriterThreadProc)
                {
                    Name = $"TdmsWriter_{_config.RecordingType}_{DateTime.Now:HHmmss}",
                    IsBackground = true,
                    Priority = ThreadPriority.BelowNormal
                };
                _writerThread.Start();

                // Set only once the thread is running; until then EnqueueBatch returns without
                // queuing.
                _isOpen = true;

                DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                    $"✅ Ouvert: {System.IO.Path.GetFileName(_config.FullFilePath)}" +
                    $" | Décimation ×{_decimationFactor}" +
                    $" | {_config.EffectiveSaveRate} Hz");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TdmsWriterService),
                    ex, $"Erreur ouverture {_config.FullFilePath}");
                throw;
            }
        }

        // ==================== FERMETURE ASYNC ====================

        /// <summary>
        /// Utilise Join() + Save() explicite avant fermeture.
        /// </summary>
        public async Task CloseAsync()
        {
            // Only an open instance is closed; clearing the flag first makes EnqueueBatch stop
            // queuing before intake is completed.
            if (!_isOpen) return;
            _isOpen = false;

            try
            {
                // Completing the queue lets GetConsumingEnumerable end once the batches already
                // queued are written, so a normal close drains everything.
                _queue.CompleteAdding();

                if (_writerThread != null && _writerThread.IsAlive)
                {
                    // The blocking Join runs on a pool thread so the caller's thread is not held
                    // while waiting.
                    bool joined = await Task.Run(() =>
                        _writerThread.Join(CLOSE_TIMEOUT_MS));

                    if (!joined)
                    {
                        DebugHelper.Log(DebugLevel.Warning, nameof(TdmsWriterService),
                            $"Timeout fermeture thread ({CLOSE_TIMEOUT_MS} ms)");
                        // Cancelling after the timeout breaks the consuming loop. The join below
                        // waits for the batch in progress before the Save and Close.
                        _writerCts?.Cancel();
                        await Task.Run(() => _writerThread.Join());
                    }
                }

                // Save explicite : écriture du header + données
                if (_file != null && _file.IsOpen)
                {
                    _file.Save();
                    _file.Close();
                }

                DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                    $"✅ Fermé: {System.IO.Path.GetFileName(_config.FullFilePath)}" +
                    $" | {_samplesWritten:N0} samples" +
                    $" | {_droppedBatches} batches perdus");
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so a caller awaiting the close never sees them;
                // _isOpen is already false either way.
                DebugHelper.LogException(nameof(TdmsWriterService),
                    ex, "Erreur fermeture TDMS");
            }
        }

        // ==================== ENQUEUE ====================

        public void EnqueueBatch(
            Dictionary<string, SignalSegment> signals,
            DateTime timestamp,
            Dictionary<string, ChannelStatistics> statistics = null)
        {
            // Null or empty signal sets are ignored, so a batch carrying statistics but no signals
            // is never written.
            if (!_isOpen || _isDisposed || signals == null || signals.Count == 0)
                return;

            // The batch keeps references to the caller's dictionaries, which the writer thread
            // reads later.
            var batch = new WriteBatch(signals, timestamp, statistics);
            // TryAdd with no timeout returns false at once when 128 batches are waiting, and the
            // batch is then lost.
            if (!_queue.TryAdd(batch))
            {
                long dropped = Interlocked.Increment(ref _droppedBatches);
                // Logs on the 1st, 11th, 21st and later drops at the same step, so a full queue
                // does not flood the log.
                if (dropped % 10 == 1)
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(TdmsWriterService),
                        $"⚠️ Queue pleine — batches perdus : {dropped}. " +
                        "Réduire SaveSampleRate ou BackupFrequency.");
                }
            }
        }

        // ==================== THREAD ÉCRITURE ====================

        private void WriterThreadProc()
        {
            DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                $"▶️ Thread démarré: {Thread.CurrentThread.Name}");

            try
            {
                // Blocks until a batch arrives; the loop ends when the queue is completed and
                // empty, or throws OperationCanceledException once the token is cancelled.
                foreach (var batch in _queue.GetConsumingEnumerable(_writerCts.Token))
                {
                    // A failing batch is logged and skipped, so later batches are still written.
                    try { WriteBatchToTdms(batch); }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException(nameof(TdmsWriterService),
                            ex, "Erreur écriture batch");
                    }
                }
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                // Any other error ends the loop after logging, and the thread exits.
                DebugHelper.LogException(nameof(TdmsWriterService),
                    ex, "Erreur fatale thread écriture");
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                $"⏹️ Thread terminé: {Thread.CurrentThread.Name}");
        }

        /// <summary>
        /// Runs only on the writer thread. Raw signals are written for every batch; statistics,
        /// harmonics and virtual values only when the batch carries a non-empty statistics
        /// dictionary.
        /// </summary>
        private void WriteBatchToTdms(WriteBatch batch)
        {
            // With the file closed or never opened, the batch does nothing and is not counted.
            if (_file == null || !_file.IsOpen) return;

            if (_firstBatch)
            {
                _firstBatch = false;
                _initialTimestamp = batch.Timestamp;
            }

            WriteRawSignals(batch);

            if (batch.Statistics != null && batch.Statistics.Count > 0)
            {
                WriteStatistics(batch);
                WriteHarmonics(batch);
                WriteVirtualChannels(batch);
            }

            // Save() périodique (header mis à jour)
            if (Interlocked.Increment(ref _batchesWritten) % FLUSH_EVERY_N == 0)
                _file.Save();
        }

        /// <summary>
        /// Appends one Timestamp row and one decimated waveform per raw channel, then adds the
        /// batch's longest waveform length to TotalSamplesWritten.
        /// </summary>
        private void WriteRawSignals(WriteBatch batch)
        {
            if (_rawChannels == null || _rawChannels.Length == 0)
                return;

            // Construire les waveforms DÉCIMÉES
            var waveforms = BuildWaveforms(batch);
            if (waveforms == null || waveforms.Length == 0)
                return;

            // A batch is dropped only when no channel has samples; the total counts the longest waveform.
            int count = waveforms.Max(w => w?.SampleCount ?? 0);
            // With every waveform empty, nothing is appended, not even the timestamp; with lengths
            // 250 and 0, count is 250.
            if (count == 0) return;

            // Ajouter Timestamp au groupe
            _rawTsChannel?.AppendData(new[] {
                DateTime.SpecifyKind(batch.Timestamp, DateTimeKind.Local)
            });

            // Ajouter les signaux
            _rawGroup.AppendAnalogWaveforms(_rawChannels, waveforms);

            // Interlocked because TotalSamplesWritten is read from other threads.
            Interlocked.Add(ref _samplesWritten, count);
        }

        // ==================== CONSTRUCTION WAVEFORMS (AVEC DÉCIMATION) ====================

        /// <summary>
        /// Applique la décimation (1 sample sur N).
        /// </summary>
        private AnalogWaveform<double>[] BuildWaveforms(WriteBatch batch)
        {
            // With no configured names, nothing is written to the raw group even when
            // NumberOfChannels is positive.
            if (_config.ChannelNames == null || _config.ChannelNames.Length == 0)
                return null;

            // Loops over the raw column count, not the name count, so the result has one entry per
            // raw channel.
            int channelCount = _rawChannels.Length;
            int dec = _decimationFactor;
            double saveRate = _config.EffectiveSaveRate;

            var waveforms = new AnalogWaveform<double>[channelCount];

            for (int ch = 0; ch < channelCount; ch++)
            {
                // Channels beyond the configured names get an empty waveform, so no slot passed
                // to AppendAnalogWaveforms is null.
                if (ch >= _config.ChannelNames.Length)
                {
                    waveforms[ch] = AnalogWaveform<double>.FromArray1D(new double[0]);
                    continue;
                }

                string chName = _config.ChannelNames[ch];

                // A configured channel missing from the batch, or with an empty segment, gets an
                // empty waveform in its slot.
                if (!batch.Signals.TryGetValue(chName, out var segment) || segment.IsEmpty)
                {
                    waveforms[ch] = AnalogWaveform<double>.FromArray1D(new double[0]);
                    continue;
                }

                double[] samples = segment.Samples;
                DateTime[] ts = segment.Timestamps;
                int n = samples.Length;

                // DÉCIMATION : 1 sample sur N
                double[] decimated;
                DateTime firstTs;

                // A factor of 1 or less hands the segment's own array to the waveform with no
                // copy.
                if (dec <= 1)
                {
                    decimated = samples;
                    firstTs = ts.Length > 0 ? ts[0] : batch.Timestamp;
                }
                else
                {
                    // Keeps indices 0, dec, 2·dec and so on; for n = 10 and dec = 3 that is
                    // ceil(3.33) = 4 samples, taken at 0, 3, 6 and 9. Math.Max keeps one element,
                    // set to 0, when n is 0.
                    int count = Math.Max(1, (int)Math.Ceiling(n / (double)dec));
                    decimated = new double[count];
                    for (int i = 0; i < count; i++)
                    {
                        int srcIdx = i * dec;
                        decimated[i] = srcIdx < n ? samples[srcIdx] : 0;
                    }
                    // When the segment has no timestamps, the batch timestamp becomes the waveform
                    // start.
                    firstTs = ts.Length > 0 ? ts[0] : batch.Timestamp;
                }

                // Créer AnalogWaveform avec timing adapté au taux de sauvegarde
                var wf = AnalogWaveform<double>.FromArray1D(decimated);
                // Spacing comes from EffectiveSaveRate rather than from the segment timestamps, so
                // 1000 Hz gives 1 ms; the rate must be positive for TimeSpan.FromSeconds to accept
                // the result.
                var interval = TimeSpan.FromSeconds(1.0 / saveRate);

                var precInterval = new PrecisionTimeSpan(interval);
                // SpecifyKind marks the time as local without shifting its value.
                var precT0 = new PrecisionDateTime(
                    DateTime.SpecifyKind(firstTs, DateTimeKind.Local));

                wf.PrecisionTiming =
                    PrecisionWaveformTiming.CreateWithRegularInterval(
                        precInterval, precT0);

                wf.ChannelName = chName;
                waveforms[ch] = wf;
            }

            return waveforms;
        }

        // ==================== WRITE STATISTICS (groupe Statistics) ====================

        private void WriteStatistics(WriteBatch batch)
        {
            // Skipped when no channel names were configured, since the group was never built.
            if (_statsGroup == null || batch.Statistics == null) return;

            // Ajouter Timestamp
            _statsTsChannel?.AppendData(new[] {
                DateTime.SpecifyKind(batch.Timestamp, DateTimeKind.Local)
            });

            // Keys that are not configured names have no columns here and are ignored.
            foreach (var kvp in batch.Statistics)
            {
                string chName = kvp.Key;
                var stats = kvp.Value;

                if (_statsChannels.TryGetValue(chName, out var tdmsCh))
                {
                    // Each value goes in as a one-element array; the indices follow the column
                    // order set in SetupStatisticsGroup.
                    tdmsCh[0]?.AppendData(new[] { stats.Mean });
                    tdmsCh[1]?.AppendData(new[] { stats.Min });
                    tdmsCh[2]?.AppendData(new[] { stats.Max });
                    tdmsCh[3]?.AppendData(new[] { stats.PeakToPeak });
                    tdmsCh[4]?.AppendData(new[] { stats.RMS });
                }
            }
        }

        // ==================== WRITE HARMONICS (groupe Harmonics) ====================

        private void WriteHarmonics(WriteBatch batch)
        {
            if (_harmonicsGroup == null || batch.Statistics == null) return;

            // A batch in which no channel has harmonics adds no row, not even a timestamp.
            bool hasHarmonics = false;
            foreach (var kvp in batch.Statistics)
            {
                if (kvp.Value.HasHarmonics) { hasHarmonics = true; break; }
            }
            if (!hasHarmonics) return;

            // Ajouter Timestamp
            _harmonicsTsChannel?.AppendData(new[] {
                DateTime.SpecifyKind(batch.Timestamp, DateTimeKind.Local)
            });

            foreach (var kvp in batch.Statistics)
            {
                string chName = kvp.Key;
                var stats = kvp.Value;

                if (!stats.HasHarmonics)
                {
                    // A NaN row keeps this channel's columns aligned with the Timestamp column.
                    if (_harmonicsChannels.TryGetValue(chName, out var emptyCh))
                        foreach (var c in emptyCh) c?.AppendData(new[] { double.NaN });
                    continue;
                }
                // Names without harmonic columns are skipped.
                if (!_harmonicsChannels.TryGetValue(chName, out var tdmsCh)) continue;

                // A NaN phase is stored as 0, while amplitudes are written as they are.
                double ph1x = double.IsNaN(stats.Phase1X) ? 0.0 : stats.Phase1X;
                double ph2x = double.IsNaN(stats.Phase2X) ? 0.0 : stats.Phase2X;

                tdmsCh[0]?.AppendData(new[] { stats.Amplitude1X });
                tdmsCh[1]?.AppendData(new[] { ph1x });
                tdmsCh[2]?.AppendData(new[] { stats.Amplitude2X });
                tdmsCh[3]?.AppendData(new[] { ph2x });
            }
        }

        /// <summary>
        /// Écrit les canaux virtuels (vitesse, fréquence, puissance, etc.)
        /// </summary>
        private void WriteVirtualChannels(WriteBatch batch)
        {
            if (batch.Statistics == null) return;

            // Identifier les stats virtuelles
            var virtualStats = new Dictionary<string, ChannelStatistics>();
            // Picks out keys with a virtual prefix; the same key is also written to Statistics and
            // Harmonics if it is a configured name.
            foreach (var kvp in batch.Statistics)
            {
                if (IsVirtualChannelName(kvp.Key))
                    virtualStats[kvp.Key] = kvp.Value;
            }
            if (virtualStats.Count == 0) return;

            // Créer groupe virtuel au premier batch si nécessaire
            if (!_virtualGroupReady)
            {
                EnsureVirtualGroupReady(virtualStats);
                // If the group could not be built, this batch's virtual values are not written.
                if (!_virtualGroupReady) return;
            }

            // Ajouter Timestamp
            _virtualTsChannel?.AppendData(new[] {
                DateTime.SpecifyKind(batch.Timestamp, DateTimeKind.Local)
            });

            // Ajouter les valeurs scalaires
            foreach (var kvp in virtualStats)
            {
                // Keys that were absent when the group was built have no column and are dropped.
                if (_virtualChannels.TryGetValue(kvp.Key, out var ch))
                    ch?.AppendData(new[] { kvp.Value.Mean });  // Pour scalaires, Mean = valeur
            }
        }

        /// <summary>
        /// Crée le groupe "Virtual Channels" dynamiquement au premier batch.
        /// </summary>
        private void EnsureVirtualGroupReady(
            Dictionary<string, ChannelStatistics> virtualStats)
        {
            try
            {
                // Built during writing, after the fixed groups; its column set is fixed by the
                // names in this first batch.
                _virtualGroup = new TdmsChannelGroup("Virtual Channels");
                _file.GetChannelGroups().Add(_virtualGroup);
                var channels = _virtualGroup.GetChannels();

                // AJOUTER CANAL TIMESTAMP
                _virtualTsChannel = new TdmsChannel("Timestamp", TdmsDataType.DateTime);
                channels.Add(_virtualTsChannel);

                // AJOUTER CANAUX VIRTUELS
                foreach (var kvp in virtualStats)
                {
                    // Column titles are sanitized, but the dictionary keeps the original key for
                    // lookup.
                    var ch = new TdmsChannel(SanitizeChannelName(kvp.Key), TdmsDataType.Double);
                    channels.Add(ch);
                    _virtualChannels[kvp.Key] = ch;
                }

                _virtualGroupReady = true;

                DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                    $"✅ Groupe 'Virtual Channels' créé : {virtualStats.Count} canaux");
            }
            catch (Exception ex)
            {
                // The failure is logged and not rethrown, and _virtualGroupReady stays false.
                DebugHelper.LogException(nameof(TdmsWriterService),
                    ex, "Erreur création groupe Virtual");
            }
        }

        /// <summary>
        /// Détecte si un nom de canal est un canal virtuel (scalaire).
        /// </summary>
        private static bool IsVirtualChannelName(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            // Case-insensitive prefix test: 'speed_r' and 'FP_AB' match, while 'Speed' without the
            // underscore does not; null or empty names are never virtual.
            return name.StartsWith("Speed_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Frequency_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Θ_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("BalanceAngle_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("SMax_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("V_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("P_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("Q_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("S_", StringComparison.OrdinalIgnoreCase)
                || name.StartsWith("FP_", StringComparison.OrdinalIgnoreCase);
        }

        // ==================== SETUP ENREGISTREMENTS ====================

        private void SetupRawGroup()
        {
            // Holds a Timestamp column followed by one Double column per configured channel.
            _rawGroup = new TdmsChannelGroup("Raw Signals");
            _file.GetChannelGroups().Add(_rawGroup);
            _rawGroup.WaveformLayout = TdmsWaveformLayout.SeparateColumns;

            var channels = _rawGroup.GetChannels();

            // AJOUTER CANAL TIMESTAMP
            _rawTsChannel = new TdmsChannel("Timestamp", TdmsDataType.DateTime);
            channels.Add(_rawTsChannel);

            // AJOUTER CANAUX SIGNAUX
            _rawChannels = new TdmsChannel[_config.NumberOfChannels];
            // Missing names fall back to Channel_i, so four channels with three names give
            // Channel_3 for the last; such columns only ever get empty waveforms from
            // BuildWaveforms.
            for (int i = 0; i < _config.NumberOfChannels; i++)
            {
                string name = _config.ChannelNames != null && i < _config.ChannelNames.Length
                    ? _config.ChannelNames[i]
                    : $"Channel_{i}";

                _rawChannels[i] = new TdmsChannel(name, TdmsDataType.Double);
                channels.Add(_rawChannels[i]);
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                $"Groupe 'Raw Signals' créé : {_config.NumberOfChannels} canaux");
        }

        /// <summary>
        /// Builds a Timestamp column, then five columns per configured name titled from its
        /// sanitized form, so 'Ch/1' gives 'Ch_1_Mean' through 'Ch_1_RMS'. Does nothing when no
        /// names are configured.
        /// </summary>
        private void SetupStatisticsGroup()
        {
            if (_config.ChannelNames == null || _config.ChannelNames.Length == 0)
                return;

            _statsGroup = new TdmsChannelGroup("Statistics");
            _file.GetChannelGroups().Add(_statsGroup);
            var channels = _statsGroup.GetChannels();

            // AJOUTER CANAL TIMESTAMP
            _statsTsChannel = new TdmsChannel("Timestamp", TdmsDataType.DateTime);
            channels.Add(_statsTsChannel);

            string[] statNames = { "Mean", "Min", "Max", "PeakToPeak", "RMS" };

            foreach (string chName in _config.ChannelNames)
            {
                var tdmsChs = new TdmsChannel[5];
                for (int s = 0; s < statNames.Length; s++)
                {
                    string colName = SanitizeChannelName(chName) + "_" + statNames[s];
                    tdmsChs[s] = new TdmsChannel(colName, TdmsDataType.Double);
                    channels.Add(tdmsChs[s]);
                }
                _statsChannels[chName] = tdmsChs;
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                $"Groupe 'Statistics' créé : {_config.ChannelNames.Length} canaux × 5 stats");
        }

        /// <summary>
        /// Same layout as Statistics, with four columns per name in the index order WriteHarmonics
        /// writes: Amp1X, Phase1X, Amp2X, Phase2X.
        /// </summary>
        private void SetupHarmonicsGroup()
        {
            if (_config.ChannelNames == null || _config.ChannelNames.Length == 0)
                return;

            _harmonicsGroup = new TdmsChannelGroup("Harmonics");
            _file.GetChannelGroups().Add(_harmonicsGroup);
            var channels = _harmonicsGroup.GetChannels();

            // AJOUTER CANAL TIMESTAMP
            _harmonicsTsChannel = new TdmsChannel("Timestamp", TdmsDataType.DateTime);
            channels.Add(_harmonicsTsChannel);

            string[] harmNames = { "Amp1X", "Phase1X", "Amp2X", "Phase2X" };

            foreach (string chName in _config.ChannelNames)
            {
                var tdmsChs = new TdmsChannel[4];
                for (int h = 0; h < harmNames.Length; h++)
                {
                    string colName = SanitizeChannelName(chName) + "_" + harmNames[h];
                    tdmsChs[h] = new TdmsChannel(colName, TdmsDataType.Double);
                    channels.Add(tdmsChs[h]);
                }
                _harmonicsChannels[chName] = tdmsChs;
            }

            DebugHelper.Log(DebugLevel.Info, nameof(TdmsWriterService),
                $"Groupe 'Harmonics' créé : {_config.ChannelNames.Length} canaux × 4 harmoniques");
        }

        // ==================== UTILITAIRES ====================

        private static string SanitizeChannelName(string name)
        {
            // Null or empty names become 'Unknown'; slash, backslash and colon become underscores,
            // so 'A:B/C' gives 'A_B_C'.
            if (string.IsNullOrEmpty(name)) return "Unknown";
            return name.Replace("/", "_").Replace("\\", "_").Replace(":", "_");
        }

        // ==================== DISPOSE ====================

        public void Dispose()
        {
            // Calls after the first do nothing.
            if (_isDisposed) return;
            _isDisposed = true;
            _isOpen = false;

            // Cancels first, unlike CloseAsync, so batches still queued may be left unwritten.
            try { _writerCts?.Cancel(); } catch { }

            try
            {
                // Waits at most three seconds for the thread, then saves and closes the file
                // whatever the thread is doing.
                if (_writerThread != null && _writerThread.IsAlive)
                    _writerThread.Join(TimeSpan.FromSeconds(3));
            }
            catch { }

            // Any later EnqueueBatch returns early, because _isDisposed is already set.
            try { _queue?.Dispose(); } catch { }

            try
            {
                // Skipped when CloseAsync has already closed the file.
                if (_file != null && _file.IsOpen)
                {
                    _file.Save();
                    _file.Close();
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException(nameof(TdmsWriterService),
                    ex, "Erreur dispose TDMS");
            }

            // Disposed last, after the thread has been cancelled and joined.
            try { _writerCts?.Dispose(); } catch { }
        }

        // ==================== BATCH ====================

        private sealed class WriteBatch
        {
            /// <summary>
            /// Holds one EnqueueBatch call; the dictionaries are the caller's own instances, not
            /// copies.
            /// </summary>
            public Dictionary<string, SignalSegment> Signals { get; }
            public DateTime Timestamp { get; }
            public Dictionary<string, ChannelStatistics> Statistics { get; }

            public WriteBatch(
                Dictionary<string, SignalSegment> signals,
                DateTime timestamp,
                Dictionary<string, ChannelStatistics> statistics)
            {
                Signals = signals;
                Timestamp = timestamp;
                Statistics = statistics;
            }
        }
    }
}
