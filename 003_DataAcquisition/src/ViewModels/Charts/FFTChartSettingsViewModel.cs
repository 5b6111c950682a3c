using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.Models.Charting;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.ProjectManagement;

namespace DataAcquisition.ViewModels.Charts;

/// <summary>
/// Independent settings view model for FFT chart type
/// </summary>
internal class FFTChartSettingsViewModel(
    IUnifiedCacheService unifiedCache,
    IChannelCacheService channelCacheService,
    IChartSettingsCacheService chartSettingsCacheService,
    IProjectManagerService projectManagerService,
    ITaskCacheService taskCacheService,
    BaseChartViewModel? parentChart = null) : BaseChartSettingsViewModel(
        chartType: ChartType.FFT,
        unifiedCache: unifiedCache,
        channelCacheService: channelCacheService,
        chartSettingsCacheService: chartSettingsCacheService,
        projectManagerService: projectManagerService,
        taskCacheService: taskCacheService,
        parentChart: parentChart);
