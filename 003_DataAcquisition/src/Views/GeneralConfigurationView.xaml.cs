/*
 * Code-behind for a WPF user control; its constructor only loads the layout defined in XAML.
 */
using System.Windows;
using System.Windows.Controls;
using DataAcquisition.ViewModels.Configurations;

namespace DataAcquisition.Views
{
    /// <summary>
    /// Interaction logic for GeneralConfigurationView.xaml
    /// </summary>
    public partial class GeneralConfigurationView : UserControl
    {
        public GeneralConfigurationView()
        {
            // This call builds the XAML-defined elements, so named elements exist only after it
            // runs.
            InitializeComponent();
        }
    }
}
