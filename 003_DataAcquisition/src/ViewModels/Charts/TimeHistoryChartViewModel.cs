using System;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DataAcquisition.Helpers;
using DataAcquisition.Services;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Charts;
using DataAcquisition.Services.Charts.ChartDirector;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;
using DataAcquisition.Services.Configuration.AppSettings;
using DataAcquisition.Services.DataAcquisition;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Export;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Services.ProjectManagement;
using DataAcquisition.Services.Rendering;
using DataAcquisition.Services.Themes;
using DataAcquisition.Models.Charting;
using DataAcquisition.Processing.Engine;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Workspace;
using ChartDirector;
using Microsoft.Win32;
using System.Threading.Tasks;
using System.Globalization;
using System.Windows.Media;

namespace DataAcquisition.ViewModels.Charts
{
    public sealed class TimeHistoryChartViewModel : BaseChartViewModel, ISuspendable, IRenderable
    {
        #region Constants

        /// <summary>
        /// Preset durations in seconds. The constructor pairs them index by index with
        /// HISTORY_PRESET_LABELS, so both arrays must keep the same length and order; for example,
        /// index 2 pairs 3600 with "1 h".
        /// </summary>
        private static readonly double[] HISTORY_PRESETS_SECONDS = new double[] { 300, 1800, 3600, 7200, 14400, 36000 };
        private static readonly string[] HISTORY_PRESET_LABELS = new[] { "5 min", "30 min", "1 h", "2 h", "4 h", "10 h" };
        /// <summary>
        /// Fallback palette for channels without a parseable stored color. LoadChannelsFromCache
        /// picks entry colorIndex % 6, so the seventh kept channel reuses the first color.
        /// </summary>
        private static readonly System.Windows.Media.Color[] DefaultColors = new[]
        {
            System.Windows.Media.Color.FromRgb(0, 100, 200),
            System.Windows.Media.Color.FromRgb(200, 50, 50),
            System.Windows.Media.Color.FromRgb(50, 150, 50),
            System.Windows.Media.Color.FromRgb(200, 150, 0),
            System.Windows.Media.Color.FromRgb(150, 50, 150),
            System.Windows.Media.Color.FromRgb(0, 150, 150)
        };
        /// <summary>
        /// Upper bound of the history window, 24 hours. The lower bound of 60 seconds is written
        /// inline at each clamp.
        /// </summary>
        private const double MAX_HISTORY_SECONDS = 86400;

        #endregion

        #region Fields

        private ChartTheme _currentTheme = ThemeManager.Instance.CurrentChartTheme;
        /// <summary>
        /// Sequence number of the last snapshot RenderFromSnapshot accepted. -1 means nothing
        /// recorded yet, and writing -1 is how other methods force the next snapshot to be drawn
        /// even if the pipeline has not advanced.
        /// </summary>
        private long _lastRenderedSequence = -1;
        /// <summary>
        /// Enabled channels of the current task, rebuilt by LoadChannelsFromCache. Their order sets
        /// the request order, the legend order and the default colors, and each ItemId links an
        /// entry to its legend item.
        /// </summary>
        private readonly List<TimeHistoryChannelConfig> _channelConfigs = new List<TimeHistoryChannelConfig>();
        /// <summary>
        /// Length of the rolling window in seconds. It starts at 300, matching the "5 min" preset,
        /// and every later write goes through the HistorySeconds setter, which clamps it to
        /// 60–86400.
        /// </summary>
        private double _historySeconds = 300;

        /// <summary>
        /// Backing state for the viewport popup that a double click on the X axis opens. The X and
        /// Y fields are its placement, derived from the click point.
        /// </summary>
        private bool _isViewportPopupOpen;
        private string _viewportEditValue;
        private double _viewportPopupX;
        private double _viewportPopupY;

        /// <summary>
        /// Set by Suspend and cleared by Resume. It is exposed only through
        /// IRenderable.IsTabSuspended, separately from the global pause that IsSuspended reports.
        /// </summary>
        private bool _isSuspendedByTab;
        /// <summary>
        /// Optional. When null the chart is never registered, RefreshChart returns at once, and the
        /// legend handlers and OnViewPortChanged find no current snapshot.
        /// </summary>
        private readonly ProcessingPipelineService _processingPipeline;
        /// <summary>
        /// Holds the accumulated per-channel points (Ctimes and values) that BuildRenderRequest,
        /// CanExportToExcel and the export read. Its window is kept equal to _historySeconds.
        /// </summary>
        private readonly HistoryAccumulator _historyAccumulator;
        /// <summary>
        /// Null until InitializeRenderer, which always creates a TimeHistoryChartDirectorRenderer
        /// here.
        /// </summary>
        private ITimeChartRenderer _renderer;
        /// <summary>
        /// Set only when the container given to InitializeRenderer is a WPFChartViewer. The zoom
        /// commands, UpdateViewPort and both drawing paths skip their work while it is null.
        /// </summary>
        private ChartDirector.WPFChartViewer _chartViewer;
        /// <summary>
        /// Guards InitializeRenderer against a second run and gates every drawing path.
        /// </summary>
        private bool _isRendererInitialized;
        private readonly IUnifiedCacheService _unifiedCache;
        private readonly IDialogService _dialogService;
        private readonly IPauseManagerService _pauseManagerService;
        /// <summary>
        /// Last window opened by ShowProgressDialog; CloseProgressDialog sets it back to null.
        /// </summary>
        private Window _progressWindow;

        #endregion

        /// <summary>
        /// One entry per loaded channel, rebuilt by CreateLegendItems. An item's ItemId must match
        /// a _channelConfigs entry for its events and last-value updates to have any effect.
        /// </summary>
        public ObservableCollection<LegendItemViewModel> LegendItems { get; } = new();

        #region Constructor

        /// <summary>
        /// A null unifiedCache or dialogService throws ArgumentNullException; processingPipeline
        /// and chartId may be null. Channels are not loaded here, so until
        /// ApplySettingsAndSubscriptions runs the list is empty and the title reads "History (5
        /// min)".
        /// </summary>
        public TimeHistoryChartViewModel(
            IUnifiedCacheService unifiedCache,
            IChartSettingsCacheService chartSettingsCache,
            IProjectManagerService projectManager,
            ITaskCacheService taskCacheService,
            IDataAcquisitionService acquisitionService,
            WorkspaceViewModel workspaceViewModel,
            IDialogService dialogService,
            IPauseManagerService pauseManagerService,
            ProcessingPipelineService processingPipeline = null,
            string chartId = null)
            : base(string.Empty, ChartType.TimeHistory, acquisitionService, workspaceViewModel, dialogService, projectManager, unifiedCache, pauseManagerService, chartId)
        {
            _unifiedCache = unifiedCache ?? throw new ArgumentNullException(nameof(unifiedCache));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _processingPipeline = processingPipeline;
            _pauseManagerService = pauseManagerService;
            // The accumulator starts with the initial 300-second window. Later changes reach it
            // through its HistorySeconds property.
            _historyAccumulator = new HistoryAccumulator(_historySeconds);

            // Builds one preset per entry of the two parallel arrays. ViewportPresets exposes this
            // same collection.
            for (int i = 0; i < HISTORY_PRESETS_SECONDS.Length; i++)
            {
                HistoryPresets.Add(new HistoryPreset
                {
                    Label = HISTORY_PRESET_LABELS[i],
                    Seconds = HISTORY_PRESETS_SECONDS[i]
                });
            }
            // Apply is enabled only while ViewportEditValue parses as a positive number, as
            // CanApplyViewport checks.
            ApplyViewportCommand = new RelayCommand(ExecuteApplyViewport, CanApplyViewport);
            // Cancel only closes the popup. Any typed text is replaced by RefreshViewportEditValue
            // the next time the popup opens from a double click.
            CancelViewportCommand = new RelayCommand(_ => { IsViewportPopupOpen = false; });
            SetViewportPresetCommand = new RelayCommand(ExecuteSetViewportPreset);
            // Switching the unit rewrites the edit box from the current window, not from the typed
            // text: with 5400 s the box shows "90" in minutes and "1.5" in hours.
            SetUnitMinutesCommand = new RelayCommand(_ =>
            {
                // Already in minutes: return without rewriting the text or raising a property
                // change.
                if (ViewportInputUnit == "min") return;
                ViewportInputUnit = "min";
 
                RefreshViewportEditValue();
                OnPropertyChanged(nameof(ViewportInputUnit));
            });

            SetUnitHoursCommand = new RelayCommand(_ =>
            {
                // Same early return for hours, so repeated clicks on the current unit change
                // nothing.
                if (ViewportInputUnit == "h") return;
                ViewportInputUnit = "h";

                RefreshViewportEditValue();
                OnPropertyChanged(nameof(ViewportInputUnit));
            });

            // Zoom, reset and image export depend on _chartViewer or _renderer, which exist only
            // after InitializeRenderer. Until then the zoom commands return at once and the image
            // export writes nothing.
            InitializeZoomAndExportCommands();

            // Registration lets the pipeline reach this chart through IRenderable. Without a
            // pipeline the chart only draws the empty grid from InitializeRenderer.
            if (_processingPipeline != null)
            {
                _processingPipeline.RegisterChart(this);
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                    $"✅ Enregistré dans ProcessingPipeline: {ChartId}");
            }

            // The title is set before any channel is loaded and is rebuilt whenever the channel
            // list or the window changes.
            UpdateTitle();
            DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                $"✅ Créé: {ChartId}, History={HistoryLabel}");
        }

        /// <summary>
        /// Each zoom command switches the viewer's mouse mode, sets the two mode flags so exactly
        /// one or neither is true, and tells a TimeChartDirectorRenderer whether a zoom mode is
        /// active.
        /// </summary>
        private void InitializeZoomAndExportCommands()
        {
            ZoomInCommand = new RelayCommand(_ =>
            {
                // No viewer means the renderer was never initialized on a WPFChartViewer, so there
                // is nothing to zoom.
                if (_chartViewer == null) return;
                _chartViewer.MouseUsage = WinChartMouseUsage.ScrollOnDrag;
                IsZoomInMode = true;
                IsZoomOutMode = false;
                (_renderer as TimeChartDirectorRenderer)?.SetZoomModeActive(true);
            });

            ZoomOutCommand = new RelayCommand(_ =>
            {
                if (_chartViewer == null) return;
                _chartViewer.MouseUsage = WinChartMouseUsage.ZoomOut;
                IsZoomOutMode = true;
                IsZoomInMode = false;
                (_renderer as TimeChartDirectorRenderer)?.SetZoomModeActive(true);
            });

            // Restores the whole full range: ViewPortLeft 0 and ViewPortWidth 1 are the viewer's
            // normalized viewport covering everything, and the mouse goes back to panning.
            ResetZoomCommand = new RelayCommand(_ =>
            {
                if (_chartViewer == null) return;
                _chartViewer.ViewPortLeft = 0;
                _chartViewer.ViewPortWidth = 1;
                _chartViewer.MouseUsage = WinChartMouseUsage.Pan;
                IsZoomInMode = false;
                IsZoomOutMode = false;
                (_renderer as TimeChartDirectorRenderer)?.SetZoomModeActive(false);
                // The first argument asks for a chart update, which reaches OnViewPortChanged and
                // redraws from the accumulated history.
                _chartViewer.updateViewPort(true, false);
            });

            ExportToImageCommand = new RelayCommand(_ =>
            {
                try
                {
                    // The default file name carries the current local time as yyyyMMdd_HHmmss, so
                    // repeated exports do not share a name.
                    var saveDialog = new SaveFileDialog
                    {
                        Title = "Exporter le graphique",
                        Filter = "PNG|*.png|JPEG|*.jpg|PDF|*.pdf|SVG|*.svg",
                        DefaultExt = ".png",
                        FileName = $"History_{DateTime.Now:yyyyMMdd_HHmmss}"
                    };

                    // The dialog is owned by whichever application window is active, if one is
                    // found.
                    var parentWindow = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive);
                    if (saveDialog.ShowDialog(parentWindow) == true)
                    {
                        // With no renderer yet, the null-conditional call skips the export and the
                        // success line below is still logged.
                        _renderer?.Export(saveDialog.FileName, "png");
                        DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                            $"✅ Capture exportée: {saveDialog.FileName}");
                    }
                }
                catch (Exception ex)
                {
                    // Failures are only logged; the user sees no message.
                    DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur ExportToImageCommand");
                }
            });


        }

        #endregion

        #region Suspendable / Renderable

        /// <summary>
        /// Reports only the global pause state; tab suspension is tracked separately in
        /// _isSuspendedByTab.
        /// </summary>
        public bool IsSuspended => _pauseManagerService.IsGlobalPaused;

        /// <summary>
        /// Unregisters from the pipeline while the tab is hidden. The accumulated history and
        /// channel list are kept, so Resume continues from them.
        /// </summary>
        public void Suspend()
        {
            _isSuspendedByTab = true;
            _processingPipeline?.UnregisterChart(this);
            DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel", $"💤 Suspendu: {Title}");
        }

        /// <summary>
        /// Unregisters and re-registers the chart with the pipeline, then resets
        /// _lastRenderedSequence so the first snapshot after resuming is drawn even if its sequence
        /// equals the last one drawn before suspension.
        /// </summary>
        public void Resume()
        {
            _isSuspendedByTab = false;
            _processingPipeline?.UnregisterChart(this);
            _processingPipeline?.RegisterChart(this);
            _lastRenderedSequence = -1;
            DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel", $"▶️ Repris: {Title}");
        }

        /// <summary>
        /// Draws one snapshot. The order matters: the snapshot goes into the history first so the
        /// newest points appear in the request, and only when no visible channel has history yet is
        /// a request built from the snapshot's own downsampled arrays. Any exception is logged and
        /// the method returns, so one failing frame does not stop later ones.
        /// </summary>
        public void RenderFromSnapshot(ProcessedDataSnapshot snapshot)
        {
            // A null snapshot or one without data is ignored: nothing is drawn and the recorded
            // sequence is not changed.
            if (snapshot == null || !snapshot.HasAnyData()) return;
            // Drawing waits for InitializeRenderer to set up both the renderer and the viewer, and
            // stops once the chart is disposed.
            if (!_isRendererInitialized || _renderer == null || _chartViewer == null || IsDisposed) return;
            // A snapshot whose sequence equals the last one drawn is skipped; callers that want
            // the same snapshot drawn again set _lastRenderedSequence to -1 first.
            if (snapshot.SequenceNumber == _lastRenderedSequence) return;

            // Recorded before the try block, so a snapshot whose rendering throws still counts as
            // drawn and is not retried.
            _lastRenderedSequence = snapshot.SequenceNumber;

            try
            {
                // Adding to the history comes before BuildRenderRequest, which reads only the
                // accumulator.
                _historyAccumulator.AddSnapshot(snapshot);
                // Legend values come from the snapshot directly, so they update even when the
                // chart draws from history.
                UpdateLegendLastValues(snapshot);

                var request = BuildRenderRequest();
                // Fallback for the first ticks: if the accumulator has nothing for any visible
                // channel, the snapshot's own arrays are drawn instead.
                if (request == null || !request.Channels.Any(c => c.HasData))
                {
                    request = BuildRenderRequestFromCurrentSnapshot(snapshot);
                }

                // With no configured channels both builders return null, and the viewport is left
                // untouched.
                if (request == null) return;

                // The viewer's full range is moved to end at this snapshot before the render call.
                UpdateViewPort(snapshot);
                _renderer.Render(request);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur RenderFromSnapshot — isolé");
            }
        }

        /// <summary>
        /// Construit une requête de rendu à partir du ProcessedDataSnapshot courant,
        /// utilisé quand l'historique n'a pas encore accumulé de points (premier tick).
        /// </summary>
        private TimeRenderRequest BuildRenderRequestFromCurrentSnapshot(ProcessedDataSnapshot snapshot)
        {
            // No channels configured: no request, so RenderFromSnapshot draws nothing.
            if (_channelConfigs.Count == 0) return null;

            // Same settings as BuildRenderRequest, except that cursor colors are not set here.
            var request = new TimeRenderRequest
            {
                Title = Title,
                XAxisTitle = FormatXAxisTitle(),
                YAxisTitle = "Amplitude",
                ViewportDurationSeconds = _historySeconds,
                AutoScrollX = true,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                IsTimeHistoryMode = true,
                MaxHistorySeconds = _historySeconds,
                WindowSeconds = _historySeconds,
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled
            };

            foreach (var config in _channelConfigs)
            {
                // Hidden channels are left out of the request entirely rather than sent with empty
                // arrays.
                if (!config.IsVisible) continue;

                // A visible channel that is missing from the snapshot, or has no data there, is
                // still added with empty arrays, so the request lists every visible channel.
                if (!snapshot.TryGetChannel(config.ChannelName, out var channel)
                    || channel == null || !channel.HasData)
                {
                    request.Channels.Add(new TimeChannelData
                    {
                        Name = config.ChannelName,
                        SeriesId = config.ItemId,
                        Timestamps = Array.Empty<DateTime>(),
                        CtimestampsDownsampled = Array.Empty<double>(),
                        Values = Array.Empty<double>(),
                        Color = config.Color,
                        IsVisible = config.IsVisible,
                        YAxis = config.YAxis ?? "y1"
                    });
                    continue;
                }

                // Uses the pipeline's downsampled time axis and values as they are, so only this
                // snapshot's points are drawn on this path.
                request.Channels.Add(new TimeChannelData
                {
                    Name = config.ChannelName,
                    SeriesId = config.ItemId,
                    Timestamps = Array.Empty<DateTime>(),
                    CtimestampsDownsampled = channel.CtimestampsDownsampled,
                    Values = channel.ValuesDownsampled,
                    Color = config.Color,
                    LineWidth = 1,
                    IsVisible = config.IsVisible,
                    YAxis = config.YAxis ?? "y1"
                });
            }

            // Appliquer les couleurs du thème actif
            request.ApplyTheme(ThemeManager.Instance.CurrentChartTheme);
            // Theme colors have been applied on top of the per-channel colors set above.
            return request;
        }
        #endregion
        /// <summary>
        /// Sets each legend item's LastValue to the newest downsampled value of its channel in this
        /// snapshot. Items whose config or channel is missing, or whose channel has no data, keep
        /// their previous value.
        /// </summary>
        private void UpdateLegendLastValues(ProcessedDataSnapshot snapshot)
        {
            foreach (var legendItem in LegendItems)
            {
                var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
                if (config != null && snapshot.TryGetChannel(config.ChannelName, out var channel)
                    && channel != null && channel.HasData)
                {
                    // PointCount - 1 is the index of the newest point; with 512 points it is index
                    // 511.
                    legendItem.LastValue = channel.ValuesDownsampled[channel.PointCount - 1];
                }
            }
        }

        /// <summary>
        /// Another task has its own channel list, so the configs, the legend and the accumulated
        /// history are all dropped. Channels are not reloaded here, and the title falls back to the
        /// count-0 form until ApplySettingsAndSubscriptions runs.
        /// </summary>
        protected override void OnTaskChanged(string oldTaskName, string newTaskName)
        {
            base.OnTaskChanged(oldTaskName, newTaskName);
            DebugHelper.Log(DebugLevel.Warning, "TimeHistoryChartViewModel",
                $"🔄 OnTaskChanged: '{oldTaskName}' → '{newTaskName}'");
            _channelConfigs.Clear();
            LegendItems.Clear();
            _historyAccumulator?.Clear();
            // The renderer is touched only after InitializeRenderer; before that there is nothing
            // drawn to clear.
            if (_renderer != null && _isRendererInitialized)
            {
                _renderer.ClearAllChannels();
                UpdateChart();
            }
            UpdateTitle();
            // Reset last, so the first snapshot for the new task is drawn regardless of its
            // sequence.
            _lastRenderedSequence = -1;
        }

        /// <summary>
        /// Same reset as a task change, but with no redraw and no title update; the old title stays
        /// until UpdateTitle runs again.
        /// </summary>
        protected override void OnFullSettingsLoadedReload()
        {
            base.OnFullSettingsLoadedReload();
            DebugHelper.Log(DebugLevel.Warning, "TimeHistoryChartViewModel",
                $"🔄 OnFullSettingsLoadedReload: {ChartId}");
            _channelConfigs.Clear();
            LegendItems.Clear();
            _historyAccumulator?.Clear();
            if (_renderer != null && _isRendererInitialized)
                _renderer.ClearAllChannels();
            _lastRenderedSequence = -1;
        }
        #region Rendering

        /// <summary>
        /// Builds the request from the accumulated history, not from the snapshot, and returns null
        /// when no channels are configured. A visible channel without history is added with empty
        /// arrays, and RenderFromSnapshot checks HasData on the channels to decide whether to fall
        /// back to the snapshot.
        /// </summary>
        private TimeRenderRequest BuildRenderRequest()
        {
            if (_channelConfigs.Count == 0) return null;
            // The theme is read once and used both for the cursor colors and for ApplyTheme at the
            // end.
            var theme = ThemeManager.Instance.CurrentChartTheme;
            var request = new TimeRenderRequest
            {
                Title = Title,
                XAxisTitle = FormatXAxisTitle(),
                YAxisTitle = "Amplitude",
                ViewportDurationSeconds = _historySeconds,
                AutoScrollX = true,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                IsTimeHistoryMode = true,
                MaxHistorySeconds = _historySeconds,
                WindowSeconds = _historySeconds,
                ShowCursor1 = IsCursor1Enabled,
                ShowCursor2 = IsCursor2Enabled,
                Cursor1Color = theme.Cursor1Color,
                Cursor2Color = theme.Cursor2Color,
            };

            foreach (var config in _channelConfigs)
            {
                if (!config.IsVisible) continue;

                // History is looked up by channel name, not by ItemId.
                var history = _historyAccumulator.GetHistory(config.ChannelName);

                // ← IMPORTANT: Utiliser les données de l'accumulateur (axe Ctimes déjà construit)
                // Ne PAS utiliser channel.CtimestampsDownsampled du pipeline directement
                double[] ctimes = history.PointCount > 0 ? history.Ctimes : Array.Empty<double>();
                // Only the first value array is used. An empty ValuesByChannel gives an empty
                // series instead of an index error.
                double[] values = history.PointCount > 0 && history.ValuesByChannel.Length > 0 ? history.ValuesByChannel[0] : Array.Empty<double>();

                request.Channels.Add(new TimeChannelData
                {
                    Name = config.ChannelName,
                    SeriesId = config.ItemId,
                    Timestamps = Array.Empty<DateTime>(), // Pas utilisé, on passe par Ctimestamps
                    CtimestampsDownsampled = ctimes,
                    Values = values,
                    Color = config.Color,
                    LineWidth = 1,
                    IsVisible = true,
                    YAxis = config.YAxis ?? "y1"
                });
            }

            // Appliquer les couleurs du thème actif
            request.ApplyTheme(theme);
            return request;
        }

        /// <summary>
        /// A request with no channels and both cursors off. InitializeRenderer draws it once so the
        /// grid and axes show before any data arrives.
        /// </summary>
        private TimeRenderRequest BuildEmptyRenderRequest()
        {
            var request = new TimeRenderRequest
            {
                Title = Title,
                XAxisTitle = FormatXAxisTitle(),
                YAxisTitle = "Amplitude",
                ViewportDurationSeconds = _historySeconds,
                AutoScrollX = true,
                AutoScaleY = true,
                ShowGrid = true,
                ShowLegend = false,
                DisableBuiltInLegend = true,
                LineWidth = 1,
                IsTimeHistoryMode = true,
                MaxHistorySeconds = _historySeconds,
                WindowSeconds = _historySeconds,
                ShowCursor1 = false,
                ShowCursor2 = false,
                Channels = new List<TimeChannelData>()
            };
            request.ApplyTheme(ThemeManager.Instance.CurrentChartTheme);
            return request;
        }

        /// <summary>
        /// Sets the viewer's full horizontal range to [end - _historySeconds, end], where end is
        /// the snapshot's GlobalCtimeEnd converted with Chart.NTime. With a 300 s window and an end
        /// of 10:05:00, the range is 10:00:00 to 10:05:00.
        /// </summary>
        private void UpdateViewPort(ProcessedDataSnapshot snapshot)
        {
            if (_chartViewer == null) return;
            // A start or end of zero or below gives no usable time range, so the viewport is left
            // as it is.
            if (snapshot.GlobalCtimeStart <= 0 || snapshot.GlobalCtimeEnd <= 0) return;

            try
            {
                var endTime = Chart.NTime(snapshot.GlobalCtimeEnd);
                var startTime = endTime.AddSeconds(-_historySeconds);

                // ✅ MÉMORISER avant modification
                bool wasZoomed = _chartViewer.ViewPortWidth < 0.99;
                // ViewPortRight below 0.99 means the view no longer reaches the newest data. This
                // flag picks the last argument of updateFullRangeH: 1 when scrolled back, 2 when
                // at the right edge.
                bool wasMaxRight = _chartViewer.ViewPortRight < 0.99;

                // Resets the full range to the current window before the viewport is adjusted
                // below.
                _chartViewer.updateFullRangeH("x", startTime, endTime, wasMaxRight ? 1 : 2);

                // When the view is neither zoomed nor scrolled back, it is widened to the whole
                // range, so the chart follows the newest data across the full window.
                if (!wasZoomed && !wasMaxRight)
                {
                    // Mode normal → forcer PLEINE DURÉE
                    _chartViewer.ViewPortWidth = 1.0;
                    _chartViewer.ViewPortLeft = 0;
                }

                // Applies the viewport with a chart-update request, which also raises
                // ViewPortChanged.
                _chartViewer.updateViewPort(true, false);
            }
            catch (Exception ex)
            {
                // A viewport failure is logged and RenderFromSnapshot still goes on to render.
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur UpdateViewPort — isolé");
            }
        }
        /// <summary>
        /// Redraws from the accumulated history without adding a snapshot. It is used after
        /// viewport changes and task changes, and does nothing before InitializeRenderer or when no
        /// channels are configured.
        /// </summary>
        protected override void UpdateChart()
        {
            if (!_isRendererInitialized || _renderer == null || _chartViewer == null) return;

            try
            {
                var request = BuildRenderRequest();
                if (request != null) _renderer.Render(request);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur UpdateChart — isolé");
            }
        }

        #endregion

        #region Export

        /// <summary>
        /// Gives the WPF scrollbar to the renderer. The history renderer's own ConfigureScrollbar
        /// is called when the renderer has that type, otherwise the interface method, and nothing
        /// is configured before InitializeRenderer.
        /// </summary>
        public void ConfigureScrollbar(System.Windows.Controls.Primitives.ScrollBar scrollBar)
        {
            try
            {
                if (_renderer is TimeHistoryChartDirectorRenderer historyRenderer)
                {
                    historyRenderer.ConfigureScrollbar(scrollBar);
                }
                else
                {
                    _renderer?.ConfigureScrollbar(scrollBar);
                }
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                    $"✅ Scrollbar configurée: {Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur ConfigureScrollbar");
            }
        }
        /// <summary>
        /// Redraws the pipeline's current snapshot by resetting _lastRenderedSequence first. This
        /// goes through RenderFromSnapshot, so that snapshot is also added to the history again.
        /// </summary>
        public void RefreshChart()
        {
            try
            {
                if (_processingPipeline == null) return;
                var snapshot = _processingPipeline.CurrentSnapshot;
                if (snapshot != null && snapshot.HasAnyData())
                {
                    _lastRenderedSequence = -1;
                    RenderFromSnapshot(snapshot);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur RefreshChart — isolé");
            }
        }

        /// <summary>
        /// Picks the X-axis label from the window length: 3600 s and above shows hours, 60 s and
        /// above minutes. The default 300 s gives "Time (mm:ss)".
        /// </summary>
        private string FormatXAxisTitle()
        {
            if (_historySeconds >= 3600) return "Time (hh:mm:ss)";
            if (_historySeconds >= 60) return "Time (mm:ss)";
            return "Time (s)";
        }

        /// <summary>
        /// Export is offered only after InitializeRenderer, with at least one channel configured,
        /// and with at least one channel holding accumulated points, whether visible or not.
        /// </summary>
        protected override bool CanExportToExcel()
        {
            return _isRendererInitialized
                   && _channelConfigs.Count > 0
                   && _historyAccumulator != null
                   && _channelConfigs.Any(c => _historyAccumulator.GetHistory(c.ChannelName).PointCount > 0);
        }

        /// <summary>
        /// Chooses a file name, builds the export data on the UI dispatcher, writes the workbook on
        /// a thread-pool task, then reports the result and offers to open it. The progress window
        /// is closed on every path after it opens; an exception there is rethrown to the outer
        /// handler, which logs it and shows a message box.
        /// </summary>
        protected override async Task ExecuteExportToExcelAsync()
        {
            try
            {
                var projectName = GetSafeProjectName();
                var chartName = GetSafeFileName(Title);
                var timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // The name is "project_chart_time.xlsx", with both names passed through
                // GetSafeFileName.
                var defaultFileName = $"{projectName}_{chartName}_{timestamp}.xlsx";
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel", $"📊 Export Excel - Nom fichier: {defaultFileName}");

                var saveDialog = new SaveFileDialog
                {
                    Title = "Exporter les données vers Excel",
                    Filter = "Fichier Excel (*.xlsx)|*.xlsx",
                    DefaultExt = ".xlsx",
                    FileName = defaultFileName
                };

                // If the user cancels the dialog, nothing else happens and no progress window is
                // shown.
                if (saveDialog.ShowDialog() != true) return;

                var filePath = saveDialog.FileName;
                var progressWindow = ShowProgressDialog("Export en cours...", "Préparation des données...");

                try
                {
                    ChartExportData exportData = null;
                    // Preparation runs on the dispatcher because it reads the renderer's viewport
                    // and the accumulator. Any delays between retries in
                    // PrepareExportDataWithRetry are spent on that thread.
                    await Application.Current.Dispatcher.InvokeAsync(() =>
                    {
                        exportData = PrepareExportDataWithRetry();
                    });

                    // Null or channel-less data, for example when every point lies outside the
                    // viewport, ends with a warning instead of an empty file.
                    if (exportData == null || !exportData.Channels.Any())
                    {
                        CloseProgressDialog(progressWindow);
                        MessageBox.Show("Aucune donnée à exporter. Veuillez réessayer.", "Export", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return;
                    }

                    // N0 adds group separators, so 12345 points read "12,345" under an English
                    // culture.
                    UpdateProgressDialog(progressWindow, $"Export de {exportData.TotalPoints:N0} points...");

                    // Only the workbook writing runs off the UI thread; exportData and filePath
                    // are the only values passed into the task.
                    var result = await Task.Run(() =>
                    {
                        var exportService = new ChartExcelExportService();
                        return exportService.ExportToExcel(exportData, filePath);
                    });

                    // Closed before any message box, so the progress window never stays on top of
                    // the result dialog.
                    CloseProgressDialog(progressWindow);

                    if (result.Success)
                    {
                        var openResult = MessageBox.Show(
                            $"Export réussi !\n\nFichier: {result.FilePath}\nPoints exportés: {result.PointsExported:N0}\n\nOuvrir le fichier ?",
                            "Export Excel", MessageBoxButton.YesNo, MessageBoxImage.Information);

                        if (openResult == MessageBoxResult.Yes)
                        {
                            try
                            {
                                // UseShellExecute opens the file with the application associated
                                // with .xlsx. A failure here is only logged, and the export still
                                // counts as successful.
                                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                                {
                                    FileName = result.FilePath,
                                    UseShellExecute = true
                                });
                            }
                            catch (Exception ex)
                            {
                                DebugHelper.Log(DebugLevel.Warning, "TimeHistoryChartViewModel",
                                    $"⚠️ Impossible d'ouvrir le fichier: {ex.Message}");
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show($"Erreur lors de l'export:\n{result.ErrorMessage}",
                            "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
                catch (Exception)
                {
                    // Closes the window, then rethrows so the outer catch logs the error and
                    // informs the user.
                    CloseProgressDialog(progressWindow);
                    throw;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur export Excel");
                MessageBox.Show($"Erreur: {ex.Message}", "Erreur", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
        /// <summary>
        /// Tries up to maxRetries times to get data in which at least one channel has timestamps.
        /// Between attempts it sleeps 100 ms times the attempt number, so the default 10 attempts
        /// wait 100 + 200 + … + 900 = 4500 ms in total before returning null.
        /// </summary>
        private ChartExportData PrepareExportDataWithRetry(int maxRetries = 10)
        {
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    DebugHelper.Log(DebugLevel.Debug, "TimeHistoryChartViewModel",
                        $"📊 PrepareExportData - Tentative {attempt}/{maxRetries}");

                    var exportData = PrepareExportDataSnapshot();

                    if (exportData != null && exportData.Channels.Any())
                    {
                        // These Timestamps are the viewport-filtered Ctime arrays built in
                        // PrepareExportDataSnapshot.
                        if (exportData.Channels.Any(ch => ch.Timestamps != null && ch.Timestamps.Length > 0))
                        {
                            DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                                $"✅ Données préparées: {exportData.Channels.Count} canaux, {exportData.TotalPoints} points");
                            return exportData;
                        }
                    }

                    DebugHelper.Log(DebugLevel.Warning, "TimeHistoryChartViewModel",
                        $"⚠️ Tentative {attempt}: Données vides ou invalides");

                    // No sleep after the last attempt; the method goes straight to the failure
                    // log.
                    if (attempt < maxRetries)
                    {
                        System.Threading.Thread.Sleep(100 * attempt);
                    }
                }
                catch (Exception ex)
                {
                    DebugHelper.Log(DebugLevel.Warning, "TimeHistoryChartViewModel",
                        $"⚠️ Tentative {attempt} échouée: {ex.Message}");

                    // An exception counts as a failed attempt and gets the same growing delay as
                    // empty data.
                    if (attempt < maxRetries)
                    {
                        System.Threading.Thread.Sleep(100 * attempt);
                    }
                }
            }

            DebugHelper.Log(DebugLevel.Error, "TimeHistoryChartViewModel",
                $"❌ Échec après {maxRetries} tentatives");
            return null;
        }

        /// <summary>
        /// Exports every configured channel, visible or hidden, that has accumulated points inside
        /// the renderer's current viewport. With no renderer or no viewport info, the range is 0 to
        /// double.MaxValue, which takes every point from time 0 on.
        /// </summary>
        private ChartExportData PrepareExportDataSnapshot()
        {
            var viewportInfo = _renderer?.GetViewportInfo();

            var exportData = new ChartExportData
            {
                ChartTitle = Title ?? "History Chart",
                ChartType = ChartType.ToString(),
                ChartId = ChartId ?? Guid.NewGuid().ToString(),
                ViewportStart = viewportInfo?.ViewportStart ?? 0,
                ViewportEnd = viewportInfo?.ViewportEnd ?? double.MaxValue
            };

            foreach (var config in _channelConfigs)
            {
                var history = _historyAccumulator.GetHistory(config.ChannelName);
                if (history.PointCount == 0) continue;

                double[] ctimes = history.Ctimes;
                double[] values = history.ValuesByChannel.Length > 0 ? history.ValuesByChannel[0] : Array.Empty<double>();
                // Channels without both arrays, or without any Ctime, are skipped.
                if (ctimes == null || values == null || ctimes.Length == 0) continue;

                // The color is written as #RRGGBB hex: R=0, G=100, B=200 gives "#0064C8".
                string colorHex = $"#{config.Color.R:X2}{config.Color.G:X2}{config.Color.B:X2}";

                var (filteredCtimes, filteredTimestamps, filteredValues) =
                    FilterDataToViewport(ctimes, values, exportData.ViewportStart, exportData.ViewportEnd);

                // A channel with no points inside the viewport is left out of the export entirely.
                if (filteredCtimes.Length == 0) continue;

                exportData.Channels.Add(new ChannelExportData
                {
                    Name = config.ChannelName,
                    Unit = "",
                    Color = colorHex,
                    Timestamps = filteredCtimes,
                    DateTimeTimestamps = filteredTimestamps,
                    Values = filteredValues
                });

                DebugHelper.Log(DebugLevel.Debug, "TimeHistoryChartViewModel",
                    $"📊 Canal {config.ChannelName}: {filteredCtimes.Length} points dans viewport");
            }

            return exportData;
        }
        /// <summary>
        /// Keeps points whose Ctime lies in [start, end] widened by 0.001 on each side and whose
        /// value is finite; NaN and infinite values are dropped together with their times. Only the
        /// first min(ctimes, values) pairs are scanned, so 1000 times with 998 values checks 998
        /// points. Each kept Ctime is also converted to a DateTime with Chart.NTime, so the export
        /// gets both forms in matching order.
        /// </summary>
        private (double[] Ctimes, DateTime[] Timestamps, double[] Values) FilterDataToViewport(
            double[] ctimes, double[] values, double viewportStart, double viewportEnd)
        {
            if (ctimes == null || values == null)
                return (Array.Empty<double>(), Array.Empty<DateTime>(), Array.Empty<double>());

            var filteredCtimes = new List<double>();
            var filteredTimestamps = new List<DateTime>();
            var filteredValues = new List<double>();

            int count = Math.Min(ctimes.Length, values.Length);

            for (int i = 0; i < count; i++)
            {
                double t = ctimes[i];

                if (t >= viewportStart - 0.001 && t <= viewportEnd + 0.001
                    && !double.IsNaN(values[i]) && !double.IsInfinity(values[i]))
                {
                    filteredCtimes.Add(t);
                    filteredTimestamps.Add(ChartDirector.Chart.NTime(t));
                    filteredValues.Add(values[i]);
                }
            }

            return (filteredCtimes.ToArray(), filteredTimestamps.ToArray(), filteredValues.ToArray());
        }
        /// <summary>
        /// Builds a small, always-on-top window in code with a message and an indeterminate bar.
        /// The TextBlock is the panel's first TextBlock, which UpdateProgressDialog relies on when
        /// it changes the text.
        /// </summary>
        private Window ShowProgressDialog(string title, string message)
        {
            var window = new Window
            {
                Title = title,
                Width = 350,
                Height = 120,
                WindowStartupLocation = WindowStartupLocation.CenterScreen,
                WindowStyle = WindowStyle.ToolWindow,
                ResizeMode = ResizeMode.NoResize,
                Topmost = true
            };

            var panel = new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(20),
                VerticalAlignment = VerticalAlignment.Center
            };

            var textBlock = new System.Windows.Controls.TextBlock
            {
                Text = message,
                Name = "MessageText",
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 10)
            };

            var progressBar = new System.Windows.Controls.ProgressBar
            {
                IsIndeterminate = true,
                Height = 20,
                Width = 280
            };

            panel.Children.Add(textBlock);
            panel.Children.Add(progressBar);
            window.Content = panel;

            _progressWindow = window;
            // Show, not ShowDialog, so the export can continue while the window is open.
            window.Show();
            // Invoking an empty action at Background priority lets the dispatcher finish
            // higher-priority work, such as layout and rendering of the new window, before
            // returning.
            Application.Current.Dispatcher.Invoke(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            return window;
        }

        /// <summary>
        /// Replaces the text of the first TextBlock in the window's panel; a null window is
        /// ignored.
        /// </summary>
        private void UpdateProgressDialog(Window window, string message)
        {
            if (window == null) return;

            // Marshalled through the dispatcher so callers on any thread can update the text.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (window.Content is System.Windows.Controls.StackPanel panel)
                {
                    foreach (var child in panel.Children)
                    {
                        if (child is System.Windows.Controls.TextBlock tb)
                        {
                            tb.Text = message;
                            break;
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Closes the window on the UI thread and clears _progressWindow. Errors from Close are
        /// swallowed, for example when the window is already closed.
        /// </summary>
        private void CloseProgressDialog(Window window)
        {
            if (window == null) return;

            Application.Current.Dispatcher.Invoke(() =>
            {
                try { window.Close(); } catch { }
            });

            _progressWindow = null;
        }


        /// <summary>
        /// Returns the sanitized current project name, or "Projet" when the cache returns null or
        /// throws.
        /// </summary>
        private string GetSafeProjectName()
        {
            try
            {
                var projectName = _unifiedCache.GetCurrentProjectName() ?? "Projet";
                return GetSafeFileName(projectName);
            }
            catch
            {
                return "Projet";
            }
        }

        /// <summary>
        /// Replaces invalid file-name characters and a set of punctuation, space included, with
        /// underscores, collapses runs of underscores, trims them at both ends and cuts the result
        /// to 100 characters. For example, "History (5 min): Ch1" becomes "History__5_min___Ch1"
        /// and then "History_5_min_Ch1". Blank input gives "Sans_Nom", and input made only of
        /// replaced characters gives "Export".
        /// </summary>
        private string GetSafeFileName(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return "Sans_Nom";

            var invalidChars = Path.GetInvalidFileNameChars();
            var additionalChars = new[] {
        ' ', '.', ',', ';', ':', '!', '?', '\'', '"', '(', ')', '[', ']',
        '{', '}', '/', '\\', '|', '<', '>', '*', '&', '%', '$', '#', '@', '=', '+', '`', '~', '^'
    };
            var charactersToReplace = invalidChars.Concat(additionalChars).Distinct().ToArray();

            var sb = new StringBuilder(input.Length);
            foreach (char c in input)
                sb.Append(charactersToReplace.Contains(c) ? '_' : c);

            var result = sb.ToString();
            // Repeated because one Replace pass turns "___" into "__" rather than "_".
            while (result.Contains("__"))
                result = result.Replace("__", "_");

            result = result.Trim('_');
            if (result.Length > 100) result = result.Substring(0, 100);
            if (!string.IsNullOrWhiteSpace(result)) return result;

            return "Export";
        }


        #endregion


        /// <summary>
        /// Appelé quand les deltas des curseurs changent dans le renderer
        /// </summary>
        private void OnCursorDeltasChanged(object sender, CursorDeltaData deltaData)
        {
            // Ignores cursor events that carry another chart's id.
            if (deltaData?.ChartId != ChartId) return;

            // Updates the bound cursor texts synchronously on the UI thread. Cursor positions are
            // ChartDirector time values, shown as HH:mm:ss.fff.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                // Curseur 1
                if (IsCursor1Enabled && !double.IsNaN(deltaData.Cursor1X))
                {
                    Cursor1XFormatted = Chart.NTime(deltaData.Cursor1X).ToString("HH:mm:ss.fff");
                    // The cursor model follows the renderer, so its XPosition matches the drawn
                    // line.
                    if (Cursor1 != null) Cursor1.XPosition = deltaData.Cursor1X;
                }

                // Curseur 2
                if (IsCursor2Enabled && !double.IsNaN(deltaData.Cursor2X))
                {
                    Cursor2XFormatted = Chart.NTime(deltaData.Cursor2X).ToString("HH:mm:ss.fff");
                    if (Cursor2 != null) Cursor2.XPosition = deltaData.Cursor2X;
                }

                // Delta X
                if (IsCursor1Enabled && IsCursor2Enabled && !double.IsNaN(deltaData.DeltaX))
                {
                    // The delta is in seconds (ChartDirector time). For example, 864 s is shown as
                    // "14.4 min". Below 60 s it is shown in seconds, below 3600 s in minutes,
                    // otherwise in hours.
                    double dSeconds = Math.Abs(deltaData.DeltaX);
                    DeltaXFormatted = dSeconds < 60
                        ? $"{dSeconds:F1} s"
                        : dSeconds < 3600
                            ? $"{dSeconds / 60:F1} min"
                            : $"{dSeconds / 3600:F2} h";
                }
                else
                {
                    DeltaXFormatted = "--";
                }

                // Both flags are recomputed from the enable switches on every event, even when the
                // delta is "--".
                AnyCursorActive = IsCursor1Enabled || IsCursor2Enabled;
                BothCursorsActive = IsCursor1Enabled && IsCursor2Enabled;
            });
        }

        /// <summary>
        /// Must run once the chart container exists; later calls return at once. It creates the
        /// history renderer in history mode with the current window, subscribes to X-axis double
        /// clicks and cursor deltas, and sets up horizontal zoom and panning when the container is
        /// a WPFChartViewer. An exception before the flag is set leaves _isRendererInitialized
        /// false, so a later call tries again.
        /// </summary>
        public void InitializeRenderer(FrameworkElement chartContainer)
        {
            if (_isRendererInitialized) return;

            if (chartContainer == null)
            {
                DebugHelper.Log(DebugLevel.Error, "TimeHistoryChartViewModel", "❌ chartContainer null");
                return;
            }

            try
            {
                // ✅ TOUJOURS utiliser le renderer spécialisé .
                var historyRenderer = new TimeHistoryChartDirectorRenderer();
                _renderer = historyRenderer;
                // The renderer must be initialized on the container before any mode or auto-scroll
                // setting is sent to it.
                _renderer.Initialize(chartContainer);

                // Configurer pour mode History
                _renderer.SetTimeHistoryMode(true, _historySeconds);
                // Auto-scroll and history mode both take the current window; a later window change
                // reaches the renderer only through the requests it receives.
                _renderer.SetAutoScroll(true, _historySeconds);

                // ✅ S'ABONNER aux événements — UNE SEULE FOIS
                if (_renderer is TimeChartDirectorRenderer timeRenderer)
                {
                    // The chart id lets OnCursorDeltasChanged drop events that carry another
                    // chart's id.
                    timeRenderer.SetChartId(ChartId);
                    timeRenderer.XAxisDoubleClicked += OnXAxisDoubleClicked;
                    timeRenderer.CursorDeltasChanged += OnCursorDeltasChanged;
                }

                // Touch-Scroll
                if (chartContainer is ChartDirector.WPFChartViewer viewer)
                {
                    _chartViewer = viewer;
                    // The mouse wheel zooms by a factor of 1.1 per step, horizontally only, and
                    // dragging pans by default.
                    _chartViewer.MouseWheelZoomRatio = 1.1;
                    _chartViewer.ZoomDirection = WinChartDirection.Horizontal;
                    _chartViewer.ScrollDirection = WinChartDirection.Horizontal;
                    _chartViewer.MouseUsage = WinChartMouseUsage.Pan;
                    // Removing the handler before adding it leaves exactly one subscription even
                    // if this viewer was wired before.
                    _chartViewer.ViewPortChanged -= OnViewPortChanged;
                    _chartViewer.ViewPortChanged += OnViewPortChanged;
                }

                // Set before the empty render, so the drawing paths are already open if that
                // render throws.
                _isRendererInitialized = true;
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                    $"✅ TimeHistoryChartDirectorRenderer initialisé: {Title}");

                // Dessiner fond de grille
                if (_chartViewer != null)
                {
                    // Draws the grid before any data, so an empty chart is not blank.
                    var emptyRequest = BuildEmptyRenderRequest();
                    _renderer.Render(emptyRequest);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur InitializeRenderer");
            }
        }

        private void OnViewPortChanged(object sender, ChartDirector.WPFViewPortEventArgs e)
        {
            // Only viewport changes that need a redraw cause one. The accumulated history is drawn
            // again without adding the snapshot a second time.
            if (e.NeedUpdateChart)
            {
                // Without a pipeline there is no snapshot to check, so viewport changes do not
                // redraw.
                if (_processingPipeline == null) return;
                var snapshot = _processingPipeline.CurrentSnapshot;
                if (snapshot != null && snapshot.HasAnyData())
                {
                    UpdateChart();
                }
            }
        }

        /// <summary>
        /// Forwards the flag only when the renderer is a TimeChartDirectorRenderer.
        /// </summary>
        public override void SetZoomModeActive(bool isActive)
        {
            (_renderer as TimeChartDirectorRenderer)?.SetZoomModeActive(isActive);
        }

        #region Settings

        /// <summary>
        /// Channels must load first, because CreateLegendItems and UpdateTitle read
        /// _channelConfigs; the base setup runs last. An exception is logged and the remaining
        /// steps are skipped.
        /// </summary>
        public override void ApplySettingsAndSubscriptions()
        {
            try
            {
                LoadChannelsFromCache();
                CreateLegendItems();
                UpdateTitle();

                base.ApplySettingsAndSubscriptions();
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur ApplySettingsAndSubscriptions");
            }
        }

        /// <summary>
        /// Clears _channelConfigs and rebuilds it from the chart's settings for the current task.
        /// If the settings, the task name or the task's entry is missing, the list stays empty.
        /// Channels with an empty name, the name "None" or IsEnabled false are skipped and do not
        /// advance colorIndex, so default colors follow the order of the kept channels.
        /// </summary>
        private void LoadChannelsFromCache()
        {
            _channelConfigs.Clear();

            try
            {
                var settings = _unifiedCache.GetChartSettings(ChartId);
                if (settings == null) return;

                var taskName = _unifiedCache.GetCurrentTaskName();
                if (string.IsNullOrEmpty(taskName)) return;

                if (settings.ChannelsByTask == null || !settings.ChannelsByTask.TryGetValue(taskName, out var configs))
                    return;

                if (configs == null) return;

                int colorIndex = 0;

                foreach (var config in configs)
                {
                    if (!string.IsNullOrEmpty(config.ChannelName) &&
                        config.ChannelName != "None" &&
                        config.IsEnabled)
                    {
                        // Palette color by position among the kept channels, used unless a stored
                        // color parses.
                        System.Windows.Media.Color color = DefaultColors[colorIndex % DefaultColors.Length];

                        if (!string.IsNullOrEmpty(config.Color))
                        {
                            // The stored string is parsed with WPF's ColorConverter; a string it
                            // cannot parse silently keeps the palette color.
                            try { color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(config.Color); }
                            catch { }
                        }

                        _channelConfigs.Add(new TimeHistoryChannelConfig
                        {
                            ItemId = config.ChannelId,
                            ChannelName = config.ChannelName,
                            Color = color,
                            IsVisible = true,
                            YAxis = config.YAxis ?? "y1"
                        });

                        colorIndex++;
                    }
                }

                // The count logged is the number of channels kept after filtering.
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel",
                    $"✅ {_channelConfigs.Count} canaux chargés");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur LoadChannelsFromCache");
            }
        }
        /// <summary>
        /// Unhooks the old items before clearing, so discarded items no longer call back into this
        /// view model. It then adds one item per config, in config order, with both events wired.
        /// </summary>
        private void CreateLegendItems()
        {
            foreach (var item in LegendItems)
            {
                item.VisibilityChanged -= OnLegendVisibilityChanged;
                item.YAxisChanged -= OnLegendYAxisChanged;
            }
            LegendItems.Clear();

            foreach (var config in _channelConfigs)
            {
                var legendItem = new LegendItemViewModel
                {
                    ItemId = config.ItemId,
                    ChannelName = config.ChannelName,
                    Color = config.Color,
                    IsVisible = config.IsVisible,
                    YAxis = config.YAxis ?? "y1"
                };
                legendItem.VisibilityChanged += OnLegendVisibilityChanged;
                legendItem.YAxisChanged += OnLegendYAxisChanged;
                LegendItems.Add(legendItem);
            }
        }

        /// <summary>
        /// Copies the new visibility into the matching config and redraws the current snapshot,
        /// which drops hidden channels from the request. Resetting the sequence is required,
        /// otherwise RenderFromSnapshot would skip a snapshot that was already drawn.
        /// </summary>
        private void OnLegendVisibilityChanged(object? sender, bool isVisible)
        {
            if (sender is not LegendItemViewModel legendItem) return;

            var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
            if (config == null) return;

            // The config is the state the builders read; the legend item only reports the change.
            config.IsVisible = isVisible;
            _lastRenderedSequence = -1;

            var snapshot = _processingPipeline?.CurrentSnapshot;
            if (snapshot != null && snapshot.HasAnyData())
                RenderFromSnapshot(snapshot);
        }
        /// <summary>
        /// Same path as a visibility change: the config takes the new axis, the sequence is reset,
        /// and the current snapshot is drawn again with that axis.
        /// </summary>
        private void OnLegendYAxisChanged(object? sender, string newAxis)
        {
            if (sender is not LegendItemViewModel legendItem) return;

            var config = _channelConfigs.FirstOrDefault(c => c.ItemId == legendItem.ItemId);
            if (config == null) return;

            config.YAxis = newAxis;
            _lastRenderedSequence = -1;

            var snapshot = _processingPipeline?.CurrentSnapshot;
            if (snapshot != null && snapshot.HasAnyData())
                RenderFromSnapshot(snapshot);
        }

        /// <summary>
        /// Title forms: no channels gives "History (5 min)", one gives "History (5 min): Ch1",
        /// three give "History (5 min): 3 channels".
        /// </summary>
        private void UpdateTitle()
        {
            Title = _channelConfigs.Count switch
            {
                0 => $"History ({HistoryLabel})",
                1 => $"History ({HistoryLabel}): {_channelConfigs[0].ChannelName}",
                _ => $"History ({HistoryLabel}): {_channelConfigs.Count} channels"
            };
            OnPropertyChanged(nameof(Title));
        }

        #endregion


        public bool IsViewportPopupOpen
        {
            get => _isViewportPopupOpen;
            set => SetProperty(ref _isViewportPopupOpen, value);
        }

        public string ViewportEditValue
        {
            get => _viewportEditValue;
            set => SetProperty(ref _viewportEditValue, value);
        }

        public double ViewportPopupX
        {
            get => _viewportPopupX;
            set => SetProperty(ref _viewportPopupX, value);
        }

        public double ViewportPopupY
        {
            get => _viewportPopupY;
            set => SetProperty(ref _viewportPopupY, value);
        }
        /// <summary>
        /// Tab suspension is reported here only; IsSuspended reports the global pause.
        /// </summary>
        bool IRenderable.IsTabSuspended => _isSuspendedByTab;

        public ObservableCollection<HistoryPreset> HistoryPresets { get; } = new();

        /// <summary>
        /// The same collection instance as HistoryPresets, under a second binding name.
        /// </summary>
        public ObservableCollection<HistoryPreset> ViewportPresets => HistoryPresets;

        /// <summary>
        /// Fills the edit box from the current window and opens the popup 100 px left of and 10 px
        /// below the click point. The work is marshalled to the UI thread through
        /// Dispatcher.Invoke.
        /// </summary>
        private void OnXAxisDoubleClicked(object? sender, AxisDoubleClickEventArgs e)
        {
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                RefreshViewportEditValue();
                ViewportPopupX = e.ClickX - 100;
                ViewportPopupY = e.ClickY + 10;
                IsViewportPopupOpen = true;
            });
        }
        /// <summary>
        /// Whole numbers are shown without decimals and others with one invariant-culture decimal:
        /// 300 s gives "5" in minutes and 5400 s gives "1.5" in hours. Any unit other than "h" is
        /// treated as minutes.
        /// </summary>
        private void RefreshViewportEditValue()
        {
            if (ViewportInputUnit == "h")
            {
                double hours = _historySeconds / 3600.0;
                ViewportEditValue = hours % 1 == 0
                    ? ((int)hours).ToString()
                    : hours.ToString("F1", CultureInfo.InvariantCulture);
            }
            else
            {
                double minutes = _historySeconds / 60.0;
                ViewportEditValue = minutes % 1 == 0
                    ? ((int)minutes).ToString()
                    : minutes.ToString("F1", CultureInfo.InvariantCulture);
            }
        }
        public ICommand ApplyViewportCommand { get; private set; }
        public ICommand CancelViewportCommand { get; private set; }
        public ICommand SetViewportPresetCommand { get; private set; }
        public ICommand SetUnitMinutesCommand { get; private set; }
        public ICommand SetUnitHoursCommand { get; private set; }

        /// <summary>
        /// A comma is accepted as the decimal separator by replacing it with a dot, so "1,5" parses
        /// as 1.5. Zero, negative and non-numeric input disable Apply.
        /// </summary>
        private bool CanApplyViewport(object parameter)
        {
            if (string.IsNullOrWhiteSpace(ViewportEditValue)) return false;
            if (!double.TryParse(ViewportEditValue.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var val)) return false;
            return val > 0;
        }
        /// <summary>
        /// Converts the typed value with the current unit, then clamps it to 60 s–24 h. For
        /// example, "0.5" in minutes is 30 s and is raised to 60, while "30" in hours is 108000 s
        /// and is cut to 86400.
        /// </summary>
        private void ExecuteApplyViewport(object parameter)
        {
            if (!double.TryParse(ViewportEditValue?.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var value)) return;
            if (value <= 0) return;

            // Convertir selon l'unité
            double seconds;
            if (ViewportInputUnit == "h")
                seconds = value * 3600.0;
            else
                seconds = value * 60.0;

            seconds = Math.Max(60, Math.Min(seconds, MAX_HISTORY_SECONDS));

            // The setter updates the accumulator window and the title. Nothing is redrawn here;
            // the new window applies from the next snapshot, which the sequence reset lets
            // through.
            HistorySeconds = seconds;
            IsViewportPopupOpen = false;
            _historyAccumulator.HistorySeconds = seconds;
            _lastRenderedSequence = -1;
            OnPropertyChanged(nameof(HistoryLabel));
        }
        /// <summary>
        /// Accepts the seconds as a double, a HistoryPreset or a numeric string; anything else, or
        /// a value of zero or below, is ignored. The input unit switches to minutes below 3600 s
        /// and to hours from 3600 s, judged on the unclamped value.
        /// </summary>
        private void ExecuteSetViewportPreset(object parameter)
        {
            double seconds = 0;

            // ✅ Supporter 3 types: double, HistoryPreset, string
            if (parameter is double d)
            {
                seconds = d;
            }
            else if (parameter is HistoryPreset preset)
            {
                seconds = preset.Seconds;
            }
            else if (parameter is string str)
            {
                if (double.TryParse(str.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed))
                {
                    seconds = parsed;
                }
            }

            if (seconds <= 0) return;

            // Déterminer unité automatique selon la valeur
            if (seconds < 3600)
                ViewportInputUnit = "min";
            else
                ViewportInputUnit = "h";
            OnPropertyChanged(nameof(ViewportInputUnit));

            // Values outside the range are clamped, so a parameter of 30 becomes a 60 s window.
            seconds = Math.Max(60, Math.Min(seconds, MAX_HISTORY_SECONDS));
            HistorySeconds = seconds;
            IsViewportPopupOpen = false;
            _historyAccumulator.HistorySeconds = seconds;
            // As with Apply, the chart changes only when the next snapshot is drawn.
            _lastRenderedSequence = -1;
            OnPropertyChanged(nameof(HistoryLabel));
            DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel", $"✅ Preset appliqué: {seconds}s ({HistoryLabel})");
        }

        /// <summary>
        /// Every write clamps to [60, 86400], keeps the accumulator window in step and rebuilds the
        /// title; setting 20 stores 60.
        /// </summary>
        public double HistorySeconds
        {
            get => _historySeconds;
            set
            {
                _historySeconds = Math.Max(60, Math.Min(value, MAX_HISTORY_SECONDS));
                _historyAccumulator.HistorySeconds = _historySeconds;
                UpdateTitle();
                OnPropertyChanged(nameof(HistorySeconds));
                OnPropertyChanged(nameof(HistoryLabel));
            }
        }

        /// <summary>
        /// Examples: 300 gives "5 min", 5400 gives "1.5 h" and 36000 gives "10.0 h" under an
        /// English culture. The seconds form applies only below 60 s, which the clamps keep out of
        /// reach after any write.
        /// </summary>
        public string HistoryLabel
        {
            get
            {
                if (_historySeconds < 60) return $"{_historySeconds:F0}s";
                if (_historySeconds < 3600) return $"{_historySeconds / 60:F0} min";
                return $"{_historySeconds / 3600:F1} h";
            }
        }



        // IRenderable
        string IRenderable.ChartId => ChartId;
        bool IRenderable.IsDisposed => IsDisposed;
        bool IRenderable.IsPaused => IsPaused;
        /// <summary>
        /// Always reported as visible to the pipeline, whatever the tab state.
        /// </summary>
        bool IRenderable.IsVisible => true;
        public override string ViewportUnit => "s";
        public override ChartType ChartType => ChartType.TimeHistory;

        #region Dispose

        /// <summary>
        /// Detaches every handler this view model attached (renderer events, legend item events,
        /// viewer viewport event) and unregisters from the pipeline before disposing the
        /// accumulator and the renderer. Errors are logged and base.Dispose runs in every case
        /// through finally.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // ✅ Se désabonner de l'événement avant de disposer le renderer
                if (_renderer is TimeChartDirectorRenderer timeRenderer)
                    timeRenderer.XAxisDoubleClicked -= OnXAxisDoubleClicked;

                foreach (var item in LegendItems)
                {
                    item.VisibilityChanged -= OnLegendVisibilityChanged;
                    item.YAxisChanged -= OnLegendYAxisChanged;
                }
                _processingPipeline?.UnregisterChart(this);

                if (_chartViewer != null)
                    _chartViewer.ViewPortChanged -= OnViewPortChanged;

                if (_renderer is TimeChartDirectorRenderer renderer)
                {
                    renderer.XAxisDoubleClicked -= OnXAxisDoubleClicked;
                    renderer.CursorDeltasChanged -= OnCursorDeltasChanged;
                }

                _historyAccumulator?.Dispose();
                _renderer?.Dispose();
                // Clearing the list and the legend leaves no channel state behind after disposal.
                _channelConfigs.Clear();
                LegendItems.Clear();
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartViewModel", $"✅ Disposé: {Title}");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartViewModel", ex, "Erreur Dispose — ignoré");
            }
            finally { base.Dispose(); }
        }

        #endregion
    }
}
