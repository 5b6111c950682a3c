namespace DataAcquisition.ViewModels.Charts;

/// <summary>
/// A viewport choice of the Time, Trend and FFT charts: a HistoryPreset whose value the callers
/// name ValueSeconds (for the FFT chart, an upper frequency in Hz).
/// </summary>
public class ViewportPreset : HistoryPreset
{
    public double ValueSeconds
    {
        get => Seconds;
        set => Seconds = value;
    }
}
