/*
 * Declares a logger with one method per level, each tagged with a source name, and a way to get
 * the log folder.
 */
using System;

namespace DataAcquisition.Services.Logging
{
    public interface ILoggingService
    {
        void LogException(string source, Exception exception);
        void LogError(string source, string message);
        void LogWarning(string source, string message);
        void LogInfo(string source, string message);
        void LogDebug(string source, string message);
        string GetLogDirectory();
    }
}
