/*
 * Provides bindable view models for the trend chart legend and for statistic selection. Setters go
 * through SetProperty, and extra work runs only when SetProperty reports an actual change. Derived
 * display properties (ColorBrush, FilterIconVisibility, LastValueText) get their own notification
 * from the setter they depend on. TrendLegendItemViewModel also raises VisibilityChanged and
 * YAxisChanged, which lets a listener react to a toggle or an axis move without watching
 * PropertyChanged.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// ViewModel for an interactive legend item in the trend chart.
    /// Each item represents one series (channel × statistic) and supports
    /// visibility toggling and Y-axis assignment.
    /// </summary>
    public class TrendLegendItemViewModel : BaseViewModel
    {
        /// <summary>
        /// Raised only when IsVisible actually changes, and it carries the new value. Assigning the
        /// current value raises nothing.
        /// </summary>
        public event EventHandler<bool> VisibilityChanged;
        public event EventHandler<string> YAxisChanged;

        private string _channelName;
        private string _statisticType;
        private string _displayName;
        private string _seriesKey;
        private Color _color;
        private bool _isVisible = true;
        private bool _isVirtual;
        private string _yAxis = "y1";
        private bool _isFiltered;
        private double _lastValue = double.NaN;

        public string ChannelName
        {
            get => _channelName;
            set => SetProperty(ref _channelName, value);
        }

        public string StatisticType
        {
            get => _statisticType;
            set => SetProperty(ref _statisticType, value);
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public string SeriesKey
        {
            get => _seriesKey;
            set => SetProperty(ref _seriesKey, value);
        }

        public Color Color
        {
            get => _color;
            set
            {
                // ColorBrush is computed from _color, so the binding must be told to re-read it
                // whenever the colour changes.
                if (SetProperty(ref _color, value))
                {
                    OnPropertyChanged(nameof(ColorBrush));
                }
            }
        }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // A new brush is built on every read. Freeze makes it immutable, which lets WPF
                // share it across threads.
                var brush = new SolidColorBrush(_color);
                brush.Freeze();
                return brush;
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (SetProperty(ref _isVisible, value))
                {
                    // This fires after SetProperty has stored the value, so handlers reading
                    // IsVisible see the new state.
                    VisibilityChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsVirtual
        {
            get => _isVirtual;
            set => SetProperty(ref _isVirtual, value);
        }

        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                if (SetProperty(ref _isFiltered, value))
                {
                    OnPropertyChanged(nameof(FilterIconVisibility));
                }
            }
        }

        /// <summary>
        /// Collapsed hides the icon and also frees its layout space.
        /// </summary>
        public Visibility FilterIconVisibility => _isFiltered ? Visibility.Visible : Visibility.Collapsed;

        public string YAxis
        {
            get => _yAxis;
            set
            {
                if (SetProperty(ref _yAxis, value))
                {
                    // Handlers receive the new axis identifier, for example "y2", after it has
                    // been stored.
                    YAxisChanged?.Invoke(this, value);
                }
            }
        }

        /// <summary>
        /// Starts as NaN, which shows as "---" until a first value arrives.
        /// </summary>
        public double LastValue
        {
            get => _lastValue;
            set
            {
                if (SetProperty(ref _lastValue, value))
                {
                    OnPropertyChanged(nameof(LastValueText));
                }
            }
        }

        public string LastValueText
        {
            get
            {
                // This NaN check has to come first. Math.Abs(NaN) < 0.01 is false, so without it
                // NaN would fall through to the F4 branch.
                if (double.IsNaN(_lastValue))
                    return "---";

                // Use scientific notation for very small values
                if (Math.Abs(_lastValue) < 0.01)
                    return $"{_lastValue:E3}";
                else
                    return $"{_lastValue:F4}";
            }
        }
    }

    /// <summary>
    /// Represents a statistic type selection
    /// </summary>
    public class StatisticSelection : BaseViewModel
    {
        private string _statisticType;
        private string _displayName;
        private Color _color;
        /// <summary>
        /// New selections start selected.
        /// </summary>
        private bool _isSelected = true;

        public string StatisticType
        {
            get => _statisticType;
            set => SetProperty(ref _statisticType, value);
        }

        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        public bool IsSelected
        {
            get => _isSelected;
            set => SetProperty(ref _isSelected, value);
        }

        public Color Color
        {
            get => _color;
            set
            {
                if (SetProperty(ref _color, value))
                {
                    OnPropertyChanged(nameof(ColorBrush));
                }
            }
        }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // Like the legend item, this creates and freezes a fresh brush on every read.
                var brush = new SolidColorBrush(_color);
                brush.Freeze();
                return brush;
            }
        }
    }
}
