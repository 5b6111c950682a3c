/*
 * Four block filters built on a centred moving average. The lowpass smooths each sample over its
 * neighbours, and the highpass subtracts that average from the input. The bandpass chains the
 * lowpass and the highpass, and the bandstop subtracts the bandpass result from the input. Each
 * Process call creates fresh inner processors and new arrays, so nothing carries over between
 * blocks, and samples at block edges use a shortened window.
 */
using System;
using DataAcquisition.Models;

namespace DataAcquisition.Processing.Processors
{
    /// <summary>
    /// Processeur de filtre passe-bas du premier ordre
    /// </summary>
    public class LowpassFilterProcessor : ISignalProcessor
    {
        private readonly double _cutoffFrequency;
        private readonly int _windowSize;

        /// <summary>
        /// The cutoff is printed with default double formatting, so 50 gives "Lowpass(50Hz)"; the
        /// processing label uses the same text.
        /// </summary>
        public string Name => $"Lowpass({_cutoffFrequency}Hz)";

        public LowpassFilterProcessor(double cutoffFrequency, int windowSize = 5)
        {
            _cutoffFrequency = cutoffFrequency;
            _windowSize = windowSize;
        }

        public SignalData Process(SignalData input)
        {
            double[] filteredSamples = new double[input.Length];
            
            // Simple moving average filter (approximation d'un passe-bas)
            for (int i = 0; i < input.Length; i++)
            {
                // The half-width is windowSize/2 with integer division, so 5 and 4 both average up
                // to 5 samples (i−2 to i+2), and 0 or 1 leave each sample unchanged.
                int startIdx = Math.Max(0, i - _windowSize / 2);
                // Near the ends the window is clipped: with windowSize 5 and 10 samples, i = 0
                // averages samples 0 to 2 and i = 9 averages samples 7 to 9.
                int endIdx = Math.Min(input.Length - 1, i + _windowSize / 2);
                
                double sum = 0;
                int count = 0;
                
                for (int j = startIdx; j <= endIdx; j++)
                {
                    sum += input.Samples[j];
                    count++;
                }
                
                // Dividing by the actual count rather than by windowSize keeps a clipped window a
                // true average, so the ends are not scaled down.
                filteredSamples[i] = sum / count;
            }

            return input.WithProcessedSamples(filteredSamples, $"Lowpass({_cutoffFrequency}Hz)");
        }
    }

    /// <summary>
    /// Processeur de filtre passe-haut
    /// </summary>
    public class HighpassFilterProcessor : ISignalProcessor
    {
        private readonly double _cutoffFrequency;
        private readonly int _windowSize;

        public string Name => $"Highpass({_cutoffFrequency}Hz)";

        public HighpassFilterProcessor(double cutoffFrequency, int windowSize = 5)
        {
            _cutoffFrequency = cutoffFrequency;
            _windowSize = windowSize;
        }

        public SignalData Process(SignalData input)
        {
            // Implémentation simplifiée: différence avec filtre passe-bas
            var lowpassProcessor = new LowpassFilterProcessor(_cutoffFrequency, _windowSize);
            // The highpass output is whatever the moving average removes, so a constant input
            // gives all zeros.
            var lowpassData = lowpassProcessor.Process(input);
            
            double[] filteredSamples = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                filteredSamples[i] = input.Samples[i] - lowpassData.Samples[i];
            }

            return input.WithProcessedSamples(filteredSamples, $"Highpass({_cutoffFrequency}Hz)");
        }
    }

    /// <summary>
    /// Processeur de filtre passe-bande
    /// </summary>
    public class BandpassFilterProcessor : ISignalProcessor
    {
        private readonly double _lowerFrequency;
        private readonly double _upperFrequency;
        private readonly int _windowSize;

        public string Name => $"Bandpass({_lowerFrequency}-{_upperFrequency}Hz)";

        public BandpassFilterProcessor(double lowerFrequency, double upperFrequency, int windowSize = 5)
        {
            _lowerFrequency = lowerFrequency;
            _upperFrequency = upperFrequency;
            _windowSize = windowSize;
        }

        public SignalData Process(SignalData input)
        {
            // Application successive de passe-bas puis passe-haut
            var lowpass = new LowpassFilterProcessor(_upperFrequency, _windowSize);
            var highpass = new HighpassFilterProcessor(_lowerFrequency, _windowSize);
            
            var lowpassData = lowpass.Process(input);
            var bandpassData = highpass.Process(lowpassData);
            
            // The chained result's samples are attached to the original input with this label, not
            // to the intermediate results.
            return input.WithProcessedSamples(bandpassData.Samples, $"Bandpass({_lowerFrequency}-{_upperFrequency}Hz)");
        }
    }

    /// <summary>
    /// Processeur de filtre coupe-bande (band-stop)
    /// </summary>
    public class BandstopFilterProcessor : ISignalProcessor
    {
        private readonly double _lowerFrequency;
        private readonly double _upperFrequency;
        private readonly int _windowSize;

        public string Name => $"Bandstop({_lowerFrequency}-{_upperFrequency}Hz)";

        public BandstopFilterProcessor(double lowerFrequency, double upperFrequency, int windowSize = 5)
        {
            _lowerFrequency = lowerFrequency;
            _upperFrequency = upperFrequency;
            _windowSize = windowSize;
        }

        public SignalData Process(SignalData input)
        {
            // Implémentation simplifiée: différence avec filtre passe-bande
            var bandpassProcessor = new BandpassFilterProcessor(_lowerFrequency, _upperFrequency, _windowSize);
            // The output is the input minus the bandpass output, so everything the bandpass keeps
            // is removed.
            var bandpassData = bandpassProcessor.Process(input);
            
            double[] filteredSamples = new double[input.Length];
            for (int i = 0; i < input.Length; i++)
            {
                filteredSamples[i] = input.Samples[i] - bandpassData.Samples[i];
            }

            return input.WithProcessedSamples(filteredSamples, $"Bandstop({_lowerFrequency}-{_upperFrequency}Hz)");
        }
    }
}
