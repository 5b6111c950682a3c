/*
 * Keeps an in-memory list of the NI-DAQmx task names reported by the acquisition service, so
 * lookups need not query the driver each time. RefreshAsync is the only place that calls the
 * service: it runs the synchronous GetAllTasksName on the thread pool, then replaces the list
 * contents under the shared lock. InitializeAsync and ReinitializeAsync wrap a refresh and set the
 * initialization flag. The lookup methods read the same list under that lock and match names with
 * ordinal, case-insensitive comparison. TaskExistsAsync is the one lookup that triggers a refresh
 * when a name is missing.
 */
using DataAcquisition.Helpers;
using DataAcquisition.Services;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace DataAcquisition.Services.Caching
{
    /// <summary>
    /// Service de cache asynchrone pour les tâches NI-DAQmx
    /// </summary>
    public class TaskCacheService : ITaskCacheService
    {
        /// <summary>
        /// Source of task names; it is only called inside RefreshAsync.
        /// </summary>
        private readonly IDataAcquisitionService _daqService;
        /// <summary>
        /// The list object itself is never replaced, only cleared and refilled, so it is mutated
        /// and read under _lock everywhere.
        /// </summary>
        private List<string> _cachedTasks = new List<string>();
        /// <summary>
        /// Stays at DateTime.MinValue until the first refresh attempt. It is then set to local time
        /// on success, failure or cancellation, so it records the last attempt rather than the last
        /// successful fetch.
        /// </summary>
        private DateTime _lastRefreshed = DateTime.MinValue;
        private readonly object _lock = new object();
        /// <summary>
        /// Guarded by _lock like the list and timestamp. IsFullyInitialized additionally requires
        /// at least one cached name.
        /// </summary>
        private bool _isInitialized = false;

        public IReadOnlyList<string> CachedTasks
        {
            get
            {
                lock (_lock)
                {
                    // A snapshot is copied under the lock, so a later refresh does not change
                    // what a caller already holding this view sees.
                    return new List<string>(_cachedTasks).AsReadOnly();
                }
            }
        }

        public DateTime LastRefreshed
        {
            get
            {
                lock (_lock)
                {
                    return _lastRefreshed;
                }
            }
        }

        public bool IsInitialized
        {
            get
            {
                lock (_lock)
                {
                    return _isInitialized;
                }
            }
        }

        public TaskCacheService(IDataAcquisitionService daqService)
        {
            // A null service is rejected here, so later calls to _daqService need no null check.
            _daqService = daqService ?? throw new ArgumentNullException(nameof(daqService));

            DebugHelper.Log(DebugLevel.Info, "TaskCacheService", "TaskCacheService créé");
        }

        /// <summary>
        /// Initialise le cache au démarrage
        /// </summary>
        public async Task InitializeAsync()
        {
            await InitializeAsync(CancellationToken.None);
        }

        /// <summary>
        /// The flag is set after the refresh on success. It is also set in both catch blocks before
        /// rethrowing, so IsInitialized reads true even after a failed or cancelled start.
        /// IsFullyInitialized then stays false only if the list is still empty.
        /// </summary>
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "TaskCacheService",
                    "🔄 Initialisation TaskCacheService...");

                cancellationToken.ThrowIfCancellationRequested();

                await RefreshAsync(cancellationToken);

                lock (_lock)
                {
                    _isInitialized = true;
                }

                DebugHelper.Log(DebugLevel.Info, "TaskCacheService",
                    $"✅ TaskCacheService initialisé avec {_cachedTasks.Count} tâches");
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning, "TaskCacheService",
                    "⚠️ Initialisation TaskCacheService annulée");
                // Setting the flag on cancellation too means callers waiting on IsInitialized are
                // not left waiting forever.
                lock (_lock)
                {
                    _isInitialized = true;
                }
                throw;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TaskCacheService", ex, "Erreur initialisation TaskCacheService");
                lock (_lock)
                {
                    _isInitialized = true;
                }
                throw;
            }
        }

        /// <summary>
        /// Rafraîchit la liste des tâches depuis NI-DAQmx
        /// </summary>
        public async Task RefreshAsync()
        {
            await RefreshAsync(CancellationToken.None);
        }

        /// <summary>
        /// The exception rethrown by the inner catch blocks is caught again by the outer ones. The
        /// outer ones stop the stopwatch, log the elapsed time and stamp _lastRefreshed before
        /// rethrowing once more to the caller.
        /// </summary>
        public async Task RefreshAsync(CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();

            try
            {
                DebugHelper.Log(DebugLevel.Info, "TaskCacheService",
                    "🔄 Rafraîchissement de la liste des tâches...");

                cancellationToken.ThrowIfCancellationRequested();

                List<string> freshTasks;
                try
                {
                    // The token passed to Task.Run only prevents the delegate from starting if
                    // cancellation was already requested. The checks inside come before and after
                    // the driver call and cannot interrupt GetAllTasksName while it runs.
                    freshTasks = await Task.Run(() =>
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var tasks = _daqService.GetAllTasksName();
                        cancellationToken.ThrowIfCancellationRequested();
                        return tasks;
                    }, cancellationToken);

                    // A null result is treated as "no tasks", so the cache is emptied rather than
                    // the refresh failing.
                    if (freshTasks == null)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "TaskCacheService",
                            "⚠️ GetAllTasksName() a retourné null");
                        freshTasks = new List<string>();
                    }
                }
                catch (OperationCanceledException)
                {
                    DebugHelper.Log(DebugLevel.Warning, "TaskCacheService",
                        "⚠️ Récupération des tâches NI-DAQmx annulée");
                    throw;
                }
                catch (Exception ex)
                {
                    DebugHelper.LogException("TaskCacheService", ex,
                        "Impossible de récupérer les tâches NI-DAQmx");
                    throw;
                }

                // A final check means a cancellation that arrives after a successful fetch still
                // discards the fresh names and keeps the old ones.
                cancellationToken.ThrowIfCancellationRequested();

                lock (_lock)
                {
                    // Clearing and refilling under one lock means readers never see a half-filled
                    // list. If the driver call failed, the exception propagates before this point,
                    // so a failed fetch keeps the previously cached names.
                    _cachedTasks.Clear();
                    _cachedTasks.AddRange(freshTasks);
                    // Local time, which GetDiagnosticInfo formats as yyyy-MM-dd HH:mm:ss.
                    _lastRefreshed = DateTime.Now;
                }

                sw.Stop();
                DebugHelper.Log(DebugLevel.Info, "TaskCacheService",
                    $"✅ Cache rafraîchi en {sw.ElapsedMilliseconds}ms: {freshTasks.Count} tâches disponibles");

                if (freshTasks.Any())
                {
                    DebugHelper.Log(DebugLevel.Debug, "TaskCacheService",
                        "Tâches disponibles: " + string.Join(", ", freshTasks));
                }
            }
            catch (OperationCanceledException)
            {
                sw.Stop();
                DebugHelper.Log(DebugLevel.Warning, "TaskCacheService",
                    $"⚠️ RefreshAsync annulé après {sw.ElapsedMilliseconds}ms");

                // Stamping the time on cancellation and error lets diagnostics show that a refresh
                // was attempted even though the list was left unchanged.
                lock (_lock)
                {
                    _lastRefreshed = DateTime.Now;
                }

                throw;
            }
            catch (Exception ex)
            {
                sw.Stop();
                DebugHelper.LogException("TaskCacheService", ex,
                    $"Erreur rafraîchissement du cache après {sw.ElapsedMilliseconds}ms");

                lock (_lock)
                {
                    _lastRefreshed = DateTime.Now;
                }

                throw;
            }
        }

        /// <summary>
        /// Réinitialise le cache (en cas de problème NI-DAQ)
        /// </summary>
        public async Task<bool> ReinitializeAsync()
        {
            return await ReinitializeAsync(CancellationToken.None);
        }

        /// <summary>
        /// The cache and flag are cleared before fetching. If the refresh then fails, the cache
        /// stays empty and the flag stays false, unlike a plain RefreshAsync which keeps the old
        /// names. Errors and cancellation are reported as false instead of being thrown.
        /// </summary>
        public async Task<bool> ReinitializeAsync(CancellationToken cancellationToken)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "TaskCacheService",
                    "🔄 Réinitialisation TaskCacheService...");

                cancellationToken.ThrowIfCancellationRequested();

                lock (_lock)
                {
                    _isInitialized = false;
                    _cachedTasks.Clear();
                }

                cancellationToken.ThrowIfCancellationRequested();

                // On success the list holds exactly what the driver returned, and GetTaskCount
                // below reads it under the lock.
                await RefreshAsync(cancellationToken);

                lock (_lock)
                {
                    _isInitialized = true;
                }

                DebugHelper.Log(DebugLevel.Info, "TaskCacheService",
                    $"✅ TaskCacheService réinitialisé avec {GetTaskCount()} tâches");

                return true;
            }
            catch (OperationCanceledException)
            {
                DebugHelper.Log(DebugLevel.Warning, "TaskCacheService",
                    "⚠️ Réinitialisation annulée");
                // Cancelled before or during the refresh: the cache may already have been cleared,
                // and IsInitialized is false.
                return false;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TaskCacheService", ex, "Erreur réinitialisation");
                return false;
            }
        }

        /// <summary>
        /// Vérifie si une tâche existe (non-bloquant)
        /// </summary>
        public bool ContainsTask(string taskName)
        {
            // Null and empty names are never looked up, so this returns false without taking the
            // lock.
            if (string.IsNullOrEmpty(taskName))
                return false;

            lock (_lock)
            {
                // OrdinalIgnoreCase means "Task1" matches a cached "TASK1". There is no refresh on
                // a miss, unlike TaskExistsAsync.
                return _cachedTasks.Any(t => string.Equals(t, taskName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Vérifie si une tâche existe (asynchrone)
        /// </summary>
        public async Task<bool> TaskExistsAsync(string taskName, CancellationToken cancellationToken)
        {
            // Every exception, including cancellation from the refresh, is logged and turned into
            // false. A caller therefore cannot tell "missing" from "could not check".
            try
            {
                if (string.IsNullOrEmpty(taskName))
                    return false;

                bool exists;
                lock (_lock)
                {
                    exists = _cachedTasks.Any(t => string.Equals(t, taskName, StringComparison.OrdinalIgnoreCase));
                }

                if (!exists)
                {
                    DebugHelper.Log(DebugLevel.Debug, "TaskCacheService",
                        $"Task '{taskName}' not found in cache, refreshing...");
                    // A miss costs one full driver query. If the refresh throws, the catch below
                    // returns false.
                    await RefreshAsync(cancellationToken);

                    lock (_lock)
                    {
                        // Checked again after the refresh, so a task created after the last cache
                        // fill is found on this call.
                        exists = _cachedTasks.Any(t => string.Equals(t, taskName, StringComparison.OrdinalIgnoreCase));
                    }
                }

                DebugHelper.Log(DebugLevel.Debug, "TaskCacheService",
                    $"TaskExistsAsync('{taskName}') = {exists}");

                return exists;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TaskCacheService", ex,
                    "Error checking task existence: " + taskName);
                return false;
            }
        }

        /// <summary>
        /// Récupère le nom exact d'une tâche (insensible à la casse)
        /// </summary>
        public string GetTaskByName(string taskName)
        {
            // Returns the name with the casing stored in the cache. For example, a query of
            // "task1" with "Task1" cached returns "Task1", and null when nothing matches.
            if (string.IsNullOrEmpty(taskName))
                return null;

            lock (_lock)
            {
                return _cachedTasks.FirstOrDefault(t =>
                    string.Equals(t, taskName, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Récupère la première tâche disponible
        /// </summary>
        public string GetFirstTask()
        {
            // Returns null when the cache is empty. Otherwise it returns the first name in the
            // order GetAllTasksName produced.
            lock (_lock)
            {
                return _cachedTasks.FirstOrDefault();
            }
        }

        /// <summary>
        /// Vérifie si le cache est complètement initialisé
        /// </summary>
        public bool IsFullyInitialized()
        {
            lock (_lock)
            {
                // Both conditions are read under one lock, so the answer reflects a single
                // consistent state. For example, initialized with zero tasks gives false.
                return _isInitialized && _cachedTasks.Any();
            }
        }

        /// <summary>
        /// Obtient le nombre de tâches en cache
        /// </summary>
        public int GetTaskCount()
        {
            lock (_lock)
            {
                return _cachedTasks.Count;
            }
        }

        /// <summary>
        /// Obtient des informations de diagnostic sur le cache
        /// </summary>
        public string GetDiagnosticInfo()
        {
            lock (_lock)
            {
                // Before any refresh the timestamp prints as 0001-01-01 00:00:00, which is
                // DateTime.MinValue.
                return $"TaskCache: {_cachedTasks.Count} tâches, " +
                       $"LastRefresh: {_lastRefreshed:yyyy-MM-dd HH:mm:ss}, " +
                       $"Initialized: {_isInitialized}";
            }
        }
    }
}
