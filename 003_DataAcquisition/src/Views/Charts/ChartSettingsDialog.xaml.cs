/*
 * Shows a chart's settings in a dialog. The view is picked by the runtime type of the chart's
 * SettingsViewModel and bound to it, so edits go straight to that view model. The OK handler
 * closes the dialog with a true result only when validation does not fail.
 */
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
        private readonly IDialogService _dialogService;

        public ChartSettingsDialog(BaseChartViewModel chart, IDialogService dialogService)
        {
            InitializeComponent();
            _chart = chart;
            _dialogService = dialogService;
            Title = $"Settings - {chart.Title}";
            var settings = chart.SettingsViewModel;
            // A null settings view model falls through to the discard case and gets the base view.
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
            var settings = _chart.SettingsViewModel;
            // A null settings view model, or one that validates, closes the dialog. On failure,
            // its ValidationErrors are shown one per line and the dialog stays open.
            if (settings?.Validate() == false)
            {
                _dialogService.ShowWarning(string.Join(System.Environment.NewLine, settings.ValidationErrors), Title);
                return;
            }
            DialogResult = true;
        }
    }
}
