using System;
using System.Threading.Tasks;

namespace DataAcquisition.Services.Handling
{
    /// <summary>
    /// Service pour gérer les exceptions avec des filtres conditionnels
    /// </summary>
    public interface IExceptionHandlerService
    {
        /// <summary>
        /// Gère une exception asynchrone avec un filtre conditionnel
        /// </summary>
        /// <typeparam name="TException">Type d'exception à intercepter</typeparam>
        /// <param name="ex">Exception à gérer</param>
        /// <param name="context">Contexte de l'erreur</param>
        /// <param name="onHandled">Action optionnelle après gestion réussie</param>
        Task HandleAsync<TException>(Exception ex, string context, Func<Task>? onHandled = null)
            where TException : Exception;

        /// <summary>
        /// Gère une exception synchrone avec un filtre conditionnel
        /// </summary>
        /// <typeparam name="TException">Type d'exception à intercepter</typeparam>
        /// <param name="ex">Exception à gérer</param>
        /// <param name="context">Contexte de l'erreur</param>
        /// <param name="onHandled">Action optionnelle après gestion réussie</param>
        void HandleSync<TException>(Exception ex, string context, Action? onHandled = null)
            where TException : Exception;
    }
}
