/*
 * Code-behind for the orbit chart settings panel, whose load step only logs progress for the
 * OrbitChartSettingsViewModel in DataContext; no channels or settings are loaded here.
 * PropertyChanged and SettingsChanged are raised only through the protected helpers.
 */
using DataAcquisition.Helpers;
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
namespace DataAcquisition.Views
{
    public partial class OrbitChartSettingsView : UserControl
    {
        private bool _isLoaded = false;
        public OrbitChartSettingsView()
        {
            InitializeComponent();
            this.Loaded += OnLoaded;
        }
        private async void OnLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Set once and never cleared, so the logging runs on the first Loaded only; a
            // DataContext of any other type skips it.
            if (_isLoaded) return;
            _isLoaded = true;
            var viewModel = DataContext as DataAcquisition.ViewModels.OrbitChartSettingsViewModel;
            if (viewModel != null)
            {
                // The catch logs any failure inside this async void handler, which would otherwise
                // surface as an unhandled dispatcher exception.
                try
                {
                    DebugHelper.Log(DebugLevel.Debug, "OrbitChartSettingsView", $"🔄 Chargement canaux disponibles AVANT settings pour: {viewModel.ParentChart?.Title}");
                    DebugHelper.Log(DebugLevel.Debug, "OrbitChartSettingsView", $"✅ Canaux disponibles chargés: {viewModel.AvailableChannels.Count}");
                    // Awaiting InvokeAsync at Loaded priority defers the next log until queued
                    // dispatcher work of higher priority, such as layout, has run, then resumes on
                    // the UI thread.
                    await this.Dispatcher.InvokeAsync(() =>
                    {
                        DebugHelper.Log(DebugLevel.Debug, "OrbitChartSettingsView", $"🔄 Chargement settings pour: {viewModel.ParentChart?.Title}");
                    }, System.Windows.Threading.DispatcherPriority.Loaded);
                    DebugHelper.Log(DebugLevel.Info, "OrbitChartSettingsView", $"✅ OrbitChartSettingsView complètement chargé pour: {viewModel.ParentChart?.Title}");
                }
                catch (System.Exception ex)
                {
                    DebugHelper.LogException("OrbitChartSettingsView", ex, "Erreur chargement");
                }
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
