using DataAcquisition.ViewModels.Configurations;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataAcquisition.Views
{
    public partial class ConfigurationView : Window
    {
        private readonly ConfigurationViewModel _viewModel;

        /// <summary>
        /// Takes its view model from the caller; the window subscribes to its events here and
        /// unsubscribes in OnClosed, so a view model that outlives the window does not keep it
        /// alive.
        /// </summary>
        public ConfigurationView(ConfigurationViewModel viewModel)
        {
            InitializeComponent();

            // Set loaded handler
            this.Loaded += ConfigurationView_Loaded;

            _viewModel = viewModel;
            DataContext = _viewModel;

            // Subscribe to events
            _viewModel.ConfigurationApplied += OnConfigurationApplied;
            _viewModel.ConfigurationCancelled += OnConfigurationCancelled;
            _viewModel.SelectionChanged += OnSelectionChanged;

            this.MouseDown += Window_MouseDown;
        }

        private void ConfigurationView_Loaded(object sender, RoutedEventArgs e)
        {
            // Set initial selection on the page chosen by the caller, else the first RadioButton (ProjectPath)
            string initialPage = _viewModel.SelectedPage ?? "ProjectPath";
            foreach (var child in NavigationPanel.Children)
            {
                // Only direct children of NavigationPanel are searched, so a "ProjectPath" button
                // nested inside another panel would never be found and nothing would start
                // checked.
                if (child is RadioButton rb && rb.Tag?.ToString() == initialPage)
                {
                    // Setting IsChecked raises Checked, which runs NavBar_Checked and loads the
                    // first page; this is why no explicit navigation follows.
                    rb.IsChecked = true;
                    break;
                }
            }
        }

        private void NavBar_Checked(object sender, RoutedEventArgs e)
        {
            // Checked also fires when a button is set checked from code, so the same path handles
            // the initial selection made on load.
            if (sender is RadioButton rb && rb.IsChecked == true)
            {
                string tag = rb.Tag?.ToString();

                // Handle submenu toggle for ShaftVibrationsParent
                if (tag == "ShaftVibrationsParent")
                {
                    // The parent entry only opens or closes the sub-menu and records the
                    // selection; the content area is left showing the previous page.
                    _viewModel.ToggleShaftVibrationsSubMenuCommand.Execute(null);

                    // Select the parent page - but don't navigate to a view
                    _viewModel.SelectPage(tag);
                    return; // Don't navigate to a content view
                }

                // For regular navigation
                _viewModel.SelectPage(tag);
                // SelectPage runs before NavigateToPage so the view model's selection already
                // matches when the page content is requested.
                NavigateToPage(tag);
            }
        }

        private void OnSelectionChanged(object sender, string pageTag)
        {
        }

        private void NavigateToPage(string pageTag)
        {
            if (string.IsNullOrEmpty(pageTag))
                return;

            try
            {
                // Special case: Don't navigate for the parent submenu item
                if (pageTag == "ShaftVibrationsParent")
                {
                    // Kept even though NavBar_Checked returns before calling this for the parent
                    // tag, so any other caller still gets an empty content area.
                    ConfigContentControl.Content = null;
                    return;
                }

                // Get the page content from the ViewModel
                var pageContent = _viewModel.GetPageContent(pageTag);
                // A null result leaves the current page in place rather than blanking it.
                if (pageContent != null)
                {
                    ConfigContentControl.Content = pageContent;
                }
            }
            catch (System.Exception)
            {
                // Any exception while building a page falls back to the TaskAndSampleRate page; an
                // exception thrown there is not caught.
                ShowDefaultPage();
            }
        }

        private void ShowDefaultPage()
        {
            // Show TaskAndSampleRate view as default
            var defaultView = _viewModel.GetPageContent("TaskAndSampleRate");
            ConfigContentControl.Content = defaultView;
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Déclencher le déplacement natif de la fenêtre
                DragMove();
            }
        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // Check if click is within the shaft vibrations menu or button
            var element = e.OriginalSource as FrameworkElement;
            bool isClickInMenu = false;

            // Walks up the logical tree via Parent; elements whose parent is not a
            // FrameworkElement end the walk, and such clicks count as outside the menu.
            while (element != null)
            {
                // Clicks on the parent button, the sub-menu itself or its two child entries keep
                // the sub-menu open; any other click closes it.
                if (element.Name == "rdShaftVibrations" ||
                    element.Name == "SubMenuShaftVibrations" ||
                    (element as RadioButton)?.Tag?.ToString() == "Balancing" ||
                    (element as RadioButton)?.Tag?.ToString() == "Smax")
                {
                    isClickInMenu = true;
                    break;
                }
                element = element.Parent as FrameworkElement;
            }

            // If click is outside, close the submenu
            if (!isClickInMenu && _viewModel != null)
            {
                _viewModel.CloseShaftVibrationsSubMenu();
            }

        }

        // Event handler for configuration applied
        private void OnConfigurationApplied(object sender, System.EventArgs e)
        {
        }

        // Event handler for configuration cancelled
        private void OnConfigurationCancelled(object sender, System.EventArgs e)
        {
            // Close the configuration window
            this.Close();
        }

        // Override to unsubscribe from events when window closes
        protected override void OnClosed(System.EventArgs e)
        {
            if (_viewModel != null)
            {
                _viewModel.ConfigurationApplied -= OnConfigurationApplied;
                _viewModel.ConfigurationCancelled -= OnConfigurationCancelled;
                _viewModel.SelectionChanged -= OnSelectionChanged;
            }
            // Detaches the window-level handler too, so no close request reaches the view model
            // after the window is gone.
            this.MouseDown -= Window_MouseDown;
            base.OnClosed(e);
        }
    }
}
