/*
 * Holds the Trigger page settings: a global flag, a list of trigger channels, marker and
 * pre-trigger counts, a mode, and virtual trigger signals. Clone deep-copies both collections, so
 * edits or collection-change handlers on the copy never involve the original's items.
 */
using DataAcquisition.Models;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DataAcquisition.Services.Configuration
{
    /// <summary>
    /// Configuration pour la page Trigger
    /// </summary>
    public class TriggerConfig
    {
        public bool Enabled { get; set; } = true;
        public ObservableCollection<TriggerChannelConfig> Channels { get; set; } = new();
        public int EquidistantMarkers { get; set; } = 1;
        public int PreTriggerSamples { get; set; } = 100;
        public string Mode { get; set; }
        public List<VirtualTriggerSignalConfig> VirtualTriggerSignals { get; set; } = new();

        public TriggerConfig Clone()
        {
            // A null Channels on the source becomes an empty collection. Each virtual signal is
            // rebuilt by setting exactly four properties, so any other property of
            // VirtualTriggerSignalConfig takes its default in the clone.
            return new TriggerConfig
            {
                Enabled = this.Enabled,
                Channels = new ObservableCollection<TriggerChannelConfig>(
                    this.Channels?.Select(c => c.Clone()) ?? new List<TriggerChannelConfig>()),
                EquidistantMarkers = this.EquidistantMarkers,
                PreTriggerSamples = this.PreTriggerSamples,
                Mode = this.Mode,
                VirtualTriggerSignals = this.VirtualTriggerSignals?.Select(v => new VirtualTriggerSignalConfig
                {
                    OriginalChannel = v.OriginalChannel,
                    VirtualChannelName = v.VirtualChannelName,
                    RevolutionUnit = v.RevolutionUnit,
                    TriggerChannelNumber = v.TriggerChannelNumber
                }).ToList() ?? new List<VirtualTriggerSignalConfig>()
            };
        }
    }
}
