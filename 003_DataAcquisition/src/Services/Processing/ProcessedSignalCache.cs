/*
 * Holds processed SignalData per string key in a concurrent dictionary. Each entry expires a fixed
 * time after it was stored, and a size bound is kept by evicting the least recently read entries
 * in batches. Add trims a value to its newest samples, evicts when a new key would meet the limit,
 * then stores a fresh entry; TryGet checks the entry's age, updates its access data and counts
 * hits and misses. An out-of-memory error while adding or evicting empties the whole cache and
 * forces full garbage collections. Hit, miss, eviction and out-of-memory counters feed HitRate and
 * the CacheStats snapshot.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using DataAcquisition.Models;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Processing
{
    /// <summary>
    /// Cache OPTIMISÉ pour les signaux traités avec éviction LRU + Batch
    /// </summary>
    public class ProcessedSignalCache : IProcessedSignalCache
    {
        #region Constants & Fields

        /// <summary>
        /// Defaults: 200 entries, 100 samples per entry, and a life of two minutes per entry.
        /// </summary>
        private const int DEFAULT_MAX_CACHE_SIZE = 200;
        private const int DEFAULT_MAX_SAMPLES = 100;
        /// <summary>
        /// With 200 entries, a full cache drops to 180 and then holds 181 after the add, so the
        /// next 19 new keys are stored without any eviction.
        /// </summary>
        private const int EVICTION_BATCH_SIZE = 20;             // Éviter éviction 1 par 1
        private const double DEFAULT_EXPIRATION_MINUTES = 2;

        /// <summary>
        /// Entries are mutable objects; TryGet updates them in place while other threads may read
        /// them.
        /// </summary>
        private readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

        private readonly int _maxCacheSize;
        private readonly int _maxSamplesPerEntry;
        private readonly TimeSpan _expirationTime;

        // Stats optimisées
        private long _hitCount;
        /// <summary>
        /// Updated with Interlocked. Clear resets the hit and miss counts, but the eviction and
        /// out-of-memory counts keep growing.
        /// </summary>
        private long _missCount;
        private long _evictionCount;
        private long _outOfMemoryCount;

        #endregion

        #region Properties

        public int Count => _cache.Count;

        public int MaxSize => _maxCacheSize;

        public double HitRate
        {
            get
            {
                // Example: 30 hits and 10 misses give 30 / 40 = 0.75; with no requests yet the
                // rate is 0 instead of a division by zero.
                long totalRequests = _hitCount + _missCount;
                return totalRequests > 0 ? (double)_hitCount / totalRequests : 0.0;
            }
        }

        public long HitCount => _hitCount;
        public long MissCount => _missCount;
        public long EvictionCount => _evictionCount;
        public long OutOfMemoryCount => _outOfMemoryCount;

        #endregion

        #region Constructors

        public ProcessedSignalCache() : this(DEFAULT_MAX_CACHE_SIZE, DEFAULT_EXPIRATION_MINUTES, DEFAULT_MAX_SAMPLES) { }

        public ProcessedSignalCache(int maxCacheSize, double expirationMinutes, int maxSamplesPerEntry = DEFAULT_MAX_SAMPLES)
        {
            // All three limits must be positive, otherwise an ArgumentException names the
            // parameter.
            if (maxCacheSize <= 0)
                throw new ArgumentException("maxCacheSize must be greater than 0", nameof(maxCacheSize));
            if (expirationMinutes <= 0)
                throw new ArgumentException("expirationMinutes must be greater than 0", nameof(expirationMinutes));
            if (maxSamplesPerEntry <= 0)
                throw new ArgumentException("maxSamplesPerEntry must be greater than 0", nameof(maxSamplesPerEntry));

            _maxCacheSize = maxCacheSize;
            _maxSamplesPerEntry = maxSamplesPerEntry;
            // Fractional minutes are accepted, e.g. 0.5 gives an expiry of 30 seconds.
            _expirationTime = TimeSpan.FromMinutes(expirationMinutes);

            // Estimation mémoire
            long estimatedMemoryMB = (maxCacheSize * maxSamplesPerEntry * 8) / 1_000_000;
        }

        #endregion

        #region Core Cache Operations - OPTIMISÉES

        /// <summary>
        /// Récupère depuis le cache - Optimisé pour lectures fréquentes
        /// </summary>
        public bool TryGet(string? key, out SignalData? value)
        {
            // A null or empty key is counted as a miss, just like an absent one.
            if (string.IsNullOrEmpty(key))
            {
                value = null;
                System.Threading.Interlocked.Increment(ref _missCount);
                return false;
            }

            // Lecture atomique du cache
            if (_cache.TryGetValue(key, out CacheEntry? entry))
            {
                // Age is measured from CreatedAt, not from the last read, so reading an entry does
                // not extend its life: with two minutes, an entry stored 119 s ago is a hit and
                // one stored 120 s ago is a miss.
                if (DateTime.UtcNow - entry.CreatedAt < _expirationTime)
                {
                    // LastAccessedAt sets the eviction order; AccessCount only feeds the average
                    // in the statistics.
                    entry.LastAccessedAt = DateTime.UtcNow;
                    entry.AccessCount++;
                    value = entry.Data;
                    System.Threading.Interlocked.Increment(ref _hitCount);
                    return true;
                }
                else
                {
                    // An expired entry is removed as soon as it is read, and the lookup then falls
                    // through to count as a miss.
                    _cache.TryRemove(key, out CacheEntry? removedEntry);
                }
            }

            value = null;
            System.Threading.Interlocked.Increment(ref _missCount);
            return false;
        }

        /// <summary>
        /// Ajoute au cache avec gestion intelligente de la capacité
        /// Optimisé pour éviter les éviction 1 par 1
        /// </summary>
        public void Add(string? key, SignalData? value)
        {
            // A null or empty key, or a null value, is ignored without any counting.
            if (string.IsNullOrEmpty(key) || value == null)
                return;

            try
            {
                // Limiter la taille des données pour économiser la mémoire
                var limitedValue = value;
                // Only values longer than the limit are copied; shorter ones are stored as the
                // same object the caller passed.
                if (value.Samples.Length > _maxSamplesPerEntry)
                {
                    // Keeps the newest samples: with 250 samples and a limit of 100, startIndex is
                    // 150 and indices 150 to 249 are copied.
                    int startIndex = value.Samples.Length - _maxSamplesPerEntry;
                    var limitedSamples = new double[_maxSamplesPerEntry];
                    Array.Copy(value.Samples, startIndex, limitedSamples, 0, _maxSamplesPerEntry);

                    var limitedTimestamps = new DateTime[_maxSamplesPerEntry];
                    // Timestamps are cut at the same index, so they must be at least as long as
                    // Samples; otherwise Array.Copy throws, the general catch logs it and nothing
                    // is stored.
                    Array.Copy(value.Timestamps, startIndex, limitedTimestamps, 0, _maxSamplesPerEntry);

                    // The trimmed copy keeps the channel name, sample rate and a clone of the
                    // metadata.
                    limitedValue = new SignalData(
                        value.ChannelName,
                        limitedSamples,
                        limitedTimestamps,
                        value.SampleRate,
                        value.Metadata.Clone()
                    );
                }

                // OPTIMISATION : Éviter éviction trop fréquente
                // Vérifier d'abord si on doit vraiment évincer
                if (_cache.Count >= _maxCacheSize && !_cache.ContainsKey(key))
                {
                    // Éviction en mode batch (20 entrées à la fois)
                    // Cela réduit la fréquence d'éviction et les blocages
                    EvictOldestBatch();
                }

                // Eviction before this point runs only for a key not yet present while the cache
                // is at or over the limit; replacing an existing key never evicts. If the eviction
                // lock is busy, the add still goes ahead, so Count can pass the limit.
                var entry = new CacheEntry
                {
                    Data = limitedValue,
                    CreatedAt = DateTime.UtcNow,
                    LastAccessedAt = DateTime.UtcNow,
                    AccessCount = 0
                };

                // Replacing a key stores a new entry, so its age, last access and access count
                // start again from now and zero.
                _cache.AddOrUpdate(key, entry, (k, old) => entry);

                // Log moins fréquent (tous les 50 items)
                if (_cache.Count % 50 == 0)
                {
                    // Logs only when the count after the add lands on a multiple of 50.
                    System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Cache: {_cache.Count}/{_maxCacheSize}");
                }
            }
            catch (OutOfMemoryException)
            {
                // An out-of-memory error while trimming or storing empties the whole cache, not
                // just this entry.
                System.Threading.Interlocked.Increment(ref _outOfMemoryCount);
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] ❌ Out of Memory - Vidage d'urgence");
                EmergencyCacheClear();
            }
            catch (Exception ex)
            {
                // Any other failure is logged and swallowed; the caller gets no sign that the
                // value was not stored.
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Erreur: {ex.Message}");
            }
        }

        public bool Remove(string? key)
        {
            if (string.IsNullOrEmpty(key))
                return false;
            // Returns true only when the key was present and this call removed it.
            return _cache.TryRemove(key, out _);
        }

        /// <summary>
        /// Vidage complet du cache
        /// </summary>
        public void Clear()
        {
            try
            {
                var beforeCount = _cache.Count;
                _cache.Clear();

                // Only the hit and miss counters are reset here.
                System.Threading.Interlocked.Exchange(ref _hitCount, 0);
                System.Threading.Interlocked.Exchange(ref _missCount, 0);

                // A non-blocking, optimized collection of generation 1 after releasing all
                // entries.
                System.GC.Collect(1, GCCollectionMode.Optimized, false);

                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Clear: {beforeCount} → 0");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Erreur Clear: {ex.Message}");
            }
        }

        public int RemoveExpired()
        {
            try
            {
                var now = DateTime.UtcNow;
                // Uses the same expiry test as TryGet (age at or above the limit) and gathers the
                // keys before removing any.
                var expiredKeys = _cache.Where(kvp =>
                    kvp.Value != null && (now - kvp.Value.CreatedAt) >= _expirationTime)
                    .Select(kvp => kvp.Key)
                    .ToList();

                int removedCount = 0;
                foreach (var key in expiredKeys)
                {
                    if (_cache.TryRemove(key, out _))
                    {
                        removedCount++;
                    }
                }

                if (removedCount > 0)
                {
                    System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] {removedCount} entries expirées");
                }

                // Only removals that succeeded are counted, so a key taken by another thread in
                // between is not included.
                return removedCount;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Erreur RemoveExpired: {ex.Message}");
                return 0;
            }
        }

        #endregion

        #region Statistics & Monitoring

        /// <summary>
        /// OldestEntryAge is in seconds; AverageAccessCount is reads per live entry.
        /// </summary>
        public CacheStats GetStats()
        {
            return new CacheStats
            {
                Count = _cache.Count,
                MaxSize = _maxCacheSize,
                HitCount = _hitCount,
                MissCount = _missCount,
                HitRate = HitRate,
                OldestEntryAge = GetOldestEntryAge(),
                AverageAccessCount = GetAverageAccessCount(),
                EvictionCount = _evictionCount,
                OutOfMemoryCount = _outOfMemoryCount
            };
        }

        public void PrintStats()
        {
            var stats = GetStats();
            System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] {stats}");
        }

        #endregion

        #region Private Methods - OPTIMISÉES

        /// <summary>
        /// This lock serializes evictions only; Add, TryGet and Remove never take it.
        /// </summary>
        private readonly object _evictionLock = new();

        /// <summary>
        /// Éviction d'un BATCH d'entrées les plus anciennes (Optimisé)
        /// Au lieu de 1 par 1, évince 20 entrées à la fois
        /// Cela réduit la fréquence d'éviction et les blocages UI
        /// </summary>
        private void EvictOldestBatch()
        {
            // Waits at most 100 ms; if another eviction holds the lock, this call returns without
            // evicting anything.
            if (!System.Threading.Monitor.TryEnter(_evictionLock, TimeSpan.FromMilliseconds(100)))
                return;

            try
            {
                if (_cache.IsEmpty) return;

                // Snapshot rapide
                var items = _cache.Where(kvp => kvp.Value != null).ToArray();

                if (items.Length == 0) return;

                // Trier et prendre les 20 plus anciennes
                var oldestKeys = items
                    .OrderBy(kvp => kvp.Value.LastAccessedAt)
                    .Take(EVICTION_BATCH_SIZE)
                    .Select(kvp => kvp.Key)
                    .ToList();

                // The keys taken are the up to 20 with the oldest LastAccessedAt, so an entry read
                // recently survives even if it was created first.
                int removedCount = 0;
                foreach (var key in oldestKeys)
                {
                    if (_cache.TryRemove(key, out _))
                    {
                        removedCount++;
                    }
                }

                // The total grows by the entries this batch actually removed, which can be fewer
                // than 20.
                System.Threading.Interlocked.Add(ref _evictionCount, removedCount);

                // Force GC seulement tous les 100 évictions
                if (_evictionCount % 100 == 0)
                {
                    // Runs when the total is an exact multiple of 100: with full batches of 20 the
                    // totals go 20, 40, 60, 80, 100, so every fifth batch; a partial batch shifts
                    // the totals and can skip multiples.
                    System.GC.Collect(1, GCCollectionMode.Optimized, false);
                }

                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Batch eviction: {removedCount}/{EVICTION_BATCH_SIZE}");
            }
            catch (OutOfMemoryException)
            {
                System.Threading.Interlocked.Increment(ref _outOfMemoryCount);
                EmergencyCacheClear();
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Erreur batch eviction: {ex.Message}");
            }
            finally
            {
                // Reached only after TryEnter succeeded, since the early return sits before the
                // try.
                System.Threading.Monitor.Exit(_evictionLock);
            }
        }

        // Garder la méthode ancienne pour compatibilité
        [Obsolete("Utilisez EvictOldestBatch() pour de meilleures performances")]
        private void EvictOldest()
        {
            // Forwards to the batch eviction.
            EvictOldestBatch();
        }

        /// <summary>
        /// Vidage d'urgence en cas d'OutOfMemory
        /// </summary>
        private void EmergencyCacheClear()
        {
            try
            {
                var itemCount = _cache.Count;
                // Drops every entry regardless of age or use.
                _cache.Clear();

                // Two forced, blocking, compacting full collections around
                // WaitForPendingFinalizers, so objects released by finalizers are reclaimed in the
                // second pass.
                System.GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);
                System.GC.WaitForPendingFinalizers();
                System.GC.Collect(2, GCCollectionMode.Forced, blocking: true, compacting: true);

                var memAfter = System.GC.GetTotalMemory(forceFullCollection: true);

                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] 💥 Emergency Clear effectué");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Erreur Emergency Clear: {ex.Message}");
            }
        }

        private void RemoveNullEntries()
        {
            try
            {
                // Removes entries whose wrapper or whose Data is null.
                var nullKeys = _cache.Where(kvp => kvp.Value == null || kvp.Value.Data == null)
                    .Select(kvp => kvp.Key)
                    .ToList();

                int removedCount = 0;
                foreach (var key in nullKeys)
                {
                    if (_cache.TryRemove(key, out _))
                    {
                        removedCount++;
                    }
                }

                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] RemoveNullEntries: {removedCount}");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"[ProcessedSignalCache] Erreur RemoveNullEntries: {ex.Message}");
            }
        }

        private double GetOldestEntryAge()
        {
            try
            {
                if (_cache.IsEmpty)
                    return 0;

                var now = DateTime.UtcNow;
                // Age in seconds of the entry created longest ago; DefaultIfEmpty gives 0 when no
                // entry qualifies.
                var oldestAge = _cache
                    .Where(kvp => kvp.Value != null)
                    .Select(kvp => (now - kvp.Value.CreatedAt).TotalSeconds)
                    .DefaultIfEmpty(0)
                    .Max();

                return oldestAge;
            }
            catch
            {
                return 0;
            }
        }

        private double GetAverageAccessCount()
        {
            try
            {
                if (_cache.IsEmpty)
                    return 0;

                // The IsEmpty check avoids Average on an empty sequence, which throws; if the
                // cache empties in between, the catch returns 0.
                return _cache
                    .Where(kvp => kvp.Value != null)
                    .Average(kvp => kvp.Value.AccessCount);
            }
            catch
            {
                return 0;
            }
        }

        #endregion

        #region Cache Entry

        /// <summary>
        /// Per-key record: stored data, creation time for expiry, last read time for eviction
        /// order, and read count.
        /// </summary>
        private class CacheEntry
        {
            public SignalData? Data { get; set; }
            public DateTime CreatedAt { get; set; }
            public DateTime LastAccessedAt { get; set; }
            public int AccessCount { get; set; }
        }

        #endregion

        #region Stats Class

        /// <summary>
        /// Plain copy of the figures at the moment GetStats builds it.
        /// </summary>
        public class CacheStats
        {
            public int Count { get; set; }
            public int MaxSize { get; set; }
            public long HitCount { get; set; }
            public long MissCount { get; set; }
            public double HitRate { get; set; }
            public double OldestEntryAge { get; set; }
            public double AverageAccessCount { get; set; }
            public long EvictionCount { get; set; }
            public long OutOfMemoryCount { get; set; }

            public override string ToString()
            {
                // HitRate is shown as a percentage with one decimal, e.g. 0.75 as 75.0 %.
                return $"Cache: {Count}/{MaxSize}, Hit Rate: {HitRate:P1}, " +
                       $"Evictions: {EvictionCount}, OOM: {OutOfMemoryCount}";
            }
        }

        #endregion
    }
}
