namespace DataAcquisition.Services.Recording
{
    /// <summary>
    /// Configuration des exports post-enregistrement (indépendante du mode).
    /// </summary>
    public class TdmsExportConfig
    {
        // Par défaut : Excel OUI, CSV NON
        public bool ExportExcel { get; set; } = true;
        /// <summary>
        /// These options describe post-recording exports only; they play no part in how the TDMS
        /// file is written.
        /// </summary>
        public bool ExportCsv { get; set; } = false;
        
        // Inclure les stats (centrales + avancées)
        public bool IncludeStatistics { get; set; } = true;
        
        // Inclure les harmoniques
        public bool IncludeHarmonics { get; set; } = true;
        
        // Inclure les canaux virtuels
        public bool IncludeVirtualChannels { get; set; } = true;
        
        // Inclure les signaux bruts (optionnel — fichiers gros)
        public bool IncludeRawSignals { get; set; } = false;
    }
}
