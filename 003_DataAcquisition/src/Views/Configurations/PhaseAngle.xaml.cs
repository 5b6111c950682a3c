using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over PhaseAngleViewModel.</summary>
    public partial class PhaseAngle : UserControl
    {
        public PhaseAngle(PhaseAngleViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
