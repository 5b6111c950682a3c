/*
 * Code-behind for a chart settings panel that shows a skeleton placeholder until the view loads,
 * then reveals the channel grid and shows or collapses two of its columns from flags on the
 * BaseChartSettingsViewModel in DataContext. Loaded and Unloaded toggle a shared flag so the
 * reveal runs once per load. A channel's colour is picked in a Windows Forms colour dialog owned
 * by the hosting WPF window through the Win32Window adapter, then written back to the row item
 * before the grid is refreshed.
 */
using System;
using System.Windows.Controls;
using System.Windows;

namespace DataAcquisition.Views
{
    public partial class BaseChartSettingsView : UserControl
    {
        /// <summary>
        /// True between a Loaded event and the next Unloaded; stops a repeated Loaded from redoing
        /// the setup.
        /// </summary>
        private bool _isLoaded = false;
        /// <summary>
        /// Hidden rather than Collapsed keeps the grid's layout space while the skeleton shows;
        /// OnLoaded swaps the two.
        /// </summary>
        public BaseChartSettingsView()
        {
            InitializeComponent();
            // Initialement caché pour permettre le chargement du skeleton
            if (ChannelsDataGrid != null)
                ChannelsDataGrid.Visibility = Visibility.Hidden;
            // Gestionnaires d'événements
            this.Loaded += OnLoaded;
            this.Unloaded += OnUnloaded;
        }
        /// <summary>
        /// Marked async but awaits nothing, so every step runs synchronously within the Loaded
        /// event.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            if (_isLoaded) return;
            _isLoaded = true;
            // Mettre à jour la visibilité des colonnes maintenant que DataContext est disponible
            UpdateColumnVisibility();
            if (SkeletonLoader != null)
                SkeletonLoader.Visibility = Visibility.Collapsed;
            if (ChannelsDataGrid != null)
                ChannelsDataGrid.Visibility = Visibility.Visible;
            // Debug
            if (DataContext is DataAcquisition.ViewModels.Charts.BaseChartSettingsViewModel viewModel)
            {
                DataAcquisition.Helpers.DebugHelper.Log(
                    DataAcquisition.Helpers.DebugLevel.Info,
                    "BaseChartSettingsView",
                    $"BaseChartSettingsView affiché pour: {viewModel.ParentChart?.Title}");
            }
        }
        /// <summary>
        /// Clearing the flag lets the next Loaded, for example after the control is shown again,
        /// rerun the setup.
        /// </summary>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_isLoaded) return;
            _isLoaded = false;
        }
        /// <summary>
        /// Reads the two flags once per load, so a later change to ShowYAxisColumn or
        /// ShowFunctionTypeColumn shows only after the view unloads and loads again. With any other
        /// DataContext, or none, the columns keep their XAML visibility and nothing is logged.
        /// </summary>
        private void UpdateColumnVisibility()
        {
            if (DataContext is DataAcquisition.ViewModels.Charts.BaseChartSettingsViewModel viewModel)
            {
                if (YAxisColumn != null)
                    YAxisColumn.Visibility = viewModel.ShowYAxisColumn ? Visibility.Visible : Visibility.Collapsed;
                if (FunctionTypeColumn != null)
                    FunctionTypeColumn.Visibility = viewModel.ShowFunctionTypeColumn ? Visibility.Visible : Visibility.Collapsed;
                DataAcquisition.Helpers.DebugHelper.Log(
                    DataAcquisition.Helpers.DebugLevel.Info,
                    "BaseChartSettingsView",
                    $"📊 Colonnes: ShowYAxis={viewModel.ShowYAxisColumn}, ShowFunctionType={viewModel.ShowFunctionTypeColumn}");
            }
        }
        private void ActiveCheckBox_Changed(object sender, RoutedEventArgs e)
        {
        }
        private void FilterNameComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        private void FilterTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }
        /// <summary>
        /// Only logs; a selected item that is not a string is ignored.
        /// </summary>
        private void ChannelComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is string selectedChannel)
            {
                // Log pour debug
                DataAcquisition.Helpers.DebugHelper.Log(
                    DataAcquisition.Helpers.DebugLevel.Debug,
                    "BaseChartSettingsView",
                    $"Canal sélectionné: {selectedChannel}");
            }
        }
        private void IntegrationComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox comboBox && comboBox.SelectedItem is string selectedType)
            {
                // Log pour debug
                DataAcquisition.Helpers.DebugHelper.Log(
                    DataAcquisition.Helpers.DebugLevel.Debug,
                    "BaseChartSettingsView",
                    $"Type de fonction sélectionné: {selectedType}");
            }
        }
        /// <summary>
        /// The button's Tag must hold the row's ChannelConfigItem; any other Tag makes the click do
        /// nothing. The WPF colour is copied channel by channel, alpha included, into the
        /// System.Drawing colour the dialog expects, and copied back on OK; Cancel leaves the item
        /// untouched.
        /// </summary>
        private void ColorSelectButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button button && button.Tag is DataAcquisition.ViewModels.Charts.BaseChartSettingsViewModel.ChannelConfigItem channelItem)
            {
                using (var colorDialog = new System.Windows.Forms.ColorDialog())
                {
                    // Couleur actuelle
                    var currentColor = channelItem.Color;
                    colorDialog.Color = System.Drawing.Color.FromArgb(
                        currentColor.A, currentColor.R, currentColor.G, currentColor.B);
                    colorDialog.FullOpen = true;
                    // Fenêtre parente du dialogue, si disponible
                    var parent = Window.GetWindow(this);
                    System.Windows.Forms.DialogResult result;
                    // With an owner handle the dialog is modal to the hosting window; when the
                    // control has no window it opens without an owner.
                    if (parent != null)
                    {
                        var helper = new System.Windows.Interop.WindowInteropHelper(parent);
                        result = colorDialog.ShowDialog(new Win32Window(helper.Handle));
                    }
                    else
                    {
                        result = colorDialog.ShowDialog();
                    }
                    if (result == System.Windows.Forms.DialogResult.OK)
                    {
                        var selectedColor = colorDialog.Color;
                        channelItem.Color = System.Windows.Media.Color.FromArgb(
                            selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B);
                        DataAcquisition.Helpers.DebugHelper.Log(
                            DataAcquisition.Helpers.DebugLevel.Debug,
                            "BaseChartSettingsView",
                            $"Couleur sélectionnée: {channelItem.Color} pour le canal {channelItem.ChannelName}");
                        // Rafraîchir la DataGrid
                        ChannelsDataGrid.Items.Refresh();
                        // Invoke at Background priority holds this handler until the default view
                        // of ItemsSource is refreshed after higher-priority dispatcher work has
                        // run.
                        this.Dispatcher.Invoke(() => {
                            System.Windows.Data.CollectionViewSource.GetDefaultView(ChannelsDataGrid.ItemsSource).Refresh();
                        }, System.Windows.Threading.DispatcherPriority.Background);
                    }
                }
            }
        }
    }
    // Helper pour le parent Win32
    public class Win32Window : System.Windows.Forms.IWin32Window
    {
        /// <summary>
        /// Wraps a raw window handle, here from WindowInteropHelper, so a Windows Forms dialog can
        /// take a WPF window as its owner.
        /// </summary>
        private readonly IntPtr _handle;
        public Win32Window(IntPtr handle)
        {
            _handle = handle;
        }
        public IntPtr Handle => _handle;
    }
}
