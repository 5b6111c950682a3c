/*
 * Declares page navigation: callers request a NavigationPage in a NavigationMode,
 * NavigationRequested tells listeners, and CurrentPage and CanGoBack expose the state.
 */
using System;

namespace DataAcquisition.Services.Navigation
{
    public interface INavigationService
    {
        event EventHandler<NavigationEventArgs> NavigationRequested;

        /// <summary>
        /// With no extra arguments the mode is Replace and parameters is null.
        /// </summary>
        void NavigateTo(NavigationPage page, NavigationMode mode = NavigationMode.Replace, object parameters = null);
        void GoBack();
        void ShowLogin(bool hideBackground = true);
        void ShowRegister();
        void ShowAppSelection();
        void GoToMain();
        NavigationPage CurrentPage { get; }
        bool CanGoBack { get; }
    }

    public enum NavigationPage
    {
        /// <summary>
        /// None is the first member, so it is the default value of an unset NavigationPage.
        /// </summary>
        None,
        Login,
        Register,
        AppSelection,
        Main,
        Configuration,
        LockScreen
    }

    public enum NavigationMode
    {
        Replace,    // Remplace la page actuelle
        Background, // Passe en arrière-plan (Z-Order montant)
        Modal       // Affiche une modale (comme Configuration)
    }
}
