/*
 * Designs a linear-phase FIR filter by the window method and applies it sample by sample.
 * Construction computes ideal sinc taps for the chosen type, centred on the middle tap. It then
 * multiplies them by the named window, scales them to unit gain at a reference frequency, and only
 * then sizes the history to the tap count. Process pushes each sample through ApplyFIR, whose
 * delay line persists across calls so consecutive blocks form one stream; Reset zeros that line.
 * FromSettings maps configuration onto the constructor and returns null for inactive settings.
 */
using System;
using System.Linq;
using DataAcquisition.Models;
using DataAcquisition.Services.Configuration;
using AppSettings = DataAcquisition.Services.Configuration.AppSettings;

namespace DataAcquisition.Processing.Processors
{
    /// <summary>
    /// Processeur de filtre FIR (Réponse Impulsionnelle Finie)
    /// Implémente des filtres avec fenêtres: Hanning, Hamming, Blackman, etc.
    /// </summary>
    public class FIRFilterProcessor : ISignalProcessor
    {
        private readonly string _windowType;
        /// <summary>
        /// Exact, case-sensitive values "Lowpass", "Highpass", "Bandpass" or "Bandstop" select both
        /// the design case and the normalisation case.
        /// </summary>
        private readonly string _filterType; // lowpass, highpass, bandpass, bandstop
        private readonly double _frequency;
        /// <summary>
        /// The band edges are read only by Bandpass and Bandstop; _frequency only by Lowpass and
        /// Highpass.
        /// </summary>
        private readonly double _lowerFrequency;
        private readonly double _upperFrequency;
        /// <summary>
        /// Tap count is _order + 1, one more for an odd order, so the count is always odd and the
        /// ideal response is centred on a whole sample.
        /// </summary>
        private readonly int _order;
        private readonly double _sampleRate;
        
        /// <summary>
        /// Tap weights, symmetric about the centre index; their count is fixed once at
        /// construction.
        /// </summary>
        private double[] _coefficients;
        /// <summary>
        /// The delay line: index 0 holds the newest sample, and index k holds the sample from k
        /// steps back.
        /// </summary>
        private double[] _history;
        private bool _isInitialized;

        public string Name { get; }

        /// <summary>
        /// Constructeur pour filtre passe-bas/passe-haut
        /// </summary>
        public FIRFilterProcessor(string windowType, string filterType, double frequency, int order, double sampleRate, string channelName = null, double lowerFrequency = 0, double upperFrequency = 0)
        {
            _windowType = windowType;
            _filterType = filterType;
            _frequency = frequency;
            _lowerFrequency = lowerFrequency;
            _upperFrequency = upperFrequency;
            _order = order;
            _sampleRate = sampleRate;
            // F0 rounds the frequency, so 49.6 with order 20 gives "Hanning_Lowpass_50Hz_Order20",
            // prefixed by the channel name when one is given.
            Name = string.IsNullOrEmpty(channelName) ? $"{windowType}_{filterType}_{frequency:F0}Hz_Order{order}" : $"{channelName}_{windowType}_{filterType}_{frequency:F0}Hz_Order{order}";
            // The taps must exist before InitializeState, because it sizes the history from their
            // count.
            CalculateCoefficients();
            InitializeState();
        }

        /// <summary>
        /// Constructeur à partir des paramètres utilisateur
        /// </summary>
        public static FIRFilterProcessor FromSettings(AppSettings.FilterSettings settings, double sampleRate, string channelName = null)
        {
            // Inactive settings give null, so callers must check the result before chaining it.
            if (!settings.IsActive) return null;

            // Every setting is passed through whatever the type. FilterName becomes the window,
            // and a name matching no window falls back to a rectangular window.
            return new FIRFilterProcessor(
                settings.FilterName, // Utilise Hanning, Hamming, Blackman, etc.
                settings.FilterType,
                settings.Frequency,
                settings.Order,
                sampleRate,
                channelName,
                settings.LowerFrequency,
                settings.UpperFrequency
            );
        }

        private void InitializeState()
        {
            // Same length as _coefficients, so ApplyFIR can index both with one counter.
            _history = new double[_coefficients.Length];
            _isInitialized = true;
        }

        private void CalculateCoefficients()
        {
            // Examples: order 4 gives 4 + 1 + 0 = 5 taps, and order 5 gives 5 + 1 + 1 = 7.
            int length = _order + 1 + _order % 2;
            _coefficients = new double[length];

            // Calcul des coefficients idéaux
            CalculateIdealCoefficients(length);
            
            // Application de la fenêtre appropriée
            ApplyWindow(length);
            
            // Normalisation pour conserver le gain unitaire
            NormalizeCoefficients();
        }

        private void CalculateIdealCoefficients(int length)
        {
            // M is the centre index; with 5 taps M = 2, so n runs from −2 to 2 and the ideal
            // response is evaluated symmetrically.
            int M = (length - 1) / 2;
            
            // A type matching no case leaves every tap at 0, and NormalizeCoefficients has no case
            // for it either, so every output sample is 0.
            switch (_filterType)
            {
                case "Lowpass":
                    // Filtre passe-bas sinc idéal
                    double wc = _frequency / _sampleRate;
                    // wc is the cutoff in cycles per sample. Example: fs = 1000 and fc = 100 give
                    // wc = 0.1, a centre tap of 0.2 and n = ±1 taps of sin(0.2π)/π ≈ 0.187.
                    for (int i = 0; i < length; i++)
                    {
                        int n = i - M;
                        // The n = 0 case uses the limit 2·wc of sin(2π·wc·n)/(π·n), which avoids
                        // 0/0.
                        if (n == 0)
                            _coefficients[i] = 2.0 * wc;
                        else
                            _coefficients[i] = Math.Sin(2.0 * Math.PI * wc * n) / (Math.PI * n);
                    }
                    break;
                    
                case "Highpass":
                    // Filtre passe-haut par complémentation
                    double wc_high = _frequency / _sampleRate;
                    for (int i = 0; i < length; i++)
                    {
                        int n = i - M;
                        double lowpass_coeff;
                        if (n == 0)
                            lowpass_coeff = 2.0 * wc_high;
                        else
                            lowpass_coeff = Math.Sin(2.0 * Math.PI * wc_high * n) / (Math.PI * n);
                        
                        // Subtracting the lowpass taps from a unit impulse at the centre gives the
                        // complementary response: the centre becomes 1 − 2·wc (0.8 for wc = 0.1),
                        // and every other tap is negated.
                        _coefficients[i] = (n == 0 ? 1.0 : 0.0) - lowpass_coeff;
                    }
                    break;
                    
                case "Bandpass":
                    // Filtre passe-bande: différence de deux filtres passe-bas
                    double wl = _lowerFrequency / _sampleRate;
                    double wu = _upperFrequency / _sampleRate;
                    
                    for (int i = 0; i < length; i++)
                    {
                        int n = i - M;
                        double lowpass_upper;
                        double lowpass_lower;
                        
                        if (n == 0)
                        {
                            lowpass_upper = 2.0 * wu;
                            lowpass_lower = 2.0 * wl;
                        }
                        else
                        {
                            lowpass_upper = Math.Sin(2.0 * Math.PI * wu * n) / (Math.PI * n);
                            lowpass_lower = Math.Sin(2.0 * Math.PI * wl * n) / (Math.PI * n);
                        }
                        
                        // A lowpass at the upper edge minus a lowpass at the lower edge passes
                        // only the frequencies between the two edges; the centre tap is 2·(wu −
                        // wl).
                        _coefficients[i] = lowpass_upper - lowpass_lower;
                    }
                    break;
                    
                case "Bandstop":
                    // Filtre coupe-bande: 1 - filtre passe-bande
                    double wl_stop = _lowerFrequency / _sampleRate;
                    double wu_stop = _upperFrequency / _sampleRate;
                    
                    for (int i = 0; i < length; i++)
                    {
                        int n = i - M;
                        double lowpass_upper;
                        double lowpass_lower;
                        
                        if (n == 0)
                        {
                            lowpass_upper = 2.0 * wl_stop;
                            lowpass_lower = 2.0 * wu_stop;
                        }
                        else
                        {
                            lowpass_upper = Math.Sin(2.0 * Math.PI * wl_stop * n) / (Math.PI * n);
                            lowpass_lower = Math.Sin(2.0 * Math.PI * wu_stop * n) / (Math.PI * n);
                        }
                        
                        double delta = (n == 0 ? 1.0 : 0.0);
                        // Each tap is the lowpass at the lower edge plus the impulse minus the
                        // lowpass at the upper edge, so frequencies below the lower edge and above
                        // the upper edge pass. The centre tap is 1 + 2·(wl − wu).
                        _coefficients[i] = lowpass_upper + (delta - lowpass_lower);
                    }
                    break;
            }
        }

        private void ApplyWindow(int length)
        {
            for (int i = 0; i < length; i++)
            {
                // The window tapers the truncated sinc toward its ends; Hanning with 5 taps gives
                // factors 0, 0.5, 1, 0.5, 0, so both end taps become 0.
                _coefficients[i] *= GetWindowValue(i, length);
            }
        }

        private double GetWindowValue(int n, int length)
        {
            // The angles divide by length − 1, so n = 0 and n = length − 1 are the two window ends
            // and the centre tap sits at half a period.
            double w1 = 2.0 * Math.PI * n / (length - 1);
            double w2 = 4.0 * Math.PI * n / (length - 1);
            
            switch (_windowType)
            {
                case "Hanning":
                    return 0.5 - 0.5 * Math.Cos(w1);
                    
                case "Hamming":
                    return 0.54 - 0.46 * Math.Cos(w1);
                    
                case "Blackman":
                    return 0.42 - 0.5 * Math.Cos(w1) + 0.08 * Math.Cos(w2);
                    
                case "Exact Blackman":
                    return 0.42659 - 0.49656 * Math.Cos(w1) + 0.07685 * Math.Cos(w2);
                    
                case "Blackman-Harris":
                    return 0.35875 - 0.48829 * Math.Cos(w1) + 0.14128 * Math.Cos(w2) 
                           - 0.01168 * Math.Cos(6.0 * Math.PI * n / (length - 1));
                           
                case "Kaiser-Bessel":
                    // Kaiser window with beta = 8.6 (equivalent to Blackman-Harris)
                    double beta = 8.6;
                    // x runs from −1 at the first tap to 1 at the last, so the centre tap gets 1
                    // and each end gets 1/I0(8.6).
                    double x = 2.0 * n / (length - 1) - 1.0;
                    return BesselI0(beta * Math.Sqrt(1.0 - x * x)) / BesselI0(beta);
                    
                case "Flat Top":
                    return 0.21557895 - 0.41663158 * Math.Cos(w1) + 0.27726316 * Math.Cos(w2) 
                           - 0.08357895 * Math.Cos(6.0 * Math.PI * n / (length - 1))
                           + 0.00694737 * Math.Cos(8.0 * Math.PI * n / (length - 1));
                           
                case "Triangular":
                    // Rises linearly from 0 at both ends to 1 at the centre tap.
                    return 1.0 - Math.Abs(2.0 * n / (length - 1) - 1.0);
                    
                default:
                    return 1.0; // Rectangular (no windowing)
            }
        }

        private static double BesselI0(double x)
        {
            // Modified Bessel function of first kind, order 0 (approximation)
            double sum = 1.0;
            double term = 1.0;
            double halfX = x / 2.0;
            
            for (int k = 1; k <= 25; k++)
            {
                // After step k, term equals (x/2)^k / k!, and its square is the k-th series term;
                // 25 terms are summed, and x = 0 gives exactly 1.
                term *= halfX / k;
                sum += term * term;
            }
            
            return sum;
        }

        private void NormalizeCoefficients()
        {
            // Normalisation pour conserver le gain unitaire
            switch (_filterType)
            {
                case "Lowpass":
                    // Dividing by the tap sum makes the DC gain exactly 1; a sum within 1e-10 of
                    // zero leaves the taps unscaled.
                    double sum = _coefficients.Sum();
                    if (Math.Abs(sum) > 1e-10)
                    {
                        for (int i = 0; i < _coefficients.Length; i++)
                        {
                            _coefficients[i] /= sum;
                        }
                    }
                    break;
                    
                case "Highpass":
                    // Pour un passe-haut, la somme devrait être proche de ±1
                    double alternating_sum = 0;
                    for (int i = 0; i < _coefficients.Length; i++)
                    {
                        // The alternating sum is the gain at Nyquist, so dividing by its magnitude
                        // makes that gain 1 while keeping the sign of every tap.
                        alternating_sum += _coefficients[i] * (i % 2 == 0 ? 1.0 : -1.0);
                    }
                    if (Math.Abs(alternating_sum) > 1e-10)
                    {
                        for (int i = 0; i < _coefficients.Length; i++)
                        {
                            _coefficients[i] /= Math.Abs(alternating_sum);
                        }
                    }
                    break;
                    
                case "Bandpass":
                    // Pour un passe-bande, normaliser vers le centre
                    double fc = (_lowerFrequency + _upperFrequency) / 2.0;
                    double real_sum = 0;
                    double imag_sum = 0;
                    
                    for (int i = 0; i < _coefficients.Length; i++)
                    {
                        // The phase uses tap index i rather than i − M; that only rotates the
                        // complex sum, so its magnitude is unchanged.
                        double phase = 2.0 * Math.PI * fc * i / _sampleRate;
                        real_sum += _coefficients[i] * Math.Cos(phase);
                        imag_sum += _coefficients[i] * Math.Sin(phase);
                    }
                    
                    double magnitude = Math.Sqrt(real_sum * real_sum + imag_sum * imag_sum);
                    if (magnitude > 1e-10)
                    {
                        for (int i = 0; i < _coefficients.Length; i++)
                        {
                            _coefficients[i] /= magnitude;
                        }
                    }
                    break;
                    
                case "Bandstop":
                    // Pour un coupe-bande, normaliser à DC
                    double dc_gain = _coefficients.Sum();
                    if (Math.Abs(dc_gain) > 1e-10)
                    {
                        for (int i = 0; i < _coefficients.Length; i++)
                        {
                            _coefficients[i] /= dc_gain;
                        }
                    }
                    break;
            }
        }

        public SignalData Process(SignalData input)
        {
            // Null or empty input is returned as is, with the history untouched.
            if (input == null || input.Samples == null || input.Samples.Length == 0)
                return input;

            if (!_isInitialized)
                InitializeState();

            double[] filteredSamples = new double[input.Samples.Length];
            
            for (int i = 0; i < input.Samples.Length; i++)
            {
                // Samples go through in order against the shared delay line, so feeding two
                // channels to one instance mixes their histories.
                filteredSamples[i] = ApplyFIR(input.Samples[i]);
            }

            return input.WithProcessedSamples(filteredSamples, 
                $"FIRFilter_{_windowType}_{_filterType}_{_frequency:F0}Hz_Order{_order}");
        }

        /// <summary>
        /// Application du filtre FIR - convolution
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
        private double ApplyFIR(double input)
        {
            double output = 0.0;
            
            // Shift history
            for (int i = _history.Length - 1; i > 0; i--)
            {
                // Walking down from the oldest slot copies each value before its source is
                // overwritten, and drops the oldest sample.
                _history[i] = _history[i - 1];
                // Each tap is multiplied right after its slot moves, so one pass both shifts the
                // line and adds c[k]·x[n−k] for k ≥ 1.
                output += _coefficients[i] * _history[i];
            }
            
            // New input
            _history[0] = input;
            // The newest sample pairs with tap 0, which completes the sum Σ c[k]·x[n−k].
            output += _coefficients[0] * input;
            
            return output;
        }

        /// <summary>
        /// Remise à zéro de l'état du filtre
        /// </summary>
        public void Reset()
        {
            if (_history != null)
            {
                // Only the delay line is cleared; the taps stay, and the next output treats
                // earlier samples as zeros.
                Array.Clear(_history, 0, _history.Length);
            }
        }
    }
}
