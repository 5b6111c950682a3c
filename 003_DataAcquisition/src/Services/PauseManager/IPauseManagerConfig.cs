using System.Windows;
using System.Windows.Controls;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Configuration du PauseManager
    /// </summary>
    public interface IPauseManagerConfig
    {
        /// <summary>
        /// Active/désactive les logs détaillés
        /// </summary>
        bool EnableDetailedLogging { get; set; }

        /// <summary>
        /// Timeout automatique en secondes (0 = désactivé)
        /// </summary>
        int AutoResumeTimeoutSeconds { get; set; }

        /// <summary>
        /// Active/désactive la restauration automatique
        /// </summary>
        bool AutoRestoreWorkspaceState { get; set; }
    }
}
