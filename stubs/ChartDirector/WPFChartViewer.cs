// Stand-in for ChartDirector's WPF chart viewer (Windows build only); not the real control.
// It keeps the chart and the viewport (fractions 0..1 of the full range set by updateFullRangeH)
// and raises ViewPortChanged on updateViewPort; it shows no image.
using System;
using System.Windows;
using System.Windows.Input;

namespace ChartDirector
{
    public enum WinChartMouseUsage { Default, Pan, ScrollOnDrag, ZoomIn, ZoomOut }

    public enum WinChartDirection { Horizontal, HorizontalVertical }

    public class WinViewPortEventArgs : EventArgs
    {
        public WinViewPortEventArgs(bool needUpdateChart) { NeedUpdateChart = needUpdateChart; }
        public bool NeedUpdateChart { get; }
    }

    public class WPFViewPortEventArgs : WinViewPortEventArgs
    {
        public WPFViewPortEventArgs(bool needUpdateChart) : base(needUpdateChart) { }
    }

    public class WPFChartViewer : FrameworkElement
    {
        private double _fullStart, _fullEnd = 1;

        public BaseChart Chart { get; set; }
        public double ViewPortLeft { get; set; }
        public double ViewPortTop { get; set; }
        public double ViewPortWidth { get; set; } = 1;
        public double ViewPortHeight { get; set; } = 1;
        public double ViewPortRight => ViewPortLeft + ViewPortWidth;
        public double ZoomInWidthLimit { get; set; }
        public double MouseWheelZoomRatio { get; set; }
        public WinChartMouseUsage MouseUsage { get; set; }
        public WinChartDirection ScrollDirection { get; set; }
        public WinChartDirection ZoomDirection { get; set; }
        public int PlotAreaMouseX { get; private set; }
        public int PlotAreaMouseY { get; private set; }
        public bool IsMouseOnPlotArea { get; private set; }
        public bool IsInViewPortChangedEvent { get; private set; }

        public event EventHandler<WPFViewPortEventArgs> ViewPortChanged;
        public event MouseEventHandler MouseMovePlotArea;

        public void updateViewPort(bool needUpdateChart, bool needUpdateImageMap)
        {
            IsInViewPortChangedEvent = true;
            try { ViewPortChanged?.Invoke(this, new WPFViewPortEventArgs(needUpdateChart)); }
            finally { IsInViewPortChangedEvent = false; }
        }

        public void updateDisplay() { }

        public void updateFullRangeH(string id, DateTime start, DateTime end, int updateType)
        {
            _fullStart = ChartDirector.Chart.CTime(start);
            _fullEnd = ChartDirector.Chart.CTime(end);
        }

        public double getValueAtViewPort(string id, double ratio) => _fullStart + (_fullEnd - _fullStart) * ratio;

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            var p = e.GetPosition(this);
            PlotAreaMouseX = (int)p.X;
            PlotAreaMouseY = (int)p.Y;
            // Set on every move anywhere over the control and never cleared, and MouseMovePlotArea
            // fires for all of these moves; ChartDirector limits both to the plot area.
            IsMouseOnPlotArea = true;
            MouseMovePlotArea?.Invoke(this, e);
        }
    }
}
