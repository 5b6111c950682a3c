using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace DataAcquisition.Services.History
{
    /// <summary>
    /// Source des données d'historique
    /// </summary>
    public enum HistoryDataSource
    {
        /// <summary>
        /// No data found for the requested range.
        /// </summary>
        None,
        /// <summary>
        /// Served from the in-memory sliding window only.
        /// </summary>
        RAM,
        /// <summary>
        /// Served from the SQLite store only.
        /// </summary>
        Disk,
        /// <summary>
        /// The range straddles both tiers, so RAM and disk results were merged.
        /// </summary>
        Mixed
    }

    /// <summary>
    /// Service de stockage à deux niveaux pour les données temporelles des graphiques.
    ///
    /// Niveau 1 (RAM) : Fenêtre glissante haute fidélité (~15 min)
    /// Niveau 2 (Disk) : SQLite avec index temporel pour historique complet
    ///
    /// Utilisation typique :
    /// 1. Appeler InitializeAsync() pour créer la base SQLite
    /// 2. Appeler AppendDataAsync() à chaque récupération DAQ
    /// 3. Appeler GetDataAsync() pour lire une plage (RAM si récent, Disk sinon)
    /// </summary>
    public interface IHistoryService : System.IDisposable
    {
        /// <summary>
        /// Identifiant du chart associé
        /// </summary>
        string ChartId { get; }

        /// <summary>
        /// True si le service est initialisé et prêt
        /// </summary>
        bool IsReady { get; }

        /// <summary>
        /// Nombre total de points en mémoire (RAM + Disk)
        /// </summary>
        long TotalPointsCount { get; }

        /// <summary>
        /// Plage temporelle disponible (depuis → maintenant)
        /// </summary>
        (double earliest, double latest) TimeRange { get; }

        /// <summary>
        /// Durée totale des données en secondes
        /// </summary>
        double DurationSeconds { get; }

        /// <summary>
        /// Initialise le service et crée la base SQLite si nécessaire
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task InitializeAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Ajoute un batch de données au cache RAM et SQLite
        /// </summary>
        /// <param name="channelName">Nom du canal</param>
        /// <param name="timestamps">Timestamps en secondes</param>
        /// <param name="values">Valeurs correspondantes</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task AppendDataAsync(string channelName, double[] timestamps, double[] values, CancellationToken cancellationToken);

        /// <summary>
        /// Récupère les données pour une plage temporelle
        /// La source (RAM ou Disk) est déterminée automatiquement
        /// </summary>
        /// <param name="channelName">Nom du canal</param>
        /// <param name="startTime">Début de la plage (secondes)</param>
        /// <param name="endTime">Fin de la plage (secondes)</param>
        /// <param name="maxPoints">Nombre max de points à retourner (pour LTTB)</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task<HistoryDataResult> GetDataAsync(string channelName, double startTime, double endTime, int maxPoints, CancellationToken cancellationToken);

        /// <summary>
        /// Récupère les données pour plusieurs canaux
        /// </summary>
        /// <param name="channelNames">Liste des canaux</param>
        /// <param name="startTime">Début de la plage (secondes)</param>
        /// <param name="endTime">Fin de la plage (secondes)</param>
        /// <param name="maxPointsPerChannel">Nombre max de points par canal</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task<Dictionary<string, HistoryDataResult>> GetMultiChannelDataAsync(
            IEnumerable<string> channelNames,
            double startTime,
            double endTime,
            int maxPointsPerChannel,
            CancellationToken cancellationToken);

        /// <summary>
        /// Liste les noms de canaux disponibles dans l'historique
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task<IReadOnlyList<string>> GetChannelNamesAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Purge les données plus anciennes que la durée spécifiée
        /// </summary>
        /// <param name="maxAgeSeconds">Âge maximum en secondes</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task PurgeOldDataAsync(double maxAgeSeconds, CancellationToken cancellationToken);

        /// <summary>
        /// Efface toutes les données (RAM et SQLite)
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task ClearAllAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Force l'écriture des données en attente vers SQLite
        /// </summary>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task FlushAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Événement déclenché quand de nouvelles données sont ajoutées
        /// </summary>
        event System.EventHandler<HistoryDataChangedEventArgs> DataChanged;
    }
}
