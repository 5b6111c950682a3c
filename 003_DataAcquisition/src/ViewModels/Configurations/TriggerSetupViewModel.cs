/*
 * Edits the trigger page's keyphasor channels and derives one virtual speed or frequency channel
 * from each active one. Commands add a default channel to the page's working Config or remove a
 * given one from it. Storing rebuilds VirtualTriggerSignals and writes the config to the unified
 * cache. It then announces as inactive each virtual channel that is no longer active, and has the
 * cache emit the current set. The error list checks names, duplicates and the two numeric limits.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using VirtualTriggerSignalConfig = DataAcquisition.Models.VirtualTriggerSignalConfig;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// The trigger page: the keyphasor channels, their threshold, edge and unit. Each active
    /// channel gives a virtual speed (RPM) or frequency (Hz) channel.
    /// </summary>
    public class TriggerSetupViewModel : ConfigurationPageBase<TriggerConfig>
    {
        public TriggerSetupViewModel(IUnifiedCacheService unifiedCache, IChannelCacheService channelCache, IDialogService dialogService)
            : base(unifiedCache, channelCache, dialogService)
        {
            AddChannelCommand = new RelayCommand(() => Config.Channels.Add(new TriggerChannelConfig()));
            // Enabled only when the bound parameter is a TriggerChannelConfig, so a null or any
            // other item is never passed to Remove.
            RemoveChannelCommand = new RelayCommand(p => Config.Channels.Remove(p as TriggerChannelConfig), p => p is TriggerChannelConfig);
        }

        public ICommand AddChannelCommand { get; }
        public ICommand RemoveChannelCommand { get; }
        /// <summary>
        /// Store compares the unit with "Hz" exactly; any other value, RPM included, gives a Speed
        /// channel.
        /// </summary>
        public IReadOnlyList<string> RevolutionUnits { get; } = new[] { "RPM", "Hz" };
        public IReadOnlyList<string> EdgeTypes { get; } = new[] { "Rising", "Falling" };

        protected override TriggerConfig ReadStored() => UnifiedCache.GetTriggerConfig();

        protected override void Store(TriggerConfig config)
        {
            // Read before the update, so it holds the virtual channels the page started from.
            var before = UnifiedCache.GetActiveVirtualTriggerChannels();
            var active = config.Channels.Where(c => c.IsActive).ToList();
            // TriggerChannelNumber is the 1-based position among all channels, inactive ones
            // included. Example: with channels [X inactive, Y active], Y gets number 2.
            config.VirtualTriggerSignals = active.Select(c => new VirtualTriggerSignalConfig
            {
                OriginalChannel = c.ChannelName,
                VirtualChannelName = VirtualChannelHelper.GenerateVirtualChannelName(c.ChannelName,
                    c.RevolutionUnit == "Hz" ? VirtualSignalType.Frequency : VirtualSignalType.Speed),
                RevolutionUnit = c.RevolutionUnit,
                TriggerChannelNumber = config.Channels.IndexOf(c) + 1,
            }).ToList();
            UnifiedCache.UpdateTriggerConfig(config);
            // The channels switched off leave the displays' and charts' lists.
            var after = UnifiedCache.GetActiveVirtualTriggerChannels().Select(c => c.VirtualChannelName).ToHashSet();
            // Each removed speed or frequency channel is announced with its own signal type, a
            // null value and false.
            foreach (var removed in before.Where(c => !after.Contains(c.VirtualChannelName)))
                VirtualChannelEventAggregator.NotifyVirtualChannelChanged(removed.VirtualChannelName, removed.SignalType, null, false);
            UnifiedCache.EmitVirtualTriggerChannels();
        }

        protected override IEnumerable<string> Errors(TriggerConfig config)
        {
            var active = config.Channels.Where(c => c.IsActive).ToList();
            // The numbers in these messages match TriggerChannelNumber: positions among all
            // channels, counted from 1.
            foreach (var channel in active.Where(c => string.IsNullOrEmpty(c.ChannelName)))
                yield return $"Trigger {config.Channels.IndexOf(channel) + 1}: a channel must be selected when active.";
            // Null names are left to the check above, so they never count as duplicates.
            foreach (var name in active.GroupBy(c => c.ChannelName).Where(g => g.Key != null && g.Count() > 1).Select(g => g.Key))
                yield return $"Channel {name} is used by more than one active trigger.";
            if (config.PreTriggerSamples < 0)
                yield return "Pre-trigger samples cannot be negative.";
            if (config.EquidistantMarkers < 1)
                yield return "At least one marker per revolution is needed.";
        }
    }
}
