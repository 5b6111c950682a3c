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

        /// <summary>TreeView.SelectedItem cannot be bound: the selection is handed to the view model here.</summary>
        private void DeviceTree_SelectedItemChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<object> e)
            => ((DeviceChannelManagerViewModel)DataContext).SelectedTreeNode = e.NewValue as DeviceTreeNode;
    }
}
