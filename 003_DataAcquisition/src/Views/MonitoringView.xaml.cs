using System.Windows;
using System.Windows.Controls;

namespace DataAcquisition.Views
{
    /// <summary>
    /// Interaction logic for MonitoringView.xaml
    /// </summary>
    public partial class MonitoringView : UserControl
    {
        /// <summary>
        /// The parameterless constructor is what XAML uses to instantiate this view, so it must
        /// stay public.
        /// </summary>
        public MonitoringView()
        {
            InitializeComponent();
        }
    }
}
