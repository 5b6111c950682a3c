/*
 * Every dialog goes through OnUiThread, which runs it directly when on the UI thread or when no
 * application exists, and otherwise hands it over with a blocking Dispatcher.Invoke; Owner picks
 * the window it is parented to. The Async variants show their dialog synchronously and return a
 * completed task, so the caller is held until the dialog closes. Results are reduced to bool,
 * bool?, a file name or the raw MessageBoxResult depending on the method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace DataAcquisition.Services.Dialogs
{
    /// <summary>The program's dialogs as WPF message boxes and file dialogs, shown on the UI thread over the active window.</summary>
    public class DialogService : IDialogService
    {
        /// <summary>
        /// Without a WPF Application there is no dispatcher, and the dialog runs on the calling
        /// thread.
        /// </summary>
        private static T OnUiThread<T>(Func<T> show)
        {
            var dispatcher = Application.Current?.Dispatcher;
            return dispatcher == null || dispatcher.CheckAccess() ? show() : dispatcher.Invoke(show);
        }

        /// <summary>
        /// The active window first, then the main window if visible; null leaves the box without an
        /// owner.
        /// </summary>
        private static Window Owner()
        {
            if (Application.Current == null) return null;
            foreach (Window window in Application.Current.Windows)
                if (window.IsActive) return window;
            return Application.Current.MainWindow?.IsVisible == true ? Application.Current.MainWindow : null;
        }

        /// <summary>
        /// The owner-less overload is used when no suitable window is found.
        /// </summary>
        private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image)
            => OnUiThread(() => Owner() is Window owner
                ? MessageBox.Show(owner, message, title, buttons, image)
                : MessageBox.Show(message, title, buttons, image));

        public void ShowAbout()
        {
            // Shows the assembly's four-part version, such as 1.2.0.0.
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            ShowInfo($"Data Acquisition\nVersion {version}\n\nAcquisition, display and recording for vibration test benches.", "About");
        }

        public void ShowInfo(string message, string title = "Information") => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information);
        public Task ShowInfoAsync(string message, string title = "Information") { ShowInfo(message, title); return Task.CompletedTask; }
        public void ShowWarning(string message, string title = "Warning") => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        public Task ShowWarningAsync(string message, string title = "Warning") { ShowWarning(message, title); return Task.CompletedTask; }
        public void ShowError(string message, string title = "Error") => Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
        public Task ShowErrorAsync(string message, string title = "Error") { ShowError(message, title); return Task.CompletedTask; }

        public bool ShowConfirm(string message, string title = "Confirmation")
            => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        public Task<bool> ShowConfirmAsync(string message, string title = "Confirmation") => Task.FromResult(ShowConfirm(message, title));

        public MessageBoxResult ShowCustomConfirm(string message, string title = "Confirmation", MessageBoxButton buttons = MessageBoxButton.YesNo)
            => Show(message, title, buttons, MessageBoxImage.Question);

        /// <summary>True when confirmed, null when cancelled.</summary>
        public bool? ShowWarningWithChoice(string title, string message, string confirmText = "Confirmer", string cancelText = "Annuler")
            => Show($"{message}\n\nOK: {confirmText}    Cancel: {cancelText}", title, MessageBoxButton.OKCancel, MessageBoxImage.Warning) == MessageBoxResult.OK
                ? true
                : null;

        /// <summary>The lines in a scrollable, read-only box.</summary>
        public void ShowScrollableWarning(List<string> messageLines, string title = "Warning")
        {
            // OnUiThread needs a return value, so ShowDialog's result is passed back and then
            // discarded.
            OnUiThread(() =>
            {
                // IsDefault and IsCancel let both Enter and Escape close the window, besides the
                // click handler.
                var close = new Button { Content = "OK", Width = 80, Margin = new Thickness(0, 8, 0, 0), HorizontalAlignment = HorizontalAlignment.Right, IsDefault = true, IsCancel = true };
                var panel = new DockPanel { Margin = new Thickness(10) };
                DockPanel.SetDock(close, Dock.Bottom);
                panel.Children.Add(close);
                panel.Children.Add(new TextBox
                {
                    Text = string.Join(Environment.NewLine, messageLines ?? new List<string>()),
                    IsReadOnly = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                });
                var window = new Window { Title = title, Width = 520, Height = 360, Content = panel, Owner = Owner(), WindowStartupLocation = WindowStartupLocation.CenterOwner };
                close.Click += (s, e) => window.Close();
                return window.ShowDialog();
            });
        }

        /// <summary>
        /// The default filter lists TDMS files first, with an all-files option.
        /// </summary>
        public string ShowOpenFileDialog(string filter = "Fichiers TDMS|*.tdms|Tous les fichiers|*.*")
            => OnUiThread(() =>
            {
                var dialog = new OpenFileDialog { Filter = filter };
                // Gives null when the user cancels the dialog.
                return dialog.ShowDialog(Owner()) == true ? dialog.FileName : null;
            });

        public Task<string> ShowOpenFileDialogAsync(string filter = "Fichiers TDMS|*.tdms|Tous les fichiers|*.*")
            => Task.FromResult(ShowOpenFileDialog(filter));
    }
}
