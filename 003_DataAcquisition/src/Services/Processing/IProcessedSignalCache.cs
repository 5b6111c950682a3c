using DataAcquisition.Models;

namespace DataAcquisition.Services.Processing
{
    /// <summary>
    /// Cache LRU pour signaux traités (FFT, filtrés, etc.)
    /// Évite recalculs coûteux
    /// </summary>
    public interface IProcessedSignalCache
    {
        /// <summary>
        /// Nombre d'éléments dans le cache
        /// </summary>
        int Count { get; }
        /// <summary>
        /// Taille maximale du cache
        /// </summary>
        int MaxSize { get; }
        /// <summary>
        /// Nombre de hits (récupérations réussies)
        /// </summary>
        long HitCount { get; }
        /// <summary>
        /// Nombre de misses (récupérations échouées)
        /// </summary>
        long MissCount { get; }
        /// <summary>
        /// Taux de hit (0.0 à 1.0)
        /// </summary>
        double HitRate { get; }
        /// <summary>
        /// Tente de récupérer un élément du cache
        /// </summary>
        /// <param name="key">Clé de l'élément</param>
        /// <param name="value">Valeur récupérée (si trouvé)</param>
        /// <returns>true si trouvé, false sinon</returns>
        bool TryGet(string key, out SignalData value);
        /// <summary>
        /// Ajoute un élément au cache
        /// </summary>
        /// <param name="key">Clé de l'élément</param>
        /// <param name="value">Valeur à ajouter</param>
        void Add(string key, SignalData value);
        /// <summary>
        /// Supprime un élément du cache
        /// </summary>
        /// <param name="key">Clé de l'élément</param>
        /// <returns>true si supprimé, false sinon</returns>
        bool Remove(string key);
        /// <summary>
        /// Vide complètement le cache
        /// </summary>
        void Clear();

        /// <summary>
        /// Supprime les entrées expirées du cache
        /// </summary>
        int RemoveExpired();
        /// <summary>
        /// Obtient les statistiques du cache
        /// </summary>
        ProcessedSignalCache.CacheStats GetStats();
        /// <summary>
        /// Affiche les statistiques du cache
        /// </summary>
        void PrintStats();
    }
}
