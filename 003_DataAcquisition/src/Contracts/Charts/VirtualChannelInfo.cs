using DataAcquisition.Events;

namespace DataAcquisition.Contracts.Charts
{
    /// <summary>A virtual channel that the trigger and balancing settings make available to charts.</summary>
    public class VirtualTriggerSignalInfo
    {
        public string VirtualChannelName { get; set; }
        public VirtualSignalType SignalType { get; set; }
    }

    /// <summary>A balance-angle virtual channel: the phase of a signal channel against its reference.</summary>
    public class VirtualBalanceAngleChannelInfo
    {
        public string VirtualChannelName { get; set; }
        public string ReferenceChannel { get; set; }
        public string SignalChannel { get; set; }
        public double PhaseOffsetDegrees { get; set; }
    }
}
