/*
 * Checks the signal-processing classes on signals built in the test, so each expected value
 * follows from the formula used to generate it. Segment samples a function of time at a fixed rate
 * and stamps each sample from a fixed start, and Sine takes amplitude, frequency and a phase in
 * degrees. FilteredRmsRatio runs one channel through StatisticsProcessor's pipeline and compares
 * filtered and raw RMS; both filter tests use it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DataAcquisition.DataStructures;
using DataAcquisition.Helpers;
using DataAcquisition.Models;
using DataAcquisition.Processing.Core;
using DataAcquisition.Processing.Engine.Algorithms;
using DataAcquisition.Processing.Harmonics;
using DataAcquisition.Processing.Processors;
using DataAcquisition.Processing.Statistics;
using DataAcquisition.Services.Caching;
using DataAcquisition.Services.Configuration;
using DataAcquisition.Services.Configuration.AppSettings;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace DataAcquisition.Tests.Processing
{
    /// <summary>The processing classes on signals generated here.</summary>
    public class SignalProcessingTests
    {
        private static readonly DateTime Start = new DateTime(2026, 1, 1, 12, 0, 0);

        /// <summary>
        /// Sample i lies at t = i / rate and its timestamp is rounded to whole ticks: at 6000 Hz
        /// one step is 1666.67 ticks, so sample 1 gets 1667.
        /// </summary>
        internal static SignalSegment Segment(Func<double, double> f, double rate, int count)
        {
            var samples = new double[count];
            var times = new DateTime[count];
            for (int i = 0; i < count; i++)
            {
                double t = i / rate;
                samples[i] = f(t);
                times[i] = Start.AddTicks((long)Math.Round(t * TimeSpan.TicksPerSecond));
            }
            return new SignalSegment(samples, times, rate);
        }

        private static Func<double, double> Sine(double amplitude, double hz, double phaseDeg = 0)
            => t => amplitude * Math.Sin(2 * Math.PI * hz * t + phaseDeg * Math.PI / 180);

        [Fact]
        public void Fft_OfSine_PeaksAtItsFrequencyWithItsAmplitude()
        {
            // With as many samples as the rate, bins are 1 Hz apart, so 100 Hz falls exactly on a
            // bin and its magnitude is expected to equal the amplitude, 2.
            const double rate = 1024;
            var fft = new FFTProcessor(1024, rate);
            var sine = Segment(Sine(2.0, 100), rate, 1024).Samples;

            fft.AddSamples(sine, sine.Length);
            var result = fft.ComputeFFT();

            int peak = Array.IndexOf(result.Magnitudes, result.Magnitudes.Max());
            Assert.Equal(100.0, result.Frequencies[peak], 6);
            Assert.Equal(2.0, result.Magnitudes[peak], 2);
        }

        [Fact]
        public void Fft_BeforeTheBufferIsFull_GivesNothing()
        {
            // 100 samples in a 1024-sample buffer are too few, and ComputeFFT returns null.
            var fft = new FFTProcessor(1024, 1024);
            fft.AddSamples(new double[100], 100);
            Assert.Null(fft.ComputeFFT());
        }

        [Fact]
        public void Statistics_OfSine_GiveRmsPeakToPeakAndMean()
        {
            var processor = new StatisticsProcessor("chart");
            var stats = processor.ProcessSnapshot(new Dictionary<string, SignalSegment>
            {
                ["ai0"] = Segment(Sine(3.0, 50), 1000, 1000),
            })["ai0"];

            // A sine of amplitude 3 has RMS 3/√2 ≈ 2.121 and peak-to-peak 6; 1000 samples at 1000
            // Hz hold exactly 50 cycles of 50 Hz, so the mean is 0.
            Assert.Equal(3.0 / Math.Sqrt(2), stats.RMS, 3);
            Assert.Equal(6.0, stats.PeakToPeak, 3);
            Assert.Equal(0.0, stats.Mean, 6);
            Assert.Equal(1000, stats.SampleCount);
        }

        private static FilterSettings LowPass(double cutoff) => new FilterSettings
        {
            IsActive = true, FilterType = "Lowpass", Frequency = cutoff, Order = 4,
        };

        /// <summary>The channel's filtered RMS over its raw RMS, through the channel pipeline.</summary>
        private static double? FilteredRmsRatio(FilterSettings filter, double toneHz)
        {
            const double rate = 1000;
            var processor = new StatisticsProcessor("chart", sampleRate: rate);
            processor.ConfigureChannelPipeline("ai0", applyFilter: true, filter);
            var results = processor.ProcessSnapshot(new Dictionary<string, SignalSegment>
            {
                ["ai0"] = Segment(Sine(1.0, toneHz), rate, 4000),
            });
            if (!results.TryGetValue("ai0_filtered", out var filtered)) return null;
            return filtered.RMS / results["ai0"].RMS;
        }

        [Fact]
        public void ButterworthLowPass_KeepsToneBelowCutoffAndAttenuatesToneAbove()
        {
            // 10 Hz lies well under the 50 Hz cutoff and keeps its RMS; 200 Hz is two octaves
            // above, where a 4th-order Butterworth response is down about 48 dB, a ratio near
            // 0.004.
            Assert.InRange(FilteredRmsRatio(LowPass(50), 10).Value, 0.9, 1.1);
            Assert.InRange(FilteredRmsRatio(LowPass(50), 200).Value, 0.0, 0.05);
        }

        [Fact]
        public void FilterSettings_Validate_GatesTheChannelFilter()
        {
            var band = new FilterSettings { IsActive = true, FilterType = "Bandpass", LowerFrequency = 40, UpperFrequency = 60, Order = 2 };
            Assert.True(band.Validate(1000));
            Assert.NotNull(FilteredRmsRatio(band, 50));

            var inverted = new FilterSettings { IsActive = true, FilterType = "Bandpass", LowerFrequency = 60, UpperFrequency = 40, Order = 2 };
            // At 1000 Hz the Nyquist frequency is 500 Hz, so a 400–600 Hz band reaches past it.
            var beyondNyquist = new FilterSettings { IsActive = true, FilterType = "Bandpass", LowerFrequency = 400, UpperFrequency = 600, Order = 2 };
            var unknownType = new FilterSettings { IsActive = true, FilterType = "Analog", Frequency = 50, Order = 4 };
            var noOrder = new FilterSettings { IsActive = true, FilterType = "Lowpass", Frequency = 50, Order = 0 };
            // Each invalid setting fails Validate at 1000 Hz, and the pipeline then produces no
            // filtered channel.
            foreach (var invalid in new[] { inverted, beyondNyquist, unknownType, noOrder })
            {
                Assert.False(invalid.Validate(1000));
                Assert.Null(FilteredRmsRatio(invalid, 50));
            }
        }

        [Fact]
        public void FirHighPass_OfOddOrder_HasASymmetricImpulseResponse()
        {
            var impulse = new double[16];
            impulse[0] = 1;
            // A unit impulse at sample 0 makes the output the filter's impulse response.
            var fir = new FIRFilterProcessor("Hamming", "Highpass", 100, 5, 1000);

            var taps = fir.Process(new SignalData("ai0", impulse, new DateTime[16], 1000)).Samples;

            // The response length runs up to the last nonzero sample, and each tap must equal its
            // mirror image to 12 decimal places.
            int length = Array.FindLastIndex(taps, v => v != 0) + 1;
            for (int i = 0; i < length; i++)
                Assert.Equal(taps[i], taps[length - 1 - i], 12);
        }

        [Fact]
        public void Keyphasor_PulseTrain_GivesItsSpeed()
        {
            // 20,000 samples at this rate span 2 s, about 40 pulses, and the 2.5 V threshold sits
            // halfway up each 5 V pulse.
            const double rate = 10000, pulsesPerSecond = 20;
            // A 5 V pulse, 1 ms wide, 20 times a second: 1200 RPM.
            Func<double, double> pulses = t => (t * pulsesPerSecond) % 1.0 < 0.02 ? 5.0 : 0.0;
            var calculator = new VirtualSignalCalculator(null);
            calculator.RegisterKeyphasor("kp", threshold: 2.5);

            double rpm = calculator.CalculateRPM("kp", Segment(pulses, rate, 20000));

            Assert.Equal(1200, rpm, 0);
            // CalculateFrequency takes no segment; the test expects 20 Hz, the pulse rate of the
            // segment measured just above.
            Assert.Equal(20, calculator.CalculateFrequency("kp"), 1);
        }

        [Fact]
        public void Keyphasor_WithoutPulses_GivesNoSpeed()
        {
            var calculator = new VirtualSignalCalculator(null);
            calculator.RegisterKeyphasor("kp", threshold: 2.5);
            Assert.Equal(0, calculator.CalculateRPM("kp", Segment(t => 0.0, 10000, 20000)));
            // A flat signal gives 0 RPM, and a channel that was never registered also gives 0.
            Assert.Equal(0, calculator.CalculateRPM("unregistered"));
        }

        [Fact]
        public void HarmonicAnalyzer_Gives1xAmplitudeAndPhase()
        {
            const double rate = 2000, rpm = 1500; // 25 Hz; 23.75 turns in 1900 samples
            var analyzer = new HarmonicAnalyzer(new HarmonicConfig { PhaseReference = PhaseReference.Absolute });
            // The 1X component has amplitude 2 and a +π/3 phase, which is 60°; the 0.5 component
            // at 50 Hz is the 2X harmonic of 25 Hz.
            var signal = Segment(t => 2.0 * Math.Cos(2 * Math.PI * 25 * t + Math.PI / 3) + 0.5 * Math.Cos(2 * Math.PI * 50 * t), rate, 1900).Samples;

            var result = analyzer.Analyze(signal, signal.Length, rate, rpm);

            Assert.True(result.IsValid);
            Assert.InRange(result.Amplitude1X, 1.97, 2.03);
            Assert.InRange(result.Amplitude2X, 0.47, 0.53);
            Assert.InRange(result.Phase1X, 59.0, 61.0); // the phase at the segment's first sample
        }

        /// <summary>
        /// 0 RPM gives no speed; 5 samples are too few; 60 RPM is 1 Hz, so 1000 samples at 1000 Hz
        /// cover only one turn.
        /// </summary>
        [Theory]
        [InlineData(0, 100, "No RPM available")]
        [InlineData(1500, 5, "Insufficient data")]
        [InlineData(60, 1000, "Too few cycles")]
        public void HarmonicAnalyzer_RefusesWhatItCannotMeasure(double rpm, int count, string reason)
        {
            var result = new HarmonicAnalyzer().Analyze(new double[count], count, 1000, rpm);
            Assert.False(result.IsValid);
            Assert.StartsWith(reason, result.InvalidReason);
        }

        [Fact]
        public void SMax_OfTwoOrthogonalSines_IsTheirAmplitude()
        {
            // Y is X shifted by 90°, so the pair traces a circle of radius 4, and SMax is expected
            // to reach 4 while keeping all 1000 samples.
            var x = Segment(Sine(4.0, 25), 1000, 1000);
            var y = Segment(Sine(4.0, 25, 90), 1000, 1000);

            var sMax = new VirtualSignalCalculator(null).CalculateSMax(x, y);

            Assert.Equal(1000, sMax.Length);
            Assert.Equal(4.0, sMax.Samples.Max(), 3);
            Assert.True(new VirtualSignalCalculator(null).CalculateSMax(x, SignalSegment.Empty).IsEmpty);
        }

        [Fact]
        public async Task PowerMeter_ActivePower_OfSourcesSampledHalfASampleApart()
        {
            using var folder = new TempFolder();
            var store = new UnifiedCacheService(new ServiceCollection().BuildServiceProvider(), folder.Path);
            await store.InitializeAsync();
            // Single-phase wiring with va and ia tells the calculator which entries in the
            // dictionary are the voltage and the current.
            store.UpdatePowerMeterConfig(new PowerMeterConfig { PTWiringMode = PTWiringMode.Single_Phase, VASignal = "va", IASignal = "ia" });
            using var calculator = new VirtualSignalCalculator(store);

            // The current's samples start before the voltage's, end after it and fall half a sample
            // between them, so fewer of them lie in the common span.
            const double rate = 6000;
            // Values are taken at t + 1/rate and t + 0.5/rate, and the timestamps are shifted to
            // match, so each sample stays on its own time: the voltage spans 1/6000 to 1200/6000 s
            // and the current 0.5/6000 to 1201.5/6000 s.
            var voltage = Segment(t => Sine(230, 60)(t + 1 / rate), rate, 1200);
            var current = Segment(t => Sine(10, 60)(t + 0.5 / rate), rate, 1202);
            voltage = new SignalSegment(voltage.Samples, voltage.Timestamps.Select(x => x.AddSeconds(1 / rate)).ToArray(), rate);
            current = new SignalSegment(current.Samples, current.Timestamps.Select(x => x.AddSeconds(0.5 / rate)).ToArray(), rate);

            double power = calculator.CalculatePowerMeterValue("P_a", new Dictionary<string, SignalSegment> { ["va"] = voltage, ["ia"] = current });

            // In-phase peaks of 230 V and 10 A give 230 × 10 / 2 = 1150 W.
            Assert.InRange(power, 1149, 1150.01);
            Assert.Equal("P_a", VirtualChannelHelper.GetSourceChannelName("P_a"));
        }

        [Fact]
        public void MinMaxDownsampling_OfAGap_LeavesAGapAndNoSpike()
        {
            var sine = Segment(Sine(1.0, 5), 1000, 1000);
            // Samples 400 to 599, 200 of them, become NaN to form a gap.
            for (int i = 400; i < 600; i++) sine.Samples[i] = double.NaN;
            var values = new double[100];

            int count = LTTBDownsampler.DownsampleMinMax(sine.Samples, sine.Timestamps, 1000, 100, values, new DateTime[100]);

            // A NaN must remain in the output so the gap stays a gap, and every other point must
            // stay inside the sine's ±1 range.
            Assert.Contains(values.Take(count), double.IsNaN);
            Assert.All(values.Take(count).Where(v => !double.IsNaN(v)), v => Assert.InRange(v, -1.0, 1.0));
        }
    }
}
