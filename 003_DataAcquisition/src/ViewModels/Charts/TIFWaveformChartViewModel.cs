/*
 * Chart view model for the TIFWaveform chart type. It passes its services to BaseChartViewModel
 * with an empty title and ChartType.TIFWaveform, then logs its creation. Its UpdateChart override
 * only writes a debug message, so subscriptions, pausing and cleanup all rely on the base class.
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
    /// ViewModel pour TIF & Waveform - compatible avec architecture abonnements
    /// </summary>
    public class TIFWaveformChartViewModel : BaseChartViewModel
    {
        /// <summary>
        /// The parameter order matches PowerMeterChartViewModel, with the project manager before
        /// the pause manager.
        /// </summary>
        public TIFWaveformChartViewModel(
            IDataAcquisitionService acquisitionService,
            WorkspaceViewModel workspaceViewModel,
            IUnifiedCacheService unifiedCache,
            IDialogService dialogService,
            IProjectManagerService projectManager,
            IPauseManagerService pauseManagerService,
            string chartId = null)
            : base(string.Empty, ChartType.TIFWaveform, acquisitionService, workspaceViewModel, dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            DebugHelper.Log(DebugLevel.Info, "TIFWaveformChartViewModel", 
                $"✅ TIFWaveformChartViewModel créé (ID: {ChartId})");
        }

        /// <summary>
        /// Satisfies the base update hook; each call only logs and changes no state.
        /// </summary>
        protected override void UpdateChart()
        {
            DebugHelper.Log(DebugLevel.Debug, "TIFWaveformChartViewModel", 
                "UpdateChart appelé pour TIF & Waveform");
        }
    }
}
