namespace DataAcquisition.Models
{
    /// <summary>Physical quantity a channel measures.</summary>
    public enum MeasureType
    {
        Acceleration
    }

    /// <summary>How a channel's values are shown.</summary>
    public enum ValueType
    {
        SpectrumMagnitude
    }
}
