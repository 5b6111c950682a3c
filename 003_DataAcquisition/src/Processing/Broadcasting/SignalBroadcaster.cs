using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using DataAcquisition.DataStructures;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Processing.Statistics;
using DataAcquisition.Services.Processing;  // ✅ ChannelStatistics

namespace DataAcquisition.Processing.Broadcasting
{
    /// <summary>
    /// Broadcaster temps réel optimisé.
    /// 
    /// OPTIMISATIONS v2:
    /// - ArrayPool<double> pour les tampons temporaires de lecture
    /// - ReadSlidingWindow alloue uniquement les arrays nécessaires par fenêtre
    /// - _signalBuffers accédé en lecture seule (aucun lock)
    /// </summary>
    public class SignalBroadcaster : IDisposable
    {
        /// <summary>
        /// This dictionary is owned by the producer. The broadcaster only enumerates it and reads
        /// the buffers; it never adds or removes channels.
        /// </summary>
        private readonly ConcurrentDictionary<string, SignalBuffer> _signalBuffers;
        private readonly Timer _broadcastTimer;
        private StatisticsProcessor _statisticsProcessor;
        
        /// <summary>
        /// These flags are plain fields read from the timer thread without a barrier, so Stop can
        /// be followed by at most one more in-flight callback.
        /// </summary>
        private bool _isRunning;
        private bool _isDisposed;
        
        /// <summary>
        /// Every 500 ms gives the "twice a second" update rate. A tick that falls while the
        /// previous broadcast is still running is skipped, not queued.
        /// </summary>
        private const int BROADCAST_INTERVAL_MS = 500;
        
        private long _broadcastCount;
        private long _totalSamplesProcessed;
        
        private DateTime _lastMemoryLog = DateTime.MinValue;
        private const int MEMORY_LOG_INTERVAL_SECONDS = 30;
        
        // Empêche deux callbacks simultanés sur un timer dont l'intervalle
        // de callback (500 ms) peut être inférieur au temps de traitement.
        private int _broadcastInProgress = 0; // 0=idle, 1=running (Interlocked)

        /// <summary>
        /// Subscribers are called on the timer's thread-pool thread, not on the UI thread. Handlers
        /// that touch WPF controls must marshal to the Dispatcher.
        /// </summary>
        public event EventHandler<SignalSnapshotEventArgs> SignalSnapshotReady;
        
        private double _displayWindowSeconds = 10.0; // Mis à jour via SetDisplayWindow

        /// <summary>
        /// Met à jour la fenêtre de lecture en secondes (bornée entre 1 et 60).
        /// </summary>
        public void SetDisplayWindow(double seconds)
        {
            // The window is clamped to 1–60 seconds. For example, 0.2 becomes 1 and 120 becomes
            // 60. NaN is not caught by Math.Min and Math.Max and passes through unchanged.
            _displayWindowSeconds = Math.Max(1, Math.Min(seconds, 60));
        }
        
        /// <summary>
        /// snapshotSize is accepted but not stored. The window length comes from
        /// _displayWindowSeconds alone.
        /// </summary>
        public SignalBroadcaster(
            ConcurrentDictionary<string, SignalBuffer> signalBuffers,
            int snapshotSize = 2000,
            StatisticsProcessor statisticsProcessor = null)
        {
            _signalBuffers = signalBuffers ?? throw new ArgumentNullException(nameof(signalBuffers));
            _statisticsProcessor = statisticsProcessor;
            
            // The timer is created stopped (Infinite, Infinite) and is armed only by Start.
            _broadcastTimer = new Timer(BroadcastCallback, null, Timeout.Infinite, Timeout.Infinite);
        }
        
        public void SetStatisticsProcessor(StatisticsProcessor processor)
        {
            _statisticsProcessor = processor;
            DebugHelper.Log(DebugLevel.Info, "SignalBroadcaster",
                $"StatisticsProcessor {(processor != null ? "injecté" : "retiré")}");
        }
        
        public void Start()
        {
            if (_isRunning) { DebugHelper.Log(DebugLevel.Warning, "SignalBroadcaster", "⚠️ Déjà démarré"); return; }
            _isRunning = true;
            // The counters reset on every Start, so the totals logged by Stop cover only the
            // latest run.
            _broadcastCount = 0;
            _totalSamplesProcessed = 0;
            _broadcastTimer.Change(BROADCAST_INTERVAL_MS, BROADCAST_INTERVAL_MS);
        }
        
        public void Stop()
        {
            if (!_isRunning) return;
            _isRunning = false;
            _broadcastTimer.Change(Timeout.Infinite, Timeout.Infinite);
            DebugHelper.Log(DebugLevel.Info, "SignalBroadcaster",
                $"⏹️ Arrêté — Broadcasts: {_broadcastCount}, Samples: {_totalSamplesProcessed}");
        }
        
        private void BroadcastCallback(object state)
        {
            // This re-checks the flags because a callback may already be queued on the thread pool
            // when Stop or Dispose runs.
            if (_isDisposed || !_isRunning) return;

            // Guard : si le broadcast précédent est encore en cours, on skip ce tick.
            if (Interlocked.CompareExchange(ref _broadcastInProgress, 1, 0) != 0)
            {
                DebugHelper.Log(DebugLevel.Debug, "SignalBroadcaster", "⏭️ Broadcast skippé — précédent encore en cours");
                return;
            }

            try
            {
                BroadcastSnapshotOptimized();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("SignalBroadcaster", ex, "Erreur callback broadcast");
            }
            finally
            {
                // The flag is released in finally, so an exception in the broadcast cannot leave
                // every later tick skipped.
                Interlocked.Exchange(ref _broadcastInProgress, 0);
            }
        }
        
        /// <summary>
        /// Broadcast optimisé : ArrayPool + sliding window uniquement.
        /// 
        /// Pipeline :
        ///   Sur la fenêtre configurée (_displayWindowSeconds) :
        ///   → Ring-buffer → CopyTo(ArrayPool) → Statistiques → Événement → IHM
        /// </summary>
        private void BroadcastSnapshotOptimized()
        {
            if (_isDisposed || !_isRunning) return;
            
            // The delegate is copied into a local so that a subscriber leaving between the null
            // check and the invocation cannot cause a NullReferenceException.
            var handler = SignalSnapshotReady;
            if (handler == null) return;
            
            // Each subscriber is invoked separately below, so one handler that throws does not
            // stop the others from receiving the snapshot.
            var subscribers = handler.GetInvocationList();
            if (subscribers == null || subscribers.Length == 0) return;
            
            // A new dictionary is built on every tick, and subscribers keep whatever reference
            // they receive; nothing here reuses it afterwards.
            var signals = new Dictionary<string, SignalSegment>(_signalBuffers.Count);
            int totalSamples = 0;
            
            // ════════════════════════════════════════════════════════════════
            // LECTURE — accès direct sans lock
            // _signalBuffers est déjà un ConcurrentDictionary (thread-safe natif)
            // ════════════════════════════════════════════════════════════════
            foreach (var kvp in _signalBuffers)
            {
                string channelName = kvp.Key;
                SignalBuffer buffer = kvp.Value;
                
                if (buffer == null || buffer.Count == 0) continue;
                
                // ✅ Fenêtre configurée via SetDisplayWindow (_displayWindowSeconds)
                var segment = ReadSlidingWindow(channelName, buffer);
                if (!segment.IsEmpty) 
                { 
                    signals[channelName] = segment; 
                    totalSamples += segment.Length; 
                }
            }
            
            // When every buffer is empty, no event is raised and the broadcast counter is not
            // incremented.
            if (signals.Count == 0) return;
            
            // Only the timer callback increments these counters, and the _broadcastInProgress
            // guard keeps that to one thread at a time.
            _broadcastCount++;
            _totalSamplesProcessed += totalSamples;
            
            // ✅ STATISTIQUES (intégrées, pas besoin de Start()/Stop())
            Dictionary<string, ChannelStatistics> statistics = null;
            if (_statisticsProcessor != null)
            {
                // A statistics failure does not block the broadcast: subscribers then receive
                // Statistics as null and must handle that case.
                try
                {
                    statistics = _statisticsProcessor.ProcessSnapshot(signals);
                }
                catch (Exception statsEx)
                {
                    DebugHelper.LogException("SignalBroadcaster", statsEx,
                        "Erreur ProcessSnapshot — statistiques ignorées");
                }
            }
            
            // All subscribers share this same args instance and the same sample arrays, so a
            // handler that changes them affects every handler after it.
            var args = new SignalSnapshotEventArgs
            {
                Signals = signals,
                Statistics = statistics,  // ✅ UNIFIÉ
                Timestamp = DateTime.Now, // local, as the samples' times and the TDMS writer take it
                BroadcastNumber = _broadcastCount
            };
            
            DebugHelper.Log(DebugLevel.Debug, "SignalBroadcaster",
                $"📡 #{_broadcastCount} → {subscribers.Length} subscribers " +
                $"({signals.Count} signaux, {totalSamples} samples)");
            
            foreach (Delegate subscriber in subscribers)
            {
                try { ((EventHandler<SignalSnapshotEventArgs>)subscriber)(this, args); }
                catch (Exception subEx) { DebugHelper.LogException("SignalBroadcaster", subEx, $"Subscriber {subscriber.Target?.GetType().Name}"); }
            }
            
            // This runs only after a non-empty broadcast, so memory is not checked while no
            // channel has data.
            LogMemoryStatusPeriodically();
        }
        
        /// <summary>
        /// Lit les N dernières secondes (fenêtre configurée) avec ArrayPool.
        /// La fenêtre par défaut est de 10s, modifiable via SetDisplayWindow.
        /// </summary>
        private SignalSegment ReadSlidingWindow(string channelName, SignalBuffer buffer)
        {
            // Count is read twice, once here and once in the Min below. A producer may add samples
            // between the two reads, but windowSamples never exceeds the second value.
            if (buffer == null || buffer.Count == 0) return SignalSegment.Empty;
            
            // ✅ Fenêtre configurable via SetDisplayWindow
            int windowSamples = Math.Min((int)(buffer.SampleRate * _displayWindowSeconds), buffer.Count);
            // windowSamples can be 0 when the sample rate times the window is below 1, for example
            // at 0.05 Hz with a 10 s window.
            if (windowSamples == 0) return SignalSegment.Empty;
            
            // Rent may return a larger array than requested, so only the first windowSamples
            // entries are meaningful.
            double[] tempSamples    = ArrayPool<double>.Shared.Rent(windowSamples);
            DateTime[] tempTimestamps = ArrayPool<DateTime>.Shared.Rent(windowSamples);
            
            try
            {
                buffer.CopyLatestTo(tempSamples, tempTimestamps, windowSamples);
                
                // Exact-size arrays are copied out because the pooled arrays go back to the pool
                // in finally and could be overwritten by the next renter while subscribers still
                // hold the segment.
                var samples    = new double[windowSamples];
                var timestamps = new DateTime[windowSamples];
                Array.Copy(tempSamples,    samples,    windowSamples);
                Array.Copy(tempTimestamps, timestamps, windowSamples);
                
                // The pooled copy plus this exact-size copy gives two copies per channel per tick.
                // For example, 10 s at 10 kHz is 100,000 doubles and 100,000 DateTimes allocated
                // on each broadcast.
                return new SignalSegment(samples, timestamps, buffer.SampleRate);
            }
            finally
            {
                ArrayPool<double>.Shared.Return(tempSamples);
                ArrayPool<DateTime>.Shared.Return(tempTimestamps);
            }
        }
        
        private void LogMemoryStatusPeriodically()
        {
            var now = DateTime.UtcNow;
            if ((now - _lastMemoryLog).TotalSeconds < MEMORY_LOG_INTERVAL_SECONDS) return;
            _lastMemoryLog = now;
            
            // Memory is converted to decimal megabytes (÷1,000,000), not MiB.
            // GetTotalMemory(false) does not force a collection, so the figure can include garbage
            // not yet collected.
            long memUsedMB = GC.GetTotalMemory(false) / 1_000_000;
            if (memUsedMB > 400)
                DebugHelper.Log(DebugLevel.Warning, "SignalBroadcaster", $"⚠️ MÉMOIRE ÉLEVÉE: {memUsedMB}MB");
        }
        
        public void Dispose()
        {
            // Stop runs before the timer is disposed, so that no new tick starts a broadcast
            // against a disposing instance.
            if (_isDisposed) return;
            DebugHelper.Log(DebugLevel.Info, "SignalBroadcaster", "🗑️ Disposing...");
            
            Stop();
            
            try { _broadcastTimer?.Dispose(); }
            catch (Exception ex) { DebugHelper.LogException("SignalBroadcaster", ex, "Erreur dispose timer"); }
            
            // Clearing the event drops every subscriber reference, so handlers cannot keep the
            // broadcaster reachable or be invoked after Dispose.
            SignalSnapshotReady = null;
            _isDisposed = true;
            DebugHelper.Log(DebugLevel.Info, "SignalBroadcaster",
                $"✅ Disposé — Total broadcasts: {_broadcastCount}");
        }
        
        /// <summary>
        /// Classe interne pour gérer un lot de données emprunté depuis ArrayPool.
        /// Implémente le pattern "Rent/Return" pour éviter les GC Gen2.
        /// </summary>
        private class PooledSignalData
        {
            /// <summary>
            /// The _returned flag makes Return idempotent on a single thread only. It is not
            /// synchronized, so two threads calling Return at once could both return the arrays.
            /// </summary>
            private bool _returned = false;
            
            /// <summary>
            /// Samples alloués depuis ArrayPool<double> — à retourner après usage
            /// </summary>
            public double[] Samples { get; private set; }
            
            /// <summary>
            /// Timestamps correspondant aux samples.
            /// Null une fois les arrays retournés au pool.
            /// </summary>
            public DateTime[] Timestamps { get; private set; }
            
            public int Capacity { get; private set; }
            
            public int ActualCount { get; set; }
            
            /// <summary>
            /// Samples and Timestamps come from Rent and may be longer than the requested capacity.
            /// Capacity and ActualCount must be used as the logical length, not the array length.
            /// </summary>
            public PooledSignalData(int capacity)
            {
                Capacity = capacity;
                Samples = ArrayPool<double>.Shared.Rent(capacity);
                Timestamps = ArrayPool<DateTime>.Shared.Rent(capacity);
            }
            
            /// <summary>
            /// Retourne les arrays au pool pour réutilisation (C# 7.3 compatible)
            /// </summary>
            public void Return()
            {
                if (_returned) return;  // Éviter les doubles retours
                
                _returned = true;
                
                if (Samples != null)
                {
                    ArrayPool<double>.Shared.Return(Samples);
                    Samples = null;
                }
                
                if (Timestamps != null)
                {
                    ArrayPool<DateTime>.Shared.Return(Timestamps);
                    Timestamps = null;
                }
            }
        }
    }
}
