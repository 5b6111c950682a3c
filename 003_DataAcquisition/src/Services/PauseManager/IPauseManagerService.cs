using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Global pause is tracked with an owner, so only the component that started a pause is
    /// expected to end it through ResumeAll with the same owner name.
    /// </summary>
    public interface IPauseManagerService
    {
        /// <summary>
        /// Indique si le système est globalement en pause
        /// </summary>
        bool IsGlobalPaused { get; }

        /// <summary>
        /// Indique quel composant a déclenché la pause globale
        /// </summary>
        string CurrentPauseOwner { get; }

        /// <summary>
        /// Durée totale de la pause actuelle
        /// </summary>
        TimeSpan PauseDuration { get; }

        /// <summary>
        /// Nombre de charts actuellement enregistrés
        /// </summary>
        int RegisteredChartsCount { get; }

        /// <summary>
        /// Initialise le service avec le workspace actuel
        /// </summary>
        void Initialize(object workspace);

        /// <summary>
        /// Enregistre un chart pour la description automatique
        /// </summary>
        void RegisterChart(BaseChartViewModel chart);

        /// <summary>
        /// Désenregistre un chart
        /// </summary>
        void UnregisterChart(BaseChartViewModel chart);

        /// <summary>
        /// Déclenche une pause globale.
        /// NOTE: Charts CONTINUENT d'afficher les données (pas de blocage rendu).
        /// Les owners gèrent l'arrêt de l'acquisition via IsSuspended.
        /// Pour TDMS: PauseRecording() met IsPaused=true (écritures stoppées).
        /// </summary>
        void PauseAll(string owner, string reason = null);

        /// <summary>
        /// Reprend une pause globale
        /// </summary>
        void ResumeAll(string owner);

        /// <summary>
        /// Détermine si un chart doit être suspendu.
        /// Vérifie = (Onglet actif OU Fenêtre visible) ET (!DAQ paused)
        /// </summary>
        bool ShouldBeSuspended(BaseChartViewModel chart);

        /// <summary>
        /// Suspend manuellement un chart spécifique
        /// </summary>
        void SuspendChart(BaseChartViewModel chart);

        /// <summary>
        /// Reprend manuellement un chart spécifique
        /// </summary>
        void ResumeChart(BaseChartViewModel chart);

        /// <summary>
        /// Obtient la liste des charts enregistrés
        /// </summary>
        List<string> GetRegisteredChartsList();

        /// <summary>
        /// Nettoie toutes les enregististrations
        /// </summary>
        void ClearAllRegistrations();
    }
}
