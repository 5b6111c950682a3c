using System;
using System.Linq;
using NationalInstruments.Analysis.Dsp;
using DataAcquisition.Models;

namespace DataAcquisition.Processing.Processors
{
    /// <summary>
    /// FFT Processor - Calcul des spectres de fréquence en temps réel
    /// </summary>
    public class FFTProcessor : IDisposable
    {
        /// <summary>
        /// Circular buffer of the last _fftSize samples; _writeIndex is the next slot to overwrite,
        /// so once the buffer has wrapped it also marks the oldest sample.
        /// </summary>
        private double[] _timeBuffer;
        private int _writeIndex = 0;
        /// <summary>
        /// Becomes true the first time _writeIndex wraps to 0 and stays true until Reset or a size
        /// change, so a full window is only ever analysed after _fftSize samples.
        /// </summary>
        private bool _bufferFilled = false;
        private double[] _windowCoeffs;
        private double[] _averagedSpectrum;
        private int _averageCount = 0;
        private double _sampleRate;
        private int _fftSize;
        
        // Paramètres
        private string _windowType;
        /// <summary>
        /// Stored as a fraction clamped to 0..0.95; no code in this class reads it when framing
        /// data.
        /// </summary>
        private double _overlap;
        /// <summary>
        /// Number of spectra the exponential average is tuned for; SetParameters keeps it at 1 or
        /// more.
        /// </summary>
        private int _averages = 1;

        /// <summary>
        /// Guards buffer, index, window and average state, which AddSamples, ComputeFFT,
        /// SetParameters and Reset share across threads.
        /// </summary>
        private readonly object _lock = new object();

        // Cache NI availability check to avoid exceptions on every FFT
        private static bool? _isNIAvailable = null;
        /// <summary>
        /// Static because the library probe result is shared by every instance; checked once per
        /// process.
        /// </summary>
        private static readonly object _niCheckLock = new object();

        /// <summary>
        /// The constructor starts _averages at 1, so until SetParameters runs each new spectrum
        /// replaces the average (weight 2/(1+1) = 1).
        /// </summary>
        public FFTProcessor(int fftSize = 2048, double sampleRate = 10000)
        {
            _fftSize = fftSize;
            _sampleRate = sampleRate;
            _timeBuffer = new double[fftSize];
            _averagedSpectrum = new double[fftSize / 2];
            _windowType = "Hanning";
            ComputeWindowCoefficients(_windowType);
            
            // Check NI DSP availability once at initialization
            if (_isNIAvailable == null)
            {
                // The null test outside the lock is only a shortcut; CheckNIAvailability re-tests
                // under the lock so concurrent constructors probe once.
                CheckNIAvailability();
            }
        }

        private static void CheckNIAvailability()
        {
            lock (_niCheckLock)
            {
                // Second check under the lock: another thread may have finished the probe while
                // this one waited.
                if (_isNIAvailable != null) return;
                
                // Any exception from the probe, including a missing native library, switches every
                // instance to the manual DFT path.
                try
                {
                    // Try a minimal FFT to verify NI DSP works
                    double[] test = new double[8];
                    for (int i = 0; i < 8; i++)
                        test[i] = Math.Sin(2 * Math.PI * i / 8);
                    
                    NationalInstruments.Analysis.Dsp.Transforms.RealFft(test, false);
                    _isNIAvailable = true;
                }
                catch (Exception)
                {
                    _isNIAvailable = false;
                }
            }
        }

        /// <summary>
        /// overlapPercent is clamped to 0..0.95, so a value like 50 becomes 0.95; pass a fraction
        /// such as 0.5.
        /// </summary>
        public void SetParameters(int fftSize, string windowName, double overlapPercent, int averages)
        {
            lock (_lock)
            {
                bool sizeChanged = _fftSize != fftSize;
                _fftSize = fftSize;
                _windowType = windowName;
                _overlap = Math.Max(0, Math.Min(overlapPercent, 0.95));
                _averages = Math.Max(1, averages);

                // A new size drops all captured samples and the running average because their
                // lengths no longer match the new fftSize.
                if (sizeChanged)
                {
                    _timeBuffer = new double[fftSize];
                    _averagedSpectrum = new double[fftSize / 2];
                    _writeIndex = 0;
                    _bufferFilled = false;
                    _averageCount = 0;
                }

                // Window coefficients are rebuilt on every call, even when the size is unchanged,
                // so the window name always takes effect.
                ComputeWindowCoefficients(windowName);
            }
        }

        public void AddSamples(double[] samples, int count)
        {
            // Samples beyond samples.Length are ignored even if count is larger.
            if (samples == null || count <= 0) return;

            lock (_lock)
            {
                for (int i = 0; i < count && i < samples.Length; i++)
                {
                    _timeBuffer[_writeIndex] = samples[i];
                    _writeIndex = (_writeIndex + 1) % _fftSize;
                    // Setting the flag only on wrap means a partially filled first pass is never
                    // treated as a full window.
                    if (_writeIndex == 0) _bufferFilled = true;
                }
            }
        }

        public FFTResult ComputeFFT()
        {
            lock (_lock)
            {
                // While not yet filled, _writeIndex is always below _fftSize, so this returns null
                // until the first full wrap.
                if (!_bufferFilled && _writeIndex < _fftSize) return null;

                try
                {
                    // Prepare data with window
                    double[] data = new double[_fftSize];
                    // After the buffer has wrapped, the oldest sample sits at _writeIndex; reading
                    // from there puts samples in time order. Example: size 8, index 3 reads slots
                    // 3..7 then 0..2.
                    int startIdx = _bufferFilled ? _writeIndex : 0;

                    for (int i = 0; i < _fftSize; i++)
                    {
                        int idx = (startIdx + i) % _fftSize;
                        data[i] = _timeBuffer[idx];
                    }

                    // Apply window
                    for (int i = 0; i < _fftSize; i++)
                    {
                        data[i] *= _windowCoeffs[i];
                    }

                    // Compute FFT using NI DLL (with graceful fallback to manual DFT)
                    double[] spectrum = ComputeSpectrum(data);
                    // A null or empty spectrum skips the averaging step so the running average is
                    // left untouched.
                    if (spectrum == null || spectrum.Length == 0) return null;

                    // Averaging
                    if (_averageCount == 0)
                    {
                        Array.Copy(spectrum, _averagedSpectrum, Math.Min(spectrum.Length, _averagedSpectrum.Length));
                        _averageCount = 1;
                    }
                    else
                    {
                        // Exponential moving average with weight 2/(N+1); for _averages = 4 the
                        // weight is 0.4, so each new spectrum contributes 40%.
                        double weight = 2.0 / (_averages + 1);
                        for (int i = 0; i < Math.Min(spectrum.Length, _averagedSpectrum.Length); i++)
                        {
                            _averagedSpectrum[i] = (1 - weight) * _averagedSpectrum[i] + weight * spectrum[i];
                        }
                        // _averageCount only tells the first spectrum apart (copied as is) from
                        // later ones, which are blended in.
                        _averageCount = Math.Min(_averageCount + 1, _averages);
                    }

                    // Build result
                    double resolution = _sampleRate / _fftSize;

                    return new FFTResult
                    {
                        ChannelName = "temp",
                        FftSize = _fftSize,
                        SampleRate = _sampleRate,
                        Resolution = resolution,
                        Frequencies = Enumerable.Range(0, _fftSize / 2).Select(i => i * resolution).ToArray(),
                        MagnitudesLinear = _averagedSpectrum.ToArray(),  // Linear scale
                        Magnitudes = _averagedSpectrum.ToArray(),  // Magnitude in linear scale (not dB)
                        Timestamp = DateTime.Now
                    };
                }
                catch (Exception)
                {
                    // Any failure during a frame returns null and leaves the stored state as it
                    // was before the failure.
                    return null;
                }
            }
        }

        /// <summary>
        /// Compute spectrum with fallback to manual DFT if NI DLL unavailable
        /// </summary>
        private double[] ComputeSpectrum(double[] data)
        {
            // Try NI DSP first (fastest)
            if (_isNIAvailable == true)
            {
                try
                {
                    return ComputeFFT_NI(data);
                }
                catch (Exception)
                {
                    // A runtime library failure disables the library path for all instances for
                    // the rest of the process; later frames use the DFT.
                    _isNIAvailable = false;
                    return ComputeFFT_DFT(data);
                }
            }
            else
            {
                if (!_loggedMethod)
                {
                    _loggedMethod = true;
                }
                return ComputeFFT_DFT(data);
            }
        }

        /// <summary>
        /// Set once on the first fallback frame and shared across instances; nothing else reads it
        /// in this class.
        /// </summary>
        private static bool _loggedMethod = false;

        /// <summary>
        /// Compute FFT using National Instruments DSP DLL
        /// </summary>
        private double[] ComputeFFT_NI(double[] data)
        {
            // Compute real FFT using NI
            var fft = NationalInstruments.Analysis.Dsp.Transforms.RealFft(data, false);

            // Convert to magnitude spectrum
            double[] magnitudes = new double[_fftSize / 2];
            
            // NI's FFT result: complex values at each frequency bin
            // We need to normalize by N/2 to get proper amplitudes
            double fftNormalization = 2.0 / _fftSize;
            
            // Compute amplitude spectrum (linear scale)
            // The window function should normalize itself when computing FFT
            // to give correct amplitudes. Window normalization depends on window energy.
            double windowAvg = _windowCoeffs.Average();
            // Dividing by the mean window value restores the amplitude the window removes; for
            // Hanning the mean is about 0.5, which doubles the amplitude.
            if (windowAvg < 0.01)
                windowAvg = 1.0;  // Avoid division by zero

            // Only bins 0..N/2-1 are kept, so the Nyquist bin N/2 is never part of the output.
            for (int k = 0; k < _fftSize / 2; k++)
            {
                double magnitude = fft[k].Magnitude;  // Complex magnitude (sqrt(real² + imag²))
                
                // Normalize: FFT scaling × window correction
                magnitude *= (fftNormalization / windowAvg);
                
                // NO dB conversion here - keep in linear scale
                // Display conversion will happen in WPF layer using DBConversionConverter
                magnitudes[k] = magnitude;
            }

            // Handle DC component (k=0) - should not be doubled
            magnitudes[0] /= 2.0;
            
            // Handle Nyquist frequency (k=N/2-1 if N is even)
            if (_fftSize % 2 == 0 && _fftSize/2 > 0)
            {
                // This halves bin N/2-1, the last bin kept, and not the Nyquist bin itself.
                magnitudes[_fftSize / 2 - 1] /= 2.0;
            }

            return magnitudes;
        }

        /// <summary>
        /// Compute FFT using manual DFT calculation (fallback when NI DLL unavailable)
        /// This is slower but works reliably as a fallback
        /// </summary>
        private double[] ComputeFFT_DFT(double[] data)
        {
            // O(N²) cost: at N = 2048 this is about 2 million sin/cos pairs per frame.
            int N = _fftSize;
            double[] magnitudes = new double[N / 2];

            // Window correction factor
            double windowAvg = _windowCoeffs.Average();
            if (windowAvg < 0.01) windowAvg = 1.0;
            
            // The 2/N factor turns the one-sided magnitude into peak amplitude; DC is halved below
            // because it has no mirror bin.
            double normFactor = 2.0 / N;

            // Compute DFT for each frequency bin
            for (int k = 0; k < N / 2; k++)
            {
                double real = 0;
                double imag = 0;

                // DFT computation: X[k] = Σ x[n] × e^(-j×2π×k×n/N)
                for (int n = 0; n < N; n++)
                {
                    double angle = -2.0 * Math.PI * k * n / N;
                    real += data[n] * Math.Cos(angle);
                    imag += data[n] * Math.Sin(angle);
                }

                // Compute magnitude (linear scale)
                double magnitude = Math.Sqrt(real * real + imag * imag);
                magnitude *= normFactor;
                magnitude /= windowAvg;
                
                // NO dB conversion here - keep in linear scale
                // Display conversion will happen in WPF layer using DBConversionConverter
                magnitudes[k] = magnitude;
            }

            // Handle DC component
            magnitudes[0] /= 2.0;

            // Unlike the library path, the last bin is not halved here, so the two paths can
            // differ in that one bin.
            return magnitudes;
        }

        /// <summary>
        /// Keeps the current size and window so capture restarts with the same settings.
        /// </summary>
        public void Reset()
        {
            lock (_lock)
            {
                _writeIndex = 0;
                _bufferFilled = false;
                _averageCount = 0;

                if (_timeBuffer != null)
                    Array.Clear(_timeBuffer, 0, _timeBuffer.Length);

                if (_averagedSpectrum != null)
                    Array.Clear(_averagedSpectrum, 0, _averagedSpectrum.Length);
            }
        }

        /// <summary>
        /// The N-1 denominators give symmetric windows; with N = 1 they divide by zero and yield
        /// NaN coefficients.
        /// </summary>
        private void ComputeWindowCoefficients(string windowName)
        {
            _windowCoeffs = new double[_fftSize];
            int N = _fftSize;

            switch (windowName)
            {
                case "Hanning":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 0.5 * (1 - Math.Cos(2 * Math.PI * i / (N - 1)));
                    break;
                case "Hamming":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (N - 1));
                    break;
                case "Blackman":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (N - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (N - 1));
                    break;
                case "Exact Blackman":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 0.42659071 - 0.49656062 * Math.Cos(2 * Math.PI * i / (N - 1)) + 0.07684867 * Math.Cos(4 * Math.PI * i / (N - 1));
                    break;
                case "Blackman-Harris":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 0.35875 - 0.48829 * Math.Cos(2 * Math.PI * i / (N - 1)) + 0.14128 * Math.Cos(4 * Math.PI * i / (N - 1)) - 0.01168 * Math.Cos(6 * Math.PI * i / (N - 1));
                    break;
                case "Triangular":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 1 - Math.Abs((i - (N - 1) / 2.0) / ((N - 1) / 2.0));
                    break;
                case "Kaiser-Bessel":
                    // Fixed beta of 9 for the spectrum window; the FIR filter uses its own beta of
                    // 8.6.
                    double beta = 9.0;
                    double I0_beta = BesselI0(beta);
                    for (int i = 0; i < N; i++)
                    {
                        double x = 2.0 * i / (N - 1) - 1;
                        _windowCoeffs[i] = BesselI0(beta * Math.Sqrt(1 - x * x)) / I0_beta;
                    }
                    break;
                case "Flat Top":
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 0.21557895 - 0.41663158 * Math.Cos(2 * Math.PI * i / (N - 1))
                            + 0.277263158 * Math.Cos(4 * Math.PI * i / (N - 1))
                            - 0.083578947 * Math.Cos(6 * Math.PI * i / (N - 1))
                            + 0.006947368 * Math.Cos(8 * Math.PI * i / (N - 1));
                    break;
                // Any unrecognised name, including null, falls back to a rectangular window with
                // all coefficients 1.
                default:
                    for (int i = 0; i < N; i++)
                        _windowCoeffs[i] = 1.0;  // Rectangular
                    break;
            }
        }

        /// <summary>
        /// Power series Σ((x/2)^k / k!)², truncated after 25 terms; for very large x the remaining
        /// terms are not negligible.
        /// </summary>
        private static double BesselI0(double x)
        {
            double sum = 1.0;
            double term = 1.0;
            double halfX = x / 2.0;
            
            for (int k = 1; k <= 25; k++)
            {
                term *= halfX / k;
                sum += term * term;
            }
            
            return sum;
        }

        /// <summary>
        /// After Dispose the arrays are null, so any later AddSamples or ComputeFFT call will
        /// fault.
        /// </summary>
        public void Dispose()
        {
            lock (_lock)
            {
                _timeBuffer = null;
                _windowCoeffs = null;
                _averagedSpectrum = null;
            }
        }
    }
}
