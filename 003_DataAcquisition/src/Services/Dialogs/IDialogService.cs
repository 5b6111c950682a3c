using System.Windows;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace DataAcquisition.Services.Dialogs
{
    /// <summary>
    /// Interface pour le service de boîtes de dialogue
    /// Centralise tous les dialogues de l'application
    /// </summary>
    public interface IDialogService
    {
        /// <summary>
        /// Affiche la boîte de dialogue À propos
        /// </summary>
        void ShowAbout();

        /// <summary>
        /// Affiche un message d'information
        /// </summary>
        /// <param name="message">Message à afficher</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        void ShowInfo(string message, string title = "Information");

        /// <summary>
        /// Affiche un message d'information de manière asynchrone
        /// </summary>
        /// <param name="message">Message à afficher</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        Task ShowInfoAsync(string message, string title = "Information");

        /// <summary>
        /// Affiche un message d'avertissement
        /// </summary>
        /// <param name="message">Message à afficher</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        void ShowWarning(string message, string title = "Warning");

        /// <summary>
        /// Affiche un message d'avertissement de manière asynchrone
        /// </summary>
        /// <param name="message">Message à afficher</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        Task ShowWarningAsync(string message, string title = "Warning");

        /// <summary>
        /// Affiche un message d'erreur
        /// </summary>
        /// <param name="message">Message à afficher</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        void ShowError(string message, string title = "Error");

        /// <summary>
        /// Affiche un message d'erreur de manière asynchrone
        /// </summary>
        /// <param name="message">Message à afficher</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        Task ShowErrorAsync(string message, string title = "Error");

        /// <summary>
        /// Affiche un message d'avertissement avec lignes scrollables
        /// </summary>
        /// <param name="messageLines">Liste des lignes de message</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        void ShowScrollableWarning(List<string> messageLines, string title = "Warning");

        /// <summary>
        /// Affiche une boîte de confirmation
        /// </summary>
        /// <param name="message">Message de confirmation</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        /// <returns>True si l'utilisateur confirme, False sinon</returns>
        bool ShowConfirm(string message, string title = "Confirmation");

        /// <summary>
        /// Affiche une boîte de confirmation de manière asynchrone
        /// </summary>
        /// <param name="message">Message de confirmation</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        /// <returns>True si l'utilisateur confirme, False sinon</returns>
        Task<bool> ShowConfirmAsync(string message, string title = "Confirmation");

        /// <summary>
        /// Affiche une boîte de confirmation avec des boutons personnalisés
        /// </summary>
        /// <param name="message">Message de confirmation</param>
        /// <param name="title">Titre de la boîte (optionnel)</param>
        /// <param name="buttons">Boutons à afficher</param>
        /// <returns>Résultat du dialogue</returns>
        MessageBoxResult ShowCustomConfirm(
            string message,
            string title = "Confirmation",
            MessageBoxButton buttons = MessageBoxButton.YesNo);

        /// <summary>
        /// Dialogue avertissement avec check "Ne plus afficher"
        /// Retourne null si annulé, true si confirmé
        /// </summary>
        bool? ShowWarningWithChoice(string title, string message,
            string confirmText = "Confirmer", string cancelText = "Annuler");

        /// <summary>
        /// Affiche une boîte de dialogue pour sélectionner un fichier
        /// </summary>
        /// <param name="filter">Filtre de fichiers (optionnel)</param>
        /// <returns>Chemin du fichier sélectionné ou null</returns>
        string? ShowOpenFileDialog(
            string filter = "Fichiers TDMS|*.tdms|Tous les fichiers|*.*");

        /// <summary>
        /// Affiche une boîte de dialogue pour sélectionner un fichier de manière asynchrone
        /// </summary>
        /// <param name="filter">Filtre de fichiers (optionnel)</param>
        /// <returns>Chemin du fichier sélectionné ou null</returns>
        Task<string?> ShowOpenFileDialogAsync(
            string filter = "Fichiers TDMS|*.tdms|Tous les fichiers|*.*");
    }
}
