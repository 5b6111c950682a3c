using DataAcquisition.Services.Configuration;

namespace DataAcquisition.Models
{
    /// <summary>
    /// Configuration pour le traitement d'un signal en temps réel
    /// Contient toutes les informations nécessaires pour appliquer les filtres demandés
    /// </summary>
    public class SignalProcessingConfig
    {
        /// <summary>
        /// Identifiant unique du chart demandeur
        /// </summary>
        public string ChartId { get; set; }

        /// <summary>
        /// Identifiant du canal à traiter
        /// </summary>
        public string ChannelName { get; set; }

        /// <summary>
        /// Indique si un filtre doit être appliqué
        /// </summary>
        public bool ApplyFilter { get; set; }

        /// <summary>
        /// Type de filtre ("Frequency" ou "Rotation")
        /// </summary>
        public string FilterType { get; set; }

        /// <summary>
        /// Nom du filtre à appliquer
        /// </summary>
        public string FilterName { get; set; }

        /// <summary>
        /// Fréquence de coupure basse (en Hz)
        /// </summary>
        public double LowerFrequency { get; set; }

        /// <summary>
        /// Fréquence de coupure haute (en Hz)
        /// </summary>
        public double UpperFrequency { get; set; }

        /// <summary>
        /// Fonction EU à appliquer (ex: "Amplitude/Phase", "RMS", etc.)
        /// </summary>
        public string Function { get; set; }

        /// <summary>
        /// Taille de la fenêtre de données à retourner
        /// </summary>
        public int WindowSize { get; set; } = 1000;

        /// <summary>
        /// Configuration du trigger (optionnel)
        /// </summary>
        public TriggerConfig Trigger { get; set; }

        // ========================================
        // METHODES UTILITAIRES
        // ========================================

        /// <summary>
        /// Génère une clé unique pour les caches basée sur la configuration
        /// </summary>
        public string GetCacheKey()
        {
            // The frequencies use the default double-to-string formatting of the current culture,
            // unlike the "F0" key built by GlobalProcessedSignalCache. The two keys are not
            // interchangeable.
            var filterInfo = ApplyFilter 
                ? $"F-{FilterType}-{FilterName}-{LowerFrequency}-{UpperFrequency}" 
                : "NoFilter";
            
            // WindowSize and Trigger are not part of the key, so configurations that differ only
            // in those fields share a cache key. The '|' separator in values would be ambiguous if
            // a name contained it.
            return $"{ChannelName}|{filterInfo}|{Function}";
        }
    }
}
