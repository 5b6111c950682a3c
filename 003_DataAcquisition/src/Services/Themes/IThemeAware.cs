using DataAcquisition.Models;

namespace DataAcquisition.Services.Themes
{
    /// <summary>
    /// Interface pour les ViewModels qui supportent le changement de thème.
    /// Implémenté par ViewModels de graphiques.
    /// </summary>
    public interface IThemeAware
    {
        /// <summary>
        /// Applique les couleurs du thème au ViewModel.
        /// </summary>
        /// <param name="theme">Thème avec les couleurs nécessaires</param>
        void ApplyChartTheme(ChartTheme theme);
    }
}
