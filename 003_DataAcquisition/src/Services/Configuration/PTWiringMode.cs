using System;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Represents the available Phase Transformer (PT) wiring modes.
    /// Used to calculate the correct scaling factor for voltage and power measurement.
    /// </summary>
    public enum PTWiringMode
    {
        /// <summary>
        /// Delta configuration (3 PTs) - Most common for 3-phase systems
        /// </summary>
        Delta,

        /// <summary>
        /// Open Delta configuration (2 PTs) - V connection
        /// </summary>
        OpenDelta,

        /// <summary>
        /// Wye (Star) configuration (3 PTs) - Neutral or grounded
        /// </summary>
        Wye,

        /// <summary>
        /// Single-phase measurement (1 PT)
        /// </summary>
        OnePhase,

        /// <summary>
        /// No PT wiring (direct connection, no scaling)
        /// </summary>
        None
    }
}
