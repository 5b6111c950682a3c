/*
 * Keeps a registry of chart windows with their view models, keyed by chart id, and copies each
 * window's position, size, z-order and maximized state into its view model. GetAllWindowLayouts
 * reads the windows on the UI thread into WindowLayout records. SaveAllWindowLayouts takes that
 * snapshot and writes it back to whichever view models are still registered.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace DataAcquisition.Services.WindowManagement
{
    /// <summary>
    /// Implémentation du service de gestion des layouts de fenêtres
    /// </summary>
    public class WindowLayoutService : IWindowLayoutService
    {
        /// <summary>
        /// Every read and write of this map happens under _lock.
        /// </summary>
        private readonly Dictionary<string, (Window window, ViewModels.Charts.Base.BaseChartViewModel viewModel)> _windows = new();
        private readonly object _lock = new object();

        /// <summary>
        /// Enregistre une fenêtre pour la gestion du layout
        /// </summary>
        public void RegisterWindow(string chartId, Window window, ViewModels.Charts.Base.BaseChartViewModel viewModel)
        {
            // An incomplete registration is dropped without a log; registering an id again
            // replaces its window and view model.
            if (string.IsNullOrEmpty(chartId) || window == null || viewModel == null)
                return;

            lock (_lock)
            {
                _windows[chartId] = (window, viewModel);
            }

            Helpers.DebugHelper.Log(Helpers.DebugLevel.Info, "WindowLayoutService",
                $"✅ Fenêtre enregistrée: {chartId} ({window.GetType().Name})", "RegisterWindow");
        }

        /// <summary>
        /// Désenregistre une fenêtre
        /// </summary>
        public void UnregisterWindow(string chartId)
        {
            lock (_lock)
            {
                // Removing an unknown id does nothing, while a null id makes Dictionary throw
                // ArgumentNullException.
                _windows.Remove(chartId);
            }

            Helpers.DebugHelper.Log(Helpers.DebugLevel.Info, "WindowLayoutService",
                $"✅ Fenêtre désenregistrée: {chartId}", "UnregisterWindow");
        }

        /// <summary>
        /// Récupère tous les layouts actuels
        /// </summary>
        public List<WindowLayout> GetAllWindowLayouts()
        {
            var layouts = new List<WindowLayout>();

            // WPF window properties must be read on the UI thread. Invoke is synchronous, so the
            // list is complete when the method returns.
            Application.Current.Dispatcher.Invoke(() =>
            {
                lock (_lock)
                {
                    foreach (var kvp in _windows)
                    {
                        try
                        {
                            // A failing window is logged and skipped, leaving the other layouts in
                            // the result. Panel.GetZIndex reads the attached property, which is 0
                            // unless it was set on the window.
                            var window = kvp.Value.window;

                            // Récupérer la position et taille de la fenêtre
                            var layout = new WindowLayout
                            {
                                ChartId = kvp.Key,
                                X = window.Left,
                                Y = window.Top,
                                Width = window.Width,
                                Height = window.Height,
                                ZIndex = System.Windows.Controls.Panel.GetZIndex(window),
                                IsMaximized = window.WindowState == WindowState.Maximized,
                                WindowType = window.GetType().Name
                            };

                            layouts.Add(layout);

                            Helpers.DebugHelper.Log(Helpers.DebugLevel.Debug, "WindowLayoutService",
                                $"📐 Layout récupéré pour {kvp.Key}: " +
                                $"X={layout.X}, Y={layout.Y}, W={layout.Width}, H={layout.Height}, " +
                                $"Maximized={layout.IsMaximized}", "GetAllWindowLayouts");
                        }
                        catch (Exception ex)
                        {
                            Helpers.DebugHelper.LogException("WindowLayoutService", ex,
                                $"Erreur récupération layout pour {kvp.Key}");
                        }
                    }
                }
            });

            return layouts;
        }

        /// <summary>
        /// Sauvegarde tous les layouts dans les ViewModels
        /// </summary>
        public void SaveAllWindowLayouts()
        {
            // The snapshot is taken first and the lock is taken again for each entry, so a window
            // unregistered in between is skipped by TryGetValue.
            var layouts = GetAllWindowLayouts();

            foreach (var layout in layouts)
            {
                lock (_lock)
                {
                    if (_windows.TryGetValue(layout.ChartId, out var windowInfo))
                    {
                        // Sauvegarder dans le ViewModel
                        windowInfo.viewModel.XPosition = layout.X;
                        windowInfo.viewModel.YPosition = layout.Y;
                        windowInfo.viewModel.Width = layout.Width;
                        windowInfo.viewModel.Height = layout.Height;
                        windowInfo.viewModel.IsMaximized = layout.IsMaximized;
                        windowInfo.viewModel.ZIndex = layout.ZIndex;

                        Helpers.DebugHelper.Log(Helpers.DebugLevel.Info, "WindowLayoutService",
                            $"💾 Layout sauvegardé pour {layout.ChartId}", "SaveAllWindowLayouts");
                    }
                }
            }

            // The count is of layouts read, which can exceed the number actually written.
            Helpers.DebugHelper.Log(Helpers.DebugLevel.Info, "WindowLayoutService",
                $"✅ Tous les layouts sauvegardés: {layouts.Count} fenêtres", "SaveAllWindowLayouts");
        }
    }

    /// <summary>
    /// Représente l'état d'une fenêtre de graphique
    /// </summary>
    public class WindowLayout
    {
        /// <summary>
        /// X and Y come from Left and Top, and Width and Height from the window's own size
        /// properties, all in WPF device-independent units. WindowType holds the window's runtime
        /// class name.
        /// </summary>
        public string ChartId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public int ZIndex { get; set; }
        public bool IsMaximized { get; set; }
        public string WindowType { get; set; }
    }
}
