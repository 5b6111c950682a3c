/*
 * Wraps IUnifiedCacheService for project, layout and chart-settings operations, adding argument
 * checks, logging and change notifications. Most methods delegate one call to the cache and turn
 * exceptions into false, an empty or default result, or a log entry. LoadDefaultProjectAsync is
 * the one that rethrows. The current project name mirrors the cache: the constructor seeds it and
 * the ProjectSwitched handler updates it, which raises PropertyChanged and ProjectChanged. Saving
 * to disk first asks windows and the workspace to record their state, then calls the cache's
 * SaveAsync. Dispose removes the cache subscription.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.WindowManagement;

namespace DataAcquisition.Services.ProjectManagement
{
    public class ProjectManagerService : IProjectManagerService, INotifyPropertyChanged, IDisposable
    {
        #region Fields

        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IWindowLayoutService _windowLayoutService;
        /// <summary>
        /// The "Default" initial value is replaced in the constructor by the cache's current name.
        /// </summary>
        private string _currentProjectName = "Default";

        #endregion

        #region Properties

        public string CurrentProjectName
        {
            get => _currentProjectName;
            // Events fire only when the name actually changes, and PropertyChanged is raised
            // before ProjectChanged. The setter is private, so outside code changes the name only
            // by switching projects in the cache.
            private set
            {
                if (_currentProjectName != value)
                {
                    _currentProjectName = value;
                    OnPropertyChanged();
                    ProjectChanged?.Invoke(this, value);
                }
            }
        }

        [Obsolete("Utiliser IUnifiedCacheService directement")]
        public ProjectSettings CurrentProject
        {
            // Each read builds a new ProjectSettings from the cache's current values, so two reads
            // return different instances.
            get
            {
                var projectName = _unifiedCache.GetCurrentProjectName();
                var panels = _unifiedCache.GetAllPanels();
                return new ProjectSettings
                {
                    ProjectName = projectName,
                    LastModified = _unifiedCache.LastSaveTime,
                    Panels = panels,
                    TaskAndSampleRate = _unifiedCache.GetTaskAndSampleRateConfig()
                };
            }
        }

        #endregion

        #region Events

        public event PropertyChangedEventHandler PropertyChanged;
        public event EventHandler<string> ProjectChanged;
        public event EventHandler ProjectSettingsSaved;
        public event EventHandler SaveWorkspaceRequested;
        /// <summary>
        /// Invoking a Func&lt;Task&gt; event with several handlers runs each of them, but only the
        /// Task returned by the last handler comes back to be awaited.
        /// </summary>
        public event Func<Task> ChartSettingsPersistanceRequested;

        #endregion

        #region Constructor

        public ProjectManagerService(IUnifiedCacheService unifiedCache, IWindowLayoutService windowLayoutService)
        {
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _windowLayoutService = windowLayoutService ?? throw new ArgumentNullException(nameof(windowLayoutService));

            // The field is assigned directly, so no change events are raised during construction.
            _currentProjectName = _unifiedCache.GetCurrentProjectName();

            // Keeps CurrentProjectName in sync with switches made anywhere through the cache.
            // Dispose detaches this handler.
            _unifiedCache.ProjectSwitched += OnUnifiedCacheProjectSwitched;

            DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", "✅ ProjectManagerService créé (wrapper vers UnifiedCache)");
        }

        #endregion

        #region Project Management

        /// <summary>
        /// Contains no await, so it runs synchronously and returns an already completed task.
        /// </summary>
        public async Task<bool> CreateProject(string projectName)
        {
            // Null, empty and whitespace-only names are rejected before the cache is touched.
            if (string.IsNullOrWhiteSpace(projectName))
            {
                DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "Nom de projet vide");
                return false;
            }

            try
            {
                // The cache's bool is passed through as is. Only success gets an extra log line.
                var result = _unifiedCache.CreateProject(projectName);

                if (result)
                {
                    DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", $"Projet créé: {projectName}");
                }

                return result;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, $"Erreur création projet: {projectName}");
                return false;
            }
        }

        /// <summary>
        /// Loads the default empty project.
        /// </summary>
        public async Task LoadDefaultProjectAsync(CancellationToken cancellationToken)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", "Loading default empty project...");

                var availableProjects = _unifiedCache.GetAllProjectNames();
                // Creates "Default" when it is missing so that the switch below has a target.
                if (!availableProjects.Contains("Default"))
                {
                    DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", "Creating Default project...");
                    _unifiedCache.CreateProject("Default");
                }

                var switchResult = await _unifiedCache.SwitchProjectAsync("Default");

                if (switchResult)
                {
                    var emptyPanels = new List<PanelSettings>();
                    // Replaces the panel list with an empty one and forces a save, so every call
                    // clears Default's stored layout.
                    _unifiedCache.UpdatePanels(emptyPanels);
                    _unifiedCache.ForceSave();

                    DebugHelper.Log(DebugLevel.Info, "ProjectManagerService",
                        "✅ Default empty project loaded successfully");

                    // Raised here whatever the previous name was. The CurrentProjectName setter
                    // raises ProjectChanged only on an actual name change.
                    ProjectChanged?.Invoke(this, "Default");
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Error, "ProjectManagerService", "❌ Failed to switch to Default project");
                    // Unlike the other methods, failure here reaches the caller: this throw and
                    // any cache exception are logged by the catch and rethrown.
                    throw new InvalidOperationException("Cannot switch to Default project");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Error loading default project");
                throw;
            }
        }

        /// <summary>
        /// CurrentProjectName is not set here; it changes through the ProjectSwitched handler.
        /// </summary>
        public async Task<bool> SwitchProject(string projectName)
        {
            if (string.IsNullOrWhiteSpace(projectName))
            {
                DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "Nom de projet vide");
                return false;
            }

            try
            {
                var result = await _unifiedCache.SwitchProjectAsync(projectName);

                if (result)
                {
                    DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", $"Projet changé: {projectName}");
                }

                return result;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, $"Erreur changement projet: {projectName}");
                return false;
            }
        }

        public async Task<bool> DeleteProject(string projectName)
        {
            // Only the exact, case-sensitive "Default" is blocked. Null and other names go
            // straight to the cache.
            if (projectName == "Default")
            {
                DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "Impossible de supprimer le projet Default");
                return false;
            }

            try
            {
                var result = _unifiedCache.DeleteProject(projectName);

                if (result)
                {
                    DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", $"Projet supprimé: {projectName}");
                }

                return result;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, $"Erreur suppression projet: {projectName}");
                return false;
            }
        }

        public Task<List<string>> GetAvailableProjects()
        {
            try
            {
                var projects = _unifiedCache.GetAllProjectNames();
                return Task.FromResult(projects);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur récupération projets");
                // On failure the caller still gets a non-empty list containing only "Default".
                return Task.FromResult(new List<string> { "Default" });
            }
        }

        #endregion

        #region Layout Management

        /// <summary>
        /// Calls only UpdatePanels, without the ForceSave or SaveAsync used elsewhere. A null list
        /// is logged and ignored.
        /// </summary>
        public async Task SaveProjectLayout(List<PanelSettings> panels)
        {
            if (panels == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "SaveProjectLayout: panels est null");
                return;
            }

            try
            {
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", $"💾 Sauvegarde layout: {panels.Count} panels...");

                _unifiedCache.UpdatePanels(panels);

                // A panel whose Charts is null counts as 0 charts. For example, panels with 2,
                // null and 3 charts give 5.
                var totalCharts = panels.Sum(p => p.Charts?.Count ?? 0);
                DebugHelper.Log(DebugLevel.Info, "ProjectManagerService",
                    $"Layout sauvegardé: {panels.Count} panels, {totalCharts} charts");
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService",
                    $"✅ Layout sauvegardé: {panels.Count} panels, {totalCharts} charts");
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed, so the awaiting caller cannot tell that the
                // layout was not stored.
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur sauvegarde layout");
                DebugHelper.Log(DebugLevel.Error, "ProjectManagerService",
                    $"❌ Erreur sauvegarde layout: {ex.Message}");
            }
        }

        public Task<List<PanelSettings>> LoadProjectLayout()
        {
            try
            {
                var panels = _unifiedCache.GetAllPanels();
                // If GetAllPanels returns null, Sum throws and the catch returns an empty list.
                var totalCharts = panels.Sum(p => p.Charts?.Count ?? 0);
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService",
                    $"Layout chargé: {panels.Count} panels, {totalCharts} charts");
                return Task.FromResult(panels);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur chargement layout");
                return Task.FromResult(new List<PanelSettings>());
            }
        }

        #endregion

        #region Chart Settings

        /// <summary>
        /// Always returns a completed task. Missing arguments and cache errors are only logged.
        /// </summary>
        public Task SaveChartSettings(string chartId, ChartSettings settings)
        {
            if (string.IsNullOrEmpty(chartId))
            {
                DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "SaveChartSettings: chartId vide");
                return Task.CompletedTask;
            }

            if (settings == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", $"SaveChartSettings: settings null pour {chartId}");
                return Task.CompletedTask;
            }

            try
            {
                _unifiedCache.UpdateChartSettings(chartId, settings);
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", $"Chart settings sauvés: {chartId}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, $"Erreur sauvegarde chart settings: {chartId}");
            }

            return Task.CompletedTask;
        }

        public Task<ChartSettings> LoadChartSettings(string chartId)
        {
            // An empty or null id gives a fresh default ChartSettings rather than null.
            if (string.IsNullOrEmpty(chartId))
                return Task.FromResult(new ChartSettings());

            try
            {
                var settings = _unifiedCache.GetChartSettings(chartId);
                return Task.FromResult(settings);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, $"Erreur chargement chart settings: {chartId}");
                return Task.FromResult(new ChartSettings());
            }
        }

        public async Task PersistChartSettingsCacheAsync()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", "💾 Persistance cache chart settings...");

                // With no subscriber, nothing is persisted and only a warning is logged.
                if (ChartSettingsPersistanceRequested != null)
                {
                    await ChartSettingsPersistanceRequested();
                    DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", "✅ Cache persisté via événement");
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "⚠️ Aucun handler pour ChartSettingsPersistanceRequested");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur persistance cache");
                DebugHelper.Log(DebugLevel.Error, "ProjectManagerService",
                    $"❌ Erreur persistance: {ex.Message}");
            }
        }

        #endregion

        #region UnifiedCache Management

        /// <summary>
        /// Sauvegarde sur disque
        /// </summary>
        public async Task<bool> SaveCurrentProjectSettings()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", "💾 Sauvegarde projet...");

                // Capturer positions fenêtres + événement workspace
                _windowLayoutService?.SaveAllWindowLayouts();
                // Handlers run synchronously here, so window and workspace state is pushed to the
                // cache before the save below reads it.
                SaveWorkspaceRequested?.Invoke(this, EventArgs.Empty);

                // A fixed 50 ms pause separates the workspace event from the disk save.
                await Task.Delay(50);

                // A true result raises ProjectSettingsSaved and returns true. A false result or an
                // exception falls through to the final return false.
                if (await _unifiedCache.SaveAsync())
                {
                    DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", "✅ Projet sauvegardé sur disque");

                    DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", $"Projet sauvegardé: {CurrentProjectName}");
                    ProjectSettingsSaved?.Invoke(this, EventArgs.Empty);
                    return true;
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "ProjectManagerService", "❌ Échec sauvegarde projet");
                    DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService", "❌ Échec sauvegarde projet");
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur sauvegarde projet");
                DebugHelper.Log(DebugLevel.Error, "ProjectManagerService",
                    $"❌ Erreur sauvegarde: {ex.Message}");
            }
            return false;
        }

        #endregion

        #region Event Handlers

        private void OnUnifiedCacheProjectSwitched(object sender, ProjectSwitchedEventArgs e)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Debug, "ProjectManagerService",
                    $"Synchronisation projet: {e.OldProjectName} → {e.NewProjectName}");

                // Goes through the setter, so PropertyChanged and ProjectChanged fire only when
                // the new name differs from the current one. They run on whichever thread the
                // cache raises ProjectSwitched.
                CurrentProjectName = e.NewProjectName;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur synchronisation projet");
            }
        }

        #endregion

        #region INotifyPropertyChanged

        /// <summary>
        /// CallerMemberName fills in the caller's name, so the CurrentProjectName setter reports
        /// "CurrentProjectName".
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            try
            {
                // The only cleanup is detaching the cache handler, so later project switches no
                // longer reach this instance.
                _unifiedCache.ProjectSwitched -= OnUnifiedCacheProjectSwitched;

                DebugHelper.Log(DebugLevel.Info, "ProjectManagerService", "✅ ProjectManagerService disposé");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("ProjectManagerService", ex, "Erreur Dispose");
            }
        }

        #endregion
    }
}
