using DataAcquisition.Services.Rendering;

namespace DataAcquisition.Services
{
    /// <summary>The charts' processing pipeline, which reads the signal buffers while acquiring.</summary>
    public partial class DataAcquisitionService
    {
        private ProcessingPipelineService _processingPipeline;

        /// <summary>
        /// Hands on the pipeline; App does it when it builds the pipeline, which may be while
        /// acquisition already runs, and then it starts at once.
        /// </summary>
        public void SetProcessingPipeline(ProcessingPipelineService pipeline)
        {
            _processingPipeline = pipeline;
            _processingPipeline?.SetSignalBuffers(_signalBuffers);
            if (IsRunning) _processingPipeline?.Start();
        }

        partial void OnAcquisitionStarted() => _processingPipeline?.Start();

        partial void OnAcquisitionStopped() => _processingPipeline?.Stop();
    }
}
