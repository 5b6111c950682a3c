namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration pour un signal d'angle virtuel d'équilibrage
    /// </summary>
    public class VirtualBalanceAngleSignalConfig
    {
        /// <summary>
        /// Canal source
        /// </summary>
        public string OriginalChannel { get; set; }

        /// <summary>
        /// Nom du canal virtuel généré
        /// </summary>
        public string VirtualChannelName { get; set; }

        /// <summary>
        /// Canal Keyphaser/Speed
        /// </summary>
        public string KeyphaserChannel { get; set; }

        /// <summary>
        /// Numéro de canal de vibration
        /// </summary>
        public int VibrationChannelNumber { get; set; }

        /// <summary>
        /// Indique si le signal d'angle est actif
        /// </summary>
        public bool IsActive { get; set; } = true;

        /// <summary>
        /// Offset de phase en degrés
        /// </summary>
        public double PhaseOffsetDegrees { get; set; }

        /// <summary>
        /// All members are strings or value types, so this copy is independent of the source.
        /// </summary>
        public VirtualBalanceAngleSignalConfig Clone()
        {
            return new VirtualBalanceAngleSignalConfig
            {
                OriginalChannel = this.OriginalChannel,
                VirtualChannelName = this.VirtualChannelName,
                KeyphaserChannel = this.KeyphaserChannel,
                VibrationChannelNumber = this.VibrationChannelNumber,
                IsActive = this.IsActive,
                PhaseOffsetDegrees = this.PhaseOffsetDegrees
            };
        }
    }
}
