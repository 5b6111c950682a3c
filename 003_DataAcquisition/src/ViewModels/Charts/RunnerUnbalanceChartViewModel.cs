/*
 * Chart view model for the RunnerUnbalance chart type. It forwards its services to
 * BaseChartViewModel with an empty title and ChartType.RunnerUnbalance, then logs its creation.
 * Its UpdateChart override only writes a debug message, so all data handling and lifecycle
 * behaviour comes from the base class.
 */
using DataAcquisition.Models;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Helpers;


namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// ViewModel pour RunnerUnbalance - compatible avec architecture abonnements
    /// </summary>
    public class RunnerUnbalanceChartViewModel : BaseChartViewModel
    {
        /// <summary>
        /// Takes the pause manager before the project manager, unlike the other chart constructors.
        /// The arguments are still passed to the base in the base's own order.
        /// </summary>
        public RunnerUnbalanceChartViewModel(
            IDataAcquisitionService acquisitionService,
            WorkspaceViewModel workspaceViewModel,
            IUnifiedCacheService unifiedCache,
            IDialogService dialogService,
            IPauseManagerService pauseManagerService,
            IProjectManagerService projectManager,
            string chartId = null)
            : base(string.Empty, ChartType.RunnerUnbalance, acquisitionService, workspaceViewModel, dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            DebugHelper.Log(DebugLevel.Info, "RunnerUnbalanceChartViewModel", 
                $"✅ RunnerUnbalanceChartViewModel créé (ID: {ChartId})");
        }

        /// <summary>
        /// Fulfils the base update hook without drawing anything; each call only logs.
        /// </summary>
        protected override void UpdateChart()
        {
            DebugHelper.Log(DebugLevel.Debug, "RunnerUnbalanceChartViewModel", 
                "UpdateChart appelé pour RunnerUnbalance");
        }
    }
}
