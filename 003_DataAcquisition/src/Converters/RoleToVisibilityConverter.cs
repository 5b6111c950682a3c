/*
 * Converts a chart view model plus a ToolbarRole name passed as ConverterParameter into a
 * Visibility, so toolbar elements show only for roles the chart enables. Usable directly as a
 * markup extension with UseHidden and Invert set inline.
 */
using DataAcquisition.ViewModels.Charts;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using DataAcquisition.Helpers;
using DataAcquisition.ViewModels;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.Models.Charts;



namespace DataAcquisition.Converters
{
    [ValueConversion(typeof(BaseChartViewModel), typeof(Visibility))]
    public class RoleToVisibilityConverter : MarkupExtension, IValueConverter
    {
        private static readonly Visibility Visible = Visibility.Visible;
        private static readonly Visibility Collapsed = Visibility.Collapsed;
        private static readonly Visibility Hidden = Visibility.Hidden;

        /// <summary>
        /// Selects Hidden, which keeps layout space, instead of Collapsed whenever the result is
        /// not visible.
        /// </summary>
        public bool UseHidden { get; set; } = false;
        /// <summary>
        /// Flips the role check: with Invert set, an enabled role gives the non-visible result and
        /// a disabled one gives Visible.
        /// </summary>
        public bool Invert { get; set; } = false;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // A non-chart value, a non-string parameter or an unparsable role name all fall
                // through to the non-visible result.
                if (value is BaseChartViewModel chartVM && parameter is string roleStr)
                {
                    // Parsing ignores case in the role name.
                    if (Enum.TryParse<ToolbarRole>(roleStr, true, out var role))
                    {
                        bool isEnabled = chartVM.IsRoleEnabled(role);

                        if (Invert)
                            isEnabled = !isEnabled;

                        if (!isEnabled)
                        {
                            return UseHidden ? Hidden : Collapsed;
                        }
                        return Visible;
                    }
                }
                return UseHidden ? Hidden : Collapsed; // Par défaut cacher
            }
            catch
            {
                // Any exception, including one from IsRoleEnabled, hides the element instead of
                // failing the binding.
                return UseHidden ? Hidden : Collapsed;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // Each XAML use returns its own instance, so UseHidden or Invert set in markup
            // reach the converter that runs.
            return this;
        }
    }
}
