using System;
using System.Windows;
using System.Windows.Controls;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Services.PauseManager
{
    /// <summary>
    /// Events are split from IPauseManagerService so listeners can subscribe without getting
    /// control over pausing.
    /// </summary>
    public interface IPauseManagerEvents
    {
        /// <summary>
        /// Événement déclenché lors du début d'une pause
        /// </summary>
        event EventHandler<PauseEventArgs> PauseStarted;

        /// <summary>
        /// Événement déclenché lors de la fin d'une pause
        /// </summary>
        event EventHandler<ResumeEventArgs> PauseEnded;

        /// <summary>
        /// Événement déclenché lors de l'enregistrement d'un graphique
        /// </summary>
        event EventHandler<ChartRegistrationEventArgs> ChartRegistered;

        /// <summary>
        /// Événement déclenché lors du désenregistrement d'un graphique
        /// </summary>
        event EventHandler<ChartRegistrationEventArgs> ChartUnregistered;

        /// <summary>
        /// Événement déclenché lorsqu'une pause imbriquée est ajoutée
        /// </summary>
        event EventHandler<NestedPauseEventArgs> NestedPauseAdded;

        /// <summary>
        /// Événement déclenché lorsqu'une pause imbriquée est supprimée
        /// </summary>
        event EventHandler<NestedPauseEventArgs> NestedPauseRemoved;
    }
}
