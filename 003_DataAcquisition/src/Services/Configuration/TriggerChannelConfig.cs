/*
 * Settings for one trigger channel, with defaults of 10.0 for the threshold, RPM and a rising
 * edge. Clone copies every value; all are strings or value types.
 */
namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration d'un canal de trigger individuel
    /// </summary>
    public class TriggerChannelConfig
    {
        public bool IsActive { get; set; }
        public string ChannelName { get; set; }
        public double Threshold { get; set; } = 10.0;
        public string RevolutionUnit { get; set; } = "RPM";
        public string EdgeType { get; set; } = "Rising";

        public TriggerChannelConfig Clone()
        {
            return new TriggerChannelConfig
            {
                IsActive = this.IsActive,
                ChannelName = this.ChannelName,
                Threshold = this.Threshold,
                RevolutionUnit = this.RevolutionUnit,
                EdgeType = this.EdgeType
            };
        }
    }
}
