/*
 * Asks the signed-in user to re-enter their password and, on success, sends the app back to the
 * main screen and closes itself. The password can be typed in a masked PasswordBox or a plain
 * TextBox, and the show-password checkbox swaps which one is shown. Each toggle copies the text
 * across, so the shown field holds the current value. AttemptUnlock reads the shown field, checks
 * it for the current user through the authentication service, and locks the controls while that
 * check runs. The shared _isFocusSet flag decides whether activation queues another attempt to put
 * the caret in the password field; each focus attempt sets it, and deactivation or a focus error
 * clears it.
 */
using DataAcquisition.Services;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.Navigation;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DataAcquisition.Views
{
    public partial class LockScreenWindow : Window
    {
        private readonly INavigationService _navigationService;
        private readonly IAuthenticationService _authService;
        private readonly IDialogService _dialogService;
        /// <summary>
        /// True once a focus attempt has run since the last deactivation. It is set even when the
        /// target field is hidden or disabled and no focus actually moves.
        /// </summary>
        private bool _isFocusSet = false;

        public LockScreenWindow(INavigationService navigationService,
                               IAuthenticationService authService,
                               IDialogService dialogService)
        {
            InitializeComponent();

            _navigationService = navigationService;
            _authService = authService;
            _dialogService = dialogService;

            // FORCE l'activation au démarrage
            this.Loaded += OnWindowLoaded;
            // Loaded only sets up tab order. ContentRendered and Activated queue the real focus
            // call.
            this.ContentRendered += OnContentRendered;
            this.Activated += OnWindowActivated;

            // Support pour les gestionnaires de fenêtres
            this.Focusable = true;
        }

        private void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Préparer les contrôles
            PrepareFocus();
        }

        private void OnContentRendered(object sender, EventArgs e)
        {
            // Focus sur le champ de mot de passe après le rendu de la fenêtre
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // ApplicationIdle lets layout and input finish first, so IsVisible and IsEnabled
                // reflect the rendered state when focus is set.
                SetFocusToPasswordField();
            }), DispatcherPriority.ApplicationIdle);
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Vérifier que le focus est sur le bon champ lors de l'activation
            if (!_isFocusSet)
            {
                // This handler and the OnActivated override both run on each activation. Each
                // checks the flag when it queues its call.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetFocusToPasswordField();
                }), DispatcherPriority.ApplicationIdle);
            }
        }

        private void PrepareFocus()
        {
            // Préparer les contrôles pour recevoir le focus
            PasswordBox.Focusable = true;
            VisiblePasswordBox.Focusable = true;

            // S'assurer que l'un des deux contrôles est visible
            if (ShowPasswordCheckBox.IsChecked == true)
            {
                // Définir les onglets
                VisiblePasswordBox.TabIndex = 1;
                PasswordBox.TabIndex = 2;
            }
            else
            {
                // Définir les onglets
                PasswordBox.TabIndex = 1;
                // The shown field gets tab index 1. With the checkbox unchecked the order is
                // PasswordBox, the collapsed VisiblePasswordBox (skipped by Tab while collapsed),
                // UnlockButton, then the checkbox.
                VisiblePasswordBox.TabIndex = 2;
            }

            UnlockButton.TabIndex = 3;
            ShowPasswordCheckBox.TabIndex = 4;
        }

        private void SetFocusToPasswordField()
        {
            try
            {
                // The flag is set before the attempt so a later Activated event does not queue
                // another one. The catch clears it so the next activation retries.
                _isFocusSet = true;

                // Faire focus sur la fenêtre d'abord
                this.Focus();

                // Puis sur le contrôle approprié
                if (ShowPasswordCheckBox.IsChecked == true)
                {
                    if (VisiblePasswordBox.IsVisible && VisiblePasswordBox.IsEnabled)
                    {
                        VisiblePasswordBox.Focus();
                        Keyboard.Focus(VisiblePasswordBox);
                        // Selecting all the text lets the first keystroke replace the shown
                        // password.
                        VisiblePasswordBox.SelectAll();
                    }
                }
                else
                {
                    // A collapsed or disabled field, for example while SetUnlockingState(true) is
                    // in effect, is skipped silently, and focus stays on the window.
                    if (PasswordBox.IsVisible && PasswordBox.IsEnabled)
                    {
                        PasswordBox.Focus();
                        Keyboard.Focus(PasswordBox);
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Erreur focus: " + ex.Message);
                _isFocusSet = false;
            }
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }

        private async void UnlockButton_Click(object sender, RoutedEventArgs e)
        {
            // A click and Return in either field all go through AttemptUnlock, which catches
            // errors from the authentication call itself.
            await AttemptUnlock();
        }

        private async void PasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Key.Return is the same key as Key.Enter. Other keys pass through to the field
            // untouched.
            if (e.Key == Key.Return)
            {
                await AttemptUnlock();
            }
        }

        private async void VisiblePasswordBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                await AttemptUnlock();
            }
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // Any edit hides the previous error and brings back the instruction text.
            HideError();
        }

        private void VisiblePasswordBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            HideError();
        }

        private void ShowPasswordCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // The masked value is copied before visibility is swapped, so the text the user sees
            // is the text AttemptUnlock will read.
            VisiblePasswordBox.Text = PasswordBox.Password;
            VisiblePasswordBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Collapsed;

            // Réorganiser le focus
            PrepareFocus();

            // Focus sur la box visible
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // This is deferred to idle so the box, collapsed a moment ago, has been laid out
                // before it takes focus.
                VisiblePasswordBox.Focus();
                VisiblePasswordBox.SelectAll();
            }), DispatcherPriority.ApplicationIdle);
        }

        private void ShowPasswordCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // This is the reverse copy, so edits made in plain view carry back into the masked
            // field.
            PasswordBox.Password = VisiblePasswordBox.Text;
            PasswordBox.Visibility = Visibility.Visible;
            VisiblePasswordBox.Visibility = Visibility.Collapsed;

            // Réorganiser le focus
            PrepareFocus();

            // Focus sur la box cachée
            Dispatcher.BeginInvoke(new Action(() =>
            {
                PasswordBox.Focus();
            }), DispatcherPriority.ApplicationIdle);
        }

        private async Task AttemptUnlock()
        {
            string password;

            // Only the shown field is read. Edits made since the last toggle exist only in that
            // field.
            if (ShowPasswordCheckBox.IsChecked == true)
            {
                password = VisiblePasswordBox.Text;
            }
            else
            {
                password = PasswordBox.Password;
            }

            // Empty or whitespace-only input, such as three spaces, is rejected here, before the
            // controls are locked or the service is called.
            if (string.IsNullOrWhiteSpace(password))
            {
                ShowError("Please enter your password");
                return;
            }

            try
            {
                // This disables the button, both fields and the checkbox, so neither a click nor
                // Return can start a second check while this one is awaited.
                SetUnlockingState(true);

                // Récupérer le nom d'utilisateur depuis la session
                string username = _authService.CurrentUser;
                // This early return still passes through finally, which re-enables the controls.
                if (string.IsNullOrEmpty(username))
                {
                    ShowError("No user logged in");
                    return;
                }

                // Vérifier le mot de passe
                var authResult = await _authService.AuthenticateAsync(username, password, false);

                // On success, navigation to the main screen runs before this window closes.
                if (authResult.IsSuccess)
                {
                    // Déverrouiller et aller vers l'écran principal
                    _navigationService.GoToMain();

                    // Close la fenêtre de verrouillage
                    this.Close();
                }
                else
                {
                    // A null ErrorMessage falls back to a generic text. The fields are cleared so
                    // the next try starts empty.
                    ShowError(authResult.ErrorMessage ?? "Incorrect password");
                    // The direct focus call below runs while the fields are still disabled, so it
                    // only sets the flag. The focus call queued by ShowError runs after finally
                    // has re-enabled them.
                    ClearPasswordFields();

                    // Remettre le focus pour une nouvelle saisie
                    SetFocusToPasswordField();
                }
            }
            catch (Exception ex)
            {
                ShowError($"Error during unlock: {ex.Message}");
            }
            finally
            {
                // This runs on every path after the lock, including the early return and a caught
                // exception.
                SetUnlockingState(false);
            }
        }

        private void SetUnlockingState(bool isUnlocking)
        {
            UnlockButton.IsEnabled = !isUnlocking;
            UnlockButton.Content = isUnlocking ? "CHECKING..." : "UNLOCK";
            LoadingIndicator.Visibility = isUnlocking ? Visibility.Visible : Visibility.Collapsed;

            PasswordBox.IsEnabled = !isUnlocking;
            VisiblePasswordBox.IsEnabled = !isUnlocking;
            ShowPasswordCheckBox.IsEnabled = !isUnlocking;
        }

        private void ClearPasswordFields()
        {
            PasswordBox.Password = "";
            VisiblePasswordBox.Text = "";
        }

        /// <summary>
        /// The update is posted through the dispatcher, so it applies on a later dispatcher turn,
        /// after the calling code has finished.
        /// </summary>
        private void ShowError(string message)
        {
            // Force l'exécution sur le thread UI
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    // Utiliser les contrôles XAML définis
                    ErrorText.Text = message;
                    ErrorText.Visibility = Visibility.Visible;
                    InstructionText.Visibility = Visibility.Collapsed;

                    // Journaliser le message affiché
                    Console.WriteLine($"Message d'erreur affiché: {message}");

                    // Restituer le focus sur le champ de saisie pour permettre la re-saisie
                    SetFocusToPasswordField();
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Erreur dans ShowError: {ex.Message}");
                }
            }));
        }

        private void HideError()
        {
            // Restaurer l'affichage normal
            ErrorText.Visibility = Visibility.Collapsed;
            // Unlike ShowError, this runs at once on the calling thread.
            InstructionText.Visibility = Visibility.Visible;
        }

        protected override void OnDeactivated(EventArgs e)
        {
            // Clearing the flag lets the next activation queue a new focus attempt.
            base.OnDeactivated(e);

            // Quand la fenêtre perd le focus, réinitialiser le flag
            // pour pouvoir le redonner à la prochaine activation
            _isFocusSet = false;
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);

            // Problème fréquent : la fenêtre s'active mais le contrôle n'est pas focusé
            // Forcer le focus à nouveau une fois l'application inactive
            if (!_isFocusSet)
            {
                // This queues a focus attempt at idle priority only while no attempt has run since
                // the last deactivation.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    SetFocusToPasswordField();
                }), DispatcherPriority.ApplicationIdle);
            }
        }
    }
}
