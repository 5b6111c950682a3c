using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views.Configurations
{
    /// <summary>A page of the configuration window, over SMaxViewModel.</summary>
    public partial class SMax : UserControl
    {
        public SMax(SMaxViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
