using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over TriggerSetupViewModel.</summary>
    public partial class TriggerSetup : UserControl
    {
        public TriggerSetup(TriggerSetupViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
