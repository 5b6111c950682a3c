using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;

namespace DataAcquisition.Helpers
{
    /// <summary>
    /// Helper de débogage centralisé avec timestamp haute précision et logging fichier.
    /// Thread-safe, performant, avec contrôle granulaire par catégorie et contrôle par nature.
    /// </summary>
    /// <summary>
    /// Helper de débogage ultra-performant avec filtrage par catégorie ET par niveau
    /// </summary>
    public static class DebugHelper
    {
        // ===== CONFIGURATION GLOBALE =====
        /// <summary>Niveau minimum global (filtre avant même le check de catégorie)</summary>
        public static DebugLevel MinLevel { get; set; } = DebugLevel.Trace;
        
        /// <summary>Catégories désactivées</summary>
        private static readonly HashSet<string> _disabledCategories = new HashSet<string>(StringComparer.Ordinal)
        {
            "App",
            "AppSelectionVM",
            "ApplicationSettingsViewModel",
            "BaseChartSettingsView",
            "BaseChartSettingsViewModel",
            "BaseChartViewModel",
            "ChannelCacheService",
            "ChannelConfigItem",
            "ChartRendererFactory",
            "ChartRenderTimer",
            "ChartSettingsDialog",
            "ChartViewModelFactory",
            "ChartWindowView",
            "DataAcquisitionService",
            "DockManager",
            "DebugHelper",
            "FFTChartDirectorRenderer",
            "FFTChartViewModel",
            "FFTChartSettingsViewModel",
            "KeyphasorSynchronizer",
            "MainWindow",
            "MainWindowViewModel",
            "NavigationService",
            "NIDeviceService",
            "OrbitChartDirectorRenderer",
            "OrbitChartSettingsView",
            "OrbitChartViewModel",
            "OrbitSignalProcessor",
            "PeakDetector",
            "PanelManagement",
            "PauseManagerService",
            "PowerMeterChartViewModel",
            "ProjectManagerService",
            "ProjectSettings",
            "ProcessingEngine",
            "PowerManagementService",
            "ProcessingPipelineService",
            "RunnerUnbalanceChartViewModel",
            "SignalBroadcaster",
            "StatisticsProcessor",
            "TaskCacheService",
            "TdmsRecordingService",
            "TIFWaveformChartViewModel",
            "TimeChartDirectorRenderer",
            "TimeChartSettingsViewModel",
            "TimeChartViewModel",
            "TimeHistoryChartViewModel",
            "TimeSignalProcessor",
            "TrendChartDirectorRenderer",
            "TrendChartSettingsViewModel",
            "TrendChartViewModel",
            "TrendTable",
            "TrendTableViewModel",
            "UnifiedCache",
            "VirtualSignalCalculator",
            "WindowLayoutService",
            "WindowManager",
            "WorkspaceViewModel",
            "ZIndex"
        };

        // ===== LOGGING FICHIER =====
        private static readonly object _fileLock = new object();
        /// <summary>
        /// Set true only by InitializeDailyLogFile after a writer is opened; every failure path
        /// resets it to false together with the initialized and session flags.
        /// </summary>
        private static bool _fileLogEnabled = false;
        private static bool _isInitialized = false;
        
        // Gestion des fichiers journaliers
        private static DateTime _currentLogDate = DateTime.MinValue;
        /// <summary>
        /// True between a written start separator and a written end separator; it keeps each
        /// session from being opened or closed twice in the file.
        /// </summary>
        private static bool _sessionActive = false;
        
        // ✅ NOUVEAU v2.16.0 : Niveaux activés pour le fichier
        private static readonly HashSet<DebugLevel> _fileLogLevels = new HashSet<DebugLevel>
        {
            DebugLevel.Error,
            DebugLevel.Critical,
            DebugLevel.Info
        };
        
        // ✅ NOUVEAU v2.16.0 : Niveaux "Détaillés" (tous sauf Trace)
        private static readonly HashSet<DebugLevel> _detailedLogLevels = new HashSet<DebugLevel>
        {
            DebugLevel.Info,
            DebugLevel.Warning,
            DebugLevel.Error,
            DebugLevel.Critical,
            DebugLevel.Debug
        };
        
        // ✅ v2.17.0 : Alias public pour DebugLogConsole (binding)
        public static string CurrentLogDirectory => _currentLogDirectory;
        /// <summary>
        /// Holds today's file path once initialization has run; stays null until
        /// InitializeDailyLogFile computes it.
        /// </summary>
        public static string CurrentLogFilePath => _currentLogFilePath;
        
        /// <summary>
        /// Indique si le logging fichier est actuellement actif.
        /// Permet d'éviter les appels coûteux (évaluation des arguments) quand le log ne serait pas écrit.
        /// </summary>
        public static bool IsFileLoggingEnabled => _fileLogEnabled;
        
        /// <summary>
        /// Niveaux actuellement actifs pour le log fichier (lecture seule).
        /// </summary>
        public static IEnumerable<DebugLevel> CurrentFileLogLevels => _fileLogLevels.ToList();
        
        // ===== IMPLÉMENTATION THREAD-SAFE =====
        private static StreamWriter _logFileWriter;
        /// <summary>
        /// Null until the first InitializeFileLogging; CleanupOldLogs, GetLogFiles and the other
        /// path helpers check for it before touching the disk.
        /// </summary>
        private static string _currentLogDirectory;
        private static string _currentLogFilePath;
        /// <summary>
        /// Read by WriteSessionEndSeparator to compute the session duration, so it must be set
        /// before the end separator is written.
        /// </summary>
        private static DateTime _sessionStartTime;
        /// <summary>
        /// Its callback calls Flush, which takes _fileLock, so a tick never interleaves with a
        /// write or a file switch.
        /// </summary>
        private static Timer _flushTimer;

        // ===== MÉTHODE PRINCIPALE =====
        /// <summary>
        /// Vérifie si un log doit être émis pour une catégorie et un niveau donnés.
        /// Utilisez cette méthode pour éviter les appels coûteux aux méthodes Log quand le log ne serait pas écrit.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsEnabled(string category, DebugLevel level = DebugLevel.Info)
        {
            // The global minimum is checked first, so a level below it is never logged even for an
            // enabled category or file level.
            if (level < MinLevel)
                return false;
            // A category outside the disabled set passes on its own, even when file logging is
            // off.
            bool viaConsole = !_disabledCategories.Contains(category);
            // File output depends only on the level set, not on the category, so a disabled
            // category can still reach the file.
            bool viaFile = _fileLogEnabled && _fileLogLevels.Contains(level);
            return viaConsole || viaFile;
        }

        /// <summary>
        /// Log avec contrôle par catégorie ET par niveau
        /// </summary>
        public static void Log(
            DebugLevel level,
            string category,
            string message,
            [CallerMemberName] string memberName = "",
            [CallerLineNumber] int lineNumber = 0)
        {
            // Same filter as IsEnabled, repeated here so callers that skip IsEnabled still pay
            // only this cost for a filtered message.
            if (level < MinLevel) return;

            bool categoryAllows = !_disabledCategories.Contains(category);
            bool fileAllows = _fileLogEnabled && _fileLogLevels.Contains(level);

            // Only after this does the method build a timestamp and format a string, so rejected
            // messages cost no allocation.
            if (!categoryAllows && !fileAllows) return;

            string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
            string levelIcon = GetLevelIcon(level);

            string fullMessage;
            // Trace and Debug get the caller member and line; higher levels keep a shorter line.
            if (level <= DebugLevel.Debug)
            {
                fullMessage = $"{timestamp} {levelIcon} [{category}] {message} ({memberName}:{lineNumber})";
            }
            else
            {
                fullMessage = $"{timestamp} {levelIcon} [{category}] {message}";
            }

            // Only the file is written; an enabled category with no matching file level produces
            // no output in this method.
            if (fileAllows)
            {
                // The day check comes before the write, so the first message after midnight opens
                // the new daily file instead of going into yesterday's.
                CheckDayChange();
                WriteToFile(fullMessage);
            }
        }

        /// <summary>
        /// Raccourci pour logger une exception
        /// </summary>
        public static void LogException(string category, Exception ex, string context = "")
        {
            if (ex == null) return;

            string message = string.IsNullOrEmpty(context)
                ? $"Exception: {ex.Message}"
                : $"{context}: {ex.Message}";

            // The message line goes through the normal filters; the stack and inner exception
            // lines below depend only on the file settings for Error, not on MinLevel or the
            // category.
            Log(DebugLevel.Error, category, message);

            // If error-level file logging is enabled, also write the stack trace
            if (_fileLogEnabled && _fileLogLevels.Contains(DebugLevel.Error))
            {
                CheckDayChange();
                string timestamp = DateTime.Now.ToString("HH:mm:ss.fff");
                // Reuses the same timestamp so the stack and inner lines sort beside their
                // message.
                WriteToFile($"{timestamp} ❌ [{category}] Stack: {ex.StackTrace}");

                if (ex.InnerException != null)
                {
                    // Only one level of inner exception is written; deeper nested exceptions are
                    // not recorded.
                    WriteToFile($"{timestamp} ❌ [{category}] Inner: {ex.InnerException.Message}\n   {ex.InnerException.StackTrace}");
                }
            }
        }

        // ===== CONTRÔLE PAR CATÉGORIE =====
        /// <summary>
        /// Active ou désactive une catégorie de logs
        /// </summary>
        public static void SetCategoryEnabled(string category, bool enabled)
        {
            // The disabled set is a plain HashSet without a lock, so changes here are not
            // synchronized with threads that call Log.
            if (enabled)
            {
                _disabledCategories.Remove(category);
            }
            else
            {
                _disabledCategories.Add(category);
            }

            // Logged after the change, so enabling DebugHelper's own category makes this message
            // pass the category filter.
            Log(DebugLevel.Info, "DebugHelper",
                $"Catégorie '{category}' {(enabled ? "activée" : "désactivée")}");
        }

        // ===== CONTRÔLE PAR NIVEAU =====
        /// <summary>
        /// ✅ CORRIGÉ v2.16.0 : Active le mode "Détaillé" pour le log fichier
        /// Active : Critical, Error, Warning, Info, Debug
        /// Exclut seulement : Trace
        /// </summary>
        public static void EnableDetailedLogging()
        {
            // The set is cleared and refilled under the file lock so that a file write running in
            // parallel never sees it half rebuilt.
            lock (_fileLock)
            {
                _fileLogLevels.Clear();
                foreach (var level in _detailedLogLevels)
                {
                    _fileLogLevels.Add(level);
                }

                // Log is called while the lock is held; the lock is re-entrant, so the nested
                // WriteToFile takes it again on the same thread.
                Log(DebugLevel.Info, "DebugHelper",
                    $"✅ Detailed logging ENABLED: {string.Join(", ", _fileLogLevels.OrderBy(l => l))}");
            }
        }

        /// <summary>
        /// ✅ CORRIGÉ v2.16.0 : Active le mode "Minimum" pour le log fichier
        /// DISABLED par défaut
        /// </summary>
        public static void DisableDetailedLogging()
        {
            lock (_fileLock)
            {
                // Restores the startup set of Error, Critical and Info, the same as the
                // _fileLogLevels initializer.
                _fileLogLevels.Clear();
                _fileLogLevels.Add(DebugLevel.Error);
                _fileLogLevels.Add(DebugLevel.Critical);
                _fileLogLevels.Add(DebugLevel.Info);
                
                Log(DebugLevel.Info, "DebugHelper",
                    $"✅ Detailed logging DISABLED");
            }
        }

        /// <summary>
        /// ✅ NOUVEAU v2.16.0 : Ajoute un niveau spécifique pour le log fichier
        /// </summary>
        public static void AddFileLogLevel(DebugLevel level)
        {
            lock (_fileLock)
            {
                // HashSet.Add returns false for a duplicate, so adding a level that is already
                // present logs nothing.
                if (_fileLogLevels.Add(level))
                {
                    Log(DebugLevel.Info, "DebugHelper",
                        $"➕ Niveau ajouté: {level}");
                }
            }
        }

        /// <summary>
        /// ✅ NOUVEAU v2.16.0 : Retire un niveau spécifique du log fichier
        /// </summary>
        public static void RemoveFileLogLevel(DebugLevel level)
        {
            lock (_fileLock)
            {
                // Ne pas permettre de retirer Error et Critical (critique)
                if (level == DebugLevel.Error || level == DebugLevel.Critical)
                {
                    // Error or Critical can be removed only while more than two levels are active;
                    // with two or fewer the call is refused.
                    if (_fileLogLevels.Count <= 2)
                    {
                        Log(DebugLevel.Warning, "DebugHelper",
                            $"⚠️ Impossible de retirer {level} — minimum Error+Critical requis");
                        return;
                    }
                }

                // Removing a level that is absent returns false, so nothing is logged.
                if (_fileLogLevels.Remove(level))
                {
                    Log(DebugLevel.Info, "DebugHelper",
                        $"➖ Niveau retiré: {level}");
                }
            }
        }

        /// <summary>
        /// ✅ SIMPLIFIÉ v2.16.0 : Définit manuellement les niveaux à logger dans le fichier
        /// Error et Critical sont TOUJOURS inclus automatiquement
        /// </summary>
        public static void SetFileLogLevels(params DebugLevel[] levels)
        {
            lock (_fileLock)
            {
                // An empty or null-free empty array leaves only Error and Critical once
                // EnsureMinimumLevels runs.
                _fileLogLevels.Clear();
                
                foreach (var level in levels)
                {
                    _fileLogLevels.Add(level);
                }

                // Toujours garantir Error et Critical
                EnsureMinimumLevels();

                Log(DebugLevel.Info, "DebugHelper",
                    $"📊 File log levels: {string.Join(", ", _fileLogLevels.OrderBy(l => l))}");
            }
        }

        /// <summary>
        /// ✅ v2.16.0 : Vérifie si un niveau spécifique est activé pour le log fichier
        /// </summary>
        public static bool IsFileLogLevelEnabled(DebugLevel level)
        {
            // Read without the lock, so it can see the set while another thread is changing it.
            return _fileLogLevels.Contains(level);
        }

        /// <summary>
        /// ✅ v2.16.0 : Garantit que Error et Critical sont toujours présents
        /// </summary>
        private static void EnsureMinimumLevels()
        {
            _fileLogLevels.Add(DebugLevel.Error);
            _fileLogLevels.Add(DebugLevel.Critical);
        }

        // ===== CONFIGURATION LOGGING FICHIER =====
        /// <summary>
        /// Initialise le logging dans un fichier journalier.
        /// Chaque jour = nouveau fichier "DataAcquisition_yyyyMMdd.log".
        /// Sessions multiples dans le même fichier, séparées par des lignes "---".
        /// Fonction idempotente : ne réinitialise pas si le répertoire n'a pas changé.
        /// </summary>
        public static void InitializeFileLogging(string logDirectory = null)
        {
            try
            {
                lock (_fileLock)
                {
                    // Null, empty or whitespace falls back to %AppData%\DataAcquisition\Logs; any
                    // other path is trimmed so that " C:\x " and "C:\x" count as the same
                    // directory.
                    string newDir = string.IsNullOrWhiteSpace(logDirectory)
                        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                       "DataAcquisition", "Logs")
                        : logDirectory.Trim();

                    // On the first call _currentLogDirectory is null, so this is true and a full
                    // setup runs.
                    bool directoryChanged = _currentLogDirectory != newDir;

                    // ✅ IDEMPOTENCE : Ne rien faire si le répertoire est déjà configuré et identique
                    if (_isInitialized && _fileLogEnabled && !directoryChanged)
                    {
                        // Vérifier que le fichier existe encore (au cas où)
                        if (!File.Exists(_currentLogFilePath))
                        {
                            // Le fichier n'existe plus → recréer
                            _logFileWriter = null;
                            // Resets the session flag so the recreated file gets a new start
                            // separator; the old writer is dropped without being closed.
                            _sessionActive = false;
                            // InitializeDailyLogFile sees a null writer and opens a fresh file in
                            // append mode, writing its header because the file no longer exists.
                            InitializeDailyLogFile();
                        }
                        // Returning here also skips cleanup and the timer restart, since both
                        // already ran for this directory.
                        return; // Déjà idempotent
                    }

                    // ✅ RÉINITIALISATION PROPRE si changement de répertoire
                    if (_fileLogEnabled && _logFileWriter != null)
                    {
                        // Écrire le séparateur de session de fin dans l'ancien fichier
                        if (directoryChanged)
                        {
                            // The end separator is written only when the directory really changes;
                            // on re-init into the same directory the writer is closed without one,
                            // and the session flag is cleared so a new start separator follows.
                            WriteSessionEndSeparator();
                        }
                        // The writer must be closed before the directory changes, or the old file
                        // handle stays open.
                        FlushAndCloseWriter();
                    }

                    // Stored before InitializeDailyLogFile because that method builds the file
                    // path from this field.
                    _currentLogDirectory = newDir;

                    // Créer le répertoire si nécessaire
                    if (!Directory.Exists(_currentLogDirectory))
                    {
                        // CreateDirectory also creates missing parent folders; if it throws, the
                        // catch below turns file logging off.
                        Directory.CreateDirectory(_currentLogDirectory);
                    }

                    // Initialiser le fichier du jour
                    InitializeDailyLogFile();

                    // Nettoyer les anciens logs
                    CleanupOldLogs(30);

                    // Démarrer le timer de flush périodique
                    StartFlushTimer();
                }
            }
            catch (Exception)
            {
                // Any failure leaves the logger inactive; Log then writes nothing to the file
                // until initialization succeeds again.
                _fileLogEnabled = false;
                _isInitialized = false;
                _sessionActive = false;
            }
        }

        /// <summary>
        /// Reconfigure le répertoire de logs en cours d'exécution (changement de dossier depuis les Settings).
        /// </summary>
        public static void ReconfigureLogging(string newLogDirectory)
        {
            // Before any successful initialization this behaves the same as InitializeFileLogging,
            // including the default-directory fallback for a blank path.
            if (!_isInitialized)
            {
                InitializeFileLogging(newLogDirectory);
                return;
            }

            // ✅ Si le répertoire est identique, ne rien faire (idempotent)
            try
            {
                lock (_fileLock)
                {
                    // Unlike InitializeFileLogging there is no blank check here: null throws and
                    // is caught below, and an empty string becomes a directory that differs from
                    // the current one.
                    string newDir = newLogDirectory.Trim();
                    if (_currentLogDirectory == newDir)
                    {
                        // Same directory after trimming: the current writer and session are kept
                        // as they are.
                        return;
                    }

                    // Si on change de répertoire, terminer l'ancienne session proprement
                    WriteSessionEndSeparator();
                    // The old writer is closed before re-initialization so the new call finds no
                    // open writer and does not close it a second time.
                    FlushAndCloseWriter();

                    // Clearing the flag stops InitializeFileLogging from taking its "already
                    // configured" shortcut.
                    _fileLogEnabled = false;
                    // Calling it inside the held lock is allowed because Monitor locks are
                    // re-entrant on the same thread.
                    InitializeFileLogging(newDir);
                }
            }
            catch (Exception ex)
            {
                // If file logging is disabled by now, this error reaches only the file-free path
                // and may be lost.
                Log(DebugLevel.Error, "DebugHelper", $"❌ Erreur reconfiguration: {ex.Message}");
            }
        }

        /// <summary>
        /// Arrête proprement le logging fichier (à appeler à la fermeture de l'application).
        /// </summary>
        public static void ShutdownFileLogging()
        {
            try
            {
                lock (_fileLock)
                {
                    // Disabled first so that messages arriving during shutdown are rejected
                    // instead of opening a new daily file.
                    _fileLogEnabled = false;
                    // The timer is stopped before the writer is closed so a tick cannot flush a
                    // disposed writer.
                    StopFlushTimer();

                    // Écrire le séparateur de fin de session
                    WriteSessionEndSeparator();

                    FlushAndCloseWriter();

                    // File logging is already off, so this message never reaches the file.
                    Log(DebugLevel.Info, "DebugHelper", "✅ File logging arrêté");
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        // ===== GESTION DES FICHIERS JOURNALIERS =====
        /// <summary>
        /// Initialise ou réinitialise le fichier de log pour le jour courant.
        /// Un nouveau fichier est créé chaque jour : DataAcquisition_yyyyMMdd.log
        /// </summary>
        private static void InitializeDailyLogFile()
        {
            try
            {
                // Déterminer le fichier pour aujourd'hui
                _currentLogDate = DateTime.Today;
                // The file name uses the local date; for example 27 March 2026 gives
                // DataAcquisition_20260327.log.
                string logFileName = $"DataAcquisition_{_currentLogDate:yyyyMMdd}.log";
                _currentLogFilePath = Path.Combine(_currentLogDirectory, logFileName);

                // Checked before the writer is opened, because opening in append mode creates the
                // file and would hide that it is new.
                bool fileIsNew = !File.Exists(_currentLogFilePath);

                // Si un writer existe déjà pour ce jour, ne rien faire
                if (_logFileWriter != null)
                {
                    // Comparing full paths keeps the same writer when the file did not change, so
                    // no second session separator is written.
                    string currentFilePath = (_logFileWriter.BaseStream as FileStream)?.Name;
                    if (currentFilePath != null && Path.GetFullPath(currentFilePath) == Path.GetFullPath(_currentLogFilePath))
                    {
                        return; // Déjà ouvert pour le bon fichier
                    }
                }

                // Fermer l'ancien writer s'il y en a un
                FlushAndCloseWriter();

                // Créer le nouveau writer en mode append
                _logFileWriter = new StreamWriter(_currentLogFilePath, append: true, Encoding.UTF8)
                {
                    AutoFlush = false // On gère le flush manuellement via timer
                };

                // Set only after the writer was created; if the constructor throws, the flags stay
                // off through the catch.
                _fileLogEnabled = true;
                _isInitialized = true;

                // Écrire l'en-tête uniquement si c'est un nouveau fichier
                if (fileIsNew)
                {
                    // The header goes only into a newly created file; later sessions on the same
                    // day append below the existing content.
                    WriteDailyFileHeader();
                }

                // Écrire un séparateur de session
                WriteSessionStartSeparator();
            }
            catch (Exception)
            {
                // A failure leaves no usable writer; any writer left from before was already
                // closed above.
                _fileLogEnabled = false;
                _isInitialized = false;
                _sessionActive = false;
            }
        }

        /// <summary>
        /// Vérifie si on a changé de jour et crée un nouveau fichier si besoin.
        /// Doit être appelé avant chaque écriture de log.
        /// </summary>
        private static void CheckDayChange()
        {
            // This first check runs without the lock so the common same-day case takes no lock per
            // message.
            if (_currentLogDate == DateTime.Today)
                return;

            lock (_fileLock)
            {
                // Double-check après lock (un autre thread a peut-être déjà changé le fichier)
                if (_currentLogDate == DateTime.Today)
                    return;

                // Fermer l'ancien fichier
                WriteSessionEndSeparator();
                // The session is ended in yesterday's file before it is closed;
                // InitializeDailyLogFile then starts a new session in today's file.
                FlushAndCloseWriter();

                // Ouvrir le nouveau fichier du jour
                InitializeDailyLogFile();
            }
        }

        /// <summary>
        /// Ferme et libère le StreamWriter courant.
        /// </summary>
        private static void FlushAndCloseWriter()
        {
            // Returns quietly so it can be called on any path, including after shutdown.
            if (_logFileWriter == null)
                return;

            try
            {
                _logFileWriter.Flush();
                _logFileWriter.Close();
                _logFileWriter.Dispose();
            }
            catch
            {
                // Ignore
            }
            finally
            {
                // The reference and the session flag are reset even when Flush or Close throws, so
                // the next initialization always opens a new writer and a new session.
                _logFileWriter = null;
                _sessionActive = false;
            }
        }

        // ===== TIMER DE FLUSH PÉRIODIQUE =====
        private const int FLUSH_INTERVAL_MS = 2000; // 2 secondes

        /// <summary>
        /// Démarre le timer de flush périodique en background (remplace les flushes synchrones).
        /// </summary>
        private static void StartFlushTimer()
        {
            // Any earlier timer is disposed first, so re-initialization never leaves two timers
            // flushing.
            StopFlushTimer();
            // First tick after 2 s, then every 2 s; at most about 2 s of buffered lines can be
            // lost on a crash.
            _flushTimer = new Timer(_ => Flush(), null, FLUSH_INTERVAL_MS, FLUSH_INTERVAL_MS);
        }

        /// <summary>
        /// Arrête le timer de flush périodique.
        /// </summary>
        private static void StopFlushTimer()
        {
            _flushTimer?.Dispose();
            _flushTimer = null;
        }

        /// <summary>
        /// ✅ NOUVEAU v2.16.0 : Force un flush immédiat du buffer fichier vers le disque
        /// Utile avant les opérations critiques ou Message Box d'erreur
        /// </summary>
        public static void Flush()
        {
            lock (_fileLock)
            {
                try
                {
                    // Errors are swallowed so that a flush from the timer thread never throws.
                    _logFileWriter?.Flush();
                }
                catch (Exception)
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Écrit dans le fichier de log avec gestion thread-safe du jour courant.
        /// </summary>
        private static void WriteToFile(string message)
        {
            lock (_fileLock)
            {
                try
                {
                    // Does nothing when the writer is null, as after shutdown or a failed
                    // initialization.
                    if (_logFileWriter?.BaseStream != null)
                    {
                        _logFileWriter.WriteLine(message);
                    }
                }
                catch (Exception)
                {
                    // Ignore
                }
            }
        }

        /// <summary>
        /// Écrit un séparateur de début de session dans le fichier de log.
        /// </summary>
        private static void WriteSessionStartSeparator()
        {
            // Skipped when a session is already active, so repeated initialization on the same
            // writer does not write a second start banner.
            if (_logFileWriter == null || _sessionActive) return;

            _sessionStartTime = DateTime.Now;
            string timestamp = _sessionStartTime.ToString("yyyy-MM-dd HH:mm:ss");

            _logFileWriter.WriteLine();
            _logFileWriter.WriteLine(new string('-', 80));
            _logFileWriter.WriteLine($"SESSION DÉMARRÉE: {timestamp}");
            _logFileWriter.WriteLine(new string('-', 80));
            _logFileWriter.WriteLine();

            // Flushed at once so the session start is on disk even if the process ends before the
            // next timer tick.
            _logFileWriter.Flush();
            _sessionActive = true;
        }

        /// <summary>
        /// Écrit un séparateur de fin de session dans le fichier de log.
        /// </summary>
        private static void WriteSessionEndSeparator()
        {
            if (_logFileWriter == null || !_sessionActive) return;

            var endTime = DateTime.Now;
            string timestamp = endTime.ToString("yyyy-MM-dd HH:mm:ss");

            _logFileWriter.WriteLine();
            _logFileWriter.WriteLine(new string('-', 80));
            _logFileWriter.WriteLine($"SESSION TERMINÉE: {timestamp}");

            // The duration is shown only when a start time was ever recorded.
            if (_sessionStartTime != DateTime.MinValue)
            {
                TimeSpan duration = endTime - _sessionStartTime;
                // One hour or more gives hours with one decimal, for example 5400 s gives "1.5
                // heures"; one minute or more gives whole minutes, for example 150 s gives "150"
                // rounded to "3 minutes"... 150 s is 2.5 min and F0 rounds it to "3 minutes";
                // below that it gives whole seconds.
                string durationStr = duration.TotalHours >= 1
                    ? $"{duration.TotalHours:F1} heures"
                    : duration.TotalMinutes >= 1
                        ? $"{duration.TotalMinutes:F0} minutes"
                        : $"{duration.TotalSeconds:F0} secondes";
                _logFileWriter.WriteLine($"Durée: {durationStr}");
            }

            _logFileWriter.WriteLine(new string('-', 80));
            _logFileWriter.WriteLine();

            _logFileWriter.Flush();
            // Cleared after the banner so a later end call for the same session writes nothing.
            _sessionActive = false;
        }

        /// <summary>
        /// Écrit l'en-tête du fichier de log journalier.
        /// </summary>
        private static void WriteDailyFileHeader()
        {
            if (_logFileWriter == null) return;

            var today = DateTime.Now;
            // The header date uses the French culture no matter what the machine culture is,
            // giving day and month names in French.
            var cultureInfo = System.Globalization.CultureInfo.GetCultureInfo("fr-FR");
            string dateStr = today.ToString("dddd d MMMM yyyy", cultureInfo);

            _logFileWriter.WriteLine(new string('=', 80));
            _logFileWriter.WriteLine($"FICHIER DE LOG JOURNALIER - {dateStr}");
            _logFileWriter.WriteLine(new string('=', 80));
            _logFileWriter.WriteLine($"Créé le: {today:yyyy-MM-dd HH:mm:ss}");
            _logFileWriter.WriteLine($"Application: DataAcquisition");
            // Records the file levels that were active when the file was created; changes later in
            // the day are not reflected here.
            _logFileWriter.WriteLine($"Niveaux fichier: {string.Join(", ", _fileLogLevels.OrderBy(l => l))}");
            _logFileWriter.WriteLine(new string('=', 80));
            _logFileWriter.WriteLine();

            _logFileWriter.Flush();
        }

        /// <summary>
        /// Nettoie les anciens fichiers de log (fichiers journaliers "DataAcquisition_yyyyMMdd.log").
        /// </summary>
        public static void CleanupOldLogs(int daysToKeep = 30)
        {
            try
            {
                if (!Directory.Exists(_currentLogDirectory))
                    return;

                // Uses whole days: with 30 days kept on 27 March 2026 the cutoff is 25 February
                // 2026, and a file named for that day is kept while older ones are deleted.
                var cutoffDate = DateTime.Now.AddDays(-daysToKeep).Date;
                int deleted = 0;

                // Each ? matches exactly one character, so only names with eight characters after
                // the underscore are considered.
                foreach (var file in Directory.GetFiles(_currentLogDirectory, "DataAcquisition_????????.log"))
                {
                    // Extraire la date du nom de fichier (DataAcquisition_20260327.log → 20260327)
                    string fileNameNoExt = Path.GetFileNameWithoutExtension(file);
                    string datePart = fileNameNoExt.Length >= 8
                        ? fileNameNoExt.Substring(fileNameNoExt.Length - 8)
                        : null;

                    // Names whose eight characters are not a valid yyyyMMdd date are left
                    // untouched.
                    if (datePart != null && DateTime.TryParseExact(datePart, "yyyyMMdd", null,
                            System.Globalization.DateTimeStyles.None, out DateTime fileDate))
                    {
                        if (fileDate < cutoffDate)
                        {
                            try
                            {
                                // A file that cannot be deleted, for example because it is still
                                // open, is skipped and the loop continues.
                                File.Delete(file);
                                deleted++;
                            }
                            catch
                            {
                                // Ignore
                            }
                        }
                    }
                }

                if (deleted > 0)
                {
                    // Called inside InitializeFileLogging while the lock is held, which is allowed
                    // because the lock is re-entrant.
                    Log(DebugLevel.Info, "DebugHelper", $"🗑️ {deleted} log(s) supprimé(s) (> {daysToKeep}j)");
                }
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Ouvre l'explorateur Windows sur le répertoire des logs.
        /// </summary>
        public static void OpenLogDirectory()
        {
            try
            {
                if (Directory.Exists(_currentLogDirectory))
                {
                    Process.Start("explorer.exe", _currentLogDirectory);
                }
                else
                {
                    Log(DebugLevel.Warning, "DebugHelper", "📂 Répertoire logs introuvable");
                }
            }
            catch (Exception ex)
            {
                Log(DebugLevel.Error, "DebugHelper", $"❌ OpenLogDirectory: {ex.Message}");
            }
        }

        /// <summary>
        /// Retourne la liste de tous les fichiers de log existants dans le répertoire (format journalier).
        /// </summary>
        public static List<string> GetLogFiles()
        {
            var files = new List<string>();

            try
            {
                if (Directory.Exists(_currentLogDirectory))
                {
                    files.AddRange(Directory.GetFiles(_currentLogDirectory, "DataAcquisition_*.log"));
                    // Ordinal sort of the yyyyMMdd suffix matches date order, though the wider *
                    // pattern can also include other names that sort in between.
                    files.Sort(); // Tri alphabétique = tri chronologique avec le format yyyyMMdd
                }
            }
            catch (Exception)
            {
                // Ignore
            }

            return files;
        }

        /// <summary>
        /// Retourne le chemin du fichier de log du jour courant (format journalier).
        /// </summary>
        public static string GetCurrentDayLogFile()
        {
            if (string.IsNullOrEmpty(_currentLogDirectory))
                return null;

            // Built from today's date even when no file exists yet, unlike GetLogFileForDate which
            // returns null for a missing file.
            return Path.Combine(_currentLogDirectory, $"DataAcquisition_{DateTime.Today:yyyyMMdd}.log");
        }

        /// <summary>
        /// Retourne le chemin du fichier de log pour une date donnée.
        /// </summary>
        public static string GetLogFileForDate(DateTime date)
        {
            if (string.IsNullOrEmpty(_currentLogDirectory))
                return null;

            string filePath = Path.Combine(_currentLogDirectory, $"DataAcquisition_{date:yyyyMMdd}.log");
            // Returns null both when the directory is not configured and when no file exists for
            // that day.
            return File.Exists(filePath) ? filePath : null;
        }

        /// <summary>
        /// Affiche les statistiques de logging.
        /// </summary>
        public static void PrintStats()
        {
            int fileCount = 0;
            long totalSize = 0;

            try
            {
                if (Directory.Exists(_currentLogDirectory))
                {
                    var files = Directory.GetFiles(_currentLogDirectory, "DataAcquisition_*.log");
                    fileCount = files.Length;
                    foreach (var f in files)
                    {
                        totalSize += new FileInfo(f).Length;
                    }
                }
            }
            catch
            {
                // Ignore
            }

            Log(DebugLevel.Info, "DebugHelper",
                $"📊 File={(_fileLogEnabled ? "ON" : "OFF")} | " +
                $"Fichiers={fileCount} | Taille={totalSize / 1024}KB | " +
                $"Jour={_currentLogDate:yyyy-MM-dd} | Session={_sessionActive}");
        }

        // ===== HELPERS PRIVÉS =====
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static string GetLevelIcon(DebugLevel level)
        {
            // Any level outside the six named ones gets the generic icon.
            return level switch
            {
                DebugLevel.Trace    => "🔍",
                DebugLevel.Debug    => "🐛",
                DebugLevel.Info     => "ℹ️",
                DebugLevel.Warning  => "⚠️",
                DebugLevel.Error    => "❌",
                DebugLevel.Critical => "🔥",
                _ => "📝"
            };
        }
    }
}
