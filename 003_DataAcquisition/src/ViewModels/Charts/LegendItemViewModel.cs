/*
 * Legend entry for one chart channel, exposing its name, color, unit, Y axis, latest value and
 * filter state for WPF binding. Every settable property stores its value through SetProperty,
 * which raises PropertyChanged only when the value actually changes. Setters then raise extra
 * notifications for the computed properties (display name, brushes, tooltip, axis index and label,
 * value text) that read the same backing fields. Changes to IsVisible and YAxis are also raised as
 * the VisibilityChanged and YAxisChanged events, which carry the new value.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.ViewModels.Charts
{
    public class LegendItemViewModel : BaseChartViewModel.FilterableItemViewModel, INotifyPropertyChanged
    {
        #region Private Fields

        /// <summary>
        /// Defaults: a new item is visible, sits on axis "y1" and has an empty unit, which
        /// DisplayName treats as "no unit".
        /// </summary>
        private bool _isVisible = true;
        private string _yAxis = "y1";
        private string _unit = "";
        private bool _canChangeYAxis = true;
        private Color _filterColor = Colors.Orange;
        private string _channelName;
        private string _displayNameOverride;
        private Color _color;
        private bool _isVirtual;
        private double _lastValue;
        private bool _isFiltered;
        private object _tag;
        private string _seriesKey;
        private BaseChartViewModel.FilterDetails _filterDetails;
        #endregion

        #region Properties

        /// <summary>
        /// Identifiant de l'élément.
        /// </summary>
        public string ItemId { get; set; }

        /// <summary>
        /// Equality uses object.Equals, so value types are compared by value; for doubles, NaN
        /// equals NaN, so assigning NaN twice raises no second notification. Returns true only on a
        /// real change, which the setters use to gate their dependent notifications.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value)) return false;
            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
        public bool IsFiltered
        {
            get => _isFiltered;
            set
            {
                // The three filter display properties all read _isFiltered, so bindings to them
                // refresh only when this notification is raised for them.
                if (SetProperty(ref _isFiltered, value))
                {
                    // Notifier le changement des indicateurs visuels
                    OnPropertyChanged(nameof(FilterIconVisibility));
                    OnPropertyChanged(nameof(FilterIconBrush));
                    OnPropertyChanged(nameof(FilterTooltip));
                }
            }
        }

        public Color FilterColor
        {
            get => _filterColor;
            set
            {
                if (SetProperty(ref _filterColor, value))
                {
                    OnPropertyChanged(nameof(FilterIconBrush));
                }
            }
        }

        /// <summary>
        /// Détails du filtre appliqué (pour le tooltip)
        /// </summary>
        public new BaseChartViewModel.FilterDetails FilterDetails
        {
            get => _filterDetails;
            set
            {
                if (SetProperty(ref _filterDetails, value))
                {
                    OnPropertyChanged(nameof(FilterTooltip));
                }
            }
        }

        #region Propriétés pour l'affichage du filtre

        /// <summary>
        /// Brush pour l'icône de filtre (couleur du canal, semi-transparente)
        /// </summary>
        public Brush FilterIconBrush
        {
            get
            {
                if (!IsFiltered) return Brushes.Transparent;
                // Alpha 0x66 is 102 of 255, about 40 % opacity, over the channel color rather than
                // FilterColor. For example, a red channel (255,0,0) yields ARGB(102,255,0,0). A
                // new brush is built on every read.
                return new SolidColorBrush(Color.FromArgb(0x66, _color.R, _color.G, _color.B));
            }
        }

        /// <summary>
        /// Texte du tooltip du filtre
        /// </summary>
        public string FilterTooltip
        {
            get
            {
                // Null when unfiltered, so no tooltip text is supplied; otherwise falls back to a
                // fixed text when no filter details are set.
                if (!IsFiltered) return null;
                return FilterDetails?.TooltipText ?? "Filter active";
            }
        }

        /// <summary>
        /// Visibilité de l'icône de filtre
        /// </summary>
        public Visibility FilterIconVisibility
        {
            get
            {
                return IsFiltered ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        #endregion

        public bool CanChangeYAxis
        {
            get => _canChangeYAxis;
            set => SetProperty(ref _canChangeYAxis, value);
        }

        /// <summary>
        /// Tag pour stocker des métadonnées
        /// </summary>
        public object Tag
        {
            get => _tag;
            set => SetProperty(ref _tag, value);
        }

        /// <summary>
        /// Clé de la série associée
        /// </summary>
        public string SeriesKey
        {
            get => _seriesKey;
            set => SetProperty(ref _seriesKey, value);
        }

        public string ChannelName
        {
            get => _channelName;
            set
            {
                if (SetProperty(ref _channelName, value))
                {
                    // Notifier que DisplayName a changé
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(FullDescription));
                }
            }
        }

        public string DisplayNameOverride
        {
            get => _displayNameOverride;
            set
            {
                if (SetProperty(ref _displayNameOverride, value))
                {
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        /// <summary>
        /// Name precedence is the override, then the channel name, then "?". The unit is appended
        /// in brackets, and results over 20 characters are cut to 18 plus an ellipsis. Example:
        /// channel "Temperature_Sensor" (18 chars) with unit "°C" gives 23 chars, which is cut to
        /// "Temperature_Sensor…", losing the unit entirely.
        /// </summary>
        public string DisplayName
        {
            get
            {
                string name;

                if (!string.IsNullOrEmpty(_displayNameOverride))
                {
                    name = _displayNameOverride;
                }
                else
                {
                    name = string.IsNullOrEmpty(_channelName) ? "?" : _channelName;
                }

                if (!string.IsNullOrEmpty(_unit))
                {
                    name = $"{name} [{_unit}]";
                }

                if (name.Length > 20)
                {
                    name = name.Substring(0, 18) + "…";
                }

                return name;
            }
        }

        public Color Color
        {
            get => _color;
            set
            {
                if (SetProperty(ref _color, value))
                {
                    OnPropertyChanged(nameof(ColorBrush));
                    OnPropertyChanged(nameof(FilterIconBrush)); // Mettre à jour l'icône du filtre
                }
            }
        }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // Freezing makes the brush read-only, so WPF can use it on any thread without
                // tracking changes. A new instance is returned on each read.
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
                    // Raised after PropertyChanged and only on an actual change; the argument is
                    // the new visibility.
                    VisibilityChanged?.Invoke(this, value);
                }
            }
        }

        public bool IsVirtual
        {
            get => _isVirtual;
            set => SetProperty(ref _isVirtual, value);
        }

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
                // Precision shrinks as magnitude grows, judged on the absolute value so negatives
                // match positives. Examples: 1234.56 gives "1235", -250.44 gives "-250.4", 56.789
                // gives "56.79", 0.123456 gives "0.1235". The decimal separator follows the
                // current culture.
                if (double.IsNaN(_lastValue) || double.IsInfinity(_lastValue))
                    return "---";

                var absValue = Math.Abs(_lastValue);

                if (absValue >= 1000)
                    return $"{_lastValue:F0}";
                else if (absValue >= 100)
                    return $"{_lastValue:F1}";
                else if (absValue >= 10)
                    return $"{_lastValue:F2}";
                else if (absValue >= 1)
                    return $"{_lastValue:F3}";
                else
                    return $"{_lastValue:F4}";
            }
        }

        public string YAxis
        {
            get => _yAxis;
            set
            {
                // Index and label are derived from _yAxis, so both are notified before
                // YAxisChanged hands subscribers the new axis string.
                if (SetProperty(ref _yAxis, value))
                {
                    OnPropertyChanged(nameof(YAxisIndex));
                    OnPropertyChanged(nameof(YAxisLabel));
                    YAxisChanged?.Invoke(this, value);
                }
            }
        }

        public int YAxisIndex
        {
            get
            {
                // Maps "y1" to "y4" onto indexes 0 to 3. Any other string, including null, falls
                // back to index 0, the same as "y1".
                return _yAxis switch
                {
                    "y1" => 0,
                    "y2" => 1,
                    "y3" => 2,
                    "y4" => 3,
                    _ => 0
                };
            }
        }

        /// <summary>
        /// Removes every "y", so "y3" becomes "3". Null yields "1".
        /// </summary>
        public string YAxisLabel => _yAxis?.Replace("y", "") ?? "1";

        public string Unit
        {
            get => _unit;
            set
            {
                if (SetProperty(ref _unit, value))
                {
                    OnPropertyChanged(nameof(DisplayName));
                }
            }
        }

        public string FullDescription
        {
            get
            {
                // Builds a multi-line description: channel, optional virtual and filtered markers,
                // axis, optional unit, and the formatted last value. Example: virtual channel "A"
                // on "y2" with unit "V" and value 3.5 gives "Canal: A ⚡", "Axe: Y2", "Unit: V",
                // "Value: 3.500" on separate lines.
                var desc = $"Canal: {_channelName}";
                if (_isVirtual) desc += " ⚡";
                if (_isFiltered) desc += " 🔶";
                desc += $"\nAxe: Y{YAxisLabel}";
                if (!string.IsNullOrEmpty(_unit))
                    desc += $"\nUnit: {_unit}";
                desc += $"\nValue: {LastValueText}";
                return desc;
            }
        }

        #endregion

        #region Events

        public event EventHandler<bool> VisibilityChanged;
        public event EventHandler<string> YAxisChanged;

        #endregion

        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when no argument is given.
        /// Dependent properties are passed explicitly with nameof.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string name = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        #endregion
    }
}
