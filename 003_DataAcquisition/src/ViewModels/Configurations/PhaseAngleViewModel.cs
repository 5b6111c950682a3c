/*
 * Keeps the balancing page's settings in the unified cache and checks them. Reading takes the
 * stored shaft-vibration config. Storing rebuilds its virtual balance-angle signals from the
 * enabled vibration channels, then writes the config back. It then compares the active
 * balance-angle channels from before and after the update, announces each one that disappeared as
 * inactive, and has the cache emit the current set. The error list guards the keyphasor choice and
 * the vibration channel choices.
 */
using System.Collections.Generic;
using System.Linq;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>
    /// The balancing (phase angle) page: the keyphasor and the six vibration channels. Each
    /// enabled channel that displays its angle gives a virtual balance-angle channel Θ_.
    /// </summary>
    public class PhaseAngleViewModel : ConfigurationPageBase<ShaftVibrationConfig>
    {
        public PhaseAngleViewModel(IUnifiedCacheService unifiedCache, IChannelCacheService channelCache, IDialogService dialogService)
            : base(unifiedCache, channelCache, dialogService)
        {
        }

        protected override ShaftVibrationConfig ReadStored() => UnifiedCache.GetShaftVibrationConfig();

        /// <summary>Builds the balance-angle channels (keeping their phase offsets), stores and announces them.</summary>
        protected override void Store(ShaftVibrationConfig config)
        {
            // Read before the update, so it holds the channels the page started from.
            var before = UnifiedCache.GetActiveVirtualBalanceAngleChannels();
            // A channel may stand in two vibration slots: its first offset is kept.
            var offsets = config.VirtualBalanceSignals.GroupBy(v => v.OriginalChannel ?? "").ToDictionary(g => g.Key, g => g.First().PhaseOffsetDegrees);
            // Rebuilt from scratch on each store: only enabled, named channels that display their
            // angle get a signal, and every signal's IsActive follows the keyphasor switch.
            // Example: the stored offsets are {A: 30} and channels A and C qualify, so A keeps 30
            // and C, being new, gets 0 from GetValueOrDefault.
            config.VirtualBalanceSignals = config.VibrationChannels
                .Where(c => c.IsEnabled && c.DisplayAngle && !string.IsNullOrEmpty(c.ChannelName))
                .Select(c => new VirtualBalanceAngleSignalConfig
                {
                    OriginalChannel = c.ChannelName,
                    VirtualChannelName = VirtualChannelHelper.GenerateVirtualChannelName(c.ChannelName, VirtualSignalType.BalanceAngle),
                    KeyphaserChannel = config.KeyphasorChannel,
                    VibrationChannelNumber = c.ChannelNumber,
                    IsActive = config.KeyphasorEnabled,
                    PhaseOffsetDegrees = offsets.GetValueOrDefault(c.ChannelName),
                })
                .ToList();
            UnifiedCache.UpdateShaftVibrationConfig(config);
            // The channels switched off leave the displays' and charts' lists.
            var after = UnifiedCache.GetActiveVirtualBalanceAngleChannels().Select(c => c.VirtualChannelName).ToHashSet();
            // Compared by virtual name, so a channel that stays active under the same name sends
            // nothing here.
            foreach (var removed in before.Where(c => !after.Contains(c.VirtualChannelName)))
                VirtualChannelEventAggregator.NotifyVirtualBalanceAngleChannelChanged(
                    removed.VirtualChannelName, removed.ReferenceChannel, removed.SignalChannel, removed.PhaseOffsetDegrees, false);
            UnifiedCache.EmitVirtualBalanceAngleChannels();
        }

        /// <summary>
        /// Yields each problem found, lazily; an empty sequence means none of these checks failed.
        /// </summary>
        protected override IEnumerable<string> Errors(ShaftVibrationConfig config)
        {
            if (config.KeyphasorEnabled && string.IsNullOrEmpty(config.KeyphasorChannel))
                yield return "A keyphasor channel must be selected.";
            foreach (var channel in config.VibrationChannels.Where(c => c.IsEnabled && string.IsNullOrEmpty(c.ChannelName)))
                yield return $"Vibration channel {channel.ChannelNumber}: a channel must be selected when enabled.";
            // Only enabled channels count, so a disabled slot may still name the keyphasor
            // channel.
            if (config.VibrationChannels.Any(c => c.IsEnabled && c.ChannelName == config.KeyphasorChannel))
                yield return "The keyphasor channel cannot also be a vibration channel.";
        }
    }
}
