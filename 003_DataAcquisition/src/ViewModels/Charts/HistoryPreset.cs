/*
 * Plain settable data pairing an optional display label with a duration in seconds.
 */
namespace DataAcquisition.ViewModels.Charts;

public class HistoryPreset
{
    public string? Label { get; set; }
    public double Seconds { get; set; }
}
