using DataAcquisition.DataStructures;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace DataAcquisition.Services.Processing
{
    /// <summary>
    /// Service de calcul des statistiques sur des buffers de signaux avec caching et validation
    /// </summary>
    public interface IStatisticsService
    {
        /// <summary>
        /// Calcule les statistiques pour un buffer spécifique.
        /// Utilise un cache court (1 seconde) pour éviter les calculs redondants.
        /// </summary>
        ChannelStatistics CalculateStatistics(string channelName, SignalBuffer buffer);

        /// <summary>
        /// Calcule les statistiques de manière asynchrone (Task-based pour UI non-bloquant)
        /// </summary>
        Task<ChannelStatistics> CalculateStatisticsAsync(string channelName, SignalBuffer buffer);

        /// <summary>
        /// Calcule les statistiques pour plusieurs canaux en parallèle
        /// </summary>
        Task<Dictionary<string, ChannelStatistics>> CalculateAllStatisticsAsync(ConcurrentDictionary<string, SignalBuffer> channels);

        /// <summary>
        /// Récupère les statistiques du cache si disponibles et valides
        /// </summary>
        ChannelStatistics GetCachedStatistics(string channelName);

        /// <summary>
        /// Efface le cache des statistiques
        /// </summary>
        void ClearCache();
    }
}
