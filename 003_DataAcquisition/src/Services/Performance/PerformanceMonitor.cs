/*
 * Reports machine-wide processor load and available memory through two Windows performance
 * counters, and this process's own processor share from its accumulated processor time. The
 * constructor creates both counters right away. Stop disposes them and Start recreates them, and
 * GetMetrics reads them only while the running flag is set. GetCpuLoad keeps its previous sample
 * between calls, so each result covers the interval since the call before it.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DataAcquisition.Services.Performance
{
    public class PerformanceMonitor : IPerformanceMonitor
    {
        private PerformanceCounter? _cpuCounter;
        private PerformanceCounter? _memoryCounter;
        private bool _isRunning;

        public PerformanceMonitor()
        {
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            _memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            _isRunning = false;
        }

        public void Start()
        {
            if (!_isRunning)
            {
                _cpuCounter ??= new PerformanceCounter("Processor", "% Processor Time", "_Total");
                _memoryCounter ??= new PerformanceCounter("Memory", "Available MBytes");
                _isRunning = true;
            }
        }

        public void Stop()
        {
            if (_isRunning)
            {
                _isRunning = false;
                // Stop disposes the counters; a later Start creates them again.
                _cpuCounter?.Dispose();
                _memoryCounter?.Dispose();
                _cpuCounter = null;
                _memoryCounter = null;
            }
        }

        /// <summary>
        /// Before Start, or after Stop, this returns the fixed message instead of numbers; values
        /// are shown with two decimals, e.g. "CPU Usage: 12.50%".
        /// </summary>
        public string GetMetrics()
        {
            if (_isRunning)
            {
                var cpuUsage = _cpuCounter!.NextValue();
                var availableMemory = _memoryCounter!.NextValue();
                return $"CPU Usage: {cpuUsage:F2}%, Available Memory: {availableMemory:F2} MB";
            }
            return "Monitoring is not running.";
        }

        private double _cpuUsage;
        private TimeSpan _lastProcessorTime;
        private DateTime _lastProcessSample;

        /// <summary>The last value GetCPUUsage measured.</summary>
        public double CpuUsage => _cpuUsage;

        /// <summary>The machine's processor time, in percent, from the counter.</summary>
        public double GetCPUUsage() => _cpuUsage = _cpuCounter?.NextValue() ?? 0;

        /// <summary>
        /// Samples on a thread-pool thread; the result is also stored in the field that CpuUsage
        /// returns.
        /// </summary>
        public Task<double> GetCpuUsageAsync() => Task.Run(GetCPUUsage);

        /// <summary>
        /// After Stop the counter is null, so the value is 0; any other reading is held to the
        /// range 0..100.
        /// </summary>
        public double GetProcessorUsage() => Math.Clamp(GetCPUUsage(), 0, 100);

        /// <summary>This process's share of all processors since the previous call, in percent.</summary>
        public double GetCpuLoad()
        {
            var process = Process.GetCurrentProcess();
            DateTime now = DateTime.UtcNow;
            TimeSpan processorTime = process.TotalProcessorTime;
            // Milliseconds since the previous call; the sample time is UTC, so clock-zone changes
            // do not affect the gap.
            double elapsed = (now - _lastProcessSample).TotalMilliseconds;
            // The first call has no previous sample and returns 0. Example: 200 ms of processor
            // time over 1000 ms on 4 cores gives 200 / (1000 × 4) × 100 = 5 %.
            double load = _lastProcessSample == default || elapsed <= 0 ? 0
                : (processorTime - _lastProcessorTime).TotalMilliseconds / (elapsed * Environment.ProcessorCount) * 100;
            (_lastProcessorTime, _lastProcessSample) = (processorTime, now);
            // The raw ratio can exceed the range because of sampling jitter, so it is clamped to
            // 0..100.
            return Math.Clamp(load, 0, 100);
        }
    }
}
