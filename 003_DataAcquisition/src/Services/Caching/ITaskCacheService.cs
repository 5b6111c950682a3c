using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Services.DataAcquisition;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.Services.Caching
{
    /// <summary>
    /// Service de cache pour les tâches DAQmx avec support IChannelCacheService
    /// </summary>
    public interface ITaskCacheService
    {
        /// <summary>
        /// Obtient la liste des tâches en cache
        /// </summary>
        IReadOnlyList<string> CachedTasks { get; }

        /// <summary>
        /// Dernière date de rafraîchissement
        /// </summary>
        DateTime LastRefreshed { get; }

        /// <summary>
        /// Indique si le cache est initialisé
        /// </summary>
        bool IsInitialized { get; }

        /// <summary>
        /// Initialise le cache au démarrage
        /// </summary>
        Task InitializeAsync();

        /// <summary>
        /// Initialise le cache au démarrage avec support d'annulation
        /// </summary>
        /// <param name="cancellationToken">Token pour l'annulation</param>
        /// <returns>Task représentant l'opération asynchrone</returns>
        Task InitializeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Vérifie si une tâche existe pour le nom donné
        /// </summary>
        Task<bool> TaskExistsAsync(string taskName, CancellationToken cancellationToken);

        /// <summary>
        /// Force le rafraîchissement des tâches
        /// </summary>
        Task RefreshAsync();

        /// <summary>
        /// Force le rafraîchissement des tâches avec support d'annulation
        /// </summary>
        /// <param name="cancellationToken">Token pour l'annulation</param>
        /// <returns>Task représentant l'opération asynchrone</returns>
        Task RefreshAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Force la réinitialisation complète du driver DAQmx
        /// </summary>
        Task<bool> ReinitializeAsync();

        /// <summary>
        /// Force la réinitialisation complète du driver DAQmx avec support d'annulation
        /// </summary>
        /// <param name="cancellationToken">Token pour l'annulation</param>
        /// <returns>Task représentant l'opération asynchrone</returns>
        Task<bool> ReinitializeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Vérifie si une tâche existe dans le cache
        /// </summary>
        bool ContainsTask(string? taskName);

        /// <summary>
        /// Looks a task up by name and returns null when the cache does not hold it; null input is
        /// accepted.
        /// </summary>
        string? GetTaskByName(string? taskName);

        /// <summary>
        /// Gets the first available task or null
        /// </summary>
        /// <returns>First available task or null if no tasks available</returns>
        string? GetFirstTask();

        /// <summary>
        /// A stricter check than IsInitialized.
        /// </summary>
        bool IsFullyInitialized();

        /// <summary>
        /// Obtient le nombre de tâches en cache
        /// </summary>
        int GetTaskCount();
    }
}
