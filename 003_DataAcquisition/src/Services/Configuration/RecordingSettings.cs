namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration d'enregistrement et de sauvegarde
    /// </summary>
    public class RecordingSettings
    {
        // Section "Enregistrement"
        public bool EnableDecimation { get; set; } = false; // "Sauvegarder tous les échantillons"
        /// <summary>
        /// The comment texts are the labels of the matching settings screen fields.
        /// </summary>
        public bool SaveFileCheckbox { get; set; } = false; // "Enregistrer Fichier"
        /// <summary>
        /// At 1 every sample is kept.
        /// </summary>
        public int DecimationFactor { get; set; } = 1; // "Facteur"
        /// <summary>
        /// Milliseconds; 2000 means a backup every 2 s.
        /// </summary>
        public int BackupFrequency { get; set; } = 2000; // "Sauvegarde de Données - Fréquence" (ms)
    }
}
