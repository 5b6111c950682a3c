using System;
using DataAcquisition.Constants;
using DataAcquisition.ViewModels;

namespace DataAcquisition.Models.UI
{
    /// <summary>
    /// One of the main window's 24 live displays: the channel it shows, as "{channel}_{function}",
    /// and the value of that function.
    /// </summary>
    public class DisplayChannelViewModel : BaseViewModel
    {
        private bool _isEnabled;
        private string _selectedChannel;
        private double _value;

        /// <summary>1 to 24.</summary>
        public int ChannelIndex { get; set; }

        public bool IsEnabled
        {
            get => _isEnabled;
            set => SetProperty(ref _isEnabled, value);
        }

        public string SelectedChannel
        {
            get => _selectedChannel;
            set => SetProperty(ref _selectedChannel, value);
        }

        public double Value
        {
            get => _value;
            set => SetProperty(ref _value, value);
        }

        /// <summary>The channel name without its function suffix: "ai3_RMS" gives "ai3".</summary>
        public string GetBaseChannelName(string suffixedName)
        {
            if (string.IsNullOrEmpty(suffixedName)) return suffixedName;
            foreach (var function in ApplicationConstants.FunctionTypes.AllTypes)
            {
                string suffix = "_" + function;
                if (suffixedName.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
                    return suffixedName.Substring(0, suffixedName.Length - suffix.Length);
            }
            return suffixedName;
        }
    }

    /// <summary>A column of live displays in the main window.</summary>
    public class DisplayColumnViewModel : BaseViewModel
    {
    }
}
