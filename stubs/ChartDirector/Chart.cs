// Stand-in for the ChartDirector charting library (assembly netchartdir); not the real library.
// It is a renderer, so it is not rebuilt: charts keep their layers, data sets and axis scales so
// that the program's code runs, and nothing is drawn (makeChart writes no image). The time helpers
// are real: CTime counts seconds from DateTime.MinValue and NTime converts back; bSearch2 and
// arraySlice do what their names say.
using System;
using System.Collections.Generic;

namespace ChartDirector
{
    public static class Chart
    {
        public const int Transparent = unchecked((int)0xff000000);
        public const int Left = 4;
        public const int Center = 5;
        public const int Right = 6;
        public const int NoSymbol = 0;
        public const int CircleSymbol = 7;
        public const int DiamondSymbol = 3;
        public const int NoShape = 0;
        public const int DashLine = 0x0505;
        public const int DotLine = 0x0202;
        public const int DotDashLine = 0x05050205;
        public const int AltDashLine = 0x0A050505;
        public const double NoValue = 1.7e308;

        public static int Cross2Shape() => 9;
        public static int AllPassFilter() => 0;
        public static int StartOfDayFilter() => 1;
        /// <summary>
        /// Ignores the code, unlike ChartDirector, which uses it to register the license.
        /// </summary>
        public static void setLicenseCode(string code) { }

        public static double CTime(DateTime t) => t.Ticks / (double)TimeSpan.TicksPerSecond;
        public static double[] CTime(DateTime[] t) => Array.ConvertAll(t, CTime);
        public static DateTime NTime(double t) => new DateTime((long)Math.Round(t * TimeSpan.TicksPerSecond));

        /// <summary>Position of <paramref name="value"/> in the sorted slice [start, start + count):
        /// an index, with a fraction when it falls between two elements; clamped to the slice.</summary>
        public static double bSearch2(DateTime[] a, int start, int count, DateTime value)
        {
            int last = Math.Min(a.Length, start + count) - 1;
            if (last < start || value <= a[start]) return start;
            if (value >= a[last]) return last;
            int lo = start, hi = last;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                if (a[mid] <= value) lo = mid; else hi = mid;
            }
            return lo + (double)(value - a[lo]).Ticks / (a[hi] - a[lo]).Ticks;
        }

        public static T[] arraySlice<T>(T[] a, int start, int length)
        {
            start = Math.Max(0, start);
            length = Math.Max(0, Math.Min(length, a.Length - start));
            var slice = new T[length];
            Array.Copy(a, start, slice, 0, length);
            return slice;
        }
    }

    public class TextBox { }
    public class Mark { }

    public class TTFText
    {
        private readonly string _text;
        private readonly int _size;
        internal TTFText(string text, int size) { _text = text ?? ""; _size = size; }
        public void draw(int x, int y, int color) { }
        public void draw(int x, int y, int color, int alignment) { }
        /// <summary>
        /// Estimates the width as 0.6 of the font size per character (10 characters at size 10 give
        /// 60) instead of measuring the rendered text as ChartDirector does; the font name given to
        /// DrawArea.text is not kept.
        /// </summary>
        public int getWidth() => _text.Length * _size * 6 / 10;
    }

    public class DrawArea
    {
        public void circle(int cx, int cy, int rx, int ry, int edgeColor, int fillColor) { }
        public void polygon(int[] x, int[] y, int edgeColor, int fillColor) { }
        public TTFText text(string text, string font, int fontSize) => new TTFText(text, fontSize);
        public void vline(int y1, int y2, int x, int color) { }
    }

    public class PlotArea
    {
        internal int X, Y, Width, Height;
        public int getLeftX() => X;
        public int getRightX() => X + Width;
        public int getTopY() => Y;
        public int getBottomY() => Y + Height;
        public int getWidth() => Width;
    }

    public class Axis
    {
        /// <summary>
        /// An axis that is never given a scale stays at 0..1 here, where ChartDirector scales it
        /// from the data when the chart is laid out.
        /// </summary>
        private double _min, _max = 1;
        public void setColors(int axisColor) { }
        public void setColors(int axisColor, int labelColor, int titleColor) { }
        public void setLabelGap(int gap) { }
        public TextBox setLabelStyle(string font, int size, int color) => new TextBox();
        public void setLinearScale(double lower, double upper) { _min = lower; _max = upper; }
        public void setTickLength(int length) { }
        public void setTickLength(int major, int minor) { }
        public TextBox setTitle(string text, string font, int size, int color) => new TextBox();
        public double getMinValue() => _min;
        public double getMaxValue() => _max;
        /// <summary>
        /// Ignores the format and gives six significant digits; ChartDirector applies the given
        /// format string to the value.
        /// </summary>
        public string getFormattedLabel(double value, string format) => value.ToString("G6");
        public void setLabelFormat(string format) { }
        public void setMinTickInc(double inc) { }
        public void setTickDensity(int spacing) { }
        public void setFormatCondition(string condition) { }
        public void setFormatCondition(string condition, int operand) { }
        public void setMultiFormat(int filter1, string format1, int filter2, string format2) { }
        public void setDateScale(DateTime lower, DateTime upper) => setLinearScale(Chart.CTime(lower), Chart.CTime(upper));
        public void setDateScale(double lower, double upper) => setLinearScale(lower, upper);
        public void setAutoScale() { }
        public Mark addMark(double value, int color, string text) => new Mark();
    }

    public class DataSet
    {
        private readonly double[] _data;
        private readonly int _color;
        private readonly string _name;
        internal Axis UseYAxis;
        internal DataSet(double[] data, int color, string name, Axis axis) { _data = data ?? new double[0]; _color = color; _name = name; UseYAxis = axis; }
        public int getDataColor() => _color;
        public string getDataName() => _name;
        public double getPosition(int i) => getValue(i);
        public double getValue(int i) => i >= 0 && i < _data.Length ? _data[i] : Chart.NoValue;
        public Axis getUseYAxis() => UseYAxis;
        public void setDataSymbol(int symbol) { }
    }

    public class Layer
    {
        private readonly List<DataSet> _dataSets = new List<DataSet>();
        private readonly XYChart _chart;
        private double[] _xData = new double[0];
        private Axis _yAxis;
        internal Layer(XYChart chart) { _chart = chart; _yAxis = chart.yAxis(); }
        public DataSet addDataSet(double[] data, int color, string name)
        {
            var ds = new DataSet(data, color, name, _yAxis);
            _dataSets.Add(ds);
            return ds;
        }
        public DataSet getDataSet(int i) => _dataSets[i];
        public DataSet getDataSetByZ(int z) => _dataSets[z];
        public int getDataSetCount() => _dataSets.Count;
        /// <summary>Index of the x value nearest to <paramref name="x"/>, or -1 with no x data.</summary>
        public int getXIndexOf(double x)
        {
            int best = -1;
            for (int i = 0; i < _xData.Length; i++)
            {
                if (best < 0 || Math.Abs(_xData[i] - x) < Math.Abs(_xData[best] - x)) best = i;
            }
            return best;
        }
        public void setXData(double[] x) { _xData = x ?? new double[0]; }
        internal double[] XData => _xData;
        public void setLineWidth(int width) { }
        public void setUseYAxis(Axis axis) { _yAxis = axis; _dataSets.ForEach(d => d.UseYAxis = axis); }
        public void setUseYAxis2() => setUseYAxis(_chart.yAxis2());
    }

    public class LineLayer : Layer
    {
        internal LineLayer(XYChart chart) : base(chart) { }
        public void setFastLineMode() { }
    }

    public class SplineLayer : LineLayer
    {
        internal SplineLayer(XYChart chart) : base(chart) { }
    }

    public class ScatterLayer : LineLayer
    {
        internal ScatterLayer(XYChart chart) : base(chart) { }
    }

    public class BaseChart
    {
        protected readonly int Width, Height;
        protected BaseChart(int width, int height) { Width = width; Height = height; }
        public void setBackground(int color) { }
        public void setBackground(int color, int edgeColor, int raisedEffect) { }
        /// <summary>Draws nothing and writes no file: answers false.</summary>
        public bool makeChart(string path) => false;
        public int getWidth() => Width;
        public DrawArea getDrawArea() => new DrawArea();
        public DrawArea initDynamicLayer() => new DrawArea();
        /// <summary>
        /// Returns the color unchanged, so the line stays solid; ChartDirector returns a new color
        /// code that draws the given dash pattern.
        /// </summary>
        public int dashLineColor(int color, int pattern) => color;
        /// <summary>
        /// Ignores the format and rounds to at most four decimals (1.234567 gives "1.2346");
        /// ChartDirector formats the value by the given pattern.
        /// </summary>
        public string formatValue(double value, string format) => value.ToString("0.####");
        public TextBox addTitle(string text, string font, int size, int color) => new TextBox();
        public TextBox addTitle(string text, string font, int size, int color, int bgColor) => new TextBox();
        public TextBox addText(int x, int y, string text, string font, int size, int color, int alignment) => new TextBox();
    }

    public class XYChart : BaseChart
    {
        private readonly PlotArea _plotArea = new PlotArea();
        private readonly Axis _xAxis = new Axis(), _yAxis = new Axis(), _yAxis2 = new Axis();
        private readonly List<Layer> _layers = new List<Layer>();

        public XYChart(int width, int height) : base(width, height)
        {
            _plotArea.Width = width;
            _plotArea.Height = height;
        }

        public void setClipping() { }

        public PlotArea setPlotArea(int x, int y, int width, int height, int bgColor, int altBgColor, int edgeColor, int hGridColor, int vGridColor)
        {
            _plotArea.X = x; _plotArea.Y = y; _plotArea.Width = width; _plotArea.Height = height;
            return _plotArea;
        }

        public PlotArea getPlotArea() => _plotArea;
        public Axis xAxis() => _xAxis;
        public Axis yAxis() => _yAxis;
        public Axis yAxis2() => _yAxis2;
        /// <summary>
        /// Gives an axis that belongs to no chart and is never drawn; ChartDirector adds the axis
        /// to the chart.
        /// </summary>
        public Axis addAxis(int alignment, int offset) => new Axis();

        private T Add<T>(T layer) where T : Layer { _layers.Add(layer); return layer; }
        public LineLayer addLineLayer() => Add(new LineLayer(this));
        public LineLayer addLineLayer(double[] data, int color, string name)
        {
            var layer = addLineLayer();
            layer.addDataSet(data, color, name);
            return layer;
        }
        public ScatterLayer addScatterLayer(double[] x, double[] y, string name, int symbol, int size, int color)
        {
            var layer = Add(new ScatterLayer(this));
            layer.setXData(x);
            layer.addDataSet(y, color, name);
            return layer;
        }
        public SplineLayer addSplineLayer() => Add(new SplineLayer(this));
        public Layer getLayerByZ(int z) => _layers[z];
        public int getLayerCount() => _layers.Count;

        /// <summary>The x value of the layers nearest to the pixel x.</summary>
        public double getNearestXValue(int x)
        {
            double target = getXValue(x), best = target;
            double distance = double.MaxValue;
            foreach (var layer in _layers)
            {
                int i = layer.getXIndexOf(target);
                if (i >= 0 && Math.Abs(layer.XData[i] - target) < distance)
                {
                    best = layer.XData[i];
                    distance = Math.Abs(best - target);
                }
            }
            return best;
        }

        private static double Scale(double v, double min, double max) => max == min ? 0 : (v - min) / (max - min);
        public int getXCoor(double v) => _plotArea.X + (int)Math.Round(Scale(v, _xAxis.getMinValue(), _xAxis.getMaxValue()) * _plotArea.Width);
        public int getYCoor(double v) => getYCoor(v, _yAxis);
        public int getYCoor(double v, Axis axis) => _plotArea.Y + _plotArea.Height - (int)Math.Round(Scale(v, axis.getMinValue(), axis.getMaxValue()) * _plotArea.Height);
        public double getXValue(int x) => _xAxis.getMinValue() + (_xAxis.getMaxValue() - _xAxis.getMinValue()) * (x - _plotArea.X) / Math.Max(1, _plotArea.Width);
        public double getYValue(int y) => getYValue(y, _yAxis);
        public double getYValue(int y, Axis axis) => axis.getMinValue() + (axis.getMaxValue() - axis.getMinValue()) * (_plotArea.Y + _plotArea.Height - y) / Math.Max(1, _plotArea.Height);
    }
}
