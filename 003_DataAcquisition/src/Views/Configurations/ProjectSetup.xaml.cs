using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over ProjectSetupViewModel.</summary>
    public partial class ProjectSetup : UserControl
    {
        public ProjectSetup(ProjectSetupViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
