/*
 * Backs the login window. The constructor prefills the user name and remember-me flag from the
 * authentication service's last-used values. LoginCommand runs LoginAsync, which keeps IsLoggingIn
 * true for the whole attempt and asks the service to authenticate. On success it saves the
 * remember-me preference, loads post-login data through the running App, then raises
 * AuthenticationSuccessful. A failed result or an exception is put into ErrorMessage instead,
 * which also drives HasError.
 */
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using DataAcquisition.Helpers;
using DataAcquisition.Services;

namespace DataAcquisition.ViewModels
{
    public class LoginWindowViewModel : BaseViewModel, INotifyPropertyChanged
    {
        /// <summary>
        /// Raised after a successful login, once the preference has been saved and the post-login
        /// load has run. Because load errors are swallowed, it is raised even when that load fails.
        /// </summary>
        public event EventHandler AuthenticationSuccessful;
        public event EventHandler ShowRegistrationRequested;

        private readonly IAuthenticationService _authService;
        
        private bool _showPassword;
        private bool _rememberMe;
        private string _userName;
        private string _password;
        private bool _isLoggingIn;
        private string _errorMessage;

        public bool ShowPassword
        {
            get => _showPassword;
            set
            {
                _showPassword = value;
                OnPropertyChanged(nameof(ShowPassword));
            }
            
        }

        public bool RememberMe
        {
            get => _rememberMe;
            set
            {
                _rememberMe = value;
                OnPropertyChanged(nameof(RememberMe));
            }
        }

        /// <summary>
        /// Derived only from ErrorMessage, so the ErrorMessage setter must also raise the HasError
        /// notification. Setting ErrorMessage to an empty string or null clears the error state.
        /// </summary>
        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        public LoginWindowViewModel(IAuthenticationService authService)
        {
            _authService = authService;
            
            // Initialiser à partir des préférences
            UserName = _authService.LastUsedUsername;
            RememberMe = _authService.LastRememberMe;

            // LoginAsync catches its own exceptions, so errors from the awaited work end up in
            // ErrorMessage.
            LoginCommand = new RelayCommand(async () => await LoginAsync(), null);
            ExitCommand = new RelayCommand(() => Application.Current.Shutdown(), null);
            ShowRegistrationCommand = new RelayCommand(() => ShowRegistrationRequested?.Invoke(this, EventArgs.Empty), null);
        }

        public ICommand ShowRegistrationCommand { get; }

        // Méthode pour sauvegarder les préférences
        private void SaveToSettings()
        {
            // Si AuthenticationService est l'implémentation concrète
            if (_authService is AuthenticationService concreteService)
            {
                // Only the concrete AuthenticationService is handled here; any other
                // implementation leaves the preference unsaved by this method.
                concreteService.SaveRememberMePreference(RememberMe, UserName);
            }
        }

        public string UserName
        {
            get => _userName;
            set
            {
                _userName = value;
                OnPropertyChanged(nameof(UserName));
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                _password = value;
                OnPropertyChanged(nameof(Password));
            }
        }

        public bool IsLoggingIn
        {
            get => _isLoggingIn;
            set
            {
                _isLoggingIn = value;
                OnPropertyChanged(nameof(IsLoggingIn));
            }
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                _errorMessage = value;
                OnPropertyChanged(nameof(ErrorMessage));
                OnPropertyChanged(nameof(HasError));
            }
        }

        public ICommand LoginCommand { get; }
        public ICommand ExitCommand { get; }

        private async Task LoginAsync()
        {
            IsLoggingIn = true;
            // Clearing the previous message first makes HasError false while the new attempt runs.
            ErrorMessage = string.Empty;

            try
            {
                // The log entry records the user name and RememberMe flag but not the password.
                DebugHelper.Log(DebugLevel.Info, "LoginVM", $"🔐 Tentative de connexion pour: {UserName} (RememberMe: {RememberMe})");

                // 🆕 1. Authentification via IAuthenticationService
                var result = await _authService.AuthenticateAsync(UserName, Password, RememberMe);

                if (result.IsSuccess)
                {
                    DebugHelper.Log(DebugLevel.Info, "LoginVM", "✅ Authentification réussie");

                    // 🆕 2. Sauvegarder les préférences
                    _authService.SaveRememberMePreference(RememberMe, UserName);

                    // 🆕 3. Charger les données post-authentification via App
                    await LoadPostAuthDataAsync();

                    // 🆕 4. Notifier le succès
                    AuthenticationSuccessful?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, "LoginVM", $"❌ Échec authentification: {result.ErrorMessage}");
                    // The service's failure text is shown as given. AuthenticationSuccessful is
                    // not raised on this path.
                    ErrorMessage = result.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("LoginVM", ex, "Erreur lors du login");
                // This covers exceptions from AuthenticateAsync and from saving the preference.
                // The message shown is "Erreur: " followed by the exception text.
                ErrorMessage = $"Erreur: {ex.Message}";
            }
            finally
            {
                // Placed in finally so the busy flag is reset after success, a failed result or an
                // exception.
                IsLoggingIn = false;
            }
        }

        /// <summary>
        /// Charge les données nécessaires après authentification réussie
        /// </summary>
        private async Task LoadPostAuthDataAsync()
        {
            // If Application.Current is not an App, the load is skipped without logging anything.
            // Exceptions are logged and not rethrown, so the caller goes on to raise
            // AuthenticationSuccessful.
            try
            {
                DebugHelper.Log(DebugLevel.Info, "LoginVM", "🔄 Chargement données post-authentification...");

                // Accès à App pour les services non-authentification
                if (Application.Current is App app)
                {
                    // ✅ Charge SANS lancer les conditions différées
                    await app.LoadPostAuthDataAsync();
                    
                    DebugHelper.Log(DebugLevel.Info, "LoginVM", "✅ Données chargées (erreurs différées pour MainWindow)");
                }
            }
            catch (Exception ex)
            {
                // The error is only logged here, because the login window is still visible at this
                // point.
                DebugHelper.LogException("LoginVM", ex, "Erreur chargement post-auth (non bloquant)");
                // ✅ PAS de MessageBox ici - LoginWindow encore visible
            }
        }
    }
}
