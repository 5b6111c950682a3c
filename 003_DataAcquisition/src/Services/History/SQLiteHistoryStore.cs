/*
 * Keeps a per-chart history of (time, channel, value) points in a SQLite file under the local
 * application data folder and serves thinned reads from it. AppendDataAsync queues writes in
 * memory, and FlushAsync writes them in one transaction. A flush runs when ten batches are
 * waiting, on a 10-second timer, and once more on Dispose. InitializeAsync must finish first:
 * until then appends throw and reads return empty results. Every database access holds _dbLock,
 * and each write, purge and clear keeps the cached count and time bounds in step with the table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.History
{
    /// <summary>
    /// Store d'historique basé sur SQLite.
    /// Avantages vs TDMS custom:
    /// - ACID transactions
    /// - Queries indexées O(log n)
    /// - Bulk insert en transaction
    /// - Fichier unique par chart
    /// </summary>
    public class SQLiteHistoryStore : IHistoryService, IDisposable
    {
        // ═══════════════════════════════════════════════════════════════════════════
        // CONSTANTS
        // ═══════════════════════════════════════════════════════════════════════════

        private const int BULK_INSERT_SIZE = 1000;          // Points par batch
        /// <summary>
        /// This is both the first tick and the period of _flushTimer, so a chart that appends fewer
        /// than ten batches waits up to this long before its points reach the file.
        /// </summary>
        private const int FLUSH_INTERVAL_MS = 10000;         // Flush toutes les 10s
        private const string DB_FOLDER = "DataAcquisition";
        private const string DB_PREFIX = "Chart_";

        // Limites de sécurité
        private const long MAX_POINTS_BEFORE_PURGE = 5_000_000;  // 5M points max par chart
        /// <summary>
        /// Checked after initialization and after each flush. Above 5,000,000 rows, the oldest rows
        /// across all channels are deleted until this many remain; for example, 5,200,000 rows lose
        /// the 2,200,000 with the smallest TimeSec.
        /// </summary>
        private const long PURGE_TARGET_POINTS = 3_000_000;      // Purge jusqu'à 3M
        /// <summary>
        /// Reads are thinned in SQL before decimation: a time range with more matching points
        /// returns every n-th of them, spread over the whole range, and at most 50,000.
        /// </summary>
        private const int MAX_QUERY_POINTS = 50_000;             // Max points retournés par query

        // ═══════════════════════════════════════════════════════════════════════════
        // FIELDS
        // ═══════════════════════════════════════════════════════════════════════════

        private readonly string _chartId;
        private readonly string _dbPath;
        /// <summary>
        /// Serializes every use of _connection and the cached statistics. The methods do their work
        /// inside Task.Run and take this lock there, so calls from different threads queue up
        /// rather than overlap.
        /// </summary>
        private readonly object _dbLock = new object();
        private SQLiteConnection _connection;
        /// <summary>
        /// Holds appended batches until a flush; the concurrent queue lets AppendDataAsync enqueue
        /// without taking _dbLock.
        /// </summary>
        private readonly ConcurrentQueue<PendingWrite> _writeQueue;
        private readonly System.Threading.Timer _flushTimer;
        /// <summary>
        /// Cancelled in Dispose; the timer passes its token to FlushAsync.
        /// </summary>
        private readonly CancellationTokenSource _cts;

        private bool _isReady;
        private bool _isDisposed;
        /// <summary>
        /// Caches the table's row count. _minTime and _maxTime start at sentinel values that mean
        /// no data, and TimeRange reports those as 0.
        /// </summary>
        private long _totalPoints;
        private double _minTime = double.MaxValue;
        private double _maxTime = double.MinValue;

        // ═══════════════════════════════════════════════════════════════════════════
        // PROPERTIES
        // ═══════════════════════════════════════════════════════════════════════════

        public string ChartId => _chartId;
        /// <summary>
        /// False until InitializeAsync completes and false again after Dispose; the public read,
        /// write and maintenance methods check it first.
        /// </summary>
        public bool IsReady => _isReady && !_isDisposed;
        public long TotalPointsCount => _totalPoints;
        /// <summary>
        /// Replaces the empty-store sentinels with 0, so an empty store reports (0, 0).
        /// </summary>
        public (double MinTime, double MaxTime) TimeRange => (_minTime == double.MaxValue ? 0 : _minTime,
                                                       _maxTime == double.MinValue ? 0 : _maxTime);
        /// <summary>
        /// Returns 0 for an empty store and when every point shares one timestamp.
        /// </summary>
        public double DurationSeconds => _maxTime > _minTime ? _maxTime - _minTime : 0;

        // ═══════════════════════════════════════════════════════════════════════════
        // EVENTS
        // ═══════════════════════════════════════════════════════════════════════════

        public event EventHandler<HistoryDataChangedEventArgs> DataChanged;

        // ═══════════════════════════════════════════════════════════════════════════
        // CONSTRUCTOR
        // ═══════════════════════════════════════════════════════════════════════════

        public SQLiteHistoryStore(string chartId)
        {
            _chartId = chartId ?? throw new ArgumentNullException(nameof(chartId));
            _writeQueue = new ConcurrentQueue<PendingWrite>();
            _cts = new CancellationTokenSource();

            // Chemin de la DB
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                DB_FOLDER, "History");
            // The file name is derived only from the chart id, so two stores created with the same
            // id open the same database file.
            Directory.CreateDirectory(dir);
            _dbPath = Path.Combine(dir, $"{DB_PREFIX}{SanitizeFileName(chartId)}.db");

            // Timer pour flush périodique
            _flushTimer = new System.Threading.Timer(OnFlushTimer, null, FLUSH_INTERVAL_MS, FLUSH_INTERVAL_MS);

            // The timer is already running at this point, but its ticks do nothing until
            // InitializeAsync marks the store ready.
            DebugHelper.Log(DebugLevel.Info, "SQLiteHistoryStore", $"📁 Créé pour chart {chartId}, DB: {_dbPath}");
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // INITIALIZATION
        // ═══════════════════════════════════════════════════════════════════════════

        public Task InitializeAsync(CancellationToken cancellationToken)
        {
            // Once initialization has succeeded, later calls return at once; a failed attempt
            // leaves _isReady false, so calling again retries.
            if (_isReady)
                return Task.CompletedTask;

            // The token only stops the work from starting if it is already cancelled; once
            // running, opening and purging are not interrupted.
            return Task.Run(() =>
            {
                lock (_dbLock)
                {
                    try
                    {
                        // Créer la connexion
                        var builder = new SQLiteConnectionStringBuilder
                        {
                            DataSource = _dbPath,
                            Version = 3,
                            JournalMode = SQLiteJournalModeEnum.Wal,
                            SyncMode = SynchronizationModes.Normal,
                            CacheSize = -2000,
                            PageSize = 4096,
                            Pooling = true
                        };

                        // The builder sets WAL journaling with Normal sync, a page cache of about
                        // 2000 KiB (a negative SQLite cache size is in KiB) and 4096-byte pages.
                        _connection = new SQLiteConnection(builder.ToString());
                        _connection.Open();

                        // Table and index creation use IF NOT EXISTS, so reopening an existing
                        // file keeps its points, and LoadStatistics then picks them up.
                        CreateTables();

                        LoadStatistics();

                        _isReady = true;
                        DebugHelper.Log(DebugLevel.Info, "SQLiteHistoryStore", $"✅ Initialisé: {_totalPoints} points existants");

                        // Purge automatique si trop de données
                        if (_totalPoints > MAX_POINTS_BEFORE_PURGE)
                        {
                            DebugHelper.Log(DebugLevel.Warning, "SQLiteHistoryStore", $"⚠️ {_totalPoints} points > limite {MAX_POINTS_BEFORE_PURGE}, purge en cours...");
                            // PurgeToTargetCount takes _dbLock again, which the re-entrant C# lock
                            // allows on the same thread, so the purge runs inside this
                            // initialization lock.
                            PurgeToTargetCount(PURGE_TARGET_POINTS);
                        }
                    }
                    catch (Exception ex)
                    {
                        DebugHelper.Log(DebugLevel.Error, "SQLiteHistoryStore", $"❌ Erreur initialisation: {ex.Message}");
                        // Rethrown after logging, so the task returned by InitializeAsync faults
                        // and _isReady stays false.
                        throw;
                    }
                }
            }, cancellationToken);
        }

        private void CreateTables()
        {
            using (var cmd = _connection.CreateCommand())
            {
                // Points has no primary key or uniqueness constraint, so appending the same time
                // and channel twice stores two rows. The (Channel, TimeSec) index serves
                // GetDataAsync's per-channel range filter.
                cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS Points (
                        TimeSec REAL NOT NULL,
                        Channel TEXT NOT NULL,
                        Value REAL NOT NULL
                    );

                    -- Index composite pour requêtes par canal et temps
                    CREATE INDEX IF NOT EXISTS IX_Points_Channel_Time
                    ON Points(Channel, TimeSec);
                ";
                cmd.ExecuteNonQuery();
            }
        }

        private void LoadStatistics()
        {
            using (var cmd = _connection.CreateCommand())
            {
                // Count total
                cmd.CommandText = "SELECT COUNT(*) FROM Points";
                var countResult = cmd.ExecuteScalar();
                // Falls back to 0 if the scalar comes back null or DBNull.
                _totalPoints = (countResult != null && countResult != DBNull.Value) ? Convert.ToInt64(countResult) : 0;

                // Time range
                if (_totalPoints > 0)
                {
                    // Bounds are read only when rows exist; with an empty table the previous
                    // _minTime and _maxTime are left as they were.
                    cmd.CommandText = "SELECT MIN(TimeSec), MAX(TimeSec) FROM Points";
                    using (var reader = cmd.ExecuteReader())
                    {
                        // MIN and MAX give NULL on an empty table, hence the IsDBNull guard on the
                        // first column.
                        if (reader.Read() && !reader.IsDBNull(0))
                        {
                            _minTime = reader.GetDouble(0);
                            _maxTime = reader.GetDouble(1);
                        }
                    }
                }
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // WRITE OPERATIONS
        // ═══════════════════════════════════════════════════════════════════════════

        public Task AppendDataAsync(string channelName, double[] timestamps, double[] values, CancellationToken cancellationToken)
        {
            // Appending before initialization or after Dispose throws, unlike the read methods,
            // which return empty results.
            if (!IsReady)
                throw new InvalidOperationException("Service not initialized");

            if (timestamps == null || values == null)
                return Task.CompletedTask;

            // A length mismatch, such as 100 timestamps with 99 values, drops the whole batch
            // silently. The arrays are queued by reference, not copied, so changes the caller
            // makes to them before the flush end up in the database.
            if (timestamps.Length == 0 || timestamps.Length != values.Length)
                return Task.CompletedTask;

            // Ajouter à la queue (non-bloquant)
            _writeQueue.Enqueue(new PendingWrite
            {
                ChannelName = channelName,
                Timestamps = timestamps,
                Values = values
            });

            // Flush si queue trop grande
            if (_writeQueue.Count >= 10)
            {
                // Ten queued batches trigger an early flush, and the caller gets that flush's
                // task; below ten, the points wait for the timer. Concurrent appenders can each
                // see ten or more and start flushes, which then run one after another under
                // _dbLock.
                return FlushAsync(cancellationToken);
            }

            return Task.CompletedTask;
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // READ OPERATIONS
        // ═══════════════════════════════════════════════════════════════════════════

        public Task<HistoryDataResult> GetDataAsync(
            string channelName,
            double startTime,
            double endTime,
            int maxPoints,
            CancellationToken cancellationToken)
        {
            // A store that is not ready yields an empty result rather than an exception.
            if (!IsReady)
                return Task.FromResult(HistoryDataResult.Empty(channelName));

            // The stopwatch starts before Task.Run, so QueryTimeMs includes waiting for a pool
            // thread and for _dbLock; it stops before the in-memory decimation.
            var sw = System.Diagnostics.Stopwatch.StartNew();

            return Task.Run(() =>
            {
                lock (_dbLock)
                {
                    try
                    {
                        // Query avec limite pour éviter de tout charger: every step-th point of the
                        // range, the step chosen so that at most MAX_QUERY_POINTS come back.
                        var sql = $@"
                                SELECT TimeSec, Value FROM (
                                    SELECT TimeSec, Value, ROW_NUMBER() OVER (ORDER BY TimeSec) - 1 AS n, COUNT(*) OVER () AS total
                                    FROM Points
                                    WHERE Channel = @channel
                                    AND TimeSec >= @start AND TimeSec <= @end)
                                WHERE n % ((total + {MAX_QUERY_POINTS - 1}) / {MAX_QUERY_POINTS}) = 0
                                ORDER BY n";

                        // The SQL step is (total + 49,999) / 50,000 in integer division, i.e.
                        // total over 50,000 rounded up. For example, 30,000 matching rows give
                        // step 1 and all rows, while 120,000 give step 3, keeping n = 0, 3, 6… for
                        // 40,000 rows in time order. A range with no rows returns nothing.
                        var timestamps = new List<double>();
                        var values = new List<double>();

                        using (var cmd = _connection.CreateCommand())
                        {
                            cmd.CommandText = sql;
                            // Values are bound as parameters, and both time bounds are inclusive.
                            cmd.Parameters.AddWithValue("@channel", channelName);
                            cmd.Parameters.AddWithValue("@start", startTime);
                            cmd.Parameters.AddWithValue("@end", endTime);

                            using (var reader = cmd.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    timestamps.Add(reader.GetDouble(0));
                                    values.Add(reader.GetDouble(1));
                                }
                            }
                        }

                        sw.Stop();

                        // Décimation si trop de points
                        int factor = 1;
                        double[] finalTs, finalVals;

                        // A second, in-memory pass brings the SQL result down to maxPoints; a
                        // maxPoints of 0 or less disables it.
                        if (timestamps.Count > maxPoints && maxPoints > 0)
                        {
                            // The factor is the ratio rounded up, and every factor-th point from
                            // index 0 is kept. For example, 40,000 rows with maxPoints 2,000 give
                            // factor 20 and 2,000 points, but 40,001 rows give factor 21 and 1,905
                            // points, so the result can fall short of maxPoints but never exceeds
                            // it.
                            factor = (int)Math.Ceiling((double)timestamps.Count / maxPoints);
                            var decTs = new List<double>();
                            var decVals = new List<double>();

                            for (int i = 0; i < timestamps.Count; i += factor)
                            {
                                decTs.Add(timestamps[i]);
                                decVals.Add(values[i]);
                            }

                            finalTs = decTs.ToArray();
                            finalVals = decVals.ToArray();
                        }
                        else
                        {
                            finalTs = timestamps.ToArray();
                            finalVals = values.ToArray();
                        }

                        // IsDecimated and DecimationFactor describe only the in-memory step; the
                        // thinning done in SQL is not reflected in them.
                        return new HistoryDataResult
                        {
                            ChannelName = channelName,
                            Timestamps = finalTs,
                            Values = finalVals,
                            IsDecimated = factor > 1,
                            DecimationFactor = factor,
                            Source = HistoryDataSource.Disk,
                            QueryTimeMs = sw.Elapsed.TotalMilliseconds
                        };
                    }
                    catch (Exception ex)
                    {
                        // Query errors are logged and turned into an empty result, so callers
                        // cannot tell a failure from a range with no points.
                        DebugHelper.Log(DebugLevel.Error, "SQLiteHistoryStore", $"❌ Erreur GetDataAsync: {ex.Message}");
                        return HistoryDataResult.Empty(channelName);
                    }
                }
            }, cancellationToken);
        }

        public Task<Dictionary<string, HistoryDataResult>> GetMultiChannelDataAsync(
            IEnumerable<string> channelNames,
            double startTime,
            double endTime,
            int maxPointsPerChannel,
            CancellationToken cancellationToken)
        {
            // Channels are queried one after another through GetDataAsync, so a store that is not
            // ready gives an empty result for each. A name listed twice is queried twice, and the
            // later result overwrites the earlier entry.
            return Task.Run(async () =>
            {
                var results = new Dictionary<string, HistoryDataResult>();

                foreach (var channelName in channelNames)
                {
                    var result = await GetDataAsync(channelName, startTime, endTime, maxPointsPerChannel, cancellationToken);
                    results[channelName] = result;
                }

                return results;
            }, cancellationToken);
        }

        public Task<IReadOnlyList<string>> GetChannelNamesAsync(CancellationToken cancellationToken)
        {
            if (!IsReady)
                return Task.FromResult<IReadOnlyList<string>>(Array.Empty<string>());

            return Task.Run<IReadOnlyList<string>>(() =>
            {
                lock (_dbLock)
                {
                    var channels = new List<string>();

                    using (var cmd = _connection.CreateCommand())
                    {
                        // Lists only channels with at least one stored row; channels whose points
                        // are all still queued do not appear.
                        cmd.CommandText = "SELECT DISTINCT Channel FROM Points ORDER BY Channel";
                        using (var reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                channels.Add(reader.GetString(0));
                            }
                        }
                    }

                    return channels;
                }
            }, cancellationToken);
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // MAINTENANCE OPERATIONS
        // ═══════════════════════════════════════════════════════════════════════════

        public Task PurgeOldDataAsync(double maxAgeSeconds, CancellationToken cancellationToken)
        {
            if (!IsReady)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                lock (_dbLock)
                {
                    // The cutoff is relative to the newest stored timestamp, not the clock. With
                    // _maxTime 3,600 and maxAgeSeconds 600, rows below 3,000 are deleted across
                    // all channels. Queued points are not considered.
                    double cutoff = _maxTime - maxAgeSeconds;

                    using (var cmd = _connection.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM Points WHERE TimeSec < @cutoff";
                        cmd.Parameters.AddWithValue("@cutoff", cutoff);
                        int deleted = cmd.ExecuteNonQuery();

                        if (deleted > 0)
                        {
                            _totalPoints -= deleted;
                            // LoadStatistics recounts the rows, so _totalPoints ends up as the
                            // table's actual count regardless of the subtraction above.
                            LoadStatistics(); // Recalculer les bornes de temps
                            DebugHelper.Log(DebugLevel.Info, "SQLiteHistoryStore", $"🗑️ Purgé {deleted} points anciens (< {cutoff:F2}s)");
                        }
                    }
                }
            }, cancellationToken);
        }

        /// <summary>
        /// Deletes the oldest rows by TimeSec, whatever their channel, until targetCount remain.
        /// InitializeAsync and FlushAsync call it while already holding _dbLock, which the
        /// re-entrant lock permits.
        /// </summary>
        private void PurgeToTargetCount(long targetCount)
        {
            if (_totalPoints <= targetCount)
                return;

            lock (_dbLock)
            {
                try
                {
                    // Calculer combien supprimer
                    long toDelete = _totalPoints - targetCount;

                    // Supprimer les plus anciens
                    using (var cmd = _connection.CreateCommand())
                    {
                        // toDelete is formatted into LIMIT. For example, with 5,200,000 rows and a
                        // target of 3,000,000, it is 2,200,000, and the subquery picks that many
                        // ROWIDs in ascending TimeSec order.
                        cmd.CommandText = $@"
                            DELETE FROM Points WHERE ROWID IN (
                                SELECT ROWID FROM Points ORDER BY TimeSec ASC LIMIT {toDelete}
                            )";
                        int deleted = cmd.ExecuteNonQuery();
                        _totalPoints -= deleted;
                        LoadStatistics();

                        DebugHelper.Log(DebugLevel.Warning, "SQLiteHistoryStore",
                            $"🗑️ Purge auto: supprimé {deleted} points, reste {_totalPoints}");

                        // Vacuum pour récupérer l'espace disque
                        cmd.CommandText = "VACUUM";
                        // VACUUM rewrites the whole file to hand freed pages back to the disk, and
                        // it runs with _dbLock held, so other operations wait for it.
                        cmd.ExecuteNonQuery();
                    }
                }
                catch (Exception ex)
                {
                    // Errors are logged and not rethrown, so initialization and flush carry on
                    // after a failed purge.
                    DebugHelper.Log(DebugLevel.Error, "SQLiteHistoryStore", $"❌ Erreur PurgeToTargetCount: {ex.Message}");
                }
            }
        }

        public Task ClearAllAsync(CancellationToken cancellationToken)
        {
            if (!IsReady)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                lock (_dbLock)
                {
                    using (var cmd = _connection.CreateCommand())
                    {
                        cmd.CommandText = "DELETE FROM Points";
                        // Every row of every channel is deleted, but points still in _writeQueue
                        // are untouched and are written by the next flush.
                        cmd.ExecuteNonQuery();

                        cmd.CommandText = "VACUUM";
                        cmd.ExecuteNonQuery();
                    }

                    // Resets the cache to the empty-store sentinels directly instead of calling
                    // LoadStatistics, which would leave the bounds unchanged on an empty table.
                    _totalPoints = 0;
                    _minTime = double.MaxValue;
                    _maxTime = double.MinValue;

                    DebugHelper.Log(DebugLevel.Info, "SQLiteHistoryStore", "🗑️ Toutes les données effacées");
                }
            }, cancellationToken);
        }

        public Task FlushAsync(CancellationToken cancellationToken)
        {
            // Skips the work when the store is not ready or nothing is queued.
            if (!IsReady || _writeQueue.IsEmpty)
                return Task.CompletedTask;

            return Task.Run(() =>
            {
                lock (_dbLock)
                {
                    // Récupérer les écritures en attente
                    var batches = new List<PendingWrite>();
                    // Drains everything queued so far, so one transaction can hold many appended
                    // batches; batches enqueued after this loop wait for the next flush.
                    while (_writeQueue.TryDequeue(out var write))
                    {
                        batches.Add(write);
                    }

                    // Another flush that got the lock first may already have drained the queue.
                    if (batches.Count == 0)
                        return;

                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    int totalInserted = 0;

                    // Transaction pour atomicité et performance
                    using (var transaction = _connection.BeginTransaction())
                    {
                        try
                        {
                            using (var cmd = _connection.CreateCommand())
                            {
                                cmd.Transaction = transaction;
                                cmd.CommandText = @"
                                    INSERT INTO Points (TimeSec, Channel, Value)
                                    VALUES (@time, @channel, @value)";

                                // The command and its three parameters are created once and
                                // reused, with only their values changing per row.
                                var timeParam = cmd.Parameters.Add("@time", DbType.Double);
                                var channelParam = cmd.Parameters.Add("@channel", DbType.String);
                                var valueParam = cmd.Parameters.Add("@value", DbType.Double);

                                foreach (var batch in batches)
                                {
                                    for (int i = 0; i < batch.Timestamps.Length; i++)
                                    {
                                        double t = batch.Timestamps[i];
                                        double v = batch.Values[i];

                                        // Points whose value is NaN or infinite are skipped and
                                        // not counted; timestamps are not checked.
                                        if (double.IsNaN(v) || double.IsInfinity(v))
                                            continue;

                                        timeParam.Value = t;
                                        channelParam.Value = batch.ChannelName;
                                        valueParam.Value = v;

                                        cmd.ExecuteNonQuery();

                                        // Mise à jour des bornes
                                        if (t < _minTime) _minTime = t;
                                        if (t > _maxTime) _maxTime = t;

                                        totalInserted++;
                                    }
                                }
                            }

                            transaction.Commit();
                            // The count rises only after Commit succeeds, so a rolled-back flush
                            // leaves it unchanged.
                            _totalPoints += totalInserted;

                            sw.Stop();
                            DebugHelper.Log(DebugLevel.Debug, "SQLiteHistoryStore",
                                $"💾 Flush: {totalInserted} pts en {sw.ElapsedMilliseconds}ms (total: {_totalPoints})");

                            // Auto-purge si dépassement
                            if (_totalPoints > MAX_POINTS_BEFORE_PURGE)
                            {
                                DebugHelper.Log(DebugLevel.Warning, "SQLiteHistoryStore",
                                    $"⚠️ Auto-purge: {_totalPoints} > {MAX_POINTS_BEFORE_PURGE}");
                                // The purge runs after the commit and inside this lock, so the
                                // DataChanged event below reports the post-purge TotalPoints.
                                PurgeToTargetCount(PURGE_TARGET_POINTS);
                            }

                            // Notification
                            if (totalInserted > 0)
                            {
                                // Raised on the flushing thread with _dbLock still held. Store
                                // methods called from a handler run in Task.Run and wait for that
                                // lock, so they proceed only after the handler returns.
                                DataChanged?.Invoke(this, new HistoryDataChangedEventArgs
                                {
                                    ChartId = _chartId,
                                    PointsAdded = totalInserted,
                                    LatestTimestamp = _maxTime,
                                    TotalPoints = _totalPoints
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            // On any failure, every insert of this flush is rolled back and the
                            // error is logged, not rethrown, so the returned task still completes
                            // normally.
                            transaction.Rollback();
                            DebugHelper.Log(DebugLevel.Error, "SQLiteHistoryStore", $"❌ Erreur flush: {ex.Message}");
                        }
                    }
                }
            }, cancellationToken);
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // TIMER
        // ═══════════════════════════════════════════════════════════════════════════

        private void OnFlushTimer(object state)
        {
            // Runs on a thread-pool timer thread; ticks before InitializeAsync or after Dispose do
            // nothing.
            if (_isDisposed || !IsReady)
                return;

            try
            {
                // The flush task is not awaited. This try catches only exceptions thrown
                // synchronously by FlushAsync; errors inside the flush go to its own catch.
                FlushAsync(_cts.Token);
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "SQLiteHistoryStore", $"❌ Erreur timer flush: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // HELPERS
        // ═══════════════════════════════════════════════════════════════════════════

        private static string SanitizeFileName(string name)
        {
            // Splits on every character that is invalid in a file name, drops the empty pieces and
            // rejoins them with underscores. For example, "Bench/1" becomes "Bench_1", and "A/B"
            // and "A//B" both become "A_B".
            var invalid = Path.GetInvalidFileNameChars();
            return string.Join("_", name.Split(invalid, StringSplitOptions.RemoveEmptyEntries));
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // DISPOSE
        // ═══════════════════════════════════════════════════════════════════════════

        public void Dispose()
        {
            // A second call returns at once.
            if (_isDisposed)
                return;

            try
            {
                // Cancelling the token stops a timer-started flush that has not begun yet, and
                // disposing the timer stops new ticks.
                _cts.Cancel();

                _flushTimer?.Dispose();

                // Flush final
                if (_connection != null && !_writeQueue.IsEmpty)
                {
                    // The final flush runs while _isDisposed is still false, and Dispose waits at
                    // most 5 seconds for it.
                    FlushAsync(CancellationToken.None).Wait(5000);
                }

                // Set after the final flush, which IsReady would otherwise skip; from here timer
                // ticks, reads and writes treat the store as gone.
                _isDisposed = true;

                // Closing under _dbLock means an operation still holding the lock, such as a flush
                // that outlasted the wait, finishes before the connection is closed.
                lock (_dbLock)
                {
                    _connection?.Close();
                    _connection?.Dispose();
                }

                DebugHelper.Log(DebugLevel.Info, "SQLiteHistoryStore", $"🗑️ Disposé: {_chartId}");
            }
            catch (Exception ex)
            {
                // Errors during disposal are logged and swallowed; if one occurs before
                // _isDisposed is set, a later Dispose call runs the steps again.
                DebugHelper.Log(DebugLevel.Error, "SQLiteHistoryStore", $"❌ Erreur dispose: {ex.Message}");
            }
        }

        // ═══════════════════════════════════════════════════════════════════════════
        // NESTED TYPES
        // ═══════════════════════════════════════════════════════════════════════════

        private class PendingWrite
        {
            /// <summary>
            /// One AppendDataAsync call: a channel name with timestamp and value arrays of equal,
            /// nonzero length, as checked before enqueueing.
            /// </summary>
            public string ChannelName { get; set; }
            public double[] Timestamps { get; set; }
            public double[] Values { get; set; }
        }
    }
}
