/*
 * Shows the power meter page: once the markup is loaded, the injected PowerMeterSettingsViewModel
 * becomes the DataContext its bindings read.
 */
using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over PowerMeterSettingsViewModel.</summary>
    public partial class PowerMeterSettings : UserControl
    {
        public PowerMeterSettings(PowerMeterSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
