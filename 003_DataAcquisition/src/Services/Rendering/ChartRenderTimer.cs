/*
 * Drives chart rendering on the UI dispatcher: a DispatcherTimer fires every 100 ms, and each tick
 * reads the ProcessingEngine's current snapshot and passes it to every registered chart that is
 * alive, not disposed, not paused, not tab-suspended and visible. Charts are held through weak
 * references in a list guarded by _chartsLock, so Register and Unregister can run on other threads
 * while the tick works on a copy. Dead or disposed entries are dropped after each tick and again
 * by a full sweep every 100 ticks. Each tick that had a snapshot refreshes the shared Stats object
 * with timing, FPS and the snapshot sequence number. Ticks do nothing until Start, and after
 * Dispose the list is cleared for good.
 */
namespace DataAcquisition.Services.Rendering
{
    using global::DataAcquisition.Helpers;
    using global::DataAcquisition.Processing.Engine;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Windows;
    using System.Windows.Threading;

    /// <summary>
    /// Timer de rendu pour les charts — lit les snapshots du ProcessingEngine
    /// et déclenche le rendu à 10 FPS constant.
    /// </summary>
    public sealed class ChartRenderTimer : IDisposable
    {
        /// <summary>
        /// Only reported through TargetFps and the creation log; the actual pace comes from
        /// TIMER_INTERVAL_MS (1000 / 100 = 10 ticks per second).
        /// </summary>
        private const int TARGET_FPS = 10;
        private const int TIMER_INTERVAL_MS = 100;
        /// <summary>
        /// Counted in ticks, so at 100 ms per tick the full sweep runs roughly every 10 seconds.
        /// </summary>
        private const int CLEANUP_INTERVAL_TICKS = 100;
        private const int STATS_LOG_INTERVAL_SEC = 15;

        private readonly ProcessingEngine _processingEngine;
        private readonly DispatcherTimer _timer;
        /// <summary>
        /// Weak references let a chart be garbage collected even if it never calls Unregister; its
        /// stale entry is then removed on a later tick.
        /// </summary>
        private readonly List<WeakReference<IRenderable>> _charts = new List<WeakReference<IRenderable>>();
        private readonly object _chartsLock = new object();
        private readonly Stopwatch _tickStopwatch = new Stopwatch();
        private readonly Stopwatch _fpsStopwatch = new Stopwatch();
        private long _totalTicks;
        private long _autoRemovedCharts;
        /// <summary>
        /// Exponential moving average of tick duration starting from 0, so early values read low: a
        /// first tick of 30 ms gives 3 ms.
        /// </summary>
        private double _avgTickDurationMs;
        /// <summary>
        /// Ticks counted in the current FPS window, reset together with _fpsStopwatch about every 5
        /// seconds.
        /// </summary>
        private long _fpsTickCount;
        private bool _isRunning;
        private bool _isDisposed;
        private DateTime _lastStatsLog = DateTime.MinValue;
        private long _lastRenderedSequence = -1;

        public int TargetFps => TARGET_FPS;
        public int IntervalMs => TIMER_INTERVAL_MS;
        public RenderTimerStats Stats { get; } = new RenderTimerStats();
        public bool IsRunning => _isRunning;
        /// <summary>
        /// Locks because the list can be changed from other threads.
        /// </summary>
        public int RegisteredChartCount { get { lock (_chartsLock) return _charts.Count; } }

        public ChartRenderTimer(ProcessingEngine processingEngine, Dispatcher dispatcher = null)
        {
            _processingEngine = processingEngine ?? throw new ArgumentNullException(nameof(processingEngine));
            // Falls back to the application's dispatcher when none is given; without either,
            // construction fails because the timer must be bound to a dispatcher.
            var d = dispatcher ?? Application.Current?.Dispatcher;
            if (d == null) throw new InvalidOperationException("Dispatcher non disponible — ChartRenderTimer doit être créé sur le thread UI");

            // Background priority lets input and layout work run ahead of the tick in the
            // dispatcher queue.
            _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(TIMER_INTERVAL_MS), DispatcherPriority.Background, OnTimerTick, d);

            DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                $"✅ Créé — {TARGET_FPS} FPS cible ({TIMER_INTERVAL_MS}ms), " +
                $"Priority: Render");
        }

        public void Start()
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(ChartRenderTimer));
            // A second Start is ignored, so the FPS window is not reset while running.
            if (_isRunning) return;

            _isRunning = true;
            _fpsStopwatch.Restart();
            _timer.Start();

            DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                $"▶️ Démarré — {RegisteredChartCount} charts enregistrés");
        }

        public void Stop()
        {
            // Calling Stop when not running, including the call made from Dispose after an earlier
            // Stop, does nothing.
            if (!_isRunning) return;
            _isRunning = false;
            _timer.Stop();
            _fpsStopwatch.Stop();
            DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                $"⏹️ Arrêté — {_totalTicks} ticks effectués");
        }

        public void Register(IRenderable chart)
        {
            if (chart == null) throw new ArgumentNullException(nameof(chart));
            // After Dispose, registration is ignored rather than thrown.
            if (_isDisposed) return;

            lock (_chartsLock)
            {
                // Duplicates are detected by reference identity among live entries only; dead
                // entries are left for the tick to remove.
                foreach (var weakRef in _charts)
                {
                    if (weakRef.TryGetTarget(out var existing) && ReferenceEquals(existing, chart))
                    {
                        DebugHelper.Log(DebugLevel.Debug, "ChartRenderTimer",
                            $"⚠️ Chart déjà enregistré: {chart.ChartId}");
                        return;
                    }
                }

                _charts.Add(new WeakReference<IRenderable>(chart));
                DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                    $"➕ Chart enregistré: {chart.ChartId} " +
                    $"({_charts.Count} total)");
            }
        }

        public void Unregister(IRenderable chart)
        {
            if (chart == null || _isDisposed) return;

            lock (_chartsLock)
            {
                // Walks backwards and stops at the first match, so at most one entry is removed
                // per call.
                for (int i = _charts.Count - 1; i >= 0; i--)
                {
                    if (_charts[i].TryGetTarget(out var existing) && ReferenceEquals(existing, chart))
                    {
                        _charts.RemoveAt(i);
                        DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                            $"➖ Chart désenregistré: {chart.ChartId} " +
                            $"({_charts.Count} restants)");
                        return;
                    }
                }
            }
        }

        public void UnregisterAll()
        {
            lock (_chartsLock)
            {
                var count = _charts.Count;
                _charts.Clear();
                DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                    $"🗑️ Tous les charts retirés ({count} supprimés)");
            }
        }

        // ═══════════════════════════════════════════
        // TICK PRINCIPAL — Déclenché à 10 FPS par le DispatcherTimer
        // ═══════════════════════════════════════════

        private void OnTimerTick(object sender, EventArgs e)
        {
            // Returns at once for ticks delivered while stopped or after Dispose.
            if (_isDisposed || !_isRunning) return;

            _tickStopwatch.Restart();
            _totalTicks++;

            var snapshot = _processingEngine.CurrentSnapshot;
            // With no snapshot yet the tick returns before rendering, cleanup and stats, so
            // _fpsTickCount and the periodic sweep only advance on ticks that had data.
            if (snapshot == null) return;

            int rendered = 0;
            int skipped = 0;
            int deadRefsRemoved = 0;

            // Snapshot local de la liste (éviter lock long)
            WeakReference<IRenderable>[] chartsSnapshot;
            // Rendering runs outside the lock on this copy, so a chart registered during the tick
            // waits for the next one, and a chart unregistered during the tick may still be
            // rendered once.
            lock (_chartsLock) { chartsSnapshot = _charts.ToArray(); }

            List<WeakReference<IRenderable>> toRemove = null;

            foreach (var weakRef in chartsSnapshot)
            {
                if (!weakRef.TryGetTarget(out var chart))
                {
                    if (toRemove == null) toRemove = new List<WeakReference<IRenderable>>();
                    toRemove.Add(weakRef);
                    deadRefsRemoved++;
                    continue;
                }

                // A chart that disposed itself without unregistering is treated like a collected
                // one and queued for removal.
                if (chart.IsDisposed)
                {
                    if (toRemove == null) toRemove = new List<WeakReference<IRenderable>>();
                    toRemove.Add(weakRef);
                    deadRefsRemoved++;
                    continue;
                }

                // Skip conditions
                if (chart.IsPaused || chart.IsTabSuspended || !chart.IsVisible)
                {
                    // Skipped charts stay registered and are tried again on the next tick; this
                    // warning is written on every tick for each skipped chart.
                    DebugHelper.Log(DebugLevel.Warning, "ChartRenderTimer", 
                        $"⏭ Skip: {chart.ChartId} — " +
                        $"IsPaused={chart.IsPaused} " +
                        $"IsTabSuspended={chart.IsTabSuspended} " +
                        $"IsVisible={chart.IsVisible}");
                    skipped++;
                    continue;
                }

                try
                {
                    // All charts in one tick receive the same snapshot instance.
                    chart.RenderFromSnapshot(snapshot);
                    rendered++;
                }
                catch (Exception ex)
                {
                    // Isoler chaque erreur de rendu — une crash sur un chart
                    // ne doit PAS stopper le rendu des charts suivants
                    DebugHelper.LogException("ChartRenderTimer", ex,
                        $"Erreur RenderFromSnapshot — ChartId: {chart.ChartId}");
                }
            }

            // Nettoyer les WeakRefs mortes
            if (toRemove != null && toRemove.Count > 0)
            {
                lock (_chartsLock)
                {
                    // Removal matches by reference, so an entry already taken out by Unregister
                    // during the tick is simply not found.
                    foreach (var dead in toRemove) _charts.Remove(dead);
                }
                _autoRemovedCharts += deadRefsRemoved;
                DebugHelper.Log(DebugLevel.Debug, "ChartRenderTimer",
                    $"🧹 {deadRefsRemoved} WeakRef(s) mortes retirées " +
                    $"({_charts.Count} charts restants)");
            }

            // Sweeps the live list under the lock, which also covers entries added after this
            // tick's copy was taken.
            if (_totalTicks % CLEANUP_INTERVAL_TICKS == 0) CleanupDeadReferences();

            _tickStopwatch.Stop();
            var durationMs = _tickStopwatch.Elapsed.TotalMilliseconds;
            // Weights the new sample at 10%: with an average of 20 ms and a 40 ms tick, the new
            // average is 20 × 0.9 + 40 × 0.1 = 22 ms.
            _avgTickDurationMs = _avgTickDurationMs * 0.9 + durationMs * 0.1;

            _fpsTickCount++;
            var elapsedFps = _fpsStopwatch.Elapsed.TotalSeconds;
            // Rate over the current window: 52 counted ticks after 5.2 s gives 10 FPS; once past 5
            // s the window restarts, so the next readings come from a short interval.
            double actualFps = elapsedFps > 0 ? _fpsTickCount / elapsedFps : 0;
            if (elapsedFps > 5.0) { _fpsTickCount = 0; _fpsStopwatch.Restart(); }

            Stats.TotalTicks = _totalTicks;
            Stats.RegisteredCharts = _charts.Count;
            Stats.RenderedLastTick = rendered;
            Stats.SkippedLastTick = skipped;
            Stats.LastTickDurationMs = durationMs;
            Stats.AverageTickDurationMs = _avgTickDurationMs;
            Stats.ActualFps = actualFps;
            Stats.LastSnapshotSequence = snapshot.SequenceNumber;
            Stats.AutoRemovedCharts = _autoRemovedCharts;

            LogStatsPeriodically();

            // Warns only when a tick takes more than twice the interval, that is over 200 ms.
            if (durationMs > TIMER_INTERVAL_MS * 2)
                DebugHelper.Log(DebugLevel.Warning, "ChartRenderTimer",
                    $"⚠️ Tick lent: {durationMs:F1}ms " +
                    $"(cible: {TIMER_INTERVAL_MS}ms) — " +
                    $"{rendered} charts rendus");
        }

        // ═══════════════════════════════════════════
        // NETTOYAGE PÉRIODIQUE
        // ═══════════════════════════════════════════

        /// <summary>Nettoie périodiquement les WeakRefs ET les charts marqués IsDisposed.</summary>
        private void CleanupDeadReferences()
        {
            lock (_chartsLock)
            {
                var beforeCount = _charts.Count;
                _charts.RemoveAll(weakRef =>
                {
                    // Drops entries whose target is gone or marked disposed; the count is added to
                    // the total shown in Stats.
                    if (!weakRef.TryGetTarget(out var chart)) return true;
                    if (chart.IsDisposed) return true;
                    return false;
                });
                var removed = beforeCount - _charts.Count;
                if (removed > 0)
                {
                    _autoRemovedCharts += removed;
                    DebugHelper.Log(DebugLevel.Debug, "ChartRenderTimer",
                        $"🧹 Nettoyage périodique: {removed} retirés, " +
                        $"{_charts.Count} restants");
                }
            }
        }

        private void LogStatsPeriodically()
        {
            var now = DateTime.UtcNow;
            // _lastStatsLog starts at DateTime.MinValue, so the first call logs immediately and
            // later calls at most once every 15 seconds.
            if ((now - _lastStatsLog).TotalSeconds < STATS_LOG_INTERVAL_SEC) return;
            _lastStatsLog = now;

            DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                $"📊 {Stats}");
        }

        // ═══════════════════════════════════════════
        // DISPOSE
        // ═══════════════════════════════════════════

        public void Dispose()
        {
            if (_isDisposed) return;
            // The flag is set before Stop, so a tick already queued during shutdown returns at its
            // first check.
            _isDisposed = true;
            Stop();
            // Detaches the handler so the timer no longer holds a delegate to this instance.
            _timer.Tick -= OnTimerTick;
            lock (_chartsLock) { _charts.Clear(); }
            DebugHelper.Log(DebugLevel.Info, "ChartRenderTimer",
                $"✅ Disposé — " +
                $"{_totalTicks} ticks, " +
                $"{_autoRemovedCharts} charts auto-retirés");
        }
    }
}
