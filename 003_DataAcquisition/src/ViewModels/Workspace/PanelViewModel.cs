/*
 * Holds one workspace tab's state: a header that raises change notifications for the tab's
 * binding, a closable flag fixed at construction, and an observable chart list that the main
 * window reads when it places chart windows.
 */
using System.Collections.ObjectModel;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.ViewModels.Workspace
{
    /// <summary>A workspace panel (a tab of the main window) and the charts placed on it.</summary>
    public class PanelViewModel : BaseViewModel
    {
        private string _header;

        public PanelViewModel(string header, bool isClosable)
        {
            _header = header;
            IsClosable = isClosable;
        }

        public string Header
        {
            get => _header;
            set => SetProperty(ref _header, value);
        }

        public bool IsClosable { get; }

        public ObservableCollection<BaseChartViewModel> Charts { get; } = new ObservableCollection<BaseChartViewModel>();

        public void AddChart(BaseChartViewModel chart) => Charts.Add(chart);
    }
}
