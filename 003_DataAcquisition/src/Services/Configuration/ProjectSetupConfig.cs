/*
 * Holds the project folder locations and the auto-export options. The default paths are computed
 * from the user's Personal (Documents) folder at construction time. Clone makes a full copy,
 * including a separate ExportSettings, so editing the copy never changes the original.
 * ExportSettings is a flat set of flags selecting export formats and data kinds; its own Clone
 * copies every flag.
 */
using System;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration pour la page ProjectSetup
    /// </summary>
    public class ProjectSetupConfig
    {
        /// <summary>
        /// These string.Empty initialisers run before the constructor body, which then overwrites
        /// all four paths, so a new instance never exposes empty paths.
        /// </summary>
        public string ProjectPath { get; set; } = string.Empty;
        public string BackupPath { get; set; } = string.Empty;
        public string LoadConfigPath { get; set; } = string.Empty;
        public string BackupConfigPath { get; set; } = string.Empty;
        public ExportSettings ExportSettings { get; set; } = new ExportSettings();

        public ProjectSetupConfig()
        {
            // The paths are only combined as strings; no directory or file is created or checked
            // here. Example: with Documents at D:\Docs, LoadConfigPath becomes
            // D:\Docs\DataAcquisition\Config\load.config.
            string baseDir = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                "DataAcquisition");

            ProjectPath = System.IO.Path.Combine(baseDir, "Projects");
            BackupPath = System.IO.Path.Combine(baseDir, "Backup");
            LoadConfigPath = System.IO.Path.Combine(baseDir, "Config", "load.config");
            BackupConfigPath = System.IO.Path.Combine(baseDir, "Config", "backup.config");
        }

        public ProjectSetupConfig Clone()
        {
            // The object initializer runs after the constructor, so the default paths computed for
            // the new instance are immediately replaced by this instance's values. A null
            // ExportSettings on the source yields fresh defaults rather than null.
            return new ProjectSetupConfig
            {
                ProjectPath = this.ProjectPath,
                BackupPath = this.BackupPath,
                LoadConfigPath = this.LoadConfigPath,
                BackupConfigPath = this.BackupConfigPath,
                ExportSettings = this.ExportSettings?.Clone() ?? new ExportSettings()
            };
        }
    }

    /// <summary>
    /// Configuration pour l'export automatique multi-formats à l'enregistrement
    /// </summary>
    public class ExportSettings
    {
        /// <summary>
        /// Active/désactive l'export automatique à l'enregistrement
        /// </summary>
        public bool AutoExportEnabled { get; set; } = false;

        // ========================
        // FORMATS D'EXPORT
        // ========================

        /// <summary>
        /// Export Excel
        /// </summary>
        public bool ExportFormatExcel { get; set; } = true;

        /// <summary>
        /// Export CSV
        /// </summary>
        public bool ExportFormatCsv { get; set; } = false;

        /// <summary>
        /// Export BOTH - Excel + CSV
        /// </summary>
        public bool ExportFormatBoth { get; set; } = false;

        // ========================
        // TYPES DE DONNÉES À EXPORTER
        // ========================

        /// <summary>
        /// Statistiques
        /// </summary>
        public bool ExportStatistics { get; set; } = true;

        /// <summary>
        /// Harmoniques FFT
        /// </summary>
        public bool ExportHarmonics { get; set; } = true;

        /// <summary>
        /// Canaux Virtuels Shaft Vibration
        /// </summary>
        public bool ExportVirtualChannels { get; set; } = true;

        /// <summary>
        /// Signaux Bruts Enregistrés
        /// </summary>
        public bool ExportRawSignals { get; set; } = false;

        /// <summary>
        /// All members are bools, so this copy shares no state with the source.
        /// </summary>
        public ExportSettings Clone()
        {
            return new ExportSettings
            {
                AutoExportEnabled = this.AutoExportEnabled,
                ExportFormatExcel = this.ExportFormatExcel,
                ExportFormatCsv = this.ExportFormatCsv,
                ExportFormatBoth = this.ExportFormatBoth,
                ExportStatistics = this.ExportStatistics,
                ExportHarmonics = this.ExportHarmonics,
                ExportVirtualChannels = this.ExportVirtualChannels,
                ExportRawSignals = this.ExportRawSignals
            };
        }
    }
}
