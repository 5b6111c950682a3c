using System;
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
    /// Service d'historique temps réel pour ZÉRO PERTE DE DONNÉES.
    /// 
    /// Architecture hybride:
    /// - RAM: 60 secondes rolling buffer (accès instantané pour affichage live)
    /// - Disque: SQLite 24 heures de rétention (historique long terme)
    /// 
    /// Principe fondamental: Les données sont TOUJOURS écrites sur disque,
    /// le RAM n'est qu'un cache pour les vues récentes.
    /// </summary>
    public interface IHistoryService : IDisposable
    {
        /// <summary>Identifiant unique du chart associé</summary>
        string ChartId { get; }
        
        /// <summary>Service prêt à recevoir des données</summary>
        bool IsReady { get; }
        
        /// <summary>Nombre total de points stockés</summary>
        long TotalPointsCount { get; }
        
        /// <summary>Plage temporelle des données disponibles</summary>
        (double MinTime, double MaxTime) TimeRange { get; }
        
        /// <summary>Durée totale des données (secondes)</summary>
        double DurationSeconds { get; }
        
        /// <summary>Événement déclenché quand de nouvelles données sont ajoutées</summary>
        event EventHandler<HistoryDataChangedEventArgs> DataChanged;
        
        /// <summary>
        /// Initialise le service et charge les métadonnées existantes.
        /// </summary>
        Task InitializeAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// Ajoute un lot de données au service historique.
        /// GARANTIE: Les données sont persistées sur disque avant de retourner.
        /// </summary>
        /// <param name="channelName">Nom du canal</param>
        /// <param name="timestamps">Tableau des timestamps ChartTime (secondes)</param>
        /// <param name="values">Tableau des valeurs correspondantes</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task AppendDataAsync(string channelName, double[] timestamps, double[] values, CancellationToken cancellationToken);
        
        /// <summary>
        /// Récupère les données d'un canal sur une plage temporelle.
        /// Optimise automatiquement entre RAM et Disque selon la demande.
        /// </summary>
        /// <param name="channelName">Nom du canal</param>
        /// <param name="startTime">Début de la plage (ChartTime)</param>
        /// <param name="endTime">Fin de la plage (ChartTime)</param>
        /// <param name="maxPoints">Nombre max de points (décimation automatique)</param>
        /// <param name="cancellationToken">Token d'annulation</param>
        Task<HistoryDataResult> GetDataAsync(string channelName, double startTime, double endTime, 
            int maxPoints, CancellationToken cancellationToken);
        
        /// <summary>
        /// Récupère les données de plusieurs canaux sur une plage.
        /// </summary>
        Task<Dictionary<string, HistoryDataResult>> GetMultiChannelDataAsync(
            IEnumerable<string> channelNames, double startTime, double endTime, int maxPointsPerChannel,
            CancellationToken cancellationToken);
        
        /// <summary>
        /// Liste les noms de canaux disponibles.
        /// </summary>
        Task<IReadOnlyList<string>> GetChannelNamesAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// Purge les données plus anciennes que maxAgeSeconds.
        /// </summary>
        Task PurgeOldDataAsync(double maxAgeSeconds, CancellationToken cancellationToken);
        
        /// <summary>
        /// Efface toutes les données du chart.
        /// </summary>
        Task ClearAllAsync(CancellationToken cancellationToken);
        
        /// <summary>
        /// Force l'écriture des données en attente.
        /// </summary>
        Task FlushAsync(CancellationToken cancellationToken);
    }
    
    /// <summary>
    /// Résultat d'une requête de données historiques.
    /// </summary>
    public class HistoryDataResult
    {
        /// <summary>Nom du canal</summary>
        public string ChannelName { get; set; }
        
        /// <summary>Timestamps (ChartTime)</summary>
        public double[] Timestamps { get; set; }
        
        /// <summary>Valeurs</summary>
        public double[] Values { get; set; }
        
        /// <summary>Nombre de points</summary>
        public int PointCount => Timestamps?.Length ?? 0;
        
        /// <summary>Données décimées?</summary>
        public bool IsDecimated { get; set; }
        
        /// <summary>Facteur de décimation appliqué</summary>
        public int DecimationFactor { get; set; } = 1;
        
        /// <summary>Source des données (RAM/Disk)</summary>
        public HistoryDataSource Source { get; set; }
        
        /// <summary>Temps de requête (ms)</summary>
        public double QueryTimeMs { get; set; }
        
        /// <summary>Résultat vide</summary>
        public static HistoryDataResult Empty(string channelName) => new HistoryDataResult
        {
            ChannelName = channelName,
            Timestamps = Array.Empty<double>(),
            Values = Array.Empty<double>(),
            Source = HistoryDataSource.None
        };
    }
    
    /// <summary>
    /// Arguments d'événement pour mise à jour des données.
    /// </summary>
    public class HistoryDataChangedEventArgs : EventArgs
    {
        /// <summary>ID du chart</summary>
        public string ChartId { get; set; }
        
        /// <summary>Canal modifié</summary>
        public string ChannelName { get; set; }
        
        /// <summary>Nombre de points ajoutés</summary>
        public int PointsAdded { get; set; }
        
        /// <summary>Timestamp le plus récent</summary>
        public double LatestTimestamp { get; set; }
        
        /// <summary>Total de points stockés</summary>
        public long TotalPoints { get; set; }
    }
}
