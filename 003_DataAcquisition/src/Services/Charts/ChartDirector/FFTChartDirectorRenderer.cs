/*
 * Draws FFT magnitude spectra into a ChartDirector WPFChartViewer, one line layer per series with
 * frequency on X, and overlays two draggable vertical cursors on the chart's dynamic layer.
 * Initialize must receive a WPFChartViewer before Render does any drawing. Render stores its
 * request in _lastRequest, which the viewport, scale and cursor code later mutate and re-render.
 * The viewer's viewport is held as fractions of the full frequency range: Render turns Hz into
 * fractions, and OnViewPortChanged turns fractions back into Hz, raises ViewportChanged and
 * re-renders. Cursors are kept both in Hz and in pixels; every cursor redraw raises
 * CursorDeltasChanged with amplitudes interpolated per channel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using ChartDirector;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Themes;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    /// <summary>
    /// Renderer FFT utilisant ChartDirector pour un rendu haute performance
    /// Supporte les axes linéaire et dB, avec cursors interactifs
    /// </summary>
    public class FFTChartDirectorRenderer : IFFTRenderer, IChartRenderer, IDisposable
    {
        /// <summary>
        /// Taken from the theme manager at construction and replaced by ApplyChartTheme; the cursor
        /// colour getters read it at draw time, so a new theme shows on the next cursor redraw.
        /// </summary>
        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;
        private WPFChartViewer _chartViewer;
        /// <summary>
        /// Fallback chart size, kept until the viewer reports more than 50 px in both dimensions or
        /// Resize supplies a larger size.
        /// </summary>
        private int _width = 400;
        private int _height = 200;
        /// <summary>
        /// True only while Render is running; the finally block in Render clears it even when
        /// drawing throws.
        /// </summary>
        private bool _isRendering;
        private XYChart _currentChart;
        /// <summary>
        /// Last request passed to Render; SetViewport and OnViewPortChanged change its viewport in
        /// place and re-render it, and the cursor handlers read it. It is null before the first
        /// Render and after Clear.
        /// </summary>
        private FFTRenderRequest _lastRequest;
        /// <summary>
        /// Time of the last click counted as single in OnMouseDown; MinValue means no pending
        /// click, so the next click cannot complete a double-click.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        private bool _isDisposed;
        private bool _isInitialized;
        /// <summary>
        /// Maximum gap in milliseconds between two mouse-downs for OnMouseDown to report a
        /// double-click.
        /// </summary>
        private const int DOUBLE_CLICK_MS = 300;

        

        // === RANGE COMPLET (injecté par le ViewModel via FFTRenderRequest) ===
        private double _fullRangeStart;
        /// <summary>
        /// Hz span that the viewer's 0..1 viewport fractions map onto; for example a full range of
        /// 0..5000 Hz with a viewport of 1000..2000 Hz gives ViewPortLeft 0.2 and ViewPortWidth
        /// 0.2.
        /// </summary>
        private double _fullRangeEnd;

        // Identifiant du chart (pour NotifyFFTCursorDeltas)
        private string _chartId;

        // === CURSORS FFT (TrackLine) ===
        private readonly List<int> _trackLinePos = new List<int>();
        /// <summary>
        /// Index of the cursor being dragged (0 for cursor 1, 1 for cursor 2), or -1 when no cursor
        /// is grabbed.
        /// </summary>
        private int _nearestTrackLine = -1;
        /// <summary>
        /// Pixel offset between the pointer and the cursor line at grab time, so the line does not
        /// jump to the pointer: line at 200, press at 204 gives 4, and moving to 250 puts the line
        /// at 246.
        /// </summary>
        private int _nearestDistance;
        /// <summary>
        /// True from a mouse-down that grabs a cursor until mouse-up or entering zoom mode; while
        /// set, OnViewPortChanged ignores viewer changes.
        /// </summary>
        private bool _isDraggingCursor;
        /// <summary>
        /// Pixel distance within which hovering over a visible cursor switches the mouse pointer to
        /// the horizontal resize shape.
        /// </summary>
        private const int CURSOR_HIT_TOLERANCE = 8;

        // Positions en fréquence des deux cursors
        private double _cursor1Freq = double.NaN;
        /// <summary>
        /// Cursor positions in Hz; NaN means not yet placed. Keeping Hz rather than pixels lets a
        /// cursor stay on the same frequency when the viewport changes, its pixel being recomputed
        /// on every draw.
        /// </summary>
        private double _cursor2Freq = double.NaN;

    

        // === ZOOM MODE ===
        private bool _isZoomModeActive;
        /// <summary>
        /// Chooses ZoomIn or ZoomOut mouse usage, but only when SetZoomModeActive(true) is called.
        /// </summary>
        private bool _isZoomIn = true;

        // Couleur du cursor 1
        private int GetCursor1Color()
        {
            // Converted on each call so that a theme applied later affects the next cursor draw.
            return ToChartDirectorColor(_currentTheme.Cursor1Color);
        }

        // Couleur du cursor 2
        private int GetCursor2Color()
        {
            return ToChartDirectorColor(_currentTheme.Cursor2Color);
        }

        #region Événements

        /// <summary>Événement déclenché lors d'un mouvement dans le plot area</summary>
        public event EventHandler<ChartMouseEventArgs> MouseMoved;

        /// <summary>Événement déclenché lors d'un clic dans le plot area</summary>
        public event EventHandler<ChartMouseEventArgs> MouseClicked;

        /// <summary>Événement déclenché lors d'un double-clic dans le plot area</summary>
        public event EventHandler<ChartMouseEventArgs> MouseDoubleClicked;

        /// <summary>Événement déclenché lors d'un double-clic sur l'axe X</summary>
        public event EventHandler<AxisDoubleClickEventArgs> XAxisDoubleClicked;

        /// <summary>Événement déclenché lors d'un double-clic sur l'axe Y</summary>
        public event EventHandler<AxisDoubleClickEventArgs> YAxisDoubleClicked;

        /// <summary>Signale la mise à jour des deltas des cursors.</summary>
        public event EventHandler<CursorDeltaData> CursorDeltasChanged;

        /// <summary>Signale le changement de viewport (zoom/pan) pour la persistance ViewModel.</summary>
        public event EventHandler<ViewportChangedEventArgs> ViewportChanged;


        /// <summary>Applique un thème des graphes persistant à ce renderer</summary>
        public void ApplyChartTheme(ChartTheme theme)
        {
            // _currentTheme est lu par les méthodes de rendu au prochain Render()
            _currentTheme = theme ?? ThemeManager.Instance.CurrentChartTheme;
        }

        private int GetCursorLabelTextColor()
        {
            // Colour of the text drawn on the cursor frequency and amplitude labels.
            return ToChartDirectorColor(_currentTheme.CursorLabelTextColor);
        }

        #endregion

        #region Propriétés

        public ChartRenderType RenderType => ChartRenderType.FFT;

        public bool IsInitialized => _isInitialized;

        #endregion

        #region Initialisation

        /// <summary>Initialise le renderer avec un conteneur WPF</summary>
        public void Initialize(FrameworkElement container)
        {
            // Any container other than a WPFChartViewer is rejected with an exception, leaving the
            // renderer uninitialized.
            if (container == null)
                throw new ArgumentNullException(nameof(container));

            if (container is WPFChartViewer viewer)
            {
                _chartViewer = viewer;

                // === Handlers cursors FFT ===
                _chartViewer.MouseDown += OnChartMouseDownForCursors;
                // The cursor MouseDown handler is attached before OnMouseDown and marks the event
                // handled when it grabs a cursor.
                _chartViewer.MouseMove += OnChartMouseMoveForCursors;
                _chartViewer.MouseUp += OnChartMouseUpForCursors;

                // === Handlers interactions existants ===
                _chartViewer.MouseMovePlotArea += OnMouseMovePlotArea;
                _chartViewer.MouseDown += OnMouseDown;
                _chartViewer.ViewPortChanged += OnViewPortChanged;

                // Default interaction: wheel zooms by 1.1 per step, zoom and scroll act on the
                // frequency axis only, and dragging scrolls; SetZoomModeActive(false) restores the
                // same mode.
                _chartViewer.MouseWheelZoomRatio = 1.1;
                _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
                _chartViewer.ScrollDirection = WinChartDirection.Horizontal;
                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;

                // Mettre à jour les dimensions depuis le viewer
                UpdateSizeFromViewer();

                // Set only after the viewer and its handlers are in place; Render refuses to draw
                // while it is false.
                _isInitialized = true;
                DebugHelper.Log(DebugLevel.Info, "FFTChartDirectorRenderer",
                    $"✅ Initialisé ({_width}x{_height})");
            }
            else
            {
                throw new InvalidOperationException(
                    $"Container doit être un WPFChartViewer, reçu: {container.GetType().Name}");
            }
        }



        /// <summary>Définit l'identifiant du chart (utilisé pour NotifyFFTCursorDeltas)</summary>
        public void SetChartId(string chartId)
        {
            _chartId = chartId;
            DebugHelper.Log(DebugLevel.Info, "FFTChartDirectorRenderer",
                $"🟠 Renderer FFT ChartId défini: {_chartId}");
        }

        /// <summary>Active ou désactive le mode zoom (window zoom)</summary>
        public void SetZoomModeActive(bool isActive)
        {
            // Entering zoom mode ends any cursor drag and frees mouse capture so the viewer's own
            // zoom drag receives the mouse; the cursor handlers also return early while zoom mode
            // is on.
            _isZoomModeActive = isActive;

            // Libérer le mouse capture des cursors quand on passe en mode zoom
            if (_isZoomModeActive && _chartViewer != null && _chartViewer.IsMouseCaptured)
            {
                _chartViewer.ReleaseMouseCapture();
                _isDraggingCursor = false;
                _nearestTrackLine = -1;
            }

            if (_chartViewer != null)
            {
                if (isActive)
                {
                    // In zoom mode the box zoom acts on both axes; leaving it returns to
                    // horizontal drag scrolling as set in Initialize.
                    _chartViewer.MouseUsage = _isZoomIn ? WinChartMouseUsage.ZoomIn : WinChartMouseUsage.ZoomOut;
                    _chartViewer.ZoomDirection = WinChartDirection.HorizontalVertical;
                }
                else
                {
                    _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                    _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
                }
                DebugHelper.Log(DebugLevel.Info, "FFTChartDirectorRenderer",
                    $"🔄 Zoom mode: {isActive}, Direction: {(_isZoomIn ? "IN" : "OUT")}");
            }
        }

        /// <summary>
        /// Copies the viewer's laid-out size into _width/_height only when both exceed 50 px, so a
        /// viewer not yet laid out (0x0) keeps the previous size.
        /// </summary>
        private void UpdateSizeFromViewer()
        {
            if (_chartViewer == null)
                return;

            double actualWidth = _chartViewer.ActualWidth;
            double actualHeight = _chartViewer.ActualHeight;

            if (actualWidth > 50 && actualHeight > 50)
            {
                // The cast truncates fractional sizes, e.g. 399.6 becomes 399.
                _width = (int)actualWidth;
                _height = (int)actualHeight;
            }
        }

        /// <summary>Définit la direction du zoom (IN=true, OUT=false)</summary>
        public void SetZoomDirection(bool zoomIn)
        {
            // Only stored here; MouseUsage is set from this flag when SetZoomModeActive(true) is
            // next called.
            _isZoomIn = zoomIn;
            DebugHelper.Log(DebugLevel.Debug, "FFTChartDirectorRenderer",
                $"🔍 Zoom direction: {(zoomIn ? "IN" : "OUT")}");
        }

        /// <summary>Réinitialise le viewport à la vue complète</summary>
        public void ResetViewport()
        {
            if (_chartViewer == null)
                return;

            // Sets the full 0..1 view; updateViewPort(true, ...) has the viewer raise
            // ViewPortChanged with a chart update, so OnViewPortChanged converts the new view to
            // Hz and re-renders.
            _chartViewer.ViewPortLeft = 0;
            _chartViewer.ViewPortTop = 0;
            _chartViewer.ViewPortWidth = 1;
            _chartViewer.ViewPortHeight = 1;
            _chartViewer.updateViewPort(true, false);

            DebugHelper.Log(DebugLevel.Info, "FFTChartDirectorRenderer",
                $"🔄 Viewport réinitialisé à 100%");
        }

        /// <summary>Zoom immédiat centré</summary>
        public void ZoomImmediate(double factor)
        {
            if (_chartViewer == null)
                return;

            // Zooms about the current centre by scaling width and height: width 0.5 at left 0.25
            // with factor 0.5 keeps centre 0.5 and gives width 0.25 at left 0.375.
            double currentLeft = _chartViewer.ViewPortLeft;
            double currentWidth = _chartViewer.ViewPortWidth;
            double currentTop = _chartViewer.ViewPortTop;
            double currentHeight = _chartViewer.ViewPortHeight;

            double centerX = currentLeft + currentWidth / 2;
            double centerY = currentTop + currentHeight / 2;

            double newWidth = currentWidth * factor;
            double newHeight = currentHeight * factor;

            // A factor that would make either dimension cover the whole range or more resets to
            // the full view instead of producing a window larger than 1.
            if (newWidth >= 1.0 || newHeight >= 1.0)
            {
                ResetViewport();
                return;
            }

            // A floor of 0.001 keeps the viewport from collapsing to zero width or height after
            // repeated zooms.
            newWidth = Math.Max(0.001, newWidth);
            newHeight = Math.Max(0.001, newHeight);

            // The window is shifted back inside 0..1: centre 0.95 with width 0.2 gives min(0.85,
            // 0.8) = 0.8, so the right edge sits at 1.0.
            double newLeft = Math.Max(0, Math.Min(centerX - newWidth / 2, 1.0 - newWidth));
            double newTop = Math.Max(0, Math.Min(centerY - newHeight / 2, 1.0 - newHeight));

            _chartViewer.ViewPortLeft = newLeft;
            _chartViewer.ViewPortTop = newTop;
            _chartViewer.ViewPortWidth = newWidth;
            _chartViewer.ViewPortHeight = newHeight;
            _chartViewer.updateViewPort(true, false);
        }

    #endregion

        #region Rendu


        /// <summary>Rend le graphe FFT avec le request fourni</summary>
        public RenderResult Render(FFTRenderRequest request)
        {
            // Uses null-conditional access because this log runs before the null check below.
            DebugHelper.Log(DebugLevel.Debug, "FFTChartDirectorRenderer",
                $"🎨 Render: {request?.Series?.Count ?? 0} séries, " +
                $"Viewport=[{request?.ViewportStart:F2}-{request?.ViewportEnd:F2}] Hz");

            if (request == null)
                return RenderResult.Failed("Request est null");

            if (!_isInitialized || _chartViewer == null)
                return RenderResult.Failed("Renderer non initialisé");

            var sw = Stopwatch.StartNew();

            try
            {
                _isRendering = true;
                // Stored before drawing starts, so even a render that fails later remains the
                // request reused by SetViewport and the cursor code.
                _lastRequest = request;

                // === Injecter le range complet ===
                _fullRangeStart = request.FullRangeStart;
                // Copied from every request; OnViewPortChanged and the viewport sync below use
                // these values to map between Hz and viewer fractions.
                _fullRangeEnd = request.FullRangeEnd;

                // S'assurer que la taille est à jour
                UpdateSizeFromViewer();

                // The chart is at least 100x100 px whatever size is stored.
                int width = Math.Max(_width, 100);
                int height = Math.Max(_height, 100);

                _currentChart = new XYChart(width, height);

                int bgColor = ToChartDirectorColor(request.BackgroundColor);
                int textColor = ToChartDirectorColor(request.TextColor);
                int axisColor = ToChartDirectorColor(request.AxisColor);
                int gridColor = request.ShowGrid ? ToChartDirectorColor(request.GridColor) : Chart.Transparent;

                // When no series has both non-empty frequency and magnitude arrays, a placeholder
                // chart is shown and success is reported with a count of 0; no cursors are drawn
                // in that case.
                if (request.Series == null || !request.Series.Any(s =>
                    s.Frequencies != null && s.Frequencies.Length > 0 &&
                    s.Magnitudes != null && s.Magnitudes.Length > 0))
                {
                    DrawEmptyChart(request, width, height, bgColor, textColor, axisColor, gridColor);
                    _chartViewer.Chart = _currentChart;
                    sw.Stop();
                    return RenderResult.Successful(0, sw.ElapsedMilliseconds);
                }

                _currentChart.setBackground(bgColor);

                // === Titre ===
                if (!string.IsNullOrEmpty(request.Title))
                {
                    _currentChart.addTitle(request.Title, "Arial Bold", 12, textColor, bgColor);
                }

                // === Zone de tracé ===
                int leftMargin = 60;
                int rightMargin = 40;
                int topMargin = 40;
                int bottomMargin = 50;

                int plotAreaWidth = width - leftMargin - rightMargin;
                int plotAreaHeight = height - topMargin - bottomMargin;

                // A 50 px minimum keeps the plot area usable on very small charts, e.g. width 100
                // gives 0 and becomes 50.
                if (plotAreaWidth < 50) plotAreaWidth = 50;
                if (plotAreaHeight < 50) plotAreaHeight = 50;

                _currentChart.setPlotArea(leftMargin, topMargin, plotAreaWidth, plotAreaHeight,
                    ToChartDirectorColor(request.PlotAreaColor), -1, axisColor,
                    gridColor, gridColor);

                // ConfigureAxes works on _currentChart, so it must run after the chart has been
                // created above.
                ConfigureAxes(request, textColor, axisColor);

                // === Titres axes ===
                if (!string.IsNullOrEmpty(request.XAxisTitle))
                {
                    _currentChart.xAxis().setTitle(request.XAxisTitle, "Arial", 10, textColor);
                }

                if (!string.IsNullOrEmpty(request.YAxisTitle))
                {
                    _currentChart.yAxis().setTitle(request.YAxisTitle, "Arial", 10, textColor);
                }

                // === Courbes ===
                foreach (var series in request.Series)
                {
                    // Series without data are skipped here, while the returned series count is
                    // still request.Series.Count.
                    if (series.Frequencies == null || series.Magnitudes == null ||
                        series.Frequencies.Length == 0 || series.Magnitudes.Length == 0)
                        continue;

                    // Magnitudes are the Y values; setXData places each point at its real
                    // frequency rather than at its index.
                    var layer = _currentChart.addLineLayer(
                        series.Magnitudes,
                        ToChartDirectorColor(series.Color),
                        series.ChannelName);

                    layer.setXData(series.Frequencies);
                    layer.setLineWidth(series.LineWidth);
                }

                // === Synchroniser le viewport du chart avec les valeurs du request ===
                double fullRange = _fullRangeEnd - _fullRangeStart;
                if (fullRange > 0)
                {
                    _chartViewer.ViewPortLeft = (request.ViewportStart - _fullRangeStart) / fullRange;
                    _chartViewer.ViewPortWidth = (request.ViewportEnd - request.ViewportStart) / fullRange;
                }

                // === Cursors FFT ===
                if (request.ShowCursor1 || request.ShowCursor2)
                {
                    // Cursors are drawn only when at least one is shown; DrawFFTTrackLineCursors
                    // also raises CursorDeltasChanged.
                    DrawFFTTrackLineCursors(request);
                    _chartViewer.updateDisplay();
                }

                _chartViewer.Chart = _currentChart;

                sw.Stop();
                DebugHelper.Log(DebugLevel.Debug, "FFTChartDirectorRenderer",
                    $"✅ Rendu: {request.Series.Count} séries, " +
                    $"{width}x{height}, {sw.ElapsedMilliseconds}ms");

                // Exceptions from ChartDirector are caught below and turned into a failed result
                // carrying the message.
                return RenderResult.Successful(request.Series.Count, sw.ElapsedMilliseconds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                DebugHelper.Log(DebugLevel.Error, "FFTChartDirectorRenderer",
                    $"❌ Erreur rendu: {ex.Message}");
                return RenderResult.Failed(ex.Message);
            }
            finally
            {
                _isRendering = false;
            }
        }

        /// <summary>Met à jour le viewport des fréquences (zoom - toutes les séries)</summary>
        public void SetViewport(double startFreq, double endFreq)
        {
            // Does nothing before the first Render; otherwise changes the stored request's
            // viewport and redraws, without raising ViewportChanged itself.
            if (_lastRequest == null || _currentChart == null)
                return;

            // Mettre à jour le request
            _lastRequest.ViewportStart = startFreq;
            _lastRequest.ViewportEnd = endFreq;

            // Rafraîchir
            Render(_lastRequest);
        }

        /// <summary>Change l'échelle linéaire/dB</summary>
        public void SetUseDBScale(bool useDB)
        {
            if (_lastRequest != null)
            {
                // Redraws with the stored request when one exists.
                Render(_lastRequest);
            }
        }

        /// <summary>Change l'épaisseur d'une ligne</summary>
        public void SetLineWidth(string channelName, int width)
        {
            // Cette méthode nécessiterait de mettre à jour le request et rafraîchir
            // car ChartDirector redessine toujours tout
        }

        #endregion

        #region Configuration des axes

        private void ConfigureAxes(FFTRenderRequest request, int textColor, int axisColor)
        {
            // The X axis is fixed to the viewport's Hz bounds, so zooming is done through the axis
            // scale and setClipping hides the parts of lines outside it rather than filtering
            // data.
            var xAxis = _currentChart.xAxis();
            var yAxis = _currentChart.yAxis();

            xAxis.setLinearScale(request.ViewportStart, request.ViewportEnd);

            // Activer le clipping pour ne pas dessiner les données en dehors du viewport
            _currentChart.setClipping();

            // Axe Y
            if (request.AutoScaleY)
            {
                yAxis.setAutoScale();
            }
            else
            {
                // The manual Y scale spans every magnitude of every series, including points
                // outside the current frequency viewport, with 5% padding: min -2 and max 8 give
                // range 10 and an axis of -2.5..8.5.
                double minY = double.MaxValue;
                double maxY = double.MinValue;

                foreach (var series in request.Series)
                {
                    if (series.Magnitudes != null)
                    {
                        foreach (var m in series.Magnitudes)
                        {
                            if (m < minY) minY = m;
                            if (m > maxY) maxY = m;
                        }
                    }
                }

                // No magnitudes at all leave min above max; 0..1 is used instead, giving an axis
                // of -0.05..1.05.
                if (minY > maxY)
                {
                    minY = 0;
                    maxY = 1;
                }

                double range = maxY - minY;
                // A flat series would give a zero-height axis; a range below 0.001 is replaced by
                // 1, so all values of 3 give an axis of 2.95..3.05.
                if (range < 0.001) range = 1;
                yAxis.setLinearScale(minY - range * 0.05, maxY + range * 0.05);
            }

            // Couleurs des axes
            xAxis.setColors(axisColor, textColor, textColor);
            xAxis.setLabelStyle("Arial", 8, textColor);
            // Major ticks are 4 px and minor ticks 2 px on both axes.
            xAxis.setTickLength(4, 2);

            yAxis.setColors(axisColor, textColor, textColor);
            yAxis.setLabelStyle("Arial", 8, textColor);
            yAxis.setTickLength(4, 2);
        }

        #endregion

        #region Dessin des cas particuliers

        /// <summary>
        /// Placeholder chart with fixed 0..100 and -1..1 axes, the same margins as Render, the axis
        /// titles if given and a centred "No data available" text; it draws no series title and no
        /// curves.
        /// </summary>
        private void DrawEmptyChart(FFTRenderRequest request, int width, int height, int bgColor, int textColor, int axisColor, int gridColor)
        {
            _currentChart.setBackground(bgColor);

            int leftMargin = 60;
            int rightMargin = 40;
            int topMargin = 40;
            int bottomMargin = 50;

            int plotAreaWidth = Math.Max(50, width - leftMargin - rightMargin);
            int plotAreaHeight = Math.Max(50, height - topMargin - bottomMargin);

            _currentChart.setPlotArea(leftMargin, topMargin, plotAreaWidth, plotAreaHeight,
                ToChartDirectorColor(request.PlotAreaColor), -1, axisColor, gridColor, gridColor);

            _currentChart.xAxis().setLinearScale(0, 100);
            _currentChart.xAxis().setColors(axisColor, textColor, textColor);
            _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);

            if (!string.IsNullOrEmpty(request.XAxisTitle))
            {
                _currentChart.xAxis().setTitle(request.XAxisTitle, "Arial", 8, textColor);
            }

            _currentChart.yAxis().setLinearScale(-1, 1);
            _currentChart.yAxis().setColors(axisColor, textColor, textColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, textColor);

            if (!string.IsNullOrEmpty(request.YAxisTitle))
            {
                _currentChart.yAxis().setTitle(request.YAxisTitle, "Arial", 8, textColor);
            }

            _currentChart.addText(width / 2, height / 2, "No data available",
                "Arial", 12, textColor, Chart.Center);
        }

        #endregion

        #region Gestion des événements interactions (zoom, pan, etc.)

        /// <summary>
        /// Handles zoom and scroll done in the viewer: converts the viewer's fractions to Hz,
        /// writes them into the stored request, notifies listeners through ViewportChanged, then
        /// redraws.
        /// </summary>
        private void OnViewPortChanged(object sender, WPFViewPortEventArgs e)
        {
            // Ignorer pendant le drag de cursor pour garder le mouse capture stable
            if (_isDraggingCursor)
                return;

            if (_chartViewer == null || _lastRequest == null)
                return;

            if (e.NeedUpdateChart)
            {
                double fullRange = _fullRangeEnd - _fullRangeStart;
                // A non-positive full range gives no Hz mapping, so the change is dropped.
                if (fullRange <= 0)
                    return;

                // Lire les valeurs du chart
                double newViewportStart = _fullRangeStart + _chartViewer.ViewPortLeft * fullRange;
                double newViewportEnd = newViewportStart + _chartViewer.ViewPortWidth * fullRange;

                DebugHelper.Log(DebugLevel.Info, "FFTChartDirectorRenderer",
                    $"🔄 ViewPortChanged: [{newViewportStart:F1}-{newViewportEnd:F1}] Hz");

                _lastRequest.ViewportStart = newViewportStart;
                _lastRequest.ViewportEnd = newViewportEnd;

                // Notifier le ViewModel pour synchroniser les autres charts
                ViewportChanged?.Invoke(this, new ViewportChangedEventArgs
                {
                    StartFreq = newViewportStart,
                    EndFreq = newViewportEnd
                });

                // Render writes the same fractions back to the viewer, so the round trip leaves
                // the view where the user put it.
                Render(_lastRequest);
            }
        }

        #region Cursors FFT

        private void DrawFFTTrackLineCursors(FFTRenderRequest request)
        {
            // Draws both cursors on the chart's dynamic layer over the static chart and then
            // reports their values; pixel positions are recomputed from the Hz positions each
            // time, so cursors follow their frequency through zooms.
            if (_currentChart == null)
                return;

            var plotArea = _currentChart.getPlotArea();

            double viewportRange = request.ViewportEnd - request.ViewportStart;

            // === Initialiser les positions Hz si NaN (premier render ou reset) ===
            if (double.IsNaN(_cursor1Freq))
            {
                // Unplaced cursors start at one and two thirds of the viewport: a viewport of
                // 0..3000 Hz puts them at 1000 and 2000 Hz.
                _cursor1Freq = request.ViewportStart + viewportRange / 3.0;
            }
            if (double.IsNaN(_cursor2Freq))
            {
                _cursor2Freq = request.ViewportStart + 2.0 * viewportRange / 3.0;
            }

            // Convertir Hz → pixel pour l'état interne (synchronisation drag)
            while (_trackLinePos.Count < 2)
                _trackLinePos.Add(0);

            // GetPixelAtFFTFreq clamps to the plot area, so a cursor whose frequency lies outside
            // the viewport is drawn at the nearest plot edge.
            _trackLinePos[0] = GetPixelAtFFTFreq(_cursor1Freq, request);
            _trackLinePos[1] = GetPixelAtFFTFreq(_cursor2Freq, request);

            // initDynamicLayer gives a fresh overlay, so the previous cursor drawings are replaced
            // instead of stacking on each redraw.
            DrawArea d = _currentChart.initDynamicLayer();

            // Cursor 1
            if (request.ShowCursor1)
            {
                DrawFFTSingleCursor(d, plotArea, _trackLinePos[0],
                    GetCursor1Color(), "C1", request, cursorIndex: 0);
            }

            // Cursor 2
            if (request.ShowCursor2)
            {
                DrawFFTSingleCursor(d, plotArea, _trackLinePos[1],
                    GetCursor2Color(), "C2", request, cursorIndex: 1);
            }

            NotifyFFTCursorDeltas();
        }

        private void DrawFFTSingleCursor(DrawArea d, PlotArea p, int lineX, int color, string label, FFTRenderRequest request, int cursorIndex)
        {
            // Frequence a la position x
            double freq = GetFFTFreqAtPixel(lineX, request);

            // Ligne verticale
            d.vline(p.getTopY(), p.getBottomY(), lineX, color);

            // Petit triangle au sommet
            int[] triX = { lineX - 6, lineX + 6, lineX };
            // A 12 px wide, 10 px tall triangle sits above the plot area with its point on the top
            // edge of the line.
            int[] triY = { p.getTopY() - 10, p.getTopY() - 10, p.getTopY() };
            d.polygon(triX, triY, color, color);

            // Label frequence axe X
            string freqText = freq >= 1000
                ? $"{freq / 1000.0:F3} kHz"
                : $"{freq:F2} Hz";

            // ChartDirector markup giving the label a background in the cursor colour, written in
            // lowercase hex, e.g. 0xFF0000 becomes "ff0000".
            string cursorXLabel = $"<*font,bgColor={color:x}*> {label}: {freqText} <*/font*>";
            var txtX = d.text(cursorXLabel, "Arial Bold", 9);

            // Centres the label under the line and keeps it inside the chart: with a 100 px label
            // and a line at x=20, the label starts at 0 instead of -30.
            int labelX = Math.Max(0, Math.Min(lineX - txtX.getWidth() / 2, _currentChart.getWidth() - txtX.getWidth()));
            int textColor = GetCursorLabelTextColor();
            txtX.draw(labelX, p.getBottomY() + 4, textColor);

            // === Amplitudes sur chaque courbe ===
            foreach (var series in request.Series ?? Enumerable.Empty<FFTSeriesData>())
            {
                // Series without data yield NaN and get no marker; amplitudes mapping above or
                // below the plot area are skipped too.
                double amp = InterpolateFFTAmplitude(series, freq);
                if (double.IsNaN(amp)) continue;

                int dataY = _currentChart.getYCoor(amp);
                if (dataY < p.getTopY() || dataY > p.getBottomY()) continue;

                // Marker and label take the series colour, so each intersection matches its curve.
                int curveColor = ToChartDirectorColorFFT(series.Color);

                // Point a l'intersection
                d.circle(lineX, dataY, 5, 5, curveColor, curveColor);

                // Label amplitude
                string ampText = $"<*font,bgColor={curveColor:x}*> {amp:F4} <*/font*>";
                var ampTxt = d.text(ampText, "Arial Bold", 9);

                // Labels go to the right of lines in the left half of the plot and to the left
                // otherwise, so they stay toward the plot's centre.
                if (lineX <= (p.getLeftX() + p.getRightX()) / 2)
                {
                    ampTxt.draw(lineX + 7, dataY, textColor, Chart.Left);
                }
                else
                {
                    ampTxt.draw(lineX - 7, dataY, textColor, Chart.Right);
                }
            }
        }

        private void NotifyFFTCursorDeltas()
        {
            // Builds CursorDeltaData from the stored pixel positions: each visible cursor gets its
            // frequency and one interpolated amplitude per channel, keyed by ChannelName, so a
            // repeated channel name keeps the last series' value.
            if (_lastRequest == null || _currentChart == null)
                return;

            var data = new CursorDeltaData { ChartId = _chartId };

            if (_lastRequest.ShowCursor1 && _trackLinePos.Count >= 1)
            {
                double x1 = GetFFTFreqAtPixel(_trackLinePos[0], _lastRequest);
                data.Cursor1X = x1;

                foreach (var series in _lastRequest.Series ?? Enumerable.Empty<FFTSeriesData>())
                {
                    double amp = InterpolateFFTAmplitude(series, x1);
                    if (!double.IsNaN(amp))
                        data.Cursor1Values[series.ChannelName] = amp;
                }
            }
            else
            {
                data.Cursor1X = double.NaN;
            }

            if (_lastRequest.ShowCursor2 && _trackLinePos.Count >= 2)
            {
                double x2 = GetFFTFreqAtPixel(_trackLinePos[1], _lastRequest);
                data.Cursor2X = x2;

                foreach (var series in _lastRequest.Series ?? Enumerable.Empty<FFTSeriesData>())
                {
                    double amp = InterpolateFFTAmplitude(series, x2);
                    if (!double.IsNaN(amp))
                        data.Cursor2Values[series.ChannelName] = amp;
                }
            }
            else
            {
                data.Cursor2X = double.NaN;
            }

            // Deltas are cursor 2 minus cursor 1 and may be negative: C1 at 100 Hz and C2 at 60 Hz
            // give DeltaX -40. Per-channel deltas exist only for channels holding a value at both
            // cursors.
            if (!double.IsNaN(data.Cursor1X) && !double.IsNaN(data.Cursor2X))
            {
                data.DeltaX = data.Cursor2X - data.Cursor1X;

                foreach (var kv in data.Cursor2Values)
                {
                    if (data.Cursor1Values.TryGetValue(kv.Key, out double v1))
                    {
                        data.ChannelDeltas[kv.Key] = kv.Value - v1;
                    }
                }
            }
            else
            {
                data.DeltaX = double.NaN;
            }

            CursorDeltasChanged?.Invoke(this, data);
        }

        private void OnChartMouseDownForCursors(object sender, MouseButtonEventArgs e)
        {
            // Grabs the nearest visible cursor when the left button is pressed within 8 px of its
            // line (distance below 9); on a tie cursor 1 wins because the test is strictly less.
            if (_isZoomModeActive) return;
            if (_currentChart == null || _chartViewer == null) return;

            // Clic GAUCHE : drag cursor
            if (e.ChangedButton != MouseButton.Left) return;

            // Position relative to the viewer, the same frame as the stored cursor pixels, which
            // come from ChartDirector chart coordinates.
            int mouseX = (int)e.GetPosition(_chartViewer).X;

            if (!_chartViewer.IsMouseOnPlotArea)
                return;

            _nearestTrackLine = -1;
            int minDist = 9;

            for (int i = 0; i < _trackLinePos.Count; i++)
            {
                if (i == 0 && (_lastRequest?.ShowCursor1 ?? false) ||
                    i == 1 && (_lastRequest?.ShowCursor2 ?? false))
                {
                    int dist = Math.Abs(mouseX - _trackLinePos[i]);
                    if (dist < minDist)
                    {
                        minDist = dist;
                        _nearestTrackLine = i;
                        _nearestDistance = mouseX - _trackLinePos[i];
                    }
                }
            }

            if (_nearestTrackLine >= 0)
            {
                _isDraggingCursor = true;
                // Capture keeps mouse moves arriving while the pointer leaves the control during
                // the drag.
                _chartViewer.CaptureMouse();
                e.Handled = true;
            }
        }

        private void OnChartMouseMoveForCursors(object sender, MouseEventArgs e)
        {
            // In drag mode the line follows the pointer minus the grab offset, clamped to the plot
            // area's left and right edges, and the new frequency is stored in Hz.
            if (_isZoomModeActive) return;

            if (_currentChart == null || _lastRequest == null)
                return;

            int mouseX = (int)e.GetPosition(_chartViewer).X;
            var plotArea = _currentChart.getPlotArea();

            // MODE DRAG
            if (_isDraggingCursor && _nearestTrackLine >= 0 &&
                e.LeftButton == MouseButtonState.Pressed)
            {
                int newPos = Math.Min(plotArea.getRightX(),
                                       Math.Max(plotArea.getLeftX(), mouseX - _nearestDistance));
                if (_nearestTrackLine < _trackLinePos.Count)
                {
                    _trackLinePos[_nearestTrackLine] = newPos;

                    // Convertir pixel → Hz et stocker
                    if (_nearestTrackLine == 0)
                        _cursor1Freq = GetFFTFreqAtPixel(newPos, _lastRequest);
                    else
                        _cursor2Freq = GetFFTFreqAtPixel(newPos, _lastRequest);

                    // Redrawing recomputes the pixel from the stored Hz, so the drawn line and the
                    // stored frequency stay consistent.
                    DrawFFTTrackLineCursors(_lastRequest);
                    _chartViewer.updateDisplay();
                    NotifyFFTCursorDeltas();
                }
                e.Handled = true;
                return;
            }

            // CURSOR HOVER FEEDBACK
            if (!_isDraggingCursor && _chartViewer.IsMouseOnPlotArea)
            {
                // When not dragging, only the pointer shape changes: horizontal resize within
                // CURSOR_HIT_TOLERANCE of a visible cursor, arrow elsewhere in the plot area.
                bool overCursor = false;
                for (int i = 0; i < _trackLinePos.Count; i++)
                {
                    if (i == 0 && (_lastRequest?.ShowCursor1 ?? false) ||
                        i == 1 && (_lastRequest?.ShowCursor2 ?? false))
                    {
                        if (Math.Abs(mouseX - _trackLinePos[i]) <= CURSOR_HIT_TOLERANCE)
                        {
                            overCursor = true;
                            break;
                        }
                    }
                }
                _chartViewer.Cursor = overCursor ? Cursors.SizeWE : Cursors.Arrow;
            }
        }

        private void OnChartMouseUpForCursors(object sender, MouseButtonEventArgs e)
        {
            // Ends a drag and frees capture; mouse-ups without a drag pass through unhandled.
            if (_isZoomModeActive) return;

            if (_isDraggingCursor)
            {
                _isDraggingCursor = false;
                _nearestTrackLine = -1;
                _chartViewer.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        #endregion

        private void OnMouseMovePlotArea(object sender, MouseEventArgs e)
        {
            // Converts the pointer's plot-area pixel position into frequency and magnitude for
            // MouseMoved; conversion errors are logged at debug level and otherwise ignored.
            if (_currentChart == null || _chartViewer == null)
                return;

            try
            {
                int mouseX = _chartViewer.PlotAreaMouseX;
                int mouseY = _chartViewer.PlotAreaMouseY;

                double frequency = _currentChart.getXValue(mouseX);
                double yValue = _currentChart.getYValue(mouseY);

                MouseMoved?.Invoke(this, new ChartMouseEventArgs
                {
                    DataX = frequency,
                    DataY = yValue,
                    ScreenX = mouseX,
                    ScreenY = mouseY,
                    IsInPlotArea = true
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "FFTChartDirectorRenderer",
                    $"Erreur MouseMove: {ex.Message}");
            }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Reports the clicked frequency and magnitude; buttons map to 0 for left, 1 for middle
            // and 2 for any other.
            if (_currentChart == null || _chartViewer == null)
                return;

            try
            {
                if (!_chartViewer.IsMouseOnPlotArea)
                    return;

                int mouseX = _chartViewer.PlotAreaMouseX;
                int mouseY = _chartViewer.PlotAreaMouseY;

                double frequency = _currentChart.getXValue(mouseX);
                double yValue = _currentChart.getYValue(mouseY);

                var args = new ChartMouseEventArgs
                {
                    DataX = frequency,
                    DataY = yValue,
                    ScreenX = mouseX,
                    ScreenY = mouseY,
                    IsInPlotArea = true,
                    MouseButton = e.ChangedButton == MouseButton.Left ? 0 :
                                  e.ChangedButton == MouseButton.Middle ? 1 : 2
                };

                // Détecter double-clic manuellement
                DateTime now = DateTime.Now;
                // Double-clicks come from this handler's own timestamps: clicks at 0, 200 and 350
                // ms give click, double-click, then click, since the timestamp is reset after a
                // double.
                if ((now - _lastClickTime).TotalMilliseconds < DOUBLE_CLICK_MS)
                {
                    // Double-clic détecté
                    MouseDoubleClicked?.Invoke(this, args);
                    _lastClickTime = DateTime.MinValue; // Réinitialiser pour éviter le 3ème clic compté comme double
                }
                else
                {
                    MouseClicked?.Invoke(this, args);
                    _lastClickTime = now;
                }

                // Détecter le double-clic sur les axes X et Y
                if (e.ClickCount == 2)
                {
                    var plotArea = _currentChart.getPlotArea();

                    if (mouseX < plotArea.getLeftX())
                    {
                        YAxisDoubleClicked?.Invoke(this, new AxisDoubleClickEventArgs
                        {
                            ClickX = mouseX,
                            ClickY = mouseY,
                            AxisValue = yValue
                        });
                        return;
                    }
                    if (mouseY > plotArea.getBottomY())
                    {
                        XAxisDoubleClicked?.Invoke(this, new AxisDoubleClickEventArgs
                        {
                            ClickX = mouseX,
                            ClickY = mouseY,
                            AxisValue = frequency
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "FFTChartDirectorRenderer",
                    $"Erreur MouseDown: {ex.Message}");
            }
        }

        #endregion

        #region Utilitaires

        /// <summary>Efface le rendu actuel</summary>
        public void Clear()
        {
            // Forgets the chart and request, so SetViewport and SetUseDBScale do nothing until the
            // next Render; cursor frequencies and the full range are kept.
            if (_chartViewer != null)
            {
                _chartViewer.Chart = null;
            }
            _currentChart = null;
            _lastRequest = null;
        }

        /// <summary>Exporte le graphe en image</summary>
        public bool Export(string filePath, string format = "png")
        {
            // Needs a chart from an earlier Render; any exception while writing the file yields
            // false.
            if (_currentChart == null)
                return false;

            try
            {
                _currentChart.makeChart(filePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Redimensionne le viewport</summary>
        public void Resize(int width, int height)
        {
            // Sizes of 50 px or less are ignored; Render refreshes the size from the viewer first,
            // which overrides this value whenever the viewer is larger than 50 px in both
            // dimensions.
            if (width > 50 && height > 50)
            {
                _width = width;
                _height = height;
            }
        }

        /// <summary>Convertit une couleur WPF en ChartDirector format 0xRRGGBB</summary>
        private int ToChartDirectorColor(Color color)
        {
            // Packs the RGB channels into 0xRRGGBB and drops alpha: (255, 128, 0) gives 0xFF8000.
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        private int ToChartDirectorColorFFT(Color color)
        {
            // Same packing as ToChartDirectorColor, used for the series colour at cursor
            // intersections.
            return (color.R << 16) | (color.G << 8) | color.B;
        }

        // === MÉTHODES UTILITAIRES FFT (cursors) ===

        // Convertit une fréquence (Hz) en position pixel (X) via le data view range.
        private int GetPixelAtFFTFreq(double freq, FFTRenderRequest request)
        {
            // Linear map from the viewport's Hz to the plot's pixel columns, clamped to the edges:
            // plot left 60, width 300, viewport 0..1000 and 250 Hz give 60 + 75 = 135.
            if (_currentChart == null) return 0;
            var p = _currentChart.getPlotArea();
            int left = p.getLeftX();
            int plotWidth = p.getRightX() - left;
            if (plotWidth <= 0) return left;

            double viewportRange = request.ViewportEnd - request.ViewportStart;
            // An empty or reversed viewport has no mapping, so the cursor goes to the plot's left
            // edge.
            if (viewportRange <= 0) return left;

            double ratio = (freq - request.ViewportStart) / viewportRange;
            ratio = Math.Max(0, Math.Min(1, ratio));
            return left + (int)(ratio * plotWidth);
        }

        // Convertit une position pixel (X) en fréquence (Hz) via le data view range.
        private double GetFFTFreqAtPixel(int pixelX, FFTRenderRequest request)
        {
            // Inverse of GetPixelAtFFTFreq: pixel 135 with left 60, width 300 and viewport 0..1000
            // gives ratio 0.25 and 250 Hz; pixels outside the plot are clamped to the viewport
            // bounds.
            if (_currentChart == null) return 0;
            var p = _currentChart.getPlotArea();
            int left = p.getLeftX();
            int right = p.getRightX();
            int plotWidth = right - left;
            if (plotWidth <= 0) return request.ViewportStart;

            double ratio = (pixelX - left) / (double)plotWidth;
            ratio = Math.Max(0, Math.Min(1, ratio));
            return request.ViewportStart + ratio * (request.ViewportEnd - request.ViewportStart);
        }

        // Interpole linéairement l'amplitude d'une serie a une frequence donnee (recherche binaire O(log n)).
        private double InterpolateFFTAmplitude(FFTSeriesData series, double freq)
        {
            // Needs frequencies sorted ascending for the binary search; frequencies outside the
            // series return the first or last magnitude rather than NaN.
            if (series?.Frequencies == null || series.Magnitudes == null)
                return double.NaN;
            int count = Math.Min(series.Frequencies.Length, series.Magnitudes.Length);
            if (count == 0)
                return double.NaN;

            // Recherche binaire (valeurs triees par frequence croissante)
            int idx = Array.BinarySearch(series.Frequencies, 0, count, freq);
            if (idx >= 0)
                return series.Magnitudes[idx];

            // ~idx = position d'insertion : valeurs encadrantes
            idx = ~idx;
            if (idx == 0)
                return series.Magnitudes[0];
            if (idx >= count)
                return series.Magnitudes[count - 1];

            double f1 = series.Frequencies[idx - 1];
            double f2 = series.Frequencies[idx];
            double a1 = series.Magnitudes[idx - 1];
            double a2 = series.Magnitudes[idx];

            // Two equal neighbouring frequencies would divide by zero, so the lower neighbour's
            // magnitude is returned.
            if (Math.Abs(f2 - f1) < 1e-12)
                return a1;

            return a1 + (freq - f1) / (f2 - f1) * (a2 - a1);
        }

        public void Dispose()
        {
            // Detaches all six viewer handlers attached in Initialize and clears the chart; the
            // flag makes repeated calls do nothing, and subscribers to this renderer's own events
            // are left attached.
            if (_isDisposed) return;

            if (_chartViewer != null)
            {
                _chartViewer.MouseDown -= OnChartMouseDownForCursors;
                _chartViewer.MouseMove -= OnChartMouseMoveForCursors;
                _chartViewer.MouseUp -= OnChartMouseUpForCursors;
                _chartViewer.MouseMovePlotArea -= OnMouseMovePlotArea;
                _chartViewer.MouseDown -= OnMouseDown;
                _chartViewer.ViewPortChanged -= OnViewPortChanged;
            }

            Clear();

            _isDisposed = true;
        }

        #endregion
    }
}
