/*
 * Holds the shaft vibration settings: keyphasor, filter parameters, six vibration channels created
 * by the constructor, and virtual balance-angle signals. Clone copies the scalar values and
 * rebuilds both lists from per-item Clone calls, so list edits on the copy do not reach the
 * original.
 */
using System.Collections.Generic;
using System.Linq;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration Shaft Vibration
    /// </summary>
    public class ShaftVibrationConfig
    {
        public bool KeyphasorEnabled { get; set; }
        public string KeyphasorChannel { get; set; }
        public bool FilterEnabled { get; set; }
        public string FilterType { get; set; }
        public string FilterName { get; set; }
        /// <summary>
        /// The band limits come from initialisers, while Frequency and FilterOrder get their
        /// defaults in the constructor body.
        /// </summary>
        public double LowerFrequency { get; set; } = 100;
        public double UpperFrequency { get; set; } = 1000;
        public double Frequency { get; set; }
        public int FilterOrder { get; set; }
        public List<VibrationChannelSettings> VibrationChannels { get; set; } = new();
        public List<VirtualBalanceAngleSignalConfig> VirtualBalanceSignals { get; set; } = new();

        // ⭐ CONSTRUCTEUR - Initialiser les 6 canaux vides par défaut
        public ShaftVibrationConfig()
        {
            // Initialiser les 6 canaux de vibration
            for (int i = 1; i <= 6; i++)
            {
                // Channels are numbered 1 to 6, have an empty name, start disabled and have
                // DisplayAngle on.
                VibrationChannels.Add(new VibrationChannelSettings
                {
                    ChannelNumber = i,
                    ChannelName = "",
                    IsEnabled = false,
                    DisplayAngle = true
                });
            }

            // Valeurs par défaut pour Filter
            Frequency = 700;
            FilterOrder = 4;
        }

        public ShaftVibrationConfig Clone()
        {
            // The initializer runs after the constructor, so the six default channels are
            // discarded in favour of copies of this instance's list. A null list on the source
            // gives an empty list in the clone, not six defaults.
            return new ShaftVibrationConfig
            {
                KeyphasorEnabled = this.KeyphasorEnabled,
                KeyphasorChannel = this.KeyphasorChannel,
                FilterEnabled = this.FilterEnabled,
                FilterType = this.FilterType,
                FilterName = this.FilterName,
                LowerFrequency = this.LowerFrequency,
                UpperFrequency = this.UpperFrequency,
                Frequency = this.Frequency,
                FilterOrder = this.FilterOrder,
                VibrationChannels = this.VibrationChannels?.Select(c => c.Clone()).ToList() ?? new List<VibrationChannelSettings>(),
                VirtualBalanceSignals = this.VirtualBalanceSignals?.Select(v => v.Clone()).ToList() ?? new List<VirtualBalanceAngleSignalConfig>()
            };
        }
    }
}
