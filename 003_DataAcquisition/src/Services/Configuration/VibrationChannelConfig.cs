namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration d'un canal de vibration individuel
    /// </summary>
    public class VibrationChannelConfig
    {
        /// <summary>
        /// Numbered from 1; this class has no Clone method.
        /// </summary>
        public int ChannelNumber { get; set; } = 1; // 1-6
        public string ChannelName { get; set; }
        public bool IsEnabled { get; set; }
        public bool DisplayAngle { get; set; } = true;
    }
}
