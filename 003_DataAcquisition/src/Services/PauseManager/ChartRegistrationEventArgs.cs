using System;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Arguments pour les événements d'enregistrement/désenregistrement de graphiques
    /// </summary>
    public class ChartRegistrationEventArgs : EventArgs
    {
        /// <summary>
        /// Le graphique concerné par l'événement
        /// </summary>
        public BaseChartViewModel Chart { get; }

        /// <summary>
        /// Titre du graphique
        /// </summary>
        public string? ChartTitle { get; }

        /// <summary>
        /// Heure de l'enregistrement ou du désenregistrement
        /// </summary>
        public DateTime RegistrationTime { get; }

        /// <summary>
        /// Nombre total de graphiques enregistrés après cet événement
        /// </summary>
        public int TotalRegisteredCharts { get; }

        /// <summary>
        /// Constructeur
        /// </summary>
        public ChartRegistrationEventArgs(BaseChartViewModel chart, DateTime registrationTime, int totalRegisteredCharts)
        {
            Chart = chart;
            // Null-conditional access means a null chart gives a null title instead of throwing,
            // although Chart itself is stored as null.
            ChartTitle = chart?.Title;
            RegistrationTime = registrationTime;
            TotalRegisteredCharts = totalRegisteredCharts;
        }
    }
}
