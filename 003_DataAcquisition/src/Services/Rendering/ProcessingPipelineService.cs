/*
 * Runs the live-monitoring pipeline: a background thread calls ProcessingEngine.Update about every
 * 100 ms with the signal buffers and the current viewport width, and a ChartRenderTimer on the UI
 * dispatcher reads the engine's latest snapshot and renders registered charts. The engine is the
 * state the two sides share, together with the viewport width, which is stored as raw bits so both
 * threads can read and write it atomically. Until SetSignalBuffers supplies a non-empty
 * dictionary, the loop only idles at its 100 ms pace. Start launches the thread then the timer,
 * Stop reverses that order, and Dispose stops before disposing the timer and engine.
 */
namespace DataAcquisition.Services.Rendering
{
    using global::DataAcquisition.DataStructures;
    using global::DataAcquisition.Helpers;
    using global::DataAcquisition.Processing.Engine;
    using System;
    using System.Collections.Concurrent;
    using System.Diagnostics;
    using System.Threading;
    using System.Windows.Threading;

    /// <summary>
    /// Pipeline de traitement données → rendu pour le monitoring en temps réel.
    ///
    /// SÉPARATION DES RESPONSABILITÉS :
    /// - ProcessingEngine  = Logique métier (processing continu)
    /// - ChartRenderTimer  = Rendu UI (lecture snapshot + rendu des charts)
    /// - ProcessingPipeline = Orchestration + Threading
    ///
    /// Cycle de vie :
    /// - Start()      : démarre le thread de processing puis le rendu
    /// - Stop()       : arrête le rendu puis le thread de processing
    /// </summary>
    public sealed class ProcessingPipelineService : IDisposable
    {
        /// <summary>
        /// Used only in the creation log; the loop's pace comes from PROCESSING_INTERVAL_MS.
        /// </summary>
        private const int PROCESSING_RATE_HZ = 10;
        private const int PROCESSING_INTERVAL_MS = 100;
        /// <summary>
        /// Initial viewport width; it also serves as the 10-second interval between stats log
        /// lines.
        /// </summary>
        private const double DEFAULT_VIEWPORT_SECONDS = 10.0;

        private readonly ProcessingEngine _processingEngine;
        private readonly ChartRenderTimer _renderTimer;
        /// <summary>
        /// Kept as the 64-bit pattern of a double so the getter can use Interlocked.Read, which
        /// works only on long.
        /// </summary>
        private long _viewportSecondsBits = BitConverter.DoubleToInt64Bits(DEFAULT_VIEWPORT_SECONDS);

        private ConcurrentDictionary<string, SignalBuffer> _signalBuffers;
        private Thread _processingThread;
        private CancellationTokenSource _cts;
        private bool _isRunning;
        private bool _isDisposed;
        private long _processedFrames;
        private DateTime _lastStatsLog = DateTime.MinValue;

        // ═══════════════════════════════════════════
        // PROPRIÉTÉS
        // ═══════════════════════════════════════════

        public ProcessingEngine ProcessingEngine => _processingEngine;
        public ChartRenderTimer RenderTimer => _renderTimer;
        public bool IsRunning => _isRunning;

        public double ViewportSeconds
        {
            get => BitConverter.Int64BitsToDouble(Interlocked.Read(ref _viewportSecondsBits));
            set
            {
                // Clamps to 0.5–3600 seconds: 0.1 becomes 0.5 and 7200 becomes 3600.
                var clamped = Math.Max(0.5, Math.Min(value, 3600.0));
                Interlocked.Exchange(ref _viewportSecondsBits, BitConverter.DoubleToInt64Bits(clamped));
            }
        }
        public ProcessedDataSnapshot CurrentSnapshot => _processingEngine.CurrentSnapshot;

        // ═══════════════════════════════════════════
        // CONSTRUCTION
        // ═══════════════════════════════════════════

        public ProcessingPipelineService(Dispatcher dispatcher = null, int visiblePoints = 1500)
        {
            // visiblePoints goes straight to the engine; this service does not use it otherwise.
            _processingEngine = new ProcessingEngine(visiblePoints);
            // Throws when no dispatcher is available, so the service must be created where a UI
            // dispatcher exists.
            _renderTimer = new ChartRenderTimer(_processingEngine, dispatcher);

            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                $"✅ Créé — VisiblePoints: {visiblePoints}, " +
                $"Rate: {PROCESSING_RATE_HZ}Hz");
        }

        // ═══════════════════════════════════════════
        // ASSOCIATION SIGNALBUFFERS
        // ═══════════════════════════════════════════

        /// <summary>
        /// Associe le dictionnaire de SignalBuffer lu par la boucle de processing.
        /// </summary>
        public void SetSignalBuffers(ConcurrentDictionary<string, SignalBuffer> signalBuffers)
        {
            // Stored without locking; the loop rereads the field on each pass, so a new dictionary
            // takes effect on the next one, and null pauses updates until another dictionary is
            // set.
            _signalBuffers = signalBuffers;
            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                $"📡 SignalBuffers connectés: {signalBuffers?.Count ?? 0} canaux");
        }

        // ═══════════════════════════════════════════
        // CYCLE DE VIE
        // ═══════════════════════════════════════════

        public void Start()
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(ProcessingPipelineService));
            if (_isRunning) return;

            // A fresh token source per Start lets the pipeline be started again after Stop.
            _cts = new CancellationTokenSource();
            _isRunning = true;

            _processingThread = new Thread(ProcessingLoop)
            {
                Name = "ProcessingEngine.Thread",
                IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            // Processing starts first so the engine can produce a snapshot before ticks begin;
            // ticks with no snapshot return early anyway.
            _processingThread.Start();
            _renderTimer.Start();

            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService", "▶️ Pipeline démarré");
        }

        public void Stop()
        {
            if (!_isRunning) return;

            _isRunning = false;

            // Stop rendu AVANT d'attendre le processing thread
            // Sinon le dispatcher est bloqué par Join() et ne peut pas arrêter les ticks
            _renderTimer.Stop();

            _cts?.Cancel();

            // Join le processing thread en dehors du dispatcher
            if (_processingThread?.IsAlive == true)
            {
                // Join runs on a thread-pool task so the caller waits only 50 ms; Stop can
                // therefore return while the loop is still finishing its current pass or sleep of
                // up to about 100 ms.
                _ = System.Threading.Tasks.Task.Run(() =>
                {
                    if (!_processingThread.Join(TimeSpan.FromSeconds(2)))
                        DebugHelper.Log(DebugLevel.Warning, "ProcessingPipelineService",
                            "⚠️ Processing thread timeout (2s)");
                });
                System.Threading.Thread.Sleep(50);
            }

            _cts?.Dispose();
            // Cleared so the next Start creates its own source.
            _cts = null;

            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                $"⏹️ Arrêté — {_processedFrames} frames traités");
        }

        // ═══════════════════════════════════════════
        // PROCESSING LOOP — background thread 10Hz
        // Seule entité qui appelle _processingEngine.Update()
        // ═══════════════════════════════════════════

        private void ProcessingLoop()
        {
            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                "🔄 Processing thread démarré");

            // The token is taken once at thread start; if _cts is already null, the thread exits
            // without looping.
            var token = _cts?.Token;
            if (token == null) return;
            var sw = new Stopwatch();
            while (!token.Value.IsCancellationRequested)
            {
                sw.Restart();
                try
                {
                    // Update is skipped when no buffers are set or the dictionary is empty, but
                    // the 100 ms pacing below still applies.
                    if (_signalBuffers != null && _signalBuffers.Count > 0)
                    {
                        _processingEngine.Update(_signalBuffers, ViewportSeconds);
                        _processedFrames++;
                        LogStatsPeriodically();
                    }
                }
                catch (OperationCanceledException) { break; }
                catch (Exception ex)
                {
                    // Other exceptions are logged and the loop carries on with the next slot, so
                    // one failing Update does not end processing.
                    DebugHelper.LogException("ProcessingPipelineService", ex,
                        "Erreur dans la boucle processing");
                }

                sw.Stop();
                var elapsed = (int)sw.ElapsedMilliseconds;
                // Sleeps the rest of the 100 ms slot: an Update of 30 ms leads to a 70 ms sleep,
                // while one of 115 ms skips the sleep and, being past 110 ms, logs a warning.
                var remaining = PROCESSING_INTERVAL_MS - elapsed;
                if (remaining > 0)
                {
                    // Checks cancellation again before sleeping so a pending stop does not wait
                    // out a full slot.
                    if (token.Value.IsCancellationRequested) break;
                    System.Threading.Thread.Sleep(remaining);
                }
                else if (elapsed > PROCESSING_INTERVAL_MS + 10)
                {
                    DebugHelper.Log(DebugLevel.Warning, "ProcessingPipelineService",
                        $"⚠️ Processing lent: {elapsed}ms (cible: {PROCESSING_INTERVAL_MS}ms)");
                }
            }

            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                $"✅ Processing thread terminé — {_processedFrames} frames");
        }

        // ═══════════════════════════════════════════
        // RENDER — Enregistrement des charts
        // ═══════════════════════════════════════════

        public void RegisterChart(IRenderable chart)
        {
            // Register throws on a null chart, so this log line never runs with null; Unregister
            // below ignores null instead.
            _renderTimer.Register(chart);
            DebugHelper.Log(DebugLevel.Warning, "ProcessingPipelineService",
                $"➕ Chart enregistré: {chart?.ChartId} — " +
                $"Total: {_renderTimer.RegisteredChartCount}");
        }

        public void UnregisterChart(IRenderable chart)
        {
            _renderTimer.Unregister(chart);
            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                $"➖ Chart désenregistré: {chart?.ChartId}");
        }

        // ═══════════════════════════════════════════
        // STATS
        // ═══════════════════════════════════════════

        private void LogStatsPeriodically()
        {
            var now = DateTime.UtcNow;
            // Uses the fixed 10-second default, not the current ViewportSeconds, as the interval;
            // this runs on the processing thread.
            if ((now - _lastStatsLog).TotalSeconds < DEFAULT_VIEWPORT_SECONDS) return;
            _lastStatsLog = now;

            var snapshot = _processingEngine.CurrentSnapshot;
            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService",
                $"📊 Frames: {_processedFrames} | " +
                $"Canaux: {snapshot?.ActiveChannelCount ?? 0} | " +
                $"Snapshot: #{snapshot?.SequenceNumber ?? 0} | " +
                $"Charts: {_renderTimer.RegisteredChartCount} | " +
                $"FPS: {_renderTimer.Stats?.ActualFps:F1}");
        }

        // ═══════════════════════════════════════════
        // DISPOSE
        // ═══════════════════════════════════════════

        public void Dispose()
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // Stop comes first so the loop is cancelled and the timer halted before the timer and
            // engine are disposed.
            Stop();
            _renderTimer?.Dispose();
            _processingEngine?.Dispose();
            DebugHelper.Log(DebugLevel.Info, "ProcessingPipelineService", "✅ Disposé");
        }
    }


}
