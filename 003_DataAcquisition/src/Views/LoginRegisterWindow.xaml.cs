/*
 * Code-behind for a login and registration window whose DataContext is its view model. It focuses
 * the username box on load and lets a left-button press on a border drag the window. It keeps two
 * password pairs in step: each masked PasswordBox has a plain TextBox twin that is shown while the
 * show-password box is checked. Every edit in either twin is written to the view model's Password
 * or ConfirmPassword and copied into the other twin.
 */
using DataAcquisition.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataAcquisition.Views
{
    public partial class LoginRegisterWindow : Window
    {
        public LoginRegisterWindow(LoginRegisterWindowViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Focus sur le TextBox au chargement de la fenêtre
            Loaded += (s, e) =>
            {
                // The caret goes after any prefilled username, for example at index 5 for a
                // five-letter name.
                UsernameTextBox.Focus();
                // Placer le curseur à la fin du texte
                UsernameTextBox.CaretIndex = UsernameTextBox.Text.Length;
            };
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Left)
            {
                // Déclencher le déplacement natif de la fenêtre
                DragMove();
            }
        }

        /// <summary>
        /// PasswordBox.Password is not a dependency property and cannot be bound, so the value is
        /// pushed to the view model here.
        /// </summary>
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginRegisterWindowViewModel vm)
            {
                // Synchronize the password with the ViewModel
                vm.Password = PasswordBox1.Password;

                // Update visible password box as well if it's visible
                if (VisiblePasswordBox1.Visibility == Visibility.Visible)
                {
                    // The plain twin is refreshed here only while it is shown. Checking the box
                    // copies the current value in anyway.
                    VisiblePasswordBox1.Text = PasswordBox1.Password;
                }
            }
        }

        private void RePasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            if (DataContext is LoginRegisterWindowViewModel vm)
            {
                vm.ConfirmPassword = RePasswordBox.Password;

                // Update visible repassword box as well if it's visible
                if (VisibleRePasswordBox.Visibility == Visibility.Visible)
                {
                    VisibleRePasswordBox.Text = RePasswordBox.Password;
                }
            }
        }

        private void VisiblePasswordBox1_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is LoginRegisterWindowViewModel vm)
            {
                vm.Password = VisiblePasswordBox1.Text;
                // Writing Password raises PasswordChanged, which sets vm.Password again and writes
                // the same text back to this box.
                PasswordBox1.Password = VisiblePasswordBox1.Text;
            }
        }

        private void VisibleRePasswordBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (DataContext is LoginRegisterWindowViewModel vm)
            {
                vm.ConfirmPassword = VisibleRePasswordBox.Text;
                RePasswordBox.Password = VisibleRePasswordBox.Text;
            }
        }

        private void ShowPasswordCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Toggle to visible text box
            PasswordBox1.Visibility = Visibility.Collapsed;
            RePasswordBox.Visibility = Visibility.Collapsed;
            VisiblePasswordBox1.Visibility = Visibility.Visible;
            VisibleRePasswordBox.Visibility = Visibility.Visible;

            // Sync the passwords
            VisiblePasswordBox1.Text = PasswordBox1.Password;
            VisibleRePasswordBox.Text = RePasswordBox.Password;
        }

        private void ShowPasswordCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Toggle back to password boxes
            PasswordBox1.Visibility = Visibility.Visible;
            RePasswordBox.Visibility = Visibility.Visible;
            VisiblePasswordBox1.Visibility = Visibility.Collapsed;
            VisibleRePasswordBox.Visibility = Visibility.Collapsed;

            // Sync the passwords
            PasswordBox1.Password = VisiblePasswordBox1.Text;
            // These assignments raise the change handlers above, which set the view model values
            // again to the same text.
            RePasswordBox.Password = VisibleRePasswordBox.Text;
        }
    }
}
