namespace DataAcquisition.Services.Charts.Themes
{
    /// <summary>
    /// Gestionnaire de thèmes de chart
    /// </summary>
    internal class ChartThemeManager { }
}
