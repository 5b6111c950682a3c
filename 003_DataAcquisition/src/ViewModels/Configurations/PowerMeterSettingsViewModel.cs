/*
 * Edits the power meter's PT wiring and signal channels, reading and storing them through the
 * unified cache. A store also asks the virtual signal calculator to rebuild the power meter
 * channels. The error list flags any channel given to more than one signal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DataAcquisition.Processing.Core;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Dialogs;

namespace DataAcquisition.ViewModels.Configurations
{
    /// <summary>The power meter page: the PT wiring and the voltage and current channels.</summary>
    public class PowerMeterSettingsViewModel : ConfigurationPageBase<PowerMeterConfig>
    {
        private readonly VirtualSignalCalculator _virtualCalculator;

        public PowerMeterSettingsViewModel(IUnifiedCacheService unifiedCache, IChannelCacheService channelCache,
            IDialogService dialogService, VirtualSignalCalculator virtualCalculator)
            : base(unifiedCache, channelCache, dialogService)
        {
            _virtualCalculator = virtualCalculator;
        }

        /// <summary>
        /// Every PTWiringMode value, offered as the wiring choices.
        /// </summary>
        public IReadOnlyList<PTWiringMode> WiringModes { get; } = Enum.GetValues<PTWiringMode>();

        protected override PowerMeterConfig ReadStored() => UnifiedCache.GetPowerMeterConfig();

        /// <summary>Stores the wiring, then republishes the power meter's virtual channels.</summary>
        protected override void Store(PowerMeterConfig config)
        {
            UnifiedCache.UpdatePowerMeterConfig(config);
            // Runs after the update; when no calculator was injected, the wiring is only stored.
            _virtualCalculator?.InitializePowerMeterChannels();
        }

        protected override IEnumerable<string> Errors(PowerMeterConfig config)
        {
            // The seven voltage and current inputs; unset (null or empty) ones are skipped.
            // Example: if VA and IA are both "ai0", a single message is given for ai0, one per
            // shared channel rather than one per signal.
            var signals = new[] { config.VASignal, config.VBSignal, config.VCSignal, config.VNSignal, config.IASignal, config.IBSignal, config.ICSignal };
            return signals.Where(s => !string.IsNullOrEmpty(s)).GroupBy(s => s).Where(g => g.Count() > 1)
                .Select(g => $"Channel {g.Key} is assigned to more than one signal.");
        }
    }
}
