namespace DataAcquisition.Services.Charts.Themes
{
    /// <summary>
    /// Apparence des éléments de graphique
    /// </summary>
    internal class ChartSkin
    {
    }
}
