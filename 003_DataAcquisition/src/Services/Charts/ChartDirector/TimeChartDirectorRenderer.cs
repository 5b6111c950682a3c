/*
 * Draws time-series channels into a ChartDirector XYChart hosted in a WPFChartViewer, with up to
 * four Y axes, two draggable vertical track-line cursors and a horizontal viewport kept in step
 * with an optional WPF ScrollBar. Initialize binds the viewer and its mouse handlers, and Render
 * must run after it. Each Render builds a new chart from a TimeRenderRequest: it reads the visible
 * time span from the viewer, lays out margins and axes, adds one spline layer per visible channel,
 * auto-scales the axes and draws the cursors on the dynamic layer. Mouse drags move the cursors'
 * pixel positions in _trackLinePos and redraw only that dynamic layer. Cursor readings go out
 * through CursorDeltasChanged. _lastRequest, _currentChart and _trackLinePos are shared by
 * rendering, the mouse handlers and the public cursor methods, so those methods act on the last
 * chart that Render built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using ChartDirector;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Themes;
using WinChartDirection = ChartDirector.WinChartDirection;
using WinChartMouseUsage = ChartDirector.WinChartMouseUsage;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    /// <summary>
    /// Keeps one chart per bound viewer. Dispose detaches the viewer and scrollbar handlers and
    /// drops the chart, so an instance should be disposed when its viewer goes away.
    /// </summary>
    public class TimeChartDirectorRenderer : ITimeChartRenderer, IChartRenderer, IDisposable
    {
        /// <summary>
        /// Supplies the cursor label colours read in GetCursorLabelTextColor and DrawTrackDiff.
        /// ApplyChartTheme replaces it and falls back to the ThemeManager's current theme when
        /// given null.
        /// </summary>
        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;
        /// <summary>
        /// Per-channel history, keyed by channel name and fed by UpdateChannelData and
        /// AppendChannelData. Render draws from the request's channels rather than from these
        /// buffers. The buffers supply GetViewportInfo's data range and take MaxHistorySeconds from
        /// SetTimeHistoryMode.
        /// </summary>
        private readonly Dictionary<string, ChannelBuffer> _channelBuffers = new();
        /// <summary>
        /// Caches each series' DateTime array together with its Chart.CTime conversion.
        /// InterpolateValueAtX reuses an entry while the channel hands back the very same array
        /// instance (reference equality), and converts again when a new array arrives.
        /// </summary>
        private readonly Dictionary<string, (DateTime[] Timestamps, double[] CtimeValues)> _ctimeCache = new();
        /// <summary>
        /// The default size stays in use until the viewer reports a width and height above 50
        /// pixels.
        /// </summary>
        private int _width = 800;
        private int _height = 400;
        private WPFChartViewer? _chartViewer;
        private XYChart? _currentChart;
        private TimeRenderRequest? _lastRequest;
        /// <summary>
        /// Pixel x positions of the track-line cursors: index 0 is cursor 1 and index 1 is cursor
        /// 2. Because these are pixels, not data values, a later Render with a different time range
        /// keeps a cursor at the same pixel while it reads a different time.
        /// </summary>
        private List<int> _trackLinePos = new();
        /// <summary>
        /// Index of the cursor dragged through OnChartMouseDown and OnChartMouseMove, or -1 when
        /// none is. The handlers attached in Initialize use _isDraggingCursor and _nearestTrackLine
        /// instead.
        /// </summary>
        private int _draggingCursor = -1;
        private double _maxHistorySeconds = 60;
        private bool _autoScroll = true;
        private double _windowSeconds = 5;
        /// <summary>
        /// Time of the last single click, used for the 300 ms double-click test. DateTime.MinValue
        /// makes the next click count as a single click.
        /// </summary>
        private DateTime _lastClickTime = DateTime.MinValue;
        private int _nearestTrackLine = -1;
        private ScrollBar? _scrollBar;
        private string? _chartId;
        /// <summary>
        /// Set while UpdateScrollbarViewport writes the scrollbar. OnScrollbarValueChanged then
        /// ignores its own echo instead of pushing the value back into the viewer.
        /// </summary>
        private bool _isUpdatingScrollbar;
        private bool _isZoomModeActive;
        private bool _isDisposed;
        private readonly object _conversionLock = new object();
        /// <summary>
        /// Scratch array for ConvertTimestampsOptimized. It grows on demand and is guarded by
        /// _conversionLock.
        /// </summary>
        private double[] _conversionBuffer = new double[10000];
        private bool _isInitialized = false;
        /// <summary>
        /// Half-width in pixels of the zone around a cursor line that counts as hitting it.
        /// </summary>
        private const int CURSOR_HIT_TOLERANCE = 8;
        private bool _isTimeHistoryMode = false;
        /// <summary>
        /// Visible time span in chart time. ConfigureChartDirectorViewport overwrites it on every
        /// Render, and AutoScaleAllAxes uses it to keep only the points in view.
        /// </summary>
        private double _viewportStart = 0;
        private double _viewportEnd = 0;
        private const int DOUBLE_CLICK_MS = 300;
        /// <summary>
        /// Signed offset (mouse x minus cursor pixel) taken when a drag starts. Subtracting it
        /// while dragging stops the line from jumping under the pointer.
        /// </summary>
        private int _nearestDistance;
        private bool _isDraggingCursor = false;
        /// <summary>
        /// Extra left (y3) and right (y4) axes of the current chart. DrawChannels resets them on
        /// every render because each Render builds a new chart.
        /// </summary>
        private Axis? _y3Axis;
        private Axis? _y4Axis;

        public ChartRenderType RenderType => ChartRenderType.TimeHistory;
        public bool IsInitialized => _isInitialized;

        public void SetChartId(string chartId)
        {
            _chartId = chartId;
            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟠 Renderer.ChartId défini: {_chartId}");
        }
        /// <summary>
        /// Throws until SetChartId has been called. The private notification paths read _chartId
        /// directly and may send null.
        /// </summary>
        public string ChartId => _chartId ?? throw new InvalidOperationException("ChartId non initialisé");

        /// <summary>
        /// Builds a CursorDeltaData from two cursor readings. The "x" entry holds each cursor's x
        /// value, and the other entries map a channel name to its value. DeltaX and the per-channel
        /// deltas are cursor 2 minus cursor 1. For example, x0=10 and x1=12.5 give DeltaX=2.5, and
        /// channel A at 3 then 5 gives a delta of 2. The method returns without raising anything
        /// when either log lacks "x".
        /// </summary>
        private void NotifyCursorDeltas(Dictionary<string, double> log0, Dictionary<string, double> log1)
        {
            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 NotifyCursorDeltas DÉBUT");
            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 log0 keys: {string.Join(",", log0.Keys)}");
            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 log1 keys: {string.Join(",", log1.Keys)}");

            if (!log0.TryGetValue("x", out double x0))
            {
                DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer", $"🟢 ERREUR: x manquant dans log0");
                return;
            }

            if (!log1.TryGetValue("x", out double x1))
            {
                DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer", $"🟢 ERREUR: x manquant dans log1");
                return;
            }

            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 x0={x0:F4}, x1={x1:F4}");

            CursorDeltaData deltaData = new CursorDeltaData
            {
                ChartId = _chartId,
                Cursor1X = x0,
                Cursor2X = x1,
                DeltaX = x1 - x0
            };

            foreach (var kvp in log0)
            {
                if (kvp.Key != "x")
                {
                    deltaData.Cursor1Values[kvp.Key] = kvp.Value;
                }
            }

            foreach (var kvp in log1)
            {
                if (kvp.Key != "x")
                {
                    deltaData.Cursor2Values[kvp.Key] = kvp.Value;
                }
            }

            // Channel deltas are computed just for names present in both readings. A channel read
            // by one cursor alone appears in its values map but gets no delta.
            foreach (var kvp in deltaData.Cursor2Values)
            {
                if (deltaData.Cursor1Values.TryGetValue(kvp.Key, out double val1))
                {
                    deltaData.ChannelDeltas[kvp.Key] = kvp.Value - val1;
                }
            }

            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 ChartId={_chartId}");
            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 Cursor1Values count={deltaData.Cursor1Values.Count}");
            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 Listeners={CursorDeltasChanged?.GetInvocationList().Length ?? 0}");

            // Raised synchronously on the caller's thread, which is the mouse handler or the
            // render in progress.
            CursorDeltasChanged?.Invoke(this, deltaData);

            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"🟢 NotifyCursorDeltas FIN - Événement émis");
        }

        /// <summary>
        /// Reads the chart at a cursor pixel. The x value snaps to the nearest plotted x through
        /// getNearestXValue. Channel values are then interpolated from the request's own timestamp
        /// arrays, not from the chart layers, so a channel without Timestamps gets no entry.
        /// Returns null before the first Render.
        /// </summary>
        private Dictionary<string, double>? GetCursorLog(int pixelX)
        {
            if (_currentChart == null || _lastRequest == null)
                return null;

            Dictionary<string, double> log = new Dictionary<string, double>();

            double timeValue = _currentChart.getNearestXValue(pixelX);
            log["x"] = timeValue;

            List<TimeChannelData>? visibleChannels = _lastRequest?.Channels?.Where(ch => ch.IsVisible && ch.HasData).ToList();
            if (visibleChannels != null)
            {
                foreach (TimeChannelData ch in visibleChannels)
                {
                    double? interpolatedValue = InterpolateValueAtX(ch, timeValue);
                    if (interpolatedValue.HasValue)
                    {
                        log[ch.Name] = interpolatedValue.Value;
                    }
                }
            }

            return log;
        }

        /// <summary>
        /// Drag handler for the _draggingCursor path. The line follows the raw mouse x clamped to
        /// the plot area, with no grab offset. It redraws the dynamic layer and publishes deltas
        /// while both cursors are shown.
        /// </summary>
        private void OnChartMouseMove(object sender, MouseEventArgs e)
        {
            if (_draggingCursor < 0)
                return;

            if (_currentChart == null || _chartViewer == null)
                return;

            int mouseX = (int)e.GetPosition(_chartViewer).X;
            PlotArea plotArea = _currentChart.getPlotArea();

            mouseX = Math.Max(plotArea.getLeftX(), Math.Min(mouseX, plotArea.getRightX()));
            _trackLinePos[_draggingCursor] = mouseX;

            if (_lastRequest != null)
            {
                DrawTrackLineCursors(_lastRequest);
                _chartViewer.updateDisplay();

                if (_trackLinePos.Count >= 2 && _lastRequest.ShowCursor1 && _lastRequest.ShowCursor2)
                {
                    Dictionary<string, double>? log0 = GetCursorLog(_trackLinePos[0]);
                    Dictionary<string, double>? log1 = GetCursorLog(_trackLinePos[1]);
                    if (log0 != null && log1 != null)
                    {
                        NotifyCursorDeltas(log0, log1);
                    }
                }
            }
        }

        /// <summary>
        /// Turning zoom mode on while a cursor holds the mouse releases the capture and ends the
        /// drag, so the viewer's own zoom handling gets the following events. The cursor handlers
        /// also return early while zoom mode is active.
        /// </summary>
        public void SetZoomModeActive(bool isActive)
        {
            _isZoomModeActive = isActive;

            if (_isZoomModeActive && _chartViewer != null && _chartViewer.IsMouseCaptured)
            {
                _chartViewer.ReleaseMouseCapture();
                _isDraggingCursor = false;
                _nearestTrackLine = -1;
            }

            DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer", $"🔄 Mode Zoom: {isActive}");
        }

        public event EventHandler<ChartMouseEventArgs>? MouseMoved;
        public event EventHandler<ChartMouseEventArgs>? MouseClicked;
        public event EventHandler<ChartMouseEventArgs>? MouseDoubleClicked;
        public event EventHandler<AxisDoubleClickEventArgs>? XAxisDoubleClicked;
        public event EventHandler<AxisDoubleClickEventArgs>? YAxisDoubleClicked;
        public event EventHandler<ViewPortChangedEventArgs>? ViewPortChanged;
        public event EventHandler<CursorDeltaData>? CursorDeltasChanged;

        /// <summary>
        /// The new theme shows on the next cursor redraw. The chart is not rebuilt here.
        /// </summary>
        public void ApplyChartTheme(ChartTheme theme) => _currentTheme = theme ?? ThemeManager.Instance.CurrentChartTheme;

        // ════════════════════════════════════════════════════════════════════════
        // INITIALISATION
        // ════════════════════════════════════════════════════════════════════════

        public void Initialize(FrameworkElement container)
        {
            if (container == null)
                throw new ArgumentNullException(nameof(container));

            if (container is WPFChartViewer chartViewer)
            {
                _chartViewer = chartViewer;

                _chartViewer.MouseDown += OnChartMouseDownForCursors;
                _chartViewer.MouseMove += OnChartMouseMoveForCursors;
                _chartViewer.MouseUp += OnChartMouseUpForCursors;

                _chartViewer.MouseWheelZoomRatio = 1.1;
                _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
                _chartViewer.ScrollDirection = WinChartDirection.Horizontal;
                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;

                if (_chartViewer.ActualWidth > 50 && _chartViewer.ActualHeight > 50)
                {
                    _width = (int)_chartViewer.ActualWidth;
                    _height = (int)_chartViewer.ActualHeight;
                }

                _isInitialized = true;
                DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer",
                    $"✅ Initialisé ({_width}x{_height}) - Rendu géré par ViewModel uniquement");
            }
            else
            {
                throw new InvalidOperationException($"Container doit être un WPFChartViewer, reçu: {container.GetType().Name}");
            }
        }

        /// <summary>
        /// Starts a cursor drag. Right clicks are ignored. A double click on an axis band is
        /// consumed first. Zoom mode and clicks outside the plot area leave the event to
        /// ChartDirector. Among the shown cursors, the closest one within tolerance wins. For
        /// example, with cursors at 200 and 206 and a click at 204, cursor 1 gives |4|&lt;9 and
        /// then cursor 2 gives |-2|&lt;4, so cursor 2 is grabbed with _nearestDistance=-2.
        /// </summary>
        private void OnChartMouseDownForCursors(object sender, MouseButtonEventArgs e)
        {
            if (_currentChart == null || _chartViewer == null)
                return;

            if (e.ChangedButton == MouseButton.Right)
                return;

            Point mousePos = e.GetPosition(_chartViewer);
            int mouseX = (int)mousePos.X;
            int mouseY = (int)mousePos.Y;

            if (e.ClickCount == 2)
            {
                if (DetectAxisDoubleClick(mouseX, mouseY))
                {
                    e.Handled = true;
                    return;
                }
            }

            if (_isZoomModeActive)
                return;

            if (!_chartViewer.IsMouseOnPlotArea)
                return;

            _nearestTrackLine = -1;
            // Starting one past the tolerance means the strict < test below accepts a cursor at
            // most 8 pixels away.
            _nearestDistance = CURSOR_HIT_TOLERANCE + 1;

            for (int i = 0; i < _trackLinePos.Count; i++)
            {
                bool isCursor1 = (i == 0 && _lastRequest?.ShowCursor1 == true);
                bool isCursor2 = (i == 1 && _lastRequest?.ShowCursor2 == true);

                if ((isCursor1 || isCursor2) && Math.Abs(mouseX - _trackLinePos[i]) < Math.Abs(_nearestDistance))
                {
                    _nearestTrackLine = i;
                    _nearestDistance = mouseX - _trackLinePos[i];
                }
            }

            if (_nearestTrackLine >= 0)
            {
                // Capturing the mouse keeps move and up events coming to the viewer when the
                // pointer leaves it mid-drag.
                _isDraggingCursor = true;
                _chartViewer.CaptureMouse();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Hit-tests the axis bands. The X band is the plot width down to 50 pixels below the plot
        /// bottom, and it is checked first. The Y band runs from the viewer's left edge to the
        /// plot's left edge over the plot height, so the right-hand axes are outside both bands.
        /// The X event carries _windowSeconds as DataValue, and the Y event carries the primary Y
        /// axis value at the click, or 0 if ChartDirector throws.
        /// </summary>
        private bool DetectAxisDoubleClick(int mouseX, int mouseY)
        {
            if (_currentChart == null)
                return false;

            PlotArea plotArea = _currentChart.getPlotArea();

            int xAxisTop = plotArea.getBottomY();
            int xAxisBottom = plotArea.getBottomY() + 50;
            int xAxisLeft = plotArea.getLeftX();
            int xAxisRight = plotArea.getRightX();

            if (mouseY >= xAxisTop && mouseY <= xAxisBottom &&
                mouseX >= xAxisLeft && mouseX <= xAxisRight)
            {
                DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer",
                    $"🖱️ Double-clic sur l'axe X détecté à ({mouseX}, {mouseY})");

                XAxisDoubleClicked?.Invoke(this, new AxisDoubleClickEventArgs
                {
                    AxisType = "X",
                    ClickX = mouseX,
                    ClickY = mouseY,
                    DataValue = _windowSeconds
                });

                return true;
            }

            int yAxisLeft = 0;
            int yAxisRight = plotArea.getLeftX();
            int yAxisTop = plotArea.getTopY();
            int yAxisBottom = plotArea.getBottomY();

            if (mouseX >= yAxisLeft && mouseX <= yAxisRight &&
                mouseY >= yAxisTop && mouseY <= yAxisBottom)
            {
                DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer",
                    $"🖱️ Double-clic sur l'axe Y détecté à ({mouseX}, {mouseY})");

                double yDataValue = 0;
                try
                {
                    yDataValue = _currentChart.getYValue(mouseY);
                }
                catch { }

                YAxisDoubleClicked?.Invoke(this, new AxisDoubleClickEventArgs
                {
                    AxisType = "Y",
                    ClickX = mouseX,
                    ClickY = mouseY,
                    DataValue = yDataValue
                });

                return true;
            }

            return false;
        }

        /// <summary>
        /// While dragging with the left button held, the grabbed cursor follows the mouse minus the
        /// grab offset, clamped to the plot area, and the deltas are republished. Without a drag,
        /// hovering within tolerance of a shown cursor switches the pointer to a horizontal resize
        /// arrow.
        /// </summary>
        private void OnChartMouseMoveForCursors(object sender, MouseEventArgs e)
        {
            if (_isZoomModeActive)
                return;

            if (_currentChart == null || _lastRequest == null)
                return;

            Point mousePos = e.GetPosition(_chartViewer);
            int mouseX = (int)mousePos.X;
            int mouseY = (int)mousePos.Y;
            PlotArea plotArea = _currentChart.getPlotArea();

            bool mouseInPlotArea = mouseX >= plotArea.getLeftX() && mouseX <= plotArea.getRightX() &&
                                   mouseY >= plotArea.getTopY() && mouseY <= plotArea.getBottomY();

            if (_isDraggingCursor && _nearestTrackLine >= 0 && e.LeftButton == MouseButtonState.Pressed)
            {
                int newLineX = Math.Min(plotArea.getRightX(), Math.Max(plotArea.getLeftX(), mouseX - _nearestDistance));

                // Guards the index in case _trackLinePos was rebuilt, for example by
                // DrawTrackLineCursors, while a drag was in progress.
                if (_nearestTrackLine < _trackLinePos.Count)
                {
                    _trackLinePos[_nearestTrackLine] = newLineX;

                    DrawTrackLineCursors(_lastRequest);
                    _chartViewer.updateDisplay();

                    if (_lastRequest.ShowCursor1 && _lastRequest.ShowCursor2 && _trackLinePos.Count >= 2)
                    {
                        Dictionary<string, double>? log0 = GetCursorLog(_trackLinePos[0]);
                        Dictionary<string, double>? log1 = GetCursorLog(_trackLinePos[1]);
                        if (log0 != null && log1 != null)
                        {
                            NotifyCursorDeltas(log0, log1);
                        }
                    }
                }

                e.Handled = true;
            }
            else if (!_isDraggingCursor && mouseInPlotArea)
            {
                bool nearCursor = false;
                for (int i = 0; i < _trackLinePos.Count; i++)
                {
                    bool isCursor1 = (i == 0 && _lastRequest.ShowCursor1);
                    bool isCursor2 = (i == 1 && _lastRequest.ShowCursor2);

                    if ((isCursor1 || isCursor2) && Math.Abs(mouseX - _trackLinePos[i]) <= CURSOR_HIT_TOLERANCE)
                    {
                        nearCursor = true;
                        break;
                    }
                }

                if (!_isZoomModeActive)
                {
                    _chartViewer.Cursor = nearCursor ? Cursors.SizeWE : Cursors.Arrow;
                }
            }
        }

        /// <summary>
        /// Ends a drag begun in OnChartMouseDownForCursors and gives the mouse back. It does
        /// nothing in zoom mode, so SetZoomModeActive has to end any drag itself.
        /// </summary>
        private void OnChartMouseUpForCursors(object sender, MouseButtonEventArgs e)
        {
            if (_isZoomModeActive)
                return;

            if (_isDraggingCursor)
            {
                _isDraggingCursor = false;
                _nearestTrackLine = -1;
                _chartViewer.ReleaseMouseCapture();
                e.Handled = true;
            }
        }

        /// <summary>
        /// Forcibly ends any drag and hands the mouse back to ChartDirector. It also sets the
        /// pointer to Cursors.Arrow.
        /// </summary>
        public void RestoreChartDirectorControl()
        {
            if (_chartViewer == null)
                return;

            if (_chartViewer.IsMouseCaptured)
            {
                _chartViewer.ReleaseMouseCapture();
            }

            _isDraggingCursor = false;
            _nearestTrackLine = -1;
            _chartViewer.Cursor = Cursors.Arrow;

            DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                "✅ Contrôle de la souris restauré à ChartDirector");
        }

        // ════════════════════════════════════════════════════════════════════════
        // DESSIN ET RENDU
        // ════════════════════════════════════════════════════════════════════════

        public void Clear()
        {
            if (_chartViewer != null)
            {
                _chartViewer.Chart = null;
            }
            _currentChart = null;
            DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer", "Graphique effacé");
        }

        /// <summary>
        /// Writes the last built chart to filePath through makeChart, which picks the image type
        /// from the file name's extension. It returns false when no chart exists or writing throws.
        /// </summary>
        public bool Export(string filePath, string format = "png")
        {
            if (_currentChart == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "TimeChartDirectorRenderer", "Aucun graphique à exporter");
                return false;
            }

            try
            {
                _currentChart.makeChart(filePath);
                DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer", $"✅ Graphique exporté: {filePath}");
                return true;
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer", $"❌ Erreur export: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Sizes of 50 or less are ignored. Render overwrites the size from the viewer whenever the
        /// viewer is larger than 50×50, so this value matters mainly before the viewer is laid out.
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
        /// Builds and shows a new chart for the request. A request with no visible channel that has
        /// data is drawn as a placeholder and reported as successful with 0 points before IsValid
        /// runs. Otherwise it lays out the plot, axes and layers, draws the cursors and returns the
        /// x range and primary Y range. Exceptions are caught and returned as a failed result, and
        /// _lastRequest is stored even then.
        /// </summary>
        public RenderResult Render(TimeRenderRequest request)
        {
            if (request == null)
                return RenderResult.Failed("Request est null");

            if (!_isInitialized || _chartViewer == null)
                return RenderResult.Failed("Renderer non initialisé");

            Stopwatch sw = Stopwatch.StartNew();

            try
            {
                // Stored first because the cursor handlers, SetYAxisLimits and SetViewportPosition
                // read the last request after Render returns.
                _lastRequest = request;
                _isTimeHistoryMode = request.IsTimeHistoryMode;
                _maxHistorySeconds = request.MaxHistorySeconds;
                _windowSeconds = request.WindowSeconds;
                _autoScroll = request.AutoScrollX;

                DebugHelper.Log(
                    DebugLevel.Debug,
                    "TimeChartDirectorRenderer",
                    $"🎨 Render: IsTimeHistory={_isTimeHistoryMode}, " +
                    $"MaxHistory={_maxHistorySeconds}s ({_maxHistorySeconds / 3600:F1}h), " +
                    $"Window={_windowSeconds}s ({_windowSeconds / 3600:F2}h)");

                UpdateSizeFromViewer();

                int width = Math.Max(_width, 100);
                int height = Math.Max(_height, 100);

                // A fresh chart each time discards the previous layers, marks and dynamic-layer
                // drawing, so nothing from the last frame needs to be removed.
                _currentChart = new XYChart(width, height);
                _currentChart.setBackground(
                    ToChartDirectorColor(request.BackgroundColor),
                    ToChartDirectorColor(request.BackgroundColor),
                    0);

                bool hasVisibleData = request.Channels != null &&
                                      request.Channels.Any(ch => ch.IsVisible && ch.HasData);

                if (!hasVisibleData)
                {
                    DrawEmptyChart(width, height, request);
#pragma warning disable CA1416
                    _chartViewer.Chart = _currentChart;
#pragma warning restore CA1416
                    sw.Stop();
                    return RenderResult.Successful(0, sw.ElapsedMilliseconds, null);
                }

                if (!request.IsValid(out string error))
                {
                    DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer", $"🔴 IsValid=False: {error}");
                    return RenderResult.Failed(error);
                }

                if (!string.IsNullOrEmpty(request.Title) && !request.DisableBuiltInLegend)
                {
                    _currentChart.addTitle(
                        request.Title,
                        "Arial",
                        9,
                        ToChartDirectorColor(request.TextColor),
                        ToChartDirectorColor(request.BackgroundColor));
                }

                AxisMargins margins = CalculateDynamicMargins(request);

                int left = margins.Left;
                int right = margins.Right;
                // Fixed top and bottom margins leave room for the cursor arrows above the plot and
                // the time labels below it. With an 800×400 viewer and Y1 alone (left 55, right
                // 25) the plot is 720×345.
                int top = 20;
                int bottom = 35;

                int plotWidth = width - left - right;
                int plotHeight = height - top - bottom;

                if (plotWidth < 50) plotWidth = 50;
                if (plotHeight < 50) plotHeight = 50;

                // When the grid is hidden, both grid colours are made transparent rather than
                // leaving the grid lines out.
                int gridColor = request.ShowGrid
                    ? ToChartDirectorColor(request.GridColor)
                    : Chart.Transparent;

                int axisColor = ToChartDirectorColor(request.AxisColor);

                _currentChart.setPlotArea(left, top, plotWidth, plotHeight,
                    ToChartDirectorColor(request.PlotAreaColor),
                    -1,
                    axisColor,
                    gridColor,
                    gridColor);

                // Clipping keeps spline segments that run outside the Y scale from being drawn
                // over the margins.
                _currentChart.setClipping();

                // The order matters here. The viewport sets the date scale before the axes are
                // styled. DrawChannels runs after ConfigureModernAxes, so its per-axis Y colours
                // replace the ones set there. Cursors come last because DrawTrackLine reads the
                // layers that DrawChannels added.
                ConfigureChartDirectorViewport(request);
                ConfigureModernAxes(request, margins);
                ConfigureXAxisFormat(request);
                DrawChannels(request, margins);

                if (request.ShowCursor1 || request.ShowCursor2)
                {
                    DrawTrackLineCursors(request);
                }

#pragma warning disable CA1416
                _chartViewer.Chart = _currentChart;
#pragma warning restore CA1416

                // Rendering can change the viewport fractions, so the scrollbar thumb is
                // resynchronised after the new chart is assigned.
                UpdateScrollbarViewport();

                sw.Stop();

                // Bounds come from the x axis and the primary Y axis. Ranges on y2, y3 and y4 are
                // not reported.
                ChartBounds? bounds = new ChartBounds
                {
                    XMin = _currentChart.xAxis().getMinValue(),
                    XMax = _currentChart.xAxis().getMaxValue(),
                    YMin = _currentChart.yAxis().getMinValue(),
                    YMax = _currentChart.yAxis().getMaxValue()
                };

                DebugHelper.Log(
                    DebugLevel.Debug,
                    "TimeChartDirectorRenderer",
                    $"✅ Rendu: {request.TotalPoints} pts, {width}x{height}, {sw.ElapsedMilliseconds}ms, " +
                    $"XRange=[{bounds.XMin:F4} → {bounds.XMax:F4}]");

                return RenderResult.Successful(request.TotalPoints, sw.ElapsedMilliseconds, bounds);
            }
            catch (Exception ex)
            {
                sw.Stop();
                DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer", $"❌ Erreur rendu: {ex.Message}");
                return RenderResult.Failed(ex.Message);
            }
        }

        /// <summary>
        /// Placeholder layout with fixed margins (left 55, top 20, right 25, bottom 35) and nominal
        /// scales of -1..1 and 0..1, so the empty plot still shows axes and grid in the request's
        /// colours, with a centred "No data available" text.
        /// </summary>
        private void DrawEmptyChart(int width, int height, TimeRenderRequest request)
        {
            _ = ToChartDirectorColor(request.BackgroundColor);
            int plotAreaColor = ToChartDirectorColor(request.PlotAreaColor);
            int gridColor = request.ShowGrid
                ? ToChartDirectorColor(request.GridColor)
                : Chart.Transparent;
            int axisColor = ToChartDirectorColor(request.AxisColor);
            int textColor = ToChartDirectorColor(request.TextColor);

            _currentChart!.setPlotArea(55, 20, width - 80, height - 55,
                plotAreaColor,
                -1,
                axisColor,
                gridColor,
                gridColor);
            _currentChart.yAxis().setLinearScale(-1, 1);
            _currentChart.xAxis().setLinearScale(0, 1);

            _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, textColor);

            _currentChart.addText(width / 2, height / 2,
                "No data available", "Arial", 12, textColor, Chart.Center);
        }

        /// <summary>
        /// Styles the x, primary and secondary Y axes in the request's colours. The Y title is set
        /// when at most one Y axis is in use. With several axes stacked on the left, the title is
        /// left off.
        /// </summary>
        private void ConfigureModernAxes(TimeRenderRequest request, AxisMargins margins)
        {
            int axisColor = ToChartDirectorColor(request.AxisColor);
            int textColor = ToChartDirectorColor(request.TextColor);

            _currentChart!.xAxis().setColors(axisColor, textColor, textColor);
            _currentChart.xAxis().setLabelStyle("Arial", 8, textColor);
            _currentChart.xAxis().setTickLength(4, 2);

            if (!string.IsNullOrEmpty(request.XAxisTitle))
            {
                _currentChart.xAxis().setTitle(request.XAxisTitle, "Arial", 8, textColor);
            }

            _currentChart.yAxis().setColors(axisColor, textColor, textColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, textColor);
            _currentChart.yAxis().setTickLength(4, 2);

            if (!string.IsNullOrEmpty(request.YAxisTitle) && !margins.HasMultipleAxes)
            {
                _currentChart.yAxis().setTitle(request.YAxisTitle, "Arial", 8, textColor);
            }

            _currentChart.yAxis2().setColors(axisColor, textColor, textColor);
            _currentChart.yAxis2().setLabelStyle("Arial", 8, textColor);
            _currentChart.yAxis2().setTickLength(4, 2);
        }
        // ════════════════════════════════════════════════════════════════════════
        // GESTION DES DONNÉES
        // ════════════════════════════════════════════════════════════════════════

        public void UpdateChannelData(string channelName, double[] timestamps, double[] values)
        {
            if (string.IsNullOrEmpty(channelName) || timestamps == null || values == null)
                return;

            if (!_channelBuffers.ContainsKey(channelName))
            {
                _channelBuffers[channelName] = new ChannelBuffer(_maxHistorySeconds);
            }

            _channelBuffers[channelName].SetData(timestamps, values);
        }

        /// <summary>
        /// Adds points to the end of the channel's buffer and trims it. The timestamps are expected
        /// in ascending order, because trimming scans from the front.
        /// </summary>
        public void AppendChannelData(string channelName, double[] timestamps, double[] values)
        {
            if (string.IsNullOrEmpty(channelName) || timestamps == null || values == null)
                return;

            if (!_channelBuffers.ContainsKey(channelName))
            {
                _channelBuffers[channelName] = new ChannelBuffer(_maxHistorySeconds);
            }

            _channelBuffers[channelName].Append(timestamps, values);
        }

        public void RemoveChannel(string channelName)
        {
            if (_channelBuffers.ContainsKey(channelName))
            {
                _channelBuffers.Remove(channelName);
            }
        }

        /// <summary>
        /// Also empties the chart-time cache, so the next interpolation converts timestamps again.
        /// </summary>
        public void ClearAllChannels()
        {
            _channelBuffers.Clear();
            _ctimeCache.Clear();
        }

        // ════════════════════════════════════════════════════════════════════════
        // GESTION DE LA VUE (VIEWPORT)
        // ════════════════════════════════════════════════════════════════════════

        public void SetTimeRange(double startTime, double endTime)
        {
            _viewportStart = startTime;
            _viewportEnd = endTime;
            _autoScroll = false;
            SetViewerViewport();
        }

        /// <summary>
        /// Each render reads the viewport back from the viewer, so the stored range is set there
        /// as fractions of the viewer's full range.
        /// </summary>
        private void SetViewerViewport()
        {
            if (_chartViewer == null)
                return;

            // For example, a full range of 1000..1100 with start 1020 and end 1030 gives
            // ViewPortLeft 0.2 and ViewPortWidth 0.1. The fractions are not clamped, and a zero or
            // negative full range leaves the viewport as it was.
            double fullStart = _chartViewer.getValueAtViewPort("x", 0);
            double fullRange = _chartViewer.getValueAtViewPort("x", 1) - fullStart;
            if (fullRange > 0)
            {
                _chartViewer.ViewPortLeft = (_viewportStart - fullStart) / fullRange;
                _chartViewer.ViewPortWidth = (_viewportEnd - _viewportStart) / fullRange;
            }
        }

        /// <summary>
        /// Render overwrites both values from the request, so they hold until the next render.
        /// </summary>
        public void SetAutoScroll(bool enabled, double windowSeconds = 5.0)
        {
            _autoScroll = enabled;
            _windowSeconds = windowSeconds;
        }

        /// <summary>
        /// Edits the last request in place, so the limits take effect on the next Render of that
        /// request. Before the first Render this does nothing.
        /// </summary>
        public void SetYAxisLimits(double min, double max, bool autoScale = true)
        {
            if (_lastRequest != null)
            {
                _lastRequest.YMin = min;
                _lastRequest.YMax = max;
                _lastRequest.AutoScaleY = autoScale;
            }
        }

        /// <summary>
        /// Reports the stored viewport and the time range covered by the buffers. With no buffers
        /// both data ends are 0. A buffer with no points reports 0 for its MinTime and MaxTime, so
        /// it can pull DataStart down to 0 or DataEnd up to 0.
        /// </summary>
        public TimeViewportInfo GetViewportInfo()
        {
            double dataStart = double.MaxValue;
            double dataEnd = double.MinValue;

            foreach (ChannelBuffer? buffer in _channelBuffers.Values)
            {
                if (buffer.MinTime < dataStart) dataStart = buffer.MinTime;
                if (buffer.MaxTime > dataEnd) dataEnd = buffer.MaxTime;
            }

            if (dataStart == double.MaxValue) dataStart = 0;
            if (dataEnd == double.MinValue) dataEnd = 0;

            return new TimeViewportInfo
            {
                ViewportStart = _viewportStart,
                ViewportEnd = _viewportEnd,
                DataStart = dataStart,
                DataEnd = dataEnd
            };
        }

        /// <summary>
        /// Places a window of _windowSeconds starting at startTime, for example 120 with a 5 s
        /// window gives 120..125, turns auto-scroll off and re-renders at once with the last
        /// request.
        /// </summary>
        public void SetViewportPosition(double startTime)
        {
            _viewportStart = startTime;
            _viewportEnd = startTime + _windowSeconds;
            _autoScroll = false;
            SetViewerViewport();

            if (_lastRequest != null)
            {
                Render(_lastRequest);
            }
        }

        /// <summary>
        /// Updates the history limit on the existing buffers. Old points are trimmed at their next
        /// SetData or Append, not here.
        /// </summary>
        public void SetTimeHistoryMode(bool enabled, double maxHistorySeconds = 60)
        {
            _isTimeHistoryMode = enabled;
            _maxHistorySeconds = maxHistorySeconds;

            DebugHelper.Log(DebugLevel.Info, "TimeChartDirectorRenderer",
                $"🔧 SetTimeHistoryMode: enabled={enabled}, maxHistory={maxHistorySeconds}s ({maxHistorySeconds / 3600:F1}h)");

            foreach (ChannelBuffer? buffer in _channelBuffers.Values)
            {
                buffer.MaxHistorySeconds = maxHistorySeconds;
            }
        }

        /// <summary>
        /// Moves the ValueChanged subscription from the previous scrollbar to the new one and syncs
        /// its thumb at once. Passing null detaches the current scrollbar.
        /// </summary>
        public void ConfigureScrollbar(ScrollBar scrollbar)
        {
            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged -= OnScrollbarValueChanged;
            }

            _scrollBar = scrollbar;

            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged += OnScrollbarValueChanged;
                UpdateScrollbarViewport();
            }
        }

        private void ConfigureChartDirectorViewport(TimeRenderRequest request)
        {
            if (_currentChart == null || _chartViewer == null)
                return;

            // Reads the visible time span from the viewer's viewport fractions and converts it to
            // chart time. SetTimeRange and SetViewportPosition set those fractions too.
            DateTime viewportStartDateTime = Chart.NTime(_chartViewer.getValueAtViewPort("x", _chartViewer.ViewPortLeft));
            // The end is taken at ViewPortLeft + ViewPortWidth. For example, a left of 0.25 with a
            // width of 0.5 maps the three-quarter point of the viewer's full range.
            DateTime viewportEndDateTime = Chart.NTime(_chartViewer.getValueAtViewPort("x", _chartViewer.ViewPortLeft + _chartViewer.ViewPortWidth));

            _viewportStart = Chart.CTime(viewportStartDateTime);
            _viewportEnd = Chart.CTime(viewportEndDateTime);

            _currentChart.xAxis().setDateScale(viewportStartDateTime, viewportEndDateTime);

            DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                $"📐 Viewport: {viewportStartDateTime:HH:mm:ss.fff} → {viewportEndDateTime:HH:mm:ss.fff}");
        }
        public XYChart? CurrentChart => _currentChart;

        /// <summary>
        /// xValue is in chart time, because it is compared with Chart.CTime-converted timestamps.
        /// Hidden channels, channels without data and channels that interpolate to null are left
        /// out.
        /// </summary>
        public Dictionary<string, double> GetValuesAtX(double xValue)
        {
            Dictionary<string, double> values = new Dictionary<string, double>();

            if (_currentChart == null || _lastRequest?.Channels == null)
                return values;

            foreach (TimeChannelData? channel in _lastRequest.Channels.Where(ch => ch.IsVisible && ch.HasData))
            {
                double? interpolatedValue = InterpolateValueAtX(channel, xValue);
                if (interpolatedValue != null)
                {
                    values[channel.Name] = interpolatedValue.Value;
                }
            }

            return values;
        }

        /// <summary>
        /// Maps a viewer pixel to an x value on the last built chart. Returns 0 when no chart
        /// exists.
        /// </summary>
        public double PixelToDataX(int pixelX)
        {
            if (_currentChart == null)
                return 0;

            return _currentChart.getXValue(pixelX);
        }

        public int DataToPixelX(double dataX)
        {
            if (_currentChart == null)
                return 0;

            return _currentChart.getXCoor(dataX);
        }

        public (int left, int top, int right, int bottom) GetPlotAreaBounds()
        {
            if (_currentChart == null)
                return (0, 0, 0, 0);

            PlotArea plotArea = _currentChart.getPlotArea();
            return (plotArea.getLeftX(), plotArea.getTopY(), plotArea.getRightX(), plotArea.getBottomY());
        }

        /// <summary>
        /// In time-history mode the value is read as elapsed seconds, and hours are shown once it
        /// reaches one hour. For example, 3725.5 gives "01:02:05.500" and 65.25 gives "01:05.250".
        /// Otherwise units are picked by magnitude: 0.0005 gives "500.0 µs", 0.05 gives "50.000
        /// ms", 2.5 gives "2.5000 s" and 42 gives "42.00 s".
        /// </summary>
        public string FormatXValue(double xValue)
        {
            if (_isTimeHistoryMode)
            {
                TimeSpan ts = TimeSpan.FromSeconds(xValue);
                if (ts.TotalHours >= 1)
                    return $"{(int)ts.TotalHours:00}:{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
                return $"{ts.Minutes:00}:{ts.Seconds:00}.{ts.Milliseconds:000}";
            }
            else
            {
                if (Math.Abs(xValue) < 0.001)
                    return $"{xValue * 1e6:F1} µs";
                if (Math.Abs(xValue) < 0.1)
                    return $"{xValue * 1000:F3} ms";
                if (Math.Abs(xValue) < 10)
                    return $"{xValue:F4} s";
                return $"{xValue:F2} s";
            }
        }

        /// <summary>
        /// Linearly interpolates a channel at a chart-time x. The timestamps must be ascending for
        /// the binary search, and Values must be at least as long as Timestamps. Outside the data
        /// range it holds the first or last value. For example, samples (10, 1) and (20, 3) at x=15
        /// give a ratio of 0.5 and a result of 2.
        /// </summary>
        private double? InterpolateValueAtX(TimeChannelData channel, double xValue)
        {
            if (channel.Timestamps == null || channel.Values == null || channel.Timestamps.Length == 0)
                return null;

            int n = channel.Timestamps.Length;
            double[] ctimes;

            // Channels with neither SeriesId nor Name share the "unknown" entry. The reference
            // check below still stops them from reusing each other's conversions.
            string cacheKey = channel.SeriesId ?? channel.Name ?? "unknown";

            if (_ctimeCache.TryGetValue(cacheKey, out (DateTime[] Timestamps, double[] CtimeValues) cached) &&
                cached.Timestamps == channel.Timestamps)
            {
                ctimes = cached.CtimeValues;
            }
            else
            {
                ctimes = new double[n];
                for (int i = 0; i < n; i++)
                    ctimes[i] = Chart.CTime(channel.Timestamps[i]);
                _ctimeCache[cacheKey] = (channel.Timestamps, ctimes);
            }

            int index = Array.BinarySearch(ctimes, xValue);

            if (index >= 0)
                return channel.Values[index];

            // A negative result from BinarySearch is the bitwise complement of the insertion
            // point, the index of the first larger time. So index-1 and index bracket xValue.
            index = -index - 1;

            if (index == 0)
                return channel.Values[0];
            if (index >= n)
                return channel.Values[n - 1];

            double t1 = ctimes[index - 1];
            double t2 = ctimes[index];
            double v1 = channel.Values[index - 1];
            double v2 = channel.Values[index];

            // Two samples with the same time would divide by zero, so the earlier value is
            // returned instead.
            if (Math.Abs(t2 - t1) < 1e-12)
                return v1;

            double ratio = (xValue - t1) / (t2 - t1);
            return v1 + ratio * (v2 - v1);
        }

        private void UpdateSizeFromViewer()
        {
            if (_chartViewer == null)
                return;

            double actualWidth = _chartViewer.ActualWidth;
            double actualHeight = _chartViewer.ActualHeight;

            if (actualWidth > 50 && actualHeight > 50)
            {
                _width = (int)actualWidth;
                _height = (int)actualHeight;
            }
        }

        /// <summary>
        /// Collects the distinct axis ids of the visible channels, lowercased, with null read as
        /// y1. The left margin starts at 55 and gains 45 for y3. The right margin starts at 25 and
        /// gains 45 each for y2 and y4. For example, y1+y2+y4 gives left 55, right 115 and
        /// HasMultipleAxes true. Ids other than y1..y4 count toward ActiveAxesCount but add no
        /// margin.
        /// </summary>
        private AxisMargins CalculateDynamicMargins(TimeRenderRequest request)
        {
            HashSet<string> activeAxes = request.Channels
                .Where(ch => ch.IsVisible && ch.HasData)
                .Select(ch => (ch.YAxis ?? "y1").ToLower())
                .Distinct()
                .ToHashSet();

            bool hasY1 = activeAxes.Contains("y1");
            bool hasY2 = activeAxes.Contains("y2");
            bool hasY3 = activeAxes.Contains("y3");
            bool hasY4 = activeAxes.Contains("y4");
            int axisCount = activeAxes.Count;

            int leftMargin = 55;
            int rightMargin = 25;

            if (hasY2) rightMargin += 45;
            if (hasY3) leftMargin += 45;
            if (hasY4) rightMargin += 45;

            DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                $"📐 Marges dynamiques: L={leftMargin}, R={rightMargin}, " +
                $"Axes=[Y1:{hasY1}, Y2:{hasY2}, Y3:{hasY3}, Y4:{hasY4}]");

            return new AxisMargins
            {
                Left = leftMargin,
                Right = rightMargin,
                HasY3 = hasY3,
                HasY4 = hasY4,
                HasMultipleAxes = axisCount > 1,
                ActiveAxesCount = axisCount
            };
        }

        /// <summary>
        /// Adds one spline layer per visible channel and assigns it to its Y axis, then auto-scales
        /// when the request asks for it. The extra axes are created the first time a channel needs
        /// them, so an unused axis is never added.
        /// </summary>
        private void DrawChannels(TimeRenderRequest request, AxisMargins margins)
        {
            DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer",
                $"🔴 DrawChannels: {request.Channels.Count} canaux total");
            foreach (TimeChannelData ch in request.Channels)
            {
                DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer",
                    $"🔴   '{ch.Name}' IsVisible={ch.IsVisible} HasData={ch.HasData} " +
                    $"HasPrecomputed={ch.HasPrecomputedCtimes} " +
                    $"CtimesLen={ch.CtimestampsDownsampled?.Length} " +
                    $"ValuesLen={ch.Values?.Length} " +
                    $"TimestampsLen={ch.Timestamps?.Length}");
            }
            List<TimeChannelData>? visibleChannels = request.Channels.Where(ch => ch.IsVisible && ch.HasData).ToList();
            DebugHelper.Log(DebugLevel.Error, "TimeChartDirectorRenderer",
                $"🔴 visibleChannels après filtre: {visibleChannels.Count}");
            _y3Axis = null;
            _y4Axis = null;

            if (!visibleChannels.Any())
                return;

            int textColor = ToChartDirectorColor(request.TextColor);

            int axisColor = ToChartDirectorColor(request.TextColor);
            // Extra axes are coloured as darker shades of the text colour. For example, text
            // 0xC8C8C8 gives 0x8C8C8C for y2, 0x505050 for y3 and 0x141414 for y4.
            int axisColorY2 = AdjustColorBrightness(textColor, 0.7f);
            int axisColorY3 = AdjustColorBrightness(textColor, 0.4f);
            int axisColorY4 = AdjustColorBrightness(textColor, 0.1f);

            _currentChart.yAxis().setColors(axisColor, axisColor, axisColor);
            _currentChart.yAxis().setLabelStyle("Arial", 8, axisColor);

            _currentChart.yAxis2().setColors(axisColorY2, axisColorY2, axisColorY2);
            _currentChart.yAxis2().setLabelStyle("Arial", 8, axisColorY2);

            // Offsets in pixels from the plot edge, so y3 sits outside the primary left axis and
            // y4 outside y2, inside the 45-pixel margin widening made in CalculateDynamicMargins.
            int rightAxisOffset3 = margins.HasY3 ? 45 : 0;
            int rightAxisOffset4 = margins.HasY4 ? 45 : 0;

            foreach (TimeChannelData channel in visibleChannels)
            {
                string desiredAxis = (channel.YAxis ?? "y1").ToLower();

                if (channel.Values == null || channel.Values.Length == 0) continue;

                if ((channel.CtimestampsDownsampled == null || channel.CtimestampsDownsampled.Length == 0) &&
                    (channel.Timestamps == null || channel.Timestamps.Length == 0)) continue;

                int color = ToChartDirectorColor(channel.Color);

                // Déterminer les données à utiliser pour le rendu
                double[] xData;
                double[] yData;

                // Precomputed chart times are drawn as given. The values are assumed to line up
                // with them index by index, and no cleaning is done.
                if (channel.HasPrecomputedCtimes)
                {
                    // ▼▼▼ CHEMIN RAPIDE ▼▼▼
                    xData = channel.CtimestampsDownsampled!;
                    yData = channel.Values!;
                    DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                        $"⚡ {channel.Name}: chemin rapide {xData.Length} pts " +
                        $"(zéro Chart.CTime())");
                }
                else
                {
                    (double[] CtimestampsArray, double[] ValuesArray) = CleanAndValidateData(
                        channel.Timestamps!,
                        channel.Values!,
                        channel.Name);
                    if (CtimestampsArray.Length == 0)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "TimeChartDirectorRenderer",
                            $"⚠️ {channel.Name}: aucune donnée valide après nettoyage");
                        continue;
                    }
                    xData = CtimestampsArray;
                    yData = ValuesArray;
                }

                SplineLayer layer = _currentChart.addSplineLayer();
                layer.setLineWidth(channel.LineWidth > 0 ? channel.LineWidth : 1);
                layer.setXData(xData);
                // The channel name becomes the data set name. DrawTrackLine and DrawTrackDiff key
                // cursor readings by it, so two channels with the same name share one reading.
                layer.addDataSet(yData, color, channel.Name)
                     .setDataSymbol(Chart.NoShape);

                // Ids outside y1..y4 match no case and stay on the primary axis, which matches the
                // default group in AutoScaleAllAxes.
                switch (desiredAxis)
                {
                    case "y1":
                        break;

                    case "y2":
                        layer.setUseYAxis2();
                        break;

                    case "y3":
                        if (_y3Axis == null)
                        {
                            _y3Axis = _currentChart.addAxis(Chart.Left, rightAxisOffset3);
                            _y3Axis.setColors(axisColorY3, axisColorY3, axisColorY3);
                            _y3Axis.setLabelStyle("Arial", 7, axisColorY3);
                            _y3Axis.setTickLength(4);
                            _y3Axis.setLabelGap(1);
                        }
                        layer.setUseYAxis(_y3Axis);
                        break;

                    case "y4":
                        if (_y4Axis == null)
                        {
                            _y4Axis = _currentChart.addAxis(Chart.Right, rightAxisOffset4);
                            _y4Axis.setColors(axisColorY4, axisColorY4, axisColorY4);
                            _y4Axis.setLabelStyle("Arial", 7, axisColorY4);
                            _y4Axis.setTickLength(4);
                            _y4Axis.setLabelGap(1);
                        }
                        layer.setUseYAxis(_y4Axis);
                        break;
                }
            }

            // Runs after every layer is bound because AutoScaleAllAxes needs the y3 and y4 axis
            // objects created above.
            if (request.AutoScaleY)
            {
                AutoScaleAllAxes(visibleChannels, request);
            }
        }

        /// <summary>
        /// Converts a channel to chart-time x and y arrays ready for plotting. Points with
        /// DateTime.MinValue or a non-positive time are dropped. NaN or infinite values become
        /// Chart.NoValue breaks once a valid point exists. Timestamps going backwards are skipped.
        /// A jump longer than 100 times the typical spacing gets a NoValue break so the spline is
        /// not drawn across it. Large value jumps are logged and kept.
        /// </summary>
        private (double[], double[]) CleanAndValidateData(DateTime[] timestamps, double[] values, string channelName)
        {
            int inputLength = Math.Min(timestamps.Length, values.Length);
            if (inputLength == 0)
                return (Array.Empty<double>(), Array.Empty<double>());

            List<(double CtimeValue, double Value)> validPoints = new List<(double, double)>(inputLength);

            double previousCtime = double.MinValue;
            double previousValue = double.NaN;

            double totalDiff = 0;
            int diffCount = 0;
            // Typical spacing is the mean of the positive intervals under 10 among the first 100
            // samples, with a default of 1.0. For example, a spacing of 0.01 gives a gap threshold
            // of 1.0, and a jump of 5 inserts a break at the previous time plus 0.01.
            for (int i = 1; i < Math.Min(100, inputLength); i++)
            {
                double c1 = Chart.CTime(timestamps[i - 1]);
                double c2 = Chart.CTime(timestamps[i]);
                double diff = c2 - c1;
                if (diff > 0 && diff < 10.0)
                {
                    totalDiff += diff;
                    diffCount++;
                }
            }

            double expectedDiff = diffCount > 0 ? totalDiff / diffCount : 1.0;
            double gapThreshold = expectedDiff * 100;

            for (int i = 0; i < inputLength; i++)
            {
                double ctime = Chart.CTime(timestamps[i]);
                double value = values[i];

                if (timestamps[i] == DateTime.MinValue || ctime <= 0)
                    continue;

                // The break keeps the NaN sample's time but does not advance previousCtime, so the
                // gap and ordering checks still compare against the last valid point.
                if (double.IsNaN(value) || double.IsInfinity(value))
                {
                    if (validPoints.Count > 0)
                    {
                        validPoints.Add((ctime, Chart.NoValue));
                    }
                    continue;
                }

                if (previousCtime != double.MinValue)
                {
                    double timeDelta = ctime - previousCtime;

                    if (timeDelta < 0)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "TimeChartDirectorRenderer",
                            $"⚠️ {channelName}[{i}]: Timestamp en arrière! Δ={timeDelta:F3}s, ignoré");
                        continue;
                    }

                    if (timeDelta > gapThreshold)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                            $"📍 {channelName}[{i}]: Grand gap détecté ({timeDelta:F1}s), insertion NoValue");

                        validPoints.Add((previousCtime + expectedDiff, Chart.NoValue));
                    }
                }

                if (!double.IsNaN(previousValue))
                {
                    double valueDelta = Math.Abs(value - previousValue);
                    // The spike threshold grows with the previous value. For example, a previous
                    // value of 20 gives 300, and it is checked once more than 10 points are kept.
                    double threshold = Math.Abs(previousValue) * 10 + 100;
                    if (valueDelta > threshold && validPoints.Count > 10)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                            $"📍 {channelName}[{i}]: Spike? last={previousValue:F2}, new={value:F2}");
                    }
                }

                validPoints.Add((ctime, value));
                previousCtime = ctime;
                previousValue = value;
            }

            double[] result1 = validPoints.Select(p => p.CtimeValue).ToArray();
            double[] result2 = validPoints.Select(p => p.Value).ToArray();

            return (result1, result2);
        }

        /// <summary>
        /// Converts DateTime timestamps to chart time and returns a new array either way. Up to
        /// 1000 items are converted directly. Larger inputs go through the shared scratch buffer
        /// under the lock, which grows to twice the needed length.
        /// </summary>
        private double[] ConvertTimestampsOptimized(DateTime[] timestamps)
        {
            int n = timestamps.Length;

            if (n <= 1000)
            {
                double[] simpleResult = new double[n];
                for (int i = 0; i < n; i++)
                    simpleResult[i] = Chart.CTime(timestamps[i]);
                return simpleResult;
            }

            lock (_conversionLock)
            {
                if (_conversionBuffer.Length < n)
                    _conversionBuffer = new double[n * 2];

                for (int i = 0; i < n; i++)
                    _conversionBuffer[i] = Chart.CTime(timestamps[i]);

                double[] result = new double[n];
                Array.Copy(_conversionBuffer, result, n);
                return result;
            }
        }

        /// <summary>
        /// Mean of the positive intervals below 1 among the first 100 samples, multiplied by 10 and
        /// floored at 0.5 / 86400. With fewer than two samples, or no interval in that range, it
        /// returns the floor. length is read as the usable count of timestamps.
        /// </summary>
        private double CalculateGapThreshold(double[] timestamps, int length)
        {
            double totalDiff = 0;
            int diffCount = 0;
            int stopAt = Math.Min(100, length - 1);

            for (int i = 1; i <= stopAt; i++)
            {
                double diff = timestamps[i] - timestamps[i - 1];
                if (diff > 0 && diff < 1)
                {
                    totalDiff += diff;
                    diffCount++;
                }
            }

            if (diffCount <= 0)
                return 0.5 / 86400;

            return Math.Max((totalDiff / diffCount) * 10, 0.5 / 86400);
        }

        /// <summary>
        /// Splits parallel arrays into runs to draw separately. A NaN or infinite value ends the
        /// run and is dropped. A gap larger than the threshold, or a backwards step, ends the run
        /// and starts a new one at the current point. For example, times 0, 0.1, 0.2, 5.0 give a
        /// mean spacing of 0.1 (4.8 is excluded for being ≥1), a threshold of 1.0, and the runs [0,
        /// 0.1, 0.2] and [5.0].
        /// </summary>
        private List<ContinuousSegment> FindContinuousSegments(double[] timestamps, double[] values)
        {
            List<ContinuousSegment> segments = new List<ContinuousSegment>();

            if (timestamps == null || values == null || timestamps.Length == 0)
                return segments;

            int n = Math.Min(timestamps.Length, values.Length);
            if (n == 0)
                return segments;

            double totalDiff = 0;
            int diffCount = 0;
            for (int i = 1; i < Math.Min(100, n); i++)
            {
                double diff = timestamps[i] - timestamps[i - 1];
                if (diff > 0 && diff < 1)
                {
                    totalDiff += diff;
                    diffCount++;
                }
            }

            double gapThreshold = diffCount > 0
                ? Math.Max((totalDiff / diffCount) * 10, 0.5 / 86400)
                : 0.5 / 86400;

            List<double> currentTimestamps = new List<double>();
            List<double> currentValues = new List<double>();

            for (int i = 0; i < n; i++)
            {
                bool isInvalid = double.IsNaN(values[i]) || double.IsInfinity(values[i]);

                bool isGap = false;
                // The gap test applies only inside an open run. After an invalid value empties the
                // run, the next point starts a new run without comparing times.
                if (i > 0 && currentTimestamps.Count > 0)
                {
                    double timeDiff = timestamps[i] - timestamps[i - 1];
                    isGap = timeDiff > gapThreshold || timeDiff < 0;
                }

                if (isInvalid || isGap)
                {
                    if (currentTimestamps.Count > 0)
                    {
                        segments.Add(new ContinuousSegment
                        {
                            Timestamps = currentTimestamps.ToArray(),
                            Values = currentValues.ToArray()
                        });
                        currentTimestamps.Clear();
                        currentValues.Clear();
                    }

                    if (!isInvalid)
                    {
                        currentTimestamps.Add(timestamps[i]);
                        currentValues.Add(values[i]);
                    }
                }
                else
                {
                    currentTimestamps.Add(timestamps[i]);
                    currentValues.Add(values[i]);
                }
            }

            if (currentTimestamps.Count > 0)
            {
                segments.Add(new ContinuousSegment
                {
                    Timestamps = currentTimestamps.ToArray(),
                    Values = currentValues.ToArray()
                });
            }

            return segments;
        }

        /// <summary>
        /// Scales each 0xRRGGBB channel by factor, capped at 255. The top byte is dropped, so the
        /// result is opaque. For example, 0x804020 with 0.5 gives 0x402010.
        /// </summary>
        private int AdjustColorBrightness(int baseColor, float factor)
        {
            int r = (baseColor >> 16) & 0xFF;
            int g = (baseColor >> 8) & 0xFF;
            int b = baseColor & 0xFF;
            r = (int)Math.Min(255, r * factor);
            g = (int)Math.Min(255, g * factor);
            b = (int)Math.Min(255, b * factor);
            return (r << 16) | (g << 8) | b;
        }

        /// <summary>
        /// Groups channels by axis id and sets each axis to the min and max of the finite values
        /// inside the viewport, padded by YAutoScaleMargin (default 0.1). For example, values 2..4
        /// give a range of 2, padding of 0.2 and a scale of 1.8..4.2. A flat value of 5 gets a
        /// range of 0.5 and a scale of 4.95..5.05. With no finite value the axis becomes -1.1..1.1.
        /// </summary>
        private void AutoScaleAllAxes(List<TimeChannelData> channels, TimeRenderRequest request)
        {
            IEnumerable<IGrouping<string, TimeChannelData>> channelsByAxis = channels.GroupBy(ch => (ch.YAxis ?? "y1").ToLower());

            foreach (IGrouping<string, TimeChannelData>? group in channelsByAxis)
            {
                string axisId = group.Key;
                List<TimeChannelData> axisChannels = group.ToList();

                Axis? axis = axisId switch
                {
                    "y2" => _currentChart!.yAxis2(),
                    "y3" => _y3Axis,
                    "y4" => _y4Axis,
                    _ => _currentChart!.yAxis()
                };
                if (axis == null)
                {
                    DebugHelper.Log(DebugLevel.Warning, "TimeChartDirectorRenderer",
                        $"⚠️ Axe {axisId} est null, skip auto-scale");
                    continue;
                }

                double dataMin = double.MaxValue;
                double dataMax = double.MinValue;

                foreach (TimeChannelData channel in axisChannels)
                {
                    if (channel.Values == null) continue;

                    for (int i = 0; i < channel.Values.Length; i++)
                    {
                        // Samples beyond the end of the time array are not filtered by time, so
                        // they still count toward the min and max.
                        if (channel.HasPrecomputedCtimes && i < channel.CtimestampsDownsampled!.Length)
                        {
                            double xSec = channel.CtimestampsDownsampled[i];
                            if (xSec < _viewportStart || xSec > _viewportEnd) continue;
                        }
                        else if (channel.Timestamps != null && i < channel.Timestamps.Length)
                        {
                            double xSec = Chart.CTime(channel.Timestamps[i]);
                            if (xSec < _viewportStart || xSec > _viewportEnd) continue;
                        }

                        double value = channel.Values[i];

                        if (!double.IsNaN(value) && !double.IsInfinity(value))
                        {
                            if (value < dataMin) dataMin = value;
                            if (value > dataMax) dataMax = value;
                        }
                    }
                }

                if (dataMin == double.MaxValue || dataMax == double.MinValue)
                {
                    dataMin = -1;
                    dataMax = 1;
                }

                double range = dataMax - dataMin;
                if (range < 0.0001)
                {
                    range = Math.Abs(dataMax) > 0.0001 ? Math.Abs(dataMax) * 0.1 : 1.0;
                }

                double margin = range * (request.YAutoScaleMargin > 0 ? request.YAutoScaleMargin : 0.1);
                dataMin -= margin;
                dataMax += margin;

                axis.setLinearScale(dataMin, dataMax);

                DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                    $"📏 Axe {axisId.ToUpper()}: [{dataMin:F3}, {dataMax:F3}] ({axisChannels.Count} canaux)");
            }
        }

        private void DrawLegend(TimeRenderRequest request, int x, int y)
        {
            if (request.DisableBuiltInLegend)
                return;
        }

        /// <summary>
        /// Adds axis marks labelled C1 and C2 at the request's cursor positions, which are given in
        /// x-axis units.
        /// </summary>
        private void DrawCursors(TimeRenderRequest request)
        {
            if (request.ShowCursor1)
            {
                _currentChart!.xAxis().addMark(request.Cursor1Position,
                    ToChartDirectorColor(request.Cursor1Color), "C1");
            }

            if (request.ShowCursor2)
            {
                _currentChart!.xAxis().addMark(request.Cursor2Position,
                    ToChartDirectorColor(request.Cursor2Color), "C2");
            }
        }

        // ════════════════════════════════════════════════════════════════════════
        // VIEWPORT
        // ════════════════════════════════════════════════════════════════════════

        private void UpdateScrollbarViewport()
        {
            if (_scrollBar == null || _chartViewer == null)
                return;

            try
            {
                _isUpdatingScrollbar = true;
                _scrollBar.Value = _chartViewer.ViewPortLeft;
                _scrollBar.Maximum = Math.Max(0.001, (1 - _chartViewer.ViewPortWidth));
                _scrollBar.LargeChange = _chartViewer.ViewPortWidth;
                _scrollBar.ViewportSize = _chartViewer.ViewPortWidth;
                _scrollBar.SmallChange = _scrollBar.LargeChange * 0.1;
                _scrollBar.IsEnabled = true;
                _scrollBar.Visibility = Visibility.Visible;

                DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                    $"📜 Scrollbar: Value={_scrollBar.Value:F4}, Max={_scrollBar.Maximum:F4}, " +
                    $"ViewPortWidth={_chartViewer.ViewPortWidth:F6}");
            }
            finally
            {
                // Cleared in finally, so an exception while writing the scrollbar cannot leave
                // OnScrollbarValueChanged muted.
                _isUpdatingScrollbar = false;
            }
        }

        private int GetCursorLabelTextColor() => ToChartDirectorColor(_currentTheme.CursorLabelTextColor);

        /// <summary>
        /// Redraws the cursors on the chart's dynamic layer. initDynamicLayer clears the previous
        /// overlay, so a drag repaints only the cursors without rebuilding the layers. When fewer
        /// than two positions are stored, both are reset to one third and two thirds of the plot
        /// width. For example, a plot at left 55 and 720 wide gives 295 and 535. The result is
        /// published as deltas, or as a single cursor reading when one cursor is shown.
        /// </summary>
        private void DrawTrackLineCursors(TimeRenderRequest request)
        {
            if (_currentChart == null) return;

            _currentChart.initDynamicLayer();
            PlotArea plotArea = _currentChart.getPlotArea();

            if (_trackLinePos.Count < 2)
            {
                _trackLinePos.Clear();
                _trackLinePos.Add(plotArea.getLeftX() + plotArea.getWidth() / 3);
                _trackLinePos.Add(plotArea.getLeftX() + plotArea.getWidth() * 2 / 3);
            }

            Dictionary<string, double>[]? logs = new Dictionary<string, double>[2];

            if (request.ShowCursor1)
            {
                logs[0] = new Dictionary<string, double>();
                DrawTrackLine(_currentChart, _trackLinePos[0], logs[0], ToChartDirectorColor(request.Cursor1Color));
            }

            if (request.ShowCursor2)
            {
                logs[1] = new Dictionary<string, double>();
                DrawTrackLine(_currentChart, _trackLinePos[1], logs[1], ToChartDirectorColor(request.Cursor2Color));
            }

            if (request.ShowCursor1 && request.ShowCursor2 && logs[0] != null && logs[1] != null)
            {
                NotifyCursorDeltas(logs[0], logs[1]);
            }
            else if (request.ShowCursor1 && logs[0] != null)
            {
                NotifySingleCursor(1, logs[0]);
            }
            else if (request.ShowCursor2 && logs[1] != null)
            {
                NotifySingleCursor(2, logs[1]);
            }
        }

        /// <summary>
        /// Publishes one cursor's reading. The absent cursor's x and DeltaX are NaN, no channel
        /// deltas are filled in, and the values go into the slot matching cursorNumber.
        /// </summary>
        private void NotifySingleCursor(int cursorNumber, Dictionary<string, double> log)
        {
            if (!log.TryGetValue("x", out double x))
                return;

            CursorDeltaData deltaData = new CursorDeltaData
            {
                ChartId = _chartId,
                Cursor1X = cursorNumber == 1 ? x : double.NaN,
                Cursor2X = cursorNumber == 2 ? x : double.NaN,
                DeltaX = double.NaN
            };

            foreach (KeyValuePair<string, double> kvp in log)
            {
                if (kvp.Key != "x")
                {
                    if (cursorNumber == 1)
                        deltaData.Cursor1Values[kvp.Key] = kvp.Value;
                    else
                        deltaData.Cursor2Values[kvp.Key] = kvp.Value;
                }
            }

            CursorDeltasChanged?.Invoke(this, deltaData);
        }
        /// <summary>
        /// Draws one cursor. The line snaps to the nearest plotted x so it sits on a sample. A
        /// 12-pixel-wide arrow sits above the plot, and the x label sits under it, kept inside the
        /// chart width. For each data set, a dot and a value label are drawn where the point lies
        /// inside the plot. Labels go right of the line in the left half and left of it in the
        /// right half. The log receives "x" and one value per data set name.
        /// </summary>
        private void DrawTrackLine(XYChart c, int lineX, Dictionary<string, double> log, int cursorColor)
        {
            DrawArea d = c.getDrawArea();
            PlotArea p = c.getPlotArea();

            lineX = Math.Max(p.getLeftX(), Math.Min(lineX, p.getRightX()));

            double dataX = c.getNearestXValue(lineX);
            int nearestX = c.getXCoor(dataX);

            d.vline(p.getTopY(), p.getBottomY(), nearestX, cursorColor);

            int[] arrowX = { nearestX - 6, nearestX + 6, nearestX };
            int[] arrowY = { p.getTopY() - 10, p.getTopY() - 10, p.getTopY() };
            d.polygon(arrowX, arrowY, cursorColor, cursorColor);

            // ChartDirector format strings: clock time in time-history mode, otherwise four
            // decimals.
            string fmt = _isTimeHistoryMode ? "hh:nn:ss.ff" : "0.0000";

            string label = $"<*font,bgColor={cursorColor:x}*> {c.xAxis().getFormattedLabel(dataX, fmt)} <*/font*>";
            TTFText? t = d.text(label, "Arial Bold", 9);

            log["x"] = dataX;

            int textX = Math.Max(0, Math.Min(nearestX - (t.getWidth() / 2), c.getWidth() - t.getWidth()));
            t.draw(textX, p.getBottomY() + 4, GetCursorLabelTextColor());

            for (int i = 0; i < c.getLayerCount(); i++)
            {
                Layer layer = c.getLayerByZ(i);
                // Each layer looks up its own index for dataX, because layers carry separate x
                // arrays.
                int xIndex = layer.getXIndexOf(dataX);

                for (int j = 0; j < layer.getDataSetCount(); ++j)
                {
                    DataSet ds = layer.getDataSetByZ(j);

                    int dataColor = ds.getDataColor();
                    if (dataColor == Chart.Transparent) continue;

                    double yValue = ds.getValue(xIndex);
                    if (double.IsNaN(yValue)) continue;

                    // Points are placed on their data set's own axis, so channels on y2, y3 or y4
                    // land on their own scale.
                    int dotY = c.getYCoor(ds.getPosition(xIndex), ds.getUseYAxis());

                    if (dotY >= p.getTopY() && dotY <= p.getBottomY())
                    {
                        d.circle(nearestX, dotY, 5, 5, dataColor, dataColor);

                        string valueLabel = $"<*font,bgColor={dataColor:x}*> {c.formatValue(yValue, "{value|4}")} <*/font*>";
                        t = d.text(valueLabel, "Arial Bold", 9);

                        string? dsName = ds.getDataName() ?? $"Ch{j}";
                        log[dsName] = yValue;

                        int textColor = GetCursorLabelTextColor();
                        if (nearestX <= (p.getLeftX() + p.getRightX()) / 2)
                            t.draw(nearestX + 7, dotY, textColor, Chart.Left);
                        else
                            t.draw(nearestX - 7, dotY, textColor, Chart.Right);
                    }
                }
            }
        }

        /// <summary>
        /// Builds a panel at the top right of the plot. ΔX is shown in ms below one and in s
        /// otherwise, for example 0.0125 gives "12.50 ms". Each data set read by both cursors gets
        /// y1 - y0. Names longer than 10 characters are cut to 8 plus "..". Names sit in a left
        /// block and values in a right-aligned block.
        /// </summary>
        private void DrawTrackDiff(XYChart c, Dictionary<string, double>? log0, Dictionary<string, double>? log1)
        {
            if (log0 == null || log1 == null)
                return;

            if (!log0.TryGetValue("x", out double x0) || !log1.TryGetValue("x", out double x1))
                return;

            string bgColor = _currentTheme.CursorDiffBgColor.ToString("X6");
            int textColor = ToChartDirectorColor(_currentTheme.CursorDiffTextColor);

            System.Text.StringBuilder namesBuilder = new System.Text.StringBuilder();
            System.Text.StringBuilder valuesBuilder = new System.Text.StringBuilder();

            double tempx = x1 - x0;
            namesBuilder.Append("ΔX: ");

            if (Math.Abs(tempx) < 1.0)
            {
                valuesBuilder.Append((tempx * 1000.0).ToString("F2"));
                valuesBuilder.Append(" ms");
            }
            else
            {
                valuesBuilder.Append(tempx.ToString("F4"));
                valuesBuilder.Append(" s");
            }

            for (int i = 0; i < c.getLayerCount(); ++i)
            {
                Layer layer = c.getLayerByZ(i);

                for (int j = 0; j < layer.getDataSetCount(); ++j)
                {
                    string? dsName = layer.getDataSet(j).getDataName() ?? $"Ch{j}";

                    if (log0.TryGetValue(dsName, out double y0) &&
                        log1.TryGetValue(dsName, out double y1))
                    {
                        string name = dsName.Length > 10 ? dsName.Substring(0, 8) + ".." : dsName;
                        namesBuilder.Append("\nΔ");
                        namesBuilder.Append(name);
                        namesBuilder.Append(": ");

                        valuesBuilder.Append("\n");
                        valuesBuilder.Append(c.formatValue(y1 - y0, "{value|4}"));
                    }
                }
            }

            string label = "<*block,bgColor=" + bgColor + ",margin=4*>" +
                           $"<*block*>{namesBuilder}<*/*>" +
                           $"<*block,halign=right*>{valuesBuilder}<*/*><*/*>";

            TTFText? t = c.getDrawArea().text(label, "Arial", 9);
            t.draw(c.getPlotArea().getRightX() - t.getWidth() - 5, c.getPlotArea().getTopY() + 5, textColor);
        }

        /// <summary>
        /// Returns the data x under cursor 1's pixel on the current chart, snapped to the nearest
        /// plotted x. Returns null when cursor 1 is hidden, unset or no chart exists.
        /// </summary>
        public double? GetCursor1DataX()
        {
             if (_trackLinePos.Count < 1 || _lastRequest == null || !_lastRequest.ShowCursor1)
                 return null;

             if (_currentChart == null)
                 return null;

             int pixelX = _trackLinePos[0];
             return _currentChart.getNearestXValue(pixelX);
        }

        public double? GetCursor2DataX()
        {
             if (_trackLinePos.Count < 2 || _lastRequest == null || !_lastRequest.ShowCursor2)
                 return null;

             if (_currentChart == null)
                 return null;

             int pixelX = _trackLinePos[1];
             return _currentChart.getNearestXValue(pixelX);
        }

        /// <summary>
        /// Returns 0 when cursor 1 has no position yet.
        /// </summary>
        public int GetCursor1PixelX()
        {
            if (_trackLinePos.Count < 1)
                return 0;
            return _trackLinePos[0];
        }

        public int GetCursor2PixelX()
        {
            if (_trackLinePos.Count < 2)
                return 0;
            return _trackLinePos[1];
        }

        /// <summary>
        /// Converts the data x to a pixel on the current chart, clamps it to the plot area and
        /// stores it. The cursor is redrawn at once when shown. The stored value is a pixel, so a
        /// later Render with another range shifts its data value.
        /// </summary>
        public void SetCursor1DataX(double dataX)
        {
            if (_currentChart == null || _lastRequest == null)
                return;

            int pixelX = _currentChart.getXCoor(dataX);
            PlotArea plotArea = _currentChart.getPlotArea();
            pixelX = Math.Max(plotArea.getLeftX(), Math.Min(pixelX, plotArea.getRightX()));

            if (_trackLinePos.Count < 1)
            {
                _trackLinePos.Add(pixelX);
            }
            else
            {
                _trackLinePos[0] = pixelX;
            }

            if (_lastRequest.ShowCursor1 && _chartViewer != null)
            {
                DrawTrackLineCursors(_lastRequest);
                _chartViewer.updateDisplay();
            }
        }

        public void SetCursor2DataX(double dataX)
        {
            if (_currentChart == null || _lastRequest == null)
                return;

            int pixelX = _currentChart.getXCoor(dataX);
            PlotArea plotArea = _currentChart.getPlotArea();
            pixelX = Math.Max(plotArea.getLeftX(), Math.Min(pixelX, plotArea.getRightX()));

            // Cursor 2 lives at index 1, so an empty list first gets a placeholder 0 for cursor 1.
            // DrawTrackLine clamps that placeholder to the plot's left edge.
            if (_trackLinePos.Count < 2)
            {
                if (_trackLinePos.Count == 0)
                    _trackLinePos.Add(0);
                _trackLinePos.Add(pixelX);
            }
            else
            {
                _trackLinePos[1] = pixelX;
            }

            if (_lastRequest.ShowCursor2 && _chartViewer != null)
            {
                DrawTrackLineCursors(_lastRequest);
                _chartViewer.updateDisplay();
            }
        }

        /// <summary>
        /// Returns the first cursor within tolerance, not the closest one, whether or not it is
        /// shown. The caller checks visibility.
        /// </summary>
        private int GetCursorAtPosition(int mouseX)
        {
            for (int i = 0; i < _trackLinePos.Count; i++)
            {
                if (Math.Abs(mouseX - _trackLinePos[i]) <= CURSOR_HIT_TOLERANCE)
                    return i;
            }
            return -1;
        }

        /// <summary>
        /// Starts a drag on the _draggingCursor path when a shown cursor is hit. Any other press on
        /// the plot area is reported as a click through HandleNormalClick.
        /// </summary>
        private void OnChartMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentChart == null || _chartViewer == null) return;

            if (!_chartViewer.IsMouseOnPlotArea) return;

            int mouseX = (int)e.GetPosition(_chartViewer).X;
            int cursorIndex = GetCursorAtPosition(mouseX);

            if (cursorIndex >= 0)
            {
                bool isCursor1 = (cursorIndex == 0 && _lastRequest?.ShowCursor1 == true);
                bool isCursor2 = (cursorIndex == 1 && _lastRequest?.ShowCursor2 == true);

                if (isCursor1 || isCursor2)
                {
                    _draggingCursor = cursorIndex;
                    _chartViewer.CaptureMouse();
                    e.Handled = true;
                    return;
                }
            }

            HandleNormalClick(e);
        }

        public event EventHandler? CursorMoved;

        protected virtual void OnCursorMoved()
        {
            CursorMoved?.Invoke(this, EventArgs.Empty);
        }

        private void OnChartMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (_draggingCursor >= 0)
            {
                _draggingCursor = -1;
                _chartViewer?.ReleaseMouseCapture();
            }
        }

        /// <summary>
        /// Reports a plot-area click in data coordinates, with the left button as 0 and any other
        /// as 2. A second click within 300 ms is a double click and resets the timer, so a third
        /// click counts as single again. For example, clicks at 0, 250 and 400 ms give single,
        /// double, single.
        /// </summary>
        private void HandleNormalClick(MouseButtonEventArgs e)
        {
            int mouseX = _chartViewer!.PlotAreaMouseX;
            int mouseY = _chartViewer.PlotAreaMouseY;

            double dataX = _currentChart!.getXValue(mouseX);
            double dataY = _currentChart.getYValue(mouseY);

            ChartMouseEventArgs args = new ChartMouseEventArgs
            {
                DataX = dataX,
                DataY = dataY,
                ScreenX = mouseX,
                ScreenY = mouseY,
                IsInPlotArea = true,
                MouseButton = e.ChangedButton == MouseButton.Left ? 0 : 2
            };

            DateTime now = DateTime.Now;

            if ((now - _lastClickTime).TotalMilliseconds < DOUBLE_CLICK_MS)
            {
                MouseDoubleClicked?.Invoke(this, args);
                _lastClickTime = DateTime.MinValue;
            }
            else
            {
                MouseClicked?.Invoke(this, args);
                _lastClickTime = now;
            }
        }

        /// <summary>
        /// Moves the viewport when the user drags the scrollbar. It skips echoes of
        /// UpdateScrollbarViewport and changes that arrive while the viewer is already dispatching
        /// a viewport event. New left values are clamped to 0..1-width. updateViewPort asks the
        /// viewer to raise its viewport-changed event with a chart update.
        /// </summary>
        private void OnScrollbarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingScrollbar) return;

            if (_chartViewer == null) return;

            if (_chartViewer.IsInViewPortChangedEvent) return;

            try
            {
                double newLeft = e.NewValue;

                newLeft = Math.Max(0, Math.Min(newLeft, (1 - _chartViewer.ViewPortWidth)));

                _chartViewer.ViewPortLeft = newLeft;
                _chartViewer.updateViewPort(true, false);

                DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer",
                    $"📜 Scrollbar → ViewPortLeft={newLeft:F4}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeChartDirectorRenderer", ex, "Erreur OnScrollbarValueChanged");
            }
        }

        /// <summary>
        /// Forwards the mouse position as plot-area data coordinates through MouseMoved. Conversion
        /// errors are logged, not raised.
        /// </summary>
        private void OnMouseMovePlotArea(object sender, MouseEventArgs e)
        {
            if (_currentChart == null || _chartViewer == null)
                return;

            try
            {
                int mouseX = _chartViewer.PlotAreaMouseX;
                int mouseY = _chartViewer.PlotAreaMouseY;

                double dataX = _currentChart.getXValue(mouseX);
                double dataY = _currentChart.getYValue(mouseY);

                MouseMoved?.Invoke(this, new ChartMouseEventArgs
                {
                    DataX = dataX,
                    DataY = dataY,
                    ScreenX = mouseX,
                    ScreenY = mouseY,
                    IsInPlotArea = true
                });
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer", $"Erreur MouseMove: {ex.Message}");
            }
        }

        /// <summary>
        /// Same click logic as HandleNormalClick, but the middle button maps to 1 and a press
        /// outside the plot area is ignored.
        /// </summary>
        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (_currentChart == null || _chartViewer == null)
                return;

            try
            {
                if (!_chartViewer.IsMouseOnPlotArea)
                    return;

                int mouseX = _chartViewer.PlotAreaMouseX;
                int mouseY = _chartViewer.PlotAreaMouseY;

                double dataX = _currentChart.getXValue(mouseX);
                double dataY = _currentChart.getYValue(mouseY);

                ChartMouseEventArgs args = new ChartMouseEventArgs
                {
                    DataX = dataX,
                    DataY = dataY,
                    ScreenX = mouseX,
                    ScreenY = mouseY,
                    IsInPlotArea = true,
                    MouseButton = e.ChangedButton == MouseButton.Left ? 0 : e.ChangedButton == MouseButton.Middle ? 1 : 2
                };

                DateTime now = DateTime.Now;

                if ((now - _lastClickTime).TotalMilliseconds < DOUBLE_CLICK_MS)
                {
                    MouseDoubleClicked?.Invoke(this, args);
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
                DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer", $"Erreur MouseDown: {ex.Message}");
            }
        }

        /// <summary>
        /// Resyncs the scrollbar thumb, then forwards the viewer's viewport and its NeedUpdateChart
        /// flag to listeners.
        /// </summary>
        private void OnViewPortChanged(object? sender, global::ChartDirector.WPFViewPortEventArgs e)
        {
            if (_chartViewer == null)
                return;

            try
            {
                UpdateScrollbarViewport();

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
                DebugHelper.LogException("TimeChartDirectorRenderer", ex, "Erreur OnViewPortChanged");
            }
        }

        /// <summary>
        /// Packs the colour as 0xRRGGBB. The alpha byte is left at zero, which ChartDirector reads
        /// as opaque, so WPF transparency is lost.
        /// </summary>
        private int ToChartDirectorColor(Color color) => (color.R << 16) | (color.G << 8) | color.B;

        /// <summary>
        /// Conditional x labels, tried in order. When labels align to 3600, hour labels are shown
        /// with the date added in bold at the start of a day. When they align to 60, hh:nn is
        /// shown. Otherwise seconds are shown. Tick steps are at least 1, with about 75 pixels
        /// between x ticks and 30 between y ticks.
        /// </summary>
        private void ConfigureXAxisFormat(TimeRenderRequest request)
        {
            if (_currentChart == null) return;

            _currentChart.xAxis().setFormatCondition("align", 3600);
            _currentChart.xAxis().setMultiFormat(Chart.StartOfDayFilter(),
                "<*font=bold*>{value|hh:nn<*br*>mmm dd}",
                Chart.AllPassFilter(), "{value|hh:nn}");

            _currentChart.xAxis().setFormatCondition("align", 60);
            _currentChart.xAxis().setLabelFormat("{value|hh:nn}");

            _currentChart.xAxis().setFormatCondition("else");
            _currentChart.xAxis().setLabelFormat("{value|hh:nn:ss}");

            _currentChart.xAxis().setMinTickInc(1);
            _currentChart.xAxis().setTickDensity(75);
            _currentChart.yAxis().setTickDensity(30);
        }

        /// <summary>
        /// Layout result of CalculateDynamicMargins, passed to the axis and channel setup of the
        /// same render.
        /// </summary>
        private struct AxisMargins
        {
            public int Left;
            public int Right;
            public bool HasY3;
            public bool HasY4;
            public bool HasMultipleAxes;
            public int ActiveAxesCount;
        }

        private struct ContinuousSegment
        {
            public double[] Timestamps;
            public double[] Values;
        }

        /// <summary>
        /// Keeps parallel time and value lists for one channel, limited to the span of
        /// MaxHistorySeconds back from the newest timestamp. Times are expected to ascend. SetData
        /// and Append trim after each change, and changing MaxHistorySeconds takes effect at the
        /// next trim.
        /// </summary>
        private class ChannelBuffer
        {
            private double _maxHistorySeconds;
            private List<double> _timestamps = new List<double>();
            private List<double> _values = new List<double>();

            public double MaxHistorySeconds
            {
                get => _maxHistorySeconds;
                set => _maxHistorySeconds = value;
            }

            public double MinTime => _timestamps.Count > 0 ? _timestamps[0] : 0;
            public double MaxTime => _timestamps.Count > 0 ? _timestamps[_timestamps.Count - 1] : 0;

            public ChannelBuffer(double maxHistorySeconds)
            {
                _maxHistorySeconds = maxHistorySeconds;
            }

            public void SetData(double[] timestamps, double[] values)
            {
                _timestamps = new List<double>(timestamps);
                _values = new List<double>(values);
                TrimOldData();
            }

            public void Append(double[] timestamps, double[] values)
            {
                if (timestamps == null || values == null)
                    return;

                // Points pair up to the shorter of the two arrays, and extra timestamps or values
                // are dropped.
                for (int i = 0; i < timestamps.Length && i < values.Length; i++)
                {
                    _timestamps.Add(timestamps[i]);
                    _values.Add(values[i]);
                }

                TrimOldData();
            }

            private void TrimOldData()
            {
                if (_timestamps.Count == 0)
                    return;

                // Cutoff is measured from the newest time. For example, a newest time of 100 with
                // a history of 60 removes points before 40, and the scan stops at the first point
                // at or after the cutoff.
                double cutoffTime = _timestamps[_timestamps.Count - 1] - _maxHistorySeconds;

                int trimIndex = 0;
                for (int i = 0; i < _timestamps.Count; i++)
                {
                    if (_timestamps[i] >= cutoffTime)
                        break;
                    trimIndex++;
                }

                if (trimIndex > 0)
                {
                    _timestamps.RemoveRange(0, trimIndex);
                    _values.RemoveRange(0, trimIndex);
                }
            }

            /// <summary>
            /// Returns copies, so callers cannot change the buffer.
            /// </summary>
            public double[] GetTimestamps() => _timestamps.ToArray();
            public double[] GetValues() => _values.ToArray();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Unsubscribes every handler this class can attach; in .NET, removing a handler that is
        /// not attached has no effect. It then clears the buffers and the chart. _isDisposed makes
        /// repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                if (disposing)
                {
                    if (_chartViewer != null)
                    {
                        _chartViewer.MouseDown -= OnChartMouseDownForCursors;
                        _chartViewer.MouseMove -= OnChartMouseMoveForCursors;
                        _chartViewer.MouseUp -= OnChartMouseUpForCursors;

                        _chartViewer.MouseMovePlotArea -= OnMouseMovePlotArea;
                        _chartViewer.MouseDown -= OnChartMouseDown;
                        _chartViewer.MouseMove -= OnChartMouseMove;
                        _chartViewer.MouseUp -= OnChartMouseUp;
                        _chartViewer.ViewPortChanged -= OnViewPortChanged;
                    }

                    if (_scrollBar != null)
                    {
                        _scrollBar.ValueChanged -= OnScrollbarValueChanged;
                    }

                    _channelBuffers.Clear();

                    Clear();
                }

                _isDisposed = true;
                DebugHelper.Log(DebugLevel.Debug, "TimeChartDirectorRenderer", "Disposed");
            }
        }
    }
}
