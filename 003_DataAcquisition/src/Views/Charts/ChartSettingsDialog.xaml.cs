using System.Windows;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.ViewModels;
using DataAcquisition.ViewModels.Charts.Base;
using DataAcquisition.ViewModels.Charts.Settings;

namespace DataAcquisition.Views.Charts
{
    /// <summary>A chart's settings: the view for its kind of settings, and OK once they validate.</summary>
    public partial class ChartSettingsDialog : Window
    {
        private readonly BaseChartViewModel _chart;

        public ChartSettingsDialog(BaseChartViewModel chart, IDialogService dialogService)
        {
            InitializeComponent();
            _chart = chart;
            Title = $"Settings - {chart.Title}";
            var settings = chart.SettingsViewModel;
            FrameworkElement view = settings switch
            {
                FFTChartSettingsViewModel => new FFTChartSettingsView(),
                OrbitChartSettingsViewModel => new OrbitChartSettingsView(),
                _ => new BaseChartSettingsView(),
            };
            view.DataContext = settings;
            SettingsHost.Content = view;
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (_chart.SettingsViewModel?.Validate() == false) return;
            DialogResult = true;
        }
    }
}
