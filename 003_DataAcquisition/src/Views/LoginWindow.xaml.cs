using DataAcquisition.ViewModels;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace DataAcquisition.Views
{
    public partial class LoginWindow : Window
    {
        public LoginWindow(LoginWindowViewModel viewModel)
        {
            InitializeComponent();
            
            // Set the ViewModel via DataContext
            DataContext = viewModel;
            
            // Явно устанавливаем фокус после загрузки окна
            Loaded += (s, e) => 
            {
                // Устанавливаем курсор в поле логина, если оно пустое
                if (string.IsNullOrWhiteSpace(UserNameTextBox.Text))
                {
                    // Runs on Loaded because Focus has no effect before the window is shown; the
                    // caret goes after any prefilled text.
                    UserNameTextBox.Focus();
                    UserNameTextBox.CaretIndex = UserNameTextBox.Text.Length;
                }
                else
                {
                    // Иначе в поле пароля
                    PasswordBox.Focus();
                }
            };
        }

        private void Border_MouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove requires the left button to be down, so other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                DragMove();
            }
        }
        
        // Обработчик события изменения пароля в PasswordBox
        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password cannot be bound in WPF, so the value is pushed by hand; with
            // any other DataContext the change is dropped.
            var viewModel = DataContext as LoginWindowViewModel;
            if (viewModel != null)
            {
                viewModel.Password = PasswordBox.Password;
            }
        }
        
        // Обработчик события изменения текста в видимом TextBox
        private void VisiblePasswordBox_TextChanged(object sender, RoutedEventArgs e)
        {
            var viewModel = DataContext as LoginWindowViewModel;
            if (viewModel != null)
            {
                viewModel.Password = VisiblePasswordBox.Text;
            }
        }
        
        // Обработчик включения показа пароля
        private void ShowPasswordCheckBox_Checked(object sender, RoutedEventArgs e)
        {
            // Скрываем PasswordBox и показываем TextBox
            PasswordBox.Visibility = Visibility.Collapsed;
            VisiblePasswordBox.Visibility = Visibility.Visible;
            // Setting Text raises TextChanged, so the view model receives the password again here;
            // edits made while visible then flow through this TextBox only.
            VisiblePasswordBox.Text = PasswordBox.Password;
        }
        
        // Обработчик выключения показа пароля
        private void ShowPasswordCheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            // Скрываем TextBox и показываем PasswordBox
            VisiblePasswordBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            // Copying the text back into the PasswordBox raises PasswordChanged, which writes the
            // same value to the view model, so both boxes and the view model hold one password
            // whichever box is shown.
            PasswordBox.Password = VisiblePasswordBox.Text;
        }
    }
} 
