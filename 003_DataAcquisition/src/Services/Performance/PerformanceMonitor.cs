using System;
using System.Diagnostics;

namespace DataAcquisition.Services.Performance
{
    public class PerformanceMonitor : IPerformanceMonitor
    {
        private PerformanceCounter? _cpuCounter;
        private PerformanceCounter? _memoryCounter;
        private bool _isRunning;

        public PerformanceMonitor()
        {
            // Counters are opened eagerly in the constructor, so a missing counter category throws
            // on construction.
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");
            _memoryCounter = new PerformanceCounter("Memory", "Available MBytes");
            _isRunning = false;
        }

        public void Start()
        {
            if (!_isRunning)
            {
                _isRunning = true;
            }
        }

        public void Stop()
        {
            if (_isRunning)
            {
                _isRunning = false;
                // Stop disposes the counters, so a later Start sets the flag again and GetMetrics
                // then reads disposed counters.
                _cpuCounter?.Dispose();
                _memoryCounter?.Dispose();
            }
        }

        public string GetMetrics()
        {
            if (_isRunning)
            {
                // The first NextValue of a rate counter such as CPU time returns 0; meaningful
                // values need an earlier sample.
                var cpuUsage = _cpuCounter!.NextValue();
                var availableMemory = _memoryCounter!.NextValue();
                return $"CPU Usage: {cpuUsage:F2}%, Available Memory: {availableMemory:F2} MB";
            }
            return "Monitoring is not running.";
        }
    }
}
