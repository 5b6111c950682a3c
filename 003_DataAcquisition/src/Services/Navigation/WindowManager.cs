/*
 * Turns navigation requests into WPF windows. HandleNavigation picks a display strategy from the
 * mode, and each strategy gets its window from GetOrCreateWindow, which reuses the cached window
 * for a page or resolves a new one from the service provider. Every new window gets a Closed
 * handler that records it in _closedWindows and drops it from the cache, so a closed window is
 * never shown again and the next request builds a fresh one. View-model events are wired once per
 * window instance and send login, registration and app-selection requests back to the navigation
 * service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Dialogs;
using DataAcquisition.Services.PauseManager;
using DataAcquisition.Views;
using Microsoft.Extensions.DependencyInjection;
using DataAcquisition.ViewModels;

namespace DataAcquisition.Services.Navigation
{
    public class WindowManager
    {
        private readonly IServiceProvider _serviceProvider;
        private readonly IDialogService _dialogService;
        private readonly INavigationService _navigationService;
        /// <summary>
        /// Holds one window per page. LockScreen windows are never stored here.
        /// </summary>
        private readonly Dictionary<NavigationPage, Window> _windowCache;
        /// <summary>
        /// The window currently shown. When another window replaces it, it is hidden, not closed.
        /// </summary>
        private Window _currentWindow;

        // Suivi des événements configurés
        private readonly HashSet<Window> _configuredWindows = new HashSet<Window>();
        /// <summary>
        /// Windows whose Closed event has fired. This set is checked before a window is hidden or
        /// reused, because a closed WPF window cannot be shown again. Entries leave it when
        /// GetOrCreateWindow discards the window or when ClearAllWindows runs.
        /// </summary>
        private readonly HashSet<Window> _closedWindows = new HashSet<Window>(); // Pour éviter les fermetures multiples

        public WindowManager(
            IServiceProvider serviceProvider,
            IDialogService dialogService,
            INavigationService navigationService)
        {
            _serviceProvider = serviceProvider ?? throw new ArgumentNullException(nameof(serviceProvider));
            _dialogService = dialogService ?? throw new ArgumentNullException(nameof(dialogService));
            _navigationService = navigationService ?? throw new ArgumentNullException(nameof(navigationService));
            _windowCache = new Dictionary<NavigationPage, Window>();
            DebugHelper.Log(DebugLevel.Info, "WindowManager", "WindowManager créé");
        }

        /// <summary>
        /// Modal navigation blocks here until the dialog closes. Modes not listed are ignored. Any
        /// exception is logged and not thrown back, although the navigation service has already
        /// updated its current page before raising the event.
        /// </summary>
        public void HandleNavigation(NavigationEventArgs args)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "WindowManager",
                    $"WindowManager handling navigation to {args.ToPage}");

                switch (args.Mode)
                {
                    case NavigationMode.Replace:
                        ReplaceWindow(args);
                        break;
                    case NavigationMode.Background:
                        ShowWithBackground(args);
                        break;
                    case NavigationMode.Modal:
                        ShowModal(args);
                        break;
                }
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WindowManager", ex,
                    $"Erreur lors de la navigation vers {args.ToPage}");
            }
        }

        private void ReplaceWindow(NavigationEventArgs args)
        {
            try
            {
                var newWindow = GetOrCreateWindow(args.ToPage);

                // ✅ GARDER LA FENÊTRE PRÉCÉDENTE SI C'EST AppSelectionWindow → MainWindow
                if (_currentWindow != null && _currentWindow != newWindow && !_closedWindows.Contains(_currentWindow))
                {
                    // Only the move from AppSelectionWindow to Main takes this branch. Every other
                    // replace takes the else branch, which also requests a collection when leaving
                    // MainWindow.
                    if (args.ToPage == NavigationPage.Main && _currentWindow is AppSelectionWindow)
                    {
                        // ✅ CACHER PLUTÔT QUE FERMER quand on va vers MainWindow
                        DebugHelper.Log(DebugLevel.Info, "WindowManager", "📥 Cache AppSelectionWindow sans la fermer");
                        _currentWindow.Hide(); // ← Hide() au lieu de DetachWindowEvents()
                    }
                    else
                    {
                        DetachWindowEvents(_currentWindow);
                        _currentWindow.Hide();

                        if (_currentWindow is MainWindow)
                        {
                            // Leaving MainWindow requests an optimized generation-1 collection,
                            // which the runtime may skip.
                            GC.Collect(1, GCCollectionMode.Optimized);
                        }
                    }
                }

                _currentWindow = newWindow;
                // The newly shown window becomes Application.Current.MainWindow, as it does in
                // ShowWithBackground and ShowAppSelectionFromMain.
                System.Windows.Application.Current.MainWindow = newWindow;

                // Forcer le rerendu
                newWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    // BeginInvoke queues this at Background priority, so it runs after the Show
                    // and Activate calls below have returned. A reused hidden window therefore
                    // gets its layout recomputed once it is visible.
                    newWindow.InvalidateMeasure();
                    newWindow.InvalidateArrange();
                    newWindow.UpdateLayout();
                }), System.Windows.Threading.DispatcherPriority.Background);

                // Calling Activate after Show brings the window to the foreground and gives it
                // focus.
                newWindow.Show();
                newWindow.Activate();
            }
            catch (Exception ex)
            {
                DebugHelper.Log(DebugLevel.Error, "WindowManager", ex.Message);
                // Failures are shown to the user here and not rethrown, so HandleNavigation's own
                // catch never sees them.
                _dialogService.ShowError("Navigation error: " + ex.Message, "Error");
            }
        }

        private void DetachWindowEvents(Window window)
        {
        }

        private void ShowWithBackground(NavigationEventArgs args)
        {
            // Unlike ReplaceWindow, this hides the current window even when it is also the target,
            // which is then shown again below.
            if (_currentWindow != null && !_closedWindows.Contains(_currentWindow))
            {
                _currentWindow.Hide();
            }

            var backgroundWindow = GetOrCreateWindow(args.ToPage);
            _currentWindow = backgroundWindow;
            // As in ReplaceWindow, the shown window is the application's main window, so closing
            // it ends the program.
            System.Windows.Application.Current.MainWindow = backgroundWindow;
            backgroundWindow.Show();
        }

        private void ShowModal(NavigationEventArgs args)
        {
            // GetService returns null when no pause manager is registered. In that case the modal
            // opens without pausing anything.
            var pauseManager = _serviceProvider.GetService(typeof(IPauseManagerService)) as IPauseManagerService;
            // The ticks make the context unique for each opening, so the ResumeAll below releases
            // only the pause taken here.
            var pauseContext = $"Modal_{args.ToPage}_{DateTime.Now.Ticks}";

            if (pauseManager != null)
            {
                pauseManager.PauseAll(pauseContext, $"Ouverture page {args.ToPage}");
            }

            try
            {
                var modalWindow = GetOrCreateWindow(args.ToPage);
                // With the current window as owner, the dialog stays above that window and opens
                // centered on it. _currentWindow is not changed, so it is still current after the
                // dialog closes.
                modalWindow.Owner = _currentWindow;
                modalWindow.WindowStartupLocation = WindowStartupLocation.CenterOwner;
                // A page tag passed on opens the configuration window on that page.
                if (args.Parameters is string pageTag && modalWindow.DataContext is ViewModels.Configurations.ConfigurationViewModel configuration)
                    configuration.SelectPage(pageTag);
                // ShowDialog blocks until the window closes. The closed window is then marked by
                // its Closed handler, so the next request for this page creates a new window.
                modalWindow.ShowDialog();
            }
            finally
            {
                if (pauseManager != null)
                {
                    // This runs in finally, so the pause taken above is released even if creating
                    // or showing the window throws.
                    pauseManager.ResumeAll(pauseContext);
                }
            }
        }

        private Window GetOrCreateWindow(NavigationPage page)
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "WindowManager", $"🔄 GetOrCreateWindow pour: {page}");

                // ✅ Vérifier si la fenêtre est dans le cache ET si elle est valide
                if (_windowCache.TryGetValue(page, out var cachedWindow))
                {
                    // Valid only means the window has not raised Closed. A hidden window counts as
                    // valid and is reused as it is, with the same DataContext instance.
                    if (IsWindowValid(cachedWindow))
                    {
                        DebugHelper.Log(DebugLevel.Info, "WindowManager", $"✅ Fenêtre récupérée du cache pour: {page}");
                        return cachedWindow;
                    }
                    else
                    {
                        // La fenêtre est fermée, la retirer du cache
                        _windowCache.Remove(page);
                        // The stale instance is removed from both sets, so only the new window
                        // created below is tracked.
                        _closedWindows.Remove(cachedWindow);
                        _configuredWindows.Remove(cachedWindow);
                        DebugHelper.Log(DebugLevel.Info, "WindowManager", $"🗑️ Fenêtre fermée retirée du cache pour: {page}");
                    }
                }

                // Créer une nouvelle fenêtre
                var newWindow = CreateNewWindow(page);

                if (newWindow == null)
                {
                    throw new InvalidOperationException($"Impossible de créer la fenêtre pour {page}");
                }

                // IMPORTANT : Attacher l'événement Closed AVANT ConfigureWindowEvents
                AttachClosedEvent(newWindow, page);

                // Configurer les événements spécifiques
                ConfigureWindowEvents(newWindow, page);

                // Ajouter au cache
                // ✅ Pour l'écran de verrouillage, créer une nouvelle instance à chaque fois
                if (page != NavigationPage.LockScreen)
                {
                    _windowCache[page] = newWindow;
                }
                DebugHelper.Log(DebugLevel.Info, "WindowManager", $"✅ Nouvelle fenêtre créée pour: {page}");

                return newWindow;
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WindowManager", ex, $"❌ Erreur dans GetOrCreateWindow pour {page}");
                // The error is logged here and rethrown, so the caller's catch decides what the
                // user sees.
                throw;
            }
        }

        /// <summary>
        /// Attache l'événement Closed pour nettoyer les fenêtres fermées
        /// </summary>
        private void AttachClosedEvent(Window window, NavigationPage page)
        {
            // The lambda captures page from this call. The handler stays attached for the window's
            // whole lifetime.
            window.Closed += (s, e) =>
            {
                if (s is Window w)
                {
                    _closedWindows.Add(w);

                    // Retirer du cache si c'est la fenêtre qui s'est fermée
                    if (_windowCache.ContainsKey(page) && _windowCache[page] == w)
                    {
                        _windowCache.Remove(page);
                    }

                    // Retirer du HashSet des fenêtres configurées
                    _configuredWindows.Remove(w);

                    DebugHelper.Log(DebugLevel.Info, "WindowManager",
                        $"🗑️ Fenêtre fermée et marquée: {page}");
                }
            };
        }

        /// <summary>
        /// Vérifie si une fenêtre est valide (pas fermée ou disposée)
        /// </summary>
        private bool IsWindowValid(Window window)
        {
            if (window == null) return false;

            // Vérifier avec notre HashSet des fenêtres fermées
            return !_closedWindows.Contains(window);
        }

        private Window CreateNewWindow(NavigationPage page)
        {
            // GetRequiredService throws if the window type is not registered. Any page not listed
            // here, such as None, throws ArgumentException.
            return page switch
            {
                NavigationPage.Login => _serviceProvider.GetRequiredService<LoginWindow>(),
                NavigationPage.Register => _serviceProvider.GetRequiredService<LoginRegisterWindow>(),
                NavigationPage.AppSelection => _serviceProvider.GetRequiredService<AppSelectionWindow>(),
                NavigationPage.Main => _serviceProvider.GetRequiredService<MainWindow>(),
                NavigationPage.Configuration => _serviceProvider.GetRequiredService<ConfigurationView>(),
                NavigationPage.LockScreen => _serviceProvider.GetRequiredService<LockScreenWindow>(),
                _ => throw new ArgumentException($"Page non supportée: {page}")
            };
        }

        public void ReleaseWindow(NavigationPage page)
        {
            if (_windowCache.TryGetValue(page, out var window))
            {
                // Only windows that are loaded and not yet closed get closed. Closing one fires
                // its Closed handler, which already removes the cache entry and marks the window
                // closed. The removals below matter for windows that were never loaded.
                if (!_closedWindows.Contains(window) && window.IsLoaded)
                {
                    window.Close();
                }
                _windowCache.Remove(page);
                _configuredWindows.Remove(window);
                DebugHelper.Log(DebugLevel.Info, "WindowManager", $"Fenêtre libérée pour: {page}");
            }
        }

        public void ClearAllWindows()
        {
            // ToList takes a snapshot because ReleaseWindow, and the Closed handlers it triggers,
            // remove entries from _windowCache during the loop.
            foreach (var kvp in _windowCache.ToList())
            {
                ReleaseWindow(kvp.Key);
            }

            // The current window is forgotten only if it was closed. A current window that is not
            // in the cache, such as a lock screen, stays referenced.
            if (_currentWindow != null && _closedWindows.Contains(_currentWindow))
            {
                _currentWindow = null;
            }

            _closedWindows.Clear();
            _configuredWindows.Clear();
            // Runs a full collection, waits for finalizers, then collects again to reclaim objects
            // that those finalizers released.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            GC.Collect();

            DebugHelper.Log(DebugLevel.Info, "WindowManager", "Toutes les fenêtres ont été nettoyées");
        }

        private void ConfigureWindowEvents(Window window, NavigationPage page)
        {
            // Handlers are added once per window instance. A reused cached window keeps the
            // subscriptions made when it was created.
            if (_configuredWindows.Contains(window))
            {
                DebugHelper.Log(DebugLevel.Debug, "WindowManager",
                    $"⏭️ Événements déjà configurés pour: {page}");
                return;
            }

            _configuredWindows.Add(window);

            switch (page)
            {
                case NavigationPage.Login:
                    // Each case wires view-model events only when the DataContext has the expected
                    // type. Otherwise the window gets no navigation handlers.
                    if (window.DataContext is LoginWindowViewModel loginViewModel)
                    {
                        // Registration opens over the login screen in Background mode, which
                        // pushes Login onto the navigation history.
                        loginViewModel.ShowRegistrationRequested += (s, e) =>
                            _navigationService.ShowRegister();
                        loginViewModel.AuthenticationSuccessful += (s, e) =>
                            _navigationService.ShowAppSelection();
                    }
                    break;

                case NavigationPage.Register:
                    if (window.DataContext is LoginRegisterWindowViewModel registerViewModel)
                    {
                        registerViewModel.ShowLoginRequested += (s, e) =>
                            _navigationService.ShowLogin();
                        registerViewModel.RegistrationSuccessful += (s, e) =>
                            _navigationService.ShowLogin();
                    }
                    break;

                case NavigationPage.AppSelection:
                    if (window.DataContext is AppSelectionViewModel selectionViewModel)
                    {
                        selectionViewModel.BackToLoginRequested += (s, e) =>
                            _navigationService.ShowLogin();
                        // Launching goes through GoToMain. Its Replace navigation reaches
                        // ReplaceWindow's AppSelection-to-Main branch, which hides this window.
                        selectionViewModel.LaunchDataAcquisitionRequested += (s, e) =>
                            _navigationService.GoToMain();
                    }
                    break;

                case NavigationPage.Main:
                    if (window.DataContext is MainWindowViewModel mainViewModel)
                    {
                        // The back request calls ShowAppSelectionFromMain directly rather than the
                        // navigation service. No NavigationRequested event is raised, and the
                        // service's current page and history are left unchanged.
                        mainViewModel.BackToAppSelectionRequested += (s, e) =>
                            ShowAppSelectionFromMain();
                    }
                    break;
            }
        }

        /// <summary>
        /// Affiche AppSelectionWindow depuis MainWindow avec fermeture propre
        /// </summary>
        public void ShowAppSelectionFromMain()
        {
            try
            {
                DebugHelper.Log(DebugLevel.Info, "WindowManager", "🔄 Navigation de MainWindow vers AppSelectionWindow");

                // S'assurer que la fenêtre AppSelection existe
                var windowToShow = GetOrCreateWindow(NavigationPage.AppSelection);

                // Cacher la fenêtre actuelle
                if (_currentWindow != null && _currentWindow != windowToShow && !_closedWindows.Contains(_currentWindow))
                {
                    // The main window is hidden, not closed, and stays cached, so a later launch
                    // through GoToMain reuses it.
                    _currentWindow.Hide();
                }

                _currentWindow = windowToShow;
                // AppSelection becomes the application's main window as in ReplaceWindow, but
                // without the deferred layout refresh.
                System.Windows.Application.Current.MainWindow = windowToShow;

                // Forcer l'affichage
                windowToShow.Show();
                windowToShow.Activate();

                DebugHelper.Log(DebugLevel.Info, "WindowManager", "✅ AppSelectionWindow affichée depuis MainWindow");
            }
            catch (Exception ex)
            {
                DebugHelper.LogException("WindowManager", ex, "Erreur ShowAppSelectionFromMain");
                // Errors are reported with the same dialog as in ReplaceWindow and are not
                // rethrown to the view-model event.
                _dialogService.ShowError("Navigation error: " + ex.Message, "Error");
            }
        }
    }
}
