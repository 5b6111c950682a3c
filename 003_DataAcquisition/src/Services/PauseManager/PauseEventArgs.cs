using System;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Arguments pour l'événement de pause
    /// </summary>
    public class PauseEventArgs : EventArgs
    {
        /// <summary>
        /// Identifiant du gestionnaire qui a déclenché la pause
        /// </summary>
        public string Owner { get; }

        /// <summary>
        /// Raison de la pause (optionnelle)
        /// </summary>
        public string? Reason { get; }

        /// <summary>
        /// Heure de début de la pause
        /// </summary>
        public DateTime StartTime { get; }

        /// <summary>
        /// Nombre de graphiques enregistrés qui seront mis en pause
        /// </summary>
        public int RegisteredChartsCount { get; }

        /// <summary>
        /// Constructeur
        /// </summary>
        public PauseEventArgs(string owner, string? reason, DateTime startTime, int registeredChartsCount)
        {
            // Values are stored as given; owner is not checked for null.
            Owner = owner;
            Reason = reason;
            StartTime = startTime;
            RegisteredChartsCount = registeredChartsCount;
        }
    }
}
