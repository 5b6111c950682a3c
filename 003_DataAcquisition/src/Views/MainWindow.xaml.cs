/*
 * Hosts the workspace on screen: each PanelViewModel gets a tab whose canvas holds one
 * ChartWindowView per chart, placed either from the chart's saved bounds or in a quadrant of a
 * grid. The tabs follow the workspace's Panels collection, and the tab selection is copied back to
 * the workspace. Chart bounds flow both ways: PlaceChart reads them from the chart, and
 * SyncUIChartsToViewModel writes them back, as on closing. Canvas resizes rescale the chart
 * windows unless SetUserResizingChart has flagged a user resize. The first Loaded event applies
 * what start-up left pending.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DataAcquisition.Constants;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Factories;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Titling;
using DataAcquisition.Services.WindowManagement;
using DataAcquisition.ViewModels;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using DataAcquisition.Views.Charts;

namespace DataAcquisition.Views
{
    /// <summary>
    /// The main window: the commands, the 24 live displays, and the workspace's panels as tabs,
    /// each a canvas on which the panel's charts stand in a grid of quadrants.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;
        private readonly IChartViewModelFactory _chartFactory;
        private readonly IChartTitleService _titleService;
        private readonly IDialogService _dialogService;
        private readonly IWindowLayoutService _windowLayoutService;
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// Set only by SetUserResizingChart and read only by OnCanvasSizeChanged, so a chart the
        /// user is resizing is not rescaled as well.
        /// </summary>
        private bool _isUserResizingChart;

        public MainWindow(MainWindowViewModel viewModel, IChartViewModelFactory chartFactory, IChartTitleService titleService,
            IDialogService dialogService, IWindowLayoutService windowLayoutService, IUnifiedCacheService unifiedCache)
        {
            InitializeComponent();
            _viewModel = viewModel;
            _chartFactory = chartFactory;
            _titleService = titleService;
            _dialogService = dialogService;
            _windowLayoutService = windowLayoutService;
            _unifiedCache = unifiedCache;
            DataContext = viewModel;

            var panels = viewModel._workspaceViewModel.Panels;
            // Tabs for the panels already present are built before the handler is attached, so
            // none is added twice.
            foreach (var panel in panels) AddPanelTab(panel);
            panels.CollectionChanged += OnPanelsChanged;
            // Closing the window ends the program (App's ShutdownMode); the layout is read before it closes.
            Closing += (s, e) => SyncUIChartsToViewModel();
            // OnFirstShown detaches itself, so it runs on the first Loaded only.
            Loaded += OnFirstShown;
        }

        /// <summary>
        /// What the start left for the main window, applied when it is first shown: the panels
        /// cleared instead of restored, the pending switch to another project, the project's
        /// warnings and the deferred start-up errors; once they are shown, later task errors are
        /// shown again.
        /// </summary>
        private async void OnFirstShown(object sender, RoutedEventArgs e)
        {
            Loaded -= OnFirstShown;
            // Without the App instance, none of the pending start-up work is read.
            if (Application.Current is not App app) return;
            if (App.ShouldSkipPanelRestore)
            {
                Workspace.ClearAllPanels();
                App.ClearSkipPanelRestoreFlag();
            }
            // The switch needs an IProjectManagerService from the app's services; without one it
            // is skipped.
            if (App.ConsumePendingProjectSwitch() is string project
                && app.Services?.GetService(typeof(IProjectManagerService)) is IProjectManagerService projectManager)
                await projectManager.SwitchProject(project);
            var warnings = App.GetPendingProjectWarnings();
            if (warnings.Count > 0)
                _dialogService.ShowScrollableWarning(warnings, "Project");
            // Awaited before ClearProjectLoadIssues, so the issues are cleared only after the
            // deferred errors have been shown.
            await app.ShowDeferredErrorsAsync();
            App.ClearProjectLoadIssues();
        }

        private WorkspaceViewModel Workspace => _viewModel._workspaceViewModel;

        private IEnumerable<TabItem> Tabs => PanelsTab.Items.OfType<TabItem>();

        /// <summary>
        /// Removed panels lose their tab, Reset clears all tabs, and added panels gain one. When
        /// NewItems is null, as on Remove or Reset, every panel still lacking a tab is added
        /// instead. After a Reset, this rebuilds tabs for whatever Panels then holds.
        /// </summary>
        private void OnPanelsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            foreach (var removed in e.OldItems?.OfType<PanelViewModel>() ?? Enumerable.Empty<PanelViewModel>())
                PanelsTab.Items.Remove(Tabs.FirstOrDefault(t => t.DataContext == removed));
            if (e.Action == NotifyCollectionChangedAction.Reset)
                PanelsTab.Items.Clear();
            foreach (var added in e.NewItems?.OfType<PanelViewModel>() ?? Workspace.Panels.Where(p => Tabs.All(t => t.DataContext != p)))
                AddPanelTab(added);
        }

        /// <summary>A tab with its own canvas; the panel's charts get their windows on it.</summary>
        private void AddPanelTab(PanelViewModel panel)
        {
            // ClipToBounds cuts off a chart window dragged past the canvas edge. The background
            // follows the PanelBackgroundBrush resource when that resource changes.
            var canvas = new Canvas { ClipToBounds = true };
            canvas.SetResourceReference(Panel.BackgroundProperty, "PanelBackgroundBrush");
            var tab = new TabItem { DataContext = panel, Content = canvas };
            tab.SetBinding(HeaderedContentControl.HeaderProperty, new Binding(nameof(PanelViewModel.Header)));
            PanelsTab.Items.Add(tab);
            canvas.SizeChanged += OnCanvasSizeChanged;
            // Charts are placed on Loaded, when the canvas has a size, and only those without a
            // view yet, since Loaded fires again when the tab is shown again. Each chart takes the
            // next quadrant, Children.Count + 1, unless it has saved bounds.
            canvas.Loaded += (s, e) =>
            {
                foreach (var chart in panel.Charts.Where(c => !canvas.Children.OfType<ChartWindowView>().Any(v => v.DataContext == c)).ToList())
                    PlaceChart(canvas, chart, canvas.Children.Count + 1, useSavedBounds: true);
            };
            // A new tab is selected when it belongs to the workspace's selected panel, or when no
            // tab is selected yet.
            if (Workspace.SelectedPanel == panel || PanelsTab.SelectedItem == null)
                PanelsTab.SelectedItem = tab;
        }

        private void PanelsTab_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // SelectionChanged also bubbles up from selectors inside the charts; only the tab
            // control's own change updates the workspace.
            if (e.OriginalSource == PanelsTab && (PanelsTab.SelectedItem as TabItem)?.DataContext is PanelViewModel panel)
                Workspace.SelectedPanel = panel;
        }

        /// <summary>
        /// Null when no tab is selected or when its content is not a canvas.
        /// </summary>
        public Canvas GetCurrentPanelCanvas() => (PanelsTab.SelectedItem as TabItem)?.Content as Canvas;

        private PanelViewModel CurrentPanel => (PanelsTab.SelectedItem as TabItem)?.DataContext as PanelViewModel;

        /// <summary>Adds the chart to the shown panel, in the next quadrant, with a title no other chart there has.</summary>
        public void AddChartToCurrentPanel(BaseChartViewModel chart)
        {
            var canvas = GetCurrentPanelCanvas();
            var panel = CurrentPanel;
            if (chart == null || canvas == null || panel == null) return;
            // An empty title is replaced by the base title for the chart type; either way, the
            // title is made unique among the panel's chart titles.
            chart.Title = _titleService.GenerateUniqueTitle(
                string.IsNullOrEmpty(chart.Title) ? _titleService.GetBaseTitle(chart.ChartType.ToString()) : chart.Title,
                panel.Charts.Select(c => c.Title));
            panel.AddChart(chart);
            // The quadrant is the chart count after adding, so the third chart on a panel goes to
            // quadrant 3.
            PlaceChart(canvas, chart, panel.Charts.Count, useSavedBounds: false);
        }

        public void AddChartToQuadrant(string chartType, int quadrant)
        {
            var canvas = GetCurrentPanelCanvas();
            var chart = _chartFactory.CreateChart(chartType);
            // A null chart from the factory, or no shown panel, adds nothing; this chart keeps its
            // title as created, without the uniqueness step.
            if (chart == null || canvas == null || CurrentPanel == null) return;
            CurrentPanel.AddChart(chart);
            PlaceChart(canvas, chart, quadrant, useSavedBounds: false);
        }

        /// <summary>
        /// The place and size of a quadrant (1-based, row by row) in a grid of
        /// ChartLayoutConstants.GRID_COLUMNS columns and GridRows rows.
        /// </summary>
        public (Point Position, double Width, double Height) CalculateChartLayout(int quadrant, double canvasWidth, double canvasHeight)
        {
            int columns = ChartLayoutConstants.GRID_COLUMNS, rows = ChartLayoutConstants.GridRows;
            // Quadrants below 1 map to the first one, and larger ones wrap around. Example with 2
            // columns and 2 rows on an 800×600 canvas: quadrant 3 gives index 2, which is column
            // 0, row 1, so the chart goes at (0, 300) with a size of 400×300; quadrant 5 wraps to
            // index 0.
            int index = Math.Max(0, quadrant - 1) % (columns * rows);
            double width = canvasWidth / columns, height = canvasHeight / rows;
            return (new Point(index % columns * width, index / columns * height), width, height);
        }

        private void PlaceChart(Canvas canvas, BaseChartViewModel chart, int quadrant, bool useSavedBounds)
        {
            var view = new ChartWindowView(_windowLayoutService, _dialogService) { DataContext = chart };
            // Saved bounds are used only when asked for and when the chart has a positive width
            // and height. Otherwise the quadrant sets them, at least 200×150, which is also what a
            // canvas with no size yet yields.
            if (!useSavedBounds || chart.Width <= 0 || chart.Height <= 0)
            {
                var (position, width, height) = CalculateChartLayout(quadrant, canvas.ActualWidth, canvas.ActualHeight);
                (chart.XPosition, chart.YPosition, chart.Width, chart.Height) = (position.X, position.Y, Math.Max(width, 200), Math.Max(height, 150));
            }
            view.Width = chart.Width;
            view.Height = chart.Height;
            Canvas.SetLeft(view, chart.XPosition);
            Canvas.SetTop(view, chart.YPosition);
            // The chart's ZIndex restores the stacking order saved with the layout.
            Panel.SetZIndex(view, chart.ZIndex);
            canvas.Children.Add(view);
        }

        /// <summary>The chart window has left its canvas: its chart leaves the panel.</summary>
        public void RemoveChartWindow(ChartWindowView chartWindow)
        {
            if (chartWindow?.DataContext is not BaseChartViewModel chart) return;
            // Removed from every panel, since the window does not say which panel held the chart.
            foreach (var panel in Workspace.Panels)
                panel.Charts.Remove(chart);
            _unifiedCache.MarkAsDirty();
        }

        public void SetUserResizingChart(bool isResizing) => _isUserResizingChart = isResizing;

        /// <summary>When the window resizes the canvas, its charts keep their share of it, unless the user is resizing one.</summary>
        private void OnCanvasSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // A first layout has a zero previous size, which would divide by zero, so nothing is
            // scaled.
            if (_isUserResizingChart || e.PreviousSize.Width <= 0 || e.PreviousSize.Height <= 0) return;
            // Example: the canvas grows from 1000 to 1500 wide, so sx = 1.5, and a window at left
            // 200 that is 400 wide moves to 300 and becomes 600 wide.
            double sx = e.NewSize.Width / e.PreviousSize.Width, sy = e.NewSize.Height / e.PreviousSize.Height;
            foreach (var view in ((Canvas)sender).Children.OfType<ChartWindowView>())
            {
                Canvas.SetLeft(view, Canvas.GetLeft(view) * sx);
                Canvas.SetTop(view, Canvas.GetTop(view) * sy);
                view.Width = view.ActualWidth * sx;
                view.Height = view.ActualHeight * sy;
            }
        }

        /// <summary>Copies every chart window's place, size and order into its chart, for the layout to be saved.</summary>
        public void SyncUIChartsToViewModel()
        {
            // Covers the charts of every tab, not only the shown one.
            foreach (var view in Tabs.Select(t => t.Content).OfType<Canvas>().SelectMany(c => c.Children.OfType<ChartWindowView>()))
            {
                if (view.DataContext is not BaseChartViewModel chart) continue;
                chart.XPosition = Canvas.GetLeft(view);
                chart.YPosition = Canvas.GetTop(view);
                // A window not yet rendered has an ActualWidth and ActualHeight of 0, so its set
                // Width and Height are kept.
                chart.Width = view.ActualWidth > 0 ? view.ActualWidth : view.Width;
                chart.Height = view.ActualHeight > 0 ? view.ActualHeight : view.Height;
                chart.ZIndex = Panel.GetZIndex(view);
            }
            _unifiedCache.MarkAsDirty();
        }

        /// <summary>Writes a PNG of the shown panel.</summary>
        public void CaptureCurrentPanelSnapshot(string filePath)
        {
            var canvas = GetCurrentPanelCanvas();
            // A canvas with no size yet writes no file.
            if (canvas == null || canvas.ActualWidth <= 0 || canvas.ActualHeight <= 0) return;
            var dpi = VisualTreeHelper.GetDpi(canvas);
            // The pixel size is the layout size times the DPI scale, so an 800-wide canvas at a
            // scale of 1.5 gives 1200 pixels.
            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(canvas.ActualWidth * dpi.DpiScaleX), (int)Math.Ceiling(canvas.ActualHeight * dpi.DpiScaleY),
                dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
            bitmap.Render(canvas);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            // File.Create replaces any file already at the path.
            using var stream = File.Create(filePath);
            encoder.Save(stream);
            DebugHelper.Log(DebugLevel.Info, "MainWindow", $"📷 Capture du panneau: {filePath}");
        }
    }
}
