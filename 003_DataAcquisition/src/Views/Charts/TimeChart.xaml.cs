/*
 * Time chart view: builds its XAML content, then binds it to the given time chart view model.
 */
using DataAcquisition.ViewModels.Charts;
using System.Windows.Controls;

namespace DataAcquisition.Views.Charts
{
    /// <summary>
    /// Interaction logic for TimeChart.xaml
    /// </summary>
    public partial class TimeChart : UserControl
    {
        public TimeChart(TimeChartViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
