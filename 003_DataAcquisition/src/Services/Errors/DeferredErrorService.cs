/*
 * Keeps error notices in a list while a collection flag is on, so they can be shown together
 * later, and logs and drops them once the flag is off. One lock guards every read and write of
 * both the list and the flag, so the count and the mode stay consistent across threads. The flag
 * starts on. FlushErrors returns the pending errors, empties the list and turns the flag off;
 * after that, AddError keeps nothing until EnableCollectionMode is called.
 */
using DataAcquisition.Helpers;
using System;
using System.Collections.Generic;

namespace DataAcquisition.Services.Errors
{
    /// <summary>
    /// Implémentation du service de collecte d'erreurs différées
    /// </summary>
    public class DeferredErrorService : IDeferredErrorService
    {
        /// <summary>
        /// Single lock shared by _errors and _isCollectionMode; every member, including the two
        /// property getters, takes it.
        /// </summary>
        private readonly object _lock = new object();
        private readonly List<DeferredError> _errors = new List<DeferredError>();
        /// <summary>
        /// Because this starts as true, errors added before anyone calls EnableCollectionMode are
        /// kept, not dropped.
        /// </summary>
        private bool _isCollectionMode = true;  // ✅ Par défaut, le mode collecte est actif

        /// <inheritdoc />
        public bool IsCollectionMode
        {
            get { lock (_lock) { return _isCollectionMode; } }
        }

        /// <inheritdoc />
        public int PendingErrorCount
        {
            get { lock (_lock) { return _errors.Count; } }
        }

        /// <inheritdoc />
        public void AddError(string title, string message, ErrorSeverity severity = ErrorSeverity.Warning)
        {
            lock (_lock)
            {
                DebugHelper.Log(DebugLevel.Debug, nameof(DeferredError),
                    $"📥 AddError appelé - Mode collecte: {_isCollectionMode}", nameof(AddError));

                // The mode is tested inside the same lock as the Add, so a concurrent FlushErrors
                // cannot turn collection off between the test and the insertion.
                if (_isCollectionMode)
                {
                    // Timestamp is the local time at which the error was added, not the time it is
                    // flushed or shown.
                    _errors.Add(new DeferredError
                    {
                        Title = title,
                        Message = message,
                        Severity = severity,
                        Timestamp = DateTime.Now
                    });
                    
                    DebugHelper.Log(DebugLevel.Info, nameof(DeferredError),
                        $"📥 Erreur collectée #{_errors.Count}: [{severity}] {title}", nameof(AddError));
                }
                else
                {
                    DebugHelper.Log(DebugLevel.Warning, nameof(DeferredError),
                        $"⚠️ Erreur ignorée (mode collecte désactivé): [{severity}] {title}", nameof(AddError));
                }
            }
        }

        /// <inheritdoc />
        public void AddDaqError(string taskName, string errorMessage)
        {
            AddError(
                $"Erreur chargement tâche '{taskName}'",
                errorMessage,
                ErrorSeverity.Warning
            );
        }

        /// <inheritdoc />
        public void AddChannelError(string taskName, string errorMessage)
        {
            // Channel loading problems are recorded at Info severity, one level below the Warning
            // that AddDaqError uses for task loading.
            AddError(
                $"Erreur chargement canaux '{taskName}'",
                errorMessage,
                ErrorSeverity.Info
            );
        }

        /// <inheritdoc />
        public List<DeferredError> FlushErrors()
        {
            lock (_lock)
            {
                // The caller gets a separate copy, so it can iterate the result while other
                // threads keep calling the service; the internal list is then emptied.
                var result = new List<DeferredError>(_errors);
                _errors.Clear();
                // Flushing also ends collection, so later AddError calls are logged as ignored
                // until EnableCollectionMode is called again.
                _isCollectionMode = false;
                
                DebugHelper.Log(DebugLevel.Info, nameof(DeferredError),
                    $"📤 {result.Count} erreurs récupérées", nameof(FlushErrors));
                
                return result;
            }
        }

        /// <inheritdoc />
        public void EnableCollectionMode()
        {
            lock (_lock)
            {
                _isCollectionMode = true;
                DebugHelper.Log(DebugLevel.Debug, nameof(DeferredError),
                    "📥 Mode collecte activé", nameof(EnableCollectionMode));
            }
        }

        /// <inheritdoc />
        public void DisableCollectionMode()
        {
            lock (_lock)
            {
                _isCollectionMode = false;
                DebugHelper.Log(DebugLevel.Debug, nameof(DeferredError),
                    "📤 Mode collecte désactivé", nameof(DisableCollectionMode));
            }
        }

        /// <inheritdoc />
        public void ClearErrors()
        {
            lock (_lock)
            {
                // Empties the pending list without changing the collection mode.
                _errors.Clear();
            }
        }
    }
}
