/*
 * Empty internal class reserved for chart styling; holds no state or behaviour.
 */
namespace DataAcquisition.Services.Charts.Rendering
{
    internal class ChartStyler
    {
    }
}
