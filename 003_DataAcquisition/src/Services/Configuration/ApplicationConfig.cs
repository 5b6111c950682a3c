/*
 * Holds application-wide settings, each initialised with its default value, and offers Clone so an
 * editor can change a copy without touching the live settings. RemoteServerUrl and RemoteSiteId
 * have no initialiser and start as null.
 */
namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration globale de l'application de monitoring
    /// </summary>
    public class ApplicationConfig
    {
        public string Language { get; set; } = "en-US";
        public string Theme { get; set; } = "Light";
        public bool RemoteMonitoring { get; set; } = false;
        public string RemoteServerUrl { get; set; }
        public string RemoteSiteId { get; set; }
        public bool RestoreWindowLayout { get; set; } = false;
        public int ChartsPerPanel { get; set; } = 6;

        // Logging Management
        public bool EnableFileLogging { get; set; } = true;
        /// <summary>
        /// Absolute default on drive C; any other location must be set explicitly.
        /// </summary>
        public string LogPath { get; set; } = @"C:\DataAcquisition\Logs";
        public bool EnableDetailedLogging { get; set; } = false;

        // Auto Save
        public bool AutoSaveEnabled { get; set; } = true;
        public int AutoSaveInterval { get; set; } = 5;

        // Speed Management
        public string SpeedUnit { get; set; } = "RPM";
        public int DecimalPlaces { get; set; } = 2;

        /// <summary>
        /// Every property is either a value type or an immutable string, so this member-wise copy
        /// is fully independent of the original. A property added to the class must also be added
        /// here, or clones will silently fall back to its default.
        /// </summary>
        public ApplicationConfig Clone()
        {
            return new ApplicationConfig
            {
                Language = this.Language,
                Theme = this.Theme,
                RemoteMonitoring = this.RemoteMonitoring,
                RemoteServerUrl = this.RemoteServerUrl,
                RemoteSiteId = this.RemoteSiteId,
                RestoreWindowLayout = this.RestoreWindowLayout,
                ChartsPerPanel = this.ChartsPerPanel,
                EnableFileLogging = this.EnableFileLogging,
                EnableDetailedLogging = this.EnableDetailedLogging,
                LogPath = this.LogPath,
                AutoSaveEnabled = this.AutoSaveEnabled,
                AutoSaveInterval = this.AutoSaveInterval,
                SpeedUnit = this.SpeedUnit,
                DecimalPlaces = this.DecimalPlaces
            };
        }
    }
}
