/*
 * Declares a collector of DeferredError entries, with a collection mode that can be switched on
 * and off, a pending count, helpers for DAQ and channel errors, and FlushErrors returning the
 * queued list.
 */
using System.Collections.Generic;
using DataAcquisition.Services.Handling;

namespace DataAcquisition.Services.Errors
{
    public interface IDeferredErrorService
    {
        bool IsCollectionMode { get; }
        int PendingErrorCount { get; }
        /// <summary>
        /// Severity is Warning when the caller leaves it out.
        /// </summary>
        void AddError(string title, string message, ErrorSeverity severity = ErrorSeverity.Warning);
        void AddDaqError(string taskName, string errorMessage);
        void AddChannelError(string taskName, string errorMessage);
        List<DeferredError> FlushErrors();
        void EnableCollectionMode();
        void DisableCollectionMode();
        void ClearErrors();
    }
}
