/*
 * Gives the chart render requests their WPF colours. The time, FFT and orbit requests derive from
 * ChartRenderColors, so one ApplyTheme call sets their seven shared colours from a ChartTheme. The
 * series and orbit colours are separate, and the theme does not set them.
 */
using System.Windows.Media;
using DataAcquisition.Services.Themes;

namespace DataAcquisition.Services.Charts.Models
{
    // The WPF colours of the render requests (their data is in RenderRequests.cs).

    /// <summary>The chart colours a render request carries, which a theme can set.</summary>
    public abstract class ChartRenderColors
    {
        public Color Cursor1Color { get; set; }
        public Color Cursor2Color { get; set; }
        public Color AxisColor { get; set; }
        public Color BackgroundColor { get; set; }
        public Color GridColor { get; set; }
        public Color PlotAreaColor { get; set; }
        public Color TextColor { get; set; }

        /// <summary>Takes the chart colours of <paramref name="theme"/>.</summary>
        public void ApplyTheme(ChartTheme theme)
        {
            // A null theme leaves every colour as it was.
            if (theme == null) return;
            (Cursor1Color, Cursor2Color, AxisColor, BackgroundColor, GridColor, PlotAreaColor, TextColor) =
                (theme.Cursor1Color, theme.Cursor2Color, theme.AxisColor, theme.BackgroundColor, theme.GridColor, theme.PlotAreaColor, theme.TextColor);
        }
    }

    public partial class TimeChannelData
    {
        public Color Color { get; set; } = Colors.Blue;
    }

    public partial class FFTSeriesData
    {
        public Color Color { get; set; } = Colors.Blue;
    }

    public partial class TimeRenderRequest : ChartRenderColors
    {
    }

    public partial class FFTRenderRequest : ChartRenderColors
    {
    }

    public partial class OrbitRenderRequest : ChartRenderColors
    {
        /// <summary>
        /// ApplyTheme does not set these four orbit colours.
        /// </summary>
        public Color OrbitColor { get; set; } = Colors.Blue;
        public Color CurrentPointColor { get; set; }
        public Color StartPointColor { get; set; }
        public Color ReferenceCircleColor { get; set; }
    }
}
