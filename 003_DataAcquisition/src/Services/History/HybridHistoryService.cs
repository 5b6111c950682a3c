/*
 * Keeps per-chart time-series history in two tiers. Each valid point of a batch goes first into a
 * per-channel in-memory buffer and then into a SQLite-backed store. Reads are served from memory
 * only when the requested window lies entirely inside that channel's buffered span; otherwise they
 * come from the store. InitializeAsync must complete before appends are accepted or reads return
 * data. The newest appended timestamp, shared across channels, is the reference point for every
 * in-memory purge cutoff, and every hundred appends the total buffered count is checked against a
 * global cap and trimmed from the oldest end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.History
{
    /// <summary>
    /// Service hybride RAM/Disque pour historique temps réel.
    /// 
    /// Architecture:
    /// - RAM: buffer glissant d'environ 60 secondes (accès instantané pour l'affichage)
    /// - Disque: SQLite avec 24 heures de rétention (historique long terme)
    /// 
    /// Garantie de ZÉRO PERTE DE DONNÉES:
    /// - Chaque point est TOUJOURS écrit sur disque
    /// - Le RAM n'est qu'un cache pour les vues récentes
    /// </summary>
    public class HybridHistoryService : IHistoryService, IDisposable
    {
        #region Constants

        /// <summary>Capacité max du buffer RAM par canal</summary>
        private const int RAM_MAX_POINTS_PER_CHANNEL = 500000;
        
        /// <summary>Capacité max du RAM, tous canaux confondus</summary>
        private const long RAM_MAX_TOTAL_POINTS = 4000000L;
        
        /// <summary>Durée cible en RAM pour les vues temps réel (secondes)</summary>
        private const double RAM_TARGET_DURATION_SECONDS = 60.0;
        
        /// <summary>Durée de rétention sur disque</summary>
        private const double DISK_DURATION_SECONDS = 86400.0;
        
        /// <summary>Intervalle de vérification mémoire (en appends)</summary>
        private const int MEMORY_CHECK_INTERVAL = 100;
        
        /// <summary>Taille du préfetch pour anticiper les chargements</summary>
        private const int PREFETCH_MULTIPLIER = 2;

        #endregion

        #region Fields

        private readonly string _chartId;
        private readonly SQLiteHistoryStore _diskStore;
        /// <summary>
        /// Per-channel memory buffers keyed by channel name. Entries are created lazily on a
        /// channel's first append and removed only by ClearAllAsync or Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, RAMBuffer> _ramBuffers;
        /// <summary>
        /// Holds timestamp arrays from prefetch reads, keyed by channel and rounded window bounds,
        /// and kept to about ten entries.
        /// </summary>
        private readonly ConcurrentDictionary<string, double[]> _prefetchCache;
        /// <summary>
        /// Initial and maximum count of one, so at most one PrefetchAsync runs its disk read at a
        /// time; the others give up immediately.
        /// </summary>
        private readonly SemaphoreSlim _prefetchSemaphore;
        
        /// <summary>
        /// Set only after the disk store has initialized. IsReady also requires that the service is
        /// not disposed.
        /// </summary>
        private bool _isReady;
        private bool _isDisposed;
        /// <summary>
        /// Newest valid timestamp seen in any channel. Purge cutoffs are measured back from it, and
        /// ClearAllAsync resets it to zero.
        /// </summary>
        private double _latestTime;
        private double _estimatedSampleRate = 1000.0;
        /// <summary>
        /// Counts AppendDataAsync calls, not points, since the last memory check, and is reset to
        /// zero at each check.
        /// </summary>
        private int _appendCounter;

        #endregion

        #region Public Properties

        /// <inheritdoc />
        public string ChartId => _chartId;
        
        /// <inheritdoc />
        public bool IsReady => _isReady && !_isDisposed;

        /// <inheritdoc />
        public long TotalPointsCount
        {
            // Returns the larger of the two counts, not their sum. Every point held in memory was
            // also written to disk by AppendDataAsync, so adding them would count those points
            // twice.
            get
            {
                // Au minimum, le RAM. Si disque disponible, prendre le max.
                long ramCount = _ramBuffers.Values.Sum(b => b.Count);
                long diskCount = _diskStore?.TotalPointsCount ?? 0;
                return Math.Max(ramCount, diskCount);
            }
        }
        
        /// <inheritdoc />
        public (double MinTime, double MaxTime) TimeRange
        {
            // Merges the buffered span of every channel with the store's span into one overall
            // range, ignoring any bound that fails IsValidChartTime. A result of (0, 0) means no
            // usable data.
            get
            {
                var diskRange = _diskStore?.TimeRange ?? (0, 0);
                
                // Calculer le range RAM
                double ramMin = double.MaxValue;
                // These extreme starting values survive only if no buffer contributed a valid
                // range, which is how hasValidRam is decided below.
                double ramMax = double.MinValue;
                
                foreach (var buffer in _ramBuffers.Values)
                {
                    if (buffer.Count > 0)
                    {
                        // Buffered timestamps are kept strictly ascending, so a buffer's range is
                        // just its first and last entries.
                        var range = buffer.TimeRange;
                        // Filtrer les valeurs invalides
                        if (IsValidChartTime(range.MinTime) && IsValidChartTime(range.MaxTime))
                        {
                            if (range.MinTime < ramMin) ramMin = range.MinTime;
                            if (range.MaxTime > ramMax) ramMax = range.MaxTime;
                        }
                    }
                }
                
                // Si pas de données RAM valides, utiliser le disque
                bool hasValidRam = ramMin != double.MaxValue && ramMax != double.MinValue;
                // The disk range must also span a positive interval. A store whose MaxTime equals
                // its MinTime is treated as having no range.
                bool hasValidDisk = IsValidChartTime(diskRange.MinTime) && IsValidChartTime(diskRange.MaxTime) && 
                                   diskRange.MaxTime > diskRange.MinTime;
                
                // Example: disk from T to T+990 and memory from T+940 to T+1000 merge into T to
                // T+1000.
                if (hasValidRam && hasValidDisk)
                {
                    return (Math.Min(diskRange.MinTime, ramMin), Math.Max(diskRange.MaxTime, ramMax));
                }
                else if (hasValidRam)
                {
                    return (ramMin, ramMax);
                }
                else if (hasValidDisk)
                {
                    return (diskRange.MinTime, diskRange.MaxTime);
                }
                
                // Aucune donnée valide
                return (0.0, 0.0);
            }
        }

        /// <inheritdoc />
        public double DurationSeconds
        {
            get
            {
                var range = TimeRange;
                // Zero whenever TimeRange returns its (0, 0) no-data value.
                return range.MaxTime > range.MinTime ? range.MaxTime - range.MinTime : 0;
            }
        }
        
        /// <summary>Points en RAM</summary>
        public long RAMPointsCount => _ramBuffers.Values.Sum(b => (long)b.Count);
        
        /// <summary>Seuil pour utiliser le disque au lieu du RAM (secondes)</summary>
        public double DiskThresholdSeconds { get; set; } = RAM_TARGET_DURATION_SECONDS;

        /// <inheritdoc />
        public event EventHandler<HistoryDataChangedEventArgs> DataChanged;

        #endregion

        #region Constructor

        /// <summary>
        /// Crée un nouveau service hybride.
        /// </summary>
        /// <param name="chartId">Identifiant unique du chart</param>
        public HybridHistoryService(string chartId)
        {
            // A null chart id is rejected before the dictionaries, semaphore or store are created.
            _chartId = chartId ?? throw new ArgumentNullException(nameof(chartId));
            _ramBuffers = new ConcurrentDictionary<string, RAMBuffer>();
            _prefetchCache = new ConcurrentDictionary<string, double[]>();
            _prefetchSemaphore = new SemaphoreSlim(1, 1);
            
            // Créer le store disque
            _diskStore = new SQLiteHistoryStore(chartId);
            
            // Estimates memory at 16 bytes per point, one timestamp double plus one value double.
            // 4,000,000 × 16 / 1024 / 1024 with integer division prints 61 MB.
            DebugHelper.Log(DebugLevel.Info, "HybridHistoryService", 
                $"📊 Créé pour chart {chartId} (RAM max: {RAM_MAX_TOTAL_POINTS:N0} pts = ~{(RAM_MAX_TOTAL_POINTS * 16) / 1024 / 1024} MB)");
        }

        #endregion

        #region IHistoryService Methods

        /// <inheritdoc />
        public async Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Returns early once ready, so a later call does not initialize the store again.
            if (_isReady) return;
            
            await _diskStore.InitializeAsync(cancellationToken);
            
            // The flag is set only after the store's initialization completes without throwing, so
            // a failed initialization leaves the service rejecting appends.
            _isReady = true;
            
            DebugHelper.Log(DebugLevel.Info, "HybridHistoryService", 
                $"✅ Initialisé: {TotalPointsCount} points existants");
        }

        /// <inheritdoc />
        public async Task AppendDataAsync(string channelName, double[] timestamps, double[] values, 
            CancellationToken cancellationToken)
        {
            // Appends before InitializeAsync throw, unlike GetDataAsync, which returns an empty
            // result instead.
            if (!IsReady)
                throw new InvalidOperationException("Service not initialized");
            
            // Null arrays and empty batches are ignored and raise no DataChanged event.
            if (timestamps == null || values == null || timestamps.Length == 0)
                return;
            
            // Filtrer les points avec timestamps invalides
            var validTimestamps = new System.Collections.Generic.List<double>();
            var validValues = new System.Collections.Generic.List<double>();
            
            // Loops over timestamps, so values must hold at least as many entries as timestamps;
            // any extra values are ignored.
            for (int i = 0; i < timestamps.Length; i++)
            {
                double ts = timestamps[i];
                double val = values[i];
                
                // Filtrer: timestamp valide + valeur valide (pas NaN/Infinity)
                if (IsValidChartTime(ts) && !double.IsNaN(val) && !double.IsInfinity(val))
                {
                    // A point is dropped when its timestamp fails IsValidChartTime or its value is
                    // NaN or infinite. Both lists are filled at the same index, so pairs stay
                    // aligned.
                    validTimestamps.Add(ts);
                    validValues.Add(val);
                }
            }
            
            // A batch whose points were all rejected ends here, without touching memory, disk or
            // listeners.
            if (validTimestamps.Count == 0)
                return;
            
            // Mettre à jour avec les données filtrées
            double[] filteredTimestamps = validTimestamps.ToArray();
            double[] filteredValues = validValues.ToArray();
            
            // 1. Écrire en RAM (instantané, non-bloquant)
            var ramBuffer = _ramBuffers.GetOrAdd(channelName, _ => new RAMBuffer(RAM_MAX_POINTS_PER_CHANNEL));
            // Memory is written before the disk await, so live views see the batch at once. The
            // buffer drops any point not newer than its last stored timestamp, so memory can hold
            // fewer points than go to disk.
            ramBuffer.Append(filteredTimestamps, filteredValues);
            
            // Mettre à jour le temps latest (données déjà validées)
            double latestInBatch = filteredTimestamps[filteredTimestamps.Length - 1];
            // Takes the batch's last entry as its newest timestamp, so batches are expected in
            // ascending time order. An older batch leaves _latestTime unchanged.
            if (latestInBatch > _latestTime)
            {
                _latestTime = latestInBatch;
            }
            
            // 2. Écrire sur disque (async, garantie de persistance)
            await _diskStore.AppendDataAsync(channelName, filteredTimestamps, filteredValues, cancellationToken);
            
            // 3. Vérifier limites mémoire périodiquement
            _appendCounter++;
            // Reached only after the disk write has finished. If that write throws, the exception
            // propagates after the memory write, the counter is not advanced and no event is
            // raised. The check runs once every 100 calls, whatever the batch size.
            if (_appendCounter >= MEMORY_CHECK_INTERVAL)
            {
                _appendCounter = 0;
                EnforceMemoryLimits();
            }
            
            // Notifier
            DataChanged?.Invoke(this, new HistoryDataChangedEventArgs
            {
                ChartId = _chartId,
                ChannelName = channelName,
                PointsAdded = filteredTimestamps.Length, // Points réellement ajoutés après filtrage
                LatestTimestamp = latestInBatch,
                TotalPoints = TotalPointsCount
            });
        }
        
        /// <summary>
        /// Applique les limites mémoire en purgeant les données les plus anciennes.
        /// </summary>
        private void EnforceMemoryLimits()
        {
            // Only the global cap across all channels triggers a purge here; each buffer already
            // trims itself to its own 500,000-point cap in Append.
            long totalRAM = RAMPointsCount;
            
            // Si on dépasse la limite, purger les anciennes données
            if (totalRAM > RAM_MAX_TOTAL_POINTS)
            {
                // Garder seulement la durée cible en RAM
                double purgeTime = _latestTime - RAM_TARGET_DURATION_SECONDS;
                
                long originalCount = totalRAM;
                // The first pass keeps the last 60 seconds before the newest timestamp in every
                // channel: with latest time L, everything older than L − 60 is removed.
                foreach (var buffer in _ramBuffers.Values)
                {
                    buffer.PurgeOlderThan(purgeTime);
                }
                
                long newRAM = RAMPointsCount;
                int iterations = 0;
                
                // Si toujours trop gros, purger plus agressivement
                while (newRAM > RAM_MAX_TOTAL_POINTS && iterations < 5)
                {
                    iterations++;
                    // Each retry narrows the kept window to 60/2, 60/3, 60/4, 60/5 and 60/6, that
                    // is 30, 20, 15, 12 and 10 seconds. After five retries the loop stops even if
                    // the total is still above the cap.
                    purgeTime = _latestTime - RAM_TARGET_DURATION_SECONDS / (iterations + 1);
                    foreach (var buffer in _ramBuffers.Values)
                    {
                        buffer.PurgeOlderThan(purgeTime);
                    }
                    newRAM = RAMPointsCount;
                }
                
                // Logged as a warning whenever the cap was exceeded, with the totals before and
                // after and how many extra passes ran.
                DebugHelper.Log(DebugLevel.Warning, "HybridHistoryService", 
                    $"🗑️ RAM purge: {originalCount:N0} → {newRAM:N0} pts (limite: {RAM_MAX_TOTAL_POINTS:N0}, {iterations} itérations)");
            }
        }

        /// <inheritdoc />
        public async Task<HistoryDataResult> GetDataAsync(string channelName, double startTime, double endTime, 
            int maxPoints, CancellationToken cancellationToken)
        {
            // Before initialization or after disposal, reads return an empty result instead of
            // throwing.
            if (!IsReady)
                return HistoryDataResult.Empty(channelName);
            
            // Valider les temps demandés - rejeter les valeurs invalides
            if (!IsValidChartTime(startTime) || !IsValidChartTime(endTime))
            {
                return HistoryDataResult.Empty(channelName);
            }
            
            // Vérifier que le range est valide
            if (endTime <= startTime)
            {
                // Equal or reversed bounds also yield an empty result, so a zero-width window
                // never reaches either tier.
                return HistoryDataResult.Empty(channelName);
            }
            
            var stopwatch = Stopwatch.StartNew();
            
            // Stratégie: RAM d'abord si disponible, sinon Disque
            if (CanUseRAMOnly(channelName, startTime, endTime))
            {
                // Served from memory only when the whole window lies within this channel's
                // buffered span. A window that only partly overlaps that span goes to disk.
                var result = GetFromRAM(channelName, startTime, endTime, maxPoints);
                result.QueryTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                return result;
            }
            else
            {
                // Charger depuis le disque
                var result = await _diskStore.GetDataAsync(channelName, startTime, endTime, maxPoints, cancellationToken);
                result.QueryTimeMs = stopwatch.Elapsed.TotalMilliseconds;
                
                // Déclencher le prefetch en arrière-plan
                _ = PrefetchAsync(channelName, startTime, endTime, cancellationToken);
                
                // Returns without waiting for the prefetch started just above; PrefetchAsync
                // catches and logs its own disk errors.
                return result;
            }
        }

        /// <inheritdoc />
        public async Task<Dictionary<string, HistoryDataResult>> GetMultiChannelDataAsync(
            IEnumerable<string> channelNames, double startTime, double endTime, int maxPointsPerChannel,
            CancellationToken cancellationToken)
        {
            // Channels are queried one after another through GetDataAsync with the same window. A
            // name listed twice is queried twice, and its later result overwrites the earlier one.
            var results = new Dictionary<string, HistoryDataResult>();
            
            foreach (var channelName in channelNames)
            {
                var data = await GetDataAsync(channelName, startTime, endTime, maxPointsPerChannel, cancellationToken);
                results[channelName] = data;
            }
            
            return results;
        }

        /// <inheritdoc />
        public async Task<IReadOnlyList<string>> GetChannelNamesAsync(CancellationToken cancellationToken)
        {
            // Builds the union of channels that have memory buffers and channels the store
            // reports. The set removes duplicates, and the result is sorted with the default
            // string comparer.
            var channels = new HashSet<string>(_ramBuffers.Keys);
            
            var diskChannels = await _diskStore.GetChannelNamesAsync(cancellationToken);
            foreach (var name in diskChannels)
            {
                channels.Add(name);
            }
            
            return channels.OrderBy(c => c).ToList();
        }

        /// <inheritdoc />
        public async Task PurgeOldDataAsync(double maxAgeSeconds, CancellationToken cancellationToken)
        {
            // Purger RAM
            double cutoffTime = _latestTime - maxAgeSeconds;
            // The memory cutoff is measured from the newest appended timestamp, not the wall
            // clock. With latest time L and maxAgeSeconds 300, points older than L − 300 are
            // removed. The store receives the age and applies its own cutoff.
            foreach (var buffer in _ramBuffers.Values)
            {
                buffer.PurgeOlderThan(cutoffTime);
            }
            
            // Purger disque
            await _diskStore.PurgeOldDataAsync(maxAgeSeconds, cancellationToken);
        }

        /// <inheritdoc />
        public async Task ClearAllAsync(CancellationToken cancellationToken)
        {
            // Vider RAM
            foreach (var buffer in _ramBuffers.Values)
            {
                // Each buffer is emptied before the dictionary drops it. The next append for a
                // channel creates a fresh buffer through GetOrAdd.
                buffer.Clear();
            }
            _ramBuffers.Clear();
            _prefetchCache.Clear();
            // Resetting to zero lets the next batch set the newest time again, since any valid
            // chart time exceeds zero.
            _latestTime = 0;
            
            // Vider disque
            await _diskStore.ClearAllAsync(cancellationToken);
            
            DebugHelper.Log(DebugLevel.Info, "HybridHistoryService", "🗑️ Toutes les données effacées (RAM + Disque)");
        }

        /// <inheritdoc />
        public async Task FlushAsync(CancellationToken cancellationToken)
        {
            // Delegates entirely to the store; the memory buffers have nothing pending to write.
            await _diskStore.FlushAsync(cancellationToken);
        }

        #endregion

        #region Private Methods
        
        /// <summary>
        /// Vérifie si un temps est valide pour ChartDirector (pas de valeurs absurdes)
        /// </summary>
        private static bool IsValidChartTime(double chartTime)
        {
            // ChartTime valide: de ~2000 à ~2100
            const double MIN_CHARTTIME = 6.30822816e10;  // ~2000
            const double MAX_CHARTTIME = 6.62380416e10;  // ~2100
            
            // A value passes only inside the inclusive bounds, and NaN or an infinity can never
            // satisfy both comparisons.
            return chartTime >= MIN_CHARTTIME && 
                   chartTime <= MAX_CHARTTIME && 
                   !double.IsNaN(chartTime) && 
                   !double.IsInfinity(chartTime);
        }

        /// <summary>
        /// Chooses the read path for GetDataAsync. Returns true only when the channel has a
        /// non-empty buffer whose valid bounds enclose both startTime and endTime.
        /// </summary>
        private bool CanUseRAMOnly(string channelName, double startTime, double endTime)
        {
            if (!_ramBuffers.TryGetValue(channelName, out var buffer) || buffer.Count == 0)
                return false;
            
            // Count and TimeRange each take the lock separately. If the buffer empties in between,
            // TimeRange returns (0, 0), which fails the validity check below and sends the read to
            // disk.
            var range = buffer.TimeRange;
            
            // Vérifier que les bornes RAM sont valides
            if (!IsValidChartTime(range.MinTime) || !IsValidChartTime(range.MaxTime))
                return false;
            
            // La demande est entièrement dans le RAM?
            return startTime >= range.MinTime && endTime <= range.MaxTime;
        }

        private HistoryDataResult GetFromRAM(string channelName, double startTime, double endTime, int maxPoints)
        {
            if (!_ramBuffers.TryGetValue(channelName, out var buffer) || buffer.Count == 0)
                return HistoryDataResult.Empty(channelName);
            
            var data = buffer.GetRange(startTime, endTime);
            var (timestamps, values) = data;
            
            int decimationFactor = 1;
            
            // Décimation simple si nécessaire
            if (timestamps.Length > maxPoints && maxPoints > 0)
            {
                // Keeps every k-th point starting at index 0, with k rounded up so the result
                // never exceeds maxPoints. Example: 2,500 points with maxPoints 1,000 gives k = 3
                // and keeps 834 points. A maxPoints of zero or less disables decimation.
                decimationFactor = (int)Math.Ceiling((double)timestamps.Length / maxPoints);
                
                var timestampList = new List<double>();
                var valueList = new List<double>();
                
                for (int i = 0; i < timestamps.Length; i += decimationFactor)
                {
                    timestampList.Add(timestamps[i]);
                    valueList.Add(values[i]);
                }
                
                timestamps = timestampList.ToArray();
                values = valueList.ToArray();
            }
            
            // The reported factor is the stride that was used, or 1 when nothing was dropped.
            return new HistoryDataResult
            {
                ChannelName = channelName,
                Timestamps = timestamps,
                Values = values,
                IsDecimated = decimationFactor > 1,
                DecimationFactor = decimationFactor,
                Source = HistoryDataSource.RAM
            };
        }

        /// <summary>
        /// Reads a wider window around the one just requested from disk in the background and
        /// stores its timestamps in _prefetchCache.
        /// </summary>
        private async Task PrefetchAsync(string channelName, double startTime, double endTime, 
            CancellationToken cancellationToken)
        {
            // Éviter les prefetch multiples simultanés
            if (!await _prefetchSemaphore.WaitAsync(0, cancellationToken))
                return;
            
            // A zero timeout makes WaitAsync return false at once when another prefetch holds the
            // semaphore, so overlapping requests are skipped rather than queued. The finally block
            // below releases only after a successful wait.
            try
            {
                // Étendre la plage pour le préfetch
                double duration = endTime - startTime;
                // Widens both ends by twice the request length: a 10-second request from S to S+10
                // prefetches S−20 to S+30, 50 seconds in all, with 20,000 passed as the point
                // limit.
                double prefetchStart = startTime - duration * PREFETCH_MULTIPLIER;
                double prefetchEnd = endTime + duration * PREFETCH_MULTIPLIER;
                
                var prefetched = await _diskStore.GetDataAsync(channelName, prefetchStart, prefetchEnd, 20000, 
                    cancellationToken);
                
                if (prefetched.PointCount > 0)
                {
                    // Mettre en cache
                    string cacheKey = $"{channelName}_{prefetchStart:F0}_{prefetchEnd:F0}";
                    // The key uses window bounds rounded to whole seconds, so requests whose
                    // bounds round the same way share one entry, and the later request overwrites
                    // it.
                    _prefetchCache[cacheKey] = prefetched.Timestamps;
                    
                    // Limiter la taille du cache
                    if (_prefetchCache.Count > 10)
                    {
                        // Once more than 10 entries are held, removes the first key in the
                        // dictionary's enumeration order, keeping the count near ten.
                        var oldestKey = _prefetchCache.Keys.FirstOrDefault();
                        if (oldestKey != null)
                            _prefetchCache.TryRemove(oldestKey, out _);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Normal lors de la navigation
            }
            catch (Exception ex)
            {
                // Other failures are logged as warnings and swallowed, so a disk error during
                // prefetch does not escape the discarded task.
                DebugHelper.Log(DebugLevel.Warning, "HybridHistoryService", 
                    $"⚠️ Prefetch failed: {ex.Message}");
            }
            finally
            {
                _prefetchSemaphore.Release();
            }
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            // The flag is set before anything is released, so a second call returns at once and
            // IsReady reports false from here on.
            if (_isDisposed) return;
            _isDisposed = true;
            
            try
            {
                _prefetchSemaphore?.Dispose();
                _diskStore?.Dispose();
                _ramBuffers.Clear();
                _prefetchCache.Clear();
                
                DebugHelper.Log(DebugLevel.Info, "HybridHistoryService", $"🗑️ Disposé: {_chartId}");
            }
            catch (Exception ex)
            {
                // Errors during cleanup are logged, not rethrown.
                DebugHelper.Log(DebugLevel.Error, "HybridHistoryService", $"❌ Erreur dispose: {ex.Message}");
            }
        }

        #endregion

        #region RAM Buffer

        /// <summary>
        /// Buffer en RAM pour accès ultra-rapide.
        /// Thread-safe avec recherche binaire O(log n).
        /// </summary>
        private class RAMBuffer
        {
            /// <summary>
            /// Guards both lists, and every member takes it, so a reader never sees timestamps and
            /// values of different lengths.
            /// </summary>
            private readonly object _lock = new object();
            /// <summary>
            /// Strictly ascending timestamps, matched to _values by index. This ordering is what
            /// makes BinarySearch and the first/last TimeRange correct.
            /// </summary>
            private readonly List<double> _timestamps;
            private readonly List<double> _values;
            private readonly int _maxCapacity;
            
            public int Count
            {
                get { lock (_lock) { return _timestamps.Count; } }
            }
            
            public (double MinTime, double MaxTime) TimeRange
            {
                get
                {
                    lock (_lock)
                    {
                        // An empty buffer reports (0, 0), which callers reject through
                        // IsValidChartTime.
                        if (_timestamps.Count == 0) return (0, 0);
                        return (_timestamps[0], _timestamps[_timestamps.Count - 1]);
                    }
                }
            }

            public RAMBuffer(int maxCapacity)
            {
                _maxCapacity = maxCapacity;
                // Starts with at most 50,000 slots, so a new channel does not reserve its full
                // 500,000-point capacity up front; the lists grow as needed.
                int initialCapacity = Math.Min(maxCapacity, 50000);
                _timestamps = new List<double>(initialCapacity);
                _values = new List<double>(initialCapacity);
            }

            public void Append(double[] timestamps, double[] values)
            {
                if (timestamps == null || values == null) return;
                
                lock (_lock)
                {
                    // The shorter array bounds the loop, so unmatched trailing entries are
                    // ignored.
                    int count = Math.Min(timestamps.Length, values.Length);
                    
                    for (int i = 0; i < count; i++)
                    {
                        double ts = timestamps[i];
                        double val = values[i];
                        
                        // Ignorer les valeurs invalides
                        if (double.IsNaN(val) || double.IsInfinity(val))
                            continue;
                        
                        // Ignorer les timestamps en double ou antérieurs
                        if (_timestamps.Count > 0 && ts <= _timestamps[_timestamps.Count - 1])
                            continue;
                        
                        // Only timestamps strictly greater than the last stored one are kept.
                        // Example: after 1, 2, 3, a batch of 2, 4, 4, 5 adds only 4 and 5.
                        _timestamps.Add(ts);
                        _values.Add(val);
                    }
                    
                    // Purger si trop de points (les données restent sur disque)
                    while (_timestamps.Count > _maxCapacity)
                    {
                        // Removes the oldest points one at a time until the per-channel cap holds
                        // again after each batch.
                        _timestamps.RemoveAt(0);
                        _values.RemoveAt(0);
                    }
                }
            }

            public (double[] Timestamps, double[] Values) GetRange(double startTime, double endTime)
            {
                lock (_lock)
                {
                    if (_timestamps.Count == 0)
                        return (Array.Empty<double>(), Array.Empty<double>());
                    
                    // A negative BinarySearch result is the complement of the first index with a
                    // larger timestamp, so startIdx becomes the first point at or after startTime.
                    int startIdx = _timestamps.BinarySearch(startTime);
                    if (startIdx < 0) startIdx = ~startIdx;
                    startIdx = Math.Max(0, startIdx);
                    
                    int endIdx = _timestamps.BinarySearch(endTime);
                    if (endIdx < 0) endIdx = ~endIdx;
                    // endIdx is clamped to the last index when endTime lies beyond every stored
                    // timestamp.
                    endIdx = Math.Min(_timestamps.Count - 1, endIdx);
                    
                    // Crossing indices occur when startTime lies after the newest point: startIdx
                    // equals Count while endIdx is Count − 1.
                    if (startIdx > endIdx)
                        return (Array.Empty<double>(), Array.Empty<double>());
                    
                    // Copies the slice into new arrays while the lock is held, so the returned
                    // arrays are unaffected by later appends or purges.
                    int count = endIdx - startIdx + 1;
                    var timestamps = new double[count];
                    var values = new double[count];
                    
                    for (int i = 0; i < count; i++)
                    {
                        timestamps[i] = _timestamps[startIdx + i];
                        values[i] = _values[startIdx + i];
                    }
                    
                    return (timestamps, values);
                }
            }

            public void PurgeOlderThan(double cutoffTime)
            {
                lock (_lock)
                {
                    int idx = 0;
                    // Scans from the front; because timestamps are ascending, the first one at or
                    // after cutoffTime ends the scan.
                    while (idx < _timestamps.Count && _timestamps[idx] < cutoffTime)
                        idx++;
                    
                    if (idx > 0)
                    {
                        // One RemoveRange per list keeps timestamps and values aligned. A cutoff
                        // at or before the first point removes nothing.
                        _timestamps.RemoveRange(0, idx);
                        _values.RemoveRange(0, idx);
                    }
                }
            }

            public void Clear()
            {
                lock (_lock)
                {
                    _timestamps.Clear();
                    _values.Clear();
                }
            }
        }
        #endregion
    }
}
