/*
 * Formats doubles for display with three decimals in the binding culture, showing N/A for NaN or
 * infinity, and parses text back to a double, falling back to 0.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace DataAcquisition.Converters
{
    public class SafeDoubleToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is double d)
            {
                if (double.IsNaN(d) || double.IsInfinity(d))
                    return "N/A";
                return d.ToString("N3", culture); // 3 décimales, format local
            }
            // Non-double values use their own ToString; null shows as 0.000.
            return value?.ToString() ?? "0.000";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (double.TryParse(value?.ToString(), NumberStyles.Any, culture, out var result))
                return result;
            return 0.0;
        }
    }
}
