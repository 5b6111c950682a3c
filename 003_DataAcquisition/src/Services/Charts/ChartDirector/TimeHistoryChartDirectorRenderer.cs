/*
 * Adds history scrolling on top of the time-mode ChartDirector renderer by keeping a WPF ScrollBar
 * in step with the WPFChartViewer viewport, which runs on a 0–1 scale. Initialize must capture the
 * viewer before the scrollbar can do anything. ConfigureScrollbar attaches the bar. Each
 * successful Render with visible data copies the viewport into the bar, and moving the bar writes
 * the position back to the viewport. A shared reentrancy flag keeps these two directions from
 * feeding each other. Methods are hidden with "new", so callers holding a base-type reference run
 * the base versions instead.
 */
using ChartDirector;
using System;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Charts.Interfaces;
using DataAcquisition.Services.Charts.Models;

namespace DataAcquisition.Services.Charts.ChartDirector
{
    /// <summary>
    /// ChartDirector renderer for TimeHistory mode.
    /// Extends TimeChartDirectorRenderer with scrollbar support.
    ///
    /// Key differences from standard Time mode:
    /// - Scrollbar active for navigation
    /// </summary>
    public class TimeHistoryChartDirectorRenderer : TimeChartDirectorRenderer
    {
        #region Scrollbar
        /// <summary>
        /// The bar currently driven by this renderer; null until ConfigureScrollbar gets a non-null
        /// bar.
        /// </summary>
        private System.Windows.Controls.Primitives.ScrollBar _scrollBar;
        /// <summary>
        /// Set only while UpdateHistoryScrollbar writes to the bar, so the ValueChanged handler
        /// ignores those programmatic changes.
        /// </summary>
        private bool _isUpdatingScrollbar;
        /// <summary>
        /// Set only when the container passed to Initialize is a WPFChartViewer; while it is null,
        /// Render passes straight to the base and the scrollbar is never synced.
        /// </summary>
        private WPFChartViewer _chartViewerRef;
        /// <summary>
        /// Default history length of 14400 s (4.0 h) until SetTimeHistoryMode replaces it.
        /// </summary>
        private double _maxHistorySeconds = 14400.0;
        #endregion
        /// <summary>
        /// Active le mode TimeHistory.
        /// </summary>
        public new void SetTimeHistoryMode(bool enabled, double maxHistorySeconds = 60.0)
        {
            // Kept so that Render can fill in requests whose MaxHistorySeconds is zero or
            // negative.
            _maxHistorySeconds = maxHistorySeconds;
            base.SetTimeHistoryMode(enabled, maxHistorySeconds);

            DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartDirectorRenderer",
                $"🕐 SetTimeHistoryMode: maxHistory={maxHistorySeconds}s ({maxHistorySeconds / 3600.0:F1}h)",
                "SetTimeHistoryMode", 55);
        }

        /// <summary>
        /// Initialise le renderer avec le WPFChartViewer.
        /// </summary>
        public new void Initialize(FrameworkElement container)
        {
            base.Initialize(container);

            if (container is WPFChartViewer chartViewer)
            {
                _chartViewerRef = chartViewer;
                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartDirectorRenderer",
                    "✅ WPFChartViewer capturé pour scrollbar TimeHistory",
                    "Initialize", 74);
            }
        }

        /// <summary>
        /// Configure la scrollbar pour la navigation dans l'historique.
        /// </summary>
        public new void ConfigureScrollbar(ScrollBar scrollbar)
        {
            // Detaching the previous bar first stops a repeated call from leaving an old or
            // duplicate handler attached; passing null just detaches.
            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged -= OnHistoryScrollbarValueChanged;
            }

            _scrollBar = scrollbar;

            if (_scrollBar != null)
            {
                _scrollBar.ValueChanged += OnHistoryScrollbarValueChanged;
                _scrollBar.Visibility = Visibility.Visible;
                _scrollBar.IsEnabled = true;

                // Syncs at once, but returns without effect if Initialize has not captured a
                // viewer yet.
                UpdateHistoryScrollbar();

                DebugHelper.Log(DebugLevel.Info, "TimeHistoryChartDirectorRenderer",
                    "✅ Scrollbar TimeHistory configurée",
                    "ConfigureScrollbar", 106);
            }

            base.ConfigureScrollbar(scrollbar);
        }

        #region Rendering

        /// <summary>
        /// Rendu du TimeHistory chart.
        /// </summary>
        public new RenderResult Render(TimeRenderRequest request)
        {
            if (request == null)
            {
                return RenderResult.Failed("Request est null");
            }

            // Without a captured viewer, the request goes to the base unchanged, with no history
            // flags set and no scrollbar sync.
            if (_chartViewerRef == null)
            {
                return base.Render(request);
            }

            // A null channel list counts the same as no visible channel with data.
            var hasVisibleChannelsWithData = request.Channels != null &&
                request.Channels.Any(ch => ch.IsVisible && ch.HasData);

            if (!hasVisibleChannelsWithData)
            {
                var sw = Stopwatch.StartNew();
                // The caller's request object is changed in place, and only on this empty-data
                // path.
                request.IsTimeHistoryMode = true;
                // For example, MaxHistorySeconds 0 after SetTimeHistoryMode(true) with defaults
                // becomes 60.
                if (request.MaxHistorySeconds <= 0)
                {
                    request.MaxHistorySeconds = _maxHistorySeconds;
                }

                var emptyResult = base.Render(request);
                sw.Stop();

                DebugHelper.Log(DebugLevel.Debug, "TimeHistoryChartDirectorRenderer",
                    $"📭 No data — empty chart affiché ({sw.ElapsedMilliseconds}ms)",
                    "Render", 156);

                return emptyResult;
            }

            // The scrollbar is synced only after a successful render with data; the empty path
            // above leaves it as it was.
            var result = base.Render(request);

            if (result.Success)
            {
                UpdateHistoryScrollbar();
            }

            return result;
        }

        /// <summary>
        /// Met à jour les propriétés de la scrollbar pour TimeHistory.
        /// </summary>
        private void UpdateHistoryScrollbar()
        {
            if (_scrollBar == null || _chartViewerRef == null)
                return;

            try
            {
                // Setting Value raises ValueChanged, and without this flag the handler would push
                // the same value back into the viewer.
                _isUpdatingScrollbar = true;

                double viewPortLeft = _chartViewerRef.ViewPortLeft;
                double viewPortWidth = _chartViewerRef.ViewPortWidth;

                _scrollBar.Value = viewPortLeft;
                // With a viewport width of 0.25, Maximum is 0.75. A full width of 1.0 would give
                // 0, so the 0.001 floor keeps the range positive.
                _scrollBar.Maximum = Math.Max(0.001, 1.0 - viewPortWidth);
                _scrollBar.LargeChange = viewPortWidth;
                _scrollBar.ViewportSize = viewPortWidth;
                // A page step covers one viewport width and an arrow step covers a tenth of it,
                // e.g. 0.025 for a width of 0.25.
                _scrollBar.SmallChange = viewPortWidth * 0.1;

                // A viewport covering 99% or more of the data leaves nothing to scroll, so the bar
                // is disabled.
                bool isScrollable = viewPortWidth < 0.99;
                _scrollBar.IsEnabled = isScrollable;

                DebugHelper.Log(DebugLevel.Debug, "TimeHistoryChartDirectorRenderer",
                    $"📜 Scrollbar History: VPLeft={viewPortLeft:F4}, VPWidth={viewPortWidth:F4}, " +
                    $"Max={_scrollBar.Maximum:F4}", "UpdateHistoryScrollbar", 198);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartDirectorRenderer", ex,
                    "Erreur UpdateHistoryScrollbar");
            }
            finally
            {
                // Cleared in finally so that an exception cannot leave the handler muted for good.
                _isUpdatingScrollbar = false;
            }
        }

        /// <summary>
        /// Handler pour l'événement ValueChanged de la scrollbar History.
        /// </summary>
        private void OnHistoryScrollbarValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (_isUpdatingScrollbar) return;
            if (_chartViewerRef == null) return;
            // Skipped while the viewer is raising its own viewport-changed event, which would
            // otherwise bounce the position back and forth.
            if (_chartViewerRef.IsInViewPortChangedEvent) return;

            try
            {
                double newPosition = e.NewValue;
                double viewPortWidth = _chartViewerRef.ViewPortWidth;

                // Clamps to 0 … 1 − width; for a width of 0.25, a value of 0.9 becomes 0.75 and
                // −0.1 becomes 0.
                double clampedPosition = Math.Max(0.0, Math.Min(newPosition, 1.0 - viewPortWidth));
                _chartViewerRef.ViewPortLeft = clampedPosition;
                // ChartDirector's updateViewPort(needUpdateChart, needUpdateImageMap) asks for a
                // chart redraw without rebuilding the image map.
                _chartViewerRef.updateViewPort(true, false);

                DebugHelper.Log(DebugLevel.Debug, "TimeHistoryChartDirectorRenderer",
                    $"📜 Scrollbar → ViewPortLeft={clampedPosition:F4}",
                    "OnHistoryScrollbarValueChanged", 231);
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("TimeHistoryChartDirectorRenderer", ex,
                    "Erreur OnHistoryScrollbarValueChanged");
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Libère les ressources du renderer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detaching here stops the bar's event from keeping this renderer reachable and
                // stops it from calling into a disposed renderer.
                if (_scrollBar != null)
                {
                    _scrollBar.ValueChanged -= OnHistoryScrollbarValueChanged;
                    _scrollBar = null;
                }
                _chartViewerRef = null;
            }
            base.Dispose(disposing);
        }

        #endregion
    }
}
