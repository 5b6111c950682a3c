/*
 * Holds one chart legend entry (channel name, processing type, colour text, visibility, last value
 * and unit) and raises PropertyChanged so WPF bindings refresh. Each setter assigns only when the
 * value differs, then notifies its own property and any derived read-only properties built from
 * that field. DisplayName, FullDescription, ColorBrush and LastValueText hold no state of their
 * own and are rebuilt from the fields on every read.
 */
using System.ComponentModel;
using System.Windows.Media;

namespace DataAcquisition.Models.Charts
{
    public class LegendItem : INotifyPropertyChanged
    {
        private string _channelName;
        private string _processingType;
        private string _color;
        /// <summary>
        /// New entries start visible, and LastValue starts at zero until a setter changes it.
        /// </summary>
        private bool _isVisible = true;
        private double _lastValue = 0;
        private string _unit = ""; // Unité du canal

        public string ChannelName
        {
            get => _channelName;
            set
            {
                // DisplayName and FullDescription both read _channelName, so their notifications
                // must follow the assignment or bound views keep showing the old name.
                if (_channelName != value)
                {
                    _channelName = value;
                    OnPropertyChanged(nameof(ChannelName));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(FullDescription));
                }
            }
        }

        public string ProcessingType
        {
            get => _processingType;
            set
            {
                if (_processingType != value)
                {
                    _processingType = value;
                    OnPropertyChanged(nameof(ProcessingType));
                    OnPropertyChanged(nameof(DisplayName));
                    OnPropertyChanged(nameof(FullDescription));
                }
            }
        }

        public string DisplayName
        {
            get
            {
                // Only DisplayName substitutes "Unknown"; FullDescription interpolates a null name
                // as empty text.
                var baseName = _channelName ?? "Unknown";

                if (string.IsNullOrEmpty(_processingType))
                {
                    return baseName;
                }

                // Known processing types map to suffixes, e.g. channel "CH1" with "dt" gives
                // "CH1_d/dt" and "Integration" gives "CH1_∫"; any other type is appended verbatim,
                // so "FFT" gives "CH1_FFT".
                switch (_processingType)
                {
                    case "Integration":
                        return $"{baseName}_∫";
                    case "dt":
                        return $"{baseName}_d/dt";
                    case "dt²":
                        return $"{baseName}_d²/dt²";
                    case "Mean":
                        return $"{baseName}_Mean";
                    case "RMS":
                        return $"{baseName}_RMS";
                    case "Min":
                        return $"{baseName}_Min";
                    case "Max":
                        return $"{baseName}_Max";
                    case "P-P":
                        return $"{baseName}_P-P";
                    default:
                        return $"{baseName}_{_processingType}";
                }
            }
        }

        public string Color
        {
            get => _color;
            set
            {
                if (_color != value)
                {
                    _color = value;
                    OnPropertyChanged(nameof(Color));
                    OnPropertyChanged(nameof(ColorBrush));
                }
            }
        }

        public SolidColorBrush ColorBrush
        {
            get
            {
                // A new brush is built on each read; ColorConverter accepts names such as "Red" or
                // hex such as "#FF0000", and any text it rejects falls into the catch and yields
                // gray, as does null or empty.
                try
                {
                    if (string.IsNullOrEmpty(_color))
                    {
                        return new SolidColorBrush(System.Windows.Media.Colors.Gray);
                    }

                    var color = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(_color);
                    return new SolidColorBrush(color);
                }
                catch
                {
                    return new SolidColorBrush(System.Windows.Media.Colors.Gray);
                }
            }
        }

        public bool IsVisible
        {
            get => _isVisible;
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged(nameof(IsVisible));
                }
            }
        }

        public double LastValue
        {
            get => _lastValue;
            set
            {
                // The comparison is exact, and because NaN never equals itself, assigning NaN
                // raises both notifications every time.
                if (_lastValue != value)
                {
                    _lastValue = value;
                    OnPropertyChanged(nameof(LastValue));
                    OnPropertyChanged(nameof(LastValueText));
                }
            }
        }

        /// <summary>
        /// Texte formaté: "Valeur unité" (ex: "15.34 mV")
        /// </summary>
        public string LastValueText => $"{_lastValue:F3} {_unit}";

        /// <summary>
        /// Unité du canal (ex: "mV", "°C", "Hz")
        /// </summary>
        public string Unit
        {
            get => _unit;
            set
            {
                // LastValueText combines the value rounded to three decimals in the current
                // culture with the unit, e.g. 15.3456 and "mV" give "15.346 mV"; an empty unit
                // leaves a trailing space.
                if (_unit != value)
                {
                    _unit = value;
                    OnPropertyChanged(nameof(Unit));
                    OnPropertyChanged(nameof(LastValueText)); // Met à jour aussi le texte formaté
                }
            }
        }

        public string FullDescription
        {
            get
            {
                // The returned text spans two lines, the channel and then either "Signal brut" or
                // the processing type.
                if (string.IsNullOrEmpty(_processingType))
                {
                    return $"Canal: {_channelName}\nSignal brut";
                }

                return $"Canal: {_channelName}\nTraitement: {_processingType}";
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null-conditional call skips raising when nothing has subscribed; being protected,
        /// derived classes can raise notifications too.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
