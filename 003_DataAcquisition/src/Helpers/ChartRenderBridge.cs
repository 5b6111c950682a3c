using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Threading;
using ChartDirector;

namespace DataAcquisition.Helpers
{
    /// <summary>
    /// Pont de rendu thread-safe pour les objets BaseChart (ChartDirector).
    /// 
    /// RÔLE :
    ///   Construit les charts sur un thread RenderLoop dédié SANS BLOQUER l'UI,
    ///   puis transmet chaque chart construit au thread UI via OnChartBuilt.
    /// 
    /// STRATÉGIE D'INTERVALLE ADAPTATIF :
    ///   MinIntervalMs = 33ms  → GUI responsive (30fps max)
    ///   MaxIntervalMs = 500ms → CPU throttled si chart très complexe (>167ms build)
    ///   Multiplier = 3        → laisse 67% CPU libre entre les re-dessins
    /// </summary>
    public sealed class ChartRenderBridge : IDisposable
    {
        // ==================== CONFIGURATION ====================

        /// <summary>Throttle minimum entre deux builds — défaut 33ms (30fps)</summary>
        public double MinIntervalMs { get; set; } = 33;

        /// <summary>Throttle maximum — défaut 500ms (2 Hz si chart très lent)</summary>
        public double MaxIntervalMs { get; set; } = 500;

        /// <summary>Multiplicateur vs dernier build — défaut 3 (67% CPU libre)</summary>
        public double Multiplier { get; set; } = 3.0;

        // ==================== ÉTAT FONCTIONNEL ====================

        /// <summary>
        /// Thread RenderLoop dédié au build ChartDirector.
        /// </summary>
        private Thread _renderThread;

        /// <summary>
        /// Signal event — wakeup ou shutdown.
        /// </summary>
        private readonly SemaphoreSlim _signal = new SemaphoreSlim(0, 1);

        /// <summary>
        /// Flag d'arrêt.
        /// </summary>
        private volatile bool _disposing;

        /// <summary>
        /// Horodatage du dernier build.
        /// </summary>
        private DateTime _lastRenderTime = DateTime.MinValue;

        /// <summary>
        /// Tick (ms) dernier build ChartDirector — lissé pour adaptatif
        /// </summary>
        private double _lastDrawMs = 0;

        /// <summary>Stopwatch réutilisé — volatile NON (réutilisé par worker seul)</summary>
        private readonly Stopwatch _sw = new Stopwatch();

        /// <summary>
        /// Dernière demande de build en attente.
        /// </summary>
        private volatile Func<BaseChart> _pendingBuildChart;

        /// <summary>
        /// Mode interactif — pas de re-build pendant zoom/pan.
        /// volatile — lu par RenderLoop.
        /// </summary>
        private volatile bool _interactiveMode = false;

        // ==================== API PUBLIQUE ====================

        /// <summary>Dispatcher WPF pour BeginInvoke sur UI thread</summary>
        private readonly Dispatcher _dispatcher;

        /// <summary>Nom du chart — pour logs Debug</summary>
        private readonly string _chartName;

        /// <summary>
        /// Dernier BaseChart build — null si pas encore. Le thread-render
        /// écrit ici après chaque build réussi.
        /// </summary>
        public BaseChart LastBuiltChart { get; private set; }

        /// <summary>
        /// Callback invoqué sur le thread UI avec le chart construit.
        /// </summary>
        public Action<BaseChart> OnChartBuilt { get; set; }

        // ==================== CONSTRUCTEUR ====================

        /// <summary>
        /// Constructeur.
        /// </summary>
        public ChartRenderBridge(string chartName, Dispatcher dispatcher)
        {
            _chartName = chartName ?? throw new ArgumentNullException(nameof(chartName));
            _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        }

        // ==================== DÉMARRAGE ====================

        /// <summary>
        /// Démarre le thread RenderLoop dédié.
        /// </summary>
        public void Start()
        {
            // A bridge can be started only once; a second call throws, even after Stop.
            if (_renderThread != null) throw new InvalidOperationException("Start() déjà appelé.");

            _renderThread = new Thread(RenderLoop)
            {
                Name = "ChartRender_" + _chartName,
                IsBackground = true,
                // PAS TimeCritical — BuildChart est coûteux, laisser à la scheduler
                Priority = ThreadPriority.BelowNormal
            };
            _renderThread.Start();

            DebugHelper.Log(DebugLevel.Info, "ChartRenderBridge", $"▶️ Worker démarré: {_renderThread.Name}");
        }

        // ==================== API RENDU ====================

        /// <summary>
        /// Demande un nouveau build. LOCKLESS via volatile+SemaphoreSlim(1).
        /// </summary>
        public void RequestRender(Func<BaseChart> buildChart)
        {
            // Requests are dropped after Stop or while in interactive mode. They are not queued
            // for later.
            if (_disposing || buildChart == null) return;

            // ✅ Mode interactif : pas de build ChartDirector pendant zoom/pan.
            if (_interactiveMode) return;

            // Only the most recent request is kept; a newer delegate overwrites any older one that
            // has not been built yet.
            _pendingBuildChart = buildChart;

            try
            {
                // The semaphore has a maximum count of 1. The check avoids most full-semaphore
                // exceptions, and the catch covers the race between the check and the release.
                if (_signal.CurrentCount == 0)
                    _signal.Release();
            }
            catch (SemaphoreFullException) { /* semaphore déjà signalé */ }
        }

        /// <summary>
        /// Active/désactive le mode interactif (bloque/débloque RenderLoop).
        /// </summary>
        public void SetInteractiveMode(bool active)
        {
            // Entering interactive mode does not stop a build already in progress. That chart will
            // still be delivered to the UI.
            _interactiveMode = active;

            DebugHelper.Log(DebugLevel.Info, "ChartRenderBridge",
                $"{(active ? "🔍" : "▶️")} Mode {(active ? "interactif" : "live")} — {_chartName}");
        }

        /// <summary>
        /// Arrêt propre (attente max 2 s de la fin du RenderLoop).
        /// </summary>
        public void Stop()
        {
            if (_disposing) return;
            // The flag is set before the release, so the loop sees it as soon as it wakes and
            // exits.
            _disposing = true;

            try { _signal.Release(); } catch { /* déjà disposé */ }
            // This waits at most 2 s. If a build is still running after that, the thread keeps
            // going in the background.
            _renderThread?.Join(2000);
        }

        /// <summary>
        /// Dispose complet.
        /// </summary>
        public void Dispose()
        {
            Stop();
            // The semaphore is disposed after Stop. A loop still waiting on it ends through the
            // ObjectDisposedException catch.
            try { _signal.Dispose(); } catch { }
        }

        // ==================== LOGIQUE INTERNE : RenderLoop ====================

        /// <summary>
        /// Thread dédié au build ChartDirector.
        /// </summary>
        private void RenderLoop()
        {
            while (!_disposing)
            {
                // Bloque jusqu'à wakeup (première demande ou re-dessin périodique)
                try { _signal.Wait(); }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, "ChartRenderBridge",
                        $"Signal.Wait() exception: {ex.Message}");
                    break;
                }

                if (_disposing) break;
                // A wakeup during interactive mode is consumed, but the pending delegate is kept,
                // so the next wakeup after interactive mode ends can still build it.
                if (_interactiveMode) continue; // skip si pendant zoom/pan

                // === THROTTLE : respecte l'intervalle adaptatif ===
                var captured = _pendingBuildChart;
                // The request is taken and cleared in two steps. A request arriving between them
                // is lost, but its own release still wakes the loop.
                _pendingBuildChart = null;
                if (captured == null) continue;

                // 1er build immédiat. Les suivants throttle adaptatif.
                var elapsedSinceLast = (DateTime.Now - _lastRenderTime).TotalMilliseconds;
                // Interval = clamp(smoothed build time × Multiplier, Min, Max). For example, a 40
                // ms build gives 120 ms; a 5 ms build gives 33 ms; a 200 ms build gives 500 ms.
                var dynamicInterval = Math.Min(MaxIntervalMs,
                                       Math.Max(MinIntervalMs, _lastDrawMs * Multiplier));

                // The first build passes immediately, because the elapsed time since
                // DateTime.MinValue is huge.
                if (elapsedSinceLast < dynamicInterval)
                {
                    // Re-queue pour plus tard
                    // (Note: réutilise captured — on ne re-crée pas le delegate chaque fois)
                    _pendingBuildChart = captured;
                    // Sleeping blocks this thread, including against Stop. Stop's 2 s join covers
                    // this, since the sleep is at most MaxIntervalMs.
                    Thread.Sleep((int)(dynamicInterval - elapsedSinceLast));
                    // Force wakeup pour reprendre
                    try { if (_signal.CurrentCount == 0) _signal.Release(); } catch { }
                    continue;
                }

                // === BUILD ChartDirector sur ce thread ===
                _lastRenderTime = DateTime.Now;
                _sw.Restart();

                BaseChart freshChart = null;
                try
                {
                    freshChart = captured();   // ChartDirector composition CPU-bound
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, "ChartRenderBridge",
                        $"BuildChart exception [{_chartName}]: {ex.Message}");
                    // A failed build is logged and skipped; the finally block still updates the
                    // smoothed time first.
                    continue;
                }
                finally
                {
                    _sw.Stop();
                    var elapsedMs = _sw.Elapsed.TotalMilliseconds;
                    // This is an exponential average weighted 30% toward the new build. For
                    // example, 10 ms then a 100 ms build gives 37 ms.
                    _lastDrawMs = (_lastDrawMs * 0.7) + (elapsedMs * 0.3); // lissage

                    DebugHelper.Log(DebugLevel.Debug, "ChartRenderBridge",
                        $"⏱ [{_chartName}] Build: {elapsedMs:F1}ms " +
                        $"lissé: {_lastDrawMs:F1}ms " +
                        $"next: {Math.Min(MaxIntervalMs, Math.Max(MinIntervalMs, _lastDrawMs * Multiplier)):F0}ms");
                }

                // A delegate that returns null produces nothing for the UI.
                if (freshChart == null) continue;

                // Stocke le dernier build (visible à la fois Ui thread + thread-render)
                LastBuiltChart = freshChart;

                // Transfert vers le thread UI
                var capturedChart = freshChart;
                // The handover is queued at Background priority, so input and layout are handled
                // first. Several charts can be queued if the UI falls behind.
                _dispatcher.BeginInvoke(
                    DispatcherPriority.Background,
                    new Action(() => CommitToGui(capturedChart)));
            }

            DebugHelper.Log(DebugLevel.Info, "ChartRenderBridge", "⏹ RenderLoop terminé: " + _renderThread.Name);
        }

        /// <summary>
        /// Invoqué sur le thread UI. Transmet le chart à OnChartBuilt.
        /// </summary>
        private void CommitToGui(BaseChart chart)
        {
            // Charts queued before Stop are discarded if they arrive after the bridge has begun
            // shutting down.
            if (_disposing) return;
            try
            {
                // Exceptions from the callback are logged rather than rethrown, so they do not
                // reach the dispatcher.
                OnChartBuilt?.Invoke(chart);
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Warning, "ChartRenderBridge",
                    $"CommitToGui exception [{_chartName}]: {ex.Message}");
            }
        }

        // ==================== HELPERS ====================

        /// <summary>Tick (ms) dernier build — lissé</summary>
        public double LastDrawMs => _lastDrawMs;

        /// <summary>Interval effectivement utilisé pour throttle</summary>
        public double CurrentIntervalMs => Math.Min(MaxIntervalMs,
                                                     Math.Max(MinIntervalMs, _lastDrawMs * Multiplier));
        /// <summary>Mode interactif actif?</summary>
        public bool IsInteractiveMode => _interactiveMode;
        /// <summary>État dispose</summary>
        public bool IsDisposed => _disposing;
    }
}
