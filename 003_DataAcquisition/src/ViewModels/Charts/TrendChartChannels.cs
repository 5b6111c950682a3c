/*
 * Keeps per-channel time-series points and per-channel chart settings for the trend chart.
 * TrendSeriesBuffer holds timestamps and values in two parallel lists. Add appends a point and
 * drops the oldest points once the capacity is passed. TrimBefore drops the leading points that
 * fall before a cutoff time. The getters return array copies. TrendChannelConfig is a bindable
 * settings object whose properties, apart from ItemId and RealChannelName, raise change
 * notifications through SetProperty.
 */
using DataAcquisition.ViewModels.Charts.Base;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using FilterDetails = DataAcquisition.ViewModels.Charts.Base.BaseChartViewModel.FilterDetails;

namespace DataAcquisition.ViewModels.Charts
{
    #region Helper Classes

    /// <summary>
    /// Bounded buffer for time-series data.
    /// Automatically trims data beyond a configurable maximum capacity.
    /// </summary>
    public class TrendSeriesBuffer
    {
        /// <summary>
        /// Largest number of points kept. For example, with a capacity of 3, adding a fourth point
        /// removes the oldest one.
        /// </summary>
        private readonly int _maxCapacity;
        /// <summary>
        /// Index i in _timestamps and in _values describes the same point, so every change must
        /// touch both lists in the same way.
        /// </summary>
        private readonly List<double> _timestamps = new List<double>();
        private readonly List<double> _values = new List<double>();

        public TrendSeriesBuffer(int maxCapacity = 10000)
        {
            _maxCapacity = maxCapacity;
        }

        public int Count => _timestamps.Count;

        /// <summary>
        /// An empty buffer reports 0 for both timestamps, which cannot be told apart from a real
        /// timestamp of 0. LastValue reports NaN instead.
        /// </summary>
        public double FirstTimestamp => _timestamps.Count > 0 ? _timestamps[0] : 0;
        public double LastTimestamp => _timestamps.Count > 0 ? _timestamps[_timestamps.Count - 1] : 0;
        public double LastValue => _values.Count > 0 ? _values[_values.Count - 1] : double.NaN;

        public void Add(double timestamp, double value)
        {
            _timestamps.Add(timestamp);
            _values.Add(value);

            // Trim if exceeding max capacity
            while (_timestamps.Count > _maxCapacity)
            {
                // Only one point is added per call, so this loop normally runs at most once.
                // RemoveAt(0) shifts every remaining element down.
                _timestamps.RemoveAt(0);
                _values.RemoveAt(0);
            }
        }

        /// <summary>
        /// Remove all data points with timestamps earlier than the specified cutoff.
        /// </summary>
        public void TrimBefore(double cutoffTime)
        {
            int removeCount = 0;
            // The scan stops at the first timestamp at or after the cutoff, so it assumes
            // timestamps are in ascending order. For example, with [1, 2, 5, 3] and a cutoff of 4,
            // only 1 and 2 are removed.
            for (int i = 0; i < _timestamps.Count; i++)
            {
                if (_timestamps[i] >= cutoffTime)
                    break;
                removeCount++;
            }

            if (removeCount > 0)
            {
                _timestamps.RemoveRange(0, removeCount);
                _values.RemoveRange(0, removeCount);
            }
        }

        public void Clear()
        {
            _timestamps.Clear();
            _values.Clear();
        }

        /// <summary>
        /// Each call builds a new array, so later changes to the buffer do not alter arrays already
        /// handed out.
        /// </summary>
        public double[] GetTimestamps() => _timestamps.ToArray();
        public double[] GetValues() => _values.ToArray();
    }

    #endregion

    #region Supporting Models

    /// <summary>
    /// Configuration for a single channel in the trend chart
    /// </summary>
    public class TrendChannelConfig : BaseViewModel
    {
        /// <summary>
        /// A fresh GUID string is assigned when each instance is created.
        /// </summary>
        public string ItemId { get; set; } = Guid.NewGuid().ToString();

        private string _channelName;
        private Color _color;
        private bool _isVisible = true;
        private bool _isFiltered;
        private bool _isVirtual;
        private string _yAxis = "y1";
        private string _functionType;

        public FilterDetails FilterDetails
        {
            get => _filterDetails;
            set => SetProperty(ref _filterDetails, value);
        }
        /// <summary>
        /// The tooltip prefers the text from FilterDetails. Without it, the result is "Filter
        /// active" when filtered and null otherwise. No change notification is raised for it when
        /// FilterDetails or IsFiltered change.
        /// </summary>
        public string FilterTooltip => FilterDetails?.TooltipText ?? (IsFiltered ? "Filter active" : null);

        public string ChannelName
        {
            get => _channelName;
            set => SetProperty(ref _channelName, value);
        }

        /// <summary>
        /// A plain auto-property, so unlike ChannelName, setting it raises no change notification.
        /// </summary>
        public string RealChannelName { get; set; }

        public Color Color
        {
            get => _color;
            set => SetProperty(ref _color, value);
        }

        public bool IsVisible
        {
            get => _isVisible;
            set => SetProperty(ref _isVisible, value);
        }

        public bool IsFiltered
        {
            get => _isFiltered;
            set => SetProperty(ref _isFiltered, value);
        }

        public bool IsVirtual
        {
            get => _isVirtual;
            set => SetProperty(ref _isVirtual, value);
        }

        public string YAxis
        {
            get => _yAxis;
            set => SetProperty(ref _yAxis, value);
        }

        public string FunctionType
        {
            get => _functionType;
            set => SetProperty(ref _functionType, value);
        }

        private FilterDetails _filterDetails;
    }
    #endregion
}
