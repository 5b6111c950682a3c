/*
 * Holds two fixed chart palettes, dark and light, and chooses between them by one shared static
 * mode. Each palette comes both as WPF Color values and as packed 0xRRGGBB integers for
 * ChartDirector. Every getter reads the mode when it is called, so changing the mode affects only
 * colors fetched afterwards.
 */
using System.Windows.Media;

namespace DataAcquisition.Services.Charts.Models
{
    public enum ChartThemeMode
    {
        Dark,
        Light,
        /// <summary>
        /// System is a valid value, but no getter tests for it, so it yields the light palette.
        /// </summary>
        System
    }

    public static class ChartTheme
    {
        /// <summary>
        /// Shared by the whole process and starts as Light, so every getter returns the light
        /// palette until the mode is set.
        /// </summary>
        private static ChartThemeMode _currentMode = ChartThemeMode.Light;

        public static ChartThemeMode CurrentMode
        {
            get => _currentMode;
            set
            {
                // Setting the same mode again does nothing, and a change runs no other code, so
                // colors already read are not refreshed.
                if (_currentMode != value)
                {
                    _currentMode = value;
                }
            }
        }

        // Dark theme 色彩
        public static class Dark
        {
            /// <summary>
            /// These colors are public static fields rather than constants, so code can reassign
            /// them, and later getter calls return the new values.
            /// </summary>
            public static Color Background = Color.FromRgb(30, 30, 30);        // #1E1E1E
            public static Color PlotArea = Color.FromRgb(37, 37, 38);          // #252526
            public static Color Grid = Color.FromRgb(60, 60, 60);              // #3C3C3C
            public static Color Text = Color.FromRgb(204, 204, 204);           // #CCCCCC
            public static Color Axis = Color.FromRgb(128, 128, 128);           // #808080

            // ChartDirector 格式 (RGB)
            public const int BackgroundChartDirector = 0x1E1E1E;
            /// <summary>
            /// Packed as 0xRRGGBB: 0x252526 splits into R 37, G 37, B 38, matching PlotArea above.
            /// </summary>
            public const int PlotAreaChartDirector = 0x252526;
            public const int GridChartDirector = 0x3C3C3C;
            public const int TextChartDirector = 0xCCCCCC;
        }

        // Light theme 色彩
        public static class Light
        {
            public static Color Background = Color.FromRgb(245, 245, 245);     // #F5F5F5
            public static Color PlotArea = Color.FromRgb(250, 250, 250);       // #FAFAFA
            public static Color Grid = Color.FromRgb(224, 224, 224);           // #E0E0E0
            public static Color Text = Color.FromRgb(51, 51, 51);              // #333333
            public static Color Axis = Color.FromRgb(102, 102, 102);           // #666666

            // ChartDirector 格式 (RGB)
            public const int BackgroundChartDirector = 0xFFFFFF;
            public const int PlotAreaChartDirector = 0xFAFAFA;
            public const int GridChartDirector = 0xE0E0E0;
            public const int TextChartDirector = 0x333333;
        }

        public static Color GetBackgroundColor()
        {
            // Only Dark is compared, so both Light and System take the light branch; every getter
            // below repeats this test.
            return CurrentMode == ChartThemeMode.Dark ? Dark.Background : Light.Background;
        }

        public static Color GetPlotAreaColor()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.PlotArea : Light.PlotArea;
        }

        public static Color GetGridColor()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.Grid : Light.Grid;
        }

        public static Color GetTextColor()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.Text : Light.Text;
        }

        public static Color GetAxisColor()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.Axis : Light.Axis;
        }

        public static int GetBackgroundChartDirector()
        {
            // For Light this returns 0xFFFFFF, while GetBackgroundColor returns the 245, 245, 245
            // Color.
            return CurrentMode == ChartThemeMode.Dark ? Dark.BackgroundChartDirector : Light.BackgroundChartDirector;
        }

        public static int GetPlotAreaChartDirector()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.PlotAreaChartDirector : Light.PlotAreaChartDirector;
        }

        public static int GetGridChartDirector()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.GridChartDirector : Light.GridChartDirector;
        }

        public static int GetTextChartDirector()
        {
            return CurrentMode == ChartThemeMode.Dark ? Dark.TextChartDirector : Light.TextChartDirector;
        }
    }
}
