/*
 * Derives virtual signal values from acquired segments. There are two paths: electrical
 * power-meter quantities (phase-to-neutral and phase-to-phase RMS voltage, and per-phase or
 * three-phase P, Q, S and power factor) built from the configured voltage and current channels,
 * and shaft quantities (RPM, frequency, speed, balance angle) read from per-channel keyphasor
 * synchronizers. The power path reads the power-meter config from the unified cache, publishes the
 * matching channel names through VirtualChannelEventAggregator, then per request resolves source
 * segments, aligns them in time, trims to whole cycles and computes. The keyphasor path needs
 * RegisterKeyphasor before ProcessKeyphasorSegment; overloads that take a segment feed it first
 * and then read the synchronizer. The two paths meet in GetFundamentalFrequency, where a keyphasor
 * frequency sets the power cycle length. The virtual-channel registry follows the static
 * aggregator event subscribed in the constructor and released in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DataAcquisition.DataStructures;
using DataAcquisition.Events;
using DataAcquisition.Helpers;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;

namespace DataAcquisition.Processing.Core
{
    /// <summary>
    /// All per-channel state lives in concurrent dictionaries keyed by channel name, so lookups and
    /// updates from different callers do not need an extra lock here.
    /// </summary>
    public class VirtualSignalCalculator : IDisposable
    {
        /// <summary>
        /// Numerator of CalculateSpeed: speed is this constant divided by the keyphasor average
        /// period.
        /// </summary>
        private const double SPEED_DISTANCE = 60.0;
        /// <summary>
        /// One synchronizer per keyphasor channel, created by RegisterKeyphasor; every keyphasor
        /// method returns 0, an empty segment or does nothing when the name is absent.
        /// </summary>
        private readonly ConcurrentDictionary<string, KeyphasorSynchronizer> _keyphasorSynchronizers = new ConcurrentDictionary<string, KeyphasorSynchronizer>();
        /// <summary>
        /// Peak detectors are created lazily by CalculateSignalFrequency and kept across calls for
        /// the same channel name.
        /// </summary>
        private readonly ConcurrentDictionary<string, PeakDetector> _peakDetectors = new ConcurrentDictionary<string, PeakDetector>();
        /// <summary>
        /// Stores the last RPM per channel under the key channel name plus "_RPM"; cleared by
        /// ResetAll and Dispose.
        /// </summary>
        private readonly ConcurrentDictionary<string, double> _lastCalculatedValues = new ConcurrentDictionary<string, double>();
        /// <summary>
        /// Registry of virtual channels, written only by OnVirtualChannelChanged from aggregator
        /// events.
        /// </summary>
        private readonly ConcurrentDictionary<string, VirtualChannelInfo> _virtualChannels = new ConcurrentDictionary<string, VirtualChannelInfo>();
        private readonly IUnifiedCacheService _unifiedCache;
        /// <summary>
        /// Makes a second Dispose call a no-op, so the static event handler is removed only once.
        /// </summary>
        private bool _isDisposed;
        
        /// <summary>
        /// Raised after the registry has been updated, so handlers that call
        /// GetExistingVirtualChannels already see the change.
        /// </summary>
        public event EventHandler<VirtualChannelEventArgs> VirtualChannelChanged;
        /// <summary>
        /// Returns a new list built from the current values, so callers can enumerate it while
        /// events keep changing the registry.
        /// </summary>
        public IEnumerable<VirtualChannelInfo> GetExistingVirtualChannels()
        {
            return _virtualChannels.Values.ToList();
        }
        
        /// <summary>
        /// The cache may be null; the power-meter methods check for it and then publish nothing or
        /// return 0.
        /// </summary>
        public VirtualSignalCalculator(IUnifiedCacheService unifiedCache)
        {
            _unifiedCache = unifiedCache;
            // The instance stays attached to a static event until Dispose removes this handler;
            // without that the aggregator would keep the object alive and keep calling it.
            VirtualChannelEventAggregator.VirtualChannelChanged += OnVirtualChannelChanged;
            // Publishes the power-meter channels for the config present at construction; the
            // method is public so it can be run again to republish after the config changes.
            InitializePowerMeterChannels();
            DebugHelper.Log(DebugLevel.Info, "VirtualSignalCalculator", 
                "✅ VirtualSignalCalculator créé, abonné aux événements de canaux virtuels");
        }
        
        /// <summary>
        /// Republishes the full set of power-meter channels. It first sends removal notices, then
        /// sends additions for whatever the current config supports. When the config is missing or
        /// the wiring mode is None, it returns before sending any notice.
        /// </summary>
        public void InitializePowerMeterChannels()
        {
            var config = _unifiedCache?.GetPowerMeterConfig();
            if (config == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", "⚡ InitializePowerMeterChannels: config null → ignoré");
                return;
            }
            // With wiring mode None nothing is removed either, so channels published earlier stay
            // in the registry.
            if (config.PTWiringMode == PTWiringMode.None)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", "⚡ InitializePowerMeterChannels: PTWiringMode=None → ignoré");
                return;
            }

            // Step 1: Remove all existing power meter virtual channels
            var pmNames = _virtualChannels.Keys.Where(IsPowerMeterChannel).ToList();
            // Removal is only announced through the aggregator; the local dictionary changes when
            // the event comes back through OnVirtualChannelChanged. This matters on repeat calls,
            // where a channel no longer backed by the config must disappear.
            foreach (var name in pmNames)
            {
                VirtualChannelEventAggregator.NotifyVirtualPowerMeterChannelChanged(name, null, isAdded: false);
                DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator", $"⚡ PM supprimé: '{name}'");
            }

            // Step 2: Determine which channels to publish based on available signals
            var expectedChannels = GetExpectedPowerMeterChannelNames(config);
            DebugHelper.Log(DebugLevel.Info, "VirtualSignalCalculator",
                $"⚡ InitializePowerMeterChannels: {expectedChannels.Count} canaux" +
                $" [{string.Join(", ", expectedChannels)}]");

            // Each addition carries its source signal names so listeners know which raw channels
            // feed it.
            foreach (var name in expectedChannels)
            {
                // Gives the same source list, in the same order, that CalculatePowerMeterValue
                // later uses to index its data rows.
                var sources = GetPowerMeterSources(name, config);
                VirtualChannelEventAggregator.NotifyVirtualPowerMeterChannelChanged(name, sources, isAdded: true);
                DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                    $"⚡ PM publié: '{name}' sources=[{string.Join(", ", sources ?? new string[0])}]");
            }
        }

        /// <summary>
        /// Builds the channel list only from which signal names are non-empty. For example, with
        /// only VA, VN and IA set, the list is V_an, V_bn, V_cn, P_a, Q_a, S_a, FP_a: seven names,
        /// with no line-to-line voltages and no totals.
        /// </summary>
        private List<string> GetExpectedPowerMeterChannelNames(PowerMeterConfig config)
        {
            var names = new List<string>();

            // Tension simple V_an/V_bn/V_cn : requires VA + VN
            if (config.PTWiringMode != PTWiringMode.None
                && !string.IsNullOrEmpty(config.VASignal)
                && !string.IsNullOrEmpty(config.VNSignal))
            {
                names.Add("V_an");
                names.Add("V_bn");
                names.Add("V_cn");
            }

            // Tension composée : require VA + VB
            if (!string.IsNullOrEmpty(config.VASignal) && !string.IsNullOrEmpty(config.VBSignal))
            {
                names.Add("V_ab");
                names.Add("V_bc");
                names.Add("V_ca");
            }

            // Per-phase: require V + I per phase
            bool hasA = !string.IsNullOrEmpty(config.VASignal) && !string.IsNullOrEmpty(config.IASignal);
            // A phase gets P, Q, S and FP only when both its voltage and its current signal are
            // named.
            bool hasB = !string.IsNullOrEmpty(config.VBSignal) && !string.IsNullOrEmpty(config.IBSignal);
            bool hasC = !string.IsNullOrEmpty(config.VCSignal) && !string.IsNullOrEmpty(config.ICSignal);

            if (hasA) { names.Add("P_a"); names.Add("Q_a"); names.Add("S_a"); names.Add("FP_a"); }
            if (hasB) { names.Add("P_b"); names.Add("Q_b"); names.Add("S_b"); names.Add("FP_b"); }
            if (hasC) { names.Add("P_c"); names.Add("Q_c"); names.Add("S_c"); names.Add("FP_c"); }

            // Total — only when all 3 phases are configured
            if (hasA && hasB && hasC)
            {
                // Totals need all six signals, matching the six-source list GetPowerMeterSources
                // builds for the "total" phase.
                names.Add("P_total"); names.Add("Q_total"); names.Add("S_total"); names.Add("FP_total");
            }

            return names;
        }

        /// <summary>
        /// Matches on prefix alone, so any registered virtual channel whose name starts with one of
        /// these prefixes is treated as a power-meter channel and removed on republish.
        /// </summary>
        private static bool IsPowerMeterChannel(string name)
        {
            return name.StartsWith("V_") || name.StartsWith("P_") || name.StartsWith("Q_")
                || name.StartsWith("S_") || name.StartsWith("FP_");
        }
        
        /// <summary>
        /// Computes one power-meter value for the named virtual channel from the latest raw
        /// segments keyed by source signal name. Every failure along the way logs its reason and
        /// returns 0.0, so a zero result can mean either a real zero or a rejected input.
        /// </summary>
        public double CalculatePowerMeterValue(string virtualChannelName, Dictionary<string, SignalSegment> rawSignals)
        {
            // ── DIAGNOSTIC : log dès le début pour capturer TOUS les échecs silencieux ──
            if (string.IsNullOrEmpty(virtualChannelName))
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    "❌ RETURN 0 → virtualChannelName null/vide");
                return 0.0;
            }

            if (rawSignals == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"❌ RETURN 0 → rawSignals null pour '{virtualChannelName}'");
                return 0.0;
            }

            // LOG VISIBLE : indique que le calcul est appelé pour ce canal
            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"⚡ CalculatePowerMeterValue('{virtualChannelName}') APPELÉ");

            if (_unifiedCache == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    "   ❌ RETURN 0 → _unifiedCache null");
                return 0.0;
            }
            
            // The config is read on every call, so changes in the cache take effect on the next
            // computation without reinitialising.
            var config = _unifiedCache.GetPowerMeterConfig();
            if (config == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    "   ❌ RETURN 0 → config null");
                return 0.0;
            }

            if (config.PTWiringMode == PTWiringMode.None)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    "   ❌ RETURN 0 → PTWiringMode = None");
                return 0.0;
            }
            
            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"   Config OK: Mode={config.PTWiringMode} " +
                $"VA='{config.VASignal}' VB='{config.VBSignal}' VC='{config.VCSignal}' " +
                $"VN='{config.VNSignal}' IA='{config.IASignal}' IB='{config.IBSignal}' " +
                $"IC='{config.ICSignal}'");
            
            // A null here means the name is not a known power-meter channel, or one of its source
            // signals is not configured.
            var sources = GetPowerMeterSources(virtualChannelName, config);
            if (sources == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"   ❌ RETURN 0 → sources null (GetPowerMeterSources retourne null)");
                return 0.0;
            }
            
            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"   Sources: [{string.Join(", ", sources)}]");
            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"   rawSignals keys: [{string.Join(", ", rawSignals?.Keys.ToArray() ?? new string[0])}]");
            
            // Segments are collected in source order. A single missing or empty source aborts the
            // whole computation rather than computing from a partial set.
            var segments = new List<SignalSegment>();
            foreach (var source in sources)
            {
                if (!rawSignals.TryGetValue(source, out var seg))
                {
                    DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                        $"   ❌ RETURN 0 → source '{source}' ABSENTE de rawSignals");
                    return 0.0;
                }
                if (seg.IsEmpty)
                {
                    DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                        $"   ❌ RETURN 0 → source '{source}' segment VIDE");
                    return 0.0;
                }
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"   Source '{source}' OK → {seg.Length} samples @ {seg.SampleRate}Hz");
                segments.Add(seg);
            }

            // The sources list is never empty at this point, so segments[0] exists. All sources
            // must share its rate within 1e-6, because the cycle length below is derived from a
            // single rate.
            double sampleRate = segments[0].SampleRate;
            foreach (var seg in segments)
            {
                if (Math.Abs(seg.SampleRate - sampleRate) > 0.000001)
                {
                    DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                        $"   ❌ RETURN 0 → SampleRate incohérent" +
                        $" ({seg.SampleRate} != {sampleRate})");
                    return 0.0;
                }
            }
            
            // Cuts every segment to the time window that all of them cover. A null result means
            // there is no common overlap.
            var aligned = AlignSegments(segments);
            if (aligned == null)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"   ❌ RETURN 0 → AlignSegments retourne NULL");
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"   DEBUG AlignSegments:");
                for (int i = 0; i < segments.Count; i++)
                {
                    if (segments[i].Timestamps != null && segments[i].Timestamps.Length > 0)
                    {
                        DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                            $"   Seg[{i}]: {segments[i].Length} samples" +
                            $" T_start={segments[i].Timestamps.First():HH:mm:ss.fff}" +
                            $" T_end={segments[i].Timestamps.Last():HH:mm:ss.fff}");
                    }
                    else
                    {
                        DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                            $"   Seg[{i}]: {segments[i].Length} samples, timestamps NULL/VIDE ❌");
                    }
                }
                return 0.0;
            }
            if (aligned.Length == 0)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"   ❌ RETURN 0 → AlignSegments retourne tableau VIDE");
                return 0.0;
            }
            
            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"   Aligned OK: {aligned.Length} segments" +
                $" × {aligned[0].Length} samples");

            // The cycle length comes from a keyphasor frequency when one is known, otherwise from
            // the fallback in GetFundamentalFrequency.
            double frequency = GetFundamentalFrequency();
            // Example: 10000 samples per second at 60 Hz gives 166.67, rounded to 167 samples per
            // cycle. A rate below half the frequency rounds to 0, which is forced to 1 so the
            // division below cannot fail.
            int samplesPerCycle = (int)Math.Round(sampleRate / frequency);
            if (samplesPerCycle == 0) samplesPerCycle = 1;
            // Aligned segments can differ slightly in length because each is cut by its own
            // timestamps, so the shortest one sets the usable span.
            int totalSamples = aligned.Min(s => s.Length);
            int numFullCycles = totalSamples / samplesPerCycle;

            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"   Freq={frequency}Hz" +
                $" samplesPerCycle={samplesPerCycle}" +
                $" totalSamples={totalSamples}" +
                $" numFullCycles={numFullCycles}");

            // Fewer samples than one full cycle cannot give a stable RMS or average product, so
            // the result is refused.
            if (numFullCycles == 0)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"   ❌ RETURN 0 → numFullCycles = 0" +
                    $" (totalSamples={totalSamples}" +
                    $" < samplesPerCycle={samplesPerCycle})");
                return 0.0;
            }

            // Keeps only whole cycles so partial-cycle bias does not enter the averages. Example:
            // totalSamples 1000 at 167 per cycle gives 5 cycles, usableLength 835 and startIdx
            // 165. A longer aligned segment of 1002 samples is copied from index 167, so both
            // copies end at their last sample.
            int usableLength = numFullCycles * samplesPerCycle;
            int startIdx = totalSamples - usableLength;
            var data = new double[segments.Count][];
            for (int ch = 0; ch < segments.Count; ch++)
            {
                data[ch] = new double[usableLength];
                // Every aligned segment is cut to usableLength, taken from the shortest aligned
                // segment, and each cut ends at that segment's newest sample.
                Array.Copy(aligned[ch].Samples, aligned[ch].Length - totalSamples + startIdx, data[ch], 0, usableLength);
            }

            // Rows of data follow the order of the source list. For totals, rows 0 to 2 are the
            // VA, VB, VC voltages and rows 3 to 5 are the IA, IB, IC currents.
            double result = ComputePowerMeterQuantity(virtualChannelName, data, config, sampleRate);
            DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                $"   ✅ RÉSULTAT: '{virtualChannelName}' = {result:F6}");
            return result;
        }
        
        /// <summary>
        /// Maps a virtual name of the form quantity_phase to its source signal names. Returns null
        /// for an unknown quantity or phase, or when any needed signal name is empty.
        /// </summary>
        private string[] GetPowerMeterSources(string virtualName, PowerMeterConfig config)
        {
            // Only the first two parts are read, so for example "P_total" gives quantity "P" and
            // phase "total".
            var parts = virtualName.Split('_');
            if (parts.Length < 2) return null;

            string quantity = parts[0];
            string phase = parts[1];
            var list = new List<string>();

            switch (quantity)
            {
                case "V":
                    if (phase == "an") { list.Add(config.VASignal); list.Add(config.VNSignal); }
                    else if (phase == "bn") { list.Add(config.VBSignal); list.Add(config.VNSignal); }
                    else if (phase == "cn") { list.Add(config.VCSignal); list.Add(config.VNSignal); }
                    else if (phase == "ab") { list.Add(config.VASignal); list.Add(config.VBSignal); }
                    else if (phase == "bc") { list.Add(config.VBSignal); list.Add(config.VCSignal); }
                    else if (phase == "ca") { list.Add(config.VCSignal); list.Add(config.VASignal); }
                    else return null;
                    break;
                case "P":
                case "Q":
                case "S":
                case "FP":
                    if (phase == "a") { list.Add(config.VASignal); list.Add(config.IASignal); }
                    else if (phase == "b") { list.Add(config.VBSignal); list.Add(config.IBSignal); }
                    else if (phase == "c") { list.Add(config.VCSignal); list.Add(config.ICSignal); }
                    else if (phase == "total") { list.Add(config.VASignal); list.Add(config.VBSignal); list.Add(config.VCSignal); list.Add(config.IASignal); list.Add(config.IBSignal); list.Add(config.ICSignal); }
                    else return null;
                    break;
                default:
                    return null;
            }

            // One empty name in the list, such as a missing neutral for V_an, rejects the whole
            // channel.
            if (list.Any(string.IsNullOrEmpty)) return null;
            return list.ToArray();
        }
        
        /// <summary>
        /// Restricts every segment to the window from the latest first timestamp to the earliest
        /// last timestamp, and builds new segments from copied sample and timestamp ranges.
        /// </summary>
        private SignalSegment[] AlignSegments(List<SignalSegment> segments)
        {
            // Example: one segment spans 0 to 10 ms and another spans 2 to 12 ms. Then tMax is 2
            // ms, tMin is 10 ms, and both are cut to that window.
            var tMax = segments.Max(s => s.Timestamps.First());
            var tMin = segments.Min(s => s.Timestamps.Last());
            // The overlap must be strictly positive; touching or disjoint time ranges give null.
            if (tMax >= tMin) return null;

            var result = new SignalSegment[segments.Count];
            for (int i = 0; i < segments.Count; i++)
            {
                var seg = segments[i];
                int start = -1, end = -1;
                // start is the first index at or after tMax, and end is the last index at or
                // before tMin. With ascending timestamps these bound the contiguous in-window run.
                for (int k = 0; k < seg.Length; k++)
                {
                    if (seg.Timestamps[k] >= tMax && start == -1) start = k;
                    if (seg.Timestamps[k] <= tMin) end = k;
                }
                // A segment with no sample inside the window makes the whole alignment fail.
                if (start == -1 || end == -1) return null;

                int len = end - start + 1;
                var data = new double[len];
                var ts = new DateTime[len];
                Array.Copy(seg.Samples, start, data, 0, len);
                Array.Copy(seg.Timestamps, start, ts, 0, len);
                result[i] = new SignalSegment(data, ts, seg.SampleRate);
            }
            return result;
        }

        /// <summary>
        /// Dispatches on the quantity and phase parts of the name. Per-phase results use rows 0 and
        /// 1, and totals sum the three phase pairs. Q is derived from S and P, so it is never
        /// negative and carries no inductive or capacitive sign.
        /// </summary>
        private double ComputePowerMeterQuantity(string virtualName, double[][] data,
            PowerMeterConfig config, double sampleRate)
        {
            // The name was already validated by GetPowerMeterSources, so it has at least two parts
            // here.
            string quantity = virtualName.Split('_')[0];
            string phase = virtualName.Split('_')[1];

            // ── Power Meter Totals ──
            // S_total = S_A + S_B + S_C (arithmétique)
            if (phase == "total")
            {
                // Totals need the six rows produced for a "total" source list; fewer rows give 0.
                if (data.Length < 6) { DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", $"   ❌ '{virtualName}' total: data.Length={data.Length} < 6"); return 0.0; }

                switch (quantity)
                {
                    case "P":
                    {
                        // Each phase pairs its voltage with its own current: rows 0 and 3, 1 and
                        // 4, 2 and 5.
                        double pA = AverageProduct(data[0], data[3]);
                        double pB = AverageProduct(data[1], data[4]);
                        double pC = AverageProduct(data[2], data[5]);
                        DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                            $"   P_total: Pa={pA:F4} Pb={pB:F4} Pc={pC:F4}");
                        return pA + pB + pC;
                    }
                    case "Q":
                    {
                        double pA = AverageProduct(data[0], data[3]);
                        double pB = AverageProduct(data[1], data[4]);
                        double pC = AverageProduct(data[2], data[5]);
                        double sA = RMS(data[0]) * RMS(data[3]);
                        double sB = RMS(data[1]) * RMS(data[4]);
                        double sC = RMS(data[2]) * RMS(data[5]);
                        // The Max with 0 keeps rounding from producing the square root of a tiny
                        // negative number when a phase is almost purely resistive.
                        double qA = Math.Sqrt(Math.Max(0, sA * sA - pA * pA));
                        double qB = Math.Sqrt(Math.Max(0, sB * sB - pB * pB));
                        double qC = Math.Sqrt(Math.Max(0, sC * sC - pC * pC));
                        DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                            $"   Q_total: Qa={qA:F4} Qb={qB:F4} Qc={qC:F4}");
                        return qA + qB + qC;
                    }
                    case "S":
                    {
                        double sA = RMS(data[0]) * RMS(data[3]);
                        double sB = RMS(data[1]) * RMS(data[4]);
                        double sC = RMS(data[2]) * RMS(data[5]);
                        DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                            $"   S_total: Sa={sA:F4} Sb={sB:F4} Sc={sC:F4}");
                        return sA + sB + sC;
                    }
                    case "FP":
                    {
                        double pA = AverageProduct(data[0], data[3]);
                        double pB = AverageProduct(data[1], data[4]);
                        double pC = AverageProduct(data[2], data[5]);
                        double pTot = pA + pB + pC;
                        double sTot = RMS(data[0]) * RMS(data[3])
                                    + RMS(data[1]) * RMS(data[4])
                                    + RMS(data[2]) * RMS(data[5]);
                        // The total power factor is summed P over arithmetic summed S. The guard
                        // avoids dividing by a near-zero apparent power when there is no signal.
                        if (sTot < 1e-12) return 0.0;
                        double fp = Math.Max(-1.0, Math.Min(1.0, pTot / sTot));
                        DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                            $"   FP_total: P={pTot:F4} S={sTot:F4} FP={fp:F4}");
                        return fp;
                    }
                    default:
                        DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", $"   ❌ Quantité inconnue '{quantity}' pour total");
                        return 0.0;
                }
            }

            // ── Per-phase power meter quantities ──
            if (data.Length < 2) { DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", $"   ❌ '{virtualName}': data.Length={data.Length} < 2"); return 0.0; }
            // Voltage names reach this switch with phases such as "an" or "ab", so V is handled
            // here alongside the per-phase powers.
            switch (quantity)
            {
                case "V":
                {
                    // RMS of the difference between the two source voltages
                    int n = Math.Min(data[0].Length, data[1].Length);
                    // Phase-to-neutral and phase-to-phase voltages both come from the RMS of the
                    // sample-by-sample difference of the two sources. For V_an this is VA minus
                    // VN; for V_ab it is VA minus VB.
                    double sum = 0;
                    for (int i = 0; i < n; i++)
                    {
                        double vd = data[0][i] - data[1][i];
                        sum += vd * vd;
                    }
                    double v = Math.Sqrt(sum / n);
                    DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                        $"   {virtualName}: RMS(V0-V1)={v:F4}");
                    return v;
                }
                case "P":
                {
                    // P = (1/N) × Σ v_phase(n) × i_phase(n)  (active power per phase)
                    double p = AverageProduct(data[0], data[1]);
                    DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                        $"   {virtualName}: P={p:F4} W");
                    return p;
                }
                case "Q":
                {
                    // Q = sqrt(S² − P²)  (reactive power per phase)
                    double p = AverageProduct(data[0], data[1]);
                    double s = RMS(data[0]) * RMS(data[1]);
                    // Example: Vrms 230 and Irms 10 with P of 1150 give S 2300 and Q = sqrt(2300²
                    // − 1150²), about 1991.9.
                    double q = Math.Sqrt(Math.Max(0, s * s - p * p));
                    DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                        $"   {virtualName}: P={p:F4} S={s:F4} Q={q:F4} VAR");
                    return q;
                }
                case "S":
                {
                    // S = Vrms,phase × Irms,phase  (apparent power per phase)
                    double vRms = RMS(data[0]);
                    double iRms = RMS(data[1]);
                    double s = vRms * iRms;
                    DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                        $"   {virtualName}: Vrms={vRms:F4} Irms={iRms:F4} S={s:F4} VA");
                    return s;
                }
                case "FP":
                {
                    // FP = P / S  (Power Factor per phase)
                    double p = AverageProduct(data[0], data[1]);
                    double s = RMS(data[0]) * RMS(data[1]);
                    // With no voltage or current, P over S would be 0/0, so 0 is returned instead.
                    if (s < 1e-12)
                    {
                        DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                            $"   {virtualName}: S~0 → FP=0");
                        return 0.0;
                    }
                    // Mathematically the mean of v times i never exceeds Vrms times Irms in
                    // magnitude. The clamp absorbs rounding that could push the ratio just past
                    // ±1.
                    double fp = Math.Max(-1.0, Math.Min(1.0, p / s));
                    DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                        $"   {virtualName}: P={p:F4} S={s:F4} FP={fp:F4}");
                    return fp;
                }
                default:
                    DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", $"   ❌ Quantité inconnue '{quantity}' pour phase '{phase}'");
                    return 0.0;
            }
        }
        
        /// <summary>
        /// Root mean square over the whole array; callers here always pass at least one sample
        /// because the trimmed length is one cycle or more.
        /// </summary>
        private double RMS(double[] samples)
        {
            double sumSq = 0;
            for (int i = 0; i < samples.Length; i++) sumSq += samples[i] * samples[i];
            // An empty array would give 0/0, that is NaN.
            return Math.Sqrt(sumSq / samples.Length);
        }
        
        /// <summary>
        /// Mean of the element-wise product over the common length. For a voltage and current pair
        /// this is the active power.
        /// </summary>
        private double AverageProduct(double[] a, double[] b)
        {
            int n = Math.Min(a.Length, b.Length);
            double sum = 0;
            for (int i = 0; i < n; i++) sum += a[i] * b[i];
            // With n equal to 0 this gives NaN; the power path never passes empty rows.
            return sum / n;
        }
        
        /// <summary>
        /// Supplies the fundamental frequency used to size power-meter cycles.
        /// </summary>
        private double GetFundamentalFrequency()
        {
            // Takes the first synchronizer reporting a positive frequency. ConcurrentDictionary
            // does not define enumeration order, so with several keyphasors the chosen one is not
            // fixed.
            foreach (var sync in _keyphasorSynchronizers.Values)
            {
                double f = sync.Frequency;
                if (f > 0) return f;
            }
            // The fallback when no keyphasor is registered or none has a positive frequency yet.
            return 60.0;
        }

        /// <summary>
        /// Mirrors aggregator events into the local registry, then re-raises them with this
        /// instance as sender.
        /// </summary>
        private void OnVirtualChannelChanged(object sender, VirtualChannelEventArgs e)
        {
            if (e.IsAdded)
            {
                var virtualChannel = new VirtualChannelInfo
                {
                    Name = e.VirtualChannelName,
                    Type = e.SignalType,
                    OriginalChannel = e.OriginalChannel,
                    CreationTime = DateTime.Now
                };
                // Indexer assignment adds a new entry or replaces an earlier one with the same
                // name, so a repeated add notice keeps only the latest info.
                _virtualChannels[e.VirtualChannelName] = virtualChannel;
            }
            else
            {
                _virtualChannels.TryRemove(e.VirtualChannelName, out _);
            }
            // Re-raised for removals too, including removals of names that were not in the
            // registry.
            VirtualChannelChanged?.Invoke(this, e);
        }

        /// <summary>
        /// For an already registered channel only the threshold and edge type change. The
        /// hysteresis argument is used only when the synchronizer is first created.
        /// </summary>
        public void RegisterKeyphasor(string channelName, double threshold, double hysteresis = 0.1, string edgeType = "Rising")
        {
            if (_keyphasorSynchronizers.TryGetValue(channelName, out var existing))
            {
                existing.Threshold = threshold;
                existing.EdgeType = edgeType;
                return;
            }

            // A new synchronizer starts with no peaks, so RPM, frequency and angle stay
            // unavailable until segments have been processed.
            var synchronizer = new KeyphasorSynchronizer(threshold, hysteresis);
            synchronizer.EdgeType = edgeType;
            _keyphasorSynchronizers[channelName] = synchronizer;
        }

        /// <summary>
        /// Does nothing for an unregistered channel; it does not create one.
        /// </summary>
        public void UpdateKeyphasorThreshold(string channelName, double threshold)
        {
            if (_keyphasorSynchronizers.TryGetValue(channelName, out var synchronizer))
            {
                synchronizer.Threshold = threshold;
            }
        }

        /// <summary>
        /// Feeds one segment into the channel's synchronizer, which keeps its own peak history
        /// across calls.
        /// </summary>
        public void ProcessKeyphasorSegment(string channelName, SignalSegment segment)
        {
            // Empty segments are dropped before the registration check, so they never log a
            // warning.
            if (segment.IsEmpty) return;

            if (!_keyphasorSynchronizers.TryGetValue(channelName, out var synchronizer))
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", 
                    $"Keyphasor non enregistré: {channelName}. Appeler RegisterKeyphasor d'abord.");
                return;
            }

            // Must run before any RPM, frequency, speed or angle read on the same channel for
            // those reads to reflect this segment.
            synchronizer.ProcessSegment(segment);
        }

        /// <summary>
        /// Returns null for an unregistered channel.
        /// </summary>
        public KeyphasorSynchronizer GetKeyphasorSynchronizer(string channelName)
        {
            return _keyphasorSynchronizers.TryGetValue(channelName, out var sync) ? sync : null;
        }

        /// <summary>
        /// Reads RPM from the synchronizer as it stands, without feeding data.
        /// </summary>
        public double CalculateRPM(string keyphasorChannel)
        {
            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                return 0;
            }

            // A timed-out keyphasor reports 0 and overwrites the stored RPM with 0.
            if (sync.IsTimedOut)
            {
                _lastCalculatedValues[keyphasorChannel + "_RPM"] = 0;
                return 0;
            }

            var rpm = sync.RPM;
            // Only positive readings are stored, so a non-positive RPM is returned without
            // replacing the last stored value.
            if (rpm > 0)
            {
                _lastCalculatedValues[keyphasorChannel + "_RPM"] = rpm;
            }

            return rpm;
        }

        /// <summary>
        /// Processes the segment first so the returned RPM includes its peaks.
        /// </summary>
        public double CalculateRPM(string keyphasorChannel, SignalSegment keyphasorSegment)
        {
            ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);
            return CalculateRPM(keyphasorChannel);
        }

        /// <summary>
        /// Builds an RPM trace aligned with the keyphasor segment. Every sample holds the same
        /// single value read after processing, so the trace is flat within a segment.
        /// </summary>
        public SignalSegment CalculateInstantaneousRPM(string keyphasorChannel, SignalSegment keyphasorSegment)
        {
            ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);

            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                return SignalSegment.Empty;
            }

            var values = new double[keyphasorSegment.Length];
            var timestamps = new DateTime[keyphasorSegment.Length];

            // Same timeout rule as CalculateRPM: a timed-out synchronizer gives 0 for every
            // sample.
            double currentRPM = sync.IsTimedOut ? 0 : sync.RPM;

            for (int i = 0; i < keyphasorSegment.Length; i++)
            {
                timestamps[i] = keyphasorSegment.Timestamps[i];
                values[i] = currentRPM;
            }

            return new SignalSegment(values, timestamps, keyphasorSegment.SampleRate);
        }

        /// <summary>
        /// Returns the synchronizer frequency directly, with no timeout check, unlike CalculateRPM.
        /// </summary>
        public double CalculateFrequency(string keyphasorChannel)
        {
            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                return 0;
            }

            return sync.Frequency;
        }

        /// <summary>
        /// Processes the segment first so the returned frequency includes its peaks.
        /// </summary>
        public double CalculateFrequency(string keyphasorChannel, SignalSegment keyphasorSegment)
        {
            ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);
            return CalculateFrequency(keyphasorChannel);
        }

        /// <summary>
        /// Works on any channel, not just keyphasors. The detector is kept per channel name, and
        /// the threshold passed on each call replaces the previous one.
        /// </summary>
        public double CalculateSignalFrequency(string channelName, SignalSegment segment, double threshold)
        {
            if (segment.IsEmpty) return 0;

            // GetOrAdd uses the threshold only when creating the detector; the next line applies
            // it to an existing detector as well.
            var detector = _peakDetectors.GetOrAdd(channelName, _ => new PeakDetector(threshold));
            detector.Threshold = threshold;

            return detector.CalculateAverageFrequency(segment);
        }

        /// <summary>
        /// Gives, for each vibration sample, the shaft angle the synchronizer reports at that
        /// sample's time.
        /// </summary>
        public SignalSegment CalculateBalanceAngle(SignalSegment vibrationSegment, string keyphasorChannel)
        {
            if (vibrationSegment.IsEmpty) return SignalSegment.Empty;

            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", 
                    $"Keyphasor '{keyphasorChannel}' non trouvé pour calcul angle");
                return SignalSegment.Empty;
            }

            // Below two keyphasor peaks there is no full revolution to measure against. A
            // zero-filled segment with the vibration timestamps is returned instead of an empty
            // one, so callers still get a trace of matching length.
            if (sync.PeakCount < 2)
            {
                DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator", 
                    $"Pas assez de pics keyphasor ({sync.PeakCount}) pour calcul angle");
                var emptyAngles = new double[vibrationSegment.Length];
                return new SignalSegment(emptyAngles, Array.ConvertAll(vibrationSegment.Timestamps, t => t), vibrationSegment.SampleRate);
            }

            var angles = new double[vibrationSegment.Length];
            var timestamps = new DateTime[vibrationSegment.Length];

            for (int i = 0; i < vibrationSegment.Length; i++)
            {
                timestamps[i] = vibrationSegment.Timestamps[i];
                // Timestamps are converted with ChartDirector's CTime before being passed to
                // GetAngle.
                angles[i] = sync.GetAngle(ChartDirector.Chart.CTime(vibrationSegment.Timestamps[i]));
            }

            return new SignalSegment(angles, timestamps, vibrationSegment.SampleRate);
        }

        /// <summary>
        /// Despite the name, no averaging is done: it returns the angle at the single sample with
        /// the largest vibration value. Missing channel, fewer than two peaks or a timed-out
        /// keyphasor all return 0.0.
        /// </summary>
        public double CalculateBalanceAngleMean(string keyphasorChannel, SignalSegment vibrationSegment)
        {
            if (vibrationSegment.IsEmpty)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", "CalculateBalanceAngleMean: segment vide");
                return 0.0;
            }

            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator",
                    $"CalculateBalanceAngleMean: Keyphasor '{keyphasorChannel}' non trouvé");
                return 0.0;
            }

            if (sync.PeakCount < 2)
            {
                DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                    $"CalculateBalanceAngleMean: Pas assez de pics ({sync.PeakCount})");
                return 0.0;
            }

            // The timeout is checked here but not in CalculateBalanceAngle, so the two can
            // disagree while the keyphasor is stalled.
            if (sync.IsTimedOut)
            {
                DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator", "CalculateBalanceAngleMean: Keyphasor en timeout");
                return 0.0;
            }

            // Find phase pic: sample with maximum vibration amplitude
            int peakIndex = 0;
            double maxVal = vibrationSegment.Samples[0];
            // Strict greater-than keeps the first index when several samples share the maximum
            // value.
            for (int i = 1; i < vibrationSegment.Length; i++)
            {
                if (vibrationSegment.Samples[i] > maxVal)
                {
                    maxVal = vibrationSegment.Samples[i];
                    peakIndex = i;
                }
            }

            // This path converts the time with TimeHelper.DateTimeToCTime, whereas
            // CalculateBalanceAngle uses ChartDirector's CTime.
            double timestampCTime = TimeHelper.DateTimeToCTime(vibrationSegment.Timestamps[peakIndex]);
            double angle = sync.GetAngle(timestampCTime);

            DebugHelper.Log(DebugLevel.Debug, "VirtualSignalCalculator",
                $"CalculateBalanceAngleMean: Pic vibration @ sample {peakIndex}/{vibrationSegment.Length}, " +
                $"valeur={vibrationSegment.Samples[peakIndex]:F4}, angle={angle:F1}°");

            return angle;
        }

        /// <summary>
        /// Processes the keyphasor segment first so the angle uses its peaks.
        /// </summary>
        public double CalculateBalanceAngleMean(string keyphasorChannel, SignalSegment keyphasorSegment, SignalSegment vibrationSegment)
        {
            ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);
            return CalculateBalanceAngleMean(keyphasorChannel, vibrationSegment);
        }

        /// <summary>
        /// Same feed-then-read order as the other overloads, with the vibration segment first in
        /// the argument list.
        /// </summary>
        public SignalSegment CalculateBalanceAngle(SignalSegment vibrationSegment, string keyphasorChannel, SignalSegment keyphasorSegment)
        {
            ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);
            return CalculateBalanceAngle(vibrationSegment, keyphasorChannel);
        }

        /// <summary>
        /// Example: an average period of 0.5 gives 60 / 0.5 = 120. A zero or negative period gives
        /// 0, and there is no timeout check.
        /// </summary>
        public double CalculateSpeed(string keyphasorChannel)
        {
            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                return 0;
            }

            var period = sync.AveragePeriod;
            // The period is not positive until the synchronizer has measured at least one
            // interval.
            if (period <= 0) return 0;

            return SPEED_DISTANCE / period;
        }

        /// <summary>
        /// Flat speed trace over the keyphasor segment, using one speed value computed after the
        /// segment is processed.
        /// </summary>
        public SignalSegment CalculateInstantaneousSpeed(string keyphasorChannel, SignalSegment keyphasorSegment)
        {
            ProcessKeyphasorSegment(keyphasorChannel, keyphasorSegment);

            if (!_keyphasorSynchronizers.TryGetValue(keyphasorChannel, out var sync))
            {
                return SignalSegment.Empty;
            }

            var values = new double[keyphasorSegment.Length];
            var timestampsAxis = new double[keyphasorSegment.Length];

            // CalculateSpeed looks the synchronizer up again. It is already known to exist here,
            // so the value comes from the average period.
            double currentSpeed = CalculateSpeed(keyphasorChannel);

            for (int i = 0; i < keyphasorSegment.Length; i++)
            {
                timestampsAxis[i] = ChartDirector.Chart.CTime(keyphasorSegment.Timestamps[i]);
                values[i] = currentSpeed;
            }

            return new SignalSegment(values, keyphasorSegment.Timestamps, keyphasorSegment.SampleRate);
        }

        /// <summary>
        /// Point-wise maximum of two signals, truncated to the shorter one. The result takes its
        /// timestamps and sample rate from segmentX.
        /// </summary>
        public SignalSegment CalculateSMax(SignalSegment segmentX, SignalSegment segmentY)
        {
            if (segmentX.IsEmpty || segmentY.IsEmpty)
            {
                DebugHelper.Log(DebugLevel.Warning, "VirtualSignalCalculator", "⚠️ CalculateSMax: un ou deux segments vides");
                return SignalSegment.Empty;
            }

            // Samples are paired by index, not by time, so the two inputs are assumed to be
            // sampled together.
            int minLength = Math.Min(segmentX.Samples.Length, segmentY.Samples.Length);
            var sMaxValues = new double[minLength];

            for (int i = 0; i < minLength; i++)
            {
                sMaxValues[i] = Math.Max(segmentX.Samples[i], segmentY.Samples[i]);
            }

            return new SignalSegment(sMaxValues, segmentX.Timestamps, segmentX.SampleRate);
        }

        /// <summary>
        /// Snapshot of each synchronizer's readings. Enumerating a ConcurrentDictionary is allowed
        /// while other threads add or remove entries.
        /// </summary>
        public Dictionary<string, KeyphasorStats> GetKeyphasorStats()
        {
            var stats = new Dictionary<string, KeyphasorStats>();
            foreach (var kvp in _keyphasorSynchronizers)
            {
                var sync = kvp.Value;
                stats[kvp.Key] = new KeyphasorStats
                {
                    ChannelName = kvp.Key,
                    PeakCount = sync.PeakCount,
                    LastPeriod = sync.LastPeriod,
                    AveragePeriod = sync.AveragePeriod,
                    RPM = sync.RPM,
                    Frequency = sync.Frequency,
                    LastPeakTimestamp = sync.LastPeakTimestamp
                };
            }
            return stats;
        }

        /// <summary>
        /// Logs each synchronizer through its ToString form, one line per registered channel.
        /// </summary>
        public void LogStatus()
        {
            foreach (var kvp in _keyphasorSynchronizers)
            {
                DebugHelper.Log(DebugLevel.Info, "VirtualSignalCalculator", 
                    $"[{kvp.Key}] {kvp.Value}");
            }
        }

        /// <summary>
        /// Clears the synchronizer's state but keeps it registered, with its threshold and edge
        /// type.
        /// </summary>
        public void ResetKeyphasor(string channelName)
        {
            if (_keyphasorSynchronizers.TryGetValue(channelName, out var sync))
            {
                sync.Reset();
            }
        }

        /// <summary>
        /// Unlike ResetKeyphasor, this also removes every registration, so RegisterKeyphasor must
        /// be called again before segments are accepted.
        /// </summary>
        public void ResetAllKeyphasors()
        {
            foreach (var sync in _keyphasorSynchronizers.Values)
            {
                sync.Reset();
            }
            // Reset before Clear means synchronizers still held by callers through
            // GetKeyphasorSynchronizer are left in their reset state.
            _keyphasorSynchronizers.Clear();
            DebugHelper.Log(DebugLevel.Info, "VirtualSignalCalculator", "✅ Tous les keyphasors réinitialisés");
        }

        /// <summary>
        /// Resets keyphasors and peak detectors in place and forgets stored RPM values.
        /// Registrations and the virtual-channel registry are kept.
        /// </summary>
        public void ResetAll()
        {
            foreach (var sync in _keyphasorSynchronizers.Values)
            {
                sync.Reset();
            }
            foreach (var detector in _peakDetectors.Values)
            {
                detector.Reset();
            }
            _lastCalculatedValues.Clear();
            DebugHelper.Log(DebugLevel.Info, "VirtualSignalCalculator", "Tous les états réinitialisés");
        }
        
        /// <summary>
        /// Detaches from the static aggregator and drops per-channel state. The virtual-channel
        /// registry is left as it is.
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed) return;
            // Removing the handler is what lets the instance be collected; the static event would
            // otherwise hold a reference to it.
            VirtualChannelEventAggregator.VirtualChannelChanged -= OnVirtualChannelChanged;
            _keyphasorSynchronizers.Clear();
            _peakDetectors.Clear();
            _lastCalculatedValues.Clear();
            _isDisposed = true;
        }
    }
}
