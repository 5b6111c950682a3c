using DataAcquisition.ViewModels.Charts.Base;
using System.Collections.Generic;

namespace DataAcquisition.Services.Factories
{
    /// <summary>
    /// Factory pour la création de ViewModels de graphiques.
    /// Permet de centraliser la logique de création et l'injection de dépendances.
    /// </summary>
    public interface IChartViewModelFactory
    {
        /// <summary>
        /// Crée un ViewModel de graphique avec paramètres par défaut.
        /// </summary>
        BaseChartViewModel CreateChartViewModel(string chartType);

        /// <summary>
        /// Crée un ViewModel de graphique pour un chartId spécifique.
        /// </summary>
        /// <param name="chartType">Type de graphique (voir ChartTypes.cs)</param>
        /// <param name="chartId">Identifiant unique du graphique</param>
        BaseChartViewModel CreateChart(string chartType, string chartId);

        /// <summary>
        /// Crée un ViewModel de graphique basé sur le type de fenêtre.
        /// </summary>
        BaseChartViewModel CreateChart(Enums.WindowType windowType);

        /// <summary>
        /// Crée un ViewModel de graphique basé sur le nom du type de chart.
        /// </summary>
        BaseChartViewModel CreateChart(string chartType);

        /// <summary>
        /// Vérifie si un type de chart est supporté par la factory.
        /// </summary>
        bool CanCreateChart(string chartType);

        /// <summary>
        /// Vérifie si un type de fenêtre peut créer un chart.
        /// </summary>
        bool CanCreateChart(Enums.WindowType windowType);

        /// <summary>
        /// Obtient la liste des types de chart supportés.
        /// </summary>
        IEnumerable<string> GetSupportedChartTypes();
    }
}
