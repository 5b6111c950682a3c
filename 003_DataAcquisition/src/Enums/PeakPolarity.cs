namespace DataAcquisition.Enums;

/// <summary>
/// Displayed polarity of phase markers on phase harmonic charts (orbit and trend FFT curves).
/// </summary>
public enum PeakPolarity
{
    /// <summary>
    /// The explicit values keep stored settings stable if members are reordered.
    /// </summary>
    Peaks   = 0,
    Valleys = 1
}
