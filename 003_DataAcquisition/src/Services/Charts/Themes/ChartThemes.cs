/*
 * Empty internal theme class; declares no members and performs no work.
 */
namespace DataAcquisition.Services.Charts.Themes
{
    internal class ChartThemes
    {
    }
}
