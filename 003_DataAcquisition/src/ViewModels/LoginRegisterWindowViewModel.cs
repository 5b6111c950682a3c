/*
 * Registers a new account. The bound fields feed RegisterAsync, which checks that the two
 * passwords match and calls the authentication service. It then either raises
 * RegistrationSuccessful or shows the service's message or the exception's message. IsLoading is
 * true during the call and makes RegisterCommand report that it cannot run. ShowLoginCommand only
 * raises ShowLoginRequested, for the window to switch back.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Input;
using DataAcquisition.Helpers;
using DataAcquisition.Services;

namespace DataAcquisition.ViewModels
{
    /// <summary>
    /// Account creation: raises RegistrationSuccessful once the account exists, and
    /// ShowLoginRequested when the user goes back to sign in.
    /// </summary>
    public class LoginRegisterWindowViewModel : BaseViewModel
    {
        public event EventHandler RegistrationSuccessful;
        public event EventHandler ShowLoginRequested;

        private readonly IAuthenticationService _authService;
        private string _userName;
        private string _email;
        private string _title;
        private string _password;
        private string _confirmPassword;
        private string _errorMessage;
        private bool _isLoading;

        public LoginRegisterWindowViewModel(IAuthenticationService authService)
        {
            _authService = authService;
            // The async lambda runs as a fire-and-forget Action; RegisterAsync catches its own
            // exceptions, so none escape from it.
            RegisterCommand = new RelayCommand(async () => await RegisterAsync(), () => !IsLoading);
            ShowLoginCommand = new RelayCommand(() => ShowLoginRequested?.Invoke(this, EventArgs.Empty));
        }

        public ICommand RegisterCommand { get; }
        public ICommand ShowLoginCommand { get; }

        public string UserName { get => _userName; set => SetProperty(ref _userName, value); }
        public string Email { get => _email; set => SetProperty(ref _email, value); }
        public string Title { get => _title; set => SetProperty(ref _title, value); }
        public string Password { get => _password; set => SetProperty(ref _password, value); }
        public string ConfirmPassword { get => _confirmPassword; set => SetProperty(ref _confirmPassword, value); }
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }

        public string ErrorMessage
        {
            get => _errorMessage;
            set
            {
                SetProperty(ref _errorMessage, value);
                // HasError is computed from ErrorMessage, so its change has to be raised here for
                // bindings to update.
                OnPropertyChanged(nameof(HasError));
            }
        }

        public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

        private async Task RegisterAsync()
        {
            // Cleared first, so a message from an earlier attempt does not remain after a new one.
            ErrorMessage = string.Empty;
            // Checked before the service call and before IsLoading is set; two null passwords
            // count as matching.
            if (Password != ConfirmPassword)
            {
                ErrorMessage = "Passwords do not match.";
                return;
            }

            IsLoading = true;
            try
            {
                // Email, user name, password and title are passed as typed, with no other local
                // checks.
                var result = await _authService.RegisterAsync(Email, UserName, Password, Title);
                if (result.IsSuccess)
                {
                    DebugHelper.Log(DebugLevel.Info, "RegisterVM", $"✅ Compte créé: {UserName}");
                    RegistrationSuccessful?.Invoke(this, EventArgs.Empty);
                }
                else
                {
                    ErrorMessage = result.ErrorMessage;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("RegisterVM", ex, "Erreur lors de l'inscription");
                ErrorMessage = $"Erreur: {ex.Message}";
            }
            finally
            {
                // Reset on every path, including a failed or throwing call, so the command can run
                // again.
                IsLoading = false;
            }
        }
    }
}
