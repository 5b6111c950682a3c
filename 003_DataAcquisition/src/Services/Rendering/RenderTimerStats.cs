/*
 * Holds the figures ChartRenderTimer writes at the end of each tick that had a snapshot, and
 * formats them for its periodic log line; values are overwritten in place each time.
 */
namespace DataAcquisition.Services.Rendering
{
    /// <summary>
    /// Statistiques du timer de rendu (dernier tick, moyennes, FPS réel).
    /// </summary>
    public sealed class RenderTimerStats
    {
        public long TotalTicks { get; set; }
        public int RegisteredCharts { get; set; }
        public int RenderedLastTick { get; set; }
        public int SkippedLastTick { get; set; }
        public double LastTickDurationMs { get; set; }
        public double AverageTickDurationMs { get; set; }
        public double ActualFps { get; set; }
        public long LastSnapshotSequence { get; set; }
        public long AutoRemovedCharts { get; set; }

        /// <summary>
        /// Leaves out AutoRemovedCharts; durations and FPS are shown to one decimal.
        /// </summary>
        public override string ToString()
        {
            return $"Tick #{TotalTicks} | " +
                   $"Charts: {RegisteredCharts} actifs " +
                   $"({RenderedLastTick} rendus, {SkippedLastTick} skippés) | " +
                   $"Tick: {LastTickDurationMs:F1}ms avg: {AverageTickDurationMs:F1}ms | " +
                   $"FPS: {ActualFps:F1} | " +
                   $"Snapshot: #{LastSnapshotSequence}";
        }
    }
}
