// TextBoxKeyHandler.cs — Behavior WPF attaché
//
// Objectif : capturer Entrée / Escape sur un TextBox pour :
//  - Entrée → commit (équivaut à changer de field)
//  - Escape → revert (rétablir la valeur initiale)
//
// Usage XAML :
//   <TextBox behaviors:TextBoxKeyHandler.CommitCommand="{Binding UpdateFieldCommand}"
//            behaviors:TextBoxKeyHandler.CancelCommand="{Binding CancelEditCommand}" />

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataAcquisition.Behaviors
{
    /// <summary>
    /// Attached properties that route Enter and Escape on a TextBox to bound commands through one
    /// shared PreviewKeyDown handler, which reads both commands from the box at key time.
    /// </summary>
    public static class TextBoxKeyHandler
    {
        // ========== Dépendances : CommitCommand ==========
        public static readonly DependencyProperty CommitCommandProperty =
            DependencyProperty.RegisterAttached(
                "CommitCommand",
                typeof(ICommand),
                typeof(TextBoxKeyHandler),
                new PropertyMetadata(null, OnCommitCommandChanged));

        public static ICommand GetCommitCommand(DependencyObject obj)
            => (ICommand)obj.GetValue(CommitCommandProperty);

        public static void SetCommitCommand(DependencyObject obj, ICommand value)
            => obj.SetValue(CommitCommandProperty, value);

        /// <summary>
        /// Unsubscribing before subscribing means repeated changes never stack handlers, so each
        /// key press runs the handler at most once.
        /// </summary>
        private static void OnCommitCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Set on anything other than a TextBox, the property is stored but has no effect.
            if (d is not TextBox tb) return;

            // Retire l'ancien handler s'il existe
            tb.PreviewKeyDown -= TextBox_PreviewKeyDown;

            // Ajoute le handler seulement s'il y a une command
            if (e.NewValue != null)
                tb.PreviewKeyDown += TextBox_PreviewKeyDown;
        }

        // ========== Dépendances : CancelCommand ==========
        public static readonly DependencyProperty CancelCommandProperty =
            DependencyProperty.RegisterAttached(
                "CancelCommand",
                typeof(ICommand),
                typeof(TextBoxKeyHandler),
                new PropertyMetadata(null, OnCancelCommandChanged));

        public static ICommand GetCancelCommand(DependencyObject obj)
            => (ICommand)obj.GetValue(CancelCommandProperty);

        public static void SetCancelCommand(DependencyObject obj, ICommand value)
            => obj.SetValue(CancelCommandProperty, value);

        private static void OnCancelCommandChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not TextBox tb) return;

            tb.PreviewKeyDown -= TextBox_PreviewKeyDown;

            // Also keeps the handler when only the commit command is set, so clearing the cancel
            // command does not disable Enter.
            if (e.NewValue != null || GetCommitCommand(d) != null)
                tb.PreviewKeyDown += TextBox_PreviewKeyDown;
        }

        // ========== Handler commun (Entrée / Escape) ==========
        private static void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (sender is not TextBox tb) return;

            // PreviewKeyDown tunnels, so this runs before the TextBox itself processes the key;
            // Key.Return and Key.Enter are the same value in WPF.
            switch (e.Key)
            {
                case Key.Return:
                    {
                        var cmd = GetCommitCommand(tb);
                        // Both commands get a null parameter. When the command is missing or
                        // CanExecute is false, the key is left unhandled and reaches the TextBox
                        // as usual.
                        if (cmd?.CanExecute(null) == true)
                        {
                            cmd.Execute(null);
                            // Marking the event handled stops the key from reaching the TextBox
                            // and later handlers once the command has run.
                            e.Handled = true;
                        }
                        break;
                    }

                case Key.Escape:
                    {
                        // Escape follows the same steps as Enter, using the cancel command
                        // instead.
                        var cmd = GetCancelCommand(tb);
                        if (cmd?.CanExecute(null) == true)
                        {
                            cmd.Execute(null);
                            e.Handled = true;
                        }
                        break;
                    }
            }
        }
    }
}
