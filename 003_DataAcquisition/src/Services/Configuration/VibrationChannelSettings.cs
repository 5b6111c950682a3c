/*
 * Settings for one vibration channel (numbered 1 to 6). Clone makes an independent copy because
 * every member is a value type or a string.
 */
namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration pour un canal de vibration individuel
    /// </summary>
    public class VibrationChannelSettings
    {
        public int ChannelNumber { get; set; } // 1-6
        public string ChannelName { get; set; }
        public bool IsEnabled { get; set; }
        public bool DisplayAngle { get; set; }

        public VibrationChannelSettings Clone()
        {
            return new VibrationChannelSettings
            {
                ChannelNumber = this.ChannelNumber,
                ChannelName = this.ChannelName,
                IsEnabled = this.IsEnabled,
                DisplayAngle = this.DisplayAngle
            };
        }
    }
}
