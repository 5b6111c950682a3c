/*
 * The constructor sets the title, prompt and default text, and loading focuses the box. OK closes
 * the window only once the text parses as the chosen InputType.
 */
using System;
using System.Globalization;
using System.Windows;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.Views.CustomMessageWindows
{
    /// <summary>
    /// Type d'input pour la validation
    /// </summary>
    public enum InputType
    {
        Text,      // Texte libre
        Integer,   // Nombre entier
        Double     // Nombre décimal
    }

    /// <summary>Asks the user for one value, checked against its InputType before the dialog closes.</summary>
    public partial class CustomInputWindow : Window
    {
        private readonly IDialogService _dialogService;
        private readonly InputType _inputType;

        public CustomInputWindow(string title, string prompt, IDialogService dialogService, InputType inputType, string defaultValue)
        {
            InitializeComponent();
            Title = title;
            PromptText.Text = prompt;
            // A null default shows as an empty box.
            InputBox.Text = defaultValue ?? "";
            _dialogService = dialogService;
            _inputType = inputType;
            // Selecting the whole default text on load lets the first keystroke replace it.
            Loaded += (s, e) => { InputBox.Focus(); InputBox.SelectAll(); };
        }

        /// <summary>The text entered, once the dialog answered true.</summary>
        public string InputText => InputBox.Text;

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            // Parsing follows the current culture; for example, under a French culture "3,5" is
            // accepted as a Double. Text input always passes.
            bool valid = _inputType switch
            {
                InputType.Integer => int.TryParse(InputText, NumberStyles.Integer, CultureInfo.CurrentCulture, out _),
                InputType.Double => double.TryParse(InputText, NumberStyles.Float, CultureInfo.CurrentCulture, out _),
                _ => true,
            };
            if (!valid)
            {
                // Invalid input keeps the window open, and Double input gets the general number
                // message.
                _dialogService?.ShowWarning(_inputType == InputType.Integer ? "Veuillez entrer un nombre entier." : "Veuillez entrer un nombre.", Title);
                return;
            }
            // Setting DialogResult closes the dialog and makes ShowDialog return true.
            DialogResult = true;
        }
    }
}
