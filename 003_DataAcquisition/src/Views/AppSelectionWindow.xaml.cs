using DataAcquisition.ViewModels;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Licensing;
using DataAcquisition.Services.Navigation;
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace DataAcquisition.Views
{
    public partial class AppSelectionWindow : Window
    {
        private readonly INavigationService _navigationService;
        private readonly ILicenseService _licenseService;
        private readonly IDialogService _dialogService;
        private readonly IAuthenticationService _authService;
        private bool _allowClose = false;
        public AppSelectionWindow(INavigationService navigationService, ILicenseService licenseService,
                                 IDialogService dialogService, IAuthenticationService authService)
        {
            InitializeComponent();
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _licenseService = licenseService ?? throw new ArgumentNullException(nameof(licenseService));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            // Créer le ViewModel avec les services injectés
            var viewModel = new AppSelectionViewModel(_navigationService, _licenseService, _dialogService, _authService);
            DataContext = viewModel;
            MouseDown += Window_MouseDown;
            Closing += OnWindowClosing;
            viewModel.BackToLoginRequested += ViewModel_BackToLoginRequested;
            viewModel.LaunchDataAcquisitionRequested += ViewModel_LaunchDataAcquisitionRequested;
        }
        /// <summary>
        /// A close request is cancelled and the window only hidden, so the same instance and its
        /// view model stay alive. Only after AllowClose does it really close and OnClosed run.
        /// </summary>
        private void OnWindowClosing(object sender, CancelEventArgs e)
        {
            // Si on demande à fermer pour de vrai (via AllowClose), on laisse passer; fermée par
            // l'utilisateur quand elle est la fenêtre affichée, elle termine le programme.
            if (_allowClose || Application.Current?.MainWindow == this)
            {
                return;
            }
            e.Cancel = true;
            Hide(); // On cache la fenêtre à la place
        }
        /// <summary>
        /// Must be called before Close(), or the closing handler turns the close into a Hide.
        /// </summary>
        public void AllowClose()
        {
            _allowClose = true;
        }
        private void ViewModel_BackToLoginRequested(object sender, EventArgs e)
        {
        }
        private void ViewModel_LaunchDataAcquisitionRequested(object sender, EventArgs e)
        {
        }
        private void Window_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        }
        private void ApplicationCard_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is Border border && border.DataContext is ApplicationInfo app)
            {
                if (DataContext is AppSelectionViewModel viewModel)
                {
                    // Vérifier d'abord si l'application est en développement
                    if (!app.IsDeveloped)
                    {
                        // Application en développement - Afficher message "BIENTÔT DISPONIBLE"
                        e.Handled = true; // sans quoi la fenêtre lance DragMove après le message
                        _dialogService.ShowInfo($"\"{app.Name}\" is currently under development.\n\n" +
                                              $"This application will be available in a future update.\n\n" +
                                              $"Stay tuned for announcements!", "Coming Soon");
                        return; // Ne pas permettre la sélection
                    }
                    // Vérifier si l'application est disponible
                    if (!app.IsAvailable && !app.IsLicensed)
                    {
                        // Afficher un message clair que l'application nécessite une licence
                        e.Handled = true;
                        _dialogService.ShowWarning($"The application \"{app.Name}\" requires a license.\n\n" +
                                                 $"To access this application:\n" +
                                                 $"• Contact your vendor to purchase a license\n" +
                                                 $"• Or request a trial extension\n\n" +
                                                 $"Go to Configuration → License & Activation for more details.\n\n" +
                                                 $"Email: sales@vendor.example", "License Required");
                        return; // Ne pas permettre la sélection
                    }
                    // Application disponible - Effectuer la sélection normale
                    // Décocher toutes les autres apps
                    foreach (var otherApp in viewModel.AvailableApplications)
                    {
                        otherApp.IsSelected = false;
                    }
                    // Cocher celle-ci
                    app.IsSelected = true;
                    viewModel.SelectedApplication = app;
                }
            }
        }
        /// <summary>
        /// Unsubscribes so the view model holds no reference to this window after it closes.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            // Nettoyer les événements du ViewModel
            if (DataContext is AppSelectionViewModel viewModel)
            {
                viewModel.BackToLoginRequested -= ViewModel_BackToLoginRequested;
                viewModel.LaunchDataAcquisitionRequested -= ViewModel_LaunchDataAcquisitionRequested;
            }
            base.OnClosed(e);
        }
    }
}
