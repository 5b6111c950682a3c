/*
 * Switches the process to sustained low-latency GC mode and starts a timer that requests a
 * generation-2 collection every 30 seconds. Dispose stops the timer and restores interactive mode.
 */
using System;
using System.Runtime;
using System.Threading;

namespace DataAcquisition.Services.Memory
{
    public class MemoryManager : IDisposable
    {
        private readonly Timer _gcTimer;
        private long _lastCollectionTicks;
        private const long GC_INTERVAL_TICKS = 30 * TimeSpan.TicksPerSecond; // 30 secondes

        public MemoryManager()
        {
            GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
            _gcTimer = new Timer(ForceGarbageCollection, null,
                TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
        }

        private void ForceGarbageCollection(object state)
        {
            var currentTicks = DateTime.UtcNow.Ticks;
            // _lastCollectionTicks starts at zero, so the first tick always collects. Later ticks
            // need more than 30 s to have passed since the last collection.
            if (currentTicks - _lastCollectionTicks > GC_INTERVAL_TICKS)
            {
                GC.Collect(2, GCCollectionMode.Optimized);
                // Waiting for finalizers between the two collections lets the second one reclaim
                // objects that those finalizers released.
                GC.WaitForPendingFinalizers();
                GC.Collect(2, GCCollectionMode.Optimized);
                _lastCollectionTicks = currentTicks;
            }
        }

        /// <summary>
        /// Managed heap size in whole megabytes, truncated: 52,428,800 bytes gives 50.
        /// </summary>
        public static long GetMemoryUsage() => GC.GetTotalMemory(false) / (1024 * 1024);

        public void Dispose()
        {
            _gcTimer?.Dispose();
            GCSettings.LatencyMode = GCLatencyMode.Interactive;
        }
    }
}
