using System;
using System.Collections.Concurrent;
using System.Text;
using DataAcquisition.DataStructures;
using DataAcquisition.Services.Configuration;

namespace DataAcquisition.Processing.Caching
{
    /// <summary>
    /// Cache global thread-safe pour signaux traités par configuration de filtre.
    /// Partagé entre les charts pour éviter le retraitement du même signal avec le même filtre.
    /// 
    /// CACHEABLE: Oui - Singleton thread-safe via ConcurrentDictionary
    /// 
    /// Clé: "ChannelName_TaskName_FilterType_LowFreq_HighFreq"
    /// TTL: 2 secondes
    /// </summary>
    public class GlobalProcessedSignalCache
    {
        /// <summary>
        /// Entrée du cache avec timestamp
        /// </summary>
        private class CacheEntry
        {
            /// <summary>
            /// The segment is kept as handed to Add, and TryGet hands the same value back to every
            /// caller that asks within the expiry window.
            /// </summary>
            public SignalSegment Segment { get; set; }
            public DateTime Timestamp { get; set; }
        }
        
        /// <summary>
        /// Instance lazy singleton thread-safe
        /// </summary>
        private static readonly Lazy<GlobalProcessedSignalCache> _instance = 
            new Lazy<GlobalProcessedSignalCache>(() => new GlobalProcessedSignalCache());
        
        /// <summary>
        /// Singleton instance thread-safe
        /// </summary>
        public static GlobalProcessedSignalCache Instance => _instance.Value;
        
        /// <summary>
        /// This is a soft cap: Add removes at most one entry per call, and concurrent Adds can each
        /// pass the count check, so the size can briefly go past 200.
        /// </summary>
        private const int MAX_CACHE_SIZE = 200;
        /// <summary>
        /// Entries aged 2 seconds or more are treated as missing. They are removed only when TryGet
        /// looks them up again or when eviction picks them.
        /// </summary>
        private const int EXPIRATION_SECONDS = 2;
        
        /// <summary>
        /// Keys are compared case-sensitively and exactly, so two keys that differ only in
        /// frequency formatting are separate entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new ConcurrentDictionary<string, CacheEntry>();
        
        /// <summary>
        /// Constructeur privé (Singleton)
        /// </summary>
        private GlobalProcessedSignalCache() { }
        
        /// <summary>
        /// Tente de récupérer un signal traité du cache
        /// </summary>
        /// <param name="key">Clé du cache</param>
        /// <param name="value">Signal traité si trouvé</param>
        /// <returns>True si trouvé, False sinon</returns>
        public bool TryGet(string key, out SignalSegment value)
        {
            // Lookup and expiry are two separate steps. Another thread may replace the entry
            // between them, and the TryRemove below can then drop a fresh entry stored under the
            // same key.
            if (_cache.TryGetValue(key, out var entry))
            {
                if ((DateTime.UtcNow - entry.Timestamp).TotalSeconds < EXPIRATION_SECONDS)
                {
                    value = entry.Segment;
                    return true;
                }
                // Expiré : supprimer
                _cache.TryRemove(key, out _);
            }
            // Callers get SignalSegment.Empty rather than null on a miss, so they can test IsEmpty
            // without a null check.
            value = SignalSegment.Empty;
            return false;
        }
        
        /// <summary>
        /// Ajoute un signal traité au cache
        /// </summary>
        /// <param name="key">Clé du cache</param>
        /// <param name="segment">Signal traité à mettre en cache</param>
        public void Add(string key, SignalSegment segment)
        {
            // Limiter la taille du cache
            if (_cache.Count >= MAX_CACHE_SIZE)
            {
                // Eviction runs before the insert, so a key that is already present still costs
                // one removal when the cache is full.
                EvictOldest();
            }
            
            // The indexer overwrites any existing entry for the key and restarts its 2-second
            // lifetime.
            _cache[key] = new CacheEntry
            {
                Segment = segment,
                Timestamp = DateTime.UtcNow
            };
        }
        
        /// <summary>
        /// Vide complètement le cache
        /// </summary>
        public void Clear()
        {
            _cache.Clear();
        }
        
        /// <summary>
        /// Génère une clé de cache pour un signal traité
        /// </summary>
        /// <param name="channelName">Nom du canal</param>
        /// <param name="taskName">Nom de la tâche d'acquisition</param>
        /// <param name="filter">Configuration du filtre (null si pas de filtre)</param>
        /// <returns>Clé de cache unique</returns>
        public static string GenerateCacheKey(string channelName, string taskName, DataAcquisition.Services.Configuration.AppSettings.FilterSettings filter)
        {
            // Builds a key such as "CH1_Task1_Bandpass_10_1000". The separator is '_', so names
            // that themselves contain '_' can produce the same key for different channel and task
            // pairs.
            var keyBuilder = new StringBuilder();
            keyBuilder.Append(channelName);
            keyBuilder.Append('_');
            keyBuilder.Append(taskName);
            keyBuilder.Append('_');
            
            if (filter != null && filter.IsActive)
            {
                // A filter that is active but has a null FilterType still gets its frequencies
                // appended, so it does not collide with the inactive "nofilter" key.
                keyBuilder.Append(filter.FilterType ?? "nofilter");
                keyBuilder.Append('_');
                // "F0" rounds to whole hertz in the current culture. For example, 10.4 and 9.6
                // both become "10", so filters that differ by less than 1 Hz share a cache entry.
                keyBuilder.Append(filter.LowerFrequency.ToString("F0"));
                keyBuilder.Append('_');
                keyBuilder.Append(filter.UpperFrequency.ToString("F0"));
            }
            else
            {
                keyBuilder.Append("nofilter");
            }
            
            return keyBuilder.ToString();
        }
        
        /// <summary>
        /// Évince l'entrée la plus ancienne du cache
        /// </summary>
        private void EvictOldest()
        {
            // Starting from "now" means that only entries stamped strictly earlier are candidates.
            // If every entry has a timestamp equal to or later than this moment, nothing is
            // evicted.
            DateTime oldestTime = DateTime.UtcNow;
            string oldestKey = null;
            
            // ConcurrentDictionary enumeration is a moment-in-time-free walk: entries added or
            // removed during the loop may or may not be seen, and no exception is thrown.
            foreach (var kvp in _cache)
            {
                if (kvp.Value.Timestamp < oldestTime)
                {
                    oldestTime = kvp.Value.Timestamp;
                    oldestKey = kvp.Key;
                }
            }
            
            if (oldestKey != null)
            {
                _cache.TryRemove(oldestKey, out _);
            }
        }
    }
}
