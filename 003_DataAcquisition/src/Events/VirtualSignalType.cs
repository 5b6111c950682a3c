using System;
using DataAcquisition.Models.Charts;
using DataAcquisition.Services.Configuration;

namespace DataAcquisition.Events;

/// <summary>
/// Type of virtual signal provider
/// </summary>
public enum VirtualSignalType
{
    /// <summary>
    /// One member for each virtual channel kind in VirtualChannelTypes.
    /// </summary>
    BalanceAngle,
    Speed,
    Frequency,
    SMax,
    PowerMeter,
    UnitVectorX,
    UnitVectorY
}
