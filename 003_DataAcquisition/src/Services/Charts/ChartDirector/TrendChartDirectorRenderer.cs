/*
 * Draws time-based trend charts with ChartDirector inside a WPFChartViewer and turns the viewer's
 * mouse, viewport and scrollbar activity into events for its owner. Initialize must run first with
 * a WPFChartViewer; Render then builds a fresh XYChart from a TrendRenderRequest and keeps that
 * request, so viewport changes and cursor drags can redraw from it. Render works in a fixed order:
 * viewport, axes, x-axis label format, series with their extra axes and autoscale, the two
 * optional track-line cursors on the dynamic layer, and finally the scrollbar sync. The visible
 * time window is kept both as absolute times (_viewportStart/_viewportEnd) and as the viewer's
 * ViewPortLeft/ViewPortWidth fractions of the full data range; ConfigureViewport,
 * UpdateViewportFromChartViewer and SetTimeRange convert between the two. Auto-scroll keeps the
 * window pinned to the end of the data until a zoom, pan or scrollbar move turns it off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using DataAcquisition.Events;
using ChartDirector;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Themes;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    /// <summary>
    /// Implements IChartRenderer for ChartRenderType.Trend; one instance serves one viewer, at most
    /// one scrollbar at a time, and the cursor state for that viewer.
    /// </summary>
    public class TrendChartDirectorRenderer : IChartRenderer, IDisposable
    {
        /// <summary>
        /// Set only by Initialize; before that it is null, and Render, the mouse handlers and the
        /// viewport handlers return early or fail on that.
        /// </summary>
        private WPFChartViewer _chartViewer;
        /// <summary>
        /// Replaced by a new XYChart on each Render and set to null by Clear; Export, the mouse
        /// handlers and DetectAxisDoubleClick do nothing while it is null.
        /// </summary>
        private XYChart _currentChart;
        /// <summary>
        /// Last non-null request passed to Render; OnViewPortChanged replays it after zoom or pan,
        /// cursor drags redraw from it, and the mouse handlers read ShowCursor1/ShowCursor2 from
        /// it.
        /// </summary>
        private TrendRenderRequest _lastRequest;
        private ScrollBar _scrollBar;

        private string _chartId;
        /// <summary>
        /// Defaults used until the viewer reports a size above 50 pixels in both dimensions or
        /// Resize supplies one.
        /// </summary>
        private int _width = 800;
        private int _height = 400;
        private bool _isDisposed;
        private bool _isInitialized;

        /// <summary>
        /// Time span of all loaded data in chart time (seconds); the viewer's ViewPortLeft and
        /// ViewPortWidth are fractions of this span. ConfigureViewport sets it from the request or
        /// from the series timestamps.
        /// </summary>
        private double _fullRangeStart;
        private double _fullRangeEnd;
        /// <summary>
        /// Visible window in the same time units; it sets the x-axis scale, chooses the label
        /// format and limits which points autoscale counts.
        /// </summary>
        private double _viewportStart;
        private double _viewportEnd;
        /// <summary>
        /// Window length in seconds used while auto-scrolling and as a fallback; Render overwrites
        /// it from each request.
        /// </summary>
        private double _viewportDurationSeconds = 300;
        /// <summary>
        /// While true, ConfigureViewport pins the window to the end of the data; zooming, panning
        /// or moving the scrollbar away from the end sets it false.
        /// </summary>
        private bool _autoScroll = true;
        private double _maxHistorySeconds = 3600;
        /// <summary>
        /// While true, the three cursor mouse handlers return at once, leaving the input to the
        /// viewer's own mouse handling.
        /// </summary>
        private bool _isZoomModeActive = false;

        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;

        /// <summary>
        /// Pixel distance within which a mouse x counts as touching a cursor line, both for
        /// starting a drag and for showing the resize pointer.
        /// </summary>
        private const int CURSOR_HIT_TOLERANCE = 8;
        /// <summary>
        /// Pixel x positions of cursor 1 and cursor 2 in chart coordinates; filled on the first
        /// cursor draw and kept across renders, so the cursors stay at the same screen place while
        /// the data scrolls under them.
        /// </summary>
        private List<int> _trackLinePos = new List<int>();
        /// <summary>
        /// Index into _trackLinePos of the cursor being dragged, or -1 when none; set on mouse
        /// down, cleared on mouse up or when zoom mode turns on while the mouse is captured.
        /// </summary>
        private int _draggingCursor = -1;
        /// <summary>
        /// Two presses on the chart within this many milliseconds count as a double-click in
        /// OnChartMouseDownForCursors.
        /// </summary>
        private const int DOUBLE_CLICK_MS = 300;
        /// <summary>
        /// Time of the last single press; MinValue means no first click is pending, so the next
        /// press cannot be taken as the second half of a double-click.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;

        public ChartRenderType RenderType => ChartRenderType.Trend;

        public bool IsInitialized => _isInitialized;

        public XYChart CurrentChart => _currentChart;

        public void SetChartId(string chartId)
        {
            _chartId = chartId;
            DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                $"🟠 ChartId défini: {_chartId}", "SetChartId");
        }
        /// <summary>
        /// A null theme falls back to the manager's current chart theme, so a null argument never
        /// reaches the field.
        /// </summary>
        public void ApplyChartTheme(ChartTheme theme)
        {
            _currentTheme = theme ?? ThemeManager.Instance.CurrentChartTheme;
        }

        private int GetCursorLabelTextColor()
        {
            return (_currentTheme.CursorLabelTextColor.R << 16) |
                   (_currentTheme.CursorLabelTextColor.G << 8) |
                   _currentTheme.CursorLabelTextColor.B;
        }
        /// <summary>
        /// Throws InvalidOperationException until SetChartId has stored a non-null id;
        /// NotifyCursorDeltas reads the field directly instead of this property.
        /// </summary>
        public string ChartId
        {
            get
            {
                if (_chartId == null)
                    throw new InvalidOperationException("ChartId non initialisé");
                return _chartId;
            }
        }

        /// <summary>
        /// MouseMoved, MouseClicked and MouseDoubleClicked carry plot-area pixel positions plus the
        /// matching values on the x axis and the primary y axis.
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> MouseMoved;
        public event EventHandler<ChartMouseEventArgs> MouseClicked;
        public event EventHandler<ChartMouseEventArgs> MouseDoubleClicked;
        public event EventHandler<ViewPortChangedEventArgs> ViewPortChanged;
        public event EventHandler<CursorDeltaData> CursorDeltasChanged;
        public event EventHandler<AxisDoubleClickEventArgs> XAxisDoubleClicked;
        public event EventHandler<AxisDoubleClickEventArgs> YAxisDoubleClicked;

        /// <summary>
        /// Accepts only a WPFChartViewer: anything else throws InvalidOperationException and null
        /// throws ArgumentNullException. Subscribes the cursor mouse handlers and ViewPortChanged,
        /// which Dispose removes again, and limits wheel zoom and drag scrolling to the horizontal
        /// direction.
        /// </summary>
        public void Initialize(System.Windows.FrameworkElement container)
        {
            if (container == null)
                throw new ArgumentNullException(nameof(container));

            if (container is WPFChartViewer chartViewer)
            {
                _chartViewer = chartViewer;

                _chartViewer.MouseDown += OnChartMouseDownForCursors;
                _chartViewer.MouseMove += OnChartMouseMoveForCursors;
                _chartViewer.MouseUp += OnChartMouseUpForCursors;
                _chartViewer.ViewPortChanged += OnViewPortChanged;

                // Each wheel step zooms by a ratio of 1.1.
                _chartViewer.MouseWheelZoomRatio = 1.1;
                _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
                _chartViewer.ScrollDirection = WinChartDirection.Horizontal;

                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;

                // At 50 pixels or less the viewer is treated as not laid out yet, and the current
                // size (800x400 by default) is kept.
                if (_chartViewer.ActualWidth > 50 && _chartViewer.ActualHeight > 50)
                {
                    _width = (int)_chartViewer.ActualWidth;
                    _height = (int)_chartViewer.ActualHeight;
                }

                _isInitialized = true;
                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    $"✅ Initialisé ({_width}x{_height})", "Initialize");
            }
            else
            {
                throw new InvalidOperationException(
                    $"Container doit être un WPFChartViewer, reçu: {container.GetType().Name}");
            }
        }

        private void OnPreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var now = DateTime.Now;
            var isDoubleClick = (now - _lastClickTime).TotalMilliseconds < DOUBLE_CLICK_MS;

            if (!isDoubleClick)
            {
                _lastClickTime = now;
            }

            DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                $"🖱️ PreviewMouseDown - IsDouble: {isDoubleClick}, Position: {e.GetPosition(_chartViewer)}",
                "OnPreviewMouseDown");
        }
        private void OnChartViewerMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DebugHelper.Log(DebugLevel.Warning, "TrendChartDirectorRenderer",
                $"🖱️🖱️ MouseDoubleClick EVENT détecté!",
                "OnChartViewerMouseDoubleClick");

            if (_currentChart == null || _chartViewer == null) return;

            var mousePos = e.GetPosition(_chartViewer);
            int mouseX = (int)mousePos.X;
            int mouseY = (int)mousePos.Y;

            DebugHelper.Log(DebugLevel.Warning, "TrendChartDirectorRenderer",
                $"🖱️🖱️ Position double-clic: ({mouseX}, {mouseY})",
                "OnChartViewerMouseDoubleClick");

            // ✅ PRIORITÉ 1: Détecter si c'est un double-clic sur un axe
            if (DetectAxisDoubleClick(mouseX, mouseY))
            {
                DebugHelper.Log(DebugLevel.Warning, "TrendChartDirectorRenderer",
                    "✅ Double-clic sur axe traité et événement déclenché",
                    "OnChartViewerMouseDoubleClick");
                e.Handled = true;
                return;
            }

            // ✅ Sinon: double-clic dans la zone de traçage pour ouvrir le plot avancé
            if (_chartViewer.IsMouseOnPlotArea)
            {
                var plotAreaMouseX = _chartViewer.PlotAreaMouseX;
                var plotAreaMouseY = _chartViewer.PlotAreaMouseY;

                MouseDoubleClicked?.Invoke(this,
                    new ChartMouseEventArgs
                    {
                        DataX = _currentChart.getXValue(plotAreaMouseX),
                        DataY = _currentChart.getYValue(plotAreaMouseY),
                        ScreenX = plotAreaMouseX,
                        ScreenY = plotAreaMouseY,
                        IsInPlotArea = true
                    });
            }
        }


        /// <summary>
        /// Removes the chart from the viewer; the viewport, range, cursor and scrollbar state stay
        /// as they were for the next Render.
        /// </summary>
        public void Clear()
        {
            if (_chartViewer != null)
            {
                _chartViewer.Chart = null;
            }
            _currentChart = null;
        }

        /// <summary>
        /// Returns false when nothing has been rendered yet or when ChartDirector throws while
        /// writing; makeChart picks the image type from the extension of filePath.
        /// </summary>
        public bool Export(string filePath, string format = "png")
        {
            if (_currentChart == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "TrendChartDirectorRenderer",
                    "Aucun graphique à exporter", "Export");
                return false;
            }

            try
            {
                _currentChart.makeChart(filePath);
                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    $"✅ Graphique exporté: {filePath}", "Export");
                return true;
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "TrendChartDirectorRenderer",
                    $"❌ Erreur export: {ex.Message}", "Export");
                return false;
            }
        }

        /// <summary>
        /// Sizes of 50 or less in either dimension are ignored. Render calls UpdateSizeFromViewer
        /// first, so a viewer whose actual size is above 50 in both dimensions replaces what is set
        /// here.
        /// </summary>
        public void Resize(int width, int height)
        {
            if (width > 50 && height > 50)
            {
                _width = width;
                _height = height;
            }
        }

        /// <summary>
        /// Builds a new XYChart from the request and shows it in the viewer. Returns Failed for a
        /// null request, before Initialize, when IsValid rejects the request, or when any step
        /// throws; the exception message is logged and returned, not rethrown.
        /// </summary>
        public RenderResult Render(TrendRenderRequest request)
        {
            if (request == null)
                return RenderResult.Failed("Request est null");

            if (!_isInitialized || _chartViewer == null)
                return RenderResult.Failed("Renderer non initialisé");

            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // Stored before the empty-data and validity checks, so later viewport and cursor
                // events replay this request even when it drew the placeholder or failed
                // validation.
                _lastRequest = request;

                // ✅ Détection auto-scroll
                // Si ViewPortWidth < 0.999 → utilisateur a zoomé/panné → désactiver auto-scroll
                if (_chartViewer != null && !_autoScroll && _chartViewer.ViewPortWidth < 0.999)
                {
                    _autoScroll = false;
                }
                else
                {
                    // The request's AutoScrollX applies whenever auto-scroll is still on or the
                    // viewer is at least 0.999 wide. After a zoom to ViewPortWidth 0.4, a request
                    // with AutoScrollX true leaves auto-scroll off until SetAutoScroll or another
                    // full-width viewport.
                    _autoScroll = request.AutoScrollX;
                }

                var currentViewportDuration = request.ViewportDurationSeconds;
                var currentMaxHistory = request.MaxHistorySeconds;

                // Both lengths follow every request; _viewportDurationSeconds then drives the
                // auto-scroll window, the scrollbar's scrollable check and the label-format
                // fallback.
                _viewportDurationSeconds = currentViewportDuration;
                _maxHistorySeconds = currentMaxHistory;

                // Refreshes the size so the new chart matches the viewer; the 100-pixel floor
                // below applies when a size of 51 to 99 came from Resize or from the viewer.
                UpdateSizeFromViewer();

                int renderWidth = Math.Max(_width, 100);
                int renderHeight = Math.Max(_height, 100);

                _currentChart = new XYChart(renderWidth, renderHeight);
                // Background and edge both take the request's background color; the last argument
                // 0 gives no raised border effect.
                _currentChart.setBackground(ToChartDirectorColor(request.BackgroundColor),
                    ToChartDirectorColor(request.BackgroundColor), 0);


                // With no visible series that has data, a placeholder chart is shown and Render
                // reports success with zero points. IsValid is not consulted, and the range,
                // viewport and scrollbar fields keep their earlier values.
                bool hasVisibleSeries = request.Series?.Any(s => s.IsVisible && s.HasData) == true;
                if (!hasVisibleSeries)
                {
                    DrawEmptyChart(renderWidth, renderHeight, request);
                    _chartViewer.Chart = _currentChart;
                    stopwatch.Stop();
                    return RenderResult.Successful(0, stopwatch.ElapsedMilliseconds);
                }

                if (!request.IsValid(out string error))
                    return RenderResult.Failed(error);

                // Margins grow by 50 pixels per extra axis. Example: an 800x400 chart with a title
                // and series on y1 and y2 gets left 60, right 75, top 30 and bottom 40, so the
                // plot is 665 by 330 pixels.
                var margins = CalculateDynamicMargins(request);
                int marginLeft = margins.Left;
                int marginRight = margins.Right;
                // A title adds 15 pixels of top margin; the space is reserved even when
                // DisableBuiltInLegend keeps the title from being drawn below.
                int marginTop = string.IsNullOrEmpty(request.Title) ? 15 : 30;
                int marginBottom = 40;

                int plotWidth = renderWidth - marginLeft - marginRight;
                int plotHeight = renderHeight - marginTop - marginBottom;

                // The 50-pixel floor keeps the plot drawable on tiny charts even if it then
                // overlaps the margins; a 100-pixel width minus 60 and 25 gives 15, which is
                // raised to 50.
                if (plotWidth < 50) plotWidth = 50;
                if (plotHeight < 50) plotHeight = 50;

                // When the grid is off, this fixed value is passed for both grid colors;
                // DrawEmptyChart uses the same value, and DrawTrackLine skips datasets whose color
                // equals it.
                int gridColor = request.ShowGrid
                    ? ToChartDirectorColor(request.GridColor)
                    : unchecked((int)0xFF000000);

                _currentChart.setPlotArea(
                    marginLeft, marginTop, plotWidth, plotHeight,
                    ToChartDirectorColor(request.PlotAreaColor),
                    -1, // edgeColor - pas de bordure extérieure du plot
                    ToChartDirectorColor(request.AxisColor),
                    gridColor, gridColor);

                // Clips drawing to the plot area, so line segments outside the visible time window
                // stay out of the margins.
                _currentChart.setClipping();

                // Ne pas ajouter le titre si le renderer gère sa propre légende
                if (!string.IsNullOrEmpty(request.Title) && !request.DisableBuiltInLegend)
                {
                    _currentChart.addTitle(request.Title, "Arial", 10, ToChartDirectorColor(request.TextColor));
                }

                // IMPORTANT: ConfigureViewport AVANT ConfigureAxes !
                ConfigureViewport(request);

                // ConfigureViewport has already fixed _viewportStart and _viewportEnd.
                // ConfigureXAxisFormat and the autoscale inside DrawSeries read them, so running
                // ConfigureViewport later would format the labels and scale y from the previous
                // render's window.
                ConfigureAxes(request, margins);

                ConfigureXAxisFormat(request);
                // Series go in before the cursors because DrawTrackLine reads its values back from
                // the chart's layers and datasets.
                DrawSeries(request, margins);


                if (request.ShowCursor1 || request.ShowCursor2)
                {
                    DrawTrackLineCursors(request);
                }

                // The scrollbar sync needs the viewer fractions that ConfigureViewport may have
                // just changed.
                _chartViewer.Chart = _currentChart;
                UpdateScrollbarViewport(); // Sync scrollbar IMMÉDIATEMENT après rendu

                stopwatch.Stop();

                // The reported bounds cover the x axis and the primary y axis; the ranges of y2,
                // y3 and y4 are not included.
                var bounds = new ChartBounds
                {
                    XMin = _currentChart.xAxis().getMinValue(),
                    XMax = _currentChart.xAxis().getMaxValue(),
                    YMin = _currentChart.yAxis().getMinValue(),
                    YMax = _currentChart.yAxis().getMaxValue()
                };

                DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                    $"✅ Rendu: {request.TotalPoints} pts, {request.SeriesCount} séries, {stopwatch.ElapsedMilliseconds}ms",
                    "Render");

                return RenderResult.Successful(request.TotalPoints, stopwatch.ElapsedMilliseconds, bounds);
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                DebugHelper.Log(DebugLevel.Error, "TrendChartDirectorRenderer",
                    $"❌ Erreur rendu: {ex.Message}", "Render");

                return RenderResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Placeholder for a request without drawable data: fixed margins, a -1..1 by 0..1 scale so
        /// the axes still show numbers, and a centred message. An 800x400 chart gets a 720 by 345
        /// plot at (55, 20).
        /// </summary>
        private void DrawEmptyChart(int width, int height, TrendRenderRequest request)
        {
            int plotAreaColor = ToChartDirectorColor(request.PlotAreaColor);
            int gridColor = request.ShowGrid
                ? ToChartDirectorColor(request.GridColor)
                : unchecked((int)0xFF000000);
            int axisColor = ToChartDirectorColor(request.AxisColor);
            int textColor = ToChartDirectorColor(request.TextColor);

            _currentChart.setPlotArea(55, 20, width - 80, height - 55,
                plotAreaColor, -1, axisColor, gridColor, gridColor);

            _currentChart.yAxis().setLinearScale(-1, 1);
            _currentChart.xAxis().setLinearScale(0, 1);

            _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, textColor);

            _currentChart.addText(width / 2, height / 2, "No data available",
                "Arial", 12, textColor, Chart.Center);
        }

        /// <summary>
        /// Decides the visible window for this render and applies it to the x axis as a date scale.
        /// With auto-scroll on, the window is taken from the end of the full range and pushed into
        /// the viewer as fractions; with it off, the window is read back from the viewer's current
        /// fractions, so a user zoom or pan carries over to new data.
        /// </summary>
        private void ConfigureViewport(TrendRenderRequest request)
        {
            if (_currentChart == null || _chartViewer == null)
                return;

            // ✅ 1. Calculer ou définir la range COMPLÈTE basée sur TOUTES les données chargées
            if (request.FullRangeStart < request.FullRangeEnd)
            {
                // A non-empty range supplied by the caller is used as is; otherwise
                // CalculateFullDataRange derives one from the series timestamps.
                _fullRangeStart = request.FullRangeStart;
                _fullRangeEnd = request.FullRangeEnd;
            }
            else
            {
                CalculateFullDataRange(request);
            }

            double currentFullRange = _fullRangeEnd - _fullRangeStart;

            if (_autoScroll)
            {
                // AUTO-SCROLL : la fenêtre suit la fin des données
                _viewportEnd = _fullRangeEnd;
                // Example: a full range of 0..1200 s with a 300 s window gives 900..1200, so
                // ViewPortLeft 0.75 and ViewPortWidth 0.25. With only 0..200 s loaded, the start
                // is -100; the fractions clamp to 0 and 1, but the axis below still spans
                // -100..200.
                _viewportStart = _viewportEnd - _viewportDurationSeconds;

                if (currentFullRange > 0)
                {
                    // Applique le viewport mathématiques
                    double newLeft = (_viewportStart - _fullRangeStart) / currentFullRange;
                    double newWidth = _viewportDurationSeconds / currentFullRange;

                    // S'assurer que c'est dans les bornes strictements valides
                    newLeft = Math.Max(0, Math.Min(newLeft, 1.0));
                    // The width is kept at 0.001 or more, so the viewer never receives an empty
                    // viewport.
                    newWidth = Math.Max(0.001, Math.Min(newWidth, 1.0));

                    // N'effectue l'update que si c'est nécessaire
                    if (Math.Abs(_chartViewer.ViewPortLeft - newLeft) > 0.001 || 
                        Math.Abs(_chartViewer.ViewPortWidth - newWidth) > 0.001)
                    {
                        // The viewer is written only when either fraction moves by more than
                        // 0.001, so an unchanged window leaves it untouched.
                        _chartViewer.ViewPortLeft = newLeft;
                        _chartViewer.ViewPortWidth = newWidth;
                    }
                }
            }
            else
            {
                // USER ZOOM/PAN : Utiliser ViewPortLeft et ViewPortWidth
                _viewportStart = _fullRangeStart + (_chartViewer.ViewPortLeft * currentFullRange);
                // Example: a full range of 0..1200 with ViewPortLeft 0.5 and ViewPortWidth 0.25
                // gives 600..900. If the data has grown since the zoom, the same fractions map to
                // a later and wider window.
                _viewportEnd = _fullRangeStart + ((_chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth) * currentFullRange);
            }

            // setDateScale makes the axis read values as chart time; the label format is then
            // chosen from this window's length.
            _currentChart.xAxis().setDateScale(_viewportStart, _viewportEnd);
            ConfigureXAxisFormat(request);
        }

        /// <summary>
        /// Active/désactive le mode Zoom.
        /// Lorsque activé: les gestionnaires de curseurs ignorent la souris et toute capture en cours est libérée.
        /// </summary>
        public void SetZoomModeActive(bool isActive)
        {
            _isZoomModeActive = isActive;

            // Si le mode Zoom est OUI alors on libère toute capture
            if (_isZoomModeActive && _chartViewer != null && _chartViewer.IsMouseCaptured)
            {
                _chartViewer.ReleaseMouseCapture();
                // Stopping the drag together with the capture means a mouse up in zoom mode, which
                // the handler ignores, leaves no cursor stuck in drag.
                _draggingCursor = -1;
            }

            DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                $"🔄 Mode Zoom: {isActive}", "SetZoomModeActive");
        }

        /// <summary>
        /// Désactive le mode Zoom
        /// </summary>
        public void RestoreChartDirectorControl()
        {
            SetZoomModeActive(false);
        }

        /// <summary>
        /// Calcule la plage complète des données chargées
        /// </summary>
        private void CalculateFullDataRange(TrendRenderRequest request)
        {
            // Starting from MaxValue/MinValue lets the first series set both ends; if no series
            // has timestamps, the range falls back to 0..window length.
            _fullRangeStart = double.MaxValue;
            _fullRangeEnd = double.MinValue;

            if (request.Series == null) return;

            foreach (var series in request.Series)
            {
                // Inclure toutes les séries avec des timestamps, même si elles sont actuellement invisibles
                // car l'utilisateur peut retourner dessus sans recharger les données.
                if (series.Timestamps == null || series.Timestamps.Length == 0) continue;

                // Only the first and last timestamps are read, so each series is taken to be
                // sorted in time.
                var serieMin = series.Timestamps[0];
                var serieMax = series.Timestamps[series.Timestamps.Length - 1];

                if (serieMin < _fullRangeStart) _fullRangeStart = serieMin;
                if (serieMax > _fullRangeEnd) _fullRangeEnd = serieMax;
            }

            // Example: series spanning 10..50 and 30..90 give 10..90; with no timestamps at all
            // and a 300 s window the range becomes 0..300.
            if (_fullRangeStart == double.MaxValue) _fullRangeStart = 0;
            if (_fullRangeEnd == double.MinValue) _fullRangeEnd = _viewportDurationSeconds;
        }

        /// <summary>
        /// Collects the y axes used by the visible series, with a null axis name counted as y1 and
        /// case ignored. Y3 adds 50 pixels on the left, Y2 and Y4 each add 50 on the right; y1, y3
        /// and y4 give left 110 and right 75. HasMultipleAxes is set for any two distinct names,
        /// including names other than y1 to y4.
        /// </summary>
        private AxisMargins CalculateDynamicMargins(TrendRenderRequest request)
        {
            var availableAxes = request.Series
                .Where(s => s.IsVisible && s.HasData)
                .Select(s => (s.YAxis ?? "y1").ToLower())
                .Distinct()
                .ToHashSet();

            bool hasY1 = availableAxes.Contains("y1");
            bool hasY2 = availableAxes.Contains("y2");
            bool hasY3 = availableAxes.Contains("y3");
            bool hasY4 = availableAxes.Contains("y4");

            int left = 60;
            int right = 25;

            // Y2 et Y4 à droite, Y3 à gauche
            if (hasY2) right += 50;
            if (hasY3) left += 50;
            if (hasY4) right += 50;

            return new AxisMargins
            {
                Left = left,
                Right = right,
                HasY2 = hasY2,
                HasY3 = hasY3,
                HasY4 = hasY4,
                HasMultipleAxes = availableAxes.Count > 1
            };
        }

        /// <summary>
        /// Styles the x axis and the primary and secondary y axes. The primary y title is left out
        /// when series use more than one axis name, and y2 is styled only when a series uses it; y3
        /// and y4 are styled in DrawSeries as they are created.
        /// </summary>
        private void ConfigureAxes(TrendRenderRequest request, AxisMargins margins)
        {
            int axisColor = ToChartDirectorColor(request.AxisColor);
            int textColor = ToChartDirectorColor(request.TextColor);

            // Axe X
            _currentChart.xAxis().setColors(axisColor, textColor, textColor);
            _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);
            _currentChart.xAxis().setTickLength(4, 2);

            if (!string.IsNullOrEmpty(request.XAxisTitle))
            {
                _currentChart.xAxis().setTitle(request.XAxisTitle, "Arial", 9, textColor);
            }

            // Axe Y
            int yColor = ToChartDirectorColor(request.TextColor);
            _currentChart.yAxis().setColors(yColor, yColor, yColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, yColor);
            _currentChart.yAxis().setTickLength(4, 2);

            if (!string.IsNullOrEmpty(request.YAxisTitle) && !margins.HasMultipleAxes)
            {
                _currentChart.yAxis().setTitle(request.YAxisTitle, "Arial", 9, yColor);
            }

            // Y2
            if (margins.HasY2)
            {
                int y2Color = ToChartDirectorColor(request.TextColor);
                _currentChart.yAxis2().setColors(y2Color, y2Color, y2Color);
                _currentChart.yAxis2().setLabelStyle("Arial", 8, y2Color);
                _currentChart.yAxis2().setTickLength(4, 2);
            }
        }
        /// <summary>
        /// Picks the x label format and minimum tick spacing from the window length; a window of
        /// zero or less falls back to _viewportDurationSeconds. A 300 s window falls in the 60 to
        /// 600 s band and gets minutes:seconds labels at least 10 s apart; 45 s gets seconds with
        /// fractional digits and a 5 s minimum.
        /// </summary>
        private void ConfigureXAxisFormat(TrendRenderRequest request)
        {
            if (_currentChart == null)
                return;

            double viewportDuration = _viewportEnd - _viewportStart;
            if (viewportDuration <= 0)
                viewportDuration = _viewportDurationSeconds;

            string format;
            double minTickInc;

            if (viewportDuration >= 36000) // >= 10 heures
            {
                format = "{value|hh:nn:ss}";  // ✅ Toujours heures:minutes:secondes
                minTickInc = 1800; // 30 min
            }
            else if (viewportDuration >= 7200) // >= 2 heures
            {
                format = "{value|hh:nn:ss}";  // ✅ Toujours heures:minutes:secondes
                minTickInc = 900; // 15 min
            }
            else if (viewportDuration >= 3600) // >= 1 heure
            {
                format = "{value|hh:nn:ss}";  // ✅ Toujours heures:minutes:secondes
                minTickInc = 600; // 10 min
            }
            else if (viewportDuration >= 600) // >= 10 min
            {
                format = "{value|nn:ss}";     // minutes:secondes
                minTickInc = 60; // 1 min
            }
            else if (viewportDuration >= 60) // >= 1 min
            {
                format = "{value|nn:ss}";
                minTickInc = 10; // 10 sec
            }
            else
            {
                format = "{value|ss.ff}";
                minTickInc = 5; // 5 sec
            }

            _currentChart.xAxis().setLabelFormat(format);
            _currentChart.xAxis().setMinTickInc(minTickInc);
            // A tick density of 75 asks ChartDirector for ticks about 75 pixels apart, never
            // closer than the minimum increment above.
            _currentChart.xAxis().setTickDensity(75);


            DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",

                $"⏰ XAxis: duration={viewportDuration:F0}s, format={format}, minTickInc={minTickInc}",
                "ConfigureXAxisFormat");

        }

        private static readonly Dictionary<TrendLineStyle, int> LineStylePatterns = new Dictionary<TrendLineStyle, int>
{
    { TrendLineStyle.Solid, 0 },
    { TrendLineStyle.Dashed, Chart.DashLine },
    { TrendLineStyle.Dotted, Chart.DotLine },
    { TrendLineStyle.DotDash, Chart.DotDashLine },
    { TrendLineStyle.AltDash, Chart.AltDashLine }
};

        /// <summary>
        /// Extra axes created on demand in DrawSeries and scaled by PerformAutoScale; reset at the
        /// start of each DrawSeries because each Render builds a new chart.
        /// </summary>
        private Axis _y3Axis;
        private Axis _y4Axis;

        /// <summary>
        /// Adds one line layer per visible series with data, binds it to y1, y2, y3 or y4, then
        /// scales the y axes. Series with an unknown axis name stay on the primary y axis.
        /// </summary>
        private void DrawSeries(TrendRenderRequest request, AxisMargins margins)
        {
            _y3Axis = null;
            _y4Axis = null;

            var visibleSeries = request.Series
                .Where(s => s.IsVisible && s.HasData)
                .ToList();

            if (!visibleSeries.Any()) return;

            int y3AxisColor = ToChartDirectorColor(request.TextColor);
            int y4AxisColor = ToChartDirectorColor(request.TextColor);
            
            int y3AxisWidth = margins.HasY3 ? 50 : 0;
            int y4AxisPos = margins.HasY4 ? 50 : 0;

            foreach (var series in visibleSeries)
            {
                string axisKey = (series.YAxis ?? "y1").ToLower();
                // Each series gets its own layer, so it can carry its own x data and its own axis;
                // fast line mode lets ChartDirector reduce the points drawn on dense data.
                var lineLayer = _currentChart.addLineLayer();
                // A width of 0 or less becomes 0.
                lineLayer.setLineWidth(series.LineWidth > 0 ? series.LineWidth : 0);
                lineLayer.setFastLineMode();

                if (series.Timestamps.Length > 0 && series.Values.Length > 0)
                {
                    // Mismatched arrays are cut to the shorter length: 1000 timestamps and 998
                    // values plot 998 points. When either array is empty, the layer is still added
                    // with no data and still gets its axis binding below.
                    int count = Math.Min(series.Timestamps.Length, series.Values.Length);
                    double[] ts = series.Timestamps;
                    double[] vals = series.Values;

                    if (series.Timestamps.Length != series.Values.Length)
                    {
                        ts = series.Timestamps.Take(count).ToArray();
                        vals = series.Values.Take(count).ToArray();
                    }

                    lineLayer.setXData(ts);
                    int baseColor = ToChartDirectorColor(series.Color);
                    // Dash styles are encoded into the color through dashLineColor; Solid and any
                    // other style keep the plain color.
                    int color = GetDashedColor(baseColor, series.LineStyle);
                    // The legend name falls back to SeriesKey; DrawTrackLine later uses this name
                    // as the key of the cursor readouts.
                    lineLayer.addDataSet(vals, color, series.DisplayName ?? series.SeriesKey)
                        .setDataSymbol(Chart.NoSymbol);
                }

                switch (axisKey)
                {
                    case "y2":
                        lineLayer.setUseYAxis2();
                        break;

                    case "y3":
                        if (_y3Axis == null)
                        {
                            // The first y3 series creates the axis 50 pixels left of the plot,
                            // inside the extra left margin; later y3 series share the same axis.
                            _y3Axis = _currentChart.addAxis(Chart.Left, y3AxisWidth);
                            _y3Axis.setColors(y3AxisColor, y3AxisColor, y3AxisColor);
                            _y3Axis.setLabelStyle("Arial", 8, y3AxisColor);
                            _y3Axis.setTickLength(4);
                        }
                        lineLayer.setUseYAxis(_y3Axis);
                        break;

                    case "y4":
                        if (_y4Axis == null)
                        {
                            // Likewise the first y4 series creates its axis 50 pixels right of the
                            // plot, and later y4 series share it.
                            _y4Axis = _currentChart.addAxis(Chart.Right, y4AxisPos);
                            _y4Axis.setColors(y4AxisColor, y4AxisColor, y4AxisColor);
                            _y4Axis.setLabelStyle("Arial", 8, y4AxisColor);
                            _y4Axis.setTickLength(4);
                        }
                        lineLayer.setUseYAxis(_y4Axis);
                        break;

                    default:
                        break;
                }
            }

            // Without autoscale, y1 and y2 get fixed ranges only when both bounds are given,
            // otherwise ChartDirector scales them itself; y3 and y4 get no fixed range in this
            // branch.
            if (request.AutoScaleY)
            {
                PerformAutoScale(visibleSeries, request);
            }
            else
            {
                if (request.YMin.HasValue && request.YMax.HasValue)
                {
                    _currentChart.yAxis().setLinearScale(request.YMin.Value, request.YMax.Value);
                }
                if (request.Y2Min.HasValue && request.Y2Max.HasValue)
                {
                    _currentChart.yAxis2().setLinearScale(request.Y2Min.Value, request.Y2Max.Value);
                }
            }
        }
        /// <summary>
        /// Needs _currentChart, so it can only run while a chart is being built.
        /// </summary>
        private int GetDashedColor(int baseColor, TrendLineStyle lineStyle)
        {
            switch (lineStyle)
            {
                case TrendLineStyle.Dashed:
                    return _currentChart.dashLineColor(baseColor, Chart.DashLine);

                case TrendLineStyle.Dotted:
                    return _currentChart.dashLineColor(baseColor, Chart.DotLine);

                case TrendLineStyle.DotDash:
                    return _currentChart.dashLineColor(baseColor, Chart.DotDashLine);

                case TrendLineStyle.AltDash:
                    return _currentChart.dashLineColor(baseColor, Chart.AltDashLine);

                default:
                    return baseColor; // Solid
            }
        }
        /// <summary>
        /// Scales each y axis to the finite values inside the current window, grouping series by
        /// axis name. Points beyond the end of a shorter Timestamps array are counted whatever
        /// their time; NaN and infinities are skipped. An axis whose group has no usable value gets
        /// -1..1 before the margin.
        /// </summary>
        private void PerformAutoScale(List<TrendSeriesData> series, TrendRenderRequest request)
        {
            foreach (var group in series.GroupBy(s => (s.YAxis ?? "y1").ToLower()))
            {
                string axisKey = group.Key;
                Axis targetAxis;
                switch (axisKey)
                {
                    case "y1":
                        targetAxis = _currentChart.yAxis();
                        break;
                    case "y2":
                        targetAxis = _currentChart.yAxis2();
                        break;
                    case "y3":
                        targetAxis = _y3Axis;
                        break;
                    case "y4":
                        targetAxis = _y4Axis;
                        break;
                    default:
                        // Fallback pour axes inconnus (ex: "right")
                        targetAxis = _currentChart.yAxis();
                        break;
                }

                if (targetAxis != null)
                {
                    double min = double.MaxValue;
                    double max = double.MinValue;

                    foreach (var s in group)
                    {
                        if (s.Values == null) continue;

                        for (int i = 0; i < s.Values.Length; i++)
                        {
                            // Si la série a des timestamps, vérifier si le point est dans la fenêtre visible actuelle
                            if (s.Timestamps != null && i < s.Timestamps.Length)
                            {
                                double ts = s.Timestamps[i];
                                if (ts < _viewportStart || ts > _viewportEnd)
                                    continue;
                            }

                            double val = s.Values[i];
                            if (!double.IsNaN(val) && !double.IsInfinity(val))
                            {
                                if (val < min) min = val;
                                if (val > max) max = val;
                            }
                        }
                    }

                    if (min == double.MaxValue || max == double.MinValue)
                    {
                        min = -1;
                        max = 1;
                    }

                    // Example: values 10..20 with YAutoScaleMargin 0.05 give span 10 and margin
                    // 0.5, so the axis runs 9.5..20.5. A flat line at 5 has span 0 and uses 0.5
                    // instead, giving 4.975..5.025; a flat line at 0 uses span 1.
                    double span = max - min;
                    if (span < 0.0001)
                    {
                        span = Math.Abs(max) > 0.0001 ? Math.Abs(max) * 0.1 : 1.0;
                    }

                    double margin = span * request.YAutoScaleMargin;
                    min -= margin;
                    max += margin;

                    targetAxis.setLinearScale(min, max);
                }
            }
        }

        /// <summary>
        /// Draws the enabled cursors on the chart's dynamic layer, which initDynamicLayer clears
        /// first, so calling this again during a drag replaces the old drawings without rebuilding
        /// the chart. The delta event fires only when both cursors are shown.
        /// </summary>
        private void DrawTrackLineCursors(TrendRenderRequest request)
        {
            if (_currentChart == null)
                return;

            _currentChart.initDynamicLayer();

            var plotArea = _currentChart.getPlotArea();

            // On first use the cursors are placed at one third and two thirds of the plot width; a
            // plot starting at 60 and 700 wide gives x 293 and 526.
            if (_trackLinePos.Count < 2)
            {
                _trackLinePos.Clear();
                _trackLinePos.Add(plotArea.getLeftX() + plotArea.getWidth() / 3);
                _trackLinePos.Add(plotArea.getLeftX() + plotArea.getWidth() * 2 / 3);
            }

            // Slot 0 holds cursor 1's readings and slot 1 cursor 2's; a hidden cursor leaves its
            // slot null.
            Dictionary<string, double>[] trackLog = new Dictionary<string, double>[2];

            if (request.ShowCursor1)
            {
                trackLog[0] = new Dictionary<string, double>();
                DrawTrackLine(_currentChart, _trackLinePos[0], trackLog[0],
                    ToChartDirectorColor(request.Cursor1Color));
            }

            if (request.ShowCursor2)
            {
                trackLog[1] = new Dictionary<string, double>();
                DrawTrackLine(_currentChart, _trackLinePos[1], trackLog[1],
                    ToChartDirectorColor(request.Cursor2Color));
            }

            if (request.ShowCursor1 && request.ShowCursor2 &&
                trackLog[0] != null && trackLog[1] != null)
            {
                NotifyCursorDeltas(trackLog[0], trackLog[1]);
            }
        }

        /// <summary>
        /// Draws one cursor and fills log with its x value under the key "x" plus one value per
        /// dataset. The line snaps to the nearest data x, so the line and its readouts sit on a
        /// real sample rather than on the stored mouse pixel.
        /// </summary>
        private void DrawTrackLine(XYChart c, int lineX, Dictionary<string, double> log, int cursorColor)
        {
            DrawArea d = c.getDrawArea();
            PlotArea p = c.getPlotArea();

            // Keeps the cursor inside the plot: a stored x of 20 with the plot starting at 60
            // draws at 60.
            lineX = Math.Max(p.getLeftX(), Math.Min(lineX, p.getRightX()));

            double xValue = c.getNearestXValue(lineX);
            int xCoor = c.getXCoor(xValue);

            d.vline(p.getTopY(), p.getBottomY(), xCoor, cursorColor);

            // A triangle 12 pixels wide sits just above the plot top to mark the cursor.
            int[] xs = { xCoor - 6, xCoor + 6, xCoor };
            int[] ys = { p.getTopY() - 10, p.getTopY() - 10, p.getTopY() };
            d.polygon(xs, ys, cursorColor, cursorColor);

            string xAxisFormat = GetXAxisFormat();
            string xlabel = string.Format("<*font,bgColor={0:x}*> {1} <*/font*>",
                cursorColor, c.xAxis().getFormattedLabel(xValue, xAxisFormat));

            TTFText t = d.text(xlabel, "Arial Bold", 9);
            // The time label is centred on the line but shifted so it stays inside the chart's
            // width.
            int xx = Math.Max(0, Math.Min(xCoor - t.getWidth() / 2, c.getWidth() - t.getWidth()));
            t.draw(xx, p.getBottomY() + 4, 0xffffff);

            log["x"] = xValue;

            // Walks every layer and dataset; getXIndexOf finds the sample at the snapped x in each
            // layer separately, because each series carries its own x data.
            for (int i = 0; i < c.getLayerCount(); i++)
            {
                Layer layer = c.getLayerByZ(i);
                int xIndex = layer.getXIndexOf(xValue);

                for (int j = 0; j < layer.getDataSetCount(); j++)
                {
                    DataSet dataSet = layer.getDataSetByZ(j);
                    int color = dataSet.getDataColor();
                    if (color != unchecked((int)0xFF000000))
                    {
                        double value = dataSet.getValue(xIndex);
                        if (!double.IsNaN(value))
                        {
                            int yCoor = c.getYCoor(dataSet.getPosition(xIndex), dataSet.getUseYAxis());

                            // Points scaled outside the plot get no marker and no entry in log, so
                            // they are also missing from the deltas.
                            if (yCoor >= p.getTopY() && yCoor <= p.getBottomY())
                            {
                                d.circle(xCoor, yCoor, 4, 4, color, color);

                                string vlabel = string.Format("<*font,bgColor={0:x}*> {1} <*/font*>",
                                    color, c.formatValue(value, "{value|4}"));
                                TTFText vt = d.text(vlabel, "Arial Bold", 9);
                                // Labels go to the right of the line in the left half of the plot
                                // and to the left in the right half, so they point into the plot.
                                if (xCoor <= (p.getLeftX() + p.getRightX()) / 2)
                                    vt.draw(xCoor + 7, yCoor, 0xffffff, Chart.Left);
                                else
                                    vt.draw(xCoor - 7, yCoor, 0xffffff, Chart.Right);

                                // A dataset without a name gets Series plus its index within its
                                // layer; a later dataset with the same key replaces the earlier
                                // value.
                                string key = dataSet.getDataName() ?? $"Series{j}";
                                log[key] = value;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Mirrors the bands of ConfigureXAxisFormat without the braces, for use with
        /// getFormattedLabel, so cursor labels match the axis labels.
        /// </summary>
        private string GetXAxisFormat()
        {
            double viewportDuration = _viewportEnd - _viewportStart;

            if (viewportDuration >= 36000) return "hh:nn:ss";
            if (viewportDuration >= 7200) return "hh:nn:ss";
            if (viewportDuration >= 3600) return "hh:nn:ss";
            if (viewportDuration >= 600) return "nn:ss";
            if (viewportDuration >= 60) return "nn:ss";
            return "ss.ff";
        }

        /// <summary>
        /// Builds the delta event from two readouts: DeltaX is cursor 2 minus cursor 1, and
        /// ChannelDeltas holds only names present in both. Cursor 1 at x 100 with channel A at 5
        /// and cursor 2 at x 160 with A at 8 give DeltaX 60 and an A delta of 3. Nothing is raised
        /// if either log lacks "x".
        /// </summary>
        private void NotifyCursorDeltas(Dictionary<string, double> log0, Dictionary<string, double> log1)
        {
            if (!log0.TryGetValue("x", out double x1) || !log1.TryGetValue("x", out double x2))
                return;

            var delta = new CursorDeltaData
            {
                ChartId = _chartId,
                Cursor1X = x1,
                Cursor2X = x2,
                DeltaX = x2 - x1
            };

            foreach (var kvp in log0.Where(k => k.Key != "x"))
                delta.Cursor1Values[kvp.Key] = kvp.Value;

            foreach (var kvp in log1.Where(k => k.Key != "x"))
                delta.Cursor2Values[kvp.Key] = kvp.Value;

            foreach (var kvp in delta.Cursor2Values)
            {
                if (delta.Cursor1Values.TryGetValue(kvp.Key, out double v1))
                    delta.ChannelDeltas[kvp.Key] = kvp.Value - v1;
            }

            CursorDeltasChanged?.Invoke(this, delta);
        }

        /// <summary>
        /// Swaps the scrollbar, detaching the old one's handler first so just one scrollbar drives
        /// the viewport; null detaches without a replacement. The new bar starts disabled, and
        /// UpdateScrollbarViewport enables it after a render with a scrollable range, working with
        /// whatever Minimum and Maximum are current.
        /// </summary>
        public void ConfigureScrollbar(System.Windows.Controls.Primitives.ScrollBar scrollbar)
        {
            // Unsubscribe from previous scrollbar if any
            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;
            }

            _scrollBar = scrollbar;

            if (_scrollBar != null)
            {
                _scrollBar.Minimum = 0;
                _scrollBar.Maximum = 1000;
                _scrollBar.SmallChange = 10;
                _scrollBar.LargeChange = 100;
                _scrollBar.Visibility = System.Windows.Visibility.Visible;
                _scrollBar.IsEnabled = false; // Désactiver tant qu'on a pas de données
                _scrollBar.ValueChanged += OnScrollbarValueChanged;
                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    $"✅ Scrollbar configuré et visible", "ConfigureScrollbar");
            }
            else
            {
                DebugHelper.Log(DebugLevel.Warning, "TrendChartDirectorRenderer",
                    $"⚠️ ConfigureScrollbar appelé avec scrollbar null!", "ConfigureScrollbar");
            }
        }

        /// <summary>
        /// Maps the viewer's fractions onto the WPF scrollbar. WPF sizes the thumb as ViewportSize
        /// / (Maximum - Minimum + ViewportSize), so ViewportSize = range * w / (1 - w) makes the
        /// thumb a fraction w of the track. With range 100, ViewPortWidth 0.25 and ViewPortLeft
        /// 0.75 this gives LargeChange 25, SmallChange 2.5, ViewportSize 33.3 and Value 100, which
        /// puts the thumb at the far end.
        /// </summary>
        private void UpdateScrollbarViewport()
        {
            if (_scrollBar == null || _chartViewer == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "TrendChartDirectorRenderer",
                    $"❌ UpdateScrollbarViewport: scrollBar={_scrollBar != null}, chartViewer={_chartViewer != null}",
                    "UpdateScrollbarViewport");
                return;
            }

            try
            {
                // ✅ Utiliser fullRange (toutes les données chargées), PAS duration du viewport
                double fullRange = _fullRangeEnd - _fullRangeStart;
                double viewportDuration = _viewportEnd - _viewportStart;

                DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                    $"📜 UpdateScrollbar: FullRange={fullRange:F1}s, ViewportDuration={viewportDuration:F1}s, " +
                                        $"ViewPortWidth={_chartViewer.ViewPortWidth:F3}",
                    "UpdateScrollbarViewport");

                // ✅ TOUJOURS rendre la scrollbar visible
                _scrollBar.Visibility = System.Windows.Visibility.Visible;

                // Si fullRange <= duration fenêtre visible OU ViewPortWidth proche de 1 → pas de défilement possible
                if (fullRange <= _viewportDurationSeconds * 1.01 ||
                    _chartViewer.ViewPortWidth >= 0.999)
                {
                    // The 1% slack treats data only slightly longer than the window as not
                    // scrollable: with a 300 s window, 303 s of data keeps the bar disabled. This
                    // branch sets Maximum to 100, which later enabled passes then use as their
                    // range.
                    _scrollBar.IsEnabled = false;
                    _scrollBar.Minimum = 0;
                    _scrollBar.Maximum = 100;
                    _scrollBar.Value = 0;
                    _scrollBar.ViewportSize = 100;
                    _scrollBar.LargeChange = 10;
                    _scrollBar.SmallChange = 1;

                    DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                        $"📜 Scrollbar désactivé (pas assez de données): {fullRange:F1}s < {_viewportDurationSeconds:F1}s",
                        "UpdateScrollbarViewport");
                    return;
                }

                _scrollBar.IsEnabled = true;

                // ===== CONFIGURATION STANDARD DU SCROLLBAR =====
                double scrollRange = _scrollBar.Maximum - _scrollBar.Minimum;
                if (scrollRange <= 0) scrollRange = 100;

                // LargeChange: la largeur visible du viewport
                _scrollBar.LargeChange = _chartViewer.ViewPortWidth * scrollRange;

                // SmallChange: 10% de LargeChange
                _scrollBar.SmallChange = _scrollBar.LargeChange * 0.1;

                // ViewportSize: La taille du pouce visuel
                // ViewportSize = (ViewPortWidth / (1 - ViewPortWidth)) * scrollRange
                double viewportRatio = _chartViewer.ViewPortWidth / Math.Max(1e-10, (1.0 - _chartViewer.ViewPortWidth));
                _scrollBar.ViewportSize = viewportRatio * scrollRange;

                // Value: Position de départ du pouce
                double scrollValue = (_chartViewer.ViewPortLeft / Math.Max(1e-10, (1.0 - _chartViewer.ViewPortWidth))) * scrollRange + _scrollBar.Minimum;
                // Setting Value raises ValueChanged; OnScrollbarValueChanged ignores it while the
                // viewer is inside its ViewPortChanged event, so the value is not written back to
                // the viewer during a render.
                _scrollBar.Value = Math.Max(_scrollBar.Minimum, Math.Min(scrollValue, _scrollBar.Maximum));
                DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                    $"📜 Scrollbar activé: Value={_scrollBar.Value:F2}, ViewportSize={_scrollBar.ViewportSize:F2}",
                    "UpdateScrollbarViewport");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartDirectorRenderer", ex, "Erreur UpdateScrollbarViewport");
            }
        }

        /// <summary>
        /// Converts the thumb position back to ViewPortLeft, the inverse of
        /// UpdateScrollbarViewport: left = (Value - Minimum) / range * (1 - ViewPortWidth). With
        /// range 100, width 0.25 and Value 40, left becomes 0.3. updateViewPort(true, false) then
        /// raises ViewPortChanged with a chart update, which re-renders the window.
        /// </summary>
        private void OnScrollbarValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
        {
            if (_chartViewer == null || _chartViewer.IsInViewPortChangedEvent) return;

            try
            {
                var scrollRange = _scrollBar.Maximum - _scrollBar.Minimum;
                var ratio = (e.NewValue - _scrollBar.Minimum) / scrollRange;

                var newLeft = ratio * (1 - _chartViewer.ViewPortWidth);
                _chartViewer.ViewPortLeft = Math.Max(0, Math.Min(newLeft, 1 - _chartViewer.ViewPortWidth));

                // The 0.99 threshold leaves a small tolerance: ViewPortLeft 0.745 with width 0.25
                // ends at 0.995 and keeps auto-scroll as it was.
                if (_chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth < 0.99)
                {
                    _autoScroll = false;
                }

                _chartViewer.updateViewPort(true, false);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartDirectorRenderer", ex, "Erreur OnScrollbarValueChanged");
            }
        }

        /// <summary>
        /// Sets the auto-scroll flag and window length; enabling also resets the viewer to the full
        /// range and requests an update, which re-renders the last request through
        /// OnViewPortChanged. Because the viewport is then at full width, that Render takes both
        /// the auto-scroll flag and the window length from the request.
        /// </summary>
        public void SetAutoScroll(bool enabled, double viewportDuration = 300)
        {
            _autoScroll = enabled;
            _viewportDurationSeconds = viewportDuration;

            if (enabled && _chartViewer != null)
            {
                _chartViewer.ViewPortLeft = 0;
                _chartViewer.ViewPortWidth = 1;
                _chartViewer.updateViewPort(true, false);

                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    "✅ Auto-scroll réactivé, viewport reset", "SetAutoScroll");
            }
        }

        /// <summary>
        /// The next render recomputes the range from the viewer's viewport, so it is set there too
        /// as fractions of the full range.
        /// </summary>
        public void SetTimeRange(double startTime, double endTime)
        {
            _viewportStart = startTime;
            _viewportEnd = endTime;
            _autoScroll = false;

            double fullRange = _fullRangeEnd - _fullRangeStart;
            if (_chartViewer != null && fullRange > 0)
            {
                // Example: a full range of 0..1200 with a requested 600..900 gives ViewPortLeft
                // 0.5 and ViewPortWidth 0.25.
                _chartViewer.ViewPortLeft = (startTime - _fullRangeStart) / fullRange;
                _chartViewer.ViewPortWidth = (endTime - startTime) / fullRange;
            }
        }

        /// <summary>
        /// Runs when the viewer zooms, pans or has its viewport updated from code. It clamps the
        /// fractions into 0..1, turns auto-scroll off when the viewport is narrower than full,
        /// copies the window into _viewportStart/_viewportEnd, re-renders the last request when the
        /// viewer asks for a chart update, and then notifies subscribers.
        /// </summary>
        private void OnViewPortChanged(object sender, WPFViewPortEventArgs e)
        {
            if (_chartViewer == null) return;

            try
            {
                // Forcer les contraintes du ViewPort
                if (_chartViewer.ViewPortWidth > 1.0)
                {
                    _chartViewer.ViewPortWidth = 1.0;
                }
                if (_chartViewer.ViewPortLeft < 0)
                {
                    _chartViewer.ViewPortLeft = 0;
                }
                // The clamps run in order, width first and then left, so pulling left back by the
                // overflow cannot push it below 0: left 0.8 with width 0.3 becomes left 0.7.
                if (_chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth > 1.0)
                {
                    _chartViewer.ViewPortLeft = 1.0 - _chartViewer.ViewPortWidth;
                }

                // Désactiver auto-scroll IMMÉDIATEMENT quand utilisateur zoom/pan
                // Si ViewPortWidth < 0.999, l'utilisateur a zoomé ou pané
                if (_chartViewer.ViewPortWidth < 0.999)
                {
                    _autoScroll = false;
                    DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                        $"🔍 Auto-scroll désactivé par zoom (VP Width={_chartViewer.ViewPortWidth:F3})",
                        "OnViewPortChanged");
                }

                // Toujours propager la position du viewport
                UpdateViewportFromChartViewer();

                // NeedUpdateChart=True means zoom or pan happened, re-render
                if (e.NeedUpdateChart && _lastRequest != null)
                {
                    DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                        $"🔄 ViewPortChanged → Re-rendu (L={_chartViewer.ViewPortLeft:F3} " +
                        $"W={_chartViewer.ViewPortWidth:F3})", "OnViewPortChanged");
                    // Render runs inside this event; with a viewport narrower than 0.999 it keeps
                    // auto-scroll off, and ConfigureViewport takes the window from the viewer's
                    // fractions.
                    Render(_lastRequest);
                }

                // Subscribers receive the clamped fractions, after any re-render.
                ViewPortChanged?.Invoke(this, new ViewPortChangedEventArgs
                {
                    ViewPortLeft = _chartViewer.ViewPortLeft,
                    ViewPortWidth = _chartViewer.ViewPortWidth,
                    ViewPortTop = _chartViewer.ViewPortTop,
                    ViewPortHeight = _chartViewer.ViewPortHeight,
                    NeedUpdateChart = e.NeedUpdateChart
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TrendChartDirectorRenderer", ex, "Erreur OnViewPortChanged");
            }
        }

        /// <summary>
        /// Skips an empty or inverted full range, so before the first render the window keeps its
        /// earlier values.
        /// </summary>
        private void UpdateViewportFromChartViewer()
        {
            if (_chartViewer == null || _fullRangeEnd <= _fullRangeStart) return;

            double currentFullRange = _fullRangeEnd - _fullRangeStart;

            // Toujours synchroniser le viewport avec ChartViewer
            _viewportStart = _fullRangeStart + (_chartViewer.ViewPortLeft * currentFullRange);
            _viewportEnd = _fullRangeStart + ((_chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth) * currentFullRange);

            // Auto-scroll n'est pas modifié ici : il est géré par OnViewPortChanged
        }

        /// <summary>
        /// Handles a press in this order: double-click detection, cursor drag, plain click. Two
        /// presses less than 300 ms apart form a double-click; one in an axis band raises an axis
        /// event, otherwise one on the plot raises MouseDoubleClicked, and neither starts a drag or
        /// a click.
        /// </summary>
        private void OnChartMouseDownForCursors(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ne pas traiter si on est en mode Zoom
            if (_isZoomModeActive)
            {
                return;
            }

            if (_currentChart == null || _chartViewer == null) return;

            var pos = e.GetPosition(_chartViewer);
            int mouseX = (int)pos.X;
            int mouseY = (int)pos.Y;
            var now = DateTime.Now;
            var elapsed = (now - _lastClickTime).TotalMilliseconds;

            // ✅ VÉRIFIER SI C'EST UN DOUBLE-CLIC (dans les 300ms)
            if (elapsed > 0 && elapsed < DOUBLE_CLICK_MS)
            {
                // Resetting to MinValue makes a third quick press start a new pair instead of
                // counting as another double-click.
                _lastClickTime = DateTime.MinValue;

                // Vérifier si double-clic sur axe
                if (DetectAxisDoubleClick(mouseX, mouseY))
                {
                    e.Handled = true;
                    return; // ✅ Ne pas passer à la logique du curseur
                }

                // Double-clic dans la zone du graphique → Ouvrir PlotAdvanced
                if (_chartViewer.IsMouseOnPlotArea)
                {
                    var plotAreaMouseX = _chartViewer.PlotAreaMouseX;
                    var plotAreaMouseY = _chartViewer.PlotAreaMouseY;

                    MouseDoubleClicked?.Invoke(this,
                        new ChartMouseEventArgs
                        {
                            DataX = _currentChart.getXValue(plotAreaMouseX),
                            DataY = _currentChart.getYValue(plotAreaMouseY),
                            ScreenX = plotAreaMouseX,
                            ScreenY = plotAreaMouseY,
                            IsInPlotArea = true
                        });
                }
                return;
            }

            // Sinon, c'est un premier clic (simple)
            _lastClickTime = now;

            // Only presses on the plot area can grab a cursor or raise MouseClicked; elsewhere
            // only the press time is recorded.
            if (!_chartViewer.IsMouseOnPlotArea) return;

            // Détecter si on clique SUR un curseur pour le drag
            int cursorIndex = GetCursorAtPosition(mouseX);

            // A hit counts only for a cursor the last request shows; a hidden cursor keeps its
            // pixel position but cannot be grabbed.
            if (cursorIndex >= 0 &&
                ((cursorIndex == 0 && (_lastRequest?.ShowCursor1 ?? false)) ||
                 (cursorIndex == 1 && (_lastRequest?.ShowCursor2 ?? false))))
            {
                // ✅ INITIATE CURSOR DRAG
                _draggingCursor = cursorIndex;
                // Capturing the mouse keeps move and up events coming while the pointer is outside
                // the viewer, so the drag ends on release wherever it happens.
                _chartViewer.CaptureMouse();
                e.Handled = true;
                return; // ✅ Ne pas traiter comme clic d'axe Y
            }

            // ✅ Gérer le clic normal
            int mousePlotAreaX = _chartViewer.PlotAreaMouseX;
            int mousePlotAreaY = _chartViewer.PlotAreaMouseY;

            // The data coordinates use the primary y axis; MouseButton is 0 for the left button
            // and 2 for any other.
            MouseClicked?.Invoke(this,
                new ChartMouseEventArgs
                {
                    DataX = _currentChart.getXValue(mousePlotAreaX),
                    DataY = _currentChart.getYValue(mousePlotAreaY),
                    ScreenX = mousePlotAreaX,
                    ScreenY = mousePlotAreaY,
                    IsInPlotArea = true,
                    MouseButton = e.ChangedButton == System.Windows.Input.MouseButton.Left ? 0 : 2
                });
        }

        /// <summary>
        /// While a cursor is being dragged, moves it and redraws only the dynamic layer; otherwise
        /// shows a resize pointer when the mouse is near a visible cursor. In both cases a move
        /// over the plot raises MouseMoved.
        /// </summary>
        private void OnChartMouseMoveForCursors(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isZoomModeActive)
            {
                return;
            }

            if (_currentChart == null || _chartViewer == null) return;

            var currentPos = e.GetPosition(_chartViewer);
            int mouseX = (int)currentPos.X;
            var plotArea = _currentChart.getPlotArea();

            double mouseY = currentPos.Y;
            bool trackLine = mouseX >= plotArea.getLeftX() && mouseX <= plotArea.getRightX() &&
                mouseY >= plotArea.getTopY() && mouseY <= plotArea.getBottomY();

            // Si un curseur est en cours de drag, le déplacer librement
            if (_draggingCursor >= 0)
            {
                // Clamped to the plot, so a drag past either edge parks the cursor on that edge: a
                // mouse at 900 with the plot's right edge at 725 stores 725.
                mouseX = Math.Max(plotArea.getLeftX(), Math.Min(mouseX, plotArea.getRightX()));
                _trackLinePos[_draggingCursor] = mouseX;

                if (_lastRequest != null)
                {
                    DrawTrackLineCursors(_lastRequest);
                    // updateDisplay shows the redrawn dynamic layer without a new Render.
                    _chartViewer.updateDisplay();
                }
            }
            else if (trackLine)
            {
                // Sinon, juste changer le cursor si on passe près d'un curseur actif
                bool isOverCursor = false;
                for (int i = 0; i < _trackLinePos.Count; i++)
                {
                    if (((i == 0 && (_lastRequest?.ShowCursor1 ?? false)) ||
                         (i == 1 && (_lastRequest?.ShowCursor2 ?? false))) &&
                        Math.Abs(mouseX - _trackLinePos[i]) <= CURSOR_HIT_TOLERANCE)
                    {
                        isOverCursor = true;
                        break;
                    }
                }

                // Changer le cursor
                if (isOverCursor)
                {
                    _chartViewer.Cursor = System.Windows.Input.Cursors.SizeWE;
                }
                else
                {
                    _chartViewer.Cursor = System.Windows.Input.Cursors.Arrow;
                }
            }

            if (_chartViewer.IsMouseOnPlotArea)
            {
                var plotAreaMouseX = _chartViewer.PlotAreaMouseX;
                var plotAreaMouseY = _chartViewer.PlotAreaMouseY;

                MouseMoved?.Invoke(this,
                    new ChartMouseEventArgs
                    {
                        DataX = _currentChart.getXValue(plotAreaMouseX),
                        DataY = _currentChart.getYValue(plotAreaMouseY),
                        ScreenX = plotAreaMouseX,
                        ScreenY = plotAreaMouseY,
                        IsInPlotArea = true
                    });
            }
        }

        /// <summary>
        /// Ends a drag and releases the capture taken on mouse down; a plain click leaves nothing
        /// to undo.
        /// </summary>
        private void OnChartMouseUpForCursors(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_isZoomModeActive)
            {
                return;
            }

            if (_draggingCursor >= 0)
            {
                _draggingCursor = -1;
                _chartViewer?.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Returns the first cursor within 8 pixels of mouseX, or -1; when both are in reach, index
        /// 0 (cursor 1) wins.
        /// </summary>
        private int GetCursorAtPosition(int mouseX)
        {
            for (int i = 0; i < _trackLinePos.Count; i++)
            {
                if (Math.Abs(mouseX - _trackLinePos[i]) <= CURSOR_HIT_TOLERANCE)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Hit-tests three bands around the plot and raises the matching axis event, returning true
        /// on a match. The x band runs 50 pixels below the plot across its width and is tested
        /// first, so the shared corner counts as X. The left band covers everything from x 0 to the
        /// plot's left edge, including any y3 axis there, and the right band is 60 pixels wide. Y
        /// values come from the primary axis on the left and from yAxis2 on the right.
        /// </summary>
        private bool DetectAxisDoubleClick(int mouseX, int mouseY)
        {
            if (_currentChart == null) return false;

            var plotArea = _currentChart.getPlotArea();

            // Axe X = bande cliquable uniquement sous le PlotArea
            int xAxisTop = plotArea.getBottomY();        // où commence le PlotArea
            int xAxisBottom = plotArea.getBottomY() + 50; // ← LIMITE: 50px pour axe X seulement

            int xAxisLeft = plotArea.getLeftX();
            int xAxisRight = plotArea.getRightX();

            if (mouseY >= xAxisTop && mouseY <= xAxisBottom &&
                mouseX >= xAxisLeft && mouseX <= xAxisRight)
            {
                // ✅ Double-clic dans SOUS-bande X
                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    $"🖱️ Double-clic sur l'axe X détecté à ({mouseX}, {mouseY})",
                    "DetectAxisDoubleClick");

                // If converting the pixel fails, the event carries the window length instead of a
                // time.
                double dataValue = _viewportDurationSeconds;
                try
                {
                    dataValue = _currentChart.getXValue(mouseX);
                }
                catch
                {
                    dataValue = _viewportDurationSeconds;
                }

                XAxisDoubleClicked?.Invoke(this,
                    new AxisDoubleClickEventArgs
                    {
                        AxisType = "X",
                        ClickX = mouseX,
                        ClickY = mouseY,
                        DataValue = dataValue
                    });
                return true;
            }

            // ===== AXE Y1 (gauche) =====
            int y1Left = 0;                         // ← tout l'espace à gauche du PlotArea
            int y1Right = plotArea.getLeftX();      // où commence le PlotArea
            int y1Top = plotArea.getTopY();
            int y1Bottom = plotArea.getBottomY();

            if (mouseX >= y1Left && mouseX <= y1Right &&
                mouseY >= y1Top && mouseY <= y1Bottom)
            {
                // ✅ Double-clic dans SOUS-bande Y1 (gauche)
                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    $"🖱️ Double-clic sur l'axe Y détecté à ({mouseX}, {mouseY})",
                    "DetectAxisDoubleClick");

                // A failed conversion leaves 0 as the value.
                double dataValue = 0;
                try
                {
                    dataValue = _currentChart.getYValue(mouseY);
                }
                catch { }

                YAxisDoubleClicked?.Invoke(this,
                    new AxisDoubleClickEventArgs
                    {
                        AxisType = "Y",
                        ClickX = mouseX,
                        ClickY = mouseY,
                        DataValue = dataValue
                    });
                return true;
            }

            // ===== AXE Y2 (droite) =====
            int y2Left = plotArea.getRightX();        // où commence le PlotArea
            int y2Right = plotArea.getRightX() + 60;  // ← 60px largeur
            int y2Top = plotArea.getTopY();
            int y2Bottom = plotArea.getBottomY();

            if (mouseX >= y2Left && mouseX <= y2Right &&
                mouseY >= y2Top && mouseY <= y2Bottom)
            {
                // ✅ Double-clic dans SOUS-bande Y2 (droite)
                DebugHelper.Log(DebugLevel.Info, "TrendChartDirectorRenderer",
                    $"🖱️ Double-clic sur l'axe Y2 détecté à ({mouseX}, {mouseY})",
                    "DetectAxisDoubleClick");

                double dataValue = 0;
                try
                {
                    dataValue = _currentChart.getYValue(mouseY, _currentChart.yAxis2());
                }
                catch { }

                YAxisDoubleClicked?.Invoke(this,
                    new AxisDoubleClickEventArgs
                    {
                        AxisType = "Y2",
                        ClickX = mouseX,
                        ClickY = mouseY,
                        DataValue = dataValue
                    });
                return true;
            }

            return false;
        }

        /// <summary>
        /// Same 50-pixel rule as Initialize and Resize: a viewer that is not laid out yet keeps the
        /// previous size.
        /// </summary>
        private void UpdateSizeFromViewer()
        {
            if (_chartViewer == null) return;

            if (_chartViewer.ActualWidth > 50 && _chartViewer.ActualHeight > 50)
            {
                _width = (int)_chartViewer.ActualWidth;
                _height = (int)_chartViewer.ActualHeight;
            }
        }

        /// <summary>
        /// Packs RGB into a 0xRRGGBB integer and drops alpha; R 0x12, G 0x34, B 0x56 give 0x123456.
        /// </summary>
        private int ToChartDirectorColor(System.Windows.Media.Color color)
        {
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _isDisposed flag makes repeated calls do nothing. With disposing true, detaches from
        /// the viewer and the scrollbar so they no longer call into this instance, clears the two
        /// axis double-click events, and removes the chart from the viewer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Unsubscribe chart mouse events
                    if (_chartViewer != null)
                    {
                        _chartViewer.MouseDown -= OnChartMouseDownForCursors;
                        _chartViewer.MouseMove -= OnChartMouseMoveForCursors;
                        _chartViewer.MouseUp -= OnChartMouseUpForCursors;
                        _chartViewer.ViewPortChanged -= OnViewPortChanged;
                    }

                    // Unsubscribe scrollbar
                    if (_scrollBar != null)
                    {
                        _scrollBar.ValueChanged -= OnScrollbarValueChanged;
                    }

                    // Unsubscribe event subscribers
                    XAxisDoubleClicked = null;
                    YAxisDoubleClicked = null;

                    Clear();
                }

                _isDisposed = true;
                DebugHelper.Log(DebugLevel.Debug, "TrendChartDirectorRenderer",
                    "Disposed", "Dispose");
            }
        }

        /// <summary>
        /// Carries the margins and the axes in use from CalculateDynamicMargins to ConfigureAxes
        /// and DrawSeries, so axis styling and axis creation match the space the margins reserved.
        /// </summary>
        private struct AxisMargins
        {
            public int Left;
            public int Right;
            public bool HasY2;
            public bool HasY3;
            public bool HasY4;
            public bool HasMultipleAxes;
        }
    }
}
