using System;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Arguments pour l'événement de reprise
    /// </summary>
    public class ResumeEventArgs : EventArgs
    {
        /// <summary>
        /// Identifiant du gestionnaire qui a déclenché la reprise
        /// </summary>
        public string Owner { get; }

        /// <summary>
        /// Durée de la pause
        /// </summary>
        public TimeSpan Duration { get; }

        /// <summary>
        /// Raison de la reprise
        /// </summary>
        public string Reason { get; }

        /// <summary>
        /// Nombre de graphiques enregistrés qui seront reprises
        /// </summary>
        public int ResumedChartsCount { get; }

        /// <summary>
        /// Constructeur
        /// </summary>
        public ResumeEventArgs(string owner, TimeSpan duration, string reason, int resumedChartsCount)
        {
            // Duration is supplied by the caller and not computed here.
            Owner = owner;
            Duration = duration;
            Reason = reason;
            ResumedChartsCount = resumedChartsCount;
        }
    }
}
