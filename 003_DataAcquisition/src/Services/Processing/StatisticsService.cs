using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataAcquisition.DataStructures;
using DataAcquisition.Processing.Harmonics;

namespace DataAcquisition.Services.Processing
{
    /// <summary>
    /// Service de calcul de statistiques avec cache
    /// </summary>
    public class StatisticsService : IStatisticsService
    {
        /// <summary>
        /// Stats use at most the newest 10000 samples. Older samples in the buffer are ignored.
        /// </summary>
        private const int MAX_SAMPLES_FOR_STATS = 10000; // Limite pour performance

        /// <summary>
        /// One entry per channel name. Each calculation replaces the previous result, last writer
        /// wins.
        /// </summary>
        private readonly ConcurrentDictionary<string, ChannelStatistics> _cache = new();
        private readonly object _calculationLock = new object();

        /// <summary>
        /// Calcule les statistiques pour un canal (rapide, utilise cache)
        /// </summary>
        public ChannelStatistics CalculateStatistics(string channelName, SignalBuffer buffer)
        {
            try
            {
                // An empty or missing buffer returns null and leaves the cache untouched.
                if (buffer == null || buffer.Count == 0)
                    return null;

                int sampleCount = Math.Min(buffer.Count, MAX_SAMPLES_FOR_STATS);

                // Louer les buffers depuis le pool partagé (.NET Framework 4.7.2 → System.Buffers nuget)
                double[] dataBuffer = ArrayPool<double>.Shared.Rent(sampleCount);
                // Rent may return arrays longer than sampleCount. Every loop below must use
                // sampleCount, never the array Length.
                DateTime[] timestampBuffer = ArrayPool<DateTime>.Shared.Rent(sampleCount);

                try
                {
                    buffer.CopyLatestTo(dataBuffer, timestampBuffer, sampleCount);

                    var stats = new ChannelStatistics
                    {
                        ChannelName = channelName,
                        SampleCount = sampleCount,
                        Timestamp = DateTime.Now,
                        SampleRate = buffer.SampleRate
                    };

                    // Calculer stats de base (sur copie)
                    CalculateBasicStats(dataBuffer, sampleCount, stats);

                    // Calculer stats de fréquence
                    CalculateFrequencyStats(dataBuffer, sampleCount, buffer.SampleRate, stats);

                    // Mettre en cache (thread-safe)
                    _cache[channelName] = stats;

                    return stats;
                }
                finally
                {
                    // Returned without clearing, so a later renter may see old samples past what
                    // it writes.
                    ArrayPool<double>.Shared.Return(dataBuffer, clearArray: false);
                    ArrayPool<DateTime>.Shared.Return(timestampBuffer, clearArray: false);
                }
            }
            catch (Exception)
            {
                // Any failure yields null, same as an empty buffer. Callers cannot tell the two
                // apart.
                return null;
            }
        }

        /// <summary>
        /// Calcule les statistiques de façon asynchrone
        /// </summary>
        public async Task<ChannelStatistics> CalculateStatisticsAsync(string channelName, SignalBuffer buffer)
        {
            return await Task.Run(() => CalculateStatistics(channelName, buffer));
        }

        /// <summary>
        /// Calcule les stats de tous les canaux en parallèle
        /// </summary>
        public async Task<Dictionary<string, ChannelStatistics>> CalculateAllStatisticsAsync(
            ConcurrentDictionary<string, SignalBuffer> channels)
        {
            return await Task.Run(() =>
            {
                var results = new ConcurrentDictionary<string, ChannelStatistics>();

                // Channels run concurrently, and each call rents its own pooled arrays.
                Parallel.ForEach(channels, kvp =>
                {
                    try
                    {
                        var stats = CalculateStatistics(kvp.Key, kvp.Value);
                        if (stats != null)
                        {
                            // Channels whose stats are null (empty buffer or error) are left out
                            // of the returned dictionary.
                            results[kvp.Key] = stats;
                        }
                    }
                    catch (Exception)
                    {
                        // Ignorer les erreurs
                    }
                });

                return results.ToDictionary(kvp => kvp.Key, kvp => kvp.Value);
            });
        }

        #region Calculs

        /// <summary>
        /// Calcule les statistiques de base en une seule passe
        /// </summary>
        private static void CalculateBasicStats(double[] data, int length, ChannelStatistics stats)
        {
            if (length == 0) return;

            // Calculer min, max, sum en une seule passe (plus rapide)
            double sum = 0, sumSquares = 0;
            double minValue = double.MaxValue;
            double maxValue = double.MinValue;

            for (int i = 0; i < length; i++)
            {
                double value = data[i];

                sum += value;
                sumSquares += value * value;
                if (value < minValue) minValue = value;
                if (value > maxValue) maxValue = value;
            }

            // Calculs finaux
            double mean = sum / length;
            // Population variance computed as E[x²] − mean². Rounding can make it slightly
            // negative on near-constant signals. Example: values 2 and 4 give 10 − 9 = 1.
            double variance = (sumSquares / length) - (mean * mean);
            // The clamp only protects StdDev. Variance below still stores the raw value, which may
            // be a tiny negative.
            double stdDev = Math.Sqrt(Math.Max(0, variance)); // Éviter sqrt(négatif)

            // Assignation directe (évite les allocations)
            stats.Mean = mean;
            stats.Min = minValue;
            stats.Max = maxValue;
            stats.PeakToPeak = maxValue - minValue;
            // RMS includes the DC offset. Example: a constant 3 gives RMS 3 and StdDev 0.
            stats.RMS = Math.Sqrt(sumSquares / length);
            stats.StdDev = stdDev;
            stats.Variance = variance;
        }

        /// <summary>
        /// Calcule les stats de fréquence (approximation rapide)
        /// </summary>
        private static void CalculateFrequencyStats(double[] data, int length, double sampleRate, ChannelStatistics stats)
        {
            // Estimation de la fréquence dominante
            try
            {
                if (length < 2 || sampleRate <= 0)
                {
                    stats.DominantFrequency = 0;
                    return;
                }

                // Estimation par passages par zéro
                int zeroCrossings = CountZeroCrossings(data, length);
                // Example: 1000 samples at 500 Hz span 2 s. 40 crossings give 20 cycles, so 10 Hz.
                double duration = (double)length / sampleRate;
                // Counts crossings of zero, not of the mean, so a signal with a DC offset that
                // never reaches zero reads 0 Hz.
                double estimatedFrequency = (zeroCrossings / 2.0) / duration;

                stats.DominantFrequency = estimatedFrequency;
            }
            catch (Exception)
            {
                stats.DominantFrequency = 0;
            }
        }

        /// <summary>
        /// Compte les croisements de zéro
        /// </summary>
        private static int CountZeroCrossings(double[] data, int length)
        {
            if (length < 2) return 0;

            int crossings = 0;

            for (int i = 1; i < length; i++)
            {
                // Zero counts as positive, so a run of zeros between two negative samples adds two
                // crossings.
                if ((data[i - 1] >= 0 && data[i] < 0) || (data[i - 1] < 0 && data[i] >= 0))
                {
                    crossings++;
                }
            }

            return crossings;
        }

        #endregion

        #region Cache

        /// <summary>
        /// Récupère les stats depuis le cache
        /// </summary>
        public ChannelStatistics GetCachedStatistics(string channelName)
        {
            return _cache.TryGetValue(channelName, out var stats) ? stats : null;
        }

        /// <summary>
        /// Vide le cache
        /// </summary>
        public void ClearCache()
        {
            _cache.Clear();
        }

        #endregion
    }
}
