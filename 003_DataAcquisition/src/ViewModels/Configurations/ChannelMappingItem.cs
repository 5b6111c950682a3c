/*
 * Bindable row for one physical DAQ channel in a mapping view. The editable fields (selection,
 * alias, description, unit and the sync flag) raise PropertyChanged so bound controls refresh.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Media;
using NationalInstruments.DAQmx;
using DataAcquisition.Helpers;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.ViewModels.Configurations
{
    public class ChannelMappingItem : INotifyPropertyChanged
    {
        private bool _isSelected;
        private string _alias;
        private string _description;
        private string _unit;
        private bool _syncToMAX;

        public string PhysicalChannel { get; set; }
        public string ChannelType { get; set; }
        /// <summary>
        /// TypeColor and the other auto-properties raise no change notification, so they should be
        /// set before the row is bound.
        /// </summary>
        public Brush TypeColor { get; set; }
        public string DeviceName { get; set; }

        public bool IsSelected
        {
            get => _isSelected;
            set { _isSelected = value; OnPropertyChanged(nameof(IsSelected)); }
        }

        public string Alias
        {
            get => _alias;
            // Raising HasAlias here keeps the derived flag in step with the alias.
            set { _alias = value; OnPropertyChanged(nameof(Alias)); OnPropertyChanged(nameof(HasAlias)); }
        }

        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        public string Unit
        {
            get => _unit;
            set { _unit = value; OnPropertyChanged(nameof(Unit)); }
        }

        public bool SyncToMAX
        {
            get => _syncToMAX;
            set { _syncToMAX = value; OnPropertyChanged(nameof(SyncToMAX)); }
        }

        /// <summary>
        /// Compares only with PhysicalChannel; e.g. Alias "DEV1/AI0" on channel "Dev1/ai0" gives
        /// false, and so does a blank alias.
        /// </summary>
        public bool HasAlias => !string.IsNullOrWhiteSpace(Alias) &&
                                !Alias.Equals(PhysicalChannel, StringComparison.OrdinalIgnoreCase);

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
