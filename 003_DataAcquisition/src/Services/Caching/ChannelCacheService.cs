/*
 * Keeps an in-memory list of NI-DAQ channel names for each task name, each stored with the local
 * time it was written. Reads go through GetCachedChannels under one lock. The loading methods run
 * the blocking INIDeviceService calls on the thread pool with Task.Run, then write the result
 * under the same lock and return a fresh read of the cache. The device service is fetched from the
 * service provider on first use rather than in the constructor. Only a non-empty entry counts as a
 * cache hit, so a task whose entry is an empty list is loaded again from the device on the next
 * lookup.
 */
using DataAcquisition.Helpers;
using DataAcquisition.Services.NI;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace DataAcquisition.Services.Caching
{
    /// <summary>
    /// Service de cache intelligent pour les canaux NI-DAQ avec synchronisation silencieuse
    /// </summary>
    public class ChannelCacheService : IChannelCacheService
    {
        private readonly IServiceProvider _serviceProvider;
        /// <summary>
        /// Keyed by task name with the default string comparer, so lookups are ordinal and
        /// case-sensitive. Each value pairs the channel list with the time it was stored. Entries
        /// are replaced whole and never mutated in place, so a read-only view handed out earlier
        /// keeps showing the list it wrapped.
        /// </summary>
        private readonly Dictionary<string, (List<string> Channels, DateTime LastRefreshed)> _channelCache;

        // Propriété lazy pour obtenir INIDeviceService
        private INIDeviceService? _niDeviceService;
        /// <summary>
        /// Looked up on first access and then reused. GetRequiredService throws if no
        /// INIDeviceService is registered, and every caller reaches this property from inside its
        /// own try block.
        /// </summary>
        private INIDeviceService NiDeviceService
        {
            get
            {
                if (_niDeviceService == null)
                {
                    _niDeviceService = _serviceProvider.GetRequiredService<INIDeviceService>();
                }
                return _niDeviceService;
            }
        }

        /// <summary>
        /// Guards every read and write of _channelCache. It is never held across an await or a
        /// device call, so a slow device call cannot block cache readers.
        /// </summary>
        private readonly object _lock = new();

        public ChannelCacheService(IServiceProvider serviceProvider)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _channelCache = new Dictionary<string, (List<string>, DateTime)>();

            DebugHelper.Log(DebugLevel.Info, "ChannelCacheService", "ChannelCacheService créé");
        }

        /// <summary>
        /// Récupère les canaux en cache pour une tâche
        /// </summary>
        public IReadOnlyList<string> GetCachedChannels(string taskName)
        {
            lock (_lock)
            {
                // Wraps the stored list in a read-only view rather than copying it. An unknown
                // task gets a new empty list rather than null.
                return _channelCache.ContainsKey(taskName)
                    ? _channelCache[taskName].Channels.AsReadOnly()
                    : new List<string>().AsReadOnly();
            }
        }

        /// <summary>
        /// Obtient la dernière date de rafraîchissement pour une tâche
        /// </summary>
        public DateTime GetLastRefreshed(string taskName)
        {
            lock (_lock)
            {
                // DateTime.MinValue means the task has never been stored. Stored times come from
                // DateTime.Now, so they are local time.
                return _channelCache.ContainsKey(taskName)
                    ? _channelCache[taskName].LastRefreshed
                    : DateTime.MinValue;
            }
        }

        /// <summary>
        /// Récupère les canaux de manière silencieuse sans déclencher le dialog Click
        /// Utilisé pour les recherches automatiques pour éviter les boucles infinies
        /// </summary>
        public async Task<IReadOnlyList<string>> GetChannelsForTaskAsync_Silent(string taskName)
        {
            // A null or empty name returns an empty list at once and touches neither the cache nor
            // the device.
            if (string.IsNullOrEmpty(taskName))
            {
                return new List<string>().AsReadOnly();
            }

            // 1. Essayer de récupérer depuis le cache
            var cachedChannels = GetCachedChannels(taskName);

            // An entry holding zero channels falls through to a device load, just as a missing
            // entry does.
            if (cachedChannels.Any())
            {
                DebugHelper.Log(DebugLevel.Debug, "ChannelCacheService",
                    $"(Silent) Canaux récupérés depuis le cache pour: {taskName}");
                return cachedChannels;
            }

            // 2. Charger silencieusement depuis NI-DAQ
            try
            {
                DebugHelper.Log(DebugLevel.Debug, "ChannelCacheService",
                    $"(Silent) Chargement des canaux depuis NI-DAQ pour: {taskName}");

                // Errors from the device call are logged inside the lambda and turned into null.
                // That null is then stored as an empty list, so this path does not reach the outer
                // catch.
                var channels = await Task.Run(() =>
                {
                    try
                    {
                        return NiDeviceService.GetChannelNamesForTaskSilent(taskName, false);
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("ChannelCacheService", ex,
                            $"(Silent) Erreur récupération channels pour '{taskName}'");
                        return null;
                    }
                });

                lock (_lock)
                {
                    // Overwrites any existing entry. A null result becomes an empty list, stamped
                    // with the current time.
                    _channelCache[taskName] = (channels?.ToList() ?? new List<string>(), DateTime.Now);
                }

                var channelCount = channels?.Count ?? 0;
                DebugHelper.Log(DebugLevel.Debug, "ChannelCacheService",
                    $"(Silent) {channelCount} canaux chargés pour {taskName}");

                // Returns a fresh read instead of the local result, so the caller gets the same
                // read-only view that later cache hits will return.
                return GetCachedChannels(taskName);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ChannelCacheService", ex,
                    $"(Silent) Erreur chargement canaux pour {taskName}");

                lock (_lock)
                {
                    _channelCache[taskName] = (new List<string>(), DateTime.Now);
                }

                return new List<string>().AsReadOnly();
            }
        }

        /// <summary>
        /// Force une re-récupération des canaux, en ignorant et en effaçant le cache.
        /// </summary>
        public async Task<IReadOnlyList<string>> ForceRefreshChannelsAsync(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                return new List<string>().AsReadOnly();
            }

            try
            {
                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"Force refresh (cache cleared) for task: {taskName}");

                // Passes true where the other loaders pass false, and has no inner try. A device
                // error therefore reaches the outer catch.
                var channels = await Task.Run(() =>
                {
                    return NiDeviceService.GetChannelNamesForTask(taskName, true);
                });

                lock (_lock)
                {
                    // The entry is replaced only after a successful call. On failure the catch
                    // returns an empty list and leaves the previous entry as it was.
                    _channelCache[taskName] = (channels?.ToList() ?? new List<string>(), DateTime.Now);
                }

                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"Force refresh result: {channels?.Count ?? 0} channels");

                return GetCachedChannels(taskName);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ChannelCacheService", ex, $"Error force refreshing channels for {taskName}");
                return new List<string>().AsReadOnly();
            }
        }

        /// <summary>
        /// Récupère les canaux avec cache manuel - méthode SILENTE pour tous les cas
        /// </summary>
        public async Task<IReadOnlyList<string>> GetChannelsForTaskAsync(string taskName)
        {
            // Follows the same flow as GetChannelsForTaskAsync_Silent, but calls
            // GetChannelNamesForTask and logs at Info level.
            if (string.IsNullOrEmpty(taskName))
            {
                return new List<string>().AsReadOnly();
            }

            // 1. Essayer de récupérer depuis le cache
            var cachedChannels = GetCachedChannels(taskName);

            if (cachedChannels.Any())
            {
                DebugHelper.Log(DebugLevel.Debug, "ChannelCacheService",
                    $"Canaux récupérés depuis le cache pour: {taskName}");
                return cachedChannels;
            }

            // 2. Charger silencieusement depuis NI-DAQ
            try
            {
                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"Chargement des canaux depuis NI-DAQ pour: {taskName}");

                var channels = await Task.Run(() =>
                {
                    try
                    {
                        return NiDeviceService.GetChannelNamesForTask(taskName, false);
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.LogException("ChannelCacheService", ex,
                            $"⚠️ Erreur récupération channels pour '{taskName}'");
                        return null;
                    }
                });

                // Mettre en cache
                lock (_lock)
                {
                    _channelCache[taskName] = (channels?.ToList() ?? new List<string>(), DateTime.Now);
                }

                var channelCount = channels?.Count ?? 0;
                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"Canaux chargés pour {taskName}: {channelCount} canaux");

                return GetCachedChannels(taskName);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ChannelCacheService", ex,
                    $"❌ Erreur chargement canaux pour {taskName}");

                // Mettre en cache une liste vide pour éviter les erreurs répétées
                lock (_lock)
                {
                    // Stores an empty entry stamped with the current time. Because empty entries
                    // are not cache hits, the next call still tries the device.
                    _channelCache[taskName] = (new List<string>(), DateTime.Now);
                }

                return new List<string>().AsReadOnly();
            }
        }

        /// <summary>
        /// Rafraîchit manuellement les canaux d'une tâche
        /// </summary>
        public async Task RefreshChannelsAsync(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                return;
            }

            try
            {
                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"Rafraîchissement manuel des canaux pour: {taskName}");

                // Always goes to the device, ignoring what is cached. It replaces the entry on
                // success, and on failure it only logs, keeping the old entry.
                var channels = await Task.Run(() =>
                {
                    return NiDeviceService.GetChannelNamesForTask(taskName, false);
                });

                lock (_lock)
                {
                    _channelCache[taskName] = (channels?.ToList() ?? new List<string>(), DateTime.Now);
                }

                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"Canaux rafraîchis pour {taskName}: {channels?.Count ?? 0} canaux");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ChannelCacheService", ex, $"Erreur rafraîchissement canaux pour {taskName}");
            }
        }

        /// <summary>
        /// Précharge les canaux pour les tâches les plus utilisées
        /// </summary>
        public async Task PreloadCommonTasksAsync(IEnumerable<string> commonTaskNames)
        {
            // Select is lazy. Nothing starts until WhenAll enumerates it, and then one
            // GetChannelsForTaskAsync call starts per name, so device loads can run in parallel. A
            // null sequence throws ArgumentNullException. A duplicate name may load twice, and the
            // last write wins.
            var preloadTasks = commonTaskNames.Select(async taskName =>
            {
                try
                {
                    await GetChannelsForTaskAsync(taskName);
                }
                catch (Exception ex)
                {
                    // Each load catches its own errors, so one failing name does not fault the
                    // WhenAll or stop the others.
                    DebugHelper.LogException("ChannelCacheService", ex,
                        $"Échec préchargement canaux pour {taskName}");
                }
            });

            await Task.WhenAll(preloadTasks);
            DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                "Préchargement des tâches communes terminé");
        }

        /// <summary>
        /// Vérifie si les canaux d'une tâche sont en cache
        /// </summary>
        public bool HasCachedChannels(string taskName)
        {
            lock (_lock)
            {
                // True only for an entry holding at least one channel. Empty entries left by
                // failed loads count as not cached.
                return _channelCache.ContainsKey(taskName) && _channelCache[taskName].Channels.Any();
            }
        }

        /// <summary>
        /// Charge les canaux ET la task pour une tâche donnée à l'ouverture du panel
        /// </summary>
        public async Task<bool> PreloadTaskChannelsAsync(string taskName)
        {
            if (string.IsNullOrEmpty(taskName))
            {
                DebugHelper.Log(DebugLevel.Warning, "ChannelCacheService",
                    "Impossible de précharger: nom de tâche vide");
                return false;
            }

            try
            {
                DebugHelper.Log(DebugLevel.Info, "ChannelCacheService",
                    $"🔄 Préchargement des canaux ET task pour: {taskName}");

                // Charger les canaux
                var channels = await Task.Run(() =>
                {
                    // Channels are loaded and cached first, and only then is the task loaded.
                    return NiDeviceService.GetChannelNamesForTask(taskName, false);
                });

                // Mettre en cache
                lock (_lock)
                {
                    _channelCache[taskName] = (channels?.ToList() ?? new List<string>(), DateTime.Now);
                }

                DebugHelper.Log(DebugLevel.Debug, "ChannelCacheService",
                    $"✅ Canaux mis en cache pour {taskName}: {channels?.Count ?? 0} canaux");

                // Charger aussi la task
                var loadedTask = await Task.Run(() =>
                {
                    return NiDeviceService.LoadOrReuseTask(taskName, false);
                });

                // The result reflects only the task load. If LoadOrReuseTask returns null, the
                // channels cached above stay in place but false is returned.
                if (loadedTask != null)
                {
                    DebugHelper.Log(DebugLevel.Debug, "ChannelCacheService",
                        $"✅ Task préchargée pour {taskName}");
                    return true;
                }

                DebugHelper.Log(DebugLevel.Warning, "ChannelCacheService",
                    $"⚠️ Task load échoué pour {taskName}");
                return false;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ChannelCacheService", ex,
                    $"❌ Erreur inattendue préchargement pour {taskName}");

                lock (_lock)
                {
                    // Any exception from either step lands here, including one thrown after the
                    // channels were cached, so a good entry can be overwritten with an empty one.
                    _channelCache[taskName] = (new List<string>(), DateTime.Now);
                }
                return false;
            }
        }

        /// <summary>
        /// Erreur de chargement des canaux NI-DAQ
        /// </summary>
        public class DaqLoadException : Exception
        {
            public DaqLoadException(string message, Exception? innerException = null)
                : base(message, innerException) { }
        }
    }
}
