/*
 * Designs a two-pole IIR filter from a type name and cutoff frequencies, then runs samples through
 * it one at a time. Each constructor stores its parameters, builds three numerator and three
 * denominator coefficients with bilinear-transform formulas chosen by the type string, and then
 * allocates the history arrays. FromSettings picks the constructor that matches the configured
 * type. Process feeds each sample to ApplyBiquad, whose history persists between calls, so
 * consecutive blocks are filtered as one continuous stream until Reset clears it.
 */
using System;
using DataAcquisition.Models;
using DataAcquisition.Services.Configuration;
using AppSettings = DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Processing.Processors
{
    /// <summary>
    /// Processeur de filtre Butterworth du deuxième ordre (maximalement plat)
    /// Implémente des filtres passe-bas, passe-haut, passe-bande et coupe-bande
    /// </summary>
    public class ButterworthFilterProcessor : ISignalProcessor
    {
        /// <summary>
        /// Compared as exact, case-sensitive strings ("Lowpass", "Highpass", "Bandpass",
        /// "Bandstop"); any other value makes construction throw ArgumentException.
        /// </summary>
        private readonly string _filterType;
        /// <summary>
        /// Cutoff for Lowpass and Highpass; the band constructor leaves it at 0, just as the
        /// single-cutoff constructor leaves both band edges at 0.
        /// </summary>
        private readonly double _frequency;
        private readonly double _lowerFrequency;
        private readonly double _upperFrequency;
        private readonly int _order;
        private readonly double _sampleRate;
        
        /// <summary>
        /// a0 is always set to 1, so ApplyBiquad uses only a1 and a2 and never divides.
        /// </summary>
        private double[] _aCoeffs;
        private double[] _bCoeffs;
        /// <summary>
        /// Index 0 holds the previous sample and index 1 the one before it; both are updated after
        /// each output.
        /// </summary>
        private double[] _xHistory;
        private double[] _yHistory;
        private bool _isInitialized;

        public string Name { get; }

        public ButterworthFilterProcessor(string filterType, double frequency, int order, double sampleRate, string channelName = null)
        {
            _filterType = filterType;
            _frequency = frequency;
            _order = order;
            _sampleRate = sampleRate;
            // F0 rounds the cutoff, so 49.6 Hz with order 2 gives "LowpassFilter_50Hz_Order2",
            // prefixed by the channel name when one is given.
            Name = string.IsNullOrEmpty(channelName) ? $"{filterType}Filter_{frequency:F0}Hz_Order{order}" : $"{channelName}_{filterType}Filter_{frequency:F0}Hz_Order{order}";
            CalculateCoefficients();
            InitializeState();
        }

        public ButterworthFilterProcessor(string filterType, double lowerFrequency, double upperFrequency, int order, double sampleRate, string channelName = null)
        {
            _filterType = filterType;
            _lowerFrequency = lowerFrequency;
            _upperFrequency = upperFrequency;
            _order = order;
            _sampleRate = sampleRate;
            Name = string.IsNullOrEmpty(channelName) ? $"{filterType}Filter_{lowerFrequency:F0}-{upperFrequency:F0}Hz_Order{order}" : $"{channelName}_{filterType}Filter_{lowerFrequency:F0}-{upperFrequency:F0}Hz_Order{order}";
            CalculateCoefficients();
            InitializeState();
        }

        public static ButterworthFilterProcessor FromSettings(AppSettings.FilterSettings settings, double sampleRate, string channelName = null)
        {
            // Inactive settings give null instead of an instance, so callers must check the result
            // before chaining it.
            if (!settings.IsActive) return null;

            switch (settings.FilterType)
            {
                case "Lowpass":
                case "Highpass":
                    return new ButterworthFilterProcessor(settings.FilterType, settings.Frequency, settings.Order, sampleRate, channelName);
                case "Bandpass":
                case "Bandstop":
                    return new ButterworthFilterProcessor(settings.FilterType, settings.LowerFrequency, settings.UpperFrequency, settings.Order, sampleRate, channelName);
                default:
                    throw new ArgumentException($"Type de filtre non supporté: {settings.FilterType}");
            }
        }

        private void InitializeState()
        {
            _xHistory = new double[3]; // x[n], x[n-1], x[n-2]
            _yHistory = new double[3]; // y[n], y[n-1], y[n-2]
            _isInitialized = true;
        }

        private void CalculateCoefficients()
        {
            switch (_filterType)
            {
                case "Lowpass":
                    CalculateLowpassCoefficients();
                    break;
                case "Highpass":
                    CalculateHighpassCoefficients();
                    break;
                case "Bandpass":
                    CalculateBandpassCoefficients();
                    break;
                case "Bandstop":
                    CalculateBandstopCoefficients();
                    break;
                default:
                    throw new ArgumentException($"Type de filtre non supporté: {_filterType}");
            }
        }

        private void CalculateLowpassCoefficients()
        {
            // Butterworth deuxième ordre passe-bas
            double wc = Math.Tan(Math.PI * _frequency / _sampleRate);
            // wc is the prewarped cutoff tan(π·fc/fs), which grows without bound as fc nears fs/2.
            // Example: fs = 1000 and fc = 250 give wc = tan(π/4) = 1.
            double wc_squared = wc * wc;
            
            _bCoeffs = new double[3];
            _aCoeffs = new double[3];
            
            // Dividing every term by 1 + √2·wc + wc² makes a0 equal to 1; with wc = 1, norm = 1/(2
            // + √2) ≈ 0.2929.
            double norm = 1.0 / (1.0 + Math.Sqrt(2.0) * wc + wc_squared);
            
            _bCoeffs[0] = wc_squared * norm;
            _bCoeffs[1] = 2.0 * _bCoeffs[0];
            // The taps wc²·norm·[1, 2, 1] sum to the same value as 1 + a1 + a2, which gives unit
            // gain at DC. With wc = 1, b ≈ [0.2929, 0.5858, 0.2929], a1 = 0 and a2 ≈ 0.1716, and
            // both sums are ≈ 1.1716.
            _bCoeffs[2] = _bCoeffs[0];
            
            _aCoeffs[0] = 1.0;
            _aCoeffs[1] = 2.0 * (wc_squared - 1.0) * norm;
            _aCoeffs[2] = (1.0 - Math.Sqrt(2.0) * wc + wc_squared) * norm;
        }

        private void CalculateHighpassCoefficients()
        {
            // Butterworth deuxième ordre passe-haut
            double wc = Math.Tan(Math.PI * _frequency / _sampleRate);
            double wc_squared = wc * wc;
            
            _bCoeffs = new double[3];
            _aCoeffs = new double[3];
            
            double norm = 1.0 / (1.0 + Math.Sqrt(2.0) * wc + wc_squared);
            
            _bCoeffs[0] = norm;
            _bCoeffs[1] = -2.0 * norm;
            // The taps norm·[1, −2, 1] sum to zero, which blocks DC. At Nyquist, (b0 − b1 + b2)/(1
            // − a1 + a2) = 1, for example 1.1716/1.1716 when wc = 1. The denominator is the same
            // as the lowpass one.
            _bCoeffs[2] = norm;
            
            _aCoeffs[0] = 1.0;
            _aCoeffs[1] = 2.0 * (wc_squared - 1.0) * norm;
            _aCoeffs[2] = (1.0 - Math.Sqrt(2.0) * wc + wc_squared) * norm;
        }

        private void CalculateBandpassCoefficients()
        {
            double wl = Math.Tan(Math.PI * _lowerFrequency / _sampleRate);
            double wu = Math.Tan(Math.PI * _upperFrequency / _sampleRate);
            double bw = wu - wl;
            // The two edges are prewarped separately; bw is their difference and w0 their
            // geometric mean, so w0² = wl·wu.
            double w0 = Math.Sqrt(wl * wu);
            
            _bCoeffs = new double[3];
            _aCoeffs = new double[3];
            
            double norm = 1.0 / (1.0 + bw + w0 * w0);
            
            _bCoeffs[0] = bw * norm;
            _bCoeffs[1] = 0.0;
            // The taps bw·norm·[1, 0, −1] sum to zero both plainly and with alternating signs, so
            // DC and Nyquist are both blocked.
            _bCoeffs[2] = -bw * norm;
            
            _aCoeffs[0] = 1.0;
            _aCoeffs[1] = 2.0 * (w0 * w0 - 1.0) * norm;
            _aCoeffs[2] = (1.0 - bw + w0 * w0) * norm;
        }

        private void CalculateBandstopCoefficients()
        {
            double wl = Math.Tan(Math.PI * _lowerFrequency / _sampleRate);
            double wu = Math.Tan(Math.PI * _upperFrequency / _sampleRate);
            double bw = wu - wl;
            double w0 = Math.Sqrt(wl * wu);
            double w0_squared = w0 * w0;
            
            _bCoeffs = new double[3];
            _aCoeffs = new double[3];
            
            double norm = 1.0 / (1.0 + bw + w0_squared);
            
            _bCoeffs[0] = (1.0 + w0_squared) * norm;
            _bCoeffs[1] = 2.0 * (w0_squared - 1.0) * norm;
            _bCoeffs[2] = _bCoeffs[0];
            
            _aCoeffs[0] = 1.0;
            // a1 equals b1, and the tap sum 4·w0²·norm equals 1 + a1 + a2, so the gain at DC is
            // exactly 1.
            _aCoeffs[1] = _bCoeffs[1];
            _aCoeffs[2] = (1.0 - bw + w0_squared) * norm;
        }

        public SignalData Process(SignalData input)
        {
            // Null or empty input is returned as is, and the history is left untouched.
            if (input == null || input.Samples == null || input.Samples.Length == 0)
                return input;

            if (!_isInitialized)
                InitializeState();

            double[] filteredSamples = new double[input.Samples.Length];
            
            for (int i = 0; i < input.Samples.Length; i++)
            {
                // Each call reads and updates the shared history, so feeding two channels to one
                // instance mixes their histories.
                filteredSamples[i] = ApplyBiquad(input.Samples[i]);
            }

            // The label shows the single cutoff for Lowpass and Highpass and the two band edges
            // otherwise, each rounded by F0.
            return input.WithProcessedSamples(filteredSamples, 
                $"ButterworthFilter_{_filterType}_{(_filterType == "Lowpass" || _filterType == "Highpass" ? $"{_frequency:F0}Hz" : $"{_lowerFrequency:F0}-{_upperFrequency:F0}Hz")}_Order{_order}");
        }

        /// <summary>
        /// Application de filtre Butterworth biquad (deuxième ordre)
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private double ApplyBiquad(double input)
        {
            // Implémentation du filtre biquad
            double output = _bCoeffs[0] * input + _bCoeffs[1] * _xHistory[0] + _bCoeffs[2] * _xHistory[1]
                           - _aCoeffs[1] * _yHistory[0] - _aCoeffs[2] * _yHistory[1];
            
            // Mise à jour des historiques
            _xHistory[1] = _xHistory[0];
            // The shift runs oldest first: index 1 takes the old index 0 before index 0 takes the
            // new sample; in the other order x[n−1] would be lost.
            _xHistory[0] = input;
            _yHistory[1] = _yHistory[0];
            _yHistory[0] = output;
            
            return output;
        }

        /// <summary>
        /// Remise à zéro de l'état du filtre
        /// </summary>
        public void Reset()
        {
            // Both history arrays are allocated together, so checking one is enough. Coefficients
            // are kept, and the next sample is filtered as if zeros preceded it.
            if (_xHistory != null)
            {
                Array.Clear(_xHistory, 0, _xHistory.Length);
                Array.Clear(_yHistory, 0, _yHistory.Length);
            }
        }
    }
}
