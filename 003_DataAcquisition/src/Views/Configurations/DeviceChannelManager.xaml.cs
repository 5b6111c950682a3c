using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over DeviceChannelManagerViewModel.</summary>
    public partial class DeviceChannelManager : UserControl
    {
        public DeviceChannelManager(DeviceChannelManagerViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
