namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration pour un signal virtuel généré
    /// </summary>
    public class VirtualSignalConfig
    {
        /// <summary>
        /// This class has no Clone, so callers share instances unless they copy the fields
        /// themselves.
        /// </summary>
        public string OriginalChannel { get; set; }
        public string VirtualChannelName { get; set; }
        public string SignalType { get; set; }
        public int TriggerChannelNumber { get; set; }
    }
}
