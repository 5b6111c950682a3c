/*
 * Shows the task and sample rate page: once the markup is loaded, the injected
 * TaskAndSampleRateViewModel becomes the DataContext its bindings read.
 */
using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over TaskAndSampleRateViewModel.</summary>
    public partial class TaskAndSampleRate : UserControl
    {
        public TaskAndSampleRate(TaskAndSampleRateViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
