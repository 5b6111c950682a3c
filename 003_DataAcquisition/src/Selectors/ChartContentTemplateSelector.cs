using System.Windows;
using System.Windows.Controls;
using DataAcquisition.ViewModels.Charts;
using DataAcquisition.ViewModels.Charts.Base;

namespace DataAcquisition.Selectors
{
	    /// <summary>
	    /// Sélecteur pour choisir le template du panel droit selon le type de contenu.
	    /// </summary>
	    public class ChartContentTemplateSelector : DataTemplateSelector
	    {
	        /// <summary>
	        /// Template pour les BaseChartViewModel
	        /// </summary>
	        public DataTemplate ChartTemplate { get; set; }

	        /// <summary>
	        /// Template pour les TrendTable
	        /// </summary>
	        public DataTemplate TrendTableTemplate { get; set; }

        /// <summary>
        /// The TrendTable check comes first so that, if a TrendTableViewModel is also a
        /// BaseChartViewModel, it still gets the table template rather than the chart one.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // TrendTable en premier
            if ( item is TrendTableViewModel )
            {
                return TrendTableTemplate;
            }

	            // Chart classique
	            if (item is BaseChartViewModel)
	            {
	                return ChartTemplate;
	            }

	            // Any other item gets the base selector's result, so the content has no template
	            // from this selector.
	            return base.SelectTemplate(item, container);
	        }
	    }
}
