namespace DataAcquisition.Processing.Core
{
    /// <summary>
    /// Statistiques du PeakDetector pour le diagnostic et l'affichage.
    /// </summary>
    public class PeakDetectorStats
    {
        /// <summary>Timestamp du dernier pic confirmé</summary>
        public double LastPeakTimestamp { get; set; }

        /// <summary>Nombre d'échantillons depuis le dernier pic</summary>
        public int SamplesSinceLastPeak { get; set; }

        /// <summary>True si au-dessus du seuil actuellement</summary>
        public bool IsAboveThreshold { get; set; }

        /// <summary>True si état de base intialisé</summary>
        public bool HasState { get; set; }

        /// <summary>Dernier interval valide entre pics</summary>
        public double LastValidInterval { get; set; }

        /// <summary>Nombre total de pics confirmés</summary>
        public int PeakCount { get; set; }

        // Métriques temporelles pour le diagnostic timeout

        /// <summary>Timestamp actuel du dernier échantillon traité</summary>
        public double CurrentTimestamp { get; set; }

        /// <summary>Secondes écoulées depuis le dernier pic (-1 si aucun pic)</summary>
        public double TimeSinceLastPeak { get; set; }

        /// <summary>Fréquence actuelle (RPM/60) si RPM valide</summary>
        public double CurrentFrequency { get; set; }

        /// <summary>RPM actuel si valide</summary>
        public double CurrentRPM { get; set; }

        /// <summary>Nombre d'échantillons bufferisés (toujours 0)</summary>
        public int BufferCount { get; set; }

        /// <summary>
        /// RPM is zero whenever the detector is timed out, so any case not caught above falls
        /// through to the timeout text, including before the second peak.
        /// </summary>
        public override string ToString()
        {
            if (CurrentRPM > 0)
                return $"✅ RPM={CurrentRPM:F1} | {CurrentFrequency:F2}Hz | Peaks={PeakCount}";

            if (PeakCount == 1)
                return "⏳ 1 pic, attente...";

            if (PeakCount == 0)
                return "🔴 Aucun pic";

            return $"⏰ Timeout ({TimeSinceLastPeak:F1}s)";
        }
    }
}
