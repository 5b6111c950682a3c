/*
 * Draws an orbit plot, one signal's samples against another's, into a ChartDirector
 * WPFChartViewer, with an optional reference circle around the origin, start and current point
 * markers and two cursor markers. Render builds a fresh XYChart from an OrbitRenderRequest on
 * every call and keeps that request, so the setters, data updates and resizes can change it in
 * place and render it again. Axis limits come from the padded data range or from fixed limits,
 * then the viewer's viewport fractions narrow them, so native zoom and scroll change only the
 * visible window. Initialize must run first with a WPFChartViewer. Mouse moves and clicks over the
 * plot area are turned into data coordinates and raised as events, but not while zoom mode is
 * active.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ChartDirector;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Themes;
using DataAcquisition.Events;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    /// <summary>
    /// Implements both the orbit-specific renderer contract and the generic chart renderer
    /// contract, and owns the event subscriptions it adds to the viewer until Dispose removes them.
    /// </summary>
    public class OrbitChartDirectorRenderer : IOrbitRenderer, IChartRenderer, IDisposable
    {
        // ========================================================================
        // CHAMPS
        // ========================================================================

        private global::ChartDirector.WPFChartViewer _chartViewer;
        /// <summary>
        /// Rebuilt by every Render and DrawEmptyChart call; Export, the mouse handlers and the axis
        /// helpers all read this instance, so they see the last chart built.
        /// </summary>
        private XYChart _currentChart;
        /// <summary>
        /// Kept by reference and mutated by the public setters, UpdateData and AppendData before
        /// each re-render; while it is null those setters do nothing.
        /// </summary>
        private OrbitRenderRequest _lastRequest;
        /// <summary>
        /// Held by reference, not copied, so later changes by the caller to the same array show up
        /// on the next render.
        /// </summary>
        private double[] _currentXData;
        private double[] _currentYData;
        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;
        /// <summary>
        /// Defaults of 400 by 200 stay in use until the viewer reports a size above 50 pixels on
        /// both axes.
        /// </summary>
        private int _width = 400;
        private int _height = 200;
        /// <summary>
        /// Checked by the deferred resize render so that a render queued before disposal does not
        /// run afterwards.
        /// </summary>
        private bool _isDisposed;
        private bool _isInitialized;
        /// <summary>
        /// MinValue makes the first click always count as a single click, because the gap to it is
        /// far above the double-click window.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        private const int DOUBLE_CLICK_MS = 300;

        // Limites complètes des données (avant application du viewport)
        private double _fullXMin;
        private double _fullXMax;
        private double _fullYMin;
        private double _fullYMax;

        // Zoom mode — le parent controle la direction
        private bool _isZoomModeActive = false;
        /// <summary>
        /// Only read when SetZoomModeActive applies the mouse mode; changing it alone does not
        /// touch the viewer.
        /// </summary>
        private bool _isZoomIn = true;

        /// <summary>
        /// Definit la direction de zoom souhaitee par l'appelant.
        /// Utilise dans SetZoomModeActive.
        /// </summary>
        public void SetZoomDirection(bool zoomIn)
        {
            // Stores the direction only, so a direction change while zoom mode is already on needs
            // a new SetZoomModeActive(true) call to take effect.
            _isZoomIn = zoomIn;
            DebugHelper.Log(DebugLevel.Debug, "OrbitChartDirectorRenderer",
                $"🔍 Zoom direction: {(zoomIn ? "IN" : "OUT")}");
        }

        /// <summary>
        /// Active/désactive le mode zoom du WPFChartViewer.
        /// </summary>
        public void SetZoomModeActive(bool isActive)
        {
            // Also read by both mouse handlers, which raise no events while this is true so zoom
            // drags are not reported as clicks.
            _isZoomModeActive = isActive;

            if (_chartViewer != null)
            {
                if (isActive)
                {
                    // Picks the zoom mouse mode from the direction stored at this moment, so
                    // SetZoomDirection must be called before this to choose in or out.
                    _chartViewer.MouseUsage = _isZoomIn
                        ? WinChartMouseUsage.ZoomIn
                        : WinChartMouseUsage.ZoomOut;
                    _chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                }
                else
                {
                    // Leaving zoom mode always returns the viewer to drag scrolling in both
                    // directions.
                    _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                    _chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                }

                DebugHelper.Log(DebugLevel.Info, "OrbitChartDirectorRenderer",
                    $"🔄 Zoom mode: {isActive}, Direction: {(_isZoomIn ? "IN" : "OUT")}");
            }
        }

        /// <summary>
        /// ZOOM LIVE — force un zoom immédiat au centre du viewport.
        /// Appel updateViewPort(true, false) pour forcer le redessin.
        /// </summary>
        public void ZoomImmediate(double factor)
        {
            // Rescales the viewport around its current center by a factor below 1 to zoom in; a
            // factor that makes either side reach the full width or height resets to the full view
            // instead.
            if (_chartViewer == null) return;

            // Sauvegarder le centre actuel
            double currentLeft2 = _chartViewer.ViewPortLeft;
            double currentTop2 = _chartViewer.ViewPortTop;
            double currentWidth2 = _chartViewer.ViewPortWidth;
            double currentHeight2 = _chartViewer.ViewPortHeight;
            // Viewport values are fractions of the full data range, so a left of 0.2 and a width
            // of 0.6 give a center of 0.5.
            double centerX2 = currentLeft2 + currentWidth2 / 2;
            double centerY2 = currentTop2 + currentHeight2 / 2;

            // Calculer nouvelles dimensions
            double newWidth = currentWidth2 * factor;
            // With width 0.6 and factor 0.5 the new width is 0.3; with factor 2 it would be 1.2
            // and take the reset branch below.
            double newHeight = currentHeight2 * factor;

            // Cas zoom out à ou au-dessus de 100% → reset complet
            if (newWidth >= 1.0 || newHeight >= 1.0)
            {
                // Reset au viewport plein
                _chartViewer.ViewPortLeft = 0;
                // Either dimension alone reaching 1.0 triggers the reset, so a width of 1.0 with a
                // height of 0.4 still returns both to the full view.
                _chartViewer.ViewPortTop = 0;
                _chartViewer.ViewPortWidth = 1.0;
                _chartViewer.ViewPortHeight = 1.0;
                _chartViewer.updateViewPort(true, false);
                DebugHelper.Log(DebugLevel.Info, "OrbitChartDirectorRenderer",
                    $"🔍 Zoom out max atteint — reset à 100%");
                return;
            }

            // Clamper minimum absolu
            newWidth = Math.Max(0.001, newWidth);
            // Keeps at least a thousandth of the range visible so repeated zoom-in calls never
            // reach a zero or negative width.
            newHeight = Math.Max(0.001, newHeight);

            // Centrer sur le point (centre actuel)
            double newLeft2 = centerX2 - newWidth / 2;
            // Centered on the old center: a center of 0.5 and a new width of 0.3 give a left edge
            // of 0.35.
            double newTop2 = centerY2 - newHeight / 2;

            // Clamp aux limites [0,1]
            if (newLeft2 < 0) newLeft2 = 0;
            if (newTop2 < 0) newTop2 = 0;
            // Shifting keeps the window inside the data: a left of 0.9 with width 0.3 would end at
            // 1.2, so the left becomes 0.7; the width stays below 1 here, so both shifts cannot
            // push the edge under 0.
            if (newLeft2 + newWidth > 1.0) newLeft2 = 1.0 - newWidth;
            if (newTop2 + newHeight > 1.0) newTop2 = 1.0 - newHeight;

            // Writing these properties does not redraw on its own; updateViewPort below makes the
            // viewer apply them and raise its viewport event.
            _chartViewer.ViewPortLeft = newLeft2;
            _chartViewer.ViewPortTop = newTop2;
            _chartViewer.ViewPortWidth = newWidth;
            _chartViewer.ViewPortHeight = newHeight;

            // Force le re-render du WPFChartViewer (true=immédiat)
            _chartViewer.updateViewPort(true, false);

            DebugHelper.Log(DebugLevel.Info, "OrbitChartDirectorRenderer",
                $"🔍 Zoom x{factor:F2} → VP: L={newLeft2:F3} T={newTop2:F3} W={newWidth:F3} H={newHeight:F3}");
        }

        /// <summary>
        /// Réinitialise le zoom à 100% (viewport complet).
        /// Appel updateViewPort(true, false) pour forcer le redessin.
        /// </summary>
        public void ResetViewport()
        {
            // Puts the viewport back to the whole data range; the next Render then maps the axes
            // to the full padded limits.
            if (_chartViewer == null) return;

            _chartViewer.ViewPortLeft = 0;
            _chartViewer.ViewPortTop = 0;
            _chartViewer.ViewPortWidth = 1.0;
            _chartViewer.ViewPortHeight = 1.0;

            // Force re-render immédiat
            _chartViewer.updateViewPort(true, false);

            DebugHelper.Log(DebugLevel.Info, "OrbitChartDirectorRenderer",
                "🔄 Viewport réinitialisé à 100%");
        }

        /// <summary>
        /// Same as turning zoom mode off: mouse drags scroll again and the mouse handlers start
        /// raising events.
        /// </summary>
        public void RestoreChartDirectorControl()
        {
            // Remet WPFChartViewer en mode navigation normale
            SetZoomModeActive(false);
        }

        // ========================================================================
        // IChartRenderer
        // ========================================================================

        public ChartRenderType RenderType => ChartRenderType.Orbit;
        /// <summary>
        /// Set only by a successful Initialize and never cleared, including by Dispose.
        /// </summary>
        public bool IsInitialized => _isInitialized;

        /// <summary>
        /// Mouse events carry plot-area pixel coordinates and the matching data values from the
        /// current chart's scale.
        /// </summary>
        public event EventHandler<ChartMouseEventArgs> MouseMoved;
        public event EventHandler<ChartMouseEventArgs> MouseClicked;
        public event EventHandler<ChartMouseEventArgs> MouseDoubleClicked;
        /// <summary>Event ViewPortChanged pour synchronisation bi-directionnelle</summary>
        public event EventHandler<ViewPortChangedEventArgs> ViewPortChanged;

        public void ApplyChartTheme(ChartTheme theme)
        {
            // A null theme falls back to the theme manager's current chart theme.
            _currentTheme = theme ?? ThemeManager.Instance.CurrentChartTheme;
        }

        public void Initialize(FrameworkElement container)
        {
            // Accepts only a WPFChartViewer; any other element throws, and in that case no
            // handlers are attached and the renderer stays uninitialized.
            if (container == null)
                throw new ArgumentNullException(nameof(container));

            if (container is global::ChartDirector.WPFChartViewer wpfViewer)
            {
                _chartViewer = wpfViewer;

                _chartViewer.MouseMovePlotArea += OnMouseMovePlotArea;
                _chartViewer.MouseDown += OnMouseDown;
                _chartViewer.SizeChanged += OnChartViewerSizeChanged;

                // A viewer that is not laid out yet reports little or no size, so sizes of 50
                // pixels or less are ignored and the defaults are kept.
                if (_chartViewer.ActualWidth > 50 && _chartViewer.ActualHeight > 50)
                {
                    _width = (int)_chartViewer.ActualWidth;
                    _height = (int)_chartViewer.ActualHeight;
                }

                _isInitialized = true;

                // Each wheel step changes the zoom by a ratio of 1.1; zoom and scroll start
                // horizontal only until SetZoomModeActive sets both directions.
                _chartViewer.MouseWheelZoomRatio = 1.1;
                _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
                _chartViewer.ScrollDirection = WinChartDirection.Horizontal;
                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;

                // Event pour que Orbit informe le parent des changements (zoom, scroll)
                _chartViewer.ViewPortChanged += OnViewPortChanged;

                DebugHelper.Log(DebugLevel.Info, "OrbitChartDirectorRenderer",
                    $"✅ Initialisé ({_width}x{_height})");
            }
            else
            {
                throw new InvalidOperationException(
                    $"Container doit être un WPFChartViewer, reçu: {container.GetType().Name}");
            }
        }

        /// <summary>Informe le parent des changements de ViewPort (zoom/scroll natif DC)</summary>
        private void OnViewPortChanged(object sender, WPFViewPortEventArgs e)
        {
            // Forwards the viewer's viewport, as fractions of the full range, so a parent can keep
            // other views in step and decide from NeedUpdateChart whether to call Render.
            if (_chartViewer == null) return;
            try
            {
                // Any exception from a subscriber or from reading the arguments is logged here and
                // does not reach the viewer.
                ViewPortChanged?.Invoke(this, new ViewPortChangedEventArgs
                {
                    ViewPortLeft = _chartViewer.ViewPortLeft,
                    ViewPortWidth = _chartViewer.ViewPortWidth,
                    ViewPortTop = _chartViewer.ViewPortTop,
                    ViewPortHeight = _chartViewer.ViewPortHeight,
                    NeedUpdateChart = ((WinViewPortEventArgs)e).NeedUpdateChart
                });
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("OrbitChartDirectorRenderer", ex, "Erreur OnViewPortChanged");
            }
        }

        private void UpdateSizeFromViewer()
        {
            // Reads the size the viewer actually has on screen; 50 pixels or less on either axis
            // is treated as not laid out and leaves the stored size unchanged.
            if (_chartViewer == null) return;
            double actW = _chartViewer.ActualWidth;
            double actH = _chartViewer.ActualHeight;
            if (actW > 50 && actH > 50)
            {
                _width  = (int)actW;
                _height = (int)actH;
            }
        }

        /// <summary>
        /// Re-render quand le WPFChartViewer change de taille (ex: entrée/sortie mode Fullscreen).
        /// </summary>
        private void OnChartViewerSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignored before Initialize and after Dispose, since there is no chart or request to
            // redraw.
            if (!_isInitialized || _isDisposed) return;

            int newW = (int)e.NewSize.Width;
            int newH = (int)e.NewSize.Height;

            // Ignorer les micro-changements (< 3px = layout pass, pas un vrai resize)
            if (newW < 50 || newH < 50) return;
            // Changes under 3 pixels on both axes are treated as layout jitter; for example
            // 400x200 to 401x202 is skipped, while 400x200 to 400x260 re-renders.
            if (Math.Abs(newW - _width) < 3 && Math.Abs(newH - _height) < 3) return;

            // Stored before the deferred render, but Render calls UpdateSizeFromViewer again and
            // uses the viewer's actual size if it is above 50 pixels.
            _width  = newW;
            _height = newH;

            // Re-render avec la nouvelle taille si on a des données
            // Utilise _lastRequest (requête de rendu) — cohérent avec les autres méthodes publiques
            if (_lastRequest != null && _currentXData != null && _currentXData.Length > 0)
            {
                // BeginInvoke sur le dispatcher WPF — ne bloque pas le layout
                System.Windows.Application.Current?.Dispatcher?.BeginInvoke(
                    System.Windows.Threading.DispatcherPriority.Background,
                    (System.Action)(() =>
                    {
                        // Rechecked when the queued call runs because the renderer may have been
                        // disposed between the resize and the background dispatch.
                        if (!_isDisposed && _isInitialized)
                            Render(_lastRequest);
                    }));
            }
        }

        public void Clear()
        {
            // Detaching the chart from the viewer blanks the display; _lastRequest is kept, so
            // setters can still re-render the next time data arrives.
            if (_chartViewer != null)
                _chartViewer.Chart = null;

            _currentChart = null;
            _currentXData = null;
            _currentYData = null;

            DebugHelper.Log(DebugLevel.Debug, "OrbitChartDirectorRenderer", "Graphique effacé");
        }

        public bool Export(string filePath, string format = "png")
        {
            // Export works on the chart built by the last Render or DrawEmptyChart; nothing is
            // exported after Clear or before the first render.
            if (_currentChart == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartDirectorRenderer",
                    "Aucun graphique à exporter");
                return false;
            }

            try
            {
                // makeChart picks the output from the path given; any failure is logged and
                // reported as false instead of thrown.
                _currentChart.makeChart(filePath);
                DebugHelper.Log(DebugLevel.Info, "OrbitChartDirectorRenderer",
                    $"✅ Graphique exporté: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "OrbitChartDirectorRenderer",
                    $"❌ Erreur export: {ex.Message}");
                return false;
            }
        }

        public void Resize(int width, int height)
        {
            // Only stores the size for the next render and draws nothing; sizes of 50 pixels or
            // less on either axis are ignored.
            if (width > 50 && height > 50)
            {
                _width = width;
                _height = height;
            }
        }

        // Dessine un chart vide avec axes
        // Appelé quand xData/yData est null/vide au démarrage — évite l'écran noir ChartDirector
        private void DrawEmptyChart(int width, int height, OrbitRenderRequest request)
        {
            // Uses fixed margins: at the minimum size of 100 by 100 the plot area is 20 pixels
            // wide and 40 pixels high.
            _currentChart = new XYChart(width, height);

            int plotBgColor   = ToChartDirectorColor(request.PlotAreaColor);
            // When the grid is off, a fixed constant is passed in place of the grid color.
            int gridColor     = request.ShowGrid ? ToChartDirectorColor(request.GridColor) : -16777216;
            int axisColor     = ToChartDirectorColor(request.AxisColor);
            int textColor     = ToChartDirectorColor(request.TextColor);
            int bgColor       = ToChartDirectorColor(request.BackgroundColor);

            _currentChart.setBackground(bgColor);
            // The -1 leaves the alternate plot background color unset.
            _currentChart.setPlotArea(50, 30, width - 80, height - 60, plotBgColor, -1, axisColor, gridColor, gridColor);
            _currentChart.setClipping();

            // Axes vides avec valeurs par défaut -1 à 1
            _currentChart.yAxis().setLinearScale(-1.0, 1.0);
            _currentChart.xAxis().setLinearScale(-1.0, 1.0);
            _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, textColor);

            // The message is centered on the whole chart, not on the plot area.
            _currentChart.addText(width / 2, height / 2, "No data available",
                                  "Arial", 12, textColor, Chart.Center);
        }

        // ---- RENDER ----

        public RenderResult Render(OrbitRenderRequest request)
        {
            // Failures return a result rather than throw; only exceptions raised while building a
            // chart with data are caught and turned into a failed result.
            if (request == null)
                return RenderResult.Failed("Request est null");

            if (!_isInitialized || _chartViewer == null)
                return RenderResult.Failed("Renderer non initialisé");

            // Missing or empty X or Y data draws an empty axis frame and returns success with zero
            // points, so the viewer never shows a blank control at startup.
            if (request.SignalXData == null || request.SignalXData.Length == 0 ||
                request.SignalYData == null || request.SignalYData.Length == 0)
            {
                // Dessiner axes vides au lieu de retourner failed
                var swEmpty = System.Diagnostics.Stopwatch.StartNew();
                // Storing the request here lets setters re-render it, but _currentXData is not set
                // here, so this path does not change which data the resize handler sees.
                _lastRequest = request; // Stocker pour re-render fullscreen
                UpdateSizeFromViewer();
                // A floor of 100 pixels keeps the chart large enough for its fixed margins.
                DrawEmptyChart(Math.Max(_width, 100), Math.Max(_height, 100), request);
                _chartViewer.Chart = _currentChart;
                // Force le viewport initial
                _chartViewer.updateViewPort(true, false);
                swEmpty.Stop();
                // Reports zero points and no bounds, since this path draws no data.
                return RenderResult.Successful(0, swEmpty.ElapsedMilliseconds);
            }

            // Validation runs only after the empty-data check, so an empty request never reaches
            // IsValid.
            if (!request.IsValid(out string validationError))
                return RenderResult.Failed(validationError);

            var sw = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                // The request and its arrays become the shared state that CalculateFullRange, the
                // draw helpers, GetStatistics and later re-renders read.
                _lastRequest = request;
                _currentXData = request.SignalXData;
                _currentYData = request.SignalYData;

                // ===== CALCUL DES LIMITES COMPLÈTES =====
                CalculateFullRange(request);

                // UpdateSizeFromViewer() lit ActualWidth/ActualHeight du WPFChartViewer
                // qui reflètent le rendu RÉEL affiché à l'écran.
                UpdateSizeFromViewer();

                // For the default 400 by 200 size this gives a plot area of 320 by 120 below,
                // after margins of 50 left, 30 right, 35 top and 45 bottom.
                int renderWidth  = Math.Max(_width,  100);
                int renderHeight = Math.Max(_height, 100);

                _currentChart = new XYChart(renderWidth, renderHeight);

                int bgColor       = ToChartDirectorColor(request.BackgroundColor);
                int textColor     = ToChartDirectorColor(request.TextColor);
                int axisColor     = ToChartDirectorColor(request.AxisColor);
                int gridNumColor  = request.ShowGrid ? ToChartDirectorColor(request.GridColor) : -16777216;

                _currentChart.setBackground(bgColor);

                if (!string.IsNullOrEmpty(request.Title))
                {
                    _currentChart.addTitle(request.Title, "Arial Bold", 12, textColor, bgColor);
                }

                int plotLeft   = 50;
                int plotRight  = 30;
                int plotTop    = 35;
                int plotBottom = 45;

                int plotWidth  = renderWidth  - plotLeft - plotRight;
                int plotHeight = renderHeight - plotTop  - plotBottom;

                // Small viewers can push the plot area past the chart edge, because the plot never
                // shrinks below 50 by 50 pixels.
                if (plotWidth  < 50) plotWidth  = 50;
                if (plotHeight < 50) plotHeight = 50;

                // With a 320 by 120 plot area, keeping the aspect ratio gives a 120 by 120 square
                // with its left edge at (400 - 120) / 2 = 140, centering it horizontally.
                if (request.KeepAspectRatio)
                {
                    int size = Math.Min(plotWidth, plotHeight);
                    plotWidth = plotHeight = size;
                    plotLeft = (renderWidth - plotWidth) / 2;
                }

                _currentChart.setPlotArea(
                    plotLeft, plotTop, plotWidth, plotHeight,
                    ToChartDirectorColor(request.PlotAreaColor), -1,
                    axisColor, gridNumColor, gridNumColor);

                // Clipping keeps the trace and circle inside the plot area when a zoomed viewport
                // cuts the data range.
                _currentChart.setClipping();


                // Must follow CalculateFullRange and the creation of the chart: it maps the stored
                // full limits through the current viewport onto this chart's axes.
                ApplyAxisLimitsWithViewport();

                _currentChart.xAxis().setColors(axisColor, textColor, textColor);
                _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);
                _currentChart.xAxis().setTickLength(4, 2);

                _currentChart.yAxis().setColors(axisColor, textColor, textColor);
                _currentChart.yAxis().setLabelStyle("Arial", 8, textColor);
                _currentChart.yAxis().setTickLength(4, 2);

                if (!string.IsNullOrEmpty(request.XAxisTitle))
                    _currentChart.xAxis().setTitle(request.XAxisTitle, "Arial", 10, textColor);

                if (!string.IsNullOrEmpty(request.YAxisTitle))
                    _currentChart.yAxis().setTitle(request.YAxisTitle, "Arial", 10, textColor);

                // Only resets the axis line color; it draws no extra axes through the origin.
                if (request.ShowCenterAxes)
                {
                    _currentChart.xAxis().setColors(axisColor);
                    _currentChart.yAxis().setColors(axisColor);
                }

                // Reference circle standard
                if (request.ShowReferenceCircle)
                {
                    DrawReferenceCircle(request);
                }

                // Layers are added in this order, so the trace draws over the reference circle and
                // the point and cursor markers draw over the trace.
                DrawOrbitTrace(request);

                if (request.ShowStartPoint && _currentXData.Length > 0)
                    DrawStartPoint(request);

                if (request.ShowCurrentPoint && _currentXData.Length > 0)
                    DrawCurrentPoint(request);

                if (request.ShowCursor1 || request.ShowCursor2)
                    DrawCursors(request);

                // Handing the chart to the viewer displays it; the mouse handlers use this same
                // chart for pixel-to-data conversion.
                _chartViewer.Chart = _currentChart;
                sw.Stop();

                // Read back from the axes after drawing, so the bounds are the visible window
                // after viewport mapping, not the full data range.
                var bounds = new ChartBounds
                {
                    XMin = _currentChart.xAxis().getMinValue(),
                    XMax = _currentChart.xAxis().getMaxValue(),
                    YMin = _currentChart.yAxis().getMinValue(),
                    YMax = _currentChart.yAxis().getMaxValue()
                };

                return RenderResult.Successful(_currentXData.Length, sw.ElapsedMilliseconds, bounds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                DebugHelper.Log(DebugLevel.Error, "OrbitChartDirectorRenderer",
                    $"❌ Erreur rendu: {ex.Message}");
                return RenderResult.Failed(ex.Message);
            }
        }

        private void CalculateFullRange(OrbitRenderRequest request)
        {
            // Starting from the extreme double values makes the first sample set all four bounds.
            double minX = double.MaxValue;
            double maxX = double.MinValue;
            double minY = double.MaxValue;
            double maxY = double.MinValue;

            // Indexes Y with X's indices, so Y must hold at least as many samples as X.
            for (int i = 0; i < _currentXData.Length; i++)
            {
                if (_currentXData[i] < minX) minX = _currentXData[i];
                if (_currentXData[i] > maxX) maxX = _currentXData[i];
                if (_currentYData[i] < minY) minY = _currentYData[i];
                if (_currentYData[i] > maxY) maxY = _currentYData[i];
            }

            double rangeX = maxX - minX;
            double rangeY = maxY - minY;

            // A flat or single-point signal would give a zero range; using 1.0 instead pads a
            // constant 5 to the window [4.9, 5.1].
            if (rangeX < 0.001) rangeX = 1.0;
            if (rangeY < 0.001) rangeY = 1.0;

            // Adds 10% padding on each side: X data in [-2, 2] has range 4 and becomes [-2.4,
            // 2.4]; Y data in [-1, 1] becomes [-1.2, 1.2].
            _fullXMin = minX - (rangeX * 0.1);
            _fullXMax = maxX + (rangeX * 0.1);
            _fullYMin = minY - (rangeY * 0.1);
            _fullYMax = maxY + (rangeY * 0.1);

            if (request.KeepAspectRatio)
            {
                // Uses the larger padded span on both axes around each center: with the example
                // above both axes span 4.8, so Y becomes [-2.4, 2.4] while X is unchanged.
                double range = Math.Max(_fullXMax - _fullXMin, _fullYMax - _fullYMin);
                double centerX = (_fullXMin + _fullXMax) / 2.0;
                double centerY = (_fullYMin + _fullYMax) / 2.0;

                _fullXMin = centerX - range / 2.0;
                _fullXMax = centerX + range / 2.0;
                _fullYMin = centerY - range / 2.0;
                _fullYMax = centerY + range / 2.0;
            }

            // Fixed limits replace the data range when autoscale is off on both axes, with ±1 for
            // any bound that is not set.
            if (!request.AutoScaleX && !request.AutoScaleY)
            {
                // When only one axis has autoscale off, both axes still use the data range; the
                // fixed limits also skip the aspect-ratio squaring above.
                _fullXMin = request.XMin.HasValue ? request.XMin.Value : -1.0;
                _fullXMax = request.XMax.HasValue ? request.XMax.Value :  1.0;
                _fullYMin = request.YMin.HasValue ? request.YMin.Value : -1.0;
                _fullYMax = request.YMax.HasValue ? request.YMax.Value :  1.0;
            }
        }

        // Synchroniser les axes avec le ViewPort actuel (zoom/scroll)
        private void ApplyAxisLimitsWithViewport()
        {
            // Guard null: sans viewer, pas de viewport à appliquer
            if (_chartViewer == null) return;

            // Fractions of the full range set by native zoom and scroll, ZoomImmediate or
            // ResetViewport; the full view is left 0, top 0, width 1, height 1.
            double vpLeft   = _chartViewer.ViewPortLeft;   // fraction [0-1]
            double vpTop    = _chartViewer.ViewPortTop;
            double vpWidth  = _chartViewer.ViewPortWidth;
            double vpHeight = _chartViewer.ViewPortHeight;

            double rangeX = _fullXMax - _fullXMin;
            double rangeY = _fullYMax - _fullYMin;

            // With full X limits [-2.4, 2.4] (range 4.8), a left of 0.25 and a width of 0.5 show
            // [-1.2, 1.2].
            double viewXMin = _fullXMin + (vpLeft * rangeX);
            double viewXMax = _fullXMin + ((vpLeft + vpWidth) * rangeX);

            // Axe Y:
            // ViewPortTop = 0.0 → vue depuis le haut des données = _fullYMax
            // ViewPortTop = 1.0 → vue depuis le bas des données = _fullYMin
            // Formule: viewY_at_top = YMax - (t * range), viewY_at_bot = YMax - ((t+h) * range)
            _currentChart.xAxis().setLinearScale(viewXMin, viewXMax);
            // With full Y limits [-1.2, 1.2] (range 2.4), a top of 0.25 and a height of 0.5 give a
            // bottom of 1.2 - 0.75 * 2.4 = -0.6 and a top of 1.2 - 0.25 * 2.4 = 0.6.
            _currentChart.yAxis().setLinearScale(
                _fullYMax - ((vpTop + vpHeight) * rangeY),
                _fullYMax - (vpTop * rangeY));

            DebugHelper.Log(DebugLevel.Debug, "OrbitChartDirectorRenderer",
                $"📐 Axes: X=[{viewXMin:F3},{viewXMax:F3}] " +
                $"Y=[{_fullYMax - (vpTop + vpHeight) * rangeY:F3},{_fullYMax - vpTop * rangeY:F3}] " +
                $"VP: L={vpLeft:F3} T={vpTop:F3} W={vpWidth:F3} H={vpHeight:F3}");
        }

        public void UpdateData(double[] xData, double[] yData)
        {
            // Null arrays are ignored quietly; arrays of different lengths are ignored with a
            // warning, so the paired indexing in the draw helpers stays in range.
            if (xData == null || yData == null) return;
            if (xData.Length != yData.Length)
            {
                DebugHelper.Log(DebugLevel.Warning, "OrbitChartDirectorRenderer",
                    "X et Y doivent avoir la même longueur");
                return;
            }

            // The arrays are kept by reference; without a stored request nothing is drawn until
            // Render is called.
            _currentXData = xData;
            _currentYData = yData;

            // Writing the arrays into the stored request matters because Render reloads
            // _currentXData and _currentYData from the request.
            if (_lastRequest != null)
            {
                _lastRequest.SignalXData = xData;
                _lastRequest.SignalYData = yData;
                Render(_lastRequest);
            }
        }

        public void AppendData(double[] xValues, double[] yValues)
        {
            // Null or mismatched chunks are dropped without a log entry.
            if (xValues == null || yValues == null || xValues.Length != yValues.Length)
                return;

            // The first chunk is adopted by reference; after that, each append allocates new
            // arrays of the combined length, so repeated appends copy all earlier samples every
            // time.
            if (_currentXData == null || _currentYData == null)
            {
                _currentXData = xValues;
                _currentYData = yValues;
            }
            else
            {
                // For 1000 stored points and a 100-point chunk, both new arrays hold 1100 values,
                // the old ones first and the chunk after them.
                var newX = new double[_currentXData.Length + xValues.Length];
                var newY = new double[_currentYData.Length + yValues.Length];

                Array.Copy(_currentXData, newX, _currentXData.Length);
                Array.Copy(xValues, 0, newX, _currentXData.Length, xValues.Length);

                Array.Copy(_currentYData, newY, _currentYData.Length);
                Array.Copy(yValues, 0, newY, _currentYData.Length, yValues.Length);

                _currentXData = newX;
                _currentYData = newY;
            }

            // Re-renders the whole accumulated series and recomputes the full range, so the axes
            // grow with the data.
            if (_lastRequest != null)
            {
                _lastRequest.SignalXData = _currentXData;
                _lastRequest.SignalYData = _currentYData;
                Render(_lastRequest);
            }
        }

        // _lastRequest peut être null si Render pas encore appelé
        public void SetReferenceCircleVisible(bool visible, double radius = 0)
        {
            // Each setter below changes the stored request and renders it again; before the first
            // Render they do nothing.
            if (_lastRequest == null) return;
            _lastRequest.ShowReferenceCircle = visible;
            // A radius of 0 or less keeps the request's current radius, which DrawReferenceCircle
            // treats as a request to use the largest distance of any sample from the origin.
            if (radius > 0) _lastRequest.ReferenceCircleRadius = radius;
            Render(_lastRequest);
        }

        public void SetStartPointVisible(bool visible)
        {
            if (_lastRequest == null) return;
            _lastRequest.ShowStartPoint = visible;
            Render(_lastRequest);
        }

        public void SetCurrentPointVisible(bool visible)
        {
            if (_lastRequest == null) return;
            _lastRequest.ShowCurrentPoint = visible;
            Render(_lastRequest);
        }

        public void SetRotationsCount(int count)
        {
            if (_lastRequest == null) return;
            // The count is only stored in the request; what it changes depends on how the request
            // and drawing use RotationsToShow.
            _lastRequest.RotationsToShow = count;
            Render(_lastRequest);
        }

        public void SetLineWidth(int width)
        {
            // Widths of zero or below are rejected so the trace is never drawn with an invalid
            // line width.
            if (_lastRequest == null || width <= 0) return;
            _lastRequest.OrbitLineWidth = width;
            Render(_lastRequest);
        }

        public void SetAxisLimits(double xMin, double xMax, double yMin, double yMax)
        {
            if (_lastRequest == null) return;
            // Turning off both autoscale flags is what makes CalculateFullRange use these limits;
            // the current viewport still narrows them when the axes are set.
            _lastRequest.AutoScaleX = false;
            _lastRequest.AutoScaleY = false;
            _lastRequest.XMin = xMin;
            _lastRequest.XMax = xMax;
            _lastRequest.YMin = yMin;
            _lastRequest.YMax = yMax;
            Render(_lastRequest);
        }

        public void SetAutoScale(bool enabled)
        {
            // Sets both axes together, which matches CalculateFullRange switching to fixed limits
            // only when both flags are off.
            if (_lastRequest == null) return;
            _lastRequest.AutoScaleX = enabled;
            _lastRequest.AutoScaleY = enabled;
            Render(_lastRequest);
        }

        public void SetKeepAspectRatio(bool keepRatio)
        {
            if (_lastRequest == null) return;
            _lastRequest.KeepAspectRatio = keepRatio;
            Render(_lastRequest);
        }

        public OrbitStatistics GetStatistics()
        {
            // Empty or missing data returns a statistics object with default values instead of
            // dividing by zero.
            if (_currentXData == null || _currentYData == null || _currentXData.Length == 0)
                return new OrbitStatistics();

            var stats = new OrbitStatistics();
            stats.PointCount = _currentXData.Length;

            double minX = double.MaxValue, maxX = double.MinValue;
            double minY = double.MaxValue, maxY = double.MinValue;
            double sumX = 0.0, sumY = 0.0;
            double maxRadius = 0.0, sumRadius = 0.0;

            for (int i = 0; i < _currentXData.Length; i++)
            {
                double x = _currentXData[i];
                double y = _currentYData[i];

                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
                if (y < minY) minY = y;
                if (y > maxY) maxY = y;

                sumX += x;
                sumY += y;

                // Radius is measured from the origin, not from the computed center, so an offset
                // orbit has a larger average radius than its own size.
                double r = Math.Sqrt(x * x + y * y);
                if (r > maxRadius) maxRadius = r;
                sumRadius += r;
            }

            // Amplitude is the largest absolute excursion: X values in [-3, 1] give an amplitude
            // of 3 and a peak-to-peak of 4.
            stats.MaxAmplitudeX  = Math.Max(Math.Abs(minX), Math.Abs(maxX));
            stats.MaxAmplitudeY  = Math.Max(Math.Abs(minY), Math.Abs(maxY));
            stats.PeakToPeakX    = maxX - minX;
            stats.PeakToPeakY    = maxY - minY;
            stats.CenterX        = sumX / _currentXData.Length;
            stats.CenterY        = sumY / _currentYData.Length;
            stats.MaxRadius      = maxRadius;
            stats.AverageRadius  = sumRadius / _currentXData.Length;
            // Ellipticity is Y peak-to-peak over X peak-to-peak, for example 2 / 4 = 0.5; when X
            // does not vary it keeps its default value.
            if (stats.PeakToPeakX > 0.0)
                stats.Ellipticity = stats.PeakToPeakY / stats.PeakToPeakX;

            return stats;
        }

        private void CalculateAndSetAxisLimits(OrbitRenderRequest request)
        {
            double xMin, xMax, yMin, yMax;

            // Unlike CalculateFullRange, either autoscale flag alone selects the data range here,
            // and the result goes straight to the axes without viewport mapping.
            if (request.AutoScaleX || request.AutoScaleY)
            {
                double minX = double.MaxValue, maxX = double.MinValue;
                double minY = double.MaxValue, maxY = double.MinValue;

                for (int i = 0; i < _currentXData.Length; i++)
                {
                    if (_currentXData[i] < minX) minX = _currentXData[i];
                    if (_currentXData[i] > maxX) maxX = _currentXData[i];
                    if (_currentYData[i] < minY) minY = _currentYData[i];
                    if (_currentYData[i] > maxY) maxY = _currentYData[i];
                }

                double rangeX = maxX - minX;
                double rangeY = maxY - minY;

                if (rangeX < 0.001) rangeX = 1.0;
                if (rangeY < 0.001) rangeY = 1.0;

                xMin = minX - rangeX * 0.1;
                xMax = maxX + rangeX * 0.1;
                yMin = minY - rangeY * 0.1;
                yMax = maxY + rangeY * 0.1;

                if (request.KeepAspectRatio)
                {
                    double range = Math.Max(xMax - xMin, yMax - yMin);
                    double centerX = (xMin + xMax) / 2.0;
                    double centerY = (yMin + yMax) / 2.0;

                    xMin = centerX - range / 2.0;
                    xMax = centerX + range / 2.0;
                    yMin = centerY - range / 2.0;
                    yMax = centerY + range / 2.0;
                }
            }
            else
            {
                // Fixed limits fall back to -1 or 1 for each bound that is not set.
                xMin = request.XMin.HasValue ? request.XMin.Value : -1.0;
                xMax = request.XMax.HasValue ? request.XMax.Value :  1.0;
                yMin = request.YMin.HasValue ? request.YMin.Value : -1.0;
                yMax = request.YMax.HasValue ? request.YMax.Value :  1.0;
            }

            // Requires _currentChart to exist already; setting the scale replaces any scale set
            // earlier on the same chart.
            _currentChart.xAxis().setLinearScale(xMin, xMax);
            _currentChart.yAxis().setLinearScale(yMin, yMax);
        }

        private void DrawOrbitTrace(OrbitRenderRequest request)
        {
            // A line layer given explicit X values draws the samples in their stored order, which
            // traces the orbit path instead of a time series.
            LineLayer layer = _currentChart.addLineLayer(_currentYData,
                ToChartDirectorColor(request.OrbitColor), request.ChannelYName ?? "Orbit");
            layer.setXData(_currentXData);
            layer.setLineWidth(request.OrbitLineWidth);
        }

        private void DrawStartPoint(OrbitRenderRequest request)
        {
            // The start marker is the first stored sample, so after AppendData it stays at the
            // oldest point kept.
            _currentChart.addScatterLayer(
                new double[] { _currentXData[0] },
                new double[] { _currentYData[0] },
                "Départ", Chart.CircleSymbol,
                request.StartPointSize,
                ToChartDirectorColor(request.StartPointColor));
        }

        private void DrawCurrentPoint(OrbitRenderRequest request)
        {
            // The current marker is the last sample; the caller checks that the array is not empty
            // before this runs.
            int lastIdx = _currentXData.Length - 1;
            _currentChart.addScatterLayer(
                new double[] { _currentXData[lastIdx] },
                new double[] { _currentYData[lastIdx] },
                "Actuel", Chart.DiamondSymbol,
                request.CurrentPointSize,
                ToChartDirectorColor(request.CurrentPointColor));
        }

        private void DrawReferenceCircle(OrbitRenderRequest request)
        {
            // A radius of zero or below is replaced by the largest distance of any sample from the
            // origin, so the circle just encloses the whole orbit.
            double radius = request.ReferenceCircleRadius;
            if (radius <= 0)
            {
                double maxRadius = 0;
                for (int i = 0; i < _currentXData.Length; i++)
                {
                    double r = Math.Sqrt(_currentXData[i] * _currentXData[i] +
                                         _currentYData[i] * _currentYData[i]);
                    if (r > maxRadius) maxRadius = r;
                }
                radius = maxRadius;
            }

            // 101 points from angle 0 to 2π make the last point repeat the first and close the
            // circle; the circle is always centered on the origin.
            int points = 100;
            double[] circleX = new double[points + 1];
            double[] circleY = new double[points + 1];

            for (int i = 0; i <= points; i++)
            {
                // For example, point 25 of 100 is at angle π/2, giving (0, radius).
                double angle = 2.0 * Math.PI * i / points;
                circleX[i] = radius * Math.Cos(angle);
                circleY[i] = radius * Math.Sin(angle);
            }

            LineLayer layer = _currentChart.addLineLayer(circleY,
                ToChartDirectorColor(request.ReferenceCircleColor), "Référence");
            layer.setXData(circleX);
            layer.setLineWidth(1);
            // Pas de symbole sur le cercle
            layer.getDataSet(0).setDataSymbol(Chart.NoSymbol);
        }

        private void DrawCursors(OrbitRenderRequest request)
        {
            // Each cursor is drawn only when its index points inside the data; an index left over
            // from longer data is skipped instead of failing.
            if (request.ShowCursor1 &&
                request.Cursor1Index >= 0 &&
                request.Cursor1Index < _currentXData.Length)
            {
                int idx = request.Cursor1Index;
                _currentChart.addScatterLayer(
                    new double[] { _currentXData[idx] },
                    new double[] { _currentYData[idx] },
                    "C1", Chart.Cross2Shape(), 12,
                    ToChartDirectorColor(request.Cursor1Color));
            }

            if (request.ShowCursor2 &&
                request.Cursor2Index >= 0 &&
                request.Cursor2Index < _currentXData.Length)
            {
                int idx = request.Cursor2Index;
                _currentChart.addScatterLayer(
                    new double[] { _currentXData[idx] },
                    new double[] { _currentYData[idx] },
                    "C2", Chart.Cross2Shape(), 12,
                    ToChartDirectorColor(request.Cursor2Color));
            }
        }

        private void OnMouseMovePlotArea(object sender, MouseEventArgs e)
        {
            // No event is raised while zoom mode is on or before a chart exists, since there is no
            // scale to convert pixels with.
            if (_isZoomModeActive) return;
            if (_currentChart == null || _chartViewer == null) return;

            try
            {
                // Coordinates are pixels relative to the chart image and are turned into data
                // values through the current chart's axis scales, so they follow zoom.
                int plotX = _chartViewer.PlotAreaMouseX;
                int plotY = _chartViewer.PlotAreaMouseY;

                double dataX = _currentChart.getXValue(plotX);
                double dataY = _currentChart.getYValue(plotY);

                MouseMoved?.Invoke(this, new ChartMouseEventArgs
                {
                    DataX = dataX,
                    DataY = dataY,
                    ScreenX = plotX,
                    ScreenY = plotY,
                    IsInPlotArea = true
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartDirectorRenderer",
                    $"Erreur MouseMove: {ex.Message}");
            }
        }

        // Vérifie IsMouseOnPlotArea avant de lire les coordonnées :
        // hors plotarea, PlotAreaMouseX/Y ne sont pas fiables.
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Clicks during zoom mode belong to the viewer's zoom handling and are not reported.
            if (_isZoomModeActive) return;
            if (_currentChart == null || _chartViewer == null) return;

            try
            {
                // Early return si clic hors plotarea
                if (!_chartViewer.IsMouseOnPlotArea)
                {
                    return;
                }

                // Reached only when the viewer reports the pointer on the plot area, where these
                // coordinates are valid.
                int plotX = _chartViewer.PlotAreaMouseX;
                int plotY = _chartViewer.PlotAreaMouseY;

                double dataX = _currentChart.getXValue(plotX);
                double dataY = _currentChart.getYValue(plotY);

                // Button codes: left is 0, middle is 1, and every other button, including right
                // and the extra buttons, is 2.
                var args = new ChartMouseEventArgs
                {
                    DataX = dataX,
                    DataY = dataY,
                    ScreenX = plotX,
                    ScreenY = plotY,
                    IsInPlotArea = true,
                    MouseButton = e.ChangedButton == MouseButton.Left ? 0 :
                                  (e.ChangedButton == MouseButton.Middle ? 1 : 2)
                };

                // Double-click detection
                DateTime now = DateTime.Now;
                // A second click within 300 ms of the previous one raises a double click instead
                // of a second single click; the first click of the pair has already been raised as
                // a single click.
                if ((now - _lastClickTime).TotalMilliseconds < 300)
                {
                    MouseDoubleClicked?.Invoke(this, args);
                    // Clearing the time makes a third quick click start a new pair instead of
                    // firing another double click.
                    _lastClickTime = DateTime.MinValue;
                }
                else
                {
                    MouseClicked?.Invoke(this, args);
                    _lastClickTime = now;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartDirectorRenderer",
                    $"Erreur MouseDown: {ex.Message}");
            }
        }

        // Couleur au format ChartDirector 0xRRGGBB
        private int ToChartDirectorColor(System.Windows.Media.Color color)
        {
            // Alpha is dropped: for example R=255, G=128, B=0 gives 0xFF8000, that is 16744448.
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        public void Dispose()
        {
            // Standard dispose pattern; the finalizer call is suppressed because the managed
            // cleanup has already run.
            Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag makes repeated Dispose calls harmless: unsubscribing and clearing run once.
            if (!_isDisposed)
            {
                if (disposing)
                {
                    // Detaches every handler added in Initialize so the viewer no longer calls
                    // back into this renderer.
                    if (_chartViewer != null)
                    {
                        _chartViewer.MouseMovePlotArea -= OnMouseMovePlotArea;
                        _chartViewer.MouseDown -= OnMouseDown;
                        // Retirer le handler SizeChanged du viewer
                        _chartViewer.SizeChanged -= OnChartViewerSizeChanged;
                        _chartViewer.ViewPortChanged -= OnViewPortChanged;
                    }
                    // Clear also detaches the chart from the viewer, so a disposed renderer leaves
                    // an empty control behind.
                    Clear();
                }

                _isDisposed = true;
                DebugHelper.Log(DebugLevel.Debug, "OrbitChartDirectorRenderer", "Disposed");
            }
        }
    }
}
