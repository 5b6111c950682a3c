namespace DataAcquisition.Models
{
    /// <summary>
    /// Configuration de fenêtre des charts
    /// </summary>
    public class ViewportConfig
    {
        /// <summary>
        /// Durée d'affichage en secondes (défaut: 10s)
        /// </summary>
        public double ViewportDurationSeconds { get; set; } = 10;

        /// <summary>
        /// Durée maximale de stockage en secondes (défaut: 60s)
        /// </summary>
        public double MaxHistorySeconds { get; set; } = 60;

        /// <summary>
        /// Activer/désactiver l'auto-scroll (défaut: true)
        /// </summary>
        public bool AutoScroll { get; set; } = true;
    }
}
