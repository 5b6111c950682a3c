/*
 * Drives UnifiedCacheService and ChannelAliasPersistenceService the way the configuration pages
 * do, then checks what they expose. The cache service, rooted in a temporary folder, receives the
 * SMax, shaft-vibration and trigger configurations in turn, and each step checks the virtual
 * channels derived from the configuration just stored. For aliases, a second service instance
 * reads the file written by the first, so only data that reached the disk can pass.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using DataAcquisition.Events;
using VirtualTriggerSignalConfig = DataAcquisition.Models.VirtualTriggerSignalConfig;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.ViewModels.Configurations;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DataAcquisition.Tests.Configuration
{
    /// <summary>What the configuration pages store, through the services they call.</summary>
    public class ConfigurationPagesTests
    {
        [Fact]
        public async Task VirtualChannels_FollowTheSMaxBalancingAndTriggerConfigurations()
        {
            using var folder = new TempFolder();
            var store = new UnifiedCacheService(new ServiceCollection().BuildServiceProvider(), folder.Path);
            await store.InitializeAsync();

            var smax = new SMaxConfig();
            // Only row 0 is active; row 1 also has channels but stays inactive, so exactly one
            // SMax channel is expected to be announced.
            smax.Rows[0].IsActive = true;
            (smax.Rows[0].ChannelX, smax.Rows[0].ChannelY) = ("cfgX", "cfgY");
            (smax.Rows[1].ChannelX, smax.Rows[1].ChannelY) = ("cfgA", "cfgB");
            store.UpdateSMaxConfig(smax);
            var announced = new List<VirtualChannelEventArgs>();
            // VirtualChannelEventAggregator raises a static event, so the handler keeps only SMax
            // announcements whose names start with this test's prefix; the lock guards the list in
            // case the event is raised from more than one thread.
            void Collect(object sender, VirtualChannelEventArgs e) { if (e.SignalType == VirtualSignalType.SMax && e.VirtualChannelName.StartsWith("SMax_cfg")) lock (announced) announced.Add(e); }
            VirtualChannelEventAggregator.VirtualChannelChanged += Collect;
            // The finally block unsubscribes even if emitting throws, so the static event keeps no
            // reference to this test's handler.
            try { store.EmitVirtualSMaxChannels(); }
            finally { VirtualChannelEventAggregator.VirtualChannelChanged -= Collect; }
            var smaxChannel = Assert.Single(announced);
            // The name is built from both configured channels: cfgX and cfgY give SMax_cfgX_cfgY.
            Assert.Equal(("SMax_cfgX_cfgY", "cfgX", "cfgY"), (smaxChannel.VirtualChannelName, smaxChannel.ReferenceChannel, smaxChannel.SignalChannel));

            var shaft = new ShaftVibrationConfig { KeyphasorEnabled = true, KeyphasorChannel = "kp" };
            shaft.VirtualBalanceSignals.Add(new VirtualBalanceAngleSignalConfig { OriginalChannel = "ai2", VirtualChannelName = "Θ_ai2", PhaseOffsetDegrees = 12 });
            store.UpdateShaftVibrationConfig(shaft);
            // The keyphasor channel becomes the reference of the balance-angle channel, and the
            // original channel becomes its signal.
            var balance = Assert.Single(store.GetActiveVirtualBalanceAngleChannels());
            Assert.Equal(("Θ_ai2", "kp", "ai2", 12.0), (balance.VirtualChannelName, balance.ReferenceChannel, balance.SignalChannel, balance.PhaseOffsetDegrees));
            // Turning the keyphasor off and storing the same object again leaves no active
            // balance-angle channel.
            shaft.KeyphasorEnabled = false;
            store.UpdateShaftVibrationConfig(shaft);
            Assert.Empty(store.GetActiveVirtualBalanceAngleChannels());

            var trigger = new TriggerConfig();
            trigger.Channels.Add(new TriggerChannelConfig { IsActive = true, ChannelName = "kp" });
            // ai9 is an inactive trigger channel, so its Frequency_ai9 signal is expected to be
            // left out, leaving only Speed_kp.
            trigger.Channels.Add(new TriggerChannelConfig { IsActive = false, ChannelName = "ai9" });
            trigger.VirtualTriggerSignals.Add(new VirtualTriggerSignalConfig { OriginalChannel = "kp", VirtualChannelName = "Speed_kp" });
            trigger.VirtualTriggerSignals.Add(new VirtualTriggerSignalConfig { OriginalChannel = "ai9", VirtualChannelName = "Frequency_ai9" });
            store.UpdateTriggerConfig(trigger);
            var speed = Assert.Single(store.GetActiveVirtualTriggerChannels());
            Assert.Equal(("Speed_kp", VirtualSignalType.Speed), (speed.VirtualChannelName, speed.SignalType));
        }

        [Fact]
        public void ChannelAliases_SurviveASaveAndLoad()
        {
            using var folder = new TempFolder();
            string file = Path.Combine(folder.Path, "channel_aliases.json");
            var aliases = new ChannelAliasPersistenceService(file);
            // The quotes in the alias and the µ in the unit check that characters needing escaping
            // or non-ASCII encoding survive the round trip through the file.
            aliases.SetAlias("Dev1/ai0", "Shaft \"X\"", "Drive end", "µm");
            aliases.SetAlias("Dev1/ai1", "Shaft Y");
            aliases.Save();

            var reloaded = new ChannelAliasPersistenceService(file);
            reloaded.Load();

            // The lookup uses different letter case from the stored key and still finds the entry.
            var entry = reloaded.GetAlias("dev1/AI0");
            Assert.Equal(("Shaft \"X\"", "Drive end", "µm"), (entry.Alias, entry.Description, entry.Unit));
            Assert.Equal("Shaft Y", reloaded.GetDisplayName("Dev1/ai1"));
            Assert.Equal("Dev1/ai7", reloaded.GetDisplayName("Dev1/ai7"));
        }
    }
}
