namespace DataAcquisition.Services.Recording
{
    using System;
    using System.IO;

    /// <summary>
    /// Configuration d'enregistrement unifiée.
    ///
    /// Types disponibles :
    /// - Periodic
    /// - Continuous
    ///
    /// RELATIONS ENTRE LES TAUX :
    /// - AcquisitionSampleRate = taux hardware (NI DAQ)
    /// - SaveSampleRate        = taux d'écriture disque (peut être < acquisition)
    ///
    /// Si SaveSampleRate < AcquisitionSampleRate :
    ///   L'écriture TDMS sauvegarde UN échantillon sur N (N = DecimationFactor)
    /// </summary>
    public class RecordingConfig
    {
        // ═══════════════════════════════════════════
        // PROPRIÉTÉS MÉTIER
        // ═══════════════════════════════════════════

        public string Author { get; set; } = "BrilaVel Energy";
        public RecordingType RecordingType { get; set; }

        // ── Output ──
        public string SaveDirectory { get; set; }          // Répertoire racine
        public string FileName { get; set; }               // Nom SANS .tdms (précalculé par factory)
        public string ProjectName { get; set; }            // Nom du projet

        // ── Taux d'échantillonnage ──
        public double AcquisitionSampleRate { get; set; }  // Taux hardware NI DAQ
        public double SaveSampleRate { get; set; }         // Taux d'écriture disque

        // ── Device ──
        public int NumberOfChannels { get; set; }          // Nombre de canaux
        public string[] ChannelNames { get; set; }         // Noms des canaux (optionnel)

        // ── Auto-stop ──
        public bool AutoStop { get; set; }                 // Arrêt auto ?
        public TimeSpan? AutoStopDuration { get; set; }    // Durée avant arrêt auto

        // ── Propriétés calculées ──
        public string FullFilePath => string.IsNullOrEmpty(SaveDirectory) ||
                                       string.IsNullOrEmpty(FileName)
            ? string.Empty
            : Path.Combine(SaveDirectory, $"{FileName}.tdms");

        /// <summary>
        /// Facteur de décimation = taux_acquisition / taux_save.
        /// Ex: 50Hz / 1Hz = 50 → 1 échantillon sur 50 est sauvegardé.
        /// Si SaveSampleRate == AcquisitionSampleRate, decimation = 1 (pas de sous-échantillonnage).
        /// </summary>
        public int DecimationFactor
        {
            get
            {
                // Zero or negative rates mean no decimation, rather than a division by zero.
                if (SaveSampleRate <= 0 || AcquisitionSampleRate <= 0) return 1;
                if (SaveSampleRate >= AcquisitionSampleRate) return 1;
                // The ratio is rounded, not truncated. Example: 50 Hz / 3 Hz = 16.67 gives 17, so
                // the real save rate is about 2.94 Hz.
                return Math.Max(1, (int)Math.Round(AcquisitionSampleRate / SaveSampleRate));
            }
        }

        /// <summary>
        /// True si le taux de sauvegarde est inférieur au taux d'acquisition.
        /// </summary>
        public bool NeedsDecimation => DecimationFactor > 1;

        /// <summary>
        /// Taux de sauvegarde effectif (Hz).
        /// Fallback sur AcquisitionSampleRate si SaveSampleRate non renseigné.
        /// </summary>
        public double EffectiveSaveRate =>
            SaveSampleRate > 0 ? SaveSampleRate : AcquisitionSampleRate;

        // ═══════════════════════════════════════════
        // FACTORIES (précalculent FileName SANS .tdms)
        // ═══════════════════════════════════════════

        public static RecordingConfig CreatePeriodicConfig(
            string saveDirectory,
            string fileName,
            string projectName,
            double sampleRate,
            int numberOfChannels,
            bool autoStop = false,
            TimeSpan? autoStopDuration = null,
            double acquisitionSampleRate = 0)
        {
            // acquisitionSampleRate : taux hardware réel (peut être > sampleRate)
            // sampleRate            : taux sélectionné dans l'UI = taux d'écriture TDMS
            // Si acquisitionSampleRate non fourni, on assume acquisition == save
            var acqRate = acquisitionSampleRate > 0 ? acquisitionSampleRate : sampleRate;
            // A missing UI rate falls back to the acquisition rate; if both are 0, Validate
            // rejects the config.
            var saveRate = sampleRate > 0 ? sampleRate : acqRate;

            return new RecordingConfig
            {
                RecordingType = RecordingType.Periodic,
                SaveDirectory = saveDirectory,
                FileName = BuildFileName(fileName, RecordingType.Periodic),
                ProjectName = projectName ?? "Default",
                AcquisitionSampleRate = acqRate,
                SaveSampleRate = saveRate,
                NumberOfChannels = numberOfChannels,
                AutoStop = autoStop,
                AutoStopDuration = autoStopDuration
            };
        }

        public static RecordingConfig CreateContinuousConfig(
            string saveDirectory,
            string projectName,
            double sampleRate,
            int numberOfChannels,
            double saveSampleRate = 0)
        {
            // saveSampleRate : taux de sauvegarde disque différent du taux d'acquisition
            // Ex : acqRate=50Hz, saveRate=1Hz → décimation 1/50
            var saveRate = saveSampleRate > 0 ? saveSampleRate : sampleRate;

            return new RecordingConfig
            {
                RecordingType = RecordingType.Continuous,
                SaveDirectory = saveDirectory,
                FileName = BuildFileName("Backup", RecordingType.Continuous),
                ProjectName = projectName ?? "Default",
                AcquisitionSampleRate = sampleRate,
                SaveSampleRate = saveRate,
                NumberOfChannels = numberOfChannels,
                AutoStop = false,
                AutoStopDuration = null
            };
        }

        private static string BuildFileName(string baseName, RecordingType type)
        {
            // The timestamp uses local time with second resolution, so two configs built in the
            // same second with the same base name produce the same file name.
            var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");

            // Nettoyer tout éventuel .tdms résiduel dans baseName
            if (!string.IsNullOrWhiteSpace(baseName))
                baseName = baseName.Replace(".tdms", "").Replace(".TDMS", "").Trim();

            if (string.IsNullOrWhiteSpace(baseName))
                baseName = type == RecordingType.Continuous ? "Backup" : "Record";

            // Example: "Test" becomes "Test_Periodic_20240101_120000".
            return $"{baseName}_{type}_{timestamp}";
        }

        // ═══════════════════════════════════════════
        // VALIDATION
        // ═══════════════════════════════════════════

        public string Validate()
        {
            if (string.IsNullOrWhiteSpace(SaveDirectory)) return "SaveDirectory est requis.";
            if (AcquisitionSampleRate <= 0) return "AcquisitionSampleRate doit être > 0.";
            if (NumberOfChannels <= 0) return "NumberOfChannels doit être > 0.";
            // A SaveSampleRate of 0 is accepted, because EffectiveSaveRate then falls back to the
            // acquisition rate.
            if (SaveSampleRate > 0 && SaveSampleRate > AcquisitionSampleRate)
                return $"SaveSampleRate ({SaveSampleRate} Hz) > AcquisitionSampleRate ({AcquisitionSampleRate} Hz).";
            if (AutoStop)
            {
                if (!AutoStopDuration.HasValue || AutoStopDuration.Value.TotalSeconds <= 0)
                    return "AutoStopDuration doit être > 0 si AutoStop est activé.";
            }
            return null;
        }

        public override string ToString()
        {
            return $"RecordingConfig[{RecordingType}, {EffectiveSaveRate}Hz" +
                   (NeedsDecimation ? $" (÷{DecimationFactor})" : "") +
                   $", {NumberOfChannels}ch, {Path.GetFileName(FullFilePath)}]";
        }
    }
}
