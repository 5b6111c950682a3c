using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Services.ProjectManagement
{
    /// <summary>
    /// Service pour la gestion des projets et leur persistance
    /// </summary>
    public interface IProjectManagerService : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Obtient le nom du projet actuellement chargé
        /// </summary>
        string CurrentProjectName { get; }

        /// <summary>
        /// Obtient les paramètres du projet actuellement chargé
        /// </summary>
        [Obsolete("Utiliser IUnifiedCacheService directement")]
        ProjectSettings CurrentProject { get; }

        /// <summary>
        /// Événement déclenché lors du changement de projet actif
        /// </summary>
        event EventHandler<string>? ProjectChanged;

        /// <summary>
        /// Événement déclenché après sauvegarde des paramètres du projet
        /// </summary>
        event EventHandler? ProjectSettingsSaved;

        /// <summary>
        /// Événement déclenché quand MainView doit persister la config des graphiques
        /// avant sauvegarde workspace. Permet au Service de Settings d'appeler MainView
        /// via eventing au lieu d'une dépendance directe.
        /// </summary>
        event Func<Task>? ChartSettingsPersistanceRequested;

        /// <summary>
        /// Crée un nouveau projet
        /// </summary>
        Task<bool> CreateProject(string projectName);

        /// <summary>
        /// Change le projet actif
        /// </summary>
        Task<bool> SwitchProject(string projectName);

        /// <summary>
        /// Supprime un projet
        /// </summary>
        Task<bool> DeleteProject(string projectName);

        /// <summary>
        /// Obtient la liste des projets disponibles
        /// </summary>
        Task<List<string>> GetAvailableProjects();

        /// <summary>
        /// Sauvegarde la mise en page actuelle du projet
        /// </summary>
        Task SaveProjectLayout(List<PanelSettings> panels);

        /// <summary>
        /// Charge la mise en page du projet
        /// </summary>
        Task<List<PanelSettings>> LoadProjectLayout();

        /// <summary>
        /// Sauvegarde les paramètres d'un graphique spécifique
        /// </summary>
        Task SaveChartSettings(string chartId, ChartSettings settings);

        /// <summary>
        /// Charge les paramètres d'un graphique spécifique
        /// </summary>
        Task<ChartSettings?> LoadChartSettings(string chartId);

        /// <summary>
        /// Charge le projet par défaut ou le dernier utilisé au démarrage
        /// </summary>
        /// <param name="cancellationToken">Jeton d'annulation pour arrêter le chargement si l'utilisateur choisit un projet</param>
        Task LoadDefaultProjectAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Persiste les configurations de charts stockées en cache vers la base de données
        /// Uniquement pour les vrais graphiques (pas Temporal, FIR, Bode Analyzer, XY)
        /// </summary>
        Task PersistChartSettingsCacheAsync();

        /// <summary>
        /// Sauvegarde tous les paramètres du projet actuel (workspace + DAQ)
        /// </summary>
        /// <returns>False when the save failed</returns>
        Task<bool> SaveCurrentProjectSettings();

        /// <summary>
        /// Raised to ask the view layer to save the workspace, so this service needs no direct
        /// reference to the view.
        /// </summary>
        event EventHandler SaveWorkspaceRequested;
    }
}
