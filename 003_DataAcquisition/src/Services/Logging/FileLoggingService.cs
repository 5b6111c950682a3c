/*
 * Writes plain-text log files. The four level methods all go through WriteLog, which appends one
 * timestamped line to a daily AppLog file. LogException appends a multi-line block to a daily
 * CrashLog file instead. Both look up the target folder through GetLogDirectory on every write, so
 * a log path changed in the cached application configuration takes effect on the next entry. One
 * lock orders all writes, and every failure is swallowed, so logging never throws to its caller.
 */
using DataAcquisition.Services.Caching;
using System;
using System.IO;
using System.Text;

namespace DataAcquisition.Services.Logging
{
    public class FileLoggingService : ILoggingService, IDisposable
    {
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// LogException and WriteLog share this lock, so entries from different threads never
        /// interleave within a file.
        /// </summary>
        private readonly object _lock = new object();
        private readonly string _defaultLogDir;
        private bool _disposed;

        public FileLoggingService(IUnifiedCacheService unifiedCache)
        {
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));

            // Chemin par défaut : AppData + sous-dossier Logs
            _defaultLogDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "DataAcquisition",
                "Logs");

            // Créer le dossier par défaut au démarrage
            Directory.CreateDirectory(_defaultLogDir);
        }

        public string GetLogDirectory()
        {
            try
            {
                // Once disposed, the cache is not read any more, so the final message written by
                // Dispose lands in the default folder.
                if (_disposed) return _defaultLogDir;

                var dbLogPath = _unifiedCache.GetApplicationConfig()?.LogPath;

                if (!string.IsNullOrEmpty(dbLogPath))
                {
                    try
                    {
                        var folder = Path.GetDirectoryName(dbLogPath);
                        // LogPath is treated as a folder. A bare name with no directory part, such
                        // as "MyLogs", is placed under the default folder, giving
                        // AppData\DataAcquisition\Logs\MyLogs. A full path such as C:\Logs\App is
                        // used as it is.
                        if (string.IsNullOrEmpty(folder))
                        {
                            dbLogPath = Path.Combine(_defaultLogDir, dbLogPath);
                        }
                        // A configured folder that does not exist yet is created on first use. If
                        // that throws, the inner catch falls through to the default folder.
                        if (!Directory.Exists(dbLogPath))
                        {
                            Directory.CreateDirectory(dbLogPath);
                        }
                        return dbLogPath;
                    }
                    catch { }
                }
            }
            catch { }

            // Reached when the configuration is missing, LogPath is empty, or any step above
            // throws.
            return _defaultLogDir;
        }

        // =============================================
        // MÉTHODES STANDARD D'EXCEPTION
        // =============================================

        public void LogException(string source, Exception exception)
        {
            lock (_lock)
            {
                try
                {
                    // The file is named by the local date as yyyyMMdd, so each day gets its own
                    // crash file.
                    var path = Path.Combine(
                        GetLogDirectory(),
                        $"CrashLog_{DateTime.Now:yyyyMMdd}.txt");

                    var content = new StringBuilder();
                    content.AppendLine("═══════════════════════════════════════════════════════");
                    content.AppendLine($"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {source} Exception");
                    content.AppendLine("═══════════════════════════════════════════════════════");
                    // A null exception still produces a block, with NULL in each field.
                    content.AppendLine($"Type: {exception?.GetType().FullName ?? "NULL"}");
                    content.AppendLine($"Message: {exception?.Message ?? "NULL"}");
                    content.AppendLine($"Source: {exception?.Source ?? "NULL"}");
                    content.AppendLine($"StackTrace:\n{exception?.StackTrace ?? "NULL"}");

                    // Only the first inner exception is recorded; deeper ones are not walked.
                    if (exception?.InnerException != null)
                    {
                        content.AppendLine($"\nInnerException:");
                        content.AppendLine($"Type: {exception.InnerException.GetType().FullName}");
                        content.AppendLine($"Message: {exception.InnerException.Message}");
                        content.AppendLine($"StackTrace:\n{exception.InnerException.StackTrace}");
                    }

                    content.AppendLine();
                    File.AppendAllText(path, content.ToString());
                }
                catch { /* Silence total */ }
            }
        }

        public void LogError(string source, string message)
        {
            WriteLog("ERROR", source, message);
        }

        public void LogWarning(string source, string message)
        {
            WriteLog("WARN", source, message);
        }

        public void LogInfo(string source, string message)
        {
            WriteLog("INFO", source, message);
        }

        public void LogDebug(string source, string message)
        {
            WriteLog("DEBUG", source, message);
        }

        private void WriteLog(string level, string source, string message)
        {
            lock (_lock)
            {
                try
                {
                    var path = Path.Combine(
                        GetLogDirectory(),
                        $"AppLog_{DateTime.Now:yyyyMMdd}.txt");

                    var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    // Produces one line per entry, shaped as [timestamp] [WARN] [Source] text.
                    var logEntry = $"[{timestamp}] [{level}] [{source}] {message}{Environment.NewLine}";

                    File.AppendAllText(path, logEntry);
                }
                catch { /* Silence total */ }
            }
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // The flag is set before the final log call, so a second Dispose does nothing.
                _disposed = true;
                LogInfo("LoggingService", "Service de logging arrêté");
            }
        }
    }
}
