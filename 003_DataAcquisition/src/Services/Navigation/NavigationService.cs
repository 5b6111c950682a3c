/*
 * Tracks the current page and a back stack, and raises NavigationRequested for each move so that a
 * listener can show the matching window. The service does not open windows itself.
 */
using System;
using System.Collections.Generic;
using DataAcquisition.Helpers;

namespace DataAcquisition.Services.Navigation
{
    public class NavigationService : INavigationService
    {
        /// <summary>
        /// Holds pages that were left by a non-Replace navigation. Replace moves push nothing, so
        /// GoBack cannot return to the page they left.
        /// </summary>
        private readonly Stack<NavigationPage> _navigationHistory;
        private NavigationPage _currentPage;

        public event EventHandler<NavigationEventArgs> NavigationRequested;

        public NavigationService()
        {
            _navigationHistory = new Stack<NavigationPage>();
            DebugHelper.Log(DebugLevel.Info, "NavigationService", "NavigationService créé");
        }

        public NavigationPage CurrentPage => _currentPage;
        public bool CanGoBack => _navigationHistory.Count > 0;

        public void NavigateTo(NavigationPage page, NavigationMode mode = NavigationMode.Replace, object parameters = null)
        {
            DebugHelper.Log(DebugLevel.Info, "NavigationService",
                $"Navigation: {_currentPage} -> {page} (Mode: {mode})");

            var args = new NavigationEventArgs
            {
                FromPage = _currentPage,
                ToPage = page,
                Parameters = parameters,
                Mode = mode
            };

            // Example: with Login current, ShowRegister navigates in Background mode and pushes
            // Login, so GoBack later returns to Login. A None page is never pushed.
            if (mode != NavigationMode.Replace && _currentPage != NavigationPage.None)
            {
                _navigationHistory.Push(_currentPage);
            }

            _currentPage = page;
            NavigationRequested?.Invoke(this, args);
        }

        public void GoBack()
        {
            if (!CanGoBack) return;

            var previousPage = _navigationHistory.Pop();
            DebugHelper.Log(DebugLevel.Info, "NavigationService",
                $"Navigation Back: {_currentPage} -> {previousPage}");

            var fromPage = _currentPage;
            _currentPage = previousPage;
            // The back move is reported as Replace and pushes nothing, so repeated GoBack calls
            // walk down the stack.
            NavigationRequested?.Invoke(this, new NavigationEventArgs
            {
                FromPage = fromPage,
                ToPage = previousPage,
                Mode = NavigationMode.Replace
            });
        }

        public void ShowLogin(bool hideBackground = true)
        {
            // Passing false uses Background mode, which pushes the current page onto the history.
            var mode = hideBackground ? NavigationMode.Replace : NavigationMode.Background;
            NavigateTo(NavigationPage.Login, mode);
        }

        public void ShowRegister() => NavigateTo(NavigationPage.Register, NavigationMode.Background);
        public void ShowAppSelection() => NavigateTo(NavigationPage.AppSelection);
        public void GoToMain()
        {
            // Clearing the history first means GoBack has nothing to return to once the main page
            // is shown.
            _navigationHistory.Clear();
            NavigateTo(NavigationPage.Main);
        }

        public void LockApplication()
        {
            NavigateTo(NavigationPage.LockScreen, NavigationMode.Replace);
        }
    }
}
