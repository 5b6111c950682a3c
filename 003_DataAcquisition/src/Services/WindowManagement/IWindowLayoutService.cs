using System.Collections.Generic;
using System.Windows;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Services.WindowManagement
{
    /// <summary>
    /// Service for managing window layout persistence
    /// </summary>
    public interface IWindowLayoutService
    {
        /// <summary>
        /// Register a window for layout tracking
        /// </summary>
        /// <param name="chartId">Chart ID</param>
        /// <param name="window">Window instance</param>
        /// <param name="viewModel">Chart view model</param>
        void RegisterWindow(string chartId, Window window, global::DataAcquisition.ViewModels.Charts.Base.BaseChartViewModel viewModel);

        /// <summary>
        /// Unregister a window from layout tracking
        /// </summary>
        /// <param name="chartId">Chart ID</param>
        void UnregisterWindow(string chartId);

        /// <summary>
        /// Save layouts for all registered windows
        /// </summary>
        void SaveAllWindowLayouts();

        /// <summary>
        /// Get all stored window layouts
        /// </summary>
        /// <returns>List of window layouts</returns>
        List<WindowLayout> GetAllWindowLayouts();
    }
}
