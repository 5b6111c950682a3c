/*
 * Reports an exception to the user through the dialog service on the WPF UI thread, then runs an
 * optional follow-up callback. HandleAsync and HandleSync take the same path. An exception that is
 * not a TException is ignored. A ChannelCacheService.DaqLoadException gets a detailed technical
 * message, and any other exception gets a generic one.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.Services.Handling
{
    public class ExceptionHandlerService : IExceptionHandlerService
    {
        private readonly IDialogService _dialogService;

        public ExceptionHandlerService(IDialogService dialogService)
        {
            _dialogService = dialogService;
        }

        public async Task HandleAsync<TException>(
            Exception ex,
            string context,
            Func<Task> onHandled = null) where TException : Exception
        {
            // A non-matching exception returns here, so neither a dialog nor onHandled runs for
            // it.
            if (!(ex is TException typedEx))
                return;

            // Dialogs are sent to the application dispatcher so that this service can be called
            // from background threads.
            await Application.Current.Dispatcher.InvokeAsync(async () =>
            {
                if (typedEx is ChannelCacheService.DaqLoadException daqEx)
                {
                    await _dialogService.ShowErrorAsync(
                        $"Erreur lors de {context}.\n\n" +
                        $"Détails: {daqEx.Message}\n\n" +
                        $"Action annulée et reversion automatique.", 
                        "Erreur Technique");
                }
                else
                {
                    await _dialogService.ShowErrorAsync(
                        $"Erreur inattendue dans {context}: {typedEx.Message}", 
                        "Erreur");
                }
            });

            // Exécuter l'action de rollback si fournie
            if (onHandled != null)
            {
                // Runs after the dispatcher call, on the caller's context rather than inside the
                // dispatcher call.
                await onHandled();
            }
        }

        public void HandleSync<TException>(
            Exception ex,
            string context,
            Action onHandled = null) where TException : Exception
        {
            if (!(ex is TException typedEx))
                return;

            // Invoke blocks the calling thread until the dialog call returns on the UI thread, and
            // onHandled runs only after that.
            Application.Current.Dispatcher.Invoke(() =>
            {
                if (typedEx is ChannelCacheService.DaqLoadException daqEx)
                {
                    _dialogService.ShowError(
                        $"Erreur lors de {context}.\n\n" +
                        $"Détails: {daqEx.Message}\n\n" +
                        $"Action annulée et reversion automatique.", 
                        "Erreur Technique");
                }
                else
                {
                    _dialogService.ShowError(
                        $"Erreur inattendue dans {context}: {typedEx.Message}", 
                        "Erreur");
                }
            });

            onHandled?.Invoke();
        }
    }
}
