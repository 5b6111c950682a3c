/*
 * Code-behind that, on the first Loaded event, asks an FFTChartSettingsViewModel in DataContext to
 * reapply its channel selection; it also exposes property and settings change events raised only
 * through its protected helpers.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using DataAcquisition.Helpers;
using DataAcquisition.ViewModels.Charts.Settings;

namespace DataAcquisition.Views
{
    public partial class FFTChartSettingsView : UserControl
    {
        private bool _isLoaded = false;

        public FFTChartSettingsView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }

        private void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The flag is never cleared, so later Loaded events, such as showing the view again,
            // do not reapply the selection.
            if (_isLoaded) return;
            _isLoaded = true;

            // DataContext est maintenant défini → re-vérifier la sélection
            if (this.DataContext is FFTChartSettingsViewModel vm)
            {
                vm.ReapplyChannelSelection();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public event EventHandler SettingsChanged;

        protected virtual void OnSettingsChanged()
        {
            SettingsChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
