using DataAcquisition.ViewModels.Charts.Base;
using System.Windows.Input;

namespace DataAcquisition.ViewModels.Charts
{
    /// <summary>
    /// Interface commune pour tous les ViewModels de configuration de graphiques (2D et 3D)
    /// </summary>
    public interface IChartConfigViewModel
    {
        /// <summary>
        /// Titre de la fenêtre de configuration
        /// </summary>
        string ConfigTitle { get; }

        /// <summary>
        /// Contenu de la configuration (ViewModel ou UserControl)
        /// </summary>
        object ConfigContent { get; }

        /// <summary>
        /// Commande d'application des paramètres
        /// </summary>
        ICommand ApplyCommand { get; }

        /// <summary>
        /// Commande d'annulation
        /// </summary>
        ICommand CancelCommand { get; }

        /// <summary>
        /// Application des paramètres au graphique parent
        /// </summary>
        void ApplyToChart(BaseChartViewModel parentChart);

        /// <summary>
        /// Événement déclenché pour fermer la fenêtre
        /// </summary>
        event System.EventHandler RequestClose;
    }
}
