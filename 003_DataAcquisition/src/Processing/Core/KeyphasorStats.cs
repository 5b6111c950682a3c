namespace DataAcquisition.Processing.Core
{
    /// <summary>
    /// Statistiques de vitesse d'un canal keyphasor
    /// </summary>
    public class KeyphasorStats
    {
        /// <summary>
        /// Nom du canal keyphasor
        /// </summary>
        public string ChannelName { get; set; }
        
        /// <summary>
        /// Nombre total de pics détectés
        /// </summary>
        public int PeakCount { get; set; }
        
        /// <summary>
        /// Dernière période mesurée en secondes
        /// </summary>
        public double LastPeriod { get; set; }
        
        /// <summary>
        /// Période moyenne sur les dernières mesures en secondes
        /// </summary>
        public double AveragePeriod { get; set; }
        
        /// <summary>
        /// Vitesse en RPM (Rotations Par Minute)
        /// RPM = 60 / AveragePeriod
        /// </summary>
        public double RPM { get; set; }
        
        /// <summary>
        /// Fréquence de rotation en Hz
        /// Frequency = 1 / AveragePeriod
        /// </summary>
        public double Frequency { get; set; }
        
        /// <summary>
        /// Timestamp du dernier pic détecté (en secondes depuis le début de l'acquisition)
        /// </summary>
        public double LastPeakTimestamp { get; set; }
        
        /// <summary>
        /// Retourne une représentation textuelle des statistiques
        /// </summary>
        public override string ToString()
        {
            // ToString is culture-sensitive, so the decimal separator follows the current culture.
            // RPM and Freq are shown with one and two decimals, for example "KP1: RPM=1500.0,
            // Freq=25.00Hz, Peaks=120".
            return $"{ChannelName}: RPM={RPM:F1}, Freq={Frequency:F2}Hz, Peaks={PeakCount}";
        }
    }
}
