/*
 * Maps an axis name string to one of four shared brushes, one each for y1 to y4.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DataAcquisition.Converters
{
    public class YAxisToColorConverter : IValueConverter
    {
        /// <summary>
        /// Created once and shared by every conversion.
        /// </summary>
        private static readonly SolidColorBrush Y1Brush = new SolidColorBrush(Color.FromRgb(0x21, 0x96, 0xF3)); // Bleu
        private static readonly SolidColorBrush Y2Brush = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50)); // Vert
        private static readonly SolidColorBrush Y3Brush = new SolidColorBrush(Color.FromRgb(0xFF, 0x98, 0x00)); // Ambre
        private static readonly SolidColorBrush Y4Brush = new SolidColorBrush(Color.FromRgb(0x9C, 0x27, 0xB0)); // Violet

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Lowercased first, so "Y2" and "y2" match; null or non-string values count as y1.
            string axis = (value as string)?.ToLower() ?? "y1";

            switch (axis)
            {
                case "y1": return Y1Brush;
                case "y2": return Y2Brush;
                case "y3": return Y3Brush;
                case "y4": return Y4Brush;
                // Any other name, such as "y5", also gets the y1 brush.
                default: return Y1Brush;
            }
        }

        /// <summary>
        /// One-way only; converting back throws.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
