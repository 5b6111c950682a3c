/*
 * Shows the application settings page: once the markup is loaded, the injected
 * ApplicationSettingsViewModel becomes the DataContext its bindings read.
 */
using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over ApplicationSettingsViewModel.</summary>
    public partial class ApplicationSettings : UserControl
    {
        public ApplicationSettings(ApplicationSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
