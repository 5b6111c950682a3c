/*
 * Shows the licence page: once the markup is loaded, the injected LicenseSettingsViewModel becomes
 * the DataContext its bindings read.
 */
using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>The licence page of the configuration window.</summary>
    public partial class LicenseSettings : UserControl
    {
        public LicenseSettings(LicenseSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
