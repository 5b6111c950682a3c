namespace DataAcquisition.Services.Charts.Themes
{
    /// <summary>
    /// Définition d'un thème complet
    /// </summary>
    internal class ChartThemeDefinition
    {
    }
}
