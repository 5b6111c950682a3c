// WindowButtonsBehavior.cs — Behaviors WPF pour custom title bar buttons
//
// Transforme les Button XAML en actions de fenêtre (minimize, maximize, close, drag)
// Attachées en XAML : <Button behaviors:WindowButtonsBehavior.EnableMinimize="True" />

using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DataAcquisition.Behaviors
{
    /// <summary>
    /// Behaviors pour transformer les buttons de title bar en actions de fenêtre.
    /// Évite d'avoir du code dans le code-behind de la fenêtre.
    /// </summary>
    public static class WindowButtonsBehavior
    {
        /// <summary>
        /// Dependency Property: EnableMinimize
        /// </summary>
        public static readonly DependencyProperty EnableMinimizeProperty =
            DependencyProperty.RegisterAttached(
                "EnableMinimize",
                typeof(bool),
                typeof(WindowButtonsBehavior),
                new PropertyMetadata(false, OnEnableMinimizeChanged));

        /// <summary>
        /// Plain accessors so XAML can set EnableMinimize on any element; only Button targets react
        /// to it.
        /// </summary>
        public static bool GetEnableMinimize(DependencyObject obj) => (bool)obj.GetValue(EnableMinimizeProperty);
        public static void SetEnableMinimize(DependencyObject obj, bool value) => obj.SetValue(EnableMinimizeProperty, value);

        /// <summary>
        /// WPF calls this only when the value actually changes, so setting True twice does not
        /// attach OnMinimizeClick twice; False detaches it.
        /// </summary>
        private static void OnEnableMinimizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Non-Button elements keep the value but get no click handling.
            if (d is not Button button) return;

            if ((bool)e.NewValue)
            {
                button.Click += OnMinimizeClick;
            }
            else
            {
                button.Click -= OnMinimizeClick;
            }
        }

        /// <summary>
        /// The same static handler serves every enabled button; the window is looked up from the
        /// clicked button at click time, not stored.
        /// </summary>
        private static void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                // Window.GetWindow returns null for an element not hosted in a window, in which
                // case the click does nothing.
                var window = Window.GetWindow(button);
                if (window != null)
                    window.WindowState = WindowState.Minimized;
            }
        }

        /// <summary>
        /// Dependency Property: EnableMaximize
        /// </summary>
        public static readonly DependencyProperty EnableMaximizeProperty =
            DependencyProperty.RegisterAttached(
                "EnableMaximize",
                typeof(bool),
                typeof(WindowButtonsBehavior),
                new PropertyMetadata(false, OnEnableMaximizeChanged));

        public static bool GetEnableMaximize(DependencyObject obj) => (bool)obj.GetValue(EnableMaximizeProperty);
        public static void SetEnableMaximize(DependencyObject obj, bool value) => obj.SetValue(EnableMaximizeProperty, value);

        /// <summary>
        /// Same wiring rule as EnableMinimize: True attaches OnMaximizeClick, False removes it.
        /// </summary>
        private static void OnEnableMaximizeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Button button) return;

            if ((bool)e.NewValue)
            {
                button.Click += OnMaximizeClick;
            }
            else
            {
                button.Click -= OnMaximizeClick;
            }
        }

        /// <summary>
        /// Reads the window's current state on every click rather than tracking it, so state
        /// changes made elsewhere are respected.
        /// </summary>
        private static void OnMaximizeClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var window = Window.GetWindow(button);
                // Toggles: Maximized goes back to Normal, while Normal or Minimized goes to
                // Maximized.
                if (window != null)
                    window.WindowState = window.WindowState == WindowState.Maximized
                        ? WindowState.Normal
                        : WindowState.Maximized;
            }
        }

        /// <summary>
        /// Dependency Property: EnableClose
        /// </summary>
        public static readonly DependencyProperty EnableCloseProperty =
            DependencyProperty.RegisterAttached(
                "EnableClose",
                typeof(bool),
                typeof(WindowButtonsBehavior),
                new PropertyMetadata(false, OnEnableCloseChanged));

        public static bool GetEnableClose(DependencyObject obj) => (bool)obj.GetValue(EnableCloseProperty);
        public static void SetEnableClose(DependencyObject obj, bool value) => obj.SetValue(EnableCloseProperty, value);

        /// <summary>
        /// Same wiring rule as the other button properties, with OnCloseClick.
        /// </summary>
        private static void OnEnableCloseChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not Button button) return;

            if ((bool)e.NewValue)
            {
                button.Click += OnCloseClick;
            }
            else
            {
                button.Click -= OnCloseClick;
            }
        }

        /// <summary>
        /// Closes whichever window contains the button, which may be a secondary window rather than
        /// the main one.
        /// </summary>
        private static void OnCloseClick(object sender, RoutedEventArgs e)
        {
            if (sender is Button button)
            {
                var window = Window.GetWindow(button);
                // Close still raises the window's Closing event, whose handlers can cancel it.
                window?.Close();
            }
        }

        /// <summary>
        /// Dependency Property: EnableDragMove
        /// </summary>
        public static readonly DependencyProperty EnableDragMoveProperty =
            DependencyProperty.RegisterAttached(
                "EnableDragMove",
                typeof(bool),
                typeof(WindowButtonsBehavior),
                new PropertyMetadata(false, OnEnableDragMoveChanged));

        public static bool GetEnableDragMove(DependencyObject obj) => (bool)obj.GetValue(EnableDragMoveProperty);
        public static void SetEnableDragMove(DependencyObject obj, bool value) => obj.SetValue(EnableDragMoveProperty, value);

        /// <summary>
        /// Unlike the button properties, any FrameworkElement is accepted, so a title bar panel or
        /// border can drag the window.
        /// </summary>
        private static void OnEnableDragMoveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not FrameworkElement element) return;

            if ((bool)e.NewValue)
            {
                // Hooked to MouseLeftButtonDown, so DragMove is only reached while the left button
                // is held, which DragMove requires.
                element.MouseLeftButtonDown += OnDragMoveMouseDown;
            }
            else
            {
                element.MouseLeftButtonDown -= OnDragMoveMouseDown;
            }
        }

        private static void OnDragMoveMouseDown(object sender, MouseButtonEventArgs e)
        {
            // A ClickCount of 1 skips the second press of a double-click, which then starts no
            // drag.
            if (e.ClickCount == 1 && sender is FrameworkElement element)
            {
                var window = Window.GetWindow(element);
                // DragMove returns only after the mouse button is released, moving the window with
                // the pointer meanwhile.
                window?.DragMove();
            }
        }
    }
}
